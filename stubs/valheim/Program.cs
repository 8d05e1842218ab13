// Stand-in for the game's executable: starts the engine and BepInEx's chainloader, loads a world, then runs one
// frame after each command read from standard input and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// Drives the game from standard input. Start turns graphics off for -nographics, starts the
/// chainloader, loads the world (with admin rights for -admin) and steps one frame. Main skips
/// blank lines and lines starting with #, and stops on quit. It echoes each command after "&gt; ",
/// then prints what Run returns, or "error: " with the exception's message, and steps one 0.05 s
/// frame after every command. Run dispatches on the first word, and player commands answer "no
/// local player" when none exists. Objects are named by their ZDO id, optionally followed by a
/// slash and a child path.
/// </summary>
public static class Program
{
    const float FrameTime = 0.05f;

    /// <summary>The engine with or without graphics, the plug-ins, then the world and its first frame.</summary>
    public static void Start(string[] args)
    {
        Engine.NoGraphics = args.Contains("-nographics");
        Chainloader.Start();
        Game.StartWorld(Engine.NoGraphics, args.Contains("-admin"));
        Engine.Frame(FrameTime);
    }

    public static int Main(string[] args)
    {
        Start(args);
        Console.WriteLine("World ready. Commands: pieces, build, spawn, look, use, interact, remove, hit, admin, language, wait, dump, quit.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            Console.WriteLine("> " + line.Trim());
            try { Console.WriteLine(Run(words)); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            Engine.Frame(FrameTime);
        }
        return 0;
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static string Text(string s) => Localization.instance.Localize(s);

    /// <summary>Runs one command and returns what it printed.</summary>
    public static string Run(string[] w)
    {
        Player player = Player.m_localPlayer;
        bool needsPlayer = new[] { "pieces", "build", "look", "use", "interact", "remove", "hit" }.Contains(w[0]);
        if (needsPlayer && !player) return "no local player (-nographics)";
        switch (w[0])
        {
            case "pieces": return Pieces(player);
            case "build": return Build(player, w);
            case "spawn": return Spawn(w);
            case "look": return Look(player, w[1]);
            case "use": return Use(player, w[1]);
            case "interact": return "interact: " + (player.Interact(w.Contains("hold"), w.Contains("alt")) ? "done" : "nothing") + "; " + Inventory(player);
            case "remove": return "remove: " + (player.RemovePiece() ? "removed" : "refused");
            case "hit": return Hit(player, Number(w[1]));
            case "admin": ZNet.instance.SetLocalPlayerAdmin(w[1] == "on"); return "admin " + (w[1] == "on" ? "on" : "off");
            case "language": Localization.instance.SetLanguage(w[1]); return "language " + w[1];
            case "wait": for (float t = 0; t < Number(w[1]); t += FrameTime) Engine.Frame(FrameTime); return "waited " + w[1] + " s";
            case "dump": return Dump(Find(w[1]));
            default: return "unknown command " + w[0];
        }
    }

    /// <summary>An object by its ZDO id, or one of its children by a path after the id ("12/BodyVisual").</summary>
    static GameObject Find(string reference)
    {
        string[] parts = reference.Split(new[] { '/' }, 2);
        long id = long.Parse(parts[0], CultureInfo.InvariantCulture);
        ZNetView view = ZNetScene.instance.m_instances.Where(kv => kv.Key.m_uid == id).Select(kv => kv.Value).FirstOrDefault();
        if (!view) throw new ArgumentException("no object " + parts[0]);
        if (parts.Length == 1) return view.gameObject;
        Transform child = view.transform.Find(parts[1]);
        if (!child) throw new ArgumentException("no child " + parts[1]);
        return child.gameObject;
    }

    static string Pieces(Player player)
    {
        PieceTable table = player.m_buildPieces;
        table.UpdateAvailable(player);
        var lines = new List<string>();
        foreach (var category in table.m_availablePieces.GroupBy(p => p.m_category))
        {
            lines.Add(Text(Piece.CategoryLabels.TryGetValue(category.Key, out string label) ? label : category.Key.ToString()) + ":");
            lines.AddRange(category.Select(p => "  " + Text(p.m_name) + " (" + p.name + ")"));
        }
        return string.Join(Environment.NewLine, lines);
    }

    static string Build(Player player, string[] w)
    {
        // Selected from the table itself, as a client whose menu is stale could.
        GameObject prefab = player.m_buildPieces.m_pieces.FirstOrDefault(p => p && p.name == w[1]);
        if (!prefab) return "no piece " + w[1];
        Piece piece = prefab.GetComponent<Piece>();
        player.SetSelectedPiece(piece);
        player.Aim(w.Length >= 5 ? new Vector3(Number(w[2]), Number(w[3]), Number(w[4])) : (Vector3?)null);
        Engine.Frame(FrameTime);
        GameObject ghost = player.GetPlacementGhost();
        string result = ghost ? "ghost: active=" + ghost.activeSelf + ", position=" + ghost.transform.position + ", status=" + player.GetPlacementStatus() : "ghost: none";
        var before = new HashSet<long>(ZNetScene.instance.m_instances.Keys.Select(z => z.m_uid));
        bool placed = player.TryPlacePiece(piece);
        player.SetSelectedPiece(null);
        long[] made = ZNetScene.instance.m_instances.Keys.Select(z => z.m_uid).Where(id => !before.Contains(id)).ToArray();
        return result + Environment.NewLine + (placed && made.Length > 0 ? "placed " + w[1] + " id=" + made[0] : "refused");
    }

    static string Spawn(string[] w)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(w[1]);
        if (!prefab) return "no prefab " + w[1];
        var zdo = new ZDO(w[1].GetStableHashCode(), new Vector3(Number(w[2]), Number(w[3]), Number(w[4])), Quaternion.identity);
        ArmorStand stand = prefab.GetComponent<ArmorStand>();
        foreach (string item in w.Skip(5))
        {
            // Each item goes into the first free slot that takes its type, as a save would hold it.
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            int slot = stand && drop ? stand.m_slots.FindIndex(s => s.m_supportedTypes.Contains(drop.m_itemData.m_shared.m_itemType) && zdo.GetString(stand.m_slots.IndexOf(s) + "_item") == "") : -1;
            if (slot < 0) return "no slot for " + item;
            zdo.Set(slot + "_item", item);
        }
        GameObject go = ZNetScene.instance.CreateObject(zdo);
        return go ? "spawned " + w[1] + " id=" + zdo.m_uid : "spawn failed";
    }

    static string Look(Player player, string reference)
    {
        GameObject target = Find(reference);
        player.SetHover(target);
        Hoverable hoverable = target.GetComponentInParent<Hoverable>();
        if (hoverable == null) return "hover: " + target.name + " (nothing to hover)";
        return "hover name: " + hoverable.GetHoverName() + Environment.NewLine + "hover text: " + hoverable.GetHoverText().Replace("\n", Environment.NewLine + "            ");
    }

    static string Use(Player player, string item)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (!prefab) return "no item " + item;
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        player.GetInventory().Add(data);
        bool used = player.UseItemOnHover(data);
        if (!used) player.GetInventory().Remove(data);
        return "use " + item + ": " + (used ? "accepted" : "refused") + "; " + Inventory(player);
    }

