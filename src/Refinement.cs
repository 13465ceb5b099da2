using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BlessedIdols
{
    // A grade lives on the item in a string under its key, zero meaning none at all.
    // The item being previewed in the forge panel reads the previewed grade instead,
    // so its tooltip and stats show that grade.
    internal static class Grade
    {
		// Where the grade lives on an item.
		internal const string Key = "BlessedIdols.Grade";
        /// <summary>
        /// Set only while the forge panel builds its tooltip and cleared in a finally, so no other
        /// read of the item sees the previewed grade.
        /// </summary>
        internal static ItemDrop.ItemData PreviewItem;
        internal static int PreviewGrade;

		// A bonus: what a grade adds to its stat, and how the number is read.
		internal struct Bonus { public Unit Unit; public float Value; }

		/// <summary>
		/// Stored by name in the config file, so renaming a member stops saved settings from
		/// matching it.
		/// </summary>
		internal enum Unit
		{
			Biomes,  // a share of one biome's worth of quality upgrades, by GradesPerBiome
			Percent, // Value percent of the item's value at its current quality
			Flat     // Value points
		}

		/// <summary>
		/// Read from the config on every use, so a changed setting applies to the next tooltip or
		/// hit.
		/// </summary>
		internal static Bonus Damage => new Bonus { Unit = Plugin.DamageUnit.Value, Value = Plugin.DamagePerGrade.Value };
		internal static Bonus Armor => new Bonus { Unit = Plugin.ArmorUnit.Value, Value = Plugin.ArmorPerGrade.Value };
		internal static Bonus Block => new Bonus { Unit = Plugin.BlockUnit.Value, Value = Plugin.BlockPerGrade.Value };

		// How many quality levels' worth of per level gains a grade adds: one biome is
		// the item's upgrades from quality 1 to its maximum.
		internal static float BiomeLevels(ItemDrop.ItemData.SharedData item, int grade)
		{
			// A zero or negative setting means Biomes grades add nothing, not a division by zero.
			float grades = Plugin.GradesPerBiome.Value;
			if (grades <= 0) return 0;
			// Max quality 4, grade 3, 6 grades per biome: 3 * 3 / 6 = 1.5 levels. An item with max
			// quality 1 gets 0.
			return grade * Math.Max(0, item.m_maxQuality - 1) / grades;
		}

		// The biomes a grade adds, for displaying it.
		internal static float Biomes(int grade)
		{
			float grades = Plugin.GradesPerBiome.Value;
			// Grade 9 at 6 per biome shows as 1.5.
			return grades > 0 ? grade / grades : 0;
		}

		internal static void ApplyDamage(ItemDrop.ItemData.SharedData item, int grade, ref HitData.DamageTypes damage)
		{
			var bonus = Damage;
			switch (bonus.Unit)
			{
				// Each type grows by its own per level gain, as quality would.
				case Unit.Biomes:
					float levels = BiomeLevels(item, grade);
					// With no levels to add, the damage is left exactly as the game computed it.
					if (levels <= 0) break;
					var gain = item.m_damagesPerLevel;
					gain.Modify(levels);
					damage.Add(gain);
					break;
				// The same multiplier on every type, so its ratios are untouched.
				case Unit.Percent:
					// Grade 9 at 2 per grade multiplies every type by 1.18. The factor never goes
					// below zero.
					damage.Modify(Math.Max(0f, 1f + grade * bonus.Value / 100f));
					break;
				// The total moves by the bonus points, each type by its share of that total.
				default:
					float total = damage.GetTotalDamage();
					// Total 50, grade 3 at 2 points: 56 / 50 = 1.12 on every type. A zero total is
					// left alone, since there is no share to spread over.
					if (total > 0) damage.Modify(Math.Max(0f, (total + grade * bonus.Value) / total));
					break;
			}
		}

		internal static float ApplyArmor(ItemDrop.ItemData.SharedData item, int grade, float armor)
			=> Apply(Armor, armor, grade, item.m_armorPerLevel * BiomeLevels(item, grade));

		// A shield's block power.
		internal static float ApplyBlock(ItemDrop.ItemData.SharedData item, int grade, float block)
			=> Apply(Block, block, grade, item.m_blockPowerPerLevel * BiomeLevels(item, grade));

		// What a grade adds to a single stat, never below zero.
		private static float Apply(Bonus bonus, float stat, int grade, float biomeGain)
		{
			// Biomes ignores the grade here, because the caller has already turned it into
			// biomeGain.
			float result = bonus.Unit == Unit.Biomes ? stat + biomeGain
				: bonus.Unit == Unit.Percent ? stat * (1f + grade * bonus.Value / 100f)
				: stat + grade * bonus.Value;
			return Math.Max(0f, result);
		}

        internal static int Of(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            // Matched by reference, so only the very item in the panel shows the preview.
            if (item == PreviewItem) return PreviewGrade;
            // A missing, unparsable, zero or negative entry all count as no grade.
            return item.m_customData != null && item.m_customData.TryGetValue(Key, out string value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var grade) && grade > 0
                    ? grade : 0;
        }

        internal static void Set(ItemDrop.ItemData item, int grade)
        {
            // Without a custom data dictionary the grade can't be stored and the call does
            // nothing.
            if (item.m_customData == null) return;
            // Grade zero removes the key, so ungraded items carry no entry.
            if (grade > 0) item.m_customData[Key] = grade.ToString(CultureInfo.InvariantCulture);
            else item.m_customData.Remove(Key);
        }

		// Quality levels an item has above its maximum quality.
		internal static int OldLevels(ItemDrop.ItemData item)
			=> Math.Max(0, item.m_quality - item.m_shared.m_maxQuality);

        // What a grade adds, for displaying it.
        internal static string Describe(ItemDrop.ItemData.SharedData item, int grade)
        {
            string kind;
            Bonus bonus;
            float perLevel;
            // Shields are checked before the damage branch, so a shield describes block power,
            // never damage.
            if (IsArmor(item)) { kind = "armour"; bonus = Armor; perLevel = item.m_armorPerLevel; }
            else if (IsShield(item)) { kind = "block power"; bonus = Block; perLevel = item.m_blockPowerPerLevel; }
            else { kind = "damage"; bonus = Damage; perLevel = item.m_damagesPerLevel.GetTotalDamage(); }
            if (bonus.Unit == Unit.Biomes)
            {
                float biomes = Biomes(grade), biomeGain = perLevel * BiomeLevels(item, grade);
                // With nothing gained, as at max quality 1 or 0 grades per biome, only the grade
                // is shown.
                return biomeGain > 0
                    ? $"+{grade} ({Number(biomes)} biome{(biomes == 1 ? "" : "s")}, +{Number(biomeGain)} {kind})"
                    : $"+{grade}";
            }
            // Grade 9 at 2 percent reads "+9 (+18% damage)".
            float gain = bonus.Value * grade;
            return gain != 0 ? $"+{grade} (+{Number(gain)}{(bonus.Unit == Unit.Percent ? "%" : "")} {kind})" : $"+{grade}";
        }

        /// <summary>
        /// Capes count as armour through the Shoulder type.
        /// </summary>
        internal static bool IsArmor(ItemDrop.ItemData.SharedData item)
            => item.m_itemType == ItemDrop.ItemData.ItemType.Helmet || item.m_itemType == ItemDrop.ItemData.ItemType.Chest
            || item.m_itemType == ItemDrop.ItemData.ItemType.Legs || item.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;

        internal static bool IsShield(ItemDrop.ItemData.SharedData item) => item.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        /// <summary>
        /// Up to two decimals with a dot separator, whatever the player's culture.
        /// </summary>
        private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // Refinements at the forge: the stages, the attempt under way and what it leaves on the item.
    internal static class Refinement
    {
        /// <summary>
        /// Set only from DoCrafting's prefix to its finalizer.
        /// </summary>
        internal static Attempt Current;
        // An upgrade at another station, kept until the game re-adds its item.
        internal static ItemDrop.ItemData Upgrading;
        internal static string UpgradingPrefab;

        // The end of the last stage.
        internal static int Limit => Plugin.StageGrades.Take(Plugin.Stages.Value).Sum(grades => grades.Value);

        internal static bool AtLimit(ItemDrop.ItemData item) => GradeOf(item) >= Limit;

        // Levels above the maximum quality from earlier refining count as grades at the forge.
        internal static int GradeOf(ItemDrop.ItemData item) => Grade.Of(item) + Grade.OldLevels(item);

        internal static int BaseQuality(ItemDrop.ItemData item) => item.m_quality - Grade.OldLevels(item);

        // The idol is the resource that carries an upgrade chance.
        internal static ItemDrop.ItemData.SharedData IdolOf(Recipe recipe)
            => recipe.m_resources.Select(resource => resource.m_itemData.m_shared).FirstOrDefault(shared => shared.m_upgradeChance > 0);

        // The stage that the grade after from falls in, its chance, and the grade a failure
        // there leaves: the end of the last stage completed at from, with checkpoints.
        private static void StageAfter(int from, out int stage, out int chance, out int fallback)
        {
            stage = chance = fallback = 0;
            int end = 0;
            for (int s = 0; s < Plugin.Stages.Value; s++)
            {
                end += Plugin.StageGrades[s].Value;
                if (end > from)
                {
                    stage = s + 1;
                    chance = Plugin.StageChances[s].Value;
                    return;
                }
                if (Plugin.Checkpoints.Value) fallback = end;
            }
        }

        internal static void Begin(Recipe recipe, ItemDrop.ItemData item, ItemDrop.ItemData.SharedData idol)
        {
            int from = GradeOf(item);
            StageAfter(from, out _, out int chance, out int fallback);
            Current = new Attempt
            {
                Prefab = recipe.m_item.gameObject.name,
                Original = item,
                Quality = BaseQuality(item),
                From = from,
                Fallback = fallback,
                Chance = chance,
                Faces = !Plugin.TrueRandom.Value ? 0 : chance % 10 == 0 ? 10 : 100,
                Idol = idol,
                IdolChance = idol.m_upgradeChance,
                IdolBreak = idol.m_upgradeBreakChance
            };
            // Whichever roll decides, it is at the stage's chance, and a failure never breaks the
            // item. End puts the idol back.
            idol.m_upgradeChance = chance / 100f;
            idol.m_upgradeBreakChance = 0;
        }

        // The chance the game then rolls against: certain on a success, none on a failure.
        internal static float RollDie(Attempt attempt, System.Random random)
        {
            attempt.Face = random.Next(1, attempt.Faces + 1);
            // At 70% on ten faces, 1 to 7 succeed.
            return attempt.Face <= attempt.Chance * attempt.Faces / 100 ? 1f : 0f;
        }

        internal static void Rolled(float chance)
        {
            if (Current != null) Current.Rolled = true;
        }

        // The item that a rolled attempt re-adds is its success.
        private static bool Readds(string name) => Current != null && Current.Rolled && name == Current.Prefab;

        internal static void Readding(string name, ref int quality, ref long crafterID, ref string crafterName)
        {
            if (!Readds(name)) return;
            quality = Current.Quality;
            crafterID = Current.Original.m_crafterID;
            crafterName = Current.Original.m_crafterName;
        }

        internal static void Readded(string name, ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (Readds(name))
            {
                Current.Succeeded = true;
                Grade.Set(item, Current.From + 1);
            }
            else if (Upgrading != null && name == UpgradingPrefab) Grade.Set(item, Grade.Of(Upgrading));
        }

        internal static void End(Player player)
        {
            var attempt = Current;
            // Cleared first, so the result message isn't swallowed as the game's own.
            Current = null;
            Upgrading = null;
            UpgradingPrefab = null;
            if (attempt == null) return;
            attempt.Idol.m_upgradeChance = attempt.IdolChance;
            attempt.Idol.m_upgradeBreakChance = attempt.IdolBreak;
            if (!attempt.Rolled) return;
            int grade = attempt.Succeeded ? attempt.From + 1 : attempt.Fallback;
            if (!attempt.Succeeded)
            {
                // The failed item is still the original.
                attempt.Original.m_quality = attempt.Quality;
                Grade.Set(attempt.Original, grade);
            }
            string name = attempt.Original.m_shared.m_name;
            player.Message(MessageHud.MessageType.Center, attempt.Succeeded ? $"Refined: +{grade} {name}" : $"Refinement failed: +{grade} {name}");
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"{attempt.Prefab}: +{attempt.From} to +{grade}, " +
                    (attempt.Faces > 0 ? $"roll {attempt.Face} of {attempt.Faces}" : "the game's roll") +
                    $", chance {attempt.Chance}%, {(attempt.Succeeded ? "success" : "failure")}");
        }

        // The panel keeps its selection in private fields.
        internal static void Selected(InventoryGui gui, out Recipe recipe, out ItemDrop.ItemData item)
        {
            var fields = Traverse.Create(gui);
            recipe = fields.Field<Recipe>("m_selectedRecipe").Value;
            item = fields.Field<ItemDrop.ItemData>("m_selectedItem").Value;
        }

        internal static string Describe(Recipe recipe, ItemDrop.ItemData item)
        {
            if (IdolOf(recipe) == null) return null;
            if (AtLimit(item)) return "Maximum grade reached: +" + Limit;
            int from = GradeOf(item);
            StageAfter(from, out int stage, out int chance, out int fallback);
            return $"Stage {stage}: +{from + 1} at {chance}%, a failure leaves +{fallback}";
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class DoCraftingPatch
    {
        // Upgrades at the forge begin a refinement; upgrades elsewhere are remembered so
        // the re-added item can be matched to the one that was upgraded.
        private static bool Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
			// Cleared first so nothing left from an earlier craft is taken for this one.
			Refinement.Current = null;
			Refinement.Upgrading = null;
            // Crafts that aren't upgrades go through untouched.
            if (___m_craftRecipe == null || ___m_craftUpgradeItem == null) return true;
            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader)
            {
                // Kept so the item that AddItem re-adds can be tied back to this upgrade.
                Refinement.Upgrading = ___m_craftUpgradeItem;
                Refinement.UpgradingPrefab = ___m_craftRecipe.m_item.gameObject.name;
                return true;
            }
            // Returning false skips the game's craft entirely. The finalizer still runs and ends
            // the attempt.
            if (Refinement.AtLimit(___m_craftUpgradeItem))
            {
				player.Message(MessageHud.MessageType.Center, "Maximum grade reached: +" + Refinement.Limit);
				return false;
            }
			var idol = Refinement.IdolOf(___m_craftRecipe);
            // Without an idol for the recipe the upgrade proceeds with no attempt started.
            if (idol != null) Refinement.Begin(___m_craftRecipe, ___m_craftUpgradeItem, idol);
            return true;
        }

		// Keeps the attempt from surviving past DoCrafting, so nothing else
		// crafted from then on is read as a refinement.
        private static void Finalizer(Player player) => Refinement.End(player);
    }

    // During a refinement the game's upgrade chance is replaced by a die roll.
    [HarmonyPatch(typeof(Player), nameof(Player.GetItemUpgradeChance))]
    static class UpgradeRollPatch
    {
		static void Postfix(ref float __result)
		{
			// Only the first chance asked for during an attempt is replaced, and only when a die
			// has faces.
			if (Refinement.Current != null && !Refinement.Current.Rolled && Refinement.Current.Faces > 0)
				__result = Refinement.RollDie(Refinement.Current, Fresh);
			// Reported on every call, replaced or not.
			Refinement.Rolled(__result);
		}

		/// <summary>
		/// One generator shared by all rolls, seeded once from the clock.
		/// </summary>
		static readonly System.Random Fresh = new System.Random();
	}

    /// <summary>
    /// Only this ten-argument overload is patched.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
        typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
    static class ReaddPatch
    {
        static void Prefix(string name, ref int quality, ref long crafterID, ref string crafterName)
        {
			// Runs before the item exists, so quality and crafter can still be changed.
			Refinement.Readding(name, ref quality, ref crafterID, ref crafterName);
        }

        static void Postfix(string name, ItemDrop.ItemData __result)
        {
			Refinement.Readded(name, __result);
        }
    }

    // Once a refinement has rolled, the game's own centre messages are swallowed.
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    static class ResultMessagePatch
    {
        static bool Prefix(MessageHud.MessageType type)
        {
            // Non-centre messages, and all messages outside a rolled attempt, pass through.
            return type != MessageHud.MessageType.Center || Refinement.Current == null || !Refinement.Current.Rolled;
        }
    }

	// Speeds up the crafting timer while refining at the forge.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    static class RefineTimerPatch
    {
        /// <summary>
        /// Low priority runs this after prefixes with higher priority, so it scales the dt they
        /// leave.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(Player player, ref float dt, float ___m_craftTimer, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            float speed = Plugin.RefineSpeed.Value;
            // Nothing changes at speed 1, with a negative timer or without an upgrade item.
            if (speed == 1 || ___m_craftTimer < 0 || ___m_craftUpgradeItem == null || player == null) return;

            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) return;

            // At speed 2 an 11 second refinement finishes in 5.5 seconds.
            dt *= speed;
        }
    }

    // Shows the selected item's grade in the forge panel and previews the next grade.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    static class ForgePanelPatch
    {
        static void Postfix(InventoryGui __instance, Player player)
        {
            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) return;

            Refinement.Selected(__instance, out var recipe, out var item);
            if (recipe == null || item == null) return;

            int grade = Refinement.GradeOf(item);
            bool atLimit = Refinement.AtLimit(item);
            if (grade > 0) __instance.m_recipeName.text = $"+{grade} {__instance.m_recipeName.text}";

			Grade.PreviewItem = item;
			// At the limit the preview stays on the current grade instead of a grade that can't be
			// reached.
			Grade.PreviewGrade = atLimit ? grade : grade + 1;
			try
			{
				// Built while the preview fields are set, so its stat lines carry the next grade.
				string tooltip = ItemDrop.ItemData.GetTooltip(item, Refinement.BaseQuality(item), true,
					Game.m_worldLevel, -1, false);
				__instance.m_recipeDecription.text = Localization.instance.Localize(tooltip);
			}
			finally { Grade.PreviewItem = null; }
            string line = Refinement.Describe(recipe, item);
            if (line != null) __instance.m_itemCraftType.text = line;
			// Matches DoCraftingPatch, which refuses the craft at the limit anyway.
			if (atLimit) __instance.m_craftButton.interactable = false;
		}
	}

	// In the forge's recipe list the quality column shows the item's grade.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
    static class RecipeListPatch
    {
        static void Postfix(InventoryGui __instance, Player player, ItemDrop.ItemData item)
        {
            if (item == null) return;
            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) return;
            var root = __instance.m_recipeListRoot;
            if (root.childCount == 0) return;
            // The row just added is the last child. Ungraded items show "+0".
            var qualityText = root.GetChild(root.childCount - 1).Find("QualityLevel")?.GetComponent<TMP_Text>();
			if (qualityText != null) qualityText.text = "+" + Refinement.GradeOf(item);
		}
	}

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class TooltipPatch
    {
        static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
        {
            if (item == null || __result == null) return;
			int grade = Grade.Of(item);
			// Earlier levels show only on the item's own quality, never on crafting previews.
			int above = crafting || qualityLevel != item.m_quality ? 0 : Grade.OldLevels(item);
            if (grade <= 0 && above <= 0) return;

            string lines = "";
            // Quality 6 at max 4 with grade 1 reads "+2", "becomes grade +3".
            if (above > 0) lines += $" <color=yellow>(+{above} from earlier refining, becomes grade +{above + grade} at the forge)</color>";
            if (grade > 0) lines += "\nGrade: <color=orange>" + Grade.Describe(item.m_shared, grade) + "</color>";

			// Inserted right after the quality line, or appended when there is none.
            string levelLine = $"\n$item_quality: <color=orange>{qualityLevel}</color>";
            // Matched on the raw token, since the tooltip isn't localized yet at this point.
            int after = __result.IndexOf(levelLine, StringComparison.Ordinal);
            __result = after >= 0 ? __result.Insert(after + levelLine.Length, lines) : __result + lines;
        }
    }

    // A graded item's tooltip title carries its grade.
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    static class TooltipTitlePatch
    {
        /// <summary>
        /// Returning false replaces the game's tooltip for graded items. Ungraded items keep the
        /// game's own.
        /// </summary>
        static bool Prefix(ItemDrop.ItemData item, UITooltip tooltip, RectTransform ___m_tooltipAnchor)
        {
			int grade = Grade.Of(item);
			if (grade <= 0) return true;
			tooltip.Set($"+{grade} {item.m_shared.m_name}", item.GetTooltip(-1), ___m_tooltipAnchor);
			return false;
		}
	}

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
    static class GradeDamagePatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            int grade = Grade.Of(__instance);
            // Armour and shields are skipped, so their damage never changes with grade.
            if (grade <= 0 || Grade.IsArmor(__instance.m_shared) || Grade.IsShield(__instance.m_shared)) return;
            Grade.ApplyDamage(__instance.m_shared, grade, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
    static class GradeArmorPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            int grade = Grade.Of(__instance);
            if (grade > 0 && Grade.IsArmor(__instance.m_shared)) __result = Grade.ApplyArmor(__instance.m_shared, grade, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
    static class GradeBlockPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            int grade = Grade.Of(__instance);
            // Only shields gain block power, so weapons' block stays as it is.
            if (grade > 0 && Grade.IsShield(__instance.m_shared)) __result = Grade.ApplyBlock(__instance.m_shared, grade, __result);
        }
    }
}
