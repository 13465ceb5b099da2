// Stand-in for the game: items with their stats and tooltips, inventories, the player, crafting
// stations, recipes and the crafting panel, in their plainest working form. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static System.FormattableString;

public struct Vector2i
{
}

public static class Game
{
    public static int m_worldLevel;
}

public class Localization
{
    public static Localization instance = new Localization();

    // Only the tokens that the stand-in's own texts use.
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["$item_quality"] = "Quality", ["$item_damage"] = "Damage", ["$item_armor"] = "Armour", ["$item_blockpower"] = "Block power"
    };

    public string Localize(string text) => Words.Aggregate(text, (result, word) => result.Replace(word.Key, word.Value));
}

public class HitData
{
    public struct DamageTypes
    {
        /// <summary>
        /// Only blunt, slash and pierce exist in this stub, while the game's damage types also hold
        /// elemental and other kinds.
        /// </summary>
        public float m_blunt, m_slash, m_pierce;

        public void Add(DamageTypes other)
        {
            m_blunt += other.m_blunt;
            m_slash += other.m_slash;
            m_pierce += other.m_pierce;
        }

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        // The prefab the item was made from.
        public GameObject m_dropPrefab;

        // Each stat is its base plus its per level gain for every quality level above 1.
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damage = m_shared.m_damages;
            var perLevel = m_shared.m_damagesPerLevel;
            perLevel.Modify(quality - 1);
            damage.Add(perLevel);
            return damage;
        }

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + m_shared.m_armorPerLevel * (quality - 1);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + m_shared.m_blockPowerPerLevel * (quality - 1);

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, Game.m_worldLevel, stackOverride, false);

        // The stats at the given quality, with tokens that are localized when the text is shown.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool clickToUse)
        {
            // Only the crafter, quality, damage, armour and block lines are built, and the
            // crafting, stack and click arguments are ignored; the game's tooltip also lists
            // values such as weight and durability.
            string text = Invariant($"Crafted by {item.m_crafterName}\n$item_quality: <color=orange>{qualityLevel}</color>");
            float damage = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            float armor = item.GetArmor(qualityLevel, worldLevel), block = item.GetBaseBlockPower(qualityLevel);
            if (damage > 0) text += Invariant($"\n$item_damage: <color=orange>{damage}</color>");
            if (armor > 0) text += Invariant($"\n$item_armor: <color=orange>{armor}</color>");
            if (block > 0) text += Invariant($"\n$item_blockpower: <color=orange>{block}</color>");
            return text;
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxQuality = 1;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel;
            // An idol's chance that an upgrade at the forge succeeds, and that a failure breaks the item.
            public float m_upgradeChance, m_upgradeBreakChance;
        }

        public enum ItemType { OneHandedWeapon, Shield, Helmet, Chest, Legs, Shoulder, Idol }
    }
}

public class ObjectDB
{
    public static ObjectDB instance = new ObjectDB();
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // A new item from the named prefab, without custom data.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i pos, bool pickedUp, bool silent, bool setPosition)
    {
        // Stack, variant and position are ignored and the inventory has no size limit here,
        // whereas the game sets the stack and variant and places the item in a grid slot.
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        var item = new ItemDrop.ItemData
        {
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_quality = quality,
            m_crafterID = crafterID,
            m_crafterName = crafterName,
            m_dropPrefab = prefab
        };
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class MessageHud
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance = new MessageHud();
    public List<string> m_messages = new List<string>();

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine($"[{type}] {text}");
        m_messages.Add(text);
    }
}

public class CraftingStation
{
    // The forge, where upgrades are rolled against the idol.
    public bool m_upgrader;
}

public class Recipe
{
    public ItemDrop m_item;
    public ItemDrop[] m_resources = new ItemDrop[0];

    internal ItemDrop.ItemData.SharedData Idol
        => m_resources.Select(r => r.m_itemData.m_shared).FirstOrDefault(s => s.m_itemType == ItemDrop.ItemData.ItemType.Idol);
}

public class Player
{
    public string m_name = "";
    public long m_id;
    public Inventory m_inventory = new Inventory();
    public CraftingStation m_currentStation;
    private readonly Dictionary<string, System.Random> m_upgradeRolls = new Dictionary<string, System.Random>();

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // Certain for a recipe without an idol.
    public float GetItemUpgradeChance(Recipe recipe) => recipe.Idol?.m_upgradeChance ?? 1f;

    // One fixed sequence per item and target quality, kept with the character.
    internal System.Random UpgradeRolls(string item, int quality)
    {
        string key = Invariant($"{m_name}/{item}/{quality}");
        if (!m_upgradeRolls.TryGetValue(key, out var rolls))
        {
            // Seeded by hand, since string hashes differ from run to run.
            int seed = 0;
            foreach (char c in key) seed = seed * 31 + c;
            m_upgradeRolls[key] = rolls = new System.Random(seed);
        }
        return rolls;
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);
}

