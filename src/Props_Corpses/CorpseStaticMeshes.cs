/*
 * Merges a corpse's compatible static mesh renderers into one mesh on a new child of the root, and
 * greedily shrinks a list of bounds to a size limit. Merge keeps renderers that pass Compatible
 * against the first one. It combines each material slot across all of them, then joins the slots
 * back into submeshes and creates a child that copies the first renderer's state. The originals
 * are destroyed and emptied holders pruned only after the combined object has been built.
 * Temporary meshes are released in finally, and any exception rolls back the new object and mesh.
 */
namespace Props_Corpses;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

internal static class CorpseStaticMeshes
{
    /// <summary>
    /// Returns null when the renderer has no MeshFilter; Unity's bool conversion also treats a
    /// destroyed filter as missing.
    /// </summary>
    private static Mesh MeshOf(MeshRenderer r)
    {
        var filter = r.GetComponent<MeshFilter>();
        return filter ? filter.sharedMesh : null;
    }

    /// <summary>
    /// True only when the renderer-wide block and every per-material-index block hold no overrides.
    /// One block is reused and cleared before each per-slot read, so every read reflects only that
    /// slot.
    /// </summary>
    internal static bool EmptyBlocks(MeshRenderer r)
    {
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        if (!block.isEmpty) return false;
        for (var i = 0; i < r.sharedMaterials.Length; ++i)
        {
            block.Clear();
            r.GetPropertyBlock(block, i);
            if (!block.isEmpty) return false;
        }
        return true;
    }

    /// <summary>
    /// Requires a mesh whose submesh count equals a non-empty material list, with the same
    /// materials in the same order as first. Render queues above GeometryLast are rejected. A
    /// transform into root space with determinant at or below zero is refused because mirrored or
    /// flattened geometry would flip or lose its triangle winding. The remaining renderer settings
    /// must match first.
    /// </summary>
    private static bool Compatible(MeshRenderer r, MeshRenderer first, Transform parent)
    {
        var mesh = MeshOf(r);
        var materials = r.sharedMaterials;
        if (!mesh || materials.Length == 0 || materials.Length != mesh.subMeshCount ||
            !materials.SequenceEqual(first.sharedMaterials)) return false;
        if (materials.Any(x => !x || x.renderQueue > (int)RenderQueue.GeometryLast)) return false;
        if ((parent.worldToLocalMatrix * r.transform.localToWorldMatrix).determinant <= 0f) return false;
        return r.enabled && !r.forceRenderingOff && r.gameObject.layer == first.gameObject.layer &&
               r.shadowCastingMode == first.shadowCastingMode && r.receiveShadows == first.receiveShadows &&
               r.lightProbeUsage == first.lightProbeUsage && r.reflectionProbeUsage == first.reflectionProbeUsage &&
               r.sortingLayerID == first.sortingLayerID && r.sortingOrder == first.sortingOrder &&
               r.renderingLayerMask == first.renderingLayerMask;
    }

    /// <summary>
    /// Property blocks are copied renderer-wide first and then for each material index, after the
    /// materials and renderer settings.
    /// </summary>
    private static void CopyState(MeshRenderer from, MeshRenderer to)
    {
        to.sharedMaterials = from.sharedMaterials;
        to.shadowCastingMode = from.shadowCastingMode;
        to.receiveShadows = from.receiveShadows;
        to.lightProbeUsage = from.lightProbeUsage;
        to.reflectionProbeUsage = from.reflectionProbeUsage;
        to.sortingLayerID = from.sortingLayerID;
        to.sortingOrder = from.sortingOrder;
        to.renderingLayerMask = from.renderingLayerMask;
        var block = new MaterialPropertyBlock();
        from.GetPropertyBlock(block);
        to.SetPropertyBlock(block);
        for (var i = 0; i < from.sharedMaterials.Length; ++i)
        {
            block.Clear();
            from.GetPropertyBlock(block, i);
            to.SetPropertyBlock(block, i);
        }
    }

    internal static void CopyPreview(MeshRenderer from, MeshRenderer to) => CopyState(from, to);

    /// <summary>
    /// Walks upward and destroys each object left with no children and only its Transform, stopping
    /// at stop or at the first object that still holds something. A holder emptied by Merge is
    /// removed, and then its parent is checked the same way.
    /// </summary>
    private static void Prune(Transform t, Transform stop)
    {
        while (t && t != stop && t.childCount == 0 && t.GetComponents<Component>().Length == 1)
        {
            var p = t.parent;
            Object.DestroyImmediate(t.gameObject);
            t = p;
        }
    }

