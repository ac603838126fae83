/*
 * Holds the mod's BepInEx settings and decides which value each one has at runtime. Init binds
 * every entry and records a slider step for each numeric one. It also hooks SettingChanged, so an
 * edit to a synced section clears that entry's parsed value and is passed to NetworkSync. The host
 * reads its own entries and builds GetHostSyncPayload from them. A client stores the received
 * strings through ApplyHostValues, and Effective parses them lazily, falling back to the client's
 * own value when nothing usable arrived. Enemy price entries are bound on demand per enemy name
 * through File, so Init must have run first.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// Static and process-wide: every entry, the host values and both caches are shared by all
    /// callers, and nothing here is locked.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// These strings are both the section headers written to the config file and the names
        /// tested by LocalSections and SectionOrder. Renaming one moves its entries to a new
        /// section, and values saved under the old header are not read back.
        /// </summary>
        public const string SecControls = "Controls";
        public const string SecVisuals = "Visuals";
        public const string SecEconomy = "Economy";
        public const string SecSpawning = "Spawning";
        public const string SecVision = "Vision";
        public const string SecMatch = "Match";
        public const string SecOrders = "Orders";
        public const string SecShop = "Shop";
        public const string SecDirectorShop = "Director Shop";
        public const string SecTricks = "Tricks";
        public const string SecEnemyPrices = "Enemy Prices";

        /// <summary>
        /// Set by Init. BindFloat, BindInt and GetEnemyPriceEntry all bind through it, and
        /// GetHostSyncPayload enumerates its keys, so enemy price entries bound later are included
        /// too.
        /// </summary>
        public static ConfigFile File { get; private set; }

        /// <summary>
        /// Every key entry lives in Controls, which is in LocalSections, so these are never
        /// replaced by host values.
        /// </summary>
        public static ConfigEntry<KeyCode> MenuKey { get; private set; }
        public static ConfigEntry<KeyCode> NightVisionKey { get; private set; }
        public static ConfigEntry<KeyCode> TeleportPlayerKey { get; private set; }
        public static ConfigEntry<KeyCode> CommandKey { get; private set; }
        public static ConfigEntry<KeyCode> CancelCommandKey { get; private set; }
        public static ConfigEntry<KeyCode> SlowKey { get; private set; }
        public static ConfigEntry<KeyCode> PossessKey { get; private set; }

        /// <summary>
        /// Visuals entries are local like Controls, and none has an Effective wrapper, so callers
        /// read .Value directly.
        /// </summary>
        public static ConfigEntry<bool> DisableRoomCulling { get; private set; }
        public static ConfigEntry<bool> ShowVentHighlight { get; private set; }
        public static ConfigEntry<bool> ShowESP { get; private set; }
        public static ConfigEntry<bool> ShowEnemyHighlights { get; private set; }

        public static ConfigEntry<float> PlayerPingIntervalSeconds { get; private set; }
        public static ConfigEntry<float> PlayerPingDurationSeconds { get; private set; }

        /// <summary>
        /// Each numeric entry below is bound with a range and a step. Code reads it through its
        /// Effective property so clients use the host's number.
        /// </summary>
        public static ConfigEntry<float> CreditMultiplier { get; private set; }
        public static ConfigEntry<float> MoonPowerDivisor { get; private set; }
        public static ConfigEntry<float> MinPriceMultiplier { get; private set; }
        public static ConfigEntry<float> MaxPriceMultiplier { get; private set; }
        public static ConfigEntry<float> OffMoonPriceMultiplier { get; private set; }
        public static ConfigEntry<float> OldBirdOffMoonMultiplier { get; private set; }

        public static ConfigEntry<float> VentSpawnDelaySeconds { get; private set; }
        public static ConfigEntry<float> GracePeriodSeconds { get; private set; }
        public static ConfigEntry<int> MaxAliveEnemies { get; private set; }
        public static ConfigEntry<int> OldBirdNestsPerMoon { get; private set; }

        public static ConfigEntry<int> QuotaTarget { get; private set; }
        public static ConfigEntry<int> DaysPerQuota { get; private set; }
        public static ConfigEntry<bool> RandomMoons { get; private set; }
        /// <summary>
        /// The moon lists are plain strings bound without a range, so no step is recorded for them
        /// and GetStep returns the caller's fallback. They sit in Match, so they are synced like
        /// the numbers.
        /// </summary>
        public static ConfigEntry<string> Quota1Moons { get; private set; }
        public static ConfigEntry<string> Quota2Moons { get; private set; }
        public static ConfigEntry<string> Quota3Moons { get; private set; }

        public static ConfigEntry<int> ShopItemCost { get; private set; }
        public static ConfigEntry<int> ShopPointsPerDay { get; private set; }
        public static ConfigEntry<float> ShopScrapValueBonus { get; private set; }
        public static ConfigEntry<float> ShopMoveSpeedBonus { get; private set; }
        public static ConfigEntry<float> ShopHealthBonus { get; private set; }
        public static ConfigEntry<int> ShopExtraScrap { get; private set; }
        public static ConfigEntry<float> ShopWeightReduction { get; private set; }

        public static ConfigEntry<float> DirCreditGainBonus { get; private set; }
        public static ConfigEntry<float> DirMonsterDamageBonus { get; private set; }
        public static ConfigEntry<int> DirStartCredits { get; private set; }
        public static ConfigEntry<float> DirTrickDiscount { get; private set; }
        public static ConfigEntry<float> DirMonsterDiscount { get; private set; }
        public static ConfigEntry<int> DirNoonSpawnCount { get; private set; }
        public static ConfigEntry<int> DirQuotaIncrease { get; private set; }
        public static ConfigEntry<float> DirSlowAmount { get; private set; }
        public static ConfigEntry<float> DirSlowDuration { get; private set; }
        public static ConfigEntry<float> DirExtraTraps { get; private set; }

        public static ConfigEntry<int> CommandCost { get; private set; }
        public static ConfigEntry<float> CommandCooldownSeconds { get; private set; }
        public static ConfigEntry<float> CommandDurationSeconds { get; private set; }

        public static ConfigEntry<int> TrickCutLightsCost { get; private set; }
        public static ConfigEntry<int> TrickSteamValvesCost { get; private set; }
        public static ConfigEntry<int> TrickAmbientSoundCost { get; private set; }
        public static ConfigEntry<int> TrickMeteorShowerCost { get; private set; }

        // Sections that stay local and are never taken from the host.
        public static readonly HashSet<string> LocalSections = new HashSet<string> { SecControls, SecVisuals };

        // Display order for the menu.
        public static readonly string[] SectionOrder =
        {
            SecControls, SecVisuals, SecEconomy, SecSpawning, SecVision, SecMatch,
            SecShop, SecDirectorShop, SecOrders, SecTricks, SecEnemyPrices
        };

        // True once the host's values have arrived; until then a client reads its own.
        private static bool _hasHostSync;
        /// <summary>
        /// Raw serialized strings received from the host, keyed by section and key. Only
        /// ApplyHostValues fills this; it is emptied again by ApplyHostValues itself and by
        /// ResetHostSync.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> _hostValues = new Dictionary<ConfigDefinition, string>();
        /// <summary>
        /// Typed values parsed from _hostValues, so TOML conversion runs once per entry. It is
        /// cleared by ApplyHostValues and ResetHostSync, and one entry is removed when a synced
        /// setting is edited locally.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, object> _parsedCache = new Dictionary<ConfigDefinition, object>();
        /// <summary>
        /// Menu increment per numeric entry, written by BindFloat and BindInt and read by GetStep.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, float> _steps = new Dictionary<ConfigDefinition, float>();

        /// <summary>
        /// One setting as it travels from host to client: Section and Key identify the entry, and
        /// Value is the string from GetSerializedValue that Effective later converts back.
        /// </summary>
        public readonly struct SyncedValue
        {
            public readonly string Section;
            public readonly string Key;
            public readonly string Value;
            public SyncedValue(string section, string key, string value)
            {
                Section = section;
                Key = key;
                Value = value;
            }
        }

        // What the mod uses right now: host values for everything synced, own values for local
        // settings or when nobody gave us host values (i.e. the host itself).
        public static float EffectiveCreditMultiplier => Effective(CreditMultiplier);
        /// <summary>
        /// Each wrapper below is a single call to Effective, so it follows the same host, client
        /// and fallback rules, and the result type matches the entry's type.
        /// </summary>
        public static float EffectiveMoonPowerDivisor => Effective(MoonPowerDivisor);
        public static float EffectiveMinPriceMultiplier => Effective(MinPriceMultiplier);
        public static float EffectiveMaxPriceMultiplier => Effective(MaxPriceMultiplier);
        public static float EffectiveOffMoonPriceMultiplier => Effective(OffMoonPriceMultiplier);
        public static float EffectiveOldBirdOffMoonMultiplier => Effective(OldBirdOffMoonMultiplier);
        public static int EffectiveOldBirdNestsPerMoon => Effective(OldBirdNestsPerMoon);
        public static float EffectiveVentSpawnDelay => Effective(VentSpawnDelaySeconds);
        public static float EffectivePlayerPingInterval => Effective(PlayerPingIntervalSeconds);
        public static float EffectivePlayerPingDuration => Effective(PlayerPingDurationSeconds);
        public static float EffectiveGracePeriodSeconds => Effective(GracePeriodSeconds);
        public static int EffectiveMaxAliveEnemies => Effective(MaxAliveEnemies);
        public static int EffectiveCommandCost => Effective(CommandCost);
        public static int EffectiveShopItemCost => Effective(ShopItemCost);
        public static int EffectiveShopPointsPerDay => Effective(ShopPointsPerDay);
        public static float EffectiveShopScrapValueBonus => Effective(ShopScrapValueBonus);
        public static float EffectiveShopMoveSpeedBonus => Effective(ShopMoveSpeedBonus);
        public static float EffectiveShopHealthBonus => Effective(ShopHealthBonus);
        public static int EffectiveShopExtraScrap => Effective(ShopExtraScrap);
        public static float EffectiveShopWeightReduction => Effective(ShopWeightReduction);
        public static float EffectiveDirCreditGainBonus => Effective(DirCreditGainBonus);
        public static float EffectiveDirMonsterDamageBonus => Effective(DirMonsterDamageBonus);
        public static int EffectiveDirStartCredits => Effective(DirStartCredits);
        public static float EffectiveDirTrickDiscount => Effective(DirTrickDiscount);
        public static float EffectiveDirMonsterDiscount => Effective(DirMonsterDiscount);
        public static int EffectiveDirNoonSpawnCount => Effective(DirNoonSpawnCount);
        public static int EffectiveDirQuotaIncrease => Effective(DirQuotaIncrease);
        public static float EffectiveDirSlowAmount => Effective(DirSlowAmount);
        public static float EffectiveDirSlowDuration => Effective(DirSlowDuration);
        public static float EffectiveDirExtraTraps => Effective(DirExtraTraps);
        public static float EffectiveCommandCooldown => Effective(CommandCooldownSeconds);
        public static int EffectiveTrickCutLightsCost => Effective(TrickCutLightsCost);
        public static int EffectiveTrickSteamValvesCost => Effective(TrickSteamValvesCost);
        public static int EffectiveTrickAmbientSoundCost => Effective(TrickAmbientSoundCost);
        public static int EffectiveTrickMeteorShowerCost => Effective(TrickMeteorShowerCost);

        /// <summary>
        /// Must run before any binding or price lookup, because BindFloat and BindInt bind through
        /// File and would fail on a null File.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            File = config;

            // Controls and visuals never leave the machine.
            MenuKey = config.Bind(SecControls, "MenuKey", KeyCode.F, "Open / close the Director menu.");
            // Entries bound with config.Bind and no ConfigDescription range get no step entry, so
            // the menu uses whatever fallback it passes to GetStep.
            NightVisionKey = config.Bind(SecControls, "NightVisionKey", KeyCode.N, "Toggle Director night vision.");
            TeleportPlayerKey = config.Bind(SecControls, "TeleportPlayerKey", KeyCode.T, "Teleport to the next survivor.");
            CommandKey = config.Bind(SecControls, "CommandKey", KeyCode.G, "Aim at an enemy to select it, aim at a spot to send it there.");
            CancelCommandKey = config.Bind(SecControls, "CancelCommandKey", KeyCode.H, "Cancel the selected enemy's order (or all orders).");
            SlowKey = config.Bind(SecControls, "SlowKey", KeyCode.J, "Director: slow down the survivors (needs the 'Molasses' upgrade).");
            PossessKey = config.Bind(SecControls, "PossessKey", KeyCode.P, "Director: take control of the aimed monster, press again to leave it (needs the 'Puppet master' upgrade).");

            DisableRoomCulling = config.Bind(SecVisuals, "DisableRoomCulling", true, "Render the entire facility interior at once for the Director.");
            ShowVentHighlight = config.Bind(SecVisuals, "ShowVentHighlight", true, "Highlight vents through walls for the Director.");
            ShowESP = config.Bind(SecVisuals, "ShowESP", true, "Show vent labels, and player labels during pings, for the Director.");
            ShowEnemyHighlights = config.Bind(SecVisuals, "ShowEnemyHighlights", true, "Monsters glow through walls: green, yellow when selected, red when following an order.");

            // The rest is what the host decides; clients get the host's numbers.
            PlayerPingIntervalSeconds = BindFloat(SecVision, "PlayerPingIntervalSeconds", 20f, "Survivors glow white through walls every X seconds (ping).", 5f, 120f, 5f);
            // The last three arguments are min, max and step. For example, 0.5 to 15 with step 0.5
            // gives a range BepInEx clamps to, and the menu moves in half-second increments.
            PlayerPingDurationSeconds = BindFloat(SecVision, "PlayerPingDurationSeconds", 3f, "How long survivors stay visible after a ping.", 0.5f, 15f, 0.5f);

            CreditMultiplier = BindFloat(SecEconomy, "CreditMultiplier", 1f, "Global multiplier for Director credit gain.", 0.1f, 10f, 0.1f);
            // The divisor is a synced number like the others, and its range starts at 5, so it
            // cannot be set to zero through BepInEx.
            MoonPowerDivisor = BindFloat(SecEconomy, "MoonPowerDivisor", 50f, "Moon multiplier = (inside + outside power) / divisor.", 5f, 300f, 5f);
            MinPriceMultiplier = BindFloat(SecEconomy, "MinPriceMultiplier", 0.7f, "Lowest price multiplier for common native enemies.", 0.1f, 5f, 0.05f);
            MaxPriceMultiplier = BindFloat(SecEconomy, "MaxPriceMultiplier", 1.6f, "Highest price multiplier for rare native enemies.", 0.1f, 10f, 0.05f);
            OffMoonPriceMultiplier = BindFloat(SecEconomy, "OffMoonPriceMultiplier", 5f, "Price multiplier for enemies not native to the current moon.", 1f, 20f, 0.5f);
            OldBirdOffMoonMultiplier = BindFloat(SecEconomy, "OldBirdOffMoonMultiplier", 1f, "Price multiplier for the Old Bird when it is not native to the current moon.", 0.1f, 20f, 0.1f);

            VentSpawnDelaySeconds = BindFloat(SecSpawning, "VentSpawnDelaySeconds", 4f, "Seconds before an enemy exits a vent after being bought.", 0.5f, 30f, 0.5f);
            // This is bound in Spawning while the next two are in Match. The section, not the
            // property name, decides where the entry shows in the menu and file.
            OldBirdNestsPerMoon = BindInt(SecSpawning, "OldBirdNestsPerMoon", 2, "Dormant Old Birds (nests) the host places on every moon with time, away from the ship.", 0, 10, 1);
            GracePeriodSeconds = BindFloat(SecMatch, "GracePeriodSeconds", 75f, "Seconds after landing during which the Director cannot spawn or use tricks.", 0f, 600f, 15f);
            MaxAliveEnemies = BindInt(SecMatch, "MaxAliveEnemies", 6, "Max living enemies at once, vent spawns included (0 = unlimited).", 0, 40, 1);

            // The range 50 to 50000 with step 50 keeps menu edits on multiples of 50 when starting
            // from the default of 1000.
            QuotaTarget = BindInt(SecMatch, "QuotaTarget", 1000, "Quota the survivors must sell for each round of a match (does not increase between rounds).", 50, 50000, 50);
            DaysPerQuota = BindInt(SecMatch, "DaysPerQuota", 3, "Days before the deadline of each quota during a match.", 1, 10, 1);
            // This is a plain bool with no range, so it has no step and is still host-synced
            // because Match is not local.
            RandomMoons = config.Bind(SecMatch, "RandomMoons", true, "During a match, the moon of every day is picked at random from the current quota's list (manual routing is disabled).");
            Quota1Moons = config.Bind(SecMatch, "Quota1Moons", "Experimentation, Assurance, Vow", "Moons for quota 1 (comma separated, edit in the config file).");
            Quota2Moons = config.Bind(SecMatch, "Quota2Moons", "Offense, March, Adamance", "Moons for quota 2 (comma separated, edit in the config file).");
            Quota3Moons = config.Bind(SecMatch, "Quota3Moons", "Rend, Titan, Artifice", "Moons for quota 3 (comma separated, edit in the config file).");

            // The file key here is "ItemCost", not the property name. That key string is what gets
            // saved and sent in SyncedValue, so changing it orphans saved values and breaks
            // matching with a host that uses the old key.
            ShopItemCost = BindInt(SecShop, "ItemCost", 1, "Point cost of every shop upgrade.", 0, 20, 1);
            ShopPointsPerDay = BindInt(SecShop, "PointsPerDay", 1, "Points earned per day = this x quota number (1 per day at quota 1, 2 at quota 2...).", 0, 20, 1);
            ShopScrapValueBonus = BindFloat(SecShop, "ScrapValueBonus", 0.2f, "Scrap value bonus per 'Appraiser' upgrade.", 0f, 2f, 0.05f);
            ShopMoveSpeedBonus = BindFloat(SecShop, "SpeedBonus", 0.25f, "Movement speed bonus per 'Quick feet' upgrade.", 0f, 2f, 0.05f);
            ShopHealthBonus = BindFloat(SecShop, "HealthBonus", 0.5f, "Health bonus per 'Tough' upgrade.", 0f, 5f, 0.1f);
            ShopExtraScrap = BindInt(SecShop, "ExtraScrapPerMoon", 6, "Extra scrap spawns per 'Rich moons' upgrade.", 0, 50, 1);
            // The range stops at 0.95, so this per-upgrade reduction can never reach 1 through
            // BepInEx.
            ShopWeightReduction = BindFloat(SecShop, "ScrapWeightReduction", 0.6f, "Scrap weight reduction per 'Featherweight' upgrade (stacks multiplicatively).", 0f, 0.95f, 0.05f);

            DirCreditGainBonus = BindFloat(SecDirectorShop, "CreditGainBonus", 0.2f, "Credit gain bonus per 'Funding' upgrade.", 0f, 3f, 0.05f);
            DirMonsterDamageBonus = BindFloat(SecDirectorShop, "MonsterDamageBonus", 0.35f, "Monster damage bonus per 'Bloodlust' upgrade.", 0f, 3f, 0.05f);
            // Step 10 with range 0 to 2000 means each menu click changes starting credits by 10.
            DirStartCredits = BindInt(SecDirectorShop, "StartCredits", 50, "Credits at the start of every day per 'Head start' upgrade.", 0, 2000, 10);
            DirTrickDiscount = BindFloat(SecDirectorShop, "TrickDiscount", 0.4f, "Trick price reduction per 'Saboteur' upgrade (stacks multiplicatively).", 0f, 0.95f, 0.05f);
            DirMonsterDiscount = BindFloat(SecDirectorShop, "MonsterDiscount", 0.2f, "Monster price reduction per 'Wholesale' upgrade (stacks multiplicatively).", 0f, 0.95f, 0.05f);
            DirNoonSpawnCount = BindInt(SecDirectorShop, "NoonSpawnCount", 1, "Free random monsters at 12 PM per 'High noon' upgrade.", 0, 10, 1);
            // This is an int with step 25; the default of 150 is a multiple of it.
            DirQuotaIncrease = BindInt(SecDirectorShop, "QuotaIncrease", 150, "Added to the survivors' current quota per 'Greedy company' upgrade.", 0, 5000, 25);
            DirSlowAmount = BindFloat(SecDirectorShop, "SlowAmount", 0.25f, "Survivor speed reduction of 'Molasses'.", 0.05f, 0.9f, 0.05f);
            DirSlowDuration = BindFloat(SecDirectorShop, "SlowDuration", 3f, "Duration of 'Molasses' in seconds.", 0.5f, 20f, 0.5f);
            DirExtraTraps = BindFloat(SecDirectorShop, "ExtraTraps", 0.25f, "Extra turrets / landmines / spike traps per 'Booby traps' upgrade.", 0f, 3f, 0.05f);

            // Orders has three entries, but only the cost and cooldown have Effective wrappers
            // here.
            CommandCost = BindInt(SecOrders, "CommandCost", 10, "Credit cost of each order given to an enemy.", 0, 500, 5);
            CommandCooldownSeconds = BindFloat(SecOrders, "CommandCooldownSeconds", 8f, "Seconds between two orders.", 0f, 120f, 1f);
            CommandDurationSeconds = BindFloat(SecOrders, "CommandDurationSeconds", 25f, "Max time an enemy follows an order before its normal AI takes over.", 5f, 120f, 5f);

            // All four trick costs share the range 0 to 2000 and step 5, so a cost of 0 is
            // accepted.
            TrickCutLightsCost = BindInt(SecTricks, "CutLightsCost", 75, "Cost to flip the breaker and cut facility lights.", 0, 2000, 5);
            TrickSteamValvesCost = BindInt(SecTricks, "BurstSteamValvesCost", 45, "Cost to burst up to 3 steam valves.", 0, 2000, 5);
            TrickAmbientSoundCost = BindInt(SecTricks, "AmbientSoundCost", 5, "Cost to play a random interior ambience for everyone.", 0, 2000, 5);
            TrickMeteorShowerCost = BindInt(SecTricks, "MeteorShowerCost", 120, "Cost to trigger a meteor shower.", 0, 2000, 5);

            // Edits to synced settings drop the cached value and mark the config for syncing.
            config.SettingChanged += (sender, args) =>
            {
                // Local sections are filtered out, so edits to keys or visuals neither clear the
                // cache nor notify NetworkSync. On a client that already has host values, the
                // edited synced entry still resolves to the host string; removing its cache only
                // forces a re-parse.
                if (args?.ChangedSetting != null && IsHostSynced(args.ChangedSetting))
                {
                    _parsedCache.Remove(args.ChangedSetting.Definition);
                    // This is called for every synced edit, including enemy price entries bound
                    // after Init, because the handler is on the whole ConfigFile.
                    NetworkSync.MarkConfigDirty();
                }
            };
        }

        /// <summary>
        /// Alias of Init. Each call re-runs all binding and subscribes one more SettingChanged
        /// handler.
        /// </summary>
        public static void Initialize(ConfigFile config) => Init(config);

        /// <summary>
        /// Same as Initialize: another entry point that forwards to Init.
        /// </summary>
        public static void Bind(ConfigFile config) => Init(config);

        /// <summary>
        /// Binds with an AcceptableValueRange so BepInEx keeps the value within min and max, then
        /// records the menu step under the entry's definition.
        /// </summary>
        private static ConfigEntry<float> BindFloat(string section, string key, float def, string desc, float min, float max, float step)
        {
            ConfigEntry<float> entry = File.Bind(section, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));
            // The step is keyed by ConfigDefinition, so rebinding the same section and key
            // replaces the stored step.
            _steps[entry.Definition] = step;
            return entry;
        }

        /// <summary>
        /// This is the integer twin of BindFloat. The int step is stored as a float in _steps.
        /// </summary>
        private static ConfigEntry<int> BindInt(string section, string key, int def, string desc, int min, int max, int step)
        {
            ConfigEntry<int> entry = File.Bind(section, key, def, new ConfigDescription(desc, new AcceptableValueRange<int>(min, max)));
            _steps[entry.Definition] = step;
            return entry;
        }

        /// <summary>
        /// Returns the recorded step, or the fallback for a null entry or one bound without a step.
        /// For example, GetStep(GracePeriodSeconds, 1f) returns 15, while GetStep(RandomMoons, 1f)
        /// returns 1.
        /// </summary>
        public static float GetStep(ConfigEntryBase entry, float fallback)
        {
            return entry != null && _steps.TryGetValue(entry.Definition, out float step) ? step : fallback;
        }

        /// <summary>
        /// An entry is synced when its section is not Controls or Visuals. That means every other
        /// section, including Enemy Prices and the moon strings, takes the host's value on clients.
        /// A null entry gives false.
        /// </summary>
        public static bool IsHostSynced(ConfigEntryBase entry)
        {
            return entry != null && !LocalSections.Contains(entry.Definition.Section);
        }

        /// <summary>
        /// Resolves the value code should use. A null entry gives default(T). The host, a client
        /// without host values, and local sections read entry.Value. Otherwise the cached parse is
        /// used, then a fresh parse of the host string, and finally the local value.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry)
        {
            if (entry == null)
            {
                return default;
            }
            // A client that has not yet received ApplyHostValues lands here and uses its own
            // file's values.
            if (NetworkSync.IsHost || !_hasHostSync || !IsHostSynced(entry))
            {
                return entry.Value;
            }
            // The type test rejects a cached object of another type, which then falls through to a
            // fresh parse instead of a bad cast.
            if (_parsedCache.TryGetValue(entry.Definition, out object cached) && cached is T typed)
            {
                return typed;
            }
            // If the host sent nothing for this section and key, the lookup fails and the client's
            // own value is returned below.
            if (_hostValues.TryGetValue(entry.Definition, out string raw))
            {
                try
                {
                    // A malformed string makes the conversion throw. The catch drops it without
                    // caching anything, so the parse is retried on each later call and the local
                    // value is returned meanwhile.
                    T parsed = TomlTypeConverter.ConvertToValue<T>(raw);
                    _parsedCache[entry.Definition] = parsed;
                    return parsed;
                }
                catch { }
            }
            // This is the fallback for a missing or unparsable host value.
            return entry.Value;
        }

        /// <summary>
        /// This is the text form of Effective for display. On a synced client it returns the host's
        /// raw string as sent, even one Effective could not parse. A null entry gives an empty
        /// string.
        /// </summary>
        public static string GetDisplayValue(ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            // The conditions match Effective, but the raw string is used without conversion, so
            // display and effective value differ only when parsing fails.
            if (!NetworkSync.IsHost && _hasHostSync && IsHostSynced(entry) && _hostValues.TryGetValue(entry.Definition, out string raw))
            {
                return raw;
            }
            return entry.GetSerializedValue();
        }

        /// <summary>
        /// Builds the host's outgoing list from every key in File that IsHostSynced accepts,
        /// including enemy price entries bound so far. It returns an empty list when Init has not
        /// run.
        /// </summary>
        public static List<SyncedValue> GetHostSyncPayload()
        {
            List<SyncedValue> data = new List<SyncedValue>();
            if (File == null)
            {
                return data;
            }
            foreach (ConfigDefinition definition in File.Keys)
            {
                // Each definition from File.Keys is looked up through the ConfigFile indexer, and
                // its serialized form goes into the payload.
                ConfigEntryBase entry = File[definition];
                if (IsHostSynced(entry))
                {
                    data.Add(new SyncedValue(definition.Section, definition.Key, entry.GetSerializedValue()));
                }
            }
            return data;
        }

        /// <summary>
        /// Replaces rather than merges, so keys absent from this list revert to local values on the
        /// client. Entries with an empty section or key are skipped, and with duplicates the later
        /// one wins. The list itself must not be null.
        /// </summary>
        public static void ApplyHostValues(List<SyncedValue> values)
        {
            _hostValues.Clear();
            _parsedCache.Clear();
            foreach (SyncedValue value in values)
            {
                if (!string.IsNullOrEmpty(value.Section) && !string.IsNullOrEmpty(value.Key))
                {
                    // A null Value is stored as an empty string, not skipped, so that key still
                    // counts as sent by the host.
                    _hostValues[new ConfigDefinition(value.Section, value.Key)] = value.Value ?? string.Empty;
                }
            }
            // The flag is set only after the dictionaries are filled; Effective keeps returning
            // local values until this line.
            _hasHostSync = true;
        }

        /// <summary>
        /// Afterwards Effective and GetDisplayValue return local values for everything until the
        /// next ApplyHostValues.
        /// </summary>
        public static void ResetHostSync()
        {
            _hasHostSync = false;
            _hostValues.Clear();
            _parsedCache.Clear();
        }

        // ---------------------------------------------------------- enemy prices

        private static readonly Dictionary<string, int> DefaultBasePrices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Hoarding bug", 45 },
            { "Centipede", 50 },
            { "Puffer", 40 },
            { "Bunker Spider", 75 },
            { "Crawler", 95 },
            { "Blob", 65 },
            { "Flowerman", 130 },
            { "Spring", 135 },
            { "Nutcracker", 145 },
            { "Masked", 120 },
            { "Butler", 125 },
            { "Barber", 130 },
            { "Clay Surgeon", 130 },
            { "Maneater", 140 },
            { "Jester", 190 },
            { "Girl", 180 },
            { "Lasso", 90 },
            { "Baboon hawk", 65 },
            { "MouthDog", 110 },
            { "ForestGiant", 155 },
            { "SandWorm", 130 },
            { "Earth Leviathan", 130 },
            { "RadMech", 195 },
            { "Bush Wolf", 115 },
            { "GiantKiwi", 125 }
        };
        /// <summary>
        /// Caches price entries by sanitized name, case-insensitively, so each enemy name is bound
        /// once and later lookups skip BepInEx.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> _enemyPriceEntries = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces each =, newline, tab, backslash, double quote, single quote, [ and ] with an
        /// underscore, then trims. For example, "A [B]" becomes "A _B_". Null or empty gives
        /// "Unknown", and names that differ only in these characters share one key.
        /// </summary>
        private static string SanitizeKey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "Unknown";
            }
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '=' || c == '\n' || c == '\t' || c == '\\' || c == '"' || c == '\'' || c == '[' || c == ']')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars).Trim();
        }

        /// <summary>
        /// Uses the raw name, not the sanitized key. It first tries an exact case-insensitive
        /// match, then the first table name contained in it, in dictionary enumeration order.
        /// Otherwise it computes power times 50 rounded, with power at least 0.5, clamped to
        /// 35..220. For example, power 3 gives 150, 0.2 gives 25 and then 35, and 5 gives 250 and
        /// then 220.
        /// </summary>
        private static int GetDefaultPrice(string name, float powerLevel)
        {
            if (DefaultBasePrices.TryGetValue(name, out int exact))
            {
                return exact;
            }
            foreach (KeyValuePair<string, int> pair in DefaultBasePrices)
            {
                // This is a substring test, so any longer enemy name containing "Centipede" gets
                // that entry's 50 unless an earlier table name also matches.
                if (name.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return pair.Value;
                }
            }
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(0.5f, powerLevel) * 50f), 35, 220);
        }

        /// <summary>
        /// Returns the cached entry for this enemy's name, or binds a new one in Enemy Prices with
        /// range 1 to 5000 and step 5. It returns null only when Init has not run or enemyType is
        /// null.
        /// </summary>
        public static ConfigEntry<int> GetEnemyPriceEntry(EnemyType enemyType)
        {
            if (File == null || enemyType == null)
            {
                return null;
            }

            // A null name becomes "Unknown", which also names the config key and the description.
            string name = enemyType.enemyName ?? "Unknown";
            string key = SanitizeKey(name);
            if (_enemyPriceEntries.TryGetValue(key, out ConfigEntry<int> existing))
            {
                return existing;
            }

            // The default applies only when the config file holds no saved value for this key,
            // since Bind returns the stored value when there is one.
            int defaultPrice = GetDefaultPrice(name, enemyType.PowerLevel);
            // Enemy Prices is not local, so this new entry joins the host payload and triggers the
            // SettingChanged handler when edited.
            ConfigEntry<int> entry = BindInt(SecEnemyPrices, key, defaultPrice, "Base price of " + name + ", before rarity / off-moon multipliers.", 1, 5000, 5);
            _enemyPriceEntries[key] = entry;
            return entry;
        }

        /// <summary>
        /// Binds a price entry for every enemy in every level's inside, outside and daytime lists,
        /// so they exist in the file, menu and payload before any purchase. It does nothing without
        /// StartOfRound.Instance or its levels.
        /// </summary>
        public static void RegisterAllEnemyPrices()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.levels == null)
            {
                return;
            }
            foreach (SelectableLevel level in round.levels)
            {
                if (level == null)
                {
                    continue;
                }
                // The same enemy type appearing in several levels or lists hits the
                // _enemyPriceEntries cache after the first bind.
                RegisterList(level.Enemies);
                RegisterList(level.OutsideEnemies);
                RegisterList(level.DaytimeEnemies);
            }
        }

        /// <summary>
        /// A null list is ignored, and so is any element that is null or has no enemyType.
        /// </summary>
        private static void RegisterList(List<SpawnableEnemyWithRarity> list)
        {
            if (list == null)
            {
                return;
            }
            foreach (SpawnableEnemyWithRarity spawnable in list)
            {
                if (spawnable?.enemyType != null)
                {
                    GetEnemyPriceEntry(spawnable.enemyType);
                }
            }
        }

        /// <summary>
        /// A null type gives 60. A null entry, which happens when Init has not run, gives the
        /// computed default without touching config. Otherwise the price goes through Effective, so
        /// clients use the host's number.
        /// </summary>
        public static int GetBasePrice(EnemyType enemyType)
        {
            if (enemyType == null)
            {
                return 60;
            }
            // This binds the entry on first use, so pricing an enemy that RegisterAllEnemyPrices
            // missed still creates its config key.
            ConfigEntry<int> entry = GetEnemyPriceEntry(enemyType);
            if (entry == null)
            {
                return GetDefaultPrice(enemyType.enemyName ?? string.Empty, enemyType.PowerLevel);
            }
            return Effective(entry);
        }
    }
}
