// The start: the host's part and no more. It loads the plugin as the loader does, builds a small
// world and refines an iron sword at the forge N times (5 by default).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BlessedIdols;
using UnityEngine;
using Shared = ItemDrop.ItemData.SharedData;

public static class Program
{
    public static void Main(string[] args)
    {
        int times = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5;
        using var world = new World(Path.Combine("BepInEx", "config"));
        for (int i = 0; i < times; i++)
        {
            world.Refine();
            Console.WriteLine($"Forge panel: {world.Gui.m_recipeName.text} | {world.Gui.m_itemCraftType.text}");
        }
        var tooltip = new UITooltip();
        new InventoryGrid().OnHover(world.Sword, tooltip);
        Console.WriteLine($"{tooltip.m_topic}\n{tooltip.m_text}");
    }
}

// The plugin, loaded with its config in the given folder, a player holding an iron sword at the
// forge, and the sword's refinement recipe with an idol.
public sealed class World : IDisposable
{
    public readonly Plugin Plugin;
    public readonly Player Player = new Player { m_name = "Tester", m_id = 1, m_currentStation = new CraftingStation { m_upgrader = true } };
    public readonly Recipe Recipe;
    public readonly InventoryGui Gui = new InventoryGui();

    public World(string configFolder)
    {
        Paths.ConfigPath = Path.GetFullPath(configFolder);
        Plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        ObjectDB.instance = new ObjectDB();
        MessageHud.instance = new MessageHud();
        Recipe = new Recipe
        {
            m_item = Prefab("SwordIron", new Shared { m_name = "Iron sword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                m_maxQuality = 4, m_damages = { m_slash = 55 }, m_damagesPerLevel = { m_slash = 6 }, m_blockPower = 10 }),
            m_resources = new[] { Prefab("Idol", new Shared { m_name = "Idol", m_itemType = ItemDrop.ItemData.ItemType.Idol,
                m_upgradeChance = 0.65f, m_upgradeBreakChance = 1 }) }
        };
        Player.m_inventory.AddItem("SwordIron", 1, 2, 0, Player.m_id, Player.m_name, new Vector2i(), false, false, false);
    }

    public ItemDrop.ItemData Sword => Player.m_inventory.m_inventory.Single();

    private static ItemDrop Prefab(string name, Shared shared)
    {
        var prefab = new GameObject(name);
        ObjectDB.instance.m_items.Add(prefab);
        var item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_shared = shared;
        return item;
    }

    // Crafts with the sword selected, long enough for the slowest refinement here, then selects
    // the sword that came out.
    public void Refine()
    {
        Gui.SelectRecipe(Recipe, Sword);
        Gui.OnCraftPressed();
        for (int i = 0; i < 30; i++) Gui.UpdateRecipe(Player, 0.5f);
        Gui.SelectRecipe(Recipe, Sword);
        Gui.UpdateRecipe(Player, 0);
    }

    public void Dispose() => UnityEngine.Object.Destroy(Plugin);
}
