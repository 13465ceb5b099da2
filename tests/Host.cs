using System;
using System.IO;
using BepInEx;
using BlessedIdols;
using Xunit;

// The plugin and the game are global state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    // The start's world, with a config folder of its own; a file's text, when given, is there
    // before the plugin loads.
    public static World Load(string configText = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "blessedidols-" + Guid.NewGuid().ToString("N"), "config");
        Directory.CreateDirectory(folder);
        if (configText != null) File.WriteAllText(Path.Combine(folder, Plugin.Guid + ".cfg"), configText);
        var world = new World(folder);
        // What a test sets isn't written, so the watcher never reloads a half-written file.
        world.Plugin.Config.SaveOnConfigSet = false;
        return world;
    }

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
    public static string LogText => File.ReadAllText(Path.Combine(Path.GetDirectoryName(Paths.ConfigPath), "LogOutput.log"));
}
