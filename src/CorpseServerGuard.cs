using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Bodies may be removed by admins only (CorpseAdminBuild), so on the side that applies damage to a
/// piece, its owner, a body takes none.
/// </summary>
internal static class CorpseServerGuard
{
    private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void Install(Harmony harmony, Action<string> info, Action<string> warn)
    {
        int hooks = 0;
        foreach (var method in typeof(WearNTear).GetMethods(Methods).Where(m => m.Name == "RPC_Damage" && !m.IsAbstract))
        {
            try
            {
                // Priority 800 runs the guard before other prefixes at default priority.
                harmony.Patch(method, new HarmonyMethod(typeof(CorpseServerGuard).GetMethod(nameof(BlockDamage), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 800 });
                hooks++;
            }
            catch (Exception e) { warn("Corpse server guard patch: " + e); }
        }
        info("Corpse server guard: damage hooks=" + hooks);
        if (hooks == 0) warn("Corpse server guard: WearNTear.RPC_Damage missing; bodies can be damaged.");
    }

    private static bool BlockDamage(WearNTear __instance)
    {
        // Returning false skips the original, so the body keeps its health.
        return !CorpseAdminBuild.IsCorpse(__instance.gameObject);
    }
}
