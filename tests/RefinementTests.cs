/*
 * Drives refinements through the world and the Refinement helpers. With the defaults used here,
 * grades 0 to 2 are refined in stage 1, 3 to 5 in stage 2 and 6 to 8 in stage 3, and the limit is
 * 9.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BlessedIdols;
using Xunit;

public class RefinementTests
{
    [Fact]
    public void ASuccessRaisesTheGradeAndKeepsQualityAndCrafter()
    {
        using var world = Host.Load();
        Plugin.StageChances[0].Value = 100;
        world.Sword.m_crafterID = 7;
        world.Sword.m_crafterName = "Smith";
        world.Refine();
        // Read again, since the stub's DoCrafting swaps the item for a new one without custom
        // data.
        var sword = world.Sword;
        Assert.Equal("1", sword.m_customData[Grade.Key]);
        Assert.Equal((2, 7L, "Smith"), (sword.m_quality, sword.m_crafterID, sword.m_crafterName));
        // The lone message shows that the stub's Upgraded message never went out.
        Assert.Equal(new[] { "Refined: +1 Iron sword" }, MessageHud.instance.m_messages);
    }

    [Fact]
    public void AFailureFallsBackAndNeverBreaks()
    {
        using var world = Host.Load();
        Plugin.StageChances[1].Value = 0;
        // Grade 5 is in stage 2, which falls back to 3, or to 0 without checkpoints; the idol's
        // break chance of 1 would have the stub remove the sword on any failure.
        Grade.Set(world.Sword, 5);
        world.Refine();
        Assert.Equal(3, Grade.Of(world.Sword));
        Plugin.Checkpoints.Value = false;
        world.Refine();
        Assert.Equal(0, Grade.Of(world.Sword));
        Assert.Equal("Refinement failed: +0 Iron sword", MessageHud.instance.m_messages.Last());
    }

    [Fact]
    public void TheDieOrTheGameRollsAtTheStageChance()
    {
        using var world = Host.Load();
        Plugin.DebugLog.Value = true;
        foreach (bool trueRandom in new[] { true, false })
        {
            Plugin.TrueRandom.Value = trueRandom;
            // On the game's roll the stub's own check fails every roll at chance 0 and passes
            // every roll at 1, since NextDouble lies in [0, 1).
            Plugin.StageChances[0].Value = 0;
            world.Refine();
            Assert.Equal(0, Grade.Of(world.Sword));
            Plugin.StageChances[0].Value = 100;
            world.Refine();
            Assert.Equal(1, Grade.Of(world.Sword));
            Grade.Set(world.Sword, 0);
        }
        Assert.Matches("roll \\d+ of 10, chance 0%, failure", Host.LogText);
        Assert.Contains("the game's roll, chance 100%, success", Host.LogText);
        var idol = world.Recipe.m_resources[0].m_itemData.m_shared;
        Assert.Equal((0.65f, 1f), (idol.m_upgradeChance, idol.m_upgradeBreakChance));
    }

    [Fact]
    public void AtTheLimitTheCraftIsRefused()
    {
        using var world = Host.Load();
        Grade.Set(world.Sword, 9);
        world.Refine();
        Assert.Equal(new[] { "Maximum grade reached: +9" }, MessageHud.instance.m_messages);
        Assert.Equal(9, Grade.Of(world.Sword));
        // The stub's UpdateRecipe always enables the button, so the refusal must disable it
        // afterwards.
        Assert.False(world.Gui.m_craftButton.interactable);
    }

    [Fact]
    public void LevelsAboveTheMaximumCountAsGrades()
    {
        using var world = Host.Load();
        Plugin.StageChances[1].Value = 100;
        world.Sword.m_quality = 6;
        Grade.Set(world.Sword, 1);
        // The two levels above the maximum of 4 join grade 1 to make 3, which stage 2 raises at
        // 100% to 4, while quality drops to 4.
        world.Refine();
        Assert.Equal((4, 4), (world.Sword.m_quality, Grade.Of(world.Sword)));
    }

    [Fact]
    public void AnUpgradeElsewhereKeepsTheGrade()
    {
        using var world = Host.Load();
        world.Player.m_currentStation = new CraftingStation();
        Grade.Set(world.Sword, 3);
        world.Refine();
        // Not the forge, so the stub raises quality from 2 to 3 and the grade of 3 must ride
        // along.
        Assert.Equal((3, 3), (world.Sword.m_quality, Grade.Of(world.Sword)));
    }

    [Fact]
    public void OnlyTheDebugLogSettingLogsRefinements()
    {
        using var world = Host.Load();
        world.Refine();
        Assert.DoesNotContain("SwordIron: +", Host.LogText);
        Plugin.DebugLog.Value = true;
        world.Refine();
        Assert.Contains("SwordIron: +", Host.LogText);
    }

    [Fact]
    public void StagesSetTheChanceFallbackFacesAndLimit()
    {
        using var world = Host.Load();
        Plugin.StageChances[1].Value = 75;
        var sword = world.Sword;
        (int, int, int) Begin(int grade)
        {
            Grade.Set(sword, grade);
            Refinement.Begin(world.Recipe, sword, Refinement.IdolOf(world.Recipe));
            var attempt = Refinement.Current;
            Refinement.End(world.Player);
            return (attempt.Chance, attempt.Fallback, attempt.Faces);
        }
        Assert.Equal((80, 0, 10), Begin(2));
        // 80% and 60% roll a ten-faced die, 75% a hundred-faced one.
        Assert.Equal((75, 3, 100), Begin(3));
        Assert.Equal((60, 6, 10), Begin(8));
        Assert.Equal(9, Refinement.Limit);
        // Two stages make the limit 6, and the sword left at grade 8 is past it.
        Plugin.Stages.Value = 2;
        Assert.True(Refinement.AtLimit(sword));
    }

    [Fact]
    public void TheDieSucceedsUpToTheChance()
    {
        var attempt = new Attempt { Chance = 70, Faces = 10 };
        Assert.Equal(1f, Refinement.RollDie(attempt, new Face(7)));
        // 7 of 10 is exactly 70%, so that face succeeds and 8 fails.
        Assert.Equal(0f, Refinement.RollDie(attempt, new Face(8)));
    }

    private sealed class Face(int face) : Random
    {
        public override int Next(int minValue, int maxValue) => face;
    }
}
