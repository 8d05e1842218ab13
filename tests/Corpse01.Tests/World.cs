using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game stand-in with the plug-in the way the host does, in a fresh game folder: the
/// plug-in and Jotunn in BepInEx/plugins, the given settings, the chainloader and a world.
/// </summary>
internal sealed class World : IDisposable
{
    public readonly string Root;

    public World(string settings = "", params string[] args) : this(null, settings, args) { }

    /// <summary>prepare gets the game folder before the game starts.</summary>
    public World(Action<string> prepare, string settings, params string[] args)
    {
        Engine.Reset();
        Localization.instance.SetLanguage("English");
        Root = Path.Combine(Path.GetTempPath(), "Corpse01.Tests", Guid.NewGuid().ToString("N"));
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins"));
        foreach (string dll in new[] { "Corpse01.dll", "Jotunn.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(bin, dll), Path.Combine(Root, "BepInEx", "plugins", dll));
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "telledex.corpse01.preview.cfg"), settings);
        prepare?.Invoke(Root);
        Paths.SetGameRoot(Root);
        Program.Start(args);
    }

    public const string Debug = "[Logging]\nDebugLogging = true\n";
    public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
    public string Exports => Path.Combine(Root, "BepInEx", "config", "Corpse01_Poses");

    /// <summary>A host command, then one frame, as the host runs them.</summary>
    public string Run(string command)
    {
        string output = Program.Run(command.Split(' '));
        Engine.Frame(0.05f);
        return output;
    }

    /// <summary>The object a spawn or build command made.</summary>
    public GameObject Make(string command)
    {
        string output = Run(command);
        long id = long.Parse(output.Substring(output.LastIndexOf("id=", StringComparison.Ordinal) + 3).Trim());
        return ZNetScene.instance.m_instances.Single(kv => kv.Key.m_uid == id).Value.gameObject;
    }

    public static long Id(GameObject go) => go.GetComponent<ZNetView>().GetZDO().m_uid;
    public static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

    public static Transform Child(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    public void Dispose()
    {
        Engine.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
