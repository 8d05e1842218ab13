// Stand-in for the engine's image conversion module: encodes a readable Texture2D as an 8-bit RGBA PNG.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>PNG rows run top to bottom, so the texture's last (top) row comes first.</summary>
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!tex.isReadable) throw new ArgumentException("Texture '" + tex.name + "' is not readable; EncodeToPNG needs a readable texture.");
            int w = tex.width, h = tex.height;
            Color[] pixels = tex.GetPixels();
            var raw = new byte[h * (1 + w * 4)];
            int p = 0;
            for (int row = h - 1; row >= 0; row--)
            {
                raw[p++] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[row * w + x];
                    raw[p++] = c.r; raw[p++] = c.g; raw[p++] = c.b; raw[p++] = c.a;
                }
            }

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var header = new byte[13];
                BigEndian(header, 0, (uint)w); BigEndian(header, 4, (uint)h);
                // Every texture becomes 8-bit RGBA here, alpha included; Unity writes an RGB24
                // texture without an alpha channel.
                header[8] = 8; header[9] = 6; // 8 bits per channel, RGBA
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", Zlib(raw));
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static byte[] Zlib(byte[] data)
        {
            using (var z = new MemoryStream())
            {
                z.WriteByte(0x78); z.WriteByte(0x01);
                using (var deflate = new DeflateStream(z, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
                var adler = new byte[4];
                BigEndian(adler, 0, (b << 16) | a);
                z.Write(adler, 0, 4);
                return z.ToArray();
            }
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            BigEndian(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte x in typeBytes) crc = CrcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            foreach (byte x in data) crc = CrcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            var crcBytes = new byte[4];
            BigEndian(crcBytes, 0, crc ^ 0xFFFFFFFFu);
            s.Write(crcBytes, 0, 4);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }
}
