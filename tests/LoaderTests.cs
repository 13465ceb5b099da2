using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using BlessedIdols;
using HarmonyLib;
using Xunit;

public class LoaderTests
{
    [Fact]
    public void LoadWritesEveryDefaultClampsTheFileAndPatches()
    {
        using var world = Host.Load("[1. Refinement]\nStages = 50\n");
        string file = File.ReadAllText(Host.ConfigFile);
        Assert.Equal(32, Regex.Matches(file, "^\\w+ = ", RegexOptions.Multiline).Count);
        // The file's 50 goes through SetSerializedValue and the Value setter's clamp, so the saved
        // file holds the range's top of 10.
        Assert.Contains("\nStages = 10\n", file);
        foreach (string setting in new[] { "Stage1Grades = 3", "Stage10Chance = 10", "StageCheckpoints = True", "TrueRandom = True",
            "Speed = 2", "GradesPerBiome = 6", "DamageBonus = Biomes", "BlockPerGrade = 2", "DebugLog = False" })
            Assert.Contains(setting, file);
        Assert.Equal(11, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("Loaded.", Host.LogText);
    }

    [Fact]
    public void SettingsShowOnlyWhatApplies()
    {
        using var world = Host.Load();
        var stage4 = Display(Plugin.StageGrades[3]);
        Assert.Equal(("1. Refinement", "Stage 4: grades", 84), (stage4.Category, stage4.DispName, stage4.Order));
        Assert.False(stage4.Browsable);
        Assert.True(Display(Plugin.StageChances[2]).Browsable);
        // Stages starts at 3, so stage 4 is hidden while stage 3 shows; raising it must flip this
        // same attribute object, with nothing rebound.
        Plugin.Stages.Value = 4;
        Assert.True(stage4.Browsable);
        var perGrade = Display(Plugin.DamagePerGrade);
        Assert.False(perGrade.Browsable);
        Plugin.DamageUnit.Value = Grade.Unit.Percent;
        Assert.True(perGrade.Browsable);
    }

    /// <summary>
    /// Single throws unless the description carries exactly one tag.
    /// </summary>
    private static ConfigurationManagerAttributes Display(ConfigEntryBase entry) => (ConfigurationManagerAttributes)entry.Description.Tags.Single();

    [Fact]
    public void OldSettingsAreDroppedAndOthersKept()
    {
        using var world = Host.Load("[1. Refinement]\nCheckpoints = true\nSuccessChances = 80\nMaxGrade = 9\nCustom = 1\n" +
            "[2. Bonus per grade]\nDamage = 5\nArmor = 5\nBlock = 5\n");
        string file = File.ReadAllText(Host.ConfigFile);
        // The leading newlines keep these from matching StageCheckpoints and DamageBonus.
        foreach (string old in new[] { "\nCheckpoints", "SuccessChances", "MaxGrade", "\nDamage =", "\nArmor =", "\nBlock =" })
            Assert.DoesNotContain(old, file);
        // Custom binds to nothing, so it stays an orphaned entry that each save writes back.
        Assert.Contains("\nCustom = 1", file);
    }

    [Fact]
    public void AnEditedFileIsReloadedAndAMissingOneIsNot()
    {
        using var world = Host.Load();
        string edited = File.ReadAllText(Host.ConfigFile).Replace("Stages = 3", "Stages = 5");
        File.Delete(Host.ConfigFile);
        // Called as an event handler would be, with the file gone; the stub's Reload would throw
        // reading it, so the handler must skip it without logging.
        AccessTools.Method(typeof(Plugin), "ReloadConfig").Invoke(world.Plugin, new object[] { null, null });
        Assert.DoesNotContain("Configuration reloaded.", Host.LogText);
        // Saved the way editors do, so the watcher never sees a half-written file.
        string temporary = Host.ConfigFile + ".tmp";
        File.WriteAllText(temporary, edited);
        File.Move(temporary, Host.ConfigFile);
        // The log line comes after the values are set, so waiting for it sees both.
        Assert.True(SpinWait.SpinUntil(() => Host.LogText.Contains("Configuration reloaded."), 5000));
        Assert.Equal(5, Plugin.Stages.Value);
    }

    [Fact]
    public void DestroyRemovesThePatchesAndStopsTheWatcher()
    {
        var world = Host.Load();
        var sword = world.Sword;
        Grade.Set(sword, 6);
        // Unpatched, the quality 2 sword gives the stub's 61; grade +6 adds 18, and Dispose must
        // bring back 61.
        Assert.Equal(79, sword.GetDamage(2, 0).GetTotalDamage());
        world.Dispose();
        Assert.Equal(61, sword.GetDamage(2, 0).GetTotalDamage());
        // Written in place and given 1.5 s; Stages staying at 3 shows the file is no longer
        // watched.
        File.WriteAllText(Host.ConfigFile, File.ReadAllText(Host.ConfigFile).Replace("Stages = 3", "Stages = 5"));
        Thread.Sleep(1500);
        Assert.Equal(3, Plugin.Stages.Value);
    }

    [Fact]
    public void TheStartRefinesTheSword()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // The console is restored in finally, so a throw from Main leaves it as it was.
        try { Program.Main(new[] { "3" }); }
        finally { Console.SetOut(console); }
        string text = output.ToString();
        Assert.Contains("Loaded.", text);
        // ShowMessage prints [Center] before each message, so this counts refinement messages.
        Assert.Equal(3, Regex.Matches(text, "\\[Center\\] Refine").Count);
        Assert.Equal(3, Regex.Matches(text, "Forge panel: .*Iron sword \\| Stage \\d").Count);
        Assert.Contains("Iron sword\nCrafted by Tester\nQuality: <color=orange>2</color>", text);
    }
}
