/*
 * Checks what the player sees, through the stub's text fields and its private craft timer: craft
 * time at the forge, the forge panel and list, item tooltips, and the stat bonus per grade. The
 * world's sword is at quality 2, with 61 damage unpatched.
 */
using System;
using System.Linq;
using BlessedIdols;
using HarmonyLib;
using TMPro;
using Xunit;
using Shared = ItemDrop.ItemData.SharedData;

public class ViewTests
{
    // Game seconds until the craft is done, in half-second frames.
    private static float Seconds(World world, ItemDrop.ItemData item)
    {
        world.Gui.SelectRecipe(world.Recipe, item);
        world.Gui.OnCraftPressed();
        var timer = Traverse.Create(world.Gui).Field<float>("m_craftTimer");
        float seconds = 0;
        // The loop ends once UpdateRecipe resets the timer to -1; the stub's 2 s craft takes four
        // frames and gives 2.
        for (; timer.Value >= 0; seconds += 0.5f) world.Gui.UpdateRecipe(world.Player, 0.5f);
        return seconds;
    }

    [Fact]
    public void OnlyRefiningAtTheForgeIsSpedUp()
    {
        using var world = Host.Load();
        // The stub's forge time for the quality 2 sword is 8 + 2 + 1 = 11 s, which the default
        // Speed of 2 halves.
        Assert.Equal(5.5f, Seconds(world, world.Sword));
        Plugin.RefineSpeed.Value = 1;
        Assert.Equal(11f, Seconds(world, world.Sword));
        Plugin.RefineSpeed.Value = 2;
        world.Player.m_currentStation.m_upgrader = false;
        // Off the forge, or for a new item at it, the stub's 2 s stays.
        Assert.Equal(2f, Seconds(world, world.Sword));
        world.Player.m_currentStation.m_upgrader = true;
        Assert.Equal(2f, Seconds(world, null));
    }

    [Fact]
    public void TheForgePanelShowsTheGradeAndPreviewsTheNext()
    {
        using var world = Host.Load();
        Plugin.DamageUnit.Value = Grade.Unit.Flat;
        Grade.Set(world.Sword, 2);
        world.Gui.SelectRecipe(world.Recipe, world.Sword);
        world.Gui.UpdateRecipe(world.Player, 0);
        Assert.Equal("+2 Iron sword", world.Gui.m_recipeName.text);
        // Flat adds 2 damage per grade, so +3 gives 61 + 6 = 67; the quality shown stays 2, not
        // the stub's 3.
        Assert.Contains("Quality: <color=orange>2</color>\nGrade: <color=orange>+3 (+6 damage)</color>\nDamage: <color=orange>67</color>",
            world.Gui.m_recipeDecription.text);
        // Grade 2 aims at +3, still stage 1 at 80%, whose failure leaves +0.
        Assert.Equal("Stage 1: +3 at 80%, a failure leaves +0", world.Gui.m_itemCraftType.text);
    }

