/*
 * Sets up the plugin. It binds the refinement, bonus and debug settings to the config file and
 * keeps stage and per-grade sliders hidden while they don't apply. It also removes keys left over
 * from earlier versions, applies every Harmony patch in the assembly, and reloads the settings
 * whenever the config file changes on disk. In Awake, all settings are bound before the visibility
 * closures first run, because those closures read Stages and the unit settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BlessedIdols
{
	// How each setting is shown in the Configuration Manager, which reads these fields
	// to order, name and hide settings.
	internal sealed class ConfigurationManagerAttributes
	{
		public string Category;
		public string DispName;
		/// <summary>
		/// Order and Browsable are nullable, so a setting can leave them unset; Browsable is filled
		/// in later by the visibility closures.
		/// </summary>
		public int? Order;
		public bool? Browsable;
	}

	[BepInPlugin(Guid, Name, Version)]
	public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf removes exactly the patches made
        /// under it.
        /// </summary>
        public const string Guid = "vh.blessedidols";
        public const string Name = "BlessedIdols";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;
		internal static ConfigEntry<int> Stages;
		internal const int MaxStages = 10;
		/// <summary>
		/// One default per possible stage, read as DefaultChances[s] for s up to MaxStages - 1, so
		/// it needs at least MaxStages entries.
		/// </summary>
		private static readonly int[] DefaultChances = { 80, 70, 60, 50, 40, 30, 20, 10, 10, 10 };
		/// <summary>
		/// All MaxStages entries are bound, even past the configured stage count, so a stage's
		/// values survive while Stages is lowered and raised again.
		/// </summary>
		internal static readonly ConfigEntry<int>[] StageGrades = new ConfigEntry<int>[MaxStages], StageChances = new ConfigEntry<int>[MaxStages];
		internal static ConfigEntry<bool> Checkpoints;
        internal static ConfigEntry<bool> TrueRandom;
        internal static ConfigEntry<float> RefineSpeed;
        internal static ConfigEntry<float> GradesPerBiome;
        internal static ConfigEntry<Grade.Unit> DamageUnit, ArmorUnit, BlockUnit;
        internal static ConfigEntry<float> DamagePerGrade, ArmorPerGrade, BlockPerGrade;
        internal static ConfigEntry<bool> DebugLog;

		/// <summary>
		/// These are also the section names in the config file, and DropOldSettings builds its
		/// lookups from them, so renaming one moves settings and stops old keys from matching.
		/// </summary>
		private const string Rules = "1. Refinement", Bonuses = "2. Bonus per grade", Debug = "3. Debug";

		// Settings that don't apply right now are hidden, stages included beyond the
		// configured count, and the rest ordered within their category.
		private static ConfigurationManagerAttributes Display(string category, string name, int order)
			=> new ConfigurationManagerAttributes { Category = category, DispName = name, Order = order };

		private static ConfigurationManagerAttributes Display(string category, string name, int order, Func<bool> shown)
		{
			var display = Display(category, name, order);
			// The closure captures this display instance and re-evaluates shown on every
			// UpdateVisibility, so visibility follows the current values rather than those at bind
			// time.
			Visibility.Add(delegate { display.Browsable = shown(); });
			return display;
		}

        void Awake()
        {
            Log = Logger;

			// Bound before the stage sliders, whose visibility closures read Stages.Value.
			Stages = Config.Bind(Rules, "Stages", 3, new ConfigDescription(
				"How many stages the grades are split into. Refining at the Forge of Potential gives an item a grade (+1, +2, ...) on top of its quality, which stays as it is. Each stage has its own number of grades and success chance, and each stage you add gets its own sliders below. The stages follow one another from +1, and the highest grade is the end of the last one: 3 stages of 3 grades are +1 to +3, +4 to +6 and +7 to +9.",
				new AcceptableValueRange<int>(1, MaxStages),
				Display(Rules, "Stages", 100)));
			for (int s = 0; s < MaxStages; s++)
			{
				// Copied into a local so each closure keeps its own stage number. A for loop's
				// variable is shared across iterations, so capturing s would leave every closure
				// seeing MaxStages once the loop ends.
				int stage = s + 1;
				// Orders interleave each stage's pair below Stages (100) and above Checkpoints
				// (2). For example, stage 1 gets 90 and 89, stage 2 gets 88 and 87, and stage 10
				// gets 72 and 71.
				StageGrades[s] = Config.Bind(Rules, $"Stage{stage}Grades", 3, new ConfigDescription(
					$"How many grades stage {stage} has. With Checkpoints on, an item keeps the stage's last grade " +
					"once it has reached it.", new AcceptableValueRange<int>(1, MaxStages),
					Display(Rules, $"Stage {stage}: grades", 90 - 2 * s, () => stage <= Stages.Value)));
				StageChances[s] = Config.Bind(Rules, $"Stage{stage}Chance", DefaultChances[s], new ConfigDescription(
					$"Success chance in percent of each refinement to a grade in stage {stage}. In vanilla every " +
					"Idol has 65% and every failure destroys the item.", new AcceptableValueRange<int>(0, 100),
					Display(Rules, $"Stage {stage}: chance (%)", 89 - 2 * s, () => stage <= Stages.Value)));
			}
			// The key is StageCheckpoints, not Checkpoints, which DropOldSettings removes as an
			// old key.
			Checkpoints = Config.Bind(Rules, "StageCheckpoints", true, new ConfigDescription(
				"On: a failed refinement never takes an item below a stage it has completed. Its grade drops back to " +
				"that stage's last grade (with 3 stages of 3: +3 or +6), or to +0 in the first stage, and a failure on a " +
				"stage's last grade keeps it. Off: every failure resets to +0. Either way the item never breaks; in " +
				"vanilla every failed refinement destroys it.", null, Display(Rules, "Checkpoints", 2)));
			TrueRandom = Config.Bind(Rules, "TrueRandom", true, new ConfigDescription(
				"Roll every attempt fresh, as a whole number: 1 to 10 when the chance is a multiple of 10%, else 1 to 100, succeeding at the chance or below " +
				"(at 70%, 1 to 7). Each roll is independent of everything before it, and a failed attempt can be " +
				"retried by quitting before the game saves. Off is vanilla's roll: each character has a fixed " +
				"sequence of rolls per item type and target quality, seeded from the character's name and saved " +
				"with the character, so results are decided in advance and quitting without saving to retry gives " +
				"the same roll again.", null, Display(Rules, "True random rolls", 1)));
			RefineSpeed = Config.Bind(Rules, "Speed", 2f, new ConfigDescription(
				"How fast a refinement at the Forge of Potential runs, as a multiple of vanilla. 2 takes half the " +
				"time, 1 is vanilla. Vanilla takes 8 seconds plus 1 per quality level the item aims for, less up " +
				"to 60% from your crafting skill. Only refining is sped up, not the forge's other crafts or other " +
				"stations. A change applies at once, even to a refinement under way.",
				new AcceptableValueRange<float>(1f, 10f),
				Display(Rules, "Refinement speed (x)", 0)));

			// One biome is what the game's own upgrades add to an item, so a grade can be
			// set as a share of one, and the three bonuses use one unit each: a share of a
			// biome, a percentage of the stat, or a flat number.
			GradesPerBiome = Config.Bind(Bonuses, "GradesPerBiome", 6f, new ConfigDescription(
				"How many grades make one biome of progress, for the bonuses set to Biomes below. One biome is what the item's " +
				"normal upgrades add from quality 1 to its maximum (in Valheim an item at its maximum is about as " +
				"strong as the next biome's item at quality 1): +18 slash for a Black Metal sword, +6 armour for a Padded Cuirass, +12 block power for a Black Metal Shield. Each grade " +
				"adds an equal share of it, to every damage type as quality would. 6: +6 is one biome, +9 one and a half.",
				new AcceptableValueRange<float>(0f, 100f), Display(Bonuses, "Grades per biome", 10)));
			DamageUnit = Config.Bind(Bonuses, "DamageBonus", Grade.Unit.Biomes, new ConfigDescription(
				"How grades add to a weapon's or tool's damage. Biomes: by Grades per biome. Percent: Damage per grade " +
				"percent of its damage at its quality, every damage type alike. Flat: Damage per grade points " +
				"of total damage, spread over its damage types in proportion.", null,
				Display(Bonuses, "Damage bonus", 9)));
			DamagePerGrade = Config.Bind(Bonuses, "DamagePerGrade", 2f, new ConfigDescription(
				"What each grade adds to damage, in percent with Percent (2: +18% at +9) or in points with Flat.",
				new AcceptableValueRange<float>(0f, 100f), Display(Bonuses, "Damage per grade", 8,
					() => DamageUnit.Value != Grade.Unit.Biomes)));
			ArmorUnit = Config.Bind(Bonuses, "ArmorBonus", Grade.Unit.Biomes, new ConfigDescription(
				"How grades add to a helmet's, chest piece's, leg piece's or cape's armour. Biomes: by Grades per " +
				"biome. Percent: Armour per grade percent of it. Flat: Armour per grade points.", null,
				Display(Bonuses, "Armour bonus", 7)));
			ArmorPerGrade = Config.Bind(Bonuses, "ArmorPerGrade", 2f, new ConfigDescription(
				"What each grade adds to armour, in percent with Percent or in points with Flat.",
				new AcceptableValueRange<float>(0f, 100f), Display(Bonuses, "Armour per grade", 6,
					() => ArmorUnit.Value != Grade.Unit.Biomes)));
			BlockUnit = Config.Bind(Bonuses, "BlockBonus", Grade.Unit.Biomes, new ConfigDescription(
				"How grades add to a shield's block power. Biomes: by Grades per biome. Percent: Block power per grade " +
				"percent of it. Flat: Block power per grade points. Weapons' own block power isn't changed.", null,
				Display(Bonuses, "Shield block power bonus", 5)));
			BlockPerGrade = Config.Bind(Bonuses, "BlockPerGrade", 2f, new ConfigDescription(
				"What each grade adds to a shield's block power, in percent with Percent or in points with Flat.",
				new AcceptableValueRange<float>(0f, 100f), Display(Bonuses, "Block power per grade", 4,
					() => BlockUnit.Value != Grade.Unit.Biomes)));
			DebugLog = Config.Bind(Debug, "DebugLog", false, new ConfigDescription("Write every refinement to BepInEx\\LogOutput.log, " +
                "with the item, its grade, the roll, the chance and the result. For troubleshooting; leave it off otherwise.", null,
				Display(Debug, "Debug log", 1)));

			// Runs after every Bind, so only keys that no current setting claimed remain orphaned.
			DropOldSettings();
			// The first pass sets Browsable for every setting that has a condition. The
			// SettingChanged handler keeps it current, so changing Stages or a bonus unit shows or
			// hides the matching sliders.
			UpdateVisibility();
			Config.SettingChanged += delegate { UpdateVisibility(); };

            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            SetupWatcher();
            Log.LogInfo("Loaded.");
        }

        private Harmony _harmony;

		private static readonly List<Action> Visibility = new List<Action>();
		private static void UpdateVisibility() { foreach (var update in Visibility) update(); }

		// Keys from earlier versions stay in the file as orphaned entries; they are
		// dropped, and the file saved without them.
		private void DropOldSettings()
		{
			// OrphanedEntries is read through reflection. If the property is not found, the null
			// check returns and nothing is removed.
			var orphaned = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
				.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
			if (orphaned == null) return;
			bool removed = false;
			foreach (string key in new[] { "Checkpoints", "SuccessChances", "MaxGrade" })
				removed |= orphaned.Remove(new ConfigDefinition(Rules, key));
			foreach (string key in new[] { "Damage", "Armor", "Block" })
				removed |= orphaned.Remove(new ConfigDefinition(Bonuses, key));
			// Saves only when something was removed, so an unchanged file isn't rewritten.
			if (removed) Config.Save();
		}

		private FileSystemWatcher _watcher;

        void OnDestroy()
        {
            // The watcher is disposed before unpatching, so no reload can start during teardown.
            _watcher?.Dispose();
            _harmony?.UnpatchSelf();
        }

        // ---- Reload on config file change ----------------------------------

        private void SetupWatcher()
        {
            // Watches only this plugin's own file name inside the BepInEx config folder.
            _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath));
            _watcher.Changed += ReloadConfig;
            _watcher.Created += ReloadConfig;
            _watcher.Renamed += ReloadConfig;
            // Events are marshalled through BepInEx's synchronizing object instead of arriving on
            // a thread-pool thread, so Reload and the SettingChanged handlers run there.
            _watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first event always passes the one-second check.
        /// </summary>
        private DateTime _lastReload;

        // Rapid successive raises are deduplicated.
        private void ReloadConfig(object sender, FileSystemEventArgs e)
        {
            // An editor that raises Changed twice within a second causes a single reload; the
            // second raise returns here.
            if ((DateTime.Now - _lastReload).TotalSeconds < 1)
                return;
            // Skips events fired while the file is briefly missing, such as during a save by
            // rename.
            if (!File.Exists(Config.ConfigFilePath))
                return;

            // Stamped before Reload, so events raised while the reload runs are also dropped.
            _lastReload = DateTime.Now;
            // Turned off so values set by Reload aren't saved back into the file being watched.
            Config.SaveOnConfigSet = false;
            try
            {
                Config.Reload();
                Log.LogInfo("Configuration reloaded.");
            }
            catch (Exception ex)
            {
                Log.LogError($"Error reloading configuration: {ex.Message}");
            }
            finally
            {
                // Runs even when Reload throws, so later changes made in-game are saved again.
                Config.SaveOnConfigSet = true;
            }
        }
    }
}
