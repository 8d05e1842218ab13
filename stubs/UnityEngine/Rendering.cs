// Stand-in for the engine's rendering objects: renderers, mesh filters, shaders, materials, property blocks, textures, sprites and Graphics.Blit.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        Material[] m_Materials = new Material[0];
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        /// <summary>The first material; setting it replaces slot 0 (adding one if there is none).</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        // Per-renderer runtime overrides, not part of what Instantiate copies.
        [NonSerialized] MaterialPropertyBlock m_Block;
        [NonSerialized] Dictionary<int, MaterialPropertyBlock> m_SlotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(m_Block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (materialIndex < 0) throw new ArgumentOutOfRangeException(nameof(materialIndex));
            m_SlotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block);
            properties.CopyFrom(block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties == null ? null : new MaterialPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0) throw new ArgumentOutOfRangeException(nameof(materialIndex));
            if (properties == null) m_SlotBlocks.Remove(materialIndex);
            else m_SlotBlocks[materialIndex] = new MaterialPropertyBlock(properties);
        }

        /// <summary>Local bounds and the matrix that places them in the world; false when there is nothing to draw.</summary>
        internal virtual bool LocalBounds(out Bounds local, out Matrix4x4 toWorld) { local = default; toWorld = transform.localToWorldMatrix; return false; }

        /// <summary>World-space axis-aligned box around the drawn geometry.</summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out Bounds local, out Matrix4x4 m)) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? -e.x : e.x, (i & 2) != 0 ? -e.y : e.y, (i & 4) != 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local, out Matrix4x4 toWorld)
        {
            toWorld = transform.localToWorldMatrix;
            MeshFilter f = GetComponent<MeshFilter>();
            local = f && f.sharedMesh ? f.sharedMesh.bounds : default;
            return f && f.sharedMesh;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_Mesh;
        Transform[] m_Bones = new Transform[0];
        Transform m_RootBone;
        Bounds m_LocalBounds;
        bool m_HasLocalBounds;
        float[] m_BlendShapeWeights = new float[0];

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        /// <summary>Bounds in the root bone's space; the mesh's own bounds until set.</summary>
        public Bounds localBounds
        {
            get => m_HasLocalBounds || !m_Mesh ? m_LocalBounds : m_Mesh.bounds;
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;
        /// <summary>Sets the weight of one of the mesh's blend shapes; an index the mesh does not have is ignored.</summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (!m_Mesh || index < 0 || index >= m_Mesh.blendShapeCount) return;
            if (index >= m_BlendShapeWeights.Length) Array.Resize(ref m_BlendShapeWeights, m_Mesh.blendShapeCount);
            m_BlendShapeWeights[index] = value;
        }

        internal override bool LocalBounds(out Bounds local, out Matrix4x4 toWorld)
        {
            toWorld = (m_RootBone ? m_RootBone : transform).localToWorldMatrix;
            local = localBounds;
            return m_Mesh;
        }

        /// <summary>Linear-blend skinning of the current pose, blend shapes applied first, into this renderer's space
        /// (its position and rotation, and also its scale when useScale).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = m_Mesh;
            if (!src) return;
            var v = (Vector3[])src.rawVertices.Clone();
            var n = (Vector3[])src.rawNormals.Clone();
            var t = (Vector4[])src.rawTangents.Clone();
            for (int s = 0; s < src.blendShapeCount; s++) src.AddBlendShape(s, GetBlendShapeWeight(s), v, n, t);

            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Matrix4x4 still = toLocal * transform.localToWorldMatrix;
            BoneWeight[] weights = src.rawWeights;
            Matrix4x4[] bind = src.rawBindposes;
            int boneCount = Math.Min(m_Bones.Length, bind.Length);
            var boneMatrices = new Matrix4x4?[boneCount];
            for (int i = 0; i < boneCount; i++) if (m_Bones[i]) boneMatrices[i] = toLocal * m_Bones[i].localToWorldMatrix * bind[i];
            bool skinned = weights.Length == v.Length && boneCount > 0;

            for (int i = 0; i < v.Length; i++)
            {
                Matrix4x4 m = still;
                if (skinned)
                {
                    BoneWeight w = weights[i];
                    var sum = new float[16]; float total = 0f;
                    void Add(int bone, float weight)
                    {
                        if (weight <= 0f || bone < 0 || bone >= boneCount || boneMatrices[bone] == null) return;
                        Matrix4x4 b = boneMatrices[bone].Value;
                        for (int k = 0; k < 16; k++) sum[k] += b[k] * weight;
                        total += weight;
                    }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    if (total > 0f) for (int k = 0; k < 16; k++) m[k] = sum[k] / total;
                }
                v[i] = m.MultiplyPoint3x4(v[i]);
                if (n.Length == v.Length) n[i] = m.inverse.transpose.MultiplyVector(n[i]).normalized;
                if (t.Length == v.Length)
                {
                    Vector3 d = m.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z)).normalized;
                    t[i] = new Vector4(d.x, d.y, d.z, t[i].w);
                }
            }
            mesh.SetBaked(src, v, n, t);
        }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>
        /// Unity's mesh getter hands back a private copy of the shared mesh on first access, so
        /// that edits do not touch other users of the mesh; this stub returns the same shared mesh
        /// object for both properties, so any edit through mesh also changes every other filter
        /// using it.
        /// </summary>
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class Shader : Object
    {
        static readonly List<Shader> created = new List<Shader>();
        readonly HashSet<string> m_Properties;
        readonly int m_RenderQueue;

        Shader(string name, int renderQueue, IEnumerable<string> properties)
        {
            this.name = name;
            m_RenderQueue = renderQueue;
            m_Properties = new HashSet<string>(properties ?? Enumerable.Empty<string>());
        }

        /// <summary>Defines a shader of the stand-in game: its name, default queue and property names.</summary>
        public static Shader Create(string name, int renderQueue, params string[] properties)
        {
            var s = new Shader(name, renderQueue, properties);
            created.RemoveAll(x => !x);
            created.Add(s);
            return s;
        }
        /// <summary>
        /// Only shaders made with Create are searched here, and the last live one with the name
        /// wins; Unity looks up the shaders included with the build instead.
        /// </summary>
        public static Shader Find(string name) => created.LastOrDefault(s => s && s.name == name);

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => m_RenderQueue;
        internal bool HasProperty(string property) => property != null && m_Properties.Contains(property);
    }

    public class Material : Object
    {
        Shader m_Shader;
        int m_CustomQueue = -1;
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            name = source.name;
            m_Shader = source.m_Shader;
            m_CustomQueue = source.m_CustomQueue;
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Scales = new Dictionary<string, Vector2>(source.m_Scales);
            m_Offsets = new Dictionary<string, Vector2>(source.m_Offsets);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        protected override Object Duplicate() => new Material(this);

        public Shader shader { get => m_Shader; set { if (value) m_Shader = value; } }
        /// <summary>The shader's queue unless one was set; setting -1 goes back to the shader's.</summary>
        public int renderQueue
        {
            get => m_CustomQueue >= 0 ? m_CustomQueue : m_Shader ? m_Shader.renderQueue : (int)RenderQueue.Geometry;
            set => m_CustomQueue = value < 0 ? -1 : value;
        }

        public bool HasProperty(string name) => m_Shader && m_Shader.HasProperty(name);

        static T Get<T>(Dictionary<string, T> store, string name, T fallback) => name != null && store.TryGetValue(name, out T v) ? v : fallback;
        void Set<T>(Dictionary<string, T> store, string name, T value) { if (HasProperty(name)) store[name] = value; }

        public Color GetColor(string name) => Get(m_Colors, name, default(Color));
        public void SetColor(string name, Color value) => Set(m_Colors, name, value);
        public float GetFloat(string name) => Get(m_Floats, name, 0f);
        public void SetFloat(string name, float value) => Set(m_Floats, name, value);
        public Texture GetTexture(string name) { Texture t = Get(m_Textures, name, null); return t ? t : null; }
        public void SetTexture(string name, Texture value) => Set(m_Textures, name, value);
        public void SetTextureScale(string name, Vector2 value) => Set(m_Scales, name, value);
        public void SetTextureOffset(string name, Vector2 value) => Set(m_Offsets, name, value);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void DisableKeyword(string keyword) { if (keyword != null) m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keyword != null && m_Keywords.Contains(keyword);

        /// <summary>The material's override of a tag, else defaultValue (stand-in shaders declare no tags).</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tag != null && m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;
        public void SetOverrideTag(string tag, string value)
        {
            if (tag == null) return;
            if (string.IsNullOrEmpty(value)) m_Tags.Remove(tag); else m_Tags[tag] = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) { CopyFrom(source); }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Clear();
            if (source == null) return;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
        }

        public bool isEmpty => m_Colors.Count == 0 && m_Floats.Count == 0 && m_Textures.Count == 0;
        public void Clear() { m_Colors.Clear(); m_Floats.Clear(); m_Textures.Clear(); }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color v) ? v : default;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture v) && v ? v : null;
    }

    /// <summary>Base of textures; the stand-in keeps every texture's pixels on the CPU, rows bottom to top.</summary>
    public class Texture : Object
    {
        internal Color[] m_Pixels = new Color[0];
        int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentOutOfRangeException(nameof(w), "Texture has out of range width / height");
            m_Width = w; m_Height = h;
            m_Pixels = new Color[w * h];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(default);
        }

        /// <summary>What an 8-bit-per-channel texture keeps of a colour.</summary>
        internal virtual Color Store(Color c) => (Color)(Color32)c;

        protected override Object Duplicate()
        {
            var t = (Texture)MemberwiseClone();
            t.m_Pixels = (Color[])m_Pixels.Clone();
            return t;
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_White;
        bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The mipChain argument is ignored and only one level of pixels is allocated, while
            // Unity also allocates mipmap levels when mipChain is true.
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; }
        public bool isReadable => m_Readable;

        internal override Color Store(Color c)
        {
            Color s = base.Store(c);
            if (format == TextureFormat.RGB24) s.a = 1f;
            return s;
        }

        void Readable() { if (!m_Readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        public Color[] GetPixels() { Readable(); return (Color[])m_Pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        /// <summary>Uploads the pixels; with makeNoLongerReadable the CPU copy is no longer accessible to scripts.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded here and updateMipmaps is ignored: the call only checks and can
            // clear the readable flag, whereas Unity copies the pixels to the GPU. Once
            // makeNoLongerReadable has been passed, every later Apply, GetPixels, SetPixels or
            // ReadPixels on this texture throws.
            Readable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Copies a rectangle of RenderTexture.active (bottom-left origin) to (destX, destY); the part outside either texture is skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            // Unity reads from the screen's back buffer when no RenderTexture is active; this stub
            // throws instead.
            if (!rt) throw new InvalidOperationException("ReadPixels needs an active RenderTexture (there is no screen)");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    m_Pixels[dy * width + dx] = Store(rt.m_Pixels[ry * rt.width + rx]);
                }
        }

        /// <summary>A 4x4 white texture, made once.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White) return s_White;
                s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "WhiteTexture" };
                s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                s_White.Apply();
                return s_White;
            }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Free = new List<RenderTexture>();

        internal RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth; this.format = format;
            Allocate(width, height);
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        /// <summary>A render texture from the pool of released ones when one matches, else a new one; its old content is kept.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            s_Free.RemoveAll(r => !r);
            RenderTexture rt = s_Free.FirstOrDefault(r => r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
            if (rt != null) { s_Free.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !s_Free.Contains(temp)) s_Free.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest (nearest neighbour when sizes differ) and makes dest the active render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            // Unity draws to the screen when dest is null; this stub throws. The copy below also
            // ignores source.filterMode and always takes the nearest pixel, where Unity samples
            // with the source texture's filter mode.
            if (!dest) throw new NotSupportedException("Blit to the screen: there is no screen");
            Color[] src = source.m_Pixels;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Math.Min(source.height - 1, (int)((y + 0.5) * source.height / dest.height));
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((x + 0.5) * source.width / dest.width));
                    dest.m_Pixels[y * dest.width + x] = dest.Store(src[sy * source.width + sx]);
                }
            }
            RenderTexture.active = dest;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        /// <summary>pivot is given relative to the rect (0..1), as the engine takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }
}
