// Stand-in for the engine's Mesh: CPU vertex and index data, blend shapes, skin data, CombineMeshes and a small GPU-buffer view.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace Unity.Collections
{
    /// <summary>A plain wrapper around a managed array.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public int Length => items == null ? 0 : items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();
        /// <summary>
        /// Dispose only drops the reference, so afterwards ToArray gives an empty array and the
        /// indexer throws NullReferenceException, whereas Unity's NativeArray, with safety checks
        /// on, throws ObjectDisposedException when used after Dispose.
        /// </summary>
        public void Dispose() { items = null; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    /// <summary>
    /// Only TexCoord0 of the UV channels is declared here; Unity's enum also has TexCoord1 to
    /// TexCoord7 with values 5 to 11, so BlendWeight and BlendIndices keep Unity's values 12 and
    /// 13.
    /// </summary>
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, BlendWeight = 12, BlendIndices = 13 }

    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    /// <summary>
    /// Only DontRecalculateBounds is declared in this stub; Unity's MeshUpdateFlags also has
    /// DontValidateIndices (1), DontResetBoneBounds (2) and DontNotifyMeshUsers (4).
    /// </summary>
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public override string ToString() => "(attr=" + attribute + " fmt=" + format + " dim=" + dimension + " stream=" + stream + ")";
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; }
    }

    /// <summary>There is no GPU here, so no readback request can be made.</summary>
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// Unity returns a request that completes later and reports failure through hasError, while
        /// this stub throws NotSupportedException at once for every buffer.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer) => throw new NotSupportedException("no GPU readback");
    }

    public struct AsyncGPUReadbackRequest
    {
        /// <summary>
        /// done and hasError are fixed to true in this stub, whereas Unity reports the actual state
        /// of the readback.
        /// </summary>
        public bool done => true;
        public bool hasError => true;
        public void WaitForCompletion() { }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => throw new InvalidOperationException("no GPU readback data");
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only Triangles exists in this stub; Unity's MeshTopology also has Quads, Lines, LineStrip
    /// and Points.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    /// <summary>Bytes a mesh would hold in a GPU buffer.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] data;
        internal GraphicsBuffer(byte[] data, int stride) { this.data = data; this.stride = stride; count = stride == 0 ? 0 : data.Length / stride; }
        public int count { get; }
        public int stride { get; }
        public void Dispose() { data = null; }
    }

    public sealed class Mesh : Object
    {
        class Frame { public float weight; public Vector3[] dv, dn, dt; }
        class Shape { public string name; public List<Frame> frames = new List<Frame>(); }

        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Vector2[] m_uv = new Vector2[0];
        Color32[] m_colors = new Color32[0];
        BoneWeight[] m_weights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        List<int[]> m_submeshes = new List<int[]> { new int[0] };
        List<Shape> m_shapes = new List<Shape>();
        IndexFormat m_indexFormat = IndexFormat.UInt16;
        Bounds m_bounds;

        public Mesh() { }

        protected override Object Duplicate()
        {
            var m = (Mesh)MemberwiseClone();
            m.m_vertices = (Vector3[])m_vertices.Clone(); m.m_normals = (Vector3[])m_normals.Clone();
            m.m_tangents = (Vector4[])m_tangents.Clone(); m.m_uv = (Vector2[])m_uv.Clone();
            m.m_colors = (Color32[])m_colors.Clone(); m.m_weights = (BoneWeight[])m_weights.Clone();
            m.m_bindposes = (Matrix4x4[])m_bindposes.Clone();
            m.m_submeshes = m_submeshes.Select(s => (int[])s.Clone()).ToList();
            m.m_shapes = m_shapes.Select(s => new Shape
            {
                name = s.name,
                frames = s.frames.Select(f => new Frame { weight = f.weight, dv = Copy(f.dv), dn = Copy(f.dn), dt = Copy(f.dt) }).ToList()
            }).ToList();
            return m;
        }

        static T[] Copy<T>(T[] a) => a == null ? null : (T[])a.Clone();
        static T[] Read<T>(T[] a) => (T[])a.Clone();

        /// <summary>A per-vertex channel: empty clears it, otherwise it must hold one entry per vertex.</summary>
        T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != m_vertices.Length)
                throw new ArgumentException("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])value.Clone();
        }

        /// <summary>Stand-in meshes always keep their data on the CPU.</summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => Read(m_vertices);
            set
            {
                value = value ?? new Vector3[0];
                int max = m_submeshes.SelectMany(s => s).DefaultIfEmpty(-1).Max();
                if (max >= value.Length) throw new ArgumentException("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                // Other channels follow the new count; bounds are computed only for a mesh that had no vertices yet.
                bool first = m_vertices.Length == 0;
                Resize(value.Length);
                m_vertices = (Vector3[])value.Clone();
                if (first) RecalculateBounds();
            }
        }
        public Vector3[] normals { get => Read(m_normals); set => m_normals = Channel(value, "normals"); }
        public Vector4[] tangents { get => Read(m_tangents); set => m_tangents = Channel(value, "tangents"); }
        public Vector2[] uv { get => Read(m_uv); set => m_uv = Channel(value, "uv"); }
        public Color32[] colors32 { get => Read(m_colors); set => m_colors = Channel(value, "colors32"); }
        public BoneWeight[] boneWeights { get => Read(m_weights); set => m_weights = Channel(value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7, while this stub keeps only channel 0 and throws
            // for any other.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "Only UV channel 0 is kept by this mesh");
            uv = uvs?.ToArray();
        }

        /// <summary>Keeps every per-vertex channel in step with a new vertex count (cut or zero-filled).</summary>
        void Resize(int count)
        {
            if (count == m_vertices.Length) return;
            void Fit<T>(ref T[] a) { if (a.Length != 0) Array.Resize(ref a, count); }
            Fit(ref m_normals); Fit(ref m_tangents); Fit(ref m_uv); Fit(ref m_colors); Fit(ref m_weights);
            foreach (Frame f in m_shapes.SelectMany(s => s.frames))
            {
                Array.Resize(ref f.dv, count);
                if (f.dn != null) Array.Resize(ref f.dn, count);
                if (f.dt != null) Array.Resize(ref f.dt, count);
            }
            Array.Resize(ref m_vertices, count);
        }

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public IndexFormat indexFormat
        {
            get => m_indexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && m_submeshes.Any(s => s.Any(i => i > ushort.MaxValue)))
                    throw new ArgumentException("Mesh '" + name + "' has indices above 65535 and cannot use 16-bit indices");
                m_indexFormat = value;
            }
        }

        // Submeshes.
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new IndexOutOfRangeException("Submesh index " + submesh + " is out of bounds (subMeshCount " + m_submeshes.Count + ")");
        }

        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            set { int[] t = Checked(value ?? new int[0]); m_submeshes = new List<int[]> { t }; RecalculateBounds(); }
        }

        public int[] GetTriangles(int submesh) { CheckSubMesh(submesh); return Read(m_submeshes[submesh]); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            CheckSubMesh(submesh);
            m_submeshes[submesh] = Checked(triangles ?? new int[0]);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        public uint GetIndexCount(int submesh) { CheckSubMesh(submesh); return (uint)m_submeshes[submesh].Length; }
        /// <summary>
        /// Always answers Triangles because the stub has no other topology, while Unity returns the
        /// topology each submesh was given.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { CheckSubMesh(submesh); return MeshTopology.Triangles; }

        int[] Checked(int[] t)
        {
            if (t.Length % 3 != 0) throw new ArgumentException("Triangle index count " + t.Length + " is not a multiple of 3");
            foreach (int i in t)
            {
                if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_vertices.Length);
                if (m_indexFormat == IndexFormat.UInt16 && i > ushort.MaxValue) throw new ArgumentException("Index " + i + " does not fit the 16-bit index format");
            }
            return (int[])t.Clone();
        }

        // Blend shapes.
        public int blendShapeCount => m_shapes.Count;
        Shape GetShape(int i) { if (i < 0 || i >= m_shapes.Count) throw new ArgumentOutOfRangeException("shapeIndex", "Blend shape index " + i + " out of range"); return m_shapes[i]; }
        Frame GetFrame(int s, int f) { Shape shape = GetShape(s); if (f < 0 || f >= shape.frames.Count) throw new ArgumentOutOfRangeException("frameIndex"); return shape.frames[f]; }
        public string GetBlendShapeName(int shapeIndex) => GetShape(shapeIndex).name;
        public int GetBlendShapeFrameCount(int shapeIndex) => GetShape(shapeIndex).frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => GetFrame(shapeIndex, frameIndex).weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Frame f = GetFrame(shapeIndex, frameIndex);
            int n = m_vertices.Length;
            void Put(Vector3[] src, Vector3[] dst)
            {
                if (dst == null) return;
                if (dst.Length != n) throw new ArgumentException("Blend shape delta arrays must have vertexCount (" + n + ") entries");
                if (src == null) Array.Clear(dst, 0, n); else Array.Copy(src, dst, n);
            }
            Put(f.dv, deltaVertices); Put(f.dn, deltaNormals); Put(f.dt, deltaTangents);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = m_vertices.Length;
            if (deltaVertices == null || deltaVertices.Length != n || (deltaNormals != null && deltaNormals.Length != n) || (deltaTangents != null && deltaTangents.Length != n))
                throw new ArgumentException("Blend shape delta arrays must have vertexCount (" + n + ") entries");
            Shape shape = m_shapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null) m_shapes.Add(shape = new Shape { name = shapeName });
            else if (shape.frames.Count > 0 && frameWeight <= shape.frames[shape.frames.Count - 1].weight)
                throw new ArgumentException("Blend shape frame weights must increase (shape '" + shapeName + "')");
            shape.frames.Add(new Frame { weight = frameWeight, dv = (Vector3[])deltaVertices.Clone(), dn = Copy(deltaNormals), dt = Copy(deltaTangents) });
        }
        public void ClearBlendShapes() => m_shapes.Clear();

        /// <summary>Adds the deltas of one shape at weight w: interpolated between neighbouring frames, scaled from zero below the first frame and past the last one.</summary>
        internal void AddBlendShape(int shapeIndex, float w, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            List<Frame> frames = m_shapes[shapeIndex].frames;
            if (frames.Count == 0 || w == 0f) return;
            Frame a = null, b; float ka, kb;
            int k = frames.FindIndex(f => w <= f.weight);
            if (k == 0 || k < 0) { b = k == 0 ? frames[0] : frames[frames.Count - 1]; ka = 0f; kb = b.weight == 0f ? 0f : w / b.weight; }
            else { a = frames[k - 1]; b = frames[k]; kb = (w - a.weight) / (b.weight - a.weight); ka = 1f - kb; }
            for (int i = 0; i < v.Length; i++)
            {
                v[i] += b.dv[i] * kb + (a != null ? a.dv[i] * ka : Vector3.zero);
                if (n != null && n.Length == v.Length) n[i] += (b.dn != null ? b.dn[i] * kb : Vector3.zero) + (a?.dn != null ? a.dn[i] * ka : Vector3.zero);
                if (t != null && t.Length == v.Length)
                {
                    Vector3 d = (b.dt != null ? b.dt[i] * kb : Vector3.zero) + (a?.dt != null ? a.dt[i] * ka : Vector3.zero);
                    t[i] = new Vector4(t[i].x + d.x, t[i].y + d.y, t[i].z + d.z, t[i].w);
                }
            }
        }

        // Skin data as variable-length lists.
        public Unity.Collections.NativeArray<byte> GetBonesPerVertex()
        {
            BoneWeight[] w = Read(m_weights);
            return new Unity.Collections.NativeArray<byte>(w.Select(b => (byte)Influences(b).Count()).ToArray());
        }
        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights()
            => new Unity.Collections.NativeArray<BoneWeight1>(Read(m_weights).SelectMany(Influences).ToArray());

        /// <summary>The non-zero influences of a vertex, strongest first.</summary>
        static IEnumerable<BoneWeight1> Influences(BoneWeight b)
            => new[]
            {
                new BoneWeight1 { boneIndex = b.boneIndex0, weight = b.weight0 }, new BoneWeight1 { boneIndex = b.boneIndex1, weight = b.weight1 },
                new BoneWeight1 { boneIndex = b.boneIndex2, weight = b.weight2 }, new BoneWeight1 { boneIndex = b.boneIndex3, weight = b.weight3 }
            }.Where(x => x.weight > 0f).OrderByDescending(x => x.weight);

        // Recalculations.
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex gets the normalized sum of the area-weighted normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] t in m_submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_vertices[t[i]], face = Vector3.Cross(m_vertices[t[i + 1]] - a, m_vertices[t[i + 2]] - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>Tangents from UV channel 0 and the normals, orthogonalized; w is the handedness of cross(normal, tangent) against the
        /// V direction. Does nothing without normals and UVs.</summary>
        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            if (count == 0 || m_normals.Length != count || m_uv.Length != count) return;
            var sdir = new Vector3[count]; var tdir = new Vector3[count];
            foreach (int[] t in m_submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                    Vector3 e1 = m_vertices[i1] - m_vertices[i0], e2 = m_vertices[i2] - m_vertices[i0];
                    Vector2 d1 = m_uv[i1] - m_uv[i0], d2 = m_uv[i2] - m_uv[i0];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 s = (e1 * d2.y - e2 * d1.y) * r, u = (e2 * d1.x - e1 * d2.x) * r;
                    sdir[i0] += s; sdir[i1] += s; sdir[i2] += s;
                    tdir[i0] += u; tdir[i1] += u; tdir[i2] += u;
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = m_normals[i], tan = (sdir[i] - n * Vector3.Dot(n, sdir[i])).normalized;
                if (tan.sqrMagnitude == 0f) tan = Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tan), tdir[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tan.x, tan.y, tan.z, w);
            }
            m_tangents = result;
        }

        /// <summary>Copies every vertex of each instance's mesh (transformed when useMatrices) and the chosen submesh's triangles, into one submesh or one per instance.
        /// Null meshes, unreadable meshes and invalid submesh indices are skipped.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is never read in this stub; Unity uses it to transform the lightmap
            // UVs by each instance's lightmapScaleOffset.
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var use = combine.Where(c => c.mesh && c.subMeshIndex >= 0 && c.subMeshIndex < c.mesh.subMeshCount).ToArray();
            bool hasN = use.Any(c => c.mesh.m_normals.Length > 0), hasT = use.Any(c => c.mesh.m_tangents.Length > 0);
            bool hasUV = use.Any(c => c.mesh.m_uv.Length > 0), hasC = use.Any(c => c.mesh.m_colors.Length > 0);
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var uv = new List<Vector2>(); var col = new List<Color32>();
            var subs = new List<int[]>(); var merged = new List<int>();
            foreach (CombineInstance c in use)
            {
                Mesh m = c.mesh; int count = m.m_vertices.Length, start = v.Count;
                Matrix4x4 mat = useMatrices ? c.transform : Matrix4x4.identity, nmat = mat.inverse.transpose;
                foreach (Vector3 p in m.m_vertices) v.Add(mat.MultiplyPoint3x4(p));
                if (hasN) n.AddRange(m.m_normals.Length == count ? m.m_normals.Select(x => nmat.MultiplyVector(x).normalized) : new Vector3[count]);
                if (hasT) t.AddRange(m.m_tangents.Length == count ? m.m_tangents.Select(x => { Vector3 d = mat.MultiplyVector(new Vector3(x.x, x.y, x.z)).normalized; return new Vector4(d.x, d.y, d.z, x.w); }) : new Vector4[count]);
                if (hasUV) uv.AddRange(m.m_uv.Length == count ? m.m_uv : new Vector2[count]);
                if (hasC) col.AddRange(m.m_colors.Length == count ? m.m_colors : Enumerable.Repeat(new Color32(255, 255, 255, 255), count));
                int[] tris = m.m_submeshes[c.subMeshIndex].Select(i => i + start).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            if (m_indexFormat == IndexFormat.UInt16 && v.Count > ushort.MaxValue + 1)
                throw new ArgumentException("Combined mesh has " + v.Count + " vertices, more than the 16-bit index format can address; set indexFormat to UInt32");
            m_vertices = v.ToArray(); m_normals = n.ToArray(); m_tangents = t.ToArray(); m_uv = uv.ToArray(); m_colors = col.ToArray();
            m_weights = new BoneWeight[0]; m_bindposes = new Matrix4x4[0]; m_shapes.Clear();
            m_submeshes = subs;
            RecalculateBounds();
        }

        // GPU-side view: one float32 stream (bone indices as UInt32) of the attributes the mesh has, in attribute order.
        static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
            new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4),
            new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4),
        };

        bool Has(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return true;
                case VertexAttribute.Normal: return m_normals.Length > 0;
                case VertexAttribute.Tangent: return m_tangents.Length > 0;
                case VertexAttribute.Color: return m_colors.Length > 0;
                case VertexAttribute.TexCoord0: return m_uv.Length > 0;
                default: return m_weights.Length > 0;
            }
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => Layout.Where(d => Has(d.attribute)).ToArray();
        public bool HasVertexAttribute(VertexAttribute attr) => Has(attr);
        public int vertexBufferCount => m_vertices.Length > 0 ? 1 : 0;
        public int GetVertexBufferStride(int stream) => stream == 0 ? GetVertexAttributes().Sum(d => d.dimension * 4) : 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => Has(attr) ? 0 : -1;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Has(attr) ? Layout.First(d => d.attribute == attr).dimension : 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Layout.First(d => d.attribute == attr).format;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            foreach (VertexAttributeDescriptor d in GetVertexAttributes()) { if (d.attribute == attr) return offset; offset += d.dimension * 4; }
            return -1;
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubMesh(index);
            return new SubMeshDescriptor(m_submeshes.Take(index).Sum(s => s.Length), m_submeshes[index].Length);
        }

        /// <summary>Sets the vertex count and which attributes the mesh has; kept attributes keep their data, and triangles that would
        /// point past the new count are dropped. Only this stand-in's own layout is accepted.</summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (vertexCount < 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
            var kinds = new HashSet<VertexAttribute>();
            foreach (VertexAttributeDescriptor d in attributes ?? new VertexAttributeDescriptor[0])
            {
                VertexAttributeDescriptor own = Layout.FirstOrDefault(x => x.attribute == d.attribute);
                if (!Layout.Any(x => x.attribute == d.attribute) || d.format != own.format || d.dimension != own.dimension || d.stream != 0)
                    throw new NotSupportedException("Vertex layout " + d + " is not supported by this stand-in mesh (one float32 stream)");
                if (!kinds.Add(d.attribute)) throw new ArgumentException("Duplicate vertex attribute " + d.attribute);
            }
            if (!kinds.Contains(VertexAttribute.Position)) throw new ArgumentException("Vertex layout needs a Position attribute");
            if (kinds.Contains(VertexAttribute.BlendWeight) != kinds.Contains(VertexAttribute.BlendIndices))
                throw new NotSupportedException("BlendWeight and BlendIndices come together in this stand-in mesh");
            if (m_submeshes.Any(s => s.Any(i => i >= vertexCount))) m_submeshes = m_submeshes.Select(_ => new int[0]).ToList();
            Resize(vertexCount);
            T[] Want<T>(T[] a, VertexAttribute k) => !kinds.Contains(k) ? new T[0] : a.Length == vertexCount ? a : new T[vertexCount];
            m_normals = Want(m_normals, VertexAttribute.Normal); m_tangents = Want(m_tangents, VertexAttribute.Tangent);
            m_colors = Want(m_colors, VertexAttribute.Color); m_uv = Want(m_uv, VertexAttribute.TexCoord0);
            m_weights = Want(m_weights, VertexAttribute.BlendWeight);
        }

        byte[] PackVertices()
        {
            var attrs = GetVertexAttributes();
            var bytes = new byte[GetVertexBufferStride(0) * m_vertices.Length];
            int p = 0;
            void F(float f) { BitConverter.GetBytes(f).CopyTo(bytes, p); p += 4; }
            void U(int i) { BitConverter.GetBytes((uint)i).CopyTo(bytes, p); p += 4; }
            for (int i = 0; i < m_vertices.Length; i++)
                foreach (VertexAttributeDescriptor d in attrs)
                    switch (d.attribute)
                    {
                        case VertexAttribute.Position: F(m_vertices[i].x); F(m_vertices[i].y); F(m_vertices[i].z); break;
                        case VertexAttribute.Normal: F(m_normals[i].x); F(m_normals[i].y); F(m_normals[i].z); break;
                        case VertexAttribute.Tangent: F(m_tangents[i].x); F(m_tangents[i].y); F(m_tangents[i].z); F(m_tangents[i].w); break;
                        case VertexAttribute.Color: Color c = m_colors[i]; F(c.r); F(c.g); F(c.b); F(c.a); break;
                        case VertexAttribute.TexCoord0: F(m_uv[i].x); F(m_uv[i].y); break;
                        case VertexAttribute.BlendWeight: F(m_weights[i].weight0); F(m_weights[i].weight1); F(m_weights[i].weight2); F(m_weights[i].weight3); break;
                        case VertexAttribute.BlendIndices: U(m_weights[i].boneIndex0); U(m_weights[i].boneIndex1); U(m_weights[i].boneIndex2); U(m_weights[i].boneIndex3); break;
                    }
            return bytes;
        }

        void UnpackVertices(byte[] bytes)
        {
            var attrs = GetVertexAttributes();
            int p = 0;
            float F() { float f = BitConverter.ToSingle(bytes, p); p += 4; return f; }
            int U() { int v = (int)BitConverter.ToUInt32(bytes, p); p += 4; return v; }
            for (int i = 0; i < m_vertices.Length; i++)
                foreach (VertexAttributeDescriptor d in attrs)
                    switch (d.attribute)
                    {
                        case VertexAttribute.Position: m_vertices[i] = new Vector3(F(), F(), F()); break;
                        case VertexAttribute.Normal: m_normals[i] = new Vector3(F(), F(), F()); break;
                        case VertexAttribute.Tangent: m_tangents[i] = new Vector4(F(), F(), F(), F()); break;
                        case VertexAttribute.Color: m_colors[i] = new Color(F(), F(), F(), F()); break;
                        case VertexAttribute.TexCoord0: m_uv[i] = new Vector2(F(), F()); break;
                        case VertexAttribute.BlendWeight: m_weights[i].weight0 = F(); m_weights[i].weight1 = F(); m_weights[i].weight2 = F(); m_weights[i].weight3 = F(); break;
                        case VertexAttribute.BlendIndices: m_weights[i].boneIndex0 = U(); m_weights[i].boneIndex1 = U(); m_weights[i].boneIndex2 = U(); m_weights[i].boneIndex3 = U(); break;
                    }
        }

        /// <summary>Writes raw bytes into the vertex stream (counts and offsets in bytes).</summary>
        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (stream != 0) throw new ArgumentOutOfRangeException(nameof(stream));
            byte[] buffer = PackVertices();
            if (dataStart < 0 || meshBufferStart < 0 || count < 0 || dataStart + count > data.Length || meshBufferStart + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Vertex data range is outside the source array or the mesh's vertex buffer");
            Array.Copy(data, dataStart, buffer, meshBufferStart, count);
            UnpackVertices(buffer);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return new GraphicsBuffer(PackVertices(), GetVertexBufferStride(0));
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int size = m_indexFormat == IndexFormat.UInt32 ? 4 : 2;
            int[] all = m_submeshes.SelectMany(s => s).ToArray();
            var bytes = new byte[all.Length * size];
            for (int i = 0; i < all.Length; i++)
                if (size == 4) BitConverter.GetBytes((uint)all[i]).CopyTo(bytes, i * 4);
                else BitConverter.GetBytes((ushort)all[i]).CopyTo(bytes, i * 2);
            return new GraphicsBuffer(bytes, size);
        }

        // Direct access for the engine's own skinning and drawing code.
        internal Vector3[] rawVertices => m_vertices;
        internal Vector3[] rawNormals => m_normals;
        internal Vector4[] rawTangents => m_tangents;
        internal BoneWeight[] rawWeights => m_weights;
        internal Matrix4x4[] rawBindposes => m_bindposes;

        /// <summary>Gives this mesh the topology and UVs/colors of source with new vertex data (used for baking).</summary>
        internal void SetBaked(Mesh source, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            m_vertices = v; m_normals = n; m_tangents = t;
            m_uv = (Vector2[])source.m_uv.Clone(); m_colors = (Color32[])source.m_colors.Clone();
            m_weights = new BoneWeight[0]; m_bindposes = new Matrix4x4[0]; m_shapes.Clear();
            m_indexFormat = source.m_indexFormat;
            m_submeshes = source.m_submeshes.Select(s => (int[])s.Clone()).ToList();
            RecalculateBounds();
        }
    }
}
