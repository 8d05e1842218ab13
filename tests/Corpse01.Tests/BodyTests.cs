/*
 * Checks the body pieces in a running world, and a few of their building steps in isolation. Most
 * tests start a World with config text and game arguments, read its log and the output of
 * commands, and spawn bodies to inspect their children. Baked maps a body's baked vertices into
 * its root's space, so bodies spawned at different spots compare alike. The remaining tests call
 * private methods of Corpse01 and WeaponVisuals through reflection, or public helpers directly, on
 * hand-built meshes and bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Props_Corpses;
using UnityEngine;
using Xunit;

public class BodyTests
{
    /// <summary>
    /// Matches private static methods, which is how SkinToLocal and SingleAxe are looked up below.
    /// </summary>
    static readonly BindingFlags Private = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>The body's baked mesh vertices in the piece root's space.</summary>
    static Vector3[] Baked(GameObject body)
    {
        MeshFilter baked = World.Child(body, "BakedMesh").GetComponent<MeshFilter>();
        // Takes baked-mesh local space to world space, then world space to the body root's local
        // space. Without the second factor, a body spawned at x = 3 would differ from one at x = 0
        // by position alone.
        Matrix4x4 toRoot = body.transform.worldToLocalMatrix * baked.transform.localToWorldMatrix;
        return baked.sharedMesh.vertices.Select(toRoot.MultiplyPoint3x4).ToArray();
    }

    /// <summary>
    /// Every skinned body id listed must log its pose and appear in the admin's menu. The feet of
    /// bodies 1 and 4 must touch the ground within 3.5 cm, and a spawned body 3 must be baked,
    /// grounded and interactive.
    /// </summary>
    [Fact]
    public void SkinnedBodiesArePosedFittedBakedAndRegistered()
    {
        using (var world = new World(World.Debug, "-admin"))
        {
            foreach (int id in new[] { 1, 2, 3, 4, 9, 10 })
            {
                Assert.Contains("Corpse pose " + id + " created", world.Log);
                Assert.Contains("prop boby " + id + " (prop_boby_" + id + ")", world.Run("pieces"));
            }
            Assert.DoesNotContain("registration failed", world.Log);
            // Each match needs a gray triangle count of at least one; six or more matches fit the
            // six ids above.
            Assert.True(Regex.Matches(world.Log, @"Dead eyes: native .*, gray triangles=[1-9]").Count >= 6);
            // The contact distance is signed, so its absolute value is bounded: −0.02 passes, 0.04
            // fails.
            foreach (Match foot in Regex.Matches(world.Log, @"Body [14] contact (Left|Right)Foot: (-?[\d.]+) m"))
                Assert.True(Math.Abs(float.Parse(foot.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) <= 0.035f, foot.Value);

            GameObject body = world.Make("spawn prop_boby_3 0 0 0"), other = world.Make("spawn prop_boby_4 3 0 0");
            Vector3[] points = Baked(body);
            // Starts at the first point with zero size rather than as a default Bounds, which
            // would pull the origin into the box.
            var bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) bounds.Encapsulate(p);
            // No extent of the baked body may reach 3 m.
            Assert.True(Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) < 3f);
            // The body is spawned at y = 0, so its lowest vertex must lie between 1 cm below and 5
            // cm above the root.
            Assert.InRange(bounds.min.y, -0.01f, 0.05f);
            // The baked mesh is what shows; the skinned renderer under BodyVisual, searched with
            // inactive objects included, stays disabled.
            Assert.True(World.Child(body, "BakedMesh").GetComponent<MeshRenderer>().enabled);
            Assert.False(World.Child(body, "BodyVisual").GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
            Assert.Contains(body.GetComponentsInChildren<BoxCollider>(), c => c.name == "BodyInteraction" && c.enabled);
            // Bodies 3 and 4 must not share one baked shape. Both arrays are in root space, so the
            // 3 m offset between them plays no part.
            Assert.NotEqual(points, Baked(other));
        }
    }

    /// <summary>
    /// Runs with empty config and no debug output. All 20 bodies must register, and the weapon
    /// parts of body 12 must sit within 1 m of its Spine2 bone while the body still rests on the
    /// ground.
    /// </summary>
    [Fact]
    public void ResourcePoseBodiesRegisterWithTheirWeapons()
    {
        using (var world = new World("", "-admin"))
        {
            Assert.Contains("Registered 20/20 bodies.", world.Log);
            GameObject body = world.Make("spawn prop_boby_12 0 0 0");
            Transform chest = World.Child(body, "Spine2");
            Transform[] weapons = body.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("CorpseDecor_") || t.name == "CorpseCombinedStatic").ToArray();
            Assert.NotEmpty(weapons);
            // CorpseCombinedStatic is left out of the distance check and only counts toward the
            // parts that must exist.
            Assert.All(weapons.Where(t => t.name != "CorpseCombinedStatic"), t => Assert.True(Vector3.Distance(t.position, chest.position) < 1f));
            Vector3[] points = Baked(body);
            Assert.InRange(points.Min(p => p.y), -0.01f, 0.05f);
        }
    }

    /// <summary>
    /// Body 6 has no skin to pose. Its combined static mesh must hold 2 × (34 + 96) = 260 vertices
    /// and its baked body two submeshes. It must also have between one and ten colliders, a helmet
    /// mount on BakedHead and an interaction limited to helmets.
    /// </summary>
    [Fact]
    public void StaticBodyIsBuiltFromItsEmbeddedMeshWithAHelmetMount()
    {
        using (var world = new World(World.Debug, "-admin"))
        {
            Assert.Contains("Static body 6: piece registered", world.Log);
            GameObject body = world.Make("spawn prop_boby_6 0 0 0");
            Assert.Matches(@"Body 6 / Torso edge: opaque RGB material, .*explicit cull control=False", world.Log);
            Transform[] parts = body.GetComponentsInChildren<Transform>();
            Mesh combined = parts.Single(t => t.name == "CorpseCombinedStatic").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(2 * (34 + 96), combined.vertexCount);
            Assert.Contains(parts, t => t.name.StartsWith("Baked body 6") && t.GetComponent<MeshFilter>().sharedMesh.subMeshCount == 2);
            Assert.InRange(parts.Count(t => t.name == "Body collider"), 1, 10);
            CorpseHelmetMount mount = body.GetComponent<CorpseHelmetMount>();
            Assert.Equal("BakedHead", mount.Head.name);
            Assert.True(body.GetComponent<CorpseInteraction>().HelmetOnly);
        }
    }

    /// <summary>
    /// Reads the embedded pose of body 7, then runs a world once with that file in the export
    /// folder and once with it cut short by three bytes. The whole file must be loaded from its
    /// path and the short one rejected, and all 20 bodies must register either way.
    /// </summary>
    [Fact]
    public void APoseFileInTheExportFolderComesFirstAndARejectedOneFallsBackToTheEmbeddedPose()
    {
        byte[] pose;
        using (Stream s = typeof(Corpse01).Assembly.GetManifestResourceStream("Corpse01.Poses.body_7.pose")) { pose = new byte[s.Length]; s.Read(pose, 0, pose.Length); }
        foreach (byte[] file in new[] { pose, pose.Take(pose.Length - 3).ToArray() })
        {
            string path = null;
            // Given to World, which passes in its root folder; path is captured for the log
            // assertions below.
            Action<string> prepare = root =>
            {
                path = Path.Combine(root, "BepInEx", "config", "Corpse01_Poses", "body_7_v038.pose");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file);
            };
            using (var world = new World(prepare, World.Debug, "-admin"))
            {
                Assert.Contains(file == pose ? "Loaded Blender pose: " + path : "Blender pose rejected (" + path + ")", world.Log);
                Assert.Contains("Registered 20/20 bodies.", world.Log);
            }
        }
    }

    /// <summary>
    /// Cubes of size 1 sit at x = 0, 10 and 2. The pair at 0 and 2 merges into one box from −0.5 to
    /// 2.5 (centre 1, width 3), while the far cube stays apart and comes after it. Asking for three
    /// boxes leaves all three.
    /// </summary>
    [Fact]
    public void ReduceBoundsMergesTheCheapestPairFirst()
    {
        Bounds Cube(float x) => new Bounds(new Vector3(x, 0, 0), Vector3.one);
        List<Bounds> reduced = CorpseStaticMeshes.ReduceBounds(new[] { Cube(0), Cube(10), Cube(2) }, 2);
        Assert.Equal(new[] { new Bounds(new Vector3(1, 0, 0), new Vector3(3, 1, 1)), Cube(10) }, reduced);
        Assert.Equal(3, CorpseStaticMeshes.ReduceBounds(new[] { Cube(0), Cube(10), Cube(2) }, 3).Count);
    }

    /// <summary>
    /// Skins a three-vertex mesh against bone a at (0.9, 0, 0) and bone b at (0, 0.9, 0), with
    /// identity bind poses.
    /// </summary>
    [Fact]
    public void BakeRenormalisesPartialWeightsAndRefusesUnweightedVertices()
    {
        var root = new GameObject("root");
        Transform a = new GameObject("a").transform, b = new GameObject("b").transform;
        a.SetParent(root.transform); b.SetParent(root.transform);
        var skin = root.AddComponent<SkinnedMeshRenderer>();
        var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.zero, Vector3.zero }, triangles = new[] { 0, 1, 2 } };
        mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
        mesh.boneWeights = new[] { new BoneWeight { boneIndex0 = 0, weight0 = 0.6f, boneIndex1 = 1, weight1 = 0.3f }, new BoneWeight { weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 } };
        skin.sharedMesh = mesh; skin.bones = new[] { a, b };
        a.localPosition = new Vector3(0.9f, 0, 0); b.localPosition = new Vector3(0, 0.9f, 0);
        MethodInfo bake = typeof(Corpse01).GetMethod("SkinToLocal", Private);
        Mesh result = (Mesh)bake.Invoke(null, new object[] { skin, root.transform });
        // Weights 0.6 and 0.3 sum to 0.9 and are scaled to 2/3 and 1/3, so vertex 0 lands at
        // 2/3·(0.9, 0, 0) + 1/3·(0, 0.9, 0) = (0.6, 0.3, 0).
        Assert.Equal(new Vector3(0.6f, 0.3f, 0), result.vertices[0]);
        // The mesh is still assigned to the renderer, so replacing its weights leaves vertex 0
        // with no weight at all.
        mesh.boneWeights = new[] { new BoneWeight(), new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 } };
        // Reflection wraps the thrown exception, so its message is read from InnerException.
        var refused = Assert.Throws<TargetInvocationException>(() => bake.Invoke(null, new object[] { skin, root.transform }));
        Assert.Equal("Unweighted vertex in body mesh", refused.InnerException.Message);
    }

    /// <summary>
    /// Needs a World only for the local player's shader. Triangle 0–2 has every UV at the eye
    /// point, 3–5 mixes two eye UVs with one skin UV, and 6–8 is all skin. So only the first
    /// triangle moves to a second submesh, and a gray material is appended for it.
    /// </summary>
    [Fact]
    public void EyeTrianglesAreSplitIntoAGraySubmeshOnlyWhenWhollyInsideTheEyeRectangle()
    {
        using (var world = new World())
        {
            Vector2 eye = new Vector2(0.48f, 0.91f), skin = new Vector2(0.2f, 0.2f);
            var mesh = new Mesh { vertices = new Vector3[9], uv = new[] { eye, eye, eye, eye, eye, skin, skin, skin, skin }, triangles = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 } };
            var renderer = new GameObject("eyes").AddComponent<MeshRenderer>();
            // The material takes the player body's shader and an instance-style name, as a player
            // material would carry.
            renderer.sharedMaterials = new[] { new Material(Shader.Find(Player.m_localPlayer.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.shader.name)) { name = "PlayerMaterial (Instance)" } };
            Assert.True(CorpseEyes.Apply(mesh, renderer, m => { }, m => { }));
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 0, 1, 2 }, mesh.GetTriangles(1));
            Assert.Equal("Corpse_MatteGrayEyes", renderer.sharedMaterials[1].name);
        }
    }

    /// <summary>
    /// Counts the axe's triangles whose three vertices all have RightHand as their first bone, and
    /// expects SingleAxe to return one part whose mesh keeps exactly those.
    /// </summary>
    [Fact]
    public void TheBerserkirAxeKeepsOnlyTheRightHandTriangles()
    {
        using (var world = new World())
        {
            GameObject axe = ZNetScene.instance.GetPrefab("AxeBerzerkr");
            SkinnedMeshRenderer source = axe.GetComponentInChildren<SkinnedMeshRenderer>(true);
            int right = Array.FindIndex(source.bones, t => t.name == "RightHand");
            BoneWeight[] weights = source.sharedMesh.boneWeights;
            int[] triangles = source.sharedMesh.triangles;
            int expected = Enumerable.Range(0, triangles.Length / 3).Count(t => Enumerable.Range(0, 3).All(k => weights[triangles[t * 3 + k]].boneIndex0 == right));
            // SingleAxe is private and returns a list whose element type is reached only by
            // reflection, so the mesh is read from its public Mesh field.
            var parts = (System.Collections.IList)typeof(WeaponVisuals).GetMethod("SingleAxe", Private).Invoke(null, new object[] { axe });
            Mesh split = (Mesh)parts[0].GetType().GetField("Mesh").GetValue(parts[0]);
            Assert.Single(parts.Cast<object>());
            Assert.Equal(expected * 3, split.triangles.Length);
            // The count must be neither zero nor every triangle, so the split really removes
            // something.
            Assert.InRange(expected, 1, triangles.Length / 3 - 1);
        }
    }
}