    internal static void Merge(GameObject root, IEnumerable<MeshRenderer> candidates,
        Action<string> info, Action<string> warn)
    {
        // Destroyed renderers and renderers without a mesh are dropped; fewer than two leaves
        // nothing to merge.
        var all = candidates.Where(r => r && MeshOf(r)).ToArray();
        if (all.Length < 2) return;
        var first = all[0];
        var group = all.Where(r => Compatible(r, first, root.transform)).ToArray();
        if (group.Length < 2) return;
        var temps = new List<Mesh>();
        Mesh combined = null;
        GameObject parent = null;
        try
        {
            var sourceMeshes = group.Select(r => WeaponVisuals.ReadableForMerge(MeshOf(r))).ToArray();
            var slots = first.sharedMaterials.Length;
            // Maps each renderer's local space into root-local space, so the new child can keep an
            // identity local transform.
            var matrices = group.Select(r =>
                root.transform.worldToLocalMatrix * r.transform.localToWorldMatrix).ToArray();
            // The sum is taken as long to avoid overflow. For example, 40,000 plus 30,000 vertices
            // gives 70,000, which exceeds 65,535 and forces 32-bit indices on each per-slot mesh.
            var totalVertices = sourceMeshes.Sum(m => (long)m.vertexCount);
            // Builds one mesh per material slot by merging that slot's submesh from every source
            // into a single submesh, with the matrices applied.
            var submeshes = Enumerable.Range(0, slots).Select(slot =>
            {
                var instances = new CombineInstance[group.Length];
                long triangleIndices = 0;
                for (var i = 0; i < instances.Length; ++i)
                {
                    var source = sourceMeshes[i];
                    if (source.GetTopology(slot) != MeshTopology.Triangles)
                        throw new InvalidOperationException("Non-triangle static mesh");
                    instances[i] = new CombineInstance
                    {
                        mesh = source,
                        subMeshIndex = slot,
                        transform = matrices[i]
                    };
                    // Accumulates the expected index count for this slot so the combined result
                    // can be checked below.
                    triangleIndices += source.GetIndexCount(slot);
                }
                var product = new Mesh();
                temps.Add(product);
                if (totalVertices > ushort.MaxValue)
                    product.indexFormat = IndexFormat.UInt32;
                product.CombineMeshes(instances, true, true, false);
                if (product.subMeshCount != 1 || product.GetIndexCount(0) != triangleIndices ||
                    product.vertexCount == 0)
                    throw new InvalidOperationException("Combined triangle count mismatch");
                return product;
            }).ToArray();
            // A single slot is used as is and removed from temps, so finally does not destroy the
            // returned mesh.
            if (slots == 1) { combined = submeshes[0]; temps.Remove(combined); }
            else
            {
                // Several slots are joined without merging, so per-slot mesh i becomes submesh i,
                // matching material index i. An identity transform is used because the vertices
                // are already in root space.
                combined = new Mesh();
                if (submeshes.Sum(m => (long)m.vertexCount) > ushort.MaxValue)
                    combined.indexFormat = IndexFormat.UInt32;
                combined.CombineMeshes(submeshes.Select(m => new CombineInstance
                {
                    mesh = m,
                    subMeshIndex = 0,
                    transform = Matrix4x4.identity
                }).ToArray(), false, false, false);
                if (combined.subMeshCount != slots)
                    throw new InvalidOperationException("Combined material slots mismatch");
                for (var i = 0; i < slots; ++i)
                    if (combined.GetIndexCount(i) != submeshes[i].GetIndexCount(0))
                        throw new InvalidOperationException("Combined submesh mismatch");
            }
            combined.name = root.name + "_CombinedStatic";
            combined.RecalculateBounds();
            parent = new GameObject("CorpseCombinedStatic");
            parent.transform.SetParent(root.transform, false);
            parent.layer = first.gameObject.layer;
            parent.AddComponent<MeshFilter>().sharedMesh = combined;
            var renderer = parent.AddComponent<MeshRenderer>();
            CopyState(first, renderer);
        }
        catch (Exception ex)
        {
            // Rolls back the partly built child and mesh; the original renderers have not been
            // touched yet.
            if (parent) Object.DestroyImmediate(parent);
            if (combined) Object.DestroyImmediate(combined);
            warn(root.name + ": static merge skipped; original meshes retained: " + ex.Message);
            return;
        }
        finally
        {
            // Runs on success and failure alike and destroys every intermediate mesh still listed.
            foreach (var m in temps)
                if (m) Object.DestroyImmediate(m);
        }
        // The originals are removed only on the success path, because the catch returns early.
        foreach (var r in group)
        {
            if (!r) continue;
            var holder = r.transform;
            var filter = r.GetComponent<MeshFilter>();
            Object.DestroyImmediate(r);
            if (filter) Object.DestroyImmediate(filter);
            Prune(holder, root.transform);
        }
        info(root.name + ": combined " + group.Length + " static renderers into one.");
    }

    /// <summary>
    /// Repeatedly merges the pair whose enclosing box adds the least volume beyond the two boxes'
    /// own volumes. The union replaces the lower index and the higher index is removed, until the
    /// count is at or under limit. Two adjacent unit cubes along x form a 2×1×1 union, wasting
    /// 2−1−1=0.
    /// </summary>
    internal static List<Bounds> ReduceBounds(IEnumerable<Bounds> input, int limit)
    {
        var list = input.ToList();
        while (list.Count > limit)
        {
            var a = 0;
            var b = 1;
            var best = float.PositiveInfinity;
            var merged = list[0];
            for (var i = 0; i < list.Count; ++i)
                for (var j = i + 1; j < list.Count; ++j)
                {
                    var value = list[i];
                    value.Encapsulate(list[j]);
                    var waste = Volume(value) - Volume(list[i]) - Volume(list[j]);
                    if (waste < best) { best = waste; a = i; b = j; merged = value; }
                }
            list[a] = merged;
            list.RemoveAt(b);
        }
        return list;

        // Clamps each side to at least 0.035 so flat or zero-size boxes keep a nonzero volume: a
        // 1×1×0 box counts as 0.035.
        static float Volume(Bounds n)
        {
            var s = n.size;
            return Mathf.Max(.035f, s.x) * Mathf.Max(.035f, s.y) * Mathf.Max(.035f, s.z);
        }
    }
}