public class UITooltip
{
    public string m_topic, m_text;

    public void Set(string topic, string text, RectTransform anchor)
    {
        m_topic = topic;
        m_text = Localization.instance.Localize(text);
    }
}

public class InventoryGrid
{
    private RectTransform m_tooltipAnchor = (RectTransform)new GameObject("TooltipAnchor").transform;

    public void OnHover(ItemDrop.ItemData item, UITooltip tooltip) => CreateItemTooltip(item, tooltip);

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        => tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), m_tooltipAnchor);
}

public class InventoryGui
{
    public TMP_Text m_recipeName = Text("RecipeName"), m_recipeDecription = Text("RecipeDescription"), m_itemCraftType = Text("ItemCraftType");
    public Button m_craftButton = new GameObject("CraftButton").AddComponent<Button>();
    public RectTransform m_recipeListRoot = (RectTransform)new GameObject("RecipeList").transform;
    private Recipe m_selectedRecipe, m_craftRecipe;
    private ItemDrop.ItemData m_selectedItem, m_craftUpgradeItem;
    // Below zero while nothing is being crafted.
    private float m_craftTimer = -1;

    private static TMP_Text Text(string name) => new GameObject(name).AddComponent<TMP_Text>();

    // A row for each item in the inventory that a recipe upgrades.
    public void UpdateRecipeList(Player player, params Recipe[] recipes)
    {
        foreach (var recipe in recipes)
            foreach (var item in player.m_inventory.m_inventory.Where(i => i.m_dropPrefab == recipe.m_item.gameObject))
                AddRecipeToList(player, recipe, item, true);
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        // A row is only a bare object with a QualityLevel text, and canCraft is ignored, while the
        // game's rows also show the item's icon and name.
        var row = new GameObject(recipe.m_item.name);
        row.transform.SetParent(m_recipeListRoot);
        var quality = Text("QualityLevel");
        quality.transform.SetParent(row.transform);
        quality.text = item.m_quality.ToString();
    }

    // An item to upgrade, or null for a new one.
    public void SelectRecipe(Recipe recipe, ItemDrop.ItemData item)
    {
        m_selectedRecipe = recipe;
        m_selectedItem = item;
    }

    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe;
        m_craftUpgradeItem = m_selectedItem;
        m_craftTimer = 0;
    }

    // Fills the panel for the selection, then runs the craft timer until the craft is done.
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe == null) return;
        var item = m_selectedItem ?? m_selectedRecipe.m_item.m_itemData;
        int quality = m_selectedItem == null ? 1 : m_selectedItem.m_quality + 1;
        m_recipeName.text = item.m_shared.m_name;
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel, -1, false));
        m_itemCraftType.text = Invariant($"Quality {quality}");
        m_craftButton.interactable = true;
        if (m_craftTimer < 0) return;
        m_craftTimer += dt;
        var station = player.GetCurrentCraftingStation();
        // A refinement at the forge takes 8 s plus 1 per quality level it aims for, other crafts 2 s.
        float duration = m_craftUpgradeItem != null && station != null && station.m_upgrader ? 8 + m_craftUpgradeItem.m_quality + 1 : 2;
        if (m_craftTimer < duration) return;
        m_craftTimer = -1;
        DoCrafting(player);
    }

    private void DoCrafting(Player player)
    {
        // No resources are checked or taken here, unlike the game's crafting, which consumes the
        // recipe's resources from the inventory.
        var inventory = player.m_inventory;
        string prefab = m_craftRecipe.m_item.gameObject.name;
        var item = m_craftUpgradeItem;
        if (item == null)
        {
            inventory.AddItem(prefab, 1, 1, 0, player.m_id, player.m_name, new Vector2i(), false, false, false);
            return;
        }
        var station = player.GetCurrentCraftingStation();
        if (station != null && station.m_upgrader)
        {
            var rolls = player.UpgradeRolls(prefab, item.m_quality + 1);
            if (rolls.NextDouble() >= player.GetItemUpgradeChance(m_craftRecipe))
            {
                player.Message(MessageHud.MessageType.Center, "Upgrade failed");
                if (rolls.NextDouble() < (m_craftRecipe.Idol?.m_upgradeBreakChance ?? 0)) inventory.RemoveItem(item);
                return;
            }
        }
        inventory.RemoveItem(item);
        inventory.AddItem(prefab, 1, item.m_quality + 1, 0, item.m_crafterID, item.m_crafterName, new Vector2i(), false, false, false);
        player.Message(MessageHud.MessageType.Center, Invariant($"Upgraded {item.m_shared.m_name} to quality {item.m_quality + 1}"));
    }
}
