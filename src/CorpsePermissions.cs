using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Who may do what with the corpse pieces: admins (or the host) build, dress and remove them;
/// other players may only search them, and only while PlayersCanSearch is on.
/// </summary>
internal static class CorpsePermissions
{
    private static ConfigEntry<bool> playersCanSearch;
    private static Action<string> Info;

    internal static void Bind(ConfigFile config)
    {
        playersCanSearch = config.Bind("Permissions", "PlayersCanSearch", true,
            "Let players who are not admins take equipment from bodies.");
    }

    /// <summary>
    /// What the game says of the local player; false while there is no network session.
    /// </summary>
    internal static bool IsAdmin() => ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();
    internal static bool CanPlace => IsAdmin();
    internal static bool CanEquip => IsAdmin();
    internal static bool CanInteract => IsAdmin() || (playersCanSearch != null && playersCanSearch.Value);

    /// <summary>
    /// The hover text a non-admin sees on a body: the search hint, or nothing when searching is off.
    /// </summary>
    internal static string PlayerHover()
    {
        if (!CanInteract) return "";
        var texts = LocalizationManager.Instance;
        return "[<color=yellow><b>" + texts.TryTranslate("$KEY_Use") + "</b></color>] " + texts.TryTranslate("$corpse_search");
    }

    internal static bool IsCorpse(Transform transform)
    {
        // The transform itself or any parent may be the body piece.
        for (; transform; transform = transform.parent)
            if (CorpseAdminBuild.IsCorpse(transform.gameObject)) return true;
        return false;
    }

    internal static bool IsCorpse(VisEquipment visual) => visual && IsCorpse(visual.transform);

    internal static void Install(Harmony harmony, Action<string> info, Action<string> warn)
    {
        Info = info;
        var method = AccessTools.Method(typeof(Player), "SetLocalPlayer");
        if (method == null)
        {
            warn("Corpse permissions: Player.SetLocalPlayer missing; local permissions are not reported.");
            return;
        }
        try
        {
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(CorpsePermissions).GetMethod(nameof(ReportLocalPlayer), BindingFlags.Static | BindingFlags.NonPublic)));
            info("Corpse permissions: local player hook installed");
        }
        catch (Exception e) { warn("Corpse permissions hook: " + e.Message); }
    }

    private static void ReportLocalPlayer()
    {
        Info?.Invoke("Corpse permissions for the local player: admin=" + IsAdmin() + ", place=" + CanPlace +
                     ", equip=" + CanEquip + ", search=" + CanInteract);
    }
}
