/*
 * Keeps a skinned body and a mounted joint posed around a head transform every frame, and moves
 * body poses and rigs between the game and binary files in a config folder. CorpseHelmetMount
 * caches each skin bone's rest transform relative to the native head bone, sorted parents first.
 * On Start and each LateUpdate it re-poses those bones from the current Head matrix, then places
 * Joint at Head plus Offset and Rotation. PoseBridge validates a whole pose file or embedded
 * resource before writing any bone, and exports mesh, bones, weights, triangles and textures
 * through a temporary file. Initialize sets the flag that Status checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Visual is not read by any code here; the other public fields must be set before Start, since
/// Align returns early without Head or Joint.
/// </summary>
public sealed class CorpseHelmetMount : MonoBehaviour
{
    public VisEquipment Visual;
    public SkinnedMeshRenderer Driver;
    public Transform Head;
    public Transform NativeHead;
    public Transform Joint;
    public Vector3 Offset;
    public Quaternion Rotation = Quaternion.identity;

    /// <summary>
    /// Cached by PrepareBones: bones in parent-first order, each paired with its rest matrix
    /// relative to the native head's rest matrix.
    /// </summary>
    Transform[] bones;
    Matrix4x4[] headRelative;
    /// <summary>
    /// Head matrix at the last completed Align, used to skip repeated work.
    /// </summary>
    Matrix4x4 alignedFrame;
    bool aligned;

    /// <summary>
    /// Counts the transform plus its ancestors, so a root gives 1 and a null transform gives 0.
    /// </summary>
    static int Depth(Transform bone)
    {
        int d = 0;
        for (; bone; bone = bone.parent) d++;
        return d;
    }

    void PrepareBones()
    {
        // Runs its body once; if the head is not a skin bone or the bindpose count differs, bones
        // stays null and Align falls back to copying the head pose.
        if (bones != null || !Driver || !Driver.sharedMesh || !NativeHead) return;
        Transform[] skinBones = Driver.bones; Matrix4x4[] bind = Driver.sharedMesh.bindposes;
        int headIndex = Array.IndexOf(skinBones, NativeHead);
        if (headIndex < 0 || bind.Length != skinBones.Length) return;
        // Renderer localToWorld times an inverse bindpose gives a bone's rest world matrix;
        // inverting the head's maps world space into head rest space.
        Matrix4x4 inverseHead = (Driver.transform.localToWorldMatrix * bind[headIndex].inverse).inverse;
        // Null bones are dropped and the rest are sorted by depth, so a parent is positioned
        // before its children and does not drag them afterwards.
        int[] ordered = Enumerable.Range(0, skinBones.Length)
            .Where((int i) => skinBones[i])
            .OrderBy((int i) => Depth(skinBones[i]))
            .ToArray();
        bones = ordered.Select((int i) => skinBones[i]).ToArray();
        // The head's own entry works out to identity, so NativeHead lands exactly on Head and
        // every other bone keeps its rest offset from it.
        headRelative = ordered.Select((int i) => inverseHead * Driver.transform.localToWorldMatrix * bind[i].inverse).ToArray();
    }

    public void Align()
    {
        if (!Head || !Joint) return;
        PrepareBones();
        Matrix4x4 frame = Head.localToWorldMatrix;
        // Skips only when Head is unchanged and NativeHead is still within 1e-4 units (squared
        // 1e-8) and 0.001 degrees of Head; if something else moved the native head, the pose is
        // re-applied.
        if (aligned && alignedFrame == frame &&
            (!NativeHead || ((NativeHead.position - Head.position).sqrMagnitude < 1e-8f &&
             Quaternion.Angle(NativeHead.rotation, Head.rotation) < 0.001f))) return;
        if (bones != null)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i]) continue;
                Matrix4x4 world = Head.localToWorldMatrix * headRelative[i];
                // The translation column gives the position and world.rotation drops scale.
                bones[i].SetPositionAndRotation(world.MultiplyPoint3x4(Vector3.zero), world.rotation);
            }
        }
        else if (NativeHead && NativeHead != Head)
        {
            NativeHead.position = Head.position;
            NativeHead.rotation = Head.rotation;
        }
        // Offset is in Head's local axes: with Head turned 90 degrees about Z, an Offset of (0,
        // 0.1, 0) moves Joint by (-0.1, 0, 0).
        Joint.position = Head.position + (Head.rotation * Offset);
        Joint.rotation = Head.rotation * Rotation;
        // Recorded only after the full pass, so the early exit never skips a partial pose.
        alignedFrame = frame;
        aligned = true;
    }

    void Start() { Align(); }
    void LateUpdate() { Align(); }
}

static class PoseBridge
{
    /// <summary>
    /// Header tags written first by Export and checked first by TryApply.
    /// </summary>
    const uint PoseMagic = 0x31504856, RigMagic = 0x31475256;
    static bool exportEnabled;
    static string Folder { get { return Path.Combine(BepInEx.Paths.ConfigPath, "Corpse01_Poses"); } }
    /// <summary>
    /// Ids 7, 8 and 5 map to fixed file names; any other id uses body_&lt;id&gt;.pose.
    /// </summary>
    static string PosePath(int id) { return Path.Combine(Folder, id == 7 ? "body_7_v038.pose" : id == 8 ? "body_8_v049.pose" : id == 5 ? "body_5_v048.pose" : "body_" + id + ".pose"); }

    /// <summary>
    /// Must run before Status, which writes nothing until exportEnabled is set; the status file is
    /// overwritten only when export is enabled.
    /// </summary>
    internal static void Initialize(bool enabled, Action<string> info, Action<string> warn)
    {
        exportEnabled = enabled;
        try
        {
            Directory.CreateDirectory(Folder);
            string message = "Props_Corpses 0.9.0 | ExportRigs=" + enabled + " | Folder=" + Folder;
            if (enabled) File.WriteAllText(Path.Combine(Folder, "export_status.txt"), message + Environment.NewLine);
            info(message);
        }
        catch (Exception e) { warn("Cannot initialize Blender export folder: " + e); }
    }

    internal static void Status(string message)
    {
        if (!exportEnabled) return;
        // Timestamps use the sortable "s" format; write errors are swallowed so status logging
        // cannot break the caller.
        try { File.AppendAllText(Path.Combine(Folder, "export_status.txt"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Readers mirror writers field for field, so pose and rig files share the same vector and
    /// quaternion layout.
    /// </summary>
    static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static void Quat(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
    static Vector3 Vec(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    static Quaternion Quat(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
    static int Depth(Transform t) { int d = 0; for (; t; t = t.parent) d++; return d; }

    /// <summary>
    /// Finds the nearest ancestor that is itself a skin bone, skipping transforms outside the
    /// array; returns -1 when none exists.
    /// </summary>
    static int ParentIndex(Transform[] bones, int i)
    {
        for (Transform p = bones[i].parent; p; p = p.parent)
        {
            int n = Array.IndexOf(bones, p);
            if (n >= 0) return n;
        }
        return -1;
    }

    internal static bool Apply(int id, SkinnedMeshRenderer skin, Transform frame, Action<string> info, Action<string> warn)
    {
        string resource = "Corpse01.Poses.body_" + id + ".pose";
        Assembly asm = typeof(PoseBridge).Assembly;
        // A pose file in the export folder comes first; a rejected one falls back to the resource.
        string file = PosePath(id);
        if (File.Exists(file) && TryApply(id, skin, frame, () => File.OpenRead(file), file, info, warn)) return true;
        if (!asm.GetManifestResourceNames().Contains(resource)) return false;
        // Returns false only when the file is missing or rejected and no matching resource exists,
        // or the resource is rejected too.
        return TryApply(id, skin, frame, () => asm.GetManifestResourceStream(resource), "embedded " + resource, info, warn);
    }

    /// <summary>
    /// Parses the whole stream into p and q before touching any bone, so a bad file leaves the
    /// current pose unchanged. Layout: tag, id, bone count, then per bone a name, parent index, 3
    /// position floats and 4 rotation floats.
    /// </summary>
    static bool TryApply(int id, SkinnedMeshRenderer skin, Transform frame, Func<Stream> open, string source, Action<string> info, Action<string> warn)
    {
        Transform[] bones = skin.bones;
        try
        {
            Vector3[] p = new Vector3[bones.Length];
            Quaternion[] q = new Quaternion[bones.Length];
            using (BinaryReader r = new BinaryReader(open()))
            {
                if (r.ReadUInt32() != PoseMagic || r.ReadInt32() != id || r.ReadInt32() != bones.Length)
                    throw new InvalidDataException("Pose version, ID or bone count mismatch");
                for (int i = 0; i < bones.Length; i++)
                {
                    // Name and parent index must match per bone, so the file skeleton has to equal
                    // the renderer's hierarchy.
                    if (!bones[i] || r.ReadString() != bones[i].name || r.ReadInt32() != ParentIndex(bones, i))
                        throw new InvalidDataException("Skeleton mismatch at bone " + i);
                    p[i] = Vec(r); q[i] = Quat(r);
                    // Positions farther than 5 units from frame (squared 25) are rejected.
                    if (!Finite(p[i].x) || !Finite(p[i].y) || !Finite(p[i].z) || p[i].sqrMagnitude > 25f ||
                        !Finite(q[i].x) || !Finite(q[i].y) || !Finite(q[i].z) || !Finite(q[i].w))
                        throw new InvalidDataException("Invalid bone transform");
                    // Squared length must lie within 0.99 to 1.01; for example (0, 0, 0, 0.999)
                    // gives 0.998, passes, and is then normalized.
                    float n = q[i].x * q[i].x + q[i].y * q[i].y + q[i].z * q[i].z + q[i].w * q[i].w;
                    if (n < 0.99f || n > 1.01f) throw new InvalidDataException("Non-unit bone rotation");
                    q[i] = q[i].normalized;
                }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing bytes");
            }
            // Depth order again puts parents before children, since setting a parent's world pose
            // later would move already placed children.
            foreach (int i in Enumerable.OrderBy(Enumerable.Range(0, bones.Length), (int i) => Depth(bones[i])))
            {
                // Stored values are local to frame, matching what Export writes.
                bones[i].position = frame.TransformPoint(p[i]);
                bones[i].rotation = frame.rotation * q[i];
            }
            info("Loaded Blender pose: " + source);
            return true;
        }
        catch (Exception e) { warn("Blender pose rejected (" + source + "): " + e.Message); return false; }
    }

    internal static void Export(int id, SkinnedMeshRenderer skin, Transform frame, Matrix4x4 restMesh, Action<string> info, Action<string> warn)
    {
        string temp = null;
        Status("Exporting body " + id);
        try
        {
            Directory.CreateDirectory(Folder);
            Mesh mesh = skin.sharedMesh; Transform[] bones = skin.bones; Matrix4x4[] bind = mesh.bindposes;
            BoneWeight[] weights = mesh.boneWeights; Vector3[] verts = mesh.vertices; Vector2[] uv = mesh.uv;
            // Requires a readable mesh, one bindpose per bone, one weight per vertex and no null
            // bones.
            if (!mesh.isReadable || bones.Length != bind.Length || weights.Length != verts.Length || bones.Any((Transform t) => !t))
                throw new InvalidDataException("Player mesh is not readable or lacks skin weights");
            // Bakes active blend shapes into the exported vertices using only the last frame,
            // scaled linearly: weight 50 against a last-frame weight of 100 adds half its delta.
            for (int s = 0; s < mesh.blendShapeCount; s++)
            {
                int frames = mesh.GetBlendShapeFrameCount(s);
                float weight = skin.GetBlendShapeWeight(s);
                if (frames == 0 || Mathf.Abs(weight) < .001f) continue;
                int last = frames - 1; float full = mesh.GetBlendShapeFrameWeight(s, last);
                if (Mathf.Abs(full) < .001f) continue;
                Vector3[] dv = new Vector3[verts.Length], dn = new Vector3[verts.Length], dt = new Vector3[verts.Length];
                mesh.GetBlendShapeFrameVertices(s, last, dv, dn, dt);
                for (int v = 0; v < verts.Length; v++) verts[v] += dv[v] * (weight / full);
            }
            Directory.CreateDirectory(Folder);
            string rigName = id == 7 ? "body_7_v038.vhrig" : id == 8 ? "body_8_v049.vhrig" : id == 5 ? "body_5_v048.vhrig" : "body_" + id + ".vhrig"; string path = Path.Combine(Folder, rigName);
            // Writes to a temporary file first so a failed export never leaves a partial rig under
            // the final name.
            temp = path + ".tmp";
            using (BinaryWriter w = new BinaryWriter(File.Create(temp)))
            {
                w.Write(RigMagic); w.Write(id); w.Write(bones.Length);
                for (int i = 0; i < bones.Length; i++)
                {
                    w.Write(bones[i].name); w.Write(ParentIndex(bones, i));
                    // Rest pose comes from restMesh times the inverse bindpose; the current pose
                    // follows, made relative to frame.
                    Matrix4x4 rest = restMesh * bind[i].inverse;
                    Vec(w, rest.MultiplyPoint3x4(Vector3.zero)); Quat(w, rest.rotation);
                    Vec(w, frame.InverseTransformPoint(bones[i].position));
                    Quat(w, Quaternion.Inverse(frame.rotation) * bones[i].rotation);
                }
                w.Write(verts.Length);
                for (int v = 0; v < verts.Length; v++)
                {
                    // Each vertex gets its restMesh-transformed position, a UV (zero when UV and
                    // vertex counts differ) and four bone index and weight pairs.
                    Vec(w, restMesh.MultiplyPoint3x4(verts[v])); Vector2 texcoord = uv.Length == verts.Length ? uv[v] : Vector2.zero; w.Write(texcoord.x); w.Write(texcoord.y);
                    BoneWeight boneWeight = weights[v]; w.Write(boneWeight.boneIndex0); w.Write(boneWeight.weight0); w.Write(boneWeight.boneIndex1); w.Write(boneWeight.weight1); w.Write(boneWeight.boneIndex2); w.Write(boneWeight.weight2); w.Write(boneWeight.boneIndex3); w.Write(boneWeight.weight3);
                }
                // Per submesh: material name or "Body", _Color or white, saved texture name or
                // empty, then triangle indices.
                Material[] materials = skin.sharedMaterials; w.Write(mesh.subMeshCount);
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    Material m = s < materials.Length ? materials[s] : null;
                    w.Write(m ? m.name : "Body");
                    Color c = m && m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                    w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a);
                    string textureName = "";
                    // Texture failures only warn, so the rig is still written with an empty
                    // texture name.
                    try { if (m) textureName = SaveTexture(m.mainTexture, "body_" + id + "_mat_" + s + ".png"); }
                    catch (Exception e) { warn("Texture export: " + e.Message); }
                    w.Write(textureName);
                    int[] tri = mesh.GetTriangles(s); w.Write(tri.Length);
                    foreach (int t in tri) w.Write(t);
                }
            }
            // The old rig is deleted first because File.Move does not overwrite an existing file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            info("Blender rig exported: " + path);
            Status("OK: " + path);
        }
        catch (Exception e) { warn("Blender export failed for body " + id + ": " + e); Status("ERROR body " + id + ": " + e); }
        finally { try { if (temp != null && File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Returns the written file name, or an empty string when nothing was saved; the PNG encoder is
    /// found by reflection and missing support yields an empty string.
    /// </summary>
    internal static string SaveTexture(Texture texture, string name)
    {
        if (!texture || texture.width <= 0 || texture.height <= 0) return "";
        Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
        if (imageConversion == null) return "";
        MethodInfo encode = imageConversion.GetMethod("EncodeToPNG", BindingFlags.Public | BindingFlags.Static, null,
            new Type[] { typeof(Texture2D) }, null);
        if (encode == null) return "";
        Texture2D direct = texture as Texture2D;
        // A readable Texture2D is encoded directly; otherwise, or when that yields no bytes, the
        // texture is copied through the GPU.
        if (direct && direct.isReadable)
        {
            byte[] directBytes = encode.Invoke(null, new object[] { direct }) as byte[];
            if (directBytes != null && directBytes.Length > 0)
            {
                File.WriteAllBytes(Path.Combine(Folder, name), directBytes);
                return name;
            }
        }
        RenderTexture previous = RenderTexture.active, temporary = null;
        Texture2D copy = null;
        try
        {
            // Blits into a temporary ARGB32 target and reads it back, because ReadPixels copies
            // from the active render target.
            temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;
            copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            copy.Apply();
            byte[] bytes = encode.Invoke(null, new object[] { copy }) as byte[];
            if (bytes == null || bytes.Length == 0) return "";
            File.WriteAllBytes(Path.Combine(Folder, name), bytes);
            return name;
        }
        finally { RenderTexture.active = previous; if (temporary) RenderTexture.ReleaseTemporary(temporary); if (copy) UnityEngine.Object.Destroy(copy); }
    }
}
