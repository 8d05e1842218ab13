/*
 * Runs worlds that export rigs at startup or switch the game language, and checks the written
 * files and the localized texts. The first test scans the export folder and parses the start of
 * one rig. The second compares a debug world's log with that of a plain one.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ExportTests
{
    [Fact]
    public void ExportWritesRigsWeaponsTexturesAndStatus()
    {
        using (var world = new World("[Blender]\nExportRigsOnStartup = true\n", "-admin"))
        {
            string[] rigs = { "body_1", "body_2", "body_3", "body_4", "body_5_v048", "body_7_v038", "body_8_v049", "body_9", "body_10" };
            // Bodies 1–4, 9 and 10, three versioned names, then bodies 11 to 20, four weapon
            // meshes and one texture.
            string[] files = rigs.Select(r => r + ".vhrig").Concat(Enumerable.Range(11, 10).Select(n => "body_" + n + ".vhrig"))
                .Concat(new[] { "SwordBlackmetal", "ArrowIron", "SpearSplitner", "AxeBerzerkr_SingleRight" }.Select(w => "weapon_" + w + ".svm")).Concat(new[] { "entrails.png" }).ToArray();
            foreach (string file in files) Assert.True(File.Exists(Path.Combine(world.Exports, file)), file);
            string[] pngs = Directory.GetFiles(world.Exports, "*.png");
            Assert.True(pngs.Length > 20);
            // Each PNG must start with the standard eight-byte PNG signature.
            Assert.All(pngs, png => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, File.ReadAllBytes(png).Take(8)));
            // Nineteen status lines must report an OK rig export.
            Assert.Equal(19, File.ReadAllLines(Path.Combine(world.Exports, "export_status.txt")).Count(l => l.Contains(" OK: ") && l.EndsWith(".vhrig")));

            SkinnedMeshRenderer player = ZNetScene.instance.GetPrefab("Player").GetComponentInChildren<SkinnedMeshRenderer>(true);
            using (var rig = new BinaryReader(File.OpenRead(Path.Combine(world.Exports, "body_3.vhrig"))))
            {
                // The rig header is a fixed tag, the value 3, then the player skeleton's bone
                // count. Each bone gives its name, an int and 56 skipped bytes, and the vertex
                // count follows the last bone.
                Assert.Equal(0x31475256u, rig.ReadUInt32());
                Assert.Equal(3, rig.ReadInt32());
                Assert.Equal(player.bones.Length, rig.ReadInt32());
                foreach (Transform bone in player.bones)
                {
                    Assert.Equal(bone.name, rig.ReadString());
                    rig.ReadInt32();
                    rig.ReadBytes(14 * 4);
                }
                Assert.Equal(player.sharedMesh.vertexCount, rig.ReadInt32());
            }
        }
    }

    [Fact]
    public void RussianTextsFollowTheGameLanguageAndDebugLoggingAddsDiagnostics()
    {
        using (var world = new World(World.Debug, "-admin"))
        {
            // After the switch, the menu category, piece names and the strip hint come out in
            // Russian. The log lines are debug-only, as the plain world below shows.
            world.Run("language Russian");
            string menu = world.Run("pieces");
            Assert.Contains("Лут-тела:", menu);
            Assert.Contains("Тело 3 (prop_boby_3)", menu);
            GameObject body = world.Make("spawn prop_boby_3 0 0 0");
            Assert.Contains("[<color=yellow><b>E</b></color>] Снять снаряжение", world.Run("look " + World.Id(body)));
            world.Run("wait 2");
            foreach (string line in new[] { "Registered prop_boby_3 in LootBodies", "Body 1 contact LeftFoot", "Appearance catalog: 4 hair / 3 beard prefabs.", "Corpse pose 3 created" })
                Assert.Contains(line, world.Log);
        }
        using (var world = new World())
        {
            world.Make("spawn prop_boby_3 0 0 0");
            world.Run("wait 2");
            Assert.DoesNotContain("Appearance catalog", world.Log);
            Assert.DoesNotContain("m (relative to target)", world.Log);
        }
    }
}