    static string Inventory(Player player) => "inventory: [" + string.Join(", ", player.GetInventory().Select(i => i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name)) + "]";

    static string Hit(Player player, float damage)
    {
        GameObject target = player.GetHoverObject();
        WearNTear wear = target ? target.GetComponentInParent<WearNTear>() : null;
        if (!wear) return "hit: nothing to hit";
        wear.Damage(new HitData { m_damage = damage });
        ZNetView view = wear.GetComponent<ZNetView>();
        return "hit " + damage + ": " + (view.IsValid() ? "health=" + wear.GetHealth() : "broken");
    }

    static string Dump(GameObject go)
    {
        var lines = new List<string>();
        Tree(go.transform, "", lines);
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) lines.Add("ZDO " + zdo.m_uid + ": " + string.Join(", ", zdo.m_values.Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
        return string.Join(Environment.NewLine, lines);
    }

    static void Tree(Transform t, string indent, List<string> lines)
    {
        GameObject go = t.gameObject;
        var parts = new List<string>();
        foreach (Component c in go.GetComponents<Component>())
        {
            if (c is Transform) continue;
            bool off = c is Behaviour b && !b.enabled || c is Renderer r && !r.enabled || c is Collider k && !k.enabled;
            parts.Add(c.GetType().Name + (off ? " (off)" : ""));
        }
        lines.Add(indent + go.name + (go.activeSelf ? "" : " [inactive]") + " at " + t.localPosition + (t.localRotation == Quaternion.identity ? "" : " rot " + t.localEulerAngles) + (parts.Count > 0 ? " {" + string.Join(", ", parts) + "}" : ""));
        Mesh mesh = go.GetComponent<MeshFilter>()?.sharedMesh ?? go.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
        if (mesh) lines.Add(indent + "  mesh " + mesh.name + ": vertices=" + mesh.vertexCount + ", submeshes=" + mesh.subMeshCount + ", bounds " + mesh.bounds);
        Renderer renderer = go.GetComponent<Renderer>();
        if (renderer) lines.Add(indent + "  materials: " + string.Join("; ", renderer.sharedMaterials.Select(Describe)));
        BoxCollider box = go.GetComponent<BoxCollider>();
        if (box) lines.Add(indent + "  box: center=" + box.center + ", size=" + box.size);
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear) lines.Add(indent + "  support=" + wear.HaveSupport() + ", health=" + wear.GetHealth());
        foreach (Transform child in t) Tree(child, indent + "  ", lines);
    }

    static string Describe(Material m)
    {
        if (!m) return "none";
        var colours = new[] { "_Color", "_HairColor", "_SkinColor" }.Where(m.HasProperty).Select(p => p + "=" + m.GetColor(p));
        Texture texture = m.mainTexture;
        return m.name + " [" + string.Join(", ", colours) + (texture ? ", texture=" + texture.name : "") + "]";
    }
}
