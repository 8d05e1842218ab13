/*
 * Boots a debug world with admin rights, then checks the plugin's startup log, its written
 * settings file, its export folder and that every listed game method carries a patch under the
 * given owner id. It then destroys the plugin instance and requires every one of those patches to
 * be gone, so loading and unloading stay symmetric.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Each pair is checked both ways: patched after load, then unpatched after the plugin is
    /// destroyed.
    /// </summary>
    static readonly (System.Type type, string method)[] Hooked =
    {
        (typeof(VisEquipment), "UpdateVisuals"), (typeof(ArmorStand), "SetVisualItem"), (typeof(VisEquipment), "SetHelmetEquipped"),
        (typeof(ArmorStand), "CanAttach"), (typeof(PieceTable), "UpdateAvailable"), (typeof(Player), "TryPlacePiece"),
        (typeof(Player), "PlacePiece"), (typeof(Player), "UpdatePlacementGhost"), (typeof(Player), "RemovePiece"),
        (typeof(Player), "CheckCanRemovePiece"), (typeof(WearNTear), "HaveSupport"), (typeof(WearNTear), "RPC_Damage"),
        (typeof(Player), "SetLocalPlayer"),
    };

    /// <summary>
    /// GetPatchInfo gives null for an unpatched method, so the == true comparison turns that null
    /// into false.
    /// </summary>
    static bool Patched(System.Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains("telledex.corpse01.armorstand") == true;

    [Fact]
    public void AwakeBindsSettingsAndInstallsEveryHookThatOnDestroyRemoves()
    {
        using (var world = new World(World.Debug, "-admin"))
        {
            Assert.Contains("Props_Corpses 0.9.0 loaded.", world.Log);
            Assert.DoesNotContain(world.Log.Split('\n'), l => l.StartsWith("[Warning") && (l.Contains("hook") || l.Contains("patch")));
            // The pattern [1-9]\d* rejects a zero count: hooks=0 fails, hooks=12 passes.
            Assert.Matches(@"menu hooks=[1-9]\d*, TryPlacePiece=[1-9]\d*, PlacePiece=[1-9]\d*", world.Log);
            Assert.Matches(@"Corpse free placement hooks=[1-9]\d*, removal hooks=[1-9]\d*", world.Log);
            string settings = File.ReadAllText(Path.Combine(world.Root, "BepInEx", "config", "telledex.corpse01.preview.cfg"));
            foreach (string key in new[] { "DebugLogging = true", "ExportRigsOnStartup = false", "PlayersCanSearch = true" }) Assert.Contains(key, settings);
            Assert.True(Directory.Exists(world.Exports));
            foreach (var (type, method) in Hooked) Assert.True(Patched(type, method), type.Name + "." + method);

            // DestroyImmediate runs OnDestroy at once, so the next loop sees the removals without
            // waiting a frame.
            Object.DestroyImmediate(Chainloader.PluginInfos["telledex.corpse01.preview"].Instance);
            foreach (var (type, method) in Hooked) Assert.False(Patched(type, method), type.Name + "." + method);
        }
    }
}
