/*
 * Gives a corpse mesh matte gray eyes. Apply builds one gray material, cached for later calls,
 * from an opaque textured material on a game prefab or on the renderer's first slot. It finds eyes
 * in two ways. Material slots named eye_ or eyes are swapped whole. In slots named PlayerMaterial,
 * triangles whose UVs all fall in a fixed rectangle move to a new submesh that uses the gray
 * material. Property blocks then pin the gray texture and neutral colors per slot. Each check that
 * fails before any change warns once per distinct message and returns false.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

internal static class CorpseEyes
{
    /// <summary>
    /// Message texts already logged. An exception message that differs logs again.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();
    private static void WarnOnce(System.Action<string> warn, string message)
    { if (reported.Add(message)) warn(message); }

    private static readonly Color Gray = new Color(0.39f, 0.39f, 0.39f, 1f);
    /// <summary>
    /// The Unity null check in GetGray rebuilds this if the cached material has been destroyed.
    /// </summary>
    private static Material gray;
    /// <summary>
    /// Rejects a missing shader, an unsupported shader, and Unity's error shader.
    /// </summary>
    private static bool Usable(Material m)
    { return m && m.shader && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader"; }
    /// <summary>
    /// Render queue 2500 and below covers the opaque and alpha-test queues. The alpha keywords and
    /// the RenderType tag then exclude cut-out and blended materials. A missing tag counts as
    /// opaque.
    /// </summary>
    private static bool Opaque(Material m)
    { return Usable(m) && m.renderQueue <= 2500 && !m.IsKeywordEnabled("_ALPHATEST_ON") &&
      !m.IsKeywordEnabled("_ALPHABLEND_ON") && !m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON") &&
      (m.GetTag("RenderType", false, "") == "Opaque" || m.GetTag("RenderType", false, "") == ""); }
    private static bool HasColorTexture(Material m)
    { return m.HasProperty("_MainTex") || m.HasProperty("_BaseMap") || m.HasProperty("_BaseColorMap"); }

    /// <summary>
    /// Prefabs are tried in order and the first opaque material with a color texture wins. The
    /// renderer's own material is used only if none qualifies, and null is returned when even that
    /// fails.
    /// </summary>
    private static Material GetGray(Material fallback)
    {
        if (gray) return gray;
        Material source = null;
        foreach (var name in new[] { "Wood", "Stone", "piece_workbench", "wood_floor" })
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab)
                source = prefab.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials).FirstOrDefault(m => Opaque(m) && HasColorTexture(m));
            if (source) break;
        }
        if (!source && Opaque(fallback) && HasColorTexture(fallback)) source = fallback;
        if (!source) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Corpse01_GrayEyes" };
        // The texture is uploaded without mipmaps and made non-readable, which drops its CPU-side
        // copy.
        texture.SetPixels(new[] { Gray, Gray, Gray, Gray }); texture.Apply(false, true);
        var result = new Material(source) { name = "Corpse_MatteGrayEyes" };
        foreach (var p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
            if (result.HasProperty(p)) { result.SetTexture(p, texture); result.SetTextureScale(p, Vector2.one); result.SetTextureOffset(p, Vector2.zero); }
        // A white tint lets the gray texture show unaltered.
        foreach (var p in new[] { "_Color", "_BaseColor", "_SkinColor", "_HairColor" })
            if (result.HasProperty(p)) result.SetColor(p, Color.white);
        foreach (var p in new[] { "_Glossiness", "_Smoothness", "_Metallic", "_BumpScale", "_EmissionStrength", "_SpecularHighlights", "_GlossyReflections" })
            if (result.HasProperty(p)) result.SetFloat(p, 0f);
        foreach (var p in new[] { "_EmissionColor", "_SpecColor" })
            if (result.HasProperty(p)) result.SetColor(p, Color.black);
        // Clearing these maps and keywords stops the copy from still sampling the source's normal,
        // detail, gloss or emission data.
        foreach (var p in new[] { "_BumpMap", "_DetailNormalMap", "_DetailAlbedoMap", "_MetallicGlossMap", "_EmissionMap" })
            if (result.HasProperty(p)) result.SetTexture(p, null);
        foreach (var k in new[] { "_NORMALMAP", "_DETAIL_MULX2", "_METALLICGLOSSMAP", "_EMISSION" }) result.DisableKeyword(k);
        gray = result; return gray;
    }

    /// <summary>
    /// A new block replaces any block already on that slot. It overrides values on this renderer
    /// only, not on the shared material.
    /// </summary>
    private static void SetBlock(MeshRenderer r, int slot, Material m)
    {
        var block = new MaterialPropertyBlock();
        foreach (var p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
            if (m.HasProperty(p)) block.SetTexture(p, m.GetTexture(p));
        foreach (var p in new[] { "_Color", "_BaseColor", "_SkinColor", "_HairColor" })
            if (m.HasProperty(p)) block.SetColor(p, Color.white);
        foreach (var p in new[] { "_Glossiness", "_Smoothness", "_Metallic" })
            if (m.HasProperty(p)) block.SetFloat(p, 0f);
        if (m.HasProperty("_EmissionColor")) block.SetColor("_EmissionColor", Color.black);
        r.SetPropertyBlock(block, slot);
    }

    /// <summary>
    /// An inclusive rectangle in UV space. A triangle counts as eye only when all three of its
    /// vertices fall inside it.
    /// </summary>
    private static bool EyeUV(Vector2 p)
    {
        return p.x >= 0.45703125f && p.x <= 0.5019531f && p.y >= 0.9003906f && p.y <= 0.9238281f;
    }
    internal static bool Apply(Mesh mesh, MeshRenderer renderer, System.Action<string> info, System.Action<string> warn)
    {
        try
        {
            Material[] materials = renderer.sharedMaterials;
            // Slot indices double as submesh indices, so there must be exactly one material per
            // submesh.
            if (materials.Length != mesh.subMeshCount || materials.Length == 0) { WarnOnce(warn, "Dead eyes: incompatible mesh/material layout."); return false; }
            Material gray = GetGray(materials[0]);
            if (!gray) { WarnOnce(warn, "Dead eyes: no compatible loaded native opaque material; leaving original eyes."); return false; }
            Vector2[] uvs = mesh.uv;
            // Triangle indices look up UVs by vertex, so every vertex needs a UV.
            if (uvs.Length != mesh.vertexCount) { WarnOnce(warn, "Dead eyes: UV data missing; leaving original eyes."); return false; }
            var grayEyes = new System.Collections.Generic.List<int>();
            var splits = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
            var eyeSlots = new System.Collections.Generic.List<int>();
            for (int slot = 0; slot < materials.Length; slot++)
            {
                if (!materials[slot]) continue;
                string name = materials[slot].name;
                if (name.StartsWith("eye_", System.StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("eyes", System.StringComparison.OrdinalIgnoreCase)) eyeSlots.Add(slot);
                else if (name.IndexOf("PlayerMaterial", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int[] triangles = mesh.GetTriangles(slot); var kept = new System.Collections.Generic.List<int>(); var moved = new System.Collections.Generic.List<int>();
                    // The i + 2 bound ignores a trailing partial triangle.
                    for (int i = 0; i + 2 < triangles.Length; i += 3)
                    {
                        var target = EyeUV(uvs[triangles[i]]) && EyeUV(uvs[triangles[i+1]]) && EyeUV(uvs[triangles[i+2]]) ? moved : kept;
                        target.Add(triangles[i]); target.Add(triangles[i+1]); target.Add(triangles[i+2]);
                    }
                    // A slot is split only when it has both eye and non-eye triangles, so no
                    // submesh is left empty. For example, a slot of 10 triangles with 2 inside the
                    // rectangle keeps 24 indices and gives 6 to the gray submesh.
                    if (moved.Count > 0 && kept.Count > 0) { splits[slot] = kept; grayEyes.AddRange(moved); }
                }
            }
            if (eyeSlots.Count == 0 && grayEyes.Count == 0) { WarnOnce(warn,
                "Dead eyes: no matching eye material/UV triangles; leaving original eyes."); return false; }
            foreach (int slot in eyeSlots) materials[slot] = gray;
            if (grayEyes.Count > 0)
            {
                // The submesh count is raised first so that index old is valid for the gray
                // triangles. Bounds are not recalculated because no vertex moves.
                int old = mesh.subMeshCount; mesh.subMeshCount = old + 1;
                foreach (var kv in splits) mesh.SetTriangles(kv.Value, kv.Key, false);
                mesh.SetTriangles(grayEyes, old, false);
                // Gray is appended for the new last submesh, so the material count still equals
                // the submesh count.
                materials = materials.Concat(new[] { gray }).ToArray();
            }
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back.
            renderer.sharedMaterials = materials;
            foreach (int slot in eyeSlots) SetBlock(renderer, slot, gray);
            if (grayEyes.Count > 0) SetBlock(renderer, materials.Length - 1, gray);
            info("Dead eyes: native " + gray.shader.name + ", gray triangles=" + (grayEyes.Count / 3) + ", eye material slots=" + eyeSlots.Count);
            return true;
        }
        catch (System.Exception e) { WarnOnce(warn, "Dead eyes fallback failed: " + e.Message); return false; }
    }
}
