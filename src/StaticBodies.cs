/*
 * Builds a static, unskinned copy of a player body under a given root from an embedded gzip mesh
 * resource, and returns a transform marking where the head goes. AddVisual first picks the live
 * player's body renderer and collects source materials: skin, hair, entrails and two fallbacks
 * taken from static prefabs. It then reads and validates the stream one submesh at a time, giving
 * each submesh a child renderer whose material comes from the local MaterialFor cache. Each
 * triangle is also binned into a grid of bounds, which becomes box colliders once reading ends. In
 * headless mode the stream is still fully validated and the colliders are still built, but no
 * meshes, materials or textures are created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Props_Corpses;
using UnityEngine;

internal static class StaticBodies {
    /// <summary>
    /// Rejects NaN and both infinities, so corrupt stream floats are caught before they reach a
    /// mesh or a transform.
    /// </summary>
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    /// <summary>
    /// A shader counts as usable only if it exists, is supported, and is not Unity's error shader.
    /// </summary>
    static bool Usable(Shader s) { return s && s.isSupported && s.name != "Hidden/InternalErrorShader"; }
    static Texture FindTexture(Material m) {
        if (!m) return null;
        // The keys are tried in order; an assigned texture on the first present key wins. Only if
        // none yields a texture does it fall back to mainTexture.
        foreach (var k in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" }) if (m.HasProperty(k)) { var t = m.GetTexture(k); if (t) return t; }
        return m.mainTexture;
    }
    /// <summary>Copies a texture into an opaque RGB Texture2D with the
    /// source's sampler settings. Returns null for an unsuitable source.</summary>
    static Texture OpaqueTexture(Texture source) {
        // Zero-sized or missing sources return null rather than throwing, so callers can fall back
        // to the original texture.
        if (!source || source.width <= 0 || source.height <= 0) return null;
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture rt = null;
        Texture2D copy = null;
        try {
            // Blitting into an ARGB32 target works even when the source is compressed or
            // unreadable, which ReadPixels needs.
            rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            // RGB24 has no alpha channel, so ReadPixels drops alpha and the copy is always fully
            // opaque. The true argument allocates a mip chain.
            copy = new Texture2D(source.width, source.height, TextureFormat.RGB24, true);
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            copy.filterMode = source.filterMode; copy.wrapMode = source.wrapMode; copy.anisoLevel = source.anisoLevel;
            // Apply(true, true) builds the mipmaps from the read pixels and then frees the CPU
            // copy, so the texture cannot be read back afterwards.
            copy.name = "Corpse01_Entrails_Opaque"; copy.Apply(true, true);
            return copy;
        } catch {
            // Only the half-built Texture2D is destroyed here; the exception still reaches the
            // caller, which turns it into a warning.
            if (copy) UnityEngine.Object.Destroy(copy);
            throw;
        } finally {
            // Restoring the previous active target and releasing the temporary one happen on
            // success and on failure alike.
            RenderTexture.active = previousActive;
            if (rt) RenderTexture.ReleaseTemporary(rt);
        }
    }
    static bool OpaqueMaterial(Material m) {
        // Unity treats render queues above 2500 as transparent, so such materials are rejected
        // even if their tags look opaque.
        if (!m || !Usable(m.shader) || m.renderQueue > 2500) return false;
        string rt = m.GetTag("RenderType", false, "");
        // An empty RenderType tag is accepted as opaque, but any enabled alpha-test or alpha-blend
        // keyword disqualifies the material.
        return (rt == "Opaque" || string.IsNullOrEmpty(rt)) && !m.IsKeywordEnabled("_ALPHATEST_ON") && !m.IsKeywordEnabled("_ALPHABLEND_ON") && !m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON");
    }
    /// <summary>
    /// Works across shader families: a property the shader lacks is left alone instead of raising
    /// an error.
    /// </summary>
    static void SetFloatIfPresent(Material m, string property, float value) { if (m.HasProperty(property)) m.SetFloat(property, value); }
    static void MakeOpaque(Material m) {
        // Turns off every alpha mode these shaders may use, so the clone renders as solid
        // geometry.
        foreach (var k in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_SURFACE_TYPE_TRANSPARENT", "_ALPHACLIP_ON" }) m.DisableKeyword(k);
        // Zero values select the opaque surface mode and turn off alpha clipping, whichever of
        // these property names the shader uses.
        SetFloatIfPresent(m, "_Mode", 0); SetFloatIfPresent(m, "_Surface", 0); SetFloatIfPresent(m, "_AlphaClip", 0);
        // Blend One/Zero plus depth writes give plain opaque output.
        SetFloatIfPresent(m, "_SrcBlend", 1); SetFloatIfPresent(m, "_DstBlend", 0); SetFloatIfPresent(m, "_ZWrite", 1);
        // A cull value of 0 means Cull Off, so both faces are drawn where the shader exposes _Cull
        // or _CullMode. Without either, a back-face mesh is added later.
        SetFloatIfPresent(m, "_Cutoff", 0); SetFloatIfPresent(m, "_Cull", 0); SetFloatIfPresent(m, "_CullMode", 0);
        // Queue 2000 is Unity's Geometry queue. The colour is set to white so the texture is shown
        // untinted.
        m.SetOverrideTag("RenderType", "Opaque"); m.renderQueue = 2000;
        foreach (var c in new[] { "_Color", "_BaseColor" }) if (m.HasProperty(c)) m.SetColor(c, Color.white);
    }
    internal static Transform AddVisual(GameObject source, GameObject root, int id, bool exportBlender, Action<string> info, Action<string> warn) {
        // Of the skinned renderers that have a mesh and both a Hips and a LeftUpLeg bone, the one
        // with the most bones is taken as the body.
        var body = source.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh && s.bones.Any(b => b && b.name == "Hips") && s.bones.Any(b => b && b.name == "LeftUpLeg")).OrderByDescending(s => s.bones.Length).FirstOrDefault();
        if (!body) throw new InvalidDataException("Player body materials unavailable");
        var bodyMaterials = body.sharedMaterials; var block = new MaterialPropertyBlock(); Material entrails = null;
        var entrailsPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Entrails");
        if (entrailsPrefab) {
            // Gathers the distinct textured materials of the Entrails prefab. One whose name
            // contains "entrails" is preferred, otherwise the first one is used.
            var candidates = entrailsPrefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && FindTexture(m)).Distinct().ToArray();
            entrails = candidates.FirstOrDefault(m => m.name.IndexOf("entrails", StringComparison.OrdinalIgnoreCase) >= 0) ?? candidates.FirstOrDefault();
        }
        // The skin falls back to the first non-null body material. Hair stays null when no
        // PlayerHair material exists, and later code then uses skin instead.
        var skinMaterial = bodyMaterials.FirstOrDefault(m => m && m.name.StartsWith("PlayerMaterial", StringComparison.OrdinalIgnoreCase)) ?? bodyMaterials.FirstOrDefault(m => m);
        var hairMaterial = bodyMaterials.FirstOrDefault(m => m && m.name.StartsWith("PlayerHair", StringComparison.OrdinalIgnoreCase));
        Material nativeStatic = null, opaqueStatic = null;
        // The prefabs are searched in this order for two fallbacks: any usable textured material,
        // and an opaque textured one. The search stops once both are found.
        foreach (string prefabName in new[] { "Wood", "Stone", "piece_workbench", "wood_floor" }) {
            var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab) continue;
            var materials = prefab.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
            if (!nativeStatic) nativeStatic = materials.FirstOrDefault(m => m && Usable(m.shader) && FindTexture(m));
            if (!opaqueStatic) opaqueStatic = materials.FirstOrDefault(m => OpaqueMaterial(m) && FindTexture(m));
            if (nativeStatic && opaqueStatic) break;
        }
        // Export failures only produce a warning and never stop the body from being built.
        if (exportBlender && entrails && Usable(entrails.shader)) {
            try { string p = PoseBridge.SaveTexture(FindTexture(entrails), "entrails.png"); if (!string.IsNullOrEmpty(p)) info("Exported native Entrails texture: " + p); }
            catch (Exception e) { warn("Entrails texture export: " + e.Message); }
        }
        Texture opaqueEntrails = null;
        // The opaque copy is skipped in headless mode, where no renderers are created.
        if (entrails && !Corpse01.Headless) {
            try { opaqueEntrails = OpaqueTexture(FindTexture(entrails)); } catch (Exception e) { warn("Body " + id + ": RGB texture copy failed: " + e.Message); }
        }
        Dictionary<string, Material> cache = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        // Gore and torso-edge parts share one opaque material; all others get one per name.
        Material MaterialFor(string name) {
            // Classification is a case-insensitive substring test, so "Gore_Left" or "torso edge
            // front" both select the shared opaque path.
            bool torsoEdge = name.IndexOf("Torso edge", StringComparison.OrdinalIgnoreCase) >= 0;
            bool gore = name.IndexOf("entrails", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("gore", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hair = name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0;
            bool opaque = torsoEdge || gore;
            string key = opaque ? "__OpaqueEntrails" : name;
            // A cached entry that has since been destroyed fails the truth test and is rebuilt.
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            Material wanted = opaque ? entrails : hair && hairMaterial ? hairMaterial : skinMaterial;
            // Opaque parts prefer the opaque static material. Otherwise the wanted material is
            // used if its shader works, then the textured static fallback, and finally skin.
            Material basis = opaque && opaqueStatic ? opaqueStatic : wanted && Usable(wanted.shader) ? wanted : nativeStatic && Usable(nativeStatic.shader) ? nativeStatic : skinMaterial;
            if (!basis || !Usable(basis.shader)) throw new InvalidDataException("No usable native material for " + name);
            var material = new Material(basis) { name = "Corpse01_Static_" + id + "_" + name };
            // && binds tighter than ||. The texture copy therefore runs when a fallback replaced
            // the wanted material, or for a torso edge with no entrails at all. In that second
            // case wanted is null, so the white texture, the fixed tint and the warning apply.
            if (basis != wanted || torsoEdge && !entrails) {
                Texture texture = FindTexture(wanted);
                if (texture) {
                    foreach (var k in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" }) if (material.HasProperty(k)) material.SetTexture(k, texture);
                } else if (opaque) {
                    foreach (var k in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" }) if (material.HasProperty(k)) material.SetTexture(k, Texture2D.whiteTexture);
                    foreach (var c in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(c)) material.SetColor(c, new Color(.42f, .18f, .15f, 1f));
                    warn("Body " + id + ": native Entrails unavailable; using native static material with tint");
                }
            }
            if (opaque) {
                MakeOpaque(material);
                // The opaque RGB copy is preferred. If the copy failed or was skipped, the raw
                // entrails texture is used instead.
                Texture texture = opaqueEntrails ? opaqueEntrails : FindTexture(entrails);
                if (texture) {
                    // Scale and offset are reset because the basis may be a tiled static material
                    // whose tiling would otherwise distort the entrails texture.
                    foreach (var k in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" }) if (material.HasProperty(k)) { material.SetTexture(k, texture); material.SetTextureScale(k, Vector2.one); material.SetTextureOffset(k, Vector2.zero); }
                } else {
                    foreach (var k in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" }) if (material.HasProperty(k)) material.SetTexture(k, Texture2D.whiteTexture);
                    foreach (var c in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(c)) material.SetColor(c, new Color(.42f, .18f, .15f, 1f));
                }
                // Maps inherited from the basis material would not fit the entrails UVs, so they
                // are cleared along with their keywords.
                foreach (var k in new[] { "_BumpMap", "_DetailNormalMap", "_DetailAlbedoMap", "_MetallicGlossMap", "_EmissionMap" }) if (material.HasProperty(k)) material.SetTexture(k, null);
                foreach (var k in new[] { "_NORMALMAP", "_DETAIL_MULX2", "_METALLICGLOSSMAP", "_EMISSION" }) material.DisableKeyword(k);
                info("Body " + id + " / " + name + ": opaque RGB material, queue=" + material.renderQueue + ", explicit cull control=" + (material.HasProperty("_Cull") || material.HasProperty("_CullMode")));
            }
            // The material is cached before logging, so every later part with the same key reuses
            // it.
            cache[key] = material;
            Texture shown = FindTexture(material);
            string status = "Static body " + id + " / " + name + ": shader=" + material.shader.name + ", source=" + basis.name + ", texture=" + (shown ? shown.name : "none");
            info(status); PoseBridge.Status(status);
            return material;
        }
        // For example, id 3 reads "Corpse01.Meshes.body_3.mesh.gz" from this assembly's manifest
        // resources.
        string resource = "Corpse01.Meshes.body_" + id + ".mesh.gz";
        var raw = typeof(StaticBodies).Assembly.GetManifestResourceStream(resource);
        if (raw == null) throw new FileNotFoundException("Missing embedded mesh: " + resource);
        var cells = new Dictionary<Vector3Int, Bounds>();
        // NameToLayer returns -1 when the layer does not exist. In that case the root keeps its
        // current layer.
        int layer = LayerMask.NameToLayer("piece"); if (layer >= 0) root.layer = layer;
        int triangles = 0;
        var staticHair = new List<Renderer>();
        Vector3 head; Quaternion headRotation;
        using (raw) using (var z = new GZipStream(raw, CompressionMode.Decompress, true)) using (BinaryReader r = new BinaryReader(z)) {
            // The header is a fixed magic number followed by the id, which must match the
            // requested body. Short-circuiting skips reading the id when the magic is wrong.
            if (r.ReadUInt32() != 0x334DBF43u || r.ReadInt32() != id) throw new InvalidDataException("Wrong mesh ID");
            head = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            headRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // A squared length above 36 rejects any head position more than 6 units from the root.
            if (!Finite(head.x) || !Finite(head.y) || !Finite(head.z) || head.sqrMagnitude > 36 || !Finite(headRotation.x) || !Finite(headRotation.y) || !Finite(headRotation.z) || !Finite(headRotation.w)) throw new InvalidDataException("Invalid head mount");
            headRotation = headRotation.normalized;
            // Each of the 1 to 64 sections is laid out as: name length, UTF-8 name, vertex count,
            // index count, then 8 floats per vertex (position, UV, normal) and one Int32 per
            // index.
            int materialCount = r.ReadInt32(); if (materialCount < 1 || materialCount > 64) throw new InvalidDataException("Invalid material count");
            for (int s = 0; s < materialCount; s++) {
                int nameLength = r.ReadInt32(); if (nameLength < 1 || nameLength > 1024) throw new InvalidDataException("Invalid material name");
                string name = Encoding.UTF8.GetString(r.ReadBytes(nameLength)); int vc = r.ReadInt32(), tc = r.ReadInt32();
                // Both counts are capped at 60000, below the 65535 vertex limit of Unity's default
                // 16-bit index buffer. The index count must be a multiple of 3.
                if (vc < 3 || vc > 60000 || tc < 3 || tc % 3 != 0 || tc > 60000) throw new InvalidDataException("Invalid mesh counts: " + vc + " / " + tc);
                Vector3[] vertices = new Vector3[vc], normals = new Vector3[vc]; Vector2[] uvs = new Vector2[vc]; int[] tris = new int[tc];
                for (int i = 0; i < vc; i++) {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); Vector3 n = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (!Finite(vertices[i].x) || !Finite(vertices[i].y) || !Finite(vertices[i].z) || !Finite(uvs[i].x) || !Finite(uvs[i].y) || vertices[i].sqrMagnitude > 36) throw new InvalidDataException("Invalid mesh position or UV");
                    // Normals must already be close to unit length (squared length 0.98 to 1.02).
                    // They are then normalized exactly.
                    if (!Finite(n.x) || !Finite(n.y) || !Finite(n.z) || n.sqrMagnitude < .98f || n.sqrMagnitude > 1.02f) throw new InvalidDataException("Invalid mesh normal");
                    normals[i] = n.normalized;
                }
                for (int i = 0; i < tc; i++) { tris[i] = r.ReadInt32(); if (tris[i] < 0 || tris[i] >= vc) throw new InvalidDataException("Invalid triangle index"); }
                if (!Corpse01.Headless) {
                    Mesh mesh = new Mesh { name = "Corpse01_body_" + id + "_" + s }; mesh.vertices = vertices; mesh.uv = uvs;
                    // All vertex colours are opaque white, so shaders that multiply by vertex
                    // colour leave the texture unchanged.
                    mesh.colors32 = Enumerable.Repeat(new Color32(255, 255, 255, 255), vc).ToArray();
                    mesh.triangles = tris; mesh.normals = normals; mesh.RecalculateTangents(); mesh.RecalculateBounds();
                    var child = new GameObject("Baked body " + id + " " + s); child.transform.SetParent(root.transform, false); child.layer = root.layer;
                    child.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = MaterialFor(name);
                    if (name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0) staticHair.Add(renderer);
                    // A shell part is any part the MaterialFor logic does not send down the opaque
                    // path.
                    bool shell = name.IndexOf("entrails", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("gore", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("Torso edge", StringComparison.OrdinalIgnoreCase) < 0;
                    if (!shell && !renderer.sharedMaterial.HasProperty("_Cull") && !renderer.sharedMaterial.HasProperty("_CullMode")) {
                        // Without cull control the back faces need their own mesh with flipped winding and normals.
                        Mesh back = new Mesh { name = mesh.name + "_back" }; back.vertices = vertices; back.uv = uvs; back.colors32 = mesh.colors32;
                        // Swapping the last two indices of each triangle reverses its winding, so
                        // (0,1,2) becomes (0,2,1). Negating the normals keeps the lighting
                        // consistent with the flipped faces.
                        int[] reversed = (int[])tris.Clone(); for (int i = 0; i < reversed.Length; i += 3) { int t = reversed[i+1]; reversed[i+1] = reversed[i+2]; reversed[i+2] = t; } back.triangles = reversed;
                        back.normals = normals.Select(n => -n).ToArray(); back.RecalculateTangents(); back.RecalculateBounds();
                        var backChild = new GameObject("Baked body back " + id + " " + s); backChild.transform.SetParent(child.transform, false); backChild.layer = child.layer;
                        backChild.AddComponent<MeshFilter>().sharedMesh = back; backChild.AddComponent<MeshRenderer>().sharedMaterial = renderer.sharedMaterial;
                    }
                    if (shell) {
                        var shellMaterial = name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0 && hairMaterial ? hairMaterial : skinMaterial;
                        // Property blocks are copied only when the shell material is one of the
                        // body's own slots. The renderer-wide block goes first, then that slot's
                        // block goes into slot 0.
                        int slot = Array.IndexOf(bodyMaterials, shellMaterial);
                        if (slot >= 0) {
                            block.Clear(); body.GetPropertyBlock(block); renderer.SetPropertyBlock(block);
                            block.Clear(); body.GetPropertyBlock(block, slot); renderer.SetPropertyBlock(block, 0);
                        }
                    }
                    if (shell && name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) < 0)
                        CorpseEyes.Apply(mesh, renderer, info, warn);
                }
                for (int i = 0; i < tc; i += 3) {
                    Vector3 a = vertices[tris[i]], b = vertices[tris[i + 1]], c = vertices[tris[i + 2]], center = (a + b + c) / 3f;
                    // Each triangle is binned by its centroid into 0.22-unit cells. A centroid at
                    // (0.5, 1.0, -0.1) lands in cell (2, 4, -1).
                    Vector3Int cell = new Vector3Int(Mathf.FloorToInt(center.x / .22f), Mathf.FloorToInt(center.y / .22f), Mathf.FloorToInt(center.z / .22f));
                    // A cell's bounds cover the whole of every triangle binned there, so they can
                    // extend past the cell edges.
                    if (!cells.TryGetValue(cell, out Bounds current)) current = new Bounds(a, Vector3.zero);
                    current.Encapsulate(a); current.Encapsulate(b); current.Encapsulate(c); cells[cell] = current;
                }
                triangles += tc / 3;
            }
            // Any byte left after the last section fails the load, so a stream that is too long is
            // rejected like one that is too short.
            if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected trailing mesh data");
        }
        // Cells are sorted by x, y, then z, so ReduceBounds always receives the same order for the
        // same mesh.
        var placement = CorpseStaticMeshes.ReduceBounds(cells.OrderBy(p => p.Key.x).ThenBy(p => p.Key.y).ThenBy(p => p.Key.z).Select(p => p.Value), 10);
        foreach (var part in placement) {
            var colliderObject = new GameObject("Body collider");
            colliderObject.transform.SetParent(root.transform, false); colliderObject.layer = root.layer;
            var sensor = colliderObject.AddComponent<CorpseInteraction>();
            sensor.Stand = root.GetComponent<ArmorStand>(); sensor.HelmetOnly = true;
            var box = colliderObject.AddComponent<BoxCollider>();
            box.center = part.center;
            // Each axis is at least 0.035 units, so a bound from flat or single-plane geometry
            // still gives the box some thickness.
            box.size = new Vector3(Mathf.Max(.035f, part.size.x), Mathf.Max(.035f, part.size.y), Mathf.Max(.035f, part.size.z));
        }
        if (!Corpse01.Headless) {
            root.AddComponent<CorpseStaticGroom>().Hair = staticHair.ToArray();
            // Hair renderers are kept separate for the groom component. Only enabled,
            // single-material renderers that pass EmptyBlocks are merged, one group per shared
            // material.
            var mergeable = root.GetComponentsInChildren<MeshRenderer>(true).Where(r => !staticHair.Contains(r)
                && r.enabled && !r.forceRenderingOff && r.sharedMaterials.Length == 1 && r.sharedMaterial
                && CorpseStaticMeshes.EmptyBlocks(r)).ToArray();
            foreach (var group in mergeable.GroupBy(r => r.sharedMaterial)) CorpseStaticMeshes.Merge(root, group.ToArray(), info, warn);
        }
        // The log compares the collider count after reduction with the number of grid cells it was
        // built from.
        info("Registered static body " + id + ": " + triangles + " triangles, " + placement.Count + " placement colliders (previous " + cells.Count + ")");
        // The head position and rotation read from the stream are local to the root.
        Transform headMount = new GameObject("BakedHead").transform; headMount.SetParent(root.transform, false); headMount.localPosition = head; headMount.localRotation = headRotation; return headMount;
    }
}
