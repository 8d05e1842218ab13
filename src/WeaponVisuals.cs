/*
 * Builds decorative weapon meshes for corpses and can export them to binary files. Parts resolves
 * a weapon prefab by name, collects its visible mesh renderers with each one's transform relative
 * to the prefab root, and caches the result per kind. The axe kind instead goes through SingleAxe,
 * which uses bone weights to cut a right-hand-only mesh out of a skinned mesh. When a mesh is not
 * CPU-readable, Geometry, Attribute and RightWeights read its vertex and index buffers back from
 * the GPU and decode them by vertex format. ExportLibrary writes every kind to disk, and Add reads
 * per-body placements from an embedded resource, places copies under the body root relative to the
 * chest, and passes them in groups to CorpseStaticMeshes.Merge.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Props_Corpses;
using UnityEngine;
using UnityEngine.Rendering;

internal static class WeaponVisuals
{
    /// <summary>
    /// Magic is compared against the first word of each embedded placement resource in Read, and
    /// SvmMagic is the first word ExportLibrary writes to each exported file.
    /// </summary>
    const uint Magic = 0x314D5057, SvmMagic = 0x32564D53;
    /// <summary>
    /// Indexed by kind (0 to 3), which is the integer stored in placement entries and used as the
    /// Cache key. Kind 1 resolves a different prefab name, and kind 3 takes the SingleAxe path.
    /// </summary>
    static readonly string[] Names =
    {
        "SwordBlackmetal",
        "ArrowIron",
        "SpearSplitner",
        "AxeBerzerkr"
    };
    /// <summary>
    /// Successful Parts results per kind, kept for the life of the process, including the generated
    /// axe mesh. Callers get the shared list itself.
    /// </summary>
    static readonly Dictionary<int, List<Part>> Cache = new Dictionary<int, List<Part>>();
    /// <summary>
    /// Readable copies keyed by their source mesh. A copy that has since been destroyed tests false
    /// on the lookup and is rebuilt.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> ReadableCopies = new Dictionary<Mesh, Mesh>();

    /// <summary>
    /// Returns the source mesh when it is readable. Otherwise it builds a copy by reading every GPU
    /// vertex stream back and copying its raw bytes, then rebuilds the submeshes from Geometry. On
    /// any failure it destroys the partial copy and rethrows, so nothing is cached.
    /// </summary>
    internal static Mesh ReadableForMerge(Mesh source)
    {
        if (source.isReadable) return source;
        Mesh copy;
        if (ReadableCopies.TryGetValue(source, out copy) && copy) return copy;
        copy = new Mesh { name = source.name + "_CorpseReadable" };
        try
        {
            // The copy gets the source's attribute layout, so each stream should have the same
            // stride and the raw bytes can be copied unchanged.
            copy.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
            for (int s = 0; s < source.vertexBufferCount; s++)
            {
                int stride = source.GetVertexBufferStride(s);
                // If Unity laid the copy's stream out differently, copying the bytes would
                // misalign every attribute, so this stops instead.
                if (copy.GetVertexBufferStride(s) != stride) throw new InvalidDataException("Vertex layout changed");
                byte[] data;
                using (GraphicsBuffer buffer = source.GetVertexBuffer(s)) data = ReadGpu(buffer);
                // checked makes an oversized product throw instead of wrapping. For example,
                // stride 32 and 1000 vertices copy the first 32000 bytes of the readback.
                int bytes = checked(stride * source.vertexCount);
                if (data.Length < bytes) throw new InvalidDataException("Truncated source vertex stream");
                copy.SetVertexBufferData(data, 0, 0, bytes, s, MeshUpdateFlags.DontRecalculateBounds);
            }
            Vector3[] vertices; Vector2[] uv; int[][] triangles;
            // Geometry returns submesh indices with baseVertex already added, so they are set
            // below as absolute indices into the copied vertices.
            Geometry(source, out vertices, out uv, out triangles);
            copy.indexFormat = source.indexFormat;
            copy.subMeshCount = triangles.Length;
            // Bounds are not recalculated per submesh because the source bounds are copied right
            // after.
            for (int s = 0; s < triangles.Length; s++) copy.SetTriangles(triangles[s], s, false);
            copy.bounds = source.bounds;
            ReadableCopies[source] = copy;
            return copy;
        }
        catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
    }

    static string Folder
    {
        get { return Path.Combine(Paths.ConfigPath, "Corpse01_Poses"); }
    }

    /// <summary>
    /// Renderer supplies materials and property blocks, Mesh supplies geometry, and Frame maps
    /// mesh-local points into the item root's space with the root's own local scale applied again.
    /// </summary>
    class Part
    {
        public Renderer Renderer;
        public Mesh Mesh;
        public Matrix4x4 Frame;
    }

    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

    /// <summary>
    /// Reads or writes three floats in x, y, z order. Both overloads share this layout.
    /// </summary>
    static Vector3 Vec(BinaryReader r) { return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
    static void Vec(BinaryWriter w,Vector3 v){ w.Write(v.x); w.Write(v.y); w.Write(v.z); }

    /// <summary>
    /// Asks the prefab manager first, then scans every loaded GameObject, inactive ones included,
    /// for the first exact name match. Returns null when neither finds one.
    /// </summary>
    static GameObject Find(string name)
    {
        GameObject go = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        if(go) return go;
        return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g=>g.name==name);
    }

    /// <summary>
    /// Name used in exported file names. The axe gets a suffix because its export holds only the
    /// right-hand half built by SingleAxe.
    /// </summary>
    static string AssetName(int kind)
    {
        return Names[kind]=="AxeBerzerkr"?"AxeBerzerkr_SingleRight":Names[kind];
    }

    /// <summary>
    /// Returns the cached parts for a kind, or builds them. A failure throws without caching, so
    /// the next call tries again.
    /// </summary>
    static List<Part> Parts(int kind)
    {
        List<Part> cached;
        if(Cache.TryGetValue(kind,out cached)) return cached;
        // Kind 1 loads the projectile prefab rather than its Names entry, though error messages
        // still use Names.
        GameObject item = Find(kind==1?"bow_projectile_iron":Names[kind]);
        if(!item) throw new InvalidOperationException("Missing prefab: "+Names[kind]);
        if(kind==3)
        {
            List<Part> axe=SingleAxe(item);
            Cache[kind]=axe;
            return axe;
        }
        // Prefers the first child named "attach" that has a renderable mesh beneath it, and
        // otherwise uses the whole prefab.
        Transform root = item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="attach" && HasRenderableMesh(t));
        Transform visual = root ? root : item.transform;
        List<Part> result=new List<Part>();
        foreach(MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter f=r.GetComponent<MeshFilter>();
            if(!f || !f.sharedMesh || !r.enabled) continue;
            bool active=true;
            // Only ancestors strictly below visual are checked, so an inactive visual root or
            // prefab root does not exclude anything.
            for(Transform t=r.transform;t && t!=visual;t=t.parent)
                if(!t.gameObject.activeSelf){active=false;break;}
            if(!active) continue;
            // Renderer-local to world, world to item-local, then the item's local scale. For
            // example, with item scale 2 and a renderer at item-local (0,1,0), the renderer's
            // origin maps to (0,2,0), whatever the prefab's world placement.
            Matrix4x4 frame=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,item.transform.localScale)
                * item.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
            result.Add(new Part { Renderer=r,Mesh=f.sharedMesh,Frame=frame });
        }
        if(result.Count==0) throw new InvalidOperationException("No renderable mesh for "+Names[kind]);
        Cache[kind]=result;
        return result;
    }

    /// <summary>
    /// Blocks until the whole buffer has been copied back from the GPU and returns all of its
    /// bytes. It throws when there is no buffer, no readback support or a readback error.
    /// </summary>
    static byte[] ReadGpu(GraphicsBuffer buffer)
    {
        if(buffer==null) throw new InvalidOperationException("Missing graphics buffer");
        if(!SystemInfo.supportsAsyncGPUReadback) throw new InvalidOperationException("Graphics backend does not support GPU readback");
        AsyncGPUReadbackRequest request=AsyncGPUReadback.Request(buffer);
        request.WaitForCompletion();
        if(request.hasError) throw new InvalidOperationException("GPU readback failed");
        return request.GetData<byte>(0).ToArray();
    }

    /// <summary>
    /// Decodes an IEEE 754 half float. Example: 0x3C00 gives exponent 15 and mantissa 0, so 1.0.
    /// Exponent 0 gives subnormals (mantissa times 2^-24), and exponent 31 gives infinity or NaN.
    /// </summary>
    static float HalfToFloat(ushort bits)
    {
        int exponent=(bits >> 10) & 31;
        int mantissa=bits & 1023;
        float sign=((bits & 32768) != 0)?-1f:1f;
        if(exponent==0) return sign*(float)(mantissa*Math.Pow(2,-24));
        if(exponent==31) return mantissa==0?sign*float.PositiveInfinity:float.NaN;
        return sign*(float)((1.0+mantissa/1024.0)*Math.Pow(2,exponent-15));
    }

    /// <summary>
    /// Bytes per component for each supported format. Any other format throws, which ends the whole
    /// read.
    /// </summary>
    static int FormatSize(VertexAttributeFormat format)
    {
        switch(format)
        {
        case VertexAttributeFormat.Float32:
        case VertexAttributeFormat.UInt32:
        case VertexAttributeFormat.SInt32:
            return 4;
        case VertexAttributeFormat.Float16:
        case VertexAttributeFormat.UNorm16:
        case VertexAttributeFormat.SNorm16:
        case VertexAttributeFormat.UInt16:
        case VertexAttributeFormat.SInt16:
            return 2;
        case VertexAttributeFormat.UNorm8:
        case VertexAttributeFormat.SNorm8:
        case VertexAttributeFormat.UInt8:
        case VertexAttributeFormat.SInt8:
            return 1;
        default:
            throw new InvalidDataException("Unsupported vertex format: "+format);
        }
    }

    /// <summary>
    /// Normalized formats map to [0,1] or [-1,1]. The signed ones clamp because, for example,
    /// -128/127 falls below -1. Integer formats return the raw number, which is how bone indices
    /// are read.
    /// </summary>
    static float Scalar(byte[] data,int pos,VertexAttributeFormat format)
    {
        switch(format)
        {
        case VertexAttributeFormat.Float32: return BitConverter.ToSingle(data,pos);
        case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(data,pos));
        case VertexAttributeFormat.UNorm8: return data[pos]/255f;
        case VertexAttributeFormat.SNorm8: return Mathf.Max(-1f,(sbyte)data[pos]/127f);
        case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(data,pos)/65535f;
        case VertexAttributeFormat.SNorm16: return Mathf.Max(-1f,BitConverter.ToInt16(data,pos)/32767f);
        case VertexAttributeFormat.UInt8: return data[pos];
        case VertexAttributeFormat.SInt8: return (sbyte)data[pos];
        case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(data,pos);
        case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(data,pos);
        case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(data,pos);
        case VertexAttributeFormat.SInt32: return BitConverter.ToInt32(data,pos);
        default: throw new InvalidDataException("Unsupported vertex format: "+format);
        }
    }

    /// <summary>
    /// Decodes the first 2 or 3 components of an attribute for every vertex. z is 0 when dimensions
    /// is 2. streams holds readbacks per stream index, so attributes sharing a stream read it only
    /// once. Example: Float32 positions at offset 0 with stride 32 are read from i*32, then +4 and
    /// +8.
    /// </summary>
    static Vector3[] Attribute(Mesh mesh,VertexAttribute attr,int dimensions,Dictionary<int,byte[]> streams)
    {
        if(!mesh.HasVertexAttribute(attr)) throw new InvalidDataException("Missing vertex attribute "+attr);
        int stream=mesh.GetVertexAttributeStream(attr);
        int stride=mesh.GetVertexBufferStride(stream);
        int offset=mesh.GetVertexAttributeOffset(attr);
        int count=mesh.GetVertexAttributeDimension(attr);
        VertexAttributeFormat format=mesh.GetVertexAttributeFormat(attr);
        int size=FormatSize(format);
        // The attribute must have at least the requested components and must fit inside one vertex
        // stride.
        if(count<dimensions || offset<0 || stride<offset+count*size) throw new InvalidDataException("Invalid vertex layout "+attr);
        byte[] data;
        if(!streams.TryGetValue(stream,out data))
        {
            using(GraphicsBuffer buffer=mesh.GetVertexBuffer(stream)) data=ReadGpu(buffer);
            streams.Add(stream,data);
        }
        // Makes sure the last vertex lies inside the readback. It is computed in long so large
        // counts cannot overflow.
        if((long)mesh.vertexCount*stride>data.Length) throw new InvalidDataException("Truncated GPU vertex data");
        Vector3[] result=new Vector3[mesh.vertexCount];
        for(int i=0;i<result.Length;i++)
        {
            int p=i*stride+offset;
            float x=Scalar(data,p,format);
            float y=Scalar(data,p+size,format);
            float z=dimensions==3?Scalar(data,p+size*2,format):0f;
            // A single NaN or infinite component rejects the whole mesh.
            if(!Finite(x)||!Finite(y)||!Finite(z)) throw new InvalidDataException("Non-finite GPU vertex attribute");
            result[i]=new Vector3(x,y,z);
        }
        return result;
    }

    /// <summary>
    /// Gives positions, UVs and per-submesh triangle indices. It uses the CPU mesh API when the
    /// mesh is readable, and otherwise decodes GPU buffers with limits of 2,000,000 vertices and
    /// 12,000,000 indices per submesh.
    /// </summary>
    static void Geometry(Mesh mesh,out Vector3[] vertices,out Vector2[] uv,out int[][] triangles)
    {
        triangles=new int[mesh.subMeshCount][];
        if(mesh.isReadable)
        {
            vertices=mesh.vertices;
            uv=mesh.uv;
            for(int s=0;s<triangles.Length;s++) triangles[s]=mesh.GetTriangles(s);
            return;
        }
        if(mesh.vertexCount<=0 || mesh.vertexCount>2000000) throw new InvalidDataException("Invalid GPU vertex count");
        Dictionary<int,byte[]> streams=new Dictionary<int,byte[]>();
        vertices=Attribute(mesh,VertexAttribute.Position,3,streams);
        // Without TexCoord0 the UV array is empty, and callers then write zero UVs.
        uv=mesh.HasVertexAttribute(VertexAttribute.TexCoord0)
            ? Attribute(mesh,VertexAttribute.TexCoord0,2,streams).Select(v=>new Vector2(v.x,v.y)).ToArray()
            : new Vector2[0];
        byte[] indexData;
        using(GraphicsBuffer index=mesh.GetIndexBuffer()) indexData=ReadGpu(index);
        int indexSize=mesh.indexFormat==IndexFormat.UInt32?4:2;
        for(int s=0;s<triangles.Length;s++)
        {
            SubMeshDescriptor sub=mesh.GetSubMesh(s);
            // Only triangle lists are accepted. The end of each submesh range is checked against
            // the index readback in long arithmetic.
            if(sub.topology!=MeshTopology.Triangles || sub.indexCount%3!=0 || sub.indexStart<0 || sub.indexCount<0
                || sub.indexCount>12000000 || ((long)sub.indexStart+sub.indexCount)*indexSize>indexData.Length)
                throw new InvalidDataException("Invalid GPU submesh "+s);
            int[] indices=new int[sub.indexCount];
            for(int i=0;i<indices.Length;i++)
            {
                int p=(sub.indexStart+i)*indexSize;
                // baseVertex is added so the result indexes vertices directly. For example, 16-bit
                // index 5 with baseVertex 100 becomes 105, which must be below the vertex count.
                long value=(indexSize==4?BitConverter.ToUInt32(indexData,p):BitConverter.ToUInt16(indexData,p))+sub.baseVertex;
                if(value<0 || value>=vertices.Length) throw new InvalidDataException("Invalid GPU vertex index");
                indices[i]=(int)value;
            }
            triangles[s]=indices;
        }
    }

    /// <summary>
    /// Counts inactive children and disabled renderers too, as long as a MeshFilter with a mesh is
    /// present.
    /// </summary>
    internal static bool HasRenderableMesh(Transform t)
    {
        return t.GetComponentsInChildren<MeshRenderer>(true).Any(r=>r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh);
    }

    /// <summary>
    /// True when t is root or has root as an ancestor.
    /// </summary>
    static bool Under(Transform t,Transform root)
    {
        for(;t;t=t.parent) if(t==root) return true;
        return false;
    }

    /// <summary>
    /// For each vertex, sums the weights of bones flagged in right. It tries three sources in
    /// order: the variable-count bone weight API, the legacy four-weight array, then raw
    /// BlendIndices and BlendWeight streams from the GPU. Errors from the first two are swallowed,
    /// and result is cleared before each next try.
    /// </summary>
    static float[] RightWeights(Mesh mesh,bool[] right)
    {
        float[] result=new float[mesh.vertexCount];
        try
        {
            Unity.Collections.NativeArray<byte> counts=mesh.GetBonesPerVertex();
            Unity.Collections.NativeArray<BoneWeight1> weights=mesh.GetAllBoneWeights();
            if(counts.Length==result.Length && weights.Length>0)
            {
                int read=0;
                for(int i=0;i<result.Length;i++)
                {
                    for(int j=0;j<counts[i];j++)
                    {
                        BoneWeight1 w=weights[read++];
                        if(w.boneIndex>=0 && w.boneIndex<right.Length && right[w.boneIndex]) result[i]+=w.weight;
                    }
                }
                // Weights are used only if reading consumed exactly all of them. Otherwise the
                // next source is tried, and an overrun is caught by the catch below.
                if(read==weights.Length) return result;
            }
        }
        catch(Exception) { }
        Array.Clear(result,0,result.Length);
        try
        {
            BoneWeight[] weights=mesh.boneWeights;
            // An empty or mismatched legacy array falls through to the GPU decode.
            if(weights.Length==result.Length)
            {
                for(int i=0;i<result.Length;i++)
                {
                    BoneWeight w=weights[i];
                    if(w.boneIndex0>=0 && w.boneIndex0<right.Length && right[w.boneIndex0]) result[i]+=w.weight0;
                    if(w.boneIndex1>=0 && w.boneIndex1<right.Length && right[w.boneIndex1]) result[i]+=w.weight1;
                    if(w.boneIndex2>=0 && w.boneIndex2<right.Length && right[w.boneIndex2]) result[i]+=w.weight2;
                    if(w.boneIndex3>=0 && w.boneIndex3<right.Length && right[w.boneIndex3]) result[i]+=w.weight3;
                }
                return result;
            }
        }
        catch(Exception) { }
        Array.Clear(result,0,result.Length);

        VertexAttribute indicesAttr=VertexAttribute.BlendIndices;
        VertexAttribute weightsAttr=VertexAttribute.BlendWeight;
        if(!mesh.HasVertexAttribute(indicesAttr) || !mesh.HasVertexAttribute(weightsAttr))
            throw new InvalidDataException("Axe skin weights not available");
        int indexStream=mesh.GetVertexAttributeStream(indicesAttr);
        int weightStream=mesh.GetVertexAttributeStream(weightsAttr);
        int indexCount=mesh.GetVertexAttributeDimension(indicesAttr);
        int weightCount=mesh.GetVertexAttributeDimension(weightsAttr);
        int indexOffset=mesh.GetVertexAttributeOffset(indicesAttr);
        int weightOffset=mesh.GetVertexAttributeOffset(weightsAttr);
        int indexStride=mesh.GetVertexBufferStride(indexStream);
        int weightStride=mesh.GetVertexBufferStride(weightStream);
        VertexAttributeFormat indexFormat=mesh.GetVertexAttributeFormat(indicesAttr);
        VertexAttributeFormat weightFormat=mesh.GetVertexAttributeFormat(weightsAttr);
        int indexSize=FormatSize(indexFormat);
        int weightSize=FormatSize(weightFormat);
        byte[] indices;
        using(GraphicsBuffer indicesBuffer=mesh.GetVertexBuffer(indexStream)) indices=ReadGpu(indicesBuffer);
        byte[] weightData;
        // When indices and weights share a stream, the one readback serves both.
        if(indexStream==weightStream) weightData=indices;
        else using(GraphicsBuffer weightsBuffer=mesh.GetVertexBuffer(weightStream)) weightData=ReadGpu(weightsBuffer);
        // Each attribute needs 1 to 4 components that fit within its stride, and both readbacks
        // must cover every vertex.
        if(indexCount<1 || indexCount>4 || weightCount<1 || weightCount>4 || indexOffset<0 || weightOffset<0
            || indexOffset+indexCount*indexSize>indexStride || weightOffset+weightCount*weightSize>weightStride
            || (long)result.Length*indexStride>indices.Length || (long)result.Length*weightStride>weightData.Length)
            throw new InvalidDataException("Invalid axe skin layout");
        for(int v=0;v<result.Length;v++)
        {
            float total=0f;
            for(int j=0;j<indexCount;j++)
            {
                int bone=(int)Scalar(indices,v*indexStride+indexOffset+j*indexSize,indexFormat);
                // Slots beyond the stored weights are filled implicitly. The first missing one
                // gets 1 minus the sum so far, and the rest get 0. Example: stored weights 0.5,
                // 0.3 and 0.1 give a fourth weight of 0.1.
                float w=j<weightCount
                    ? Scalar(weightData,v*weightStride+weightOffset+j*weightSize,weightFormat)
                    : j==weightCount ? Mathf.Max(0f,1f-total) : 0f;
                if(!Finite(w) || w<0f || w>1.001f) throw new InvalidDataException("Invalid axe skin weight");
                total+=w;
                if(w>0f && bone>=0 && bone<right.Length && right[bone]) result[v]+=w;
            }
        }
        return result;
    }

    /// <summary>
    /// Takes the first skinned mesh under attach_skin whose bones include both RightHand and
    /// LeftHand. It keeps only triangles whose three vertices are more than half weighted to the
    /// right hand's bones, bakes the frame into the vertices and recenters them. The split must
    /// keep at least one triangle, drop at least one, and leave none mixed, or it throws.
    /// </summary>
    static List<Part> SingleAxe(GameObject item)
    {
        Transform skinRoot=item.transform.Find("attach_skin");
        if(!skinRoot) throw new InvalidOperationException("AxeBerzerkr: attach_skin missing");
        SkinnedMeshRenderer selected=skinRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .FirstOrDefault(r=>r.sharedMesh && r.bones.Any(b=>b && b.name=="RightHand") && r.bones.Any(b=>b && b.name=="LeftHand"));
        if(!selected) throw new InvalidOperationException("AxeBerzerkr: equipped hand mesh missing");
        Mesh visual=selected.sharedMesh;
        Transform[] bones=selected.bones;
        Transform hand=bones.First(b=>b && b.name=="RightHand");
        // True for RightHand and every bone beneath it, and false for null bone slots.
        bool[] right=bones.Select(b=>b && Under(b,hand)).ToArray();
        float[] weights=RightWeights(visual,right);
        Vector3[] vertices;
        Vector2[] uv;
        int[][] groups;
        Geometry(visual,out vertices,out uv,out groups);
        Matrix4x4 frame=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,item.transform.localScale)
            * item.transform.worldToLocalMatrix * selected.transform.localToWorldMatrix;
        // The inverse transpose keeps normals perpendicular to surfaces under non-uniform scale.
        Matrix4x4 normalMatrix=frame.inverse.transpose;
        Vector3[] normals=null;
        // Normals are optional. If reading them fails, they are recalculated after the mesh is
        // built.
        try
        {
            normals=visual.isReadable
                ? visual.normals
                : Attribute(visual,VertexAttribute.Normal,3,new Dictionary<int,byte[]>());
        }
        catch(Exception) { }
        Dictionary<int,int> map=new Dictionary<int,int>();
        List<Vector3> v=new List<Vector3>();
        List<Vector2> u=new List<Vector2>();
        List<Vector3> n=new List<Vector3>();
        List<int[]> outGroups=new List<int[]>();
        int triangles=0,removed=0,mixed=0;
        bool hasNormals=normals!=null && normals.Length==vertices.Length;
        // A negative determinant mirrors the geometry, so b and c are swapped below to keep
        // triangles facing out.
        bool mirrored=frame.determinant<0f;
        // Compacts the kept vertices. On first use an index appends its transformed position, UV
        // and normal and gets the next new index. Example: source indices 40, 41, 40 become 0, 1,
        // 0.
        int Map(int index)
        {
            int value;
            if(map.TryGetValue(index,out value)) return value;
            value=v.Count;
            map.Add(index,value);
            v.Add(frame.MultiplyPoint3x4(vertices[index]));
            u.Add(uv.Length==vertices.Length?uv[index]:Vector2.zero);
            if(hasNormals) n.Add(normalMatrix.MultiplyVector(normals[index]).normalized);
            return value;
        }
        foreach(int[] group in groups)
        {
            List<int> output=new List<int>();
            for(int t=0;t<group.Length;t+=3)
            {
                int a=group[t],b=group[t+1],c=group[t+2];
                bool aa=weights[a]>0.5f,bb=weights[b]>0.5f,cc=weights[c]>0.5f;
                if(aa && bb && cc)
                {
                    output.Add(Map(a));
                    output.Add(Map(mirrored?c:b));
                    output.Add(Map(mirrored?b:c));
                    triangles++;
                }
                else if(!aa && !bb && !cc) removed++;
                else mixed++;
            }
            outGroups.Add(output.ToArray());
        }
        if(triangles==0 || removed==0 || mixed>0)
            throw new InvalidDataException("Axe hand split invalid: right="+triangles+", other="+removed+", mixed="+mixed);
        // Recenters on the kept geometry's bounds center, so the mesh origin sits in its middle.
        // v[0] exists because at least one triangle was kept.
        Bounds bounds=new Bounds(v[0],Vector3.zero);
        foreach(Vector3 point in v) bounds.Encapsulate(point);
        for(int i=0;i<v.Count;i++) v[i]-=bounds.center;
        Mesh mesh=new Mesh { name="Corpse_Berserkir_RightOnly" };
        // 16-bit indices can address only 65536 vertices, so larger results switch to 32-bit.
        if(v.Count>65535) mesh.indexFormat=IndexFormat.UInt32;
        mesh.SetVertices(v);
        mesh.SetUVs(0,u);
        mesh.subMeshCount=outGroups.Count;
        for(int s=0;s<outGroups.Count;s++) mesh.SetTriangles(outGroups[s],s);
        if(hasNormals) mesh.SetNormals(n); else mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        PoseBridge.Status("Single Berserkir axe: right triangles="+triangles+", removed="+removed+", vertices="+v.Count+", size="+mesh.bounds.size);
        // The skinned renderer is kept only for materials and property blocks. Frame is identity
        // because the transform is already baked into the vertices.
        return new List<Part> { new Part { Renderer=selected,Mesh=mesh,Frame=Matrix4x4.identity } };
    }

    /// <summary>
    /// Exports each kind on its own, so a failure is warned and the loop goes on. Layout: SvmMagic,
    /// a header transform (zero position, quaternion 0,0,0,1, unit scale), part count, then per
    /// part the vertex count with Frame-applied positions and UVs. After that come the submesh
    /// count and, per submesh, material name, color, texture string and indices.
    /// </summary>
    internal static void ExportLibrary(Action<string> info,Action<string> warn)
    {
        for(int kind=0;kind<Names.Length;kind++)
        {
            try
            {
                List<Part> parts=Parts(kind);
                Directory.CreateDirectory(Folder);
                string path=Path.Combine(Folder,"weapon_"+AssetName(kind)+".svm");
                // Writes to a temporary file first, so an exception while writing leaves any
                // earlier export at path untouched.
                string tmp=path+".tmp";
                using(BinaryWriter w=new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(SvmMagic);
                    Vec(w,Vector3.zero);w.Write(0f);w.Write(0f);w.Write(0f);w.Write(1f);Vec(w,Vector3.one);
                    w.Write(parts.Count);
                    for(int pi=0;pi<parts.Count;pi++)
                    {
                        Part part=parts[pi];
                        Mesh m=part.Mesh;
                        Vector3[] vertices;Vector2[] uv;int[][] triangles;
                        Geometry(m,out vertices,out uv,out triangles);
                        w.Write(vertices.Length);
                        for(int v=0;v<vertices.Length;v++)
                        {
                            Vec(w,part.Frame.MultiplyPoint3x4(vertices[v]));
                            Vector2 texcoord=uv.Length==vertices.Length?uv[v]:Vector2.zero;
                            w.Write(texcoord.x);w.Write(texcoord.y);
                        }
                        Material[] mats=part.Renderer.sharedMaterials;
                        w.Write(m.subMeshCount);
                        for(int s=0;s<m.subMeshCount;s++)
                        {
                            Material mat=s<mats.Length?mats[s]:null;
                            // Falls back to the weapon name when the renderer has fewer materials
                            // than the mesh has submeshes.
                            w.Write(mat?mat.name:Names[kind]);
                            Color c=mat && mat.HasProperty("_Color")?mat.GetColor("_Color"):Color.white;
                            w.Write(c.r);w.Write(c.g);w.Write(c.b);w.Write(c.a);
                            string tex="";
                            if(mat)
                            {
                                // A texture failure only warns, and the entry then keeps an empty
                                // texture string.
                                try{tex=PoseBridge.SaveTexture(mat.mainTexture,"weapon_"+AssetName(kind)+"_"+pi+"_"+s+".png");}
                                catch(Exception e){warn("Weapon texture: "+e.Message);}
                            }
                            w.Write(tex);
                            int[] tri=triangles[s];
                            w.Write(tri.Length);for(int i=0;i<tri.Length;i++)w.Write(tri[i]);
                        }
                    }
                }
                if(File.Exists(path)) File.Delete(path);
                File.Move(tmp,path);
                info("Exported decorative weapon "+Names[kind]);
                // Reports GPU readback if any part's mesh was not CPU-readable.
                PoseBridge.Status("Weapon export "+Names[kind]+": OK ("+(parts.Any(p=>!p.Mesh.isReadable)?"GPU readback":"CPU mesh")+")");
            }
            catch(Exception e){warn("Weapon export "+Names[kind]+": "+e.Message);PoseBridge.Status("Weapon export "+Names[kind]+": "+e.Message);}
        }
    }

    /// <summary>
    /// One weapon placement: kind, plus position, rotation and scale relative to the chest bone.
    /// </summary>
    class Entry
    {
        public int Kind;public Vector3 Position,Scale;public Quaternion Rotation;
    }

    /// <summary>
    /// Loads the embedded placements for one body. A missing resource gives an empty list silently.
    /// Any invalid value warns and discards every entry for that body. Layout: Magic, id, count (0
    /// to 128), then per entry kind, position, quaternion (x, y, z, w) and scale.
    /// </summary>
    static List<Entry> Read(int id,Action<string> warn)
    {
        string res="body_"+id+"_weapons.wpt";
        try
        {
            using(Stream s=typeof(WeaponVisuals).Assembly.GetManifestResourceStream("Corpse01.Poses."+res))
            {
                if(s==null) return new List<Entry>();
                using(BinaryReader r=new BinaryReader(s))
                {
                    if(r.ReadUInt32()!=Magic || r.ReadInt32()!=id) throw new InvalidDataException("Invalid weapon data header");
                    int count=r.ReadInt32();
                    if(count<0||count>128) throw new InvalidDataException("Invalid weapon count");
                    List<Entry> list=new List<Entry>();
                    for(int i=0;i<count;i++)
                    {
                        Entry e=new Entry{Kind=r.ReadInt32(),Position=Vec(r),Rotation=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()),Scale=Vec(r)};
                        float sq=e.Rotation.x*e.Rotation.x+e.Rotation.y*e.Rotation.y+e.Rotation.z*e.Rotation.z+e.Rotation.w*e.Rotation.w;
                        // Rejects out-of-range kinds, non-finite values, positions more than 5
                        // units from the chest (squared 25), quaternions whose squared length is
                        // outside 0.99 to 1.01, and any scale axis outside 0.001 to 10.
                        if(e.Kind<0||e.Kind>=Names.Length||!new[]{e.Position.x,e.Position.y,e.Position.z,e.Rotation.x,e.Rotation.y,e.Rotation.z,e.Rotation.w,e.Scale.x,e.Scale.y,e.Scale.z}.All(Finite)||e.Position.sqrMagnitude>25f||sq<.99f||sq>1.01f||Mathf.Min(e.Scale.x,Mathf.Min(e.Scale.y,e.Scale.z))<.001f||Mathf.Max(e.Scale.x,Mathf.Max(e.Scale.y,e.Scale.z))>10f) throw new InvalidDataException("Invalid weapon transform");
                        e.Rotation=e.Rotation.normalized;list.Add(e);
                    }
                    // Trailing bytes after the last entry also make the data invalid.
                    if(s.Position!=s.Length) throw new InvalidDataException("Unexpected weapon bytes");
                    return list;
                }
            }
        }
        catch(Exception e){warn("Body "+id+" weapon data: "+e.Message);return new List<Entry>();}
    }

    /// <summary>
    /// Builds one anchor per placement under root, with a child per part, and groups the new
    /// renderers by their source renderer. If an entry fails, its anchor is destroyed and the next
    /// entry is tried. Each group is merged only after all entries are placed.
    /// </summary>
    internal static void Add(GameObject root,Transform chest,int id,Action<string> info,Action<string> warn)
    {
        if(!chest){warn("Body "+id+": no Spine2 for decorative weapons");return;}
        int total=0;
        Dictionary<Renderer,List<MeshRenderer>> batches=new Dictionary<Renderer,List<MeshRenderer>>();
        foreach(Entry entry in Read(id,warn))
        {
            GameObject anchor=null;
            try
            {
                List<Part> parts=Parts(entry.Kind);
                anchor=new GameObject("CorpseDecor_"+Names[entry.Kind]+"_"+(++total));
                anchor.transform.SetParent(root.transform,false);
                // The offset is rotated by the chest but not scaled, so entry positions are
                // world-sized offsets from the chest.
                anchor.transform.SetPositionAndRotation(chest.position+chest.rotation*entry.Position,chest.rotation*entry.Rotation);
                anchor.transform.localScale=entry.Scale;
                foreach(Part p in parts)
                {
                    GameObject vis=new GameObject(p.Renderer.name+"_DecorVisual");
                    vis.transform.SetParent(anchor.transform,false);
                    // Splits Frame into local position, rotation and lossy scale, because a
                    // transform cannot hold a general matrix.
                    vis.transform.localPosition=p.Frame.MultiplyPoint3x4(Vector3.zero);
                    vis.transform.localRotation=p.Frame.rotation;
                    vis.transform.localScale=p.Frame.lossyScale;
                    MeshFilter f=vis.AddComponent<MeshFilter>();f.sharedMesh=p.Mesh;
                    MeshRenderer mr=vis.AddComponent<MeshRenderer>();mr.sharedMaterials=p.Renderer.sharedMaterials;
                    // Copies the source renderer's whole-renderer property block first, then each
                    // per-material block, clearing the block between reads.
                    MaterialPropertyBlock rootBlock=new MaterialPropertyBlock();
                    p.Renderer.GetPropertyBlock(rootBlock);
                    mr.SetPropertyBlock(rootBlock);
                    for(int i=0;i<mr.sharedMaterials.Length;i++)
                    {
                        rootBlock.Clear();
                        p.Renderer.GetPropertyBlock(rootBlock,i);
                        mr.SetPropertyBlock(rootBlock,i);
                    }
                    List<MeshRenderer> list;
                    // Keyed by source renderer, so copies of the same prefab renderer from
                    // different placements end up in one merge call.
                    if(!batches.TryGetValue(p.Renderer,out list)){list=new List<MeshRenderer>();batches[p.Renderer]=list;}
                    list.Add(mr);
                }
            }
            catch(Exception e){if(anchor)UnityEngine.Object.DestroyImmediate(anchor);warn("Body "+id+" decorative weapon: "+e);}
        }
        foreach(List<MeshRenderer> renderers in batches.Values) CorpseStaticMeshes.Merge(root,renderers,info,warn);
        info("Body "+id+": decorative weapon count "+total);
    }
}
