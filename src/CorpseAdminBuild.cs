/*
 * Limits a set of corpse pieces, objects named prop_boby_1 to prop_boby_20 with an optional
 * "(Clone)" suffix, by patching the game's PieceTable, Player and WearNTear types through Harmony,
 * with the methods found by reflection. Install is called with a Harmony instance and two logging
 * callbacks. It hides the corpses from the build menu while placement is not permitted and vetoes
 * placement and removal calls that target them. For permitted local players it forces a corpse
 * ghost to be valid, and it makes corpse objects always report support. The hooks share the cached
 * reflected members, the warning callback stored by Install, and one-shot warning flags.
 * Permission answers come from CorpsePermissions.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class CorpseAdminBuild
{
    /// <summary>
    /// Non-public instance methods are included so the game's private methods can be found and
    /// patched.
    /// </summary>
    private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo PiecesField = AccessTools.Field(typeof(PieceTable), "m_pieces");
    private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static readonly FieldInfo StatusField = AccessTools.Field(typeof(Player), "m_placementStatus");
    /// <summary>
    /// Resolved once. It is null when the status field is missing or its enum has no "Valid"
    /// member, and then the ghost postfix is not installed at all.
    /// </summary>
    private static readonly object ValidStatus = StatusField != null && StatusField.FieldType.IsEnum && Enum.IsDefined(StatusField.FieldType, "Valid")
        ? Enum.Parse(StatusField.FieldType, "Valid") : null;
    private static readonly FieldInfo HoverPiece = AccessTools.Field(typeof(Player), "m_hoveringPiece");
    private static readonly MethodInfo GhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) });
    /// <summary>
    /// RelaxPiece sets each of these to false except m_allowedInDungeons, which it sets to true.
    /// </summary>
    private static readonly string[] RelaxedFlags =
    {
        "m_groundOnly", "m_groundPiece", "m_noInWater", "m_notOnWood",
        "m_notOnTiltingSurface", "m_onlyInTeleportArea", "m_allowedInDungeons"
    };
    private static Action<string> Warn;
    /// <summary>
    /// These flags keep a failing hook from logging the same failure again on every later call.
    /// </summary>
    private static bool warnedMenu;
    private static bool warnedGhost;

    internal static void Install(Harmony harmony, Action<string> info, Action<string> warn)
    {
        Warn = warn;
        int menus = 0;
        int placements = 0;
        foreach (var method in typeof(PieceTable).GetMethods(Methods)
            .Where(m => m.Name == "UpdateAvailable" && !m.IsAbstract && !m.ContainsGenericParameters))
        {
            try
            {
                // The prefix swaps in a filtered piece list and the finalizer puts the original
                // back, even when UpdateAvailable throws.
                harmony.Patch(method, prefix: Hook("FilterMenu", 0), finalizer: Hook("RestoreMenu", 0));
                menus++;
            }
            catch (Exception e) { warn("Corpse admin menu patch: " + e); }
        }
        int boolHooks = 0;
        int voidHooks = 0;
        // Every TryPlacePiece overload matches, but PlacePiece matches only when it takes a Piece
        // or GameObject parameter. Only bool or void returns are accepted, so one of the two
        // prefix shapes always fits.
        foreach (var method in typeof(Player).GetMethods(Methods).Where(m =>
            (m.Name == "TryPlacePiece" || m.Name == "PlacePiece") &&
            !m.IsAbstract && !m.ContainsGenericParameters &&
            (m.Name == "TryPlacePiece" ||
             m.GetParameters().Any(p => p.ParameterType == typeof(Piece) || p.ParameterType == typeof(GameObject))) &&
            (m.ReturnType == typeof(bool) || m.ReturnType == typeof(void))))
        {
            try
            {
                // Priority 800 is above Harmony's default of 400, so this veto runs ahead of
                // default-priority prefixes from other patches.
                harmony.Patch(method, Hook(method.ReturnType == typeof(bool)
                    ? "CheckPlacement" : "CheckPlacementVoid", 800));
                placements++;
                if (method.Name == "TryPlacePiece") boolHooks++; else voidHooks++;
                info("Corpse admin: patched " + method);
            }
            catch (Exception e) { warn("Corpse admin placement patch: " + e); }
        }
        InstallPlacementAndRemoval(harmony, info, warn);
        info("Corpse admin-only construction: menu hooks=" + menus +
             ", TryPlacePiece=" + boolHooks + ", PlacePiece=" + voidHooks);
        // A missing menu hook or placement hook leaves one path unguarded, so this case gets the
        // stronger warning.
        if (menus == 0 || placements == 0)
            warn("Corpse admin-only: missing game method hook; check compatibility before allowing non-admin clients.");
        else if (boolHooks == 0)
            warn("Corpse admin-only: TryPlacePiece hook unavailable; verify restrictions in multiplayer.");
    }

    /// <summary>
    /// Each flag is looked up by name and skipped silently when it is missing or not a bool. The
    /// WearNTear component, if present, also gets m_noSupportWear cleared.
    /// </summary>
    internal static void RelaxPiece(Piece piece)
    {
        foreach (var name in RelaxedFlags)
        {
            var field = AccessTools.Field(typeof(Piece), name);
            if (field != null && field.FieldType == typeof(bool))
                field.SetValue(piece, name == "m_allowedInDungeons");
        }
        var wear = piece.GetComponent<WearNTear>();
        if (wear)
        {
            var field = AccessTools.Field(typeof(WearNTear), "m_noSupportWear");
            if (field != null && field.FieldType == typeof(bool)) field.SetValue(wear, false);
        }
    }

    private static void InstallPlacementAndRemoval(Harmony harmony, Action<string> info, Action<string> warn)
    {
        int ghostHooks = 0, removalHooks = 0;
        foreach (var method in typeof(Player).GetMethods(Methods)
            .Where(m => !m.IsAbstract && !m.ContainsGenericParameters))
        {
            try
            {
                // Every UpdatePlacementGhost overload gets the postfix, but only when both the
                // ghost field and the Valid status were resolved.
                if (method.Name == "UpdatePlacementGhost" && GhostField != null && ValidStatus != null)
                {
                    harmony.Patch(method, postfix: Hook("FreeGhost", 0));
                    ghostHooks++;
                }
                else if ((method.Name == "RemovePiece" || method.Name == "CheckCanRemovePiece") &&
                         (method.ReturnType == typeof(bool) || method.ReturnType == typeof(void)))
                {
                    harmony.Patch(method, Hook(method.ReturnType == typeof(bool)
                        ? "BlockRemoval" : "BlockRemovalVoid", 800));
                    removalHooks++;
                }
            }
            catch (Exception e) { warn("Corpse free placement/removal hook " + method.Name + ": " + e.Message); }
        }
        try
        {
            // Only the parameterless HaveSupport overload is patched. It is skipped when it is
            // absent or does not return bool.
            var method = AccessTools.Method(typeof(WearNTear), "HaveSupport", Type.EmptyTypes);
            if (method != null && method.ReturnType == typeof(bool))
                harmony.Patch(method, Hook("CorpseSupport", 800));
        }
        catch (Exception e) { warn("Corpse support hook: " + e.Message); }
        info("Corpse free placement hooks=" + ghostHooks + ", removal hooks=" + removalHooks);
        if (ghostHooks == 0 || removalHooks == 0)
            warn("Corpse free placement/removal hook missing; verify current game compatibility.");
    }

    /// <summary>
    /// Returning false skips the original method and reports a corpse as supported. Any other
    /// object runs the game's own check.
    /// </summary>
    private static bool CorpseSupport(WearNTear __instance, ref bool __result)
    {
        if (!IsCorpse(__instance.gameObject)) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// As a postfix, this runs after the game has set the ghost status, so it overrides that result
    /// for corpse ghosts only. It applies only to the local player, and only while
    /// CorpsePermissions.CanPlace is true.
    /// </summary>
    private static void FreeGhost(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !CorpsePermissions.CanPlace) return;
        var ghost = GhostField?.GetValue(__instance) as GameObject;
        if (!IsCorpse(ghost)) return;
        try
        {
            // An inactive ghost is moved 3 units in front of the main camera and shown. Without a
            // main camera the method returns and changes nothing.
            if (!ghost.activeSelf)
            {
                var camera = Camera.main;
                if (!camera) return;
                ghost.transform.position = camera.transform.position + camera.transform.forward * 3f;
                ghost.SetActive(true);
            }
            StatusField.SetValue(__instance, ValidStatus);
            // The method is called only if SetPlacementGhostValid(bool) was found.
            GhostValid?.Invoke(__instance, new object[] { true });
        }
        catch (Exception e) { if (!warnedGhost) { warnedGhost = true; Warn?.Invoke("Corpse free placement: " + e.Message); } }
    }

    /// <summary>
    /// Admins are always allowed. A corpse Piece or GameObject argument, or a GameObject that
    /// CorpsePermissions.IsCorpse accepts by its transform, denies removal. Any other concrete
    /// target allows it. Only when no Piece or GameObject argument is present does the hovered
    /// piece decide, and a missing hovered piece counts as allowed.
    /// </summary>
    private static bool RemovalAllowed(Player player, object[] args)
    {
        if (CorpsePermissions.IsAdmin()) return true;
        bool concreteTarget = false;
        foreach (var arg in args)
        {
            var piece = arg as Piece;
            if (piece && IsCorpse(piece.gameObject)) return false;
            if (piece) concreteTarget = true;
            var selected = arg as GameObject;
            if (selected && IsCorpse(selected)) return false;
            if (selected) concreteTarget = true;
            if (selected && CorpsePermissions.IsCorpse(selected.transform)) return false;
        }
        if (concreteTarget) return true;
        var hover = HoverPiece?.GetValue(player) as Piece;
        return !hover || !IsCorpse(hover.gameObject);
    }

    /// <summary>
    /// A denial sets the result to false and skips the original method.
    /// </summary>
    private static bool BlockRemoval(Player __instance, object[] __args, ref bool __result)
    {
        if (RemovalAllowed(__instance, __args)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// For void overloads, returning false from the prefix skips the original method.
    /// </summary>
    private static bool BlockRemovalVoid(Player __instance, object[] __args)
    {
        return RemovalAllowed(__instance, __args);
    }

    /// <summary>
    /// This looks up private static methods of this class by name. A misspelled name yields a null
    /// method and fails at Patch, where the caller's catch block logs it.
    /// </summary>
    private static HarmonyMethod Hook(string name, int priority) =>
        new HarmonyMethod(typeof(CorpseAdminBuild).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)) { priority = priority };
    internal static bool IsCorpse(GameObject obj)
    {
        if (!obj) return false;
        var name = obj.name;
        // "(Clone)" is 7 characters. For example, "prop_boby_12(Clone)" becomes "prop_boby_12",
        // which parses to 12 and is accepted, while "prop_boby_0" and "prop_boby_21" are rejected.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7).TrimEnd();
        return name.StartsWith("prop_boby_", StringComparison.Ordinal) &&
               int.TryParse(name.Substring("prop_boby_".Length), out int index) &&
               index >= 1 && index <= 20;
    }

    /// <summary>
    /// When placement is not permitted, m_pieces is replaced by a corpse-free copy and the original
    /// list is kept in __state. A null __state tells RestoreMenu there is nothing to put back.
    /// Lists with no corpse are left in place.
    /// </summary>
    private static void FilterMenu(PieceTable __instance, out System.Collections.Generic.List<GameObject> __state)
    {
        __state = null;
        if (CorpsePermissions.CanPlace) return;
        try
        {
            if (!(PiecesField?.GetValue(__instance) is System.Collections.Generic.List<GameObject> pieces)) { WarnIfUnsupported(); return; }
            if (!pieces.Any(IsCorpse)) return;
            var filtered = pieces.Where(p => !IsCorpse(p)).ToList();
            PiecesField.SetValue(__instance, filtered);
            __state = pieces;
        }
        catch (Exception e) { if (!warnedMenu) { warnedMenu = true; Warn?.Invoke("Corpse admin menu filter: " + e.Message); } }
        void WarnIfUnsupported() { if (!warnedMenu) { warnedMenu = true; Warn?.Invoke("Corpse admin: unsupported PieceTable.m_pieces; placement guard remains active."); } }
    }
    /// <summary>
    /// Restoring the original list means the filtering affects only this UpdateAvailable call, and
    /// the table's own list stays whole. Returning __exception passes through whatever the original
    /// threw, or null.
    /// </summary>
    private static Exception RestoreMenu(PieceTable __instance,
        System.Collections.Generic.List<GameObject> __state, Exception __exception)
    {
        if (__state != null) PiecesField.SetValue(__instance, __state);
        return __exception;
    }

    private static bool Allowed(Player player, object[] args)
    {
        // CanPlace skips every check. Otherwise any corpse Piece or GameObject argument denies
        // placement.
        if (CorpsePermissions.CanPlace) return true;
        foreach (var arg in args)
        {
            if (arg is Piece piece && IsCorpse(piece.gameObject)) return false;
            if (arg is GameObject go && IsCorpse(go)) return false;
        }
        // No piece or object argument: inspect the player's active ghost.
        if (player && !args.Any(a => a is Piece || a is GameObject))
        {
            var ghost = GhostField?.GetValue(player) as GameObject;
            if (IsCorpse(ghost)) return false;
        }
        return true;
    }

    /// <summary>
    /// A denial sets the result to false and skips the original placement method.
    /// </summary>
    private static bool CheckPlacement(Player __instance, object[] __args, ref bool __result)
    {
        if (Allowed(__instance, __args)) return true;
        __result = false;
        return false;
    }

    private static bool CheckPlacementVoid(Player __instance, object[] __args)
    {
        return Allowed(__instance, __args);
    }
}