    [Fact]
    public void TheForgeListShowsGradesAndOtherListsQuality()
    {
        using var world = Host.Load();
        Grade.Set(world.Sword, 2);
        // This sword has no custom data, so it lists as +0.
        world.Player.m_inventory.AddItem("SwordIron", 1, 3, 0, 0, "", new Vector2i(), false, false, false);
        world.Gui.UpdateRecipeList(world.Player, world.Recipe);
        world.Player.m_currentStation.m_upgrader = false;
        world.Gui.UpdateRecipeList(world.Player, world.Recipe);
        var root = world.Gui.m_recipeListRoot;
        var rows = Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).Find("QualityLevel").GetComponent<TMP_Text>().text);
        // The first pass is at the forge and lists grades; the second, away from it, lists
        // qualities.
        Assert.Equal(new[] { "+2", "+0", "2", "3" }, rows);
    }

    [Fact]
    public void TheTooltipShowsTheGradeAfterTheQualityLine()
    {
        using var world = Host.Load();
        var sword = world.Sword;
        Assert.DoesNotContain("Grade", sword.GetTooltip());
        // GetTooltip's text is not localized, so the damage token stays; grade 6 is one biome, 3
        // levels of 6 damage, giving 61 + 18 = 79.
        Grade.Set(sword, 6);
        Assert.Contains("<color=orange>2</color>\nGrade: <color=orange>+6 (1 biome, +18 damage)</color>\n$item_damage: <color=orange>79</color>",
            sword.GetTooltip());
        sword.m_quality = 6;
        // Quality 6 is two levels above the maximum of 4, and at the forge these join grade 1 to
        // make +3.
        Grade.Set(sword, 1);
        Assert.Contains("<color=orange>6</color> <color=yellow>(+2 from earlier refining, becomes grade +3 at the forge)</color>\nGrade: <color=orange>+1",
            sword.GetTooltip());
    }

    [Fact]
    public void AGradedTooltipTitleCarriesTheGrade()
    {
        using var world = Host.Load();
        var tooltip = new UITooltip();
        new InventoryGrid().OnHover(world.Sword, tooltip);
        Assert.Equal("Iron sword", tooltip.m_topic);
        Grade.Set(world.Sword, 2);
        new InventoryGrid().OnHover(world.Sword, tooltip);
        Assert.Equal("+2 Iron sword", tooltip.m_topic);
        Assert.Contains("Grade: <color=orange>+2", tooltip.m_text);
    }

    [Fact]
    public void BonusesGrowEachStatByItsUnit()
    {
        using var world = Host.Load();
        var sword = Graded(new Shared { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxQuality = 4,
            m_damages = { m_slash = 55 }, m_damagesPerLevel = { m_slash = 6 }, m_blockPower = 10 }, 6);
        var chest = Graded(new Shared { m_itemType = ItemDrop.ItemData.ItemType.Chest, m_maxQuality = 4, m_armor = 20, m_armorPerLevel = 2,
            m_damages = { m_blunt = 5 } }, 3);
        var shield = Graded(new Shared { m_itemType = ItemDrop.ItemData.ItemType.Shield, m_maxQuality = 4, m_blockPower = 30,
            m_blockPowerPerLevel = 5, m_damages = { m_blunt = 10 } }, 6);
        // Each item is expected to grow only its own stat, so sword block, chest damage and shield
        // damage stay at base in every unit; rounding to two places lets the floats compare.
        float[] Stats() => new[] { sword.GetDamage(1, 0).GetTotalDamage(), chest.GetArmor(1, 0), shield.GetBaseBlockPower(1),
            sword.GetBaseBlockPower(1), chest.GetDamage(1, 0).GetTotalDamage(), shield.GetDamage(1, 0).GetTotalDamage() }
            .Select(stat => MathF.Round(stat, 2)).ToArray();
        // Biomes: 6 grades at 6 per biome are 3 quality levels' gains, 3 grades 1.5.
        Assert.Equal(new[] { 73f, 23f, 45f, 10f, 5f, 10f }, Stats());
        Plugin.DamageUnit.Value = Plugin.ArmorUnit.Value = Plugin.BlockUnit.Value = Grade.Unit.Percent;
        // Percent adds 2% per grade: 55 × 1.12, 20 × 1.06 and 30 × 1.12.
        Assert.Equal(new[] { 61.6f, 21.2f, 33.6f, 10f, 5f, 10f }, Stats());
        Plugin.DamageUnit.Value = Plugin.ArmorUnit.Value = Plugin.BlockUnit.Value = Grade.Unit.Flat;
        // Flat adds 2 per grade: 55 + 12, 20 + 6 and 30 + 12.
        Assert.Equal(new[] { 67f, 26f, 42f, 10f, 5f, 10f }, Stats());
        Plugin.DamageUnit.Value = Plugin.ArmorUnit.Value = Plugin.BlockUnit.Value = Grade.Unit.Biomes;
        Plugin.GradesPerBiome.Value = 0;
        // With no grades per biome, Biomes adds nothing.
        Assert.Equal(new[] { 55f, 20f, 30f, 10f, 5f, 10f }, Stats());
    }

    private static ItemDrop.ItemData Graded(Shared shared, int grade)
    {
        var item = new ItemDrop.ItemData { m_shared = shared };
        Grade.Set(item, grade);
        return item;
    }
}
