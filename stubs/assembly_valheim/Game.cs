// Stand-in for the game's shared pieces: interaction interfaces, texts, string hashes, and the start of a world.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class StringExtensionMethods
{
    /// <summary>The game's 32-bit string hash: two djb2-style sums over the even and odd characters.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int even = 5381, odd = 5381;
            for (int i = 0; i < str.Length; i++)
            {
                if (i % 2 == 0) even = ((even << 5) + even) ^ str[i];
                else odd = ((odd << 5) + odd) ^ str[i];
            }
            return even + odd * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(string name) => name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    string m_language = "English";

    Localization()
    {
        // This stub holds only these few hard-coded words. The game reads its translations from
        // its localization data, so other $tokens stay unchanged here.
        foreach (var word in new Dictionary<string, string> {
            { "KEY_Use", "E" }, { "hud_misc", "Misc" }, { "hud_crafting", "Crafting" }, { "hud_building", "Building" }, { "hud_furniture", "Furniture" },
            { "piece_armorstand", "Armor stand" }, { "piece_woodfloor", "Wood floor" }, { "piece_workbench", "Workbench" } })
            AddWord("English", word.Key, word.Value);
        foreach (var word in new Dictionary<string, string> {
            { "KEY_Use", "E" }, { "hud_misc", "Разное" }, { "hud_crafting", "Ремесло" }, { "hud_building", "Строительство" }, { "hud_furniture", "Мебель" } })
            AddWord("Russian", word.Key, word.Value);
    }

    public void SetLanguage(string language) { m_language = language; }
    public void AddWord(string language, string key, string value)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }
    /// <summary>Replaces each $token by its text in the selected language, else in English; unknown tokens stay.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);
    }
    string Word(string language, string key) => m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out string value) ? value : null;
}

/// <summary>Starts a world the way the game's main scene does: session, item database, prefab scene and, with graphics, the local player with the hammer.</summary>
public static class Game
{
    public static GameObject StartWorld(bool dedicated, bool admin)
    {
        var main = new GameObject("_GameMain");
        ZNet net = main.AddComponent<ZNet>();
        net.m_isServer = dedicated;
        net.m_isDedicated = dedicated;
        net.SetLocalPlayerAdmin(admin);
        ObjectDB db = main.AddComponent<ObjectDB>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        VanillaPrefabs.Build(main.transform, db, scene);
        if (dedicated) return main;
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        GameObject player = UnityEngine.Object.Instantiate(scene.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player local = player.GetComponent<Player>();
        local.m_buildPieces = db.GetItemPrefab("Hammer").GetComponentInChildren<PieceTable>(true);
        local.SetLocalPlayer();
        return main;
    }
}
