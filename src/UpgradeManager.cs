/*
 * Runs a per-match upgrade shop with separate point banks and purchase counters for survivors and
 * the director, and only the host changes them. Clients send buy, slow and possession requests.
 * The host checks each request, changes points and counters, applies one-off effects such as item
 * deliveries, quota raises and weather rolls, then broadcasts the whole state, which clients copy
 * in ApplyRemoteState. Lasting effects read purchases through Count, which returns 0 outside an
 * active match, so every multiplier falls back to neutral. TickLocal applies speed, slow, scrap
 * weight and the terminal credit lock on every peer, and Harmony patches change damage, death,
 * shovel force and the scrap and trap spawn passes, saving and restoring the game values they
 * touch.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// The two sides of the shop. Sent as one byte.
    /// </summary>
    public enum UpgradeSide : byte
    {
        Survivor,
        Director
    }

    /// <summary>
    /// Survivor upgrades; the value is the counter index and travels on the wire.
    /// </summary>
    public enum SurvivorUpgrade
    {
        ScrapValue,
        MoveSpeed,
        ShotgunKit,
        DamageImmunity,
        Health,
        Jetpack,
        ExtraScrap,
        UtilityKit,
        LightScrap,
        ShovelDamage
    }

    /// <summary>
    /// Director upgrades; the value is the counter index and travels on the wire.
    /// </summary>
    public enum DirectorUpgrade
    {
        CreditGain,
        MonsterDamage,
        StartCredits,
        CheapTricks,
        CheapMonsters,
        NoonSpawn,
        QuotaIncrease,
        SlowAbility,
        BadWeather,
        ExtraTraps,
        Possession
    }

    // Upgrade shop. Two independent catalogues (survivors and director) with their OWN point
    // banks and one-by-one-bought counters. Points are granted to BOTH sides on every day
    // of the match (quota number x configured gain). Server keeps authoritative
    // state and broadcasts it after every change.
    public static partial class UpgradeManager
    {
        /// <summary>
        /// These sizes bound every upgrade id: ServerHandleBuy rejects ids at or above them, and
        /// ApplyRemoteState copies at most this many entries from a broadcast.
        /// </summary>
        public const int SurvivorUpgradeCount = 10;
        public const int DirectorUpgradeCount = 11;

        /// <summary>
        /// Purchase counters indexed by the SurvivorUpgrade or DirectorUpgrade value cast to int.
        /// The host owns them and clients overwrite them from broadcasts. Effects read them through
        /// Count, never directly, so they are ignored while no match is active.
        /// </summary>
        private static readonly int[] _survCounts = new int[SurvivorUpgradeCount];
        private static readonly int[] _dirCounts = new int[DirectorUpgradeCount];

        /// <summary>
        /// Network object ids of the items spawned by SpawnItemInShip. Only that method adds to the
        /// set, and match resets and ResetLocal clear it.
        /// </summary>
        private static readonly HashSet<ulong> _purchasedItems = new HashSet<ulong>();

        /// <summary>
        /// Set at the first round tick at or after noon, even when nothing spawns, and cleared by
        /// OnDayStartedHost, so the noon spawn runs at most once a day.
        /// </summary>
        private static bool _noonSpawnDone;

        /// <summary>
        /// Time.time deadline of the current slow and the fraction of speed kept until then, both
        /// written by ApplySlowLocal and read on each TickLocal.
        /// </summary>
        private static float _slowUntil;
        private static float _slowFactor;

        /// <summary>
        /// Maps an index in StartOfRound.levels to the weather forced on that level. The host fills
        /// it in RefreshForcedWeatherHost and clients receive it through SetForcedWeatherFromHost.
        /// </summary>
        private static readonly Dictionary<int, LevelWeatherType> _forcedWeather = new Dictionary<int, LevelWeatherType>();
        /// <summary>
        /// The currentWeather each forced level had before forcing. It is recorded only once per
        /// index, so forcing a level again keeps the first value, and it is used to restore the
        /// level when the index leaves _forcedWeather.
        /// </summary>
        private static readonly Dictionary<int, LevelWeatherType> _originalWeather = new Dictionary<int, LevelWeatherType>();
        private static readonly LevelWeatherType[] BadWeathers = { LevelWeatherType.Stormy, LevelWeatherType.Rainy, LevelWeatherType.Flooded };

        /// <summary>
        /// -1 means not captured yet. TickLocal stores the local player's first seen movementSpeed
        /// here and scales every later speed from it. _statsModified records that the speed was
        /// overwritten, so the base is written back only once after the effects stop.
        /// </summary>
        private static float _baseMoveSpeed = -1f;
        private static bool _statsModified;

        /// <summary>
        /// Unscaled weight of each scrap Item, kept the first time ApplyScrapWeight sees it, so the
        /// factor is always applied to the original and never compounds. _appliedWeightFactor
        /// starts at 0, so the first tick with factor 1 still runs a pass.
        /// </summary>
        private static readonly Dictionary<Item, float> _originalWeights = new Dictionary<Item, float>();
        private static float _appliedWeightFactor;

        /// <summary>
        /// The Terminal is found lazily by LockTerminalCredits. _savedCredits holds the group
        /// credits seen when the match effects began, and _creditsSaved marks that amount as
        /// waiting to be restored.
        /// </summary>
        private static Terminal _terminal;
        private static bool _creditsSaved;
        private static int _savedCredits;

        // Shovel: PrefixHitShovel FORCES the field to (base + bonus) before each hit.
        private static readonly Dictionary<int, int> _shovelBaseForce = new Dictionary<int, int>();

        /// <summary>
        /// int.MinValue means no scrap range is waiting to be restored. PrefixSpawnScrap sets both
        /// fields, and PostfixSpawnScrap restores the level from them and clears them.
        /// </summary>
        private static int _origMinScrap = int.MinValue;
        private static int _origMaxScrap = int.MinValue;
        /// <summary>
        /// Map objects whose numberToSpawn curve was replaced for the current spawn pass, each
        /// paired with its original curve object so the postfix can put it back.
        /// </summary>
        private static readonly List<KeyValuePair<SpawnableMapObject, AnimationCurve>> _savedTrapCurves = new List<KeyValuePair<SpawnableMapObject, AnimationCurve>>();

        // ------------- texts of the shop -------------

        public struct UpgradeInfo
        {
            public string Name;
            public string Description;
        }

        /// <summary>
        /// Formats a fraction as a whole percent: 0.15 becomes "15%".
        /// </summary>
        private static string Pct(float v)
        {
            return Mathf.RoundToInt(v * 100f) + "%";
        }

        public static int UpgradeCount(UpgradeSide side)
        {
            return side == UpgradeSide.Survivor ? SurvivorUpgradeCount : DirectorUpgradeCount;
        }

        /// <summary>
        /// The id is cast to the side's enum without a range check. A value with no named case
        /// falls to the default branch, which shows the enum's own text and an empty description.
        /// </summary>
        public static UpgradeInfo GetInfo(UpgradeSide side, int id)
        {
            return side == UpgradeSide.Survivor
                ? GetInfo((SurvivorUpgrade)id)
                : GetInfo((DirectorUpgrade)id);
        }

        /// <summary>
        /// Texts are built on every call from the Effective* config values, so the shop always
        /// shows the current configuration.
        /// </summary>
        public static UpgradeInfo GetInfo(SurvivorUpgrade up)
        {
            switch (up)
            {
                case SurvivorUpgrade.ScrapValue: return Info("Appraiser", "+" + Pct(ConfigManager.EffectiveShopScrapValueBonus) + " scrap value delivered to the quota");
                case SurvivorUpgrade.MoveSpeed: return Info("Quick feet", "+" + Pct(ConfigManager.EffectiveShopMoveSpeedBonus) + " movement speed");
                case SurvivorUpgrade.ShotgunKit: return Info("Shotgun", "A shotgun and 2 shells, delivered to the ship");
                case SurvivorUpgrade.DamageImmunity: return Info("Armored", "Immune to explosions, bullets and fall damage");
                case SurvivorUpgrade.Health: return Info("Tough", "+" + Pct(ConfigManager.EffectiveShopHealthBonus) + " health (damage taken reduced)");
                case SurvivorUpgrade.Jetpack: return Info("Jetpack", "A jetpack, delivered to the ship");
                case SurvivorUpgrade.ExtraScrap: return Info("Rich moons", "+" + ConfigManager.EffectiveShopExtraScrap + " scrap spawns on every moon");
                case SurvivorUpgrade.UtilityKit: return Info("Utility kit", "2 stun grenades, a shovel and a pro flashlight");
                case SurvivorUpgrade.LightScrap: return Info("Featherweight", "Scrap weighs " + Pct(ConfigManager.EffectiveShopWeightReduction) + " less");
                case SurvivorUpgrade.ShovelDamage: return Info("Heavy swing", "+1 shovel damage (+3 with a 2nd purchase, then +2 per purchase)");
                default: return Info(up.ToString(), string.Empty);
            }
        }

        public static UpgradeInfo GetInfo(DirectorUpgrade up)
        {
            switch (up)
            {
                case DirectorUpgrade.CreditGain: return Info("Funding", "+" + Pct(ConfigManager.EffectiveDirCreditGainBonus) + " credit gain");
                case DirectorUpgrade.MonsterDamage: return Info("Bloodlust", "+" + Pct(ConfigManager.EffectiveDirMonsterDamageBonus) + " monster damage");
                case DirectorUpgrade.StartCredits: return Info("Head start", "Start every day with +" + ConfigManager.EffectiveDirStartCredits + " credits");
                case DirectorUpgrade.CheapTricks: return Info("Saboteur", "Tricks cost " + Pct(ConfigManager.EffectiveDirTrickDiscount) + " less");
                case DirectorUpgrade.CheapMonsters: return Info("Wholesale", "Monsters cost " + Pct(ConfigManager.EffectiveDirMonsterDiscount) + " less");
                case DirectorUpgrade.NoonSpawn: return Info("High noon", "At 12 PM, " + ConfigManager.EffectiveDirNoonSpawnCount + " free random monster(s) spawn");
                case DirectorUpgrade.QuotaIncrease: return Info("Greedy company", "+" + ConfigManager.EffectiveDirQuotaIncrease + " to the survivors' quota");
                // Key names come from the current values of the bound config entries, so a rebound
                // key shows up in the text.
                case DirectorUpgrade.SlowAbility: return Info("Molasses", "[" + ConfigManager.SlowKey.Value + "] slows survivors by " + Pct(ConfigManager.EffectiveDirSlowAmount) + " for " + ConfigManager.EffectiveDirSlowDuration.ToString("0.#") + "s, once per day");
                case DirectorUpgrade.BadWeather: return Info("Bad omen", "Every moon is always stormy, rainy or flooded");
                case DirectorUpgrade.ExtraTraps: return Info("Booby traps", "+" + Pct(ConfigManager.EffectiveDirExtraTraps) + " turrets, landmines and spike traps");
                case DirectorUpgrade.Possession: return Info("Puppet master", "[" + ConfigManager.PossessKey.Value + "] take control of a monster until you leave it (1 use per purchase)");
                default: return Info(up.ToString(), string.Empty);
            }
        }

        private static UpgradeInfo Info(string name, string desc)
        {
            return new UpgradeInfo { Name = name, Description = desc };
        }

        // ------------- contents -------------

        public static int SurvivorPoints { get; private set; }
        public static int DirectorPoints { get; private set; }

        public static int SlowUsedToday { get; private set; }
        public static int PossessionsUsed { get; private set; }

        public static int GetPoints(UpgradeSide side)
        {
            return side == UpgradeSide.Survivor ? SurvivorPoints : DirectorPoints;
        }

        /// <summary>
        /// Unlike Count, this reads the raw counters even outside a match. Callers must pass an id
        /// below UpgradeCount(side), or the array access throws.
        /// </summary>
        public static int GetCount(UpgradeSide side, int id)
        {
            return side == UpgradeSide.Survivor ? _survCounts[id] : _dirCounts[id];
        }

        // copies for the state sync
        public static int[] SurvivorCountsCopy()
        {
            // Clone returns a separate array, so the sync payload and the live counters never
            // share storage.
            return (int[])_survCounts.Clone();
        }

        public static int[] DirectorCountsCopy()
        {
            return (int[])_dirCounts.Clone();
        }

        /// <summary>
        /// Gate for every effect. When no match is active, Count returns 0 and the derived values
        /// below become neutral: Pow(x, 0) is 1, and the sums add nothing.
        /// </summary>
        public static bool EffectsActive
        {
            get { return MatchManager.IsMatchActive; }
        }

        public static int Count(SurvivorUpgrade up)
        {
            return EffectsActive ? _survCounts[(int)up] : 0;
        }

        public static int Count(DirectorUpgrade up)
        {
            return EffectsActive ? _dirCounts[(int)up] : 0;
        }

        /// <summary>
        /// One flat price for every upgrade on both sides. It is never negative, and a config value
        /// at or below 0 makes upgrades free.
        /// </summary>
        public static int ItemCost
        {
            get { return Mathf.Max(0, ConfigManager.EffectiveShopItemCost); }
        }

        // side of the local player (survivors vs director) and whether the shop is
        // currently usable (match in progress AND the ship is in orbit)
        public static bool IsLocalSurvivor
        {
            get
            {
                // Without a local player this is false, so LocalSide then reports Director.
                var p = StartOfRound.Instance?.localPlayerController;
                return p != null && p.actualClientId != DirectorManager.DirectorClientId;
            }
        }

        public static UpgradeSide LocalSide
        {
            get { return IsLocalSurvivor ? UpgradeSide.Survivor : UpgradeSide.Director; }
        }

        /// <summary>
        /// The shop is open only in the ship phase of an active match. ServerHandleBuy runs this
        /// check again on the host.
        /// </summary>
        public static bool CanShopNow()
        {
            var s = StartOfRound.Instance;
            return MatchManager.IsMatchActive && s != null && s.inShipPhase;
        }

        public static float DirectorCreditMultiplier
        {
            // The bonus adds up per purchase: a 0.1 bonus bought three times gives 1 + 0.1 × 3 =
            // 1.3.
            get { return 1f + ConfigManager.EffectiveDirCreditGainBonus * Count(DirectorUpgrade.CreditGain); }
        }

        public static int DirectorStartCredits
        {
            // Grows linearly with purchases and is 0 when none were bought.
            get { return ConfigManager.EffectiveDirStartCredits * Count(DirectorUpgrade.StartCredits); }
        }

        // multiplier applied to trick costs
        public static float TrickCostMultiplier
        {
            // Discounts compound instead of adding up: a 0.2 discount bought twice gives 0.8² =
            // 0.64 of the base cost. Clamp01 keeps the base in 0..1, so the multiplier is never
            // negative, and a discount of 1 makes tricks free after one purchase.
            get { return Mathf.Pow(1f - Mathf.Clamp01(ConfigManager.EffectiveDirTrickDiscount), Count(DirectorUpgrade.CheapTricks)); }
        }

        public static float MonsterCostMultiplier
        {
            // Same compounding rule as TrickCostMultiplier, applied to monster costs.
            get { return Mathf.Pow(1f - Mathf.Clamp01(ConfigManager.EffectiveDirMonsterDiscount), Count(DirectorUpgrade.CheapMonsters)); }
        }

        public static int SlowUsesLeft
        {
            // Each Molasses purchase adds one slow per day. OnDayStartedHost resets SlowUsedToday.
            get { return Mathf.Max(0, Count(DirectorUpgrade.SlowAbility) - SlowUsedToday); }
        }

        public static int PossessionsLeft
        {
            // Possession uses belong to purchases, not days. PossessionsUsed goes back to 0 only
            // on a match or quota reset.
            get { return Mathf.Max(0, Count(DirectorUpgrade.Possession) - PossessionsUsed); }
        }

        public static int ShovelDamageBonus
        {
            get
            {
                int n = Count(SurvivorUpgrade.ShovelDamage);
                // The first purchase gives +1 and each later one +2: one purchase gives 1, two
                // give 3, three give 5.
                return n > 0 ? 1 + 2 * (n - 1) : 0;
            }
        }

        // ------------- possession (puppet master) -------------

        // consumes one possession use (host side) and syncs the counters
        public static bool TryConsumePossessionHost()
        {
            // Only the host may spend a use. The broadcast carries the new PossessionsUsed, and
            // its buyer id ulong.MaxValue with upgrade id -1 makes ShowFeedback show no purchase
            // toast.
            if (!NetworkSync.IsHost || PossessionsLeft <= 0)
            {
                return false;
            }
            PossessionsUsed++;
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Director, -1, 0);
            return true;
        }

        // true if this item is one of those brought by a shop upgrade
        public static bool IsPurchasedItem(ulong networkObjectId)
        {
            // Ids are added only by SpawnItemInShip, which runs from the host's purchase handling.
            return _purchasedItems.Contains(networkObjectId);
        }

        // ------------- match lifecycle (server side) -------------

        public static void ResetForMatchHost()
        {
            if (!NetworkSync.IsHost)
            {
                return;
            }
            // A full wipe at match start, points included. RefreshForcedWeatherHost then clears
            // the forced weather, because BadWeather's count is now 0, and sends the empty map to
            // clients.
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SurvivorPoints = 0;
            DirectorPoints = 0;
            SlowUsedToday = 0;
            PossessionsUsed = 0;
            _purchasedItems.Clear();
            RefreshForcedWeatherHost();
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0);
        }

        // called when a new quota cycle starts: the upgrades bought for the previous quotas
        // are "consumed" and their effects stop applying until bought again. Points are kept.
        public static void ResetUpgradesForNewQuotaHost()
        {
            if (!NetworkSync.IsHost)
            {
                return;
            }
            // Points survive, but counters and slow and possession usage go to zero. Refreshing
            // the weather drops any forced weather because BadWeather's count is now 0. The
            // broadcast then carries the new state with no purchase or point feedback.
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SlowUsedToday = 0;
            PossessionsUsed = 0;
            RefreshForcedWeatherHost();
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0);
        }

        public static void OnDayStartedHost()
        {
            if (!NetworkSync.IsHost || !MatchManager.IsMatchActive)
            {
                return;
            }
            // Lets TickHostRound spawn the noon monsters again on the new day.
            _noonSpawnDone = false;
            // Broadcasts only when there was a slow to clear, so quiet days send nothing.
            if (SlowUsedToday != 0)
            {
                SlowUsedToday = 0;
                NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0);
            }
        }

        // called at the match start, at each day's end and when a new quota starts: both sides
        // gain the REACHED quota number times the configured gain
        public static void GrantDailyPointsHost(int quotaNumber)
        {
            if (!NetworkSync.IsHost || !MatchManager.IsMatchActive)
            {
                return;
            }
            // The reached quota number times the per-quota gain: quota 3 with a gain of 2 gives 6
            // to each side. A zero or negative result is clamped to 0, and then nothing is granted
            // or sent.
            int gain = Mathf.Max(0, quotaNumber * ConfigManager.EffectiveShopPointsPerDay);
            if (gain <= 0)
            {
                return;
            }
            SurvivorPoints += gain;
            DirectorPoints += gain;
            Plugin.Log.LogInfo("[Shop] +" + gain + " point(s) for each side (survivors " + SurvivorPoints + ", director " + DirectorPoints + ").");
            // pointsGranted lets every client show the points tip with the amount gained.
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, gain);
        }

        // ------------- purchases -------------

        public static void ServerHandleBuy(ulong buyerClientId, UpgradeSide side, int upgradeId)
        {
            // Every rejection below is silent: the buyer gets no reply and the state is unchanged.
            if (!NetworkSync.IsHost || !CanShopNow())
            {
                return;
            }
            if (upgradeId < 0 || upgradeId >= UpgradeCount(side))
            {
                return;
            }
            // server-side validation (a modded client could send anything)
            bool buyerIsDirector = buyerClientId == DirectorManager.DirectorClientId;
            // Any side other than Survivor is bought as the director's, so only the director may ask for it.
            if (side != UpgradeSide.Survivor && !buyerIsDirector)
            {
                return;
            }
            if (side == UpgradeSide.Survivor && buyerIsDirector)
            {
                return;
            }
            // Cost is read once, so the amount checked and the amount deducted are the same.
            int cost = ItemCost;
            if (GetPoints(side) < cost)
            {
                return;
            }
            // The counter goes up before the purchase is applied, so effects that read Count, such
            // as the weather roll for BadWeather, already see the new purchase.
            if (side == UpgradeSide.Survivor)
            {
                SurvivorPoints -= cost;
                _survCounts[upgradeId]++;
                ApplySurvivorPurchaseHost((SurvivorUpgrade)upgradeId);
            }
            else
            {
                DirectorPoints -= cost;
                _dirCounts[upgradeId]++;
                ApplyDirectorPurchaseHost((DirectorUpgrade)upgradeId);
            }
            Plugin.Log.LogInfo("[Shop] " + side + " bought " + GetInfo(side, upgradeId).Name + " (x" + GetCount(side, upgradeId) + ").");
            // Sending the buyer id and the upgrade id lets every client show who bought what.
            NetworkSync.BroadcastUpgradeState(buyerClientId, side, upgradeId, 0);
        }

        /// <summary>
        /// Only the kit upgrades deliver something at purchase time, and each purchase delivers a
        /// full new set. The other upgrades work later through Count.
        /// </summary>
        private static void ApplySurvivorPurchaseHost(SurvivorUpgrade up)
        {
            switch (up)
            {
                case SurvivorUpgrade.ShotgunKit:
                    // Several names are given as alternatives. FindItem tries them all as exact
                    // matches before trying any as a substring.
                    SpawnItemInShip("Shotgun");
                    SpawnItemInShip("Ammo", "Shotgun shell", "Shell");
                    SpawnItemInShip("Ammo", "Shotgun shell", "Shell");
                    break;
                case SurvivorUpgrade.Jetpack:
                    SpawnItemInShip("Jetpack");
                    break;
                case SurvivorUpgrade.UtilityKit:
                    SpawnItemInShip("Stun grenade", "Stun");
                    SpawnItemInShip("Stun grenade", "Stun");
                    SpawnItemInShip("Shovel");
                    SpawnItemInShip("Pro-flashlight", "Pro flashlight");
                    break;
            }
        }

        private static void ApplyDirectorPurchaseHost(DirectorUpgrade up)
        {
            switch (up)
            {
                case DirectorUpgrade.QuotaIncrease:
                {
                    var tod = TimeOfDay.Instance;
                    if (tod != null)
                    {
                        // Raises the current quota on the host's TimeOfDay by the configured
                        // amount, never by less than 0, then broadcasts the match state so clients
                        // see the new quota.
                        tod.profitQuota += Mathf.Max(0, ConfigManager.EffectiveDirQuotaIncrease);
                        NetworkSync.BroadcastMatchState(false, false, 0);
                    }
                    break;
                }
                case DirectorUpgrade.BadWeather:
                    // Rolls the forced weather again now that BadWeather's count is above 0, so
                    // the moons are affected at once. Every further purchase rolls again.
                    RefreshForcedWeatherHost();
                    break;
            }
        }

        // called on the host during a round: spawns the free noon monsters once per day
        public static void TickHostRound()
        {
            // Once _noonSpawnDone is set, later ticks return here for the rest of the day.
            if (!NetworkSync.IsHost || !EffectsActive || _noonSpawnDone)
            {
                return;
            }
            if (DirectorManager.CurrentHour24 < 12)
            {
                return;
            }
            _noonSpawnDone = true;
            // Purchases times the configured count, with the config value clamped to at least 0:
            // two purchases at 1 monster each give 2 free spawns.
            int n = Count(DirectorUpgrade.NoonSpawn) * Mathf.Max(0, ConfigManager.EffectiveDirNoonSpawnCount);
            for (int i = 0; i < n; i++)
            {
                DirectorManager.ServerSpawnRandomFree();
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo("[Shop] High noon: " + n + " free monster(s).");
            }
        }

        // ------------- slow ability -------------

        public static void RequestSlow()
        {
            // This check only chooses the toast and saves a request. The host checks everything
            // again in ServerHandleSlow.
            if (SlowUsesLeft <= 0)
            {
                DirectorUI.ShowToast(Count(DirectorUpgrade.SlowAbility) > 0 ? "Slow already used today" : "Buy 'Molasses' in the shop to slow survivors", true);
                return;
            }
            NetworkSync.RequestSlow();
        }

        public static void ServerHandleSlow(ulong senderClientId)
        {
            if (!NetworkSync.IsHost || !DirectorManager.IsDirectorActive)
            {
                return;
            }
            // Only the director's own client may trigger a slow.
            if (senderClientId != DirectorManager.DirectorClientId)
            {
                return;
            }
            if (SlowUsesLeft <= 0)
            {
                return;
            }
            // The use is counted before anything is sent. Duration is at least 0.5 s and the
            // amount is clamped to 0..1, so the remaining speed fraction stays between 0 and 1.
            SlowUsedToday++;
            float duration = Mathf.Max(0.5f, ConfigManager.EffectiveDirSlowDuration);
            float amount = Mathf.Clamp01(ConfigManager.EffectiveDirSlowAmount);
            NetworkSync.BroadcastSlow(duration, amount);
            // Syncs SlowUsedToday so SlowUsesLeft shows the same value on every peer.
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Director, -1, 0);
        }

        /// <summary>
        /// Runs on every peer. Survivors store a deadline and the fraction of speed kept, which
        /// TickLocal multiplies into their speed: an amount of 0.4 keeps 0.6. A new slow replaces a
        /// running one instead of stacking with it. The director only gets a notice.
        /// </summary>
        public static void ApplySlowLocal(float duration, float amount)
        {
            // slow = fraction of the speed removed; the remainder persists for the duration.
            if (IsLocalSurvivor)
            {
                _slowUntil = Time.time + duration;
                _slowFactor = 1f - amount;
                DirectorUI.ShowToast("You are slowed for " + duration.ToString("0.#") + "s!", true);
            }
            else
            {
                DirectorUI.ShowToast("Survivors slowed for " + duration.ToString("0.#") + "s", false);
            }
        }

        // ------------- forced weather -------------

        public static void RefreshForcedWeatherHost()
        {
            if (!NetworkSync.IsHost)
            {
                return;
            }
            // The map is always cleared first, so when there are no BadWeather purchases it stays
            // empty. Applying and broadcasting that empty map makes every peer restore the
            // original weather.
            _forcedWeather.Clear();
            var levels = StartOfRound.Instance?.levels;
            if (levels != null && Count(DirectorUpgrade.BadWeather) > 0)
            {
                for (int i = 0; i < levels.Length; i++)
                {
                    var level = levels[i];
                    // Levels without planetHasTime are skipped and never forced.
                    if (level == null || !level.planetHasTime)
                    {
                        continue;
                    }
                    var options = new List<LevelWeatherType>();
                    if (level.randomWeathers != null)
                    {
                        foreach (var w in level.randomWeathers)
                        {
                            // The options are the bad weather types the moon lists in
                            // randomWeathers, each added only once so every type has the same
                            // chance.
                            if (w != null && Array.IndexOf(BadWeathers, w.weatherType) >= 0 && !options.Contains(w.weatherType))
                            {
                                options.Add(w.weatherType);
                            }
                        }
                    }
                    if (options.Count == 0)
                    {
                        options.Add(LevelWeatherType.Rainy); // moon with no listed bad weather
                    }
                    // Picks one option at random for each level index. Every refresh rolls again.
                    _forcedWeather[i] = options[UnityEngine.Random.Range(0, options.Count)];
                }
            }
            ApplyForcedWeatherLocal();
            NetworkSync.BroadcastWeather(_forcedWeather);
        }

        /// <summary>
        /// Copies the host's map in full, replacing the old one, so a level left out of the new map
        /// gets its original weather back in ApplyForcedWeatherLocal.
        /// </summary>
        public static void SetForcedWeatherFromHost(Dictionary<int, LevelWeatherType> forced)
        {
            _forcedWeather.Clear();
            foreach (var kv in forced)
            {
                _forcedWeather[kv.Key] = kv.Value;
            }
            ApplyForcedWeatherLocal();
        }

        // applied in memory only while the match lasts; original values are kept aside
        // so as not to "stick" if the client goes back to vanilla.
        private static void ApplyForcedWeatherLocal()
        {
            var levels = StartOfRound.Instance?.levels;
            if (levels == null)
            {
                return;
            }
            // A forced level saves its original once and is overwritten. A level no longer forced
            // gets its saved original back and forgets it. A level never forced is left alone.
            for (int i = 0; i < levels.Length; i++)
            {
                var level = levels[i];
                if (level == null)
                {
                    continue;
                }
                LevelWeatherType forced;
                if (_forcedWeather.TryGetValue(i, out forced))
                {
                    if (!_originalWeather.ContainsKey(i))
                    {
                        _originalWeather[i] = level.currentWeather;
                    }
                    level.currentWeather = forced;
                }
                else
                {
                    LevelWeatherType original;
                    if (_originalWeather.TryGetValue(i, out original))
                    {
                        level.currentWeather = original;
                        _originalWeather.Remove(i);
                    }
                }
            }
        }

        public static void PostfixSetPlanetsWeather()
        {
            // after the vanilla roll: re-apply the weather forced by the director
            _originalWeather.Clear();
            // Clearing _originalWeather first makes the weather just rolled the new value to
            // restore later, instead of an older day's. The host then rolls and broadcasts again,
            // and clients re-apply the last map they received.
            if (NetworkSync.IsHost)
            {
                RefreshForcedWeatherHost();
            }
            else
            {
                ApplyForcedWeatherLocal();
            }
        }

        // ------------- real items delivered to the ship -------------

        // internal name first, then a partial match (covers mods that rename items)
        private static Item FindItem(params string[] names)
        {
            var list = StartOfRound.Instance?.allItemsList?.itemsList;
            if (list == null)
            {
                // Returns null when there is no item list or no name matches. SpawnItemInShip then
                // logs a warning and delivers nothing.
                return null;
            }
            // Case-insensitive exact matches for all names come first, so an exact hit on a later
            // name wins over a substring hit on an earlier name.
            foreach (string name in names)
            {
                foreach (var item in list)
                {
                    if (item != null && string.Equals(item.itemName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            foreach (string name in names)
            {
                foreach (var item in list)
                {
                    if (item != null && item.itemName != null && item.itemName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        private static void SpawnItemInShip(params string[] names)
        {
            var s = StartOfRound.Instance;
            Item prefabItem = FindItem(names);
            // When the round, the item or its prefab is missing, a warning names the first
            // alternative and nothing is spawned.
            if (s == null || prefabItem == null || prefabItem.spawnPrefab == null)
            {
                Plugin.Log.LogWarning("[Shop] Item '" + names[0] + "' not found: nothing delivered.");
                return;
            }
            // The item is placed at the first player spawn position, or at the elevator transform
            // when there is none, then moved by a random offset of up to 1.2 on each horizontal
            // axis and raised by 0.6 so items in a kit are spread out.
            Vector3 pos = (s.playerSpawnPositions != null && s.playerSpawnPositions.Length > 0)
                ? s.playerSpawnPositions[0].position
                : s.elevatorTransform.position;
            pos += new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0.6f, UnityEngine.Random.Range(-1.2f, 1.2f));
            // Parenting to elevatorTransform makes the item move with the ship.
            var go = UnityEngine.Object.Instantiate(prefabItem.spawnPrefab, pos, Quaternion.identity, s.elevatorTransform);
            var grab = go.GetComponent<GrabbableObject>();
            if (grab != null)
            {
                // Marks the item as already inside the ship room and elevator, with fallTime 0.
                grab.fallTime = 0f;
                grab.isInShipRoom = true;
                grab.isInElevator = true;
            }
            var netObj = go.GetComponent<Unity.Netcode.NetworkObject>();
            // A prefab without a NetworkObject cannot be replicated, so the local copy is
            // destroyed and nothing is recorded.
            if (netObj == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Spawn(false) spawns the object with destroyWithScene set to false. The id is
            // recorded after the spawn, since NetworkObjectId is assigned when the object spawns.
            netObj.Spawn(false);
            _purchasedItems.Add(netObj.NetworkObjectId);
        }

        // ------------- client side: shared state -------------

        public static void ApplyRemoteState(int survPoints, int dirPoints, int[] survCounts, int[] dirCounts, int slowUsed, int possessionsUsed,
            ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted)
        {
            // The host's values replace the local ones outright.
            SurvivorPoints = survPoints;
            DirectorPoints = dirPoints;
            SlowUsedToday = slowUsed;
            PossessionsUsed = possessionsUsed;
            // Copies up to the shorter of each table and array. Entries past a short array keep
            // their old values, and extra entries in a long array are ignored.
            for (int i = 0; i < SurvivorUpgradeCount && i < survCounts.Length; i++)
            {
                _survCounts[i] = survCounts[i];
            }
            for (int i = 0; i < DirectorUpgradeCount && i < dirCounts.Length; i++)
            {
                _dirCounts[i] = dirCounts[i];
            }
            ShowFeedback(buyerClientId, side, boughtId, pointsGranted);
        }

        public static void ShowFeedback(ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted)
        {
            if (DirectorManager.IsRoundActive)
            {
                // The enemy catalogue is rebuilt on every state update that arrives during a
                // round, whether or not anything was bought.
                DirectorManager.RebuildEnemyCatalog();
            }
            // An id in range shows the purchase toast. An id of -1 with points granted shows the
            // points tip. Any other update shows nothing.
            if (boughtId >= 0 && boughtId < UpgradeCount(side))
            {
                var info = GetInfo(side, boughtId);
                string whoTag;
                if (side == UpgradeSide.Director)
                {
                    whoTag = "The director";
                }
                else
                {
                    whoTag = "A survivor";
                    // A survivor purchase is named after the player whose actualClientId matches
                    // the buyer. If none matches, the generic label stays.
                    foreach (var p in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
                    {
                        if (p != null && p.actualClientId == buyerClientId)
                        {
                            whoTag = p.playerUsername;
                        }
                    }
                }
                DirectorUI.ShowToast(whoTag + " bought " + info.Name, false);
            }
            else if (pointsGranted > 0)
            {
                // The tip shows the local side's total, so survivors and the director each see
                // their own bank.
                int mine = GetPoints(LocalSide);
                HUDManager.Instance?.DisplayTip("UPGRADE POINTS", "+" + pointsGranted + "  ·  " + mine + " to spend in the shop [" +
                    ConfigManager.MenuKey.Value + "]");
            }
        }

        /// <summary>
        /// Wipes local state with no broadcast. Clearing _forcedWeather and then applying it gives
        /// every forced level its saved original weather back.
        /// </summary>
        public static void ResetLocal()
        {
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SurvivorPoints = 0;
            DirectorPoints = 0;
            SlowUsedToday = 0;
            PossessionsUsed = 0;
            _purchasedItems.Clear();
            _forcedWeather.Clear();
            ApplyForcedWeatherLocal();
        }

        // ------------- client-side: continuous effects -------------

        public static void TickLocal()
        {
            var p = StartOfRound.Instance?.localPlayerController;
            if (p == null)
            {
                return;
            }
            // Speed changes apply only to survivors in an active match. The director keeps or gets
            // back the base speed.
            bool isSurvivor = EffectsActive && IsLocalSurvivor;

            if (_baseMoveSpeed < 0f)
            {
                // capture the vanilla movement speed once
                _baseMoveSpeed = p.movementSpeed;
            }
            bool slowed = isSurvivor && Time.time < _slowUntil;
            if (isSurvivor)
            {
                // Speed bonuses add up per purchase and the slow multiplies the result: a 0.1
                // bonus bought twice gives 1.2, and under a 0.4 slow that becomes 1.2 × 0.6 = 0.72
                // of the base.
                float mult = 1f + ConfigManager.EffectiveShopMoveSpeedBonus * Count(SurvivorUpgrade.MoveSpeed);
                if (slowed)
                {
                    mult *= _slowFactor;
                }
                p.movementSpeed = _baseMoveSpeed * mult;
                _statsModified = true;
            }
            else if (_statsModified)
            {
                p.movementSpeed = _baseMoveSpeed;
                _statsModified = false;
            }

            LockTerminalCredits();

            float reduction = Mathf.Clamp01(ConfigManager.EffectiveShopWeightReduction);
            // The weight factor compounds per Featherweight purchase: a 0.2 reduction bought twice
            // gives 0.8² = 0.64. Items are reweighted and the carried weight recomputed only when
            // the factor changes.
            float weightFactor = EffectsActive ? Mathf.Pow(1f - reduction, Count(SurvivorUpgrade.LightScrap)) : 1f;
            if (!Mathf.Approximately(weightFactor, _appliedWeightFactor))
            {
                ApplyScrapWeight(weightFactor);
                RecomputeCarryWeight(p);
            }
        }

        // while a match lasts, the terminal credits stay at 0; when it is over,
        // the saved amount is restored.
        private static void LockTerminalCredits()
        {
            if (_terminal == null)
            {
                // The terminal is searched for on each tick until one is found, then cached.
                _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            }
            if (_terminal == null)
            {
                return;
            }
            if (EffectsActive)
            {
                // On the first active tick the credits are saved, and after that any nonzero value
                // is set back to 0 on every tick. On the first inactive tick the saved amount is
                // restored.
                if (!_creditsSaved)
                {
                    _savedCredits = _terminal.groupCredits;
                    _creditsSaved = true;
                }
                if (_terminal.groupCredits != 0)
                {
                    _terminal.groupCredits = 0;
                }
            }
            else if (_creditsSaved)
            {
                _terminal.groupCredits = _savedCredits;
                _creditsSaved = false;
            }
        }

        private static void ApplyScrapWeight(float factor)
        {
            var list = StartOfRound.Instance?.allItemsList?.itemsList;
            if (list == null)
            {
                return;
            }
            foreach (var item in list)
            {
                // Only scrap is reweighted. Other items keep their weight.
                if (item == null || !item.isScrap)
                {
                    continue;
                }
                float orig;
                if (!_originalWeights.TryGetValue(item, out orig))
                {
                    orig = item.weight;
                    _originalWeights[item] = orig;
                }
                // Only the part above 1 is scaled, so the weight never drops below 1: an original
                // of 1.5 with factor 0.64 becomes 1 + 0.5 × 0.64 = 1.32.
                item.weight = 1f + Mathf.Max(0f, orig - 1f) * factor;
            }
            // TickLocal compares this value to skip passes when the factor has not changed.
            _appliedWeightFactor = factor;
        }

        // changing the item weights does not update the weight of what the player
        // already carries: recompute it from the held items.
        private static void RecomputeCarryWeight(PlayerControllerB player)
        {
            if (player == null || player.ItemSlots == null)
            {
                return;
            }
            // Starts at 1 and adds each held item's weight above 1, clamped to 0..10 per item:
            // items of 1.32 and 1.2 give 1 + 0.32 + 0.2 = 1.52.
            float w = 1f;
            foreach (var slot in player.ItemSlots)
            {
                if (slot != null && slot.itemProperties != null)
                {
                    w += Mathf.Clamp(slot.itemProperties.weight - 1f, 0f, 10f);
                }
            }
            player.carryWeight = w;
        }

        // ------------- Harmony patches -------------

        public static void ApplyPatches(Harmony harmony)
        {
            // Each patch is applied on its own through TryPatch, so a missing or failing target
            // turns off only the upgrade that needs it.
            TryPatch(harmony, typeof(PlayerControllerB), "DamagePlayer", "PrefixDamagePlayer", null);
            TryPatch(harmony, typeof(PlayerControllerB), "KillPlayer", "PrefixKillPlayer", null);
            TryPatch(harmony, typeof(RoundManager), "SpawnScrapInLevel", "PrefixSpawnScrap", "PostfixSpawnScrap");
            TryPatch(harmony, typeof(RoundManager), "SpawnMapObjects", "PrefixSpawnMapObjects", "PostfixSpawnMapObjects");
            TryPatch(harmony, typeof(StartOfRound), "SetPlanetsWeather", null, "PostfixSetPlanetsWeather");
            TryPatch(harmony, typeof(Shovel), "HitShovel", "PrefixHitShovel", null);
        }

        private static void TryPatch(Harmony harmony, Type type, string methodName, string prefix, string postfix)
        {
            try
            {
                // The game method is looked up by name, and the prefix and postfix by name on
                // UpgradeManager. A null name means no patch of that kind.
                var original = AccessTools.Method(type, methodName);
                if (original == null)
                {
                    Plugin.Log.LogWarning("[Shop] " + type.Name + "." + methodName + " not found: related upgrade disabled.");
                    return;
                }
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(UpgradeManager), prefix)) : null;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(UpgradeManager), postfix)) : null;
                harmony.Patch(original, prefix: pre, postfix: post);
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so the remaining patches are still applied.
                Plugin.Log.LogError("[Shop] Failed to patch " + type.Name + "." + methodName + ": " + e.Message);
            }
        }

        private static bool IsSurvivorInMatch(PlayerControllerB player)
        {
            // A player counts as a survivor here only while a match is active and they are not the
            // director.
            return EffectsActive && player != null && player.actualClientId != DirectorManager.DirectorClientId;
        }

        private static bool TryGetCause(object[] args, out CauseOfDeath cause)
        {
            // Finds the first CauseOfDeath among the arguments wherever it sits, so the check does
            // not depend on parameter order. Without one, cause is 0 and the result is false.
            cause = 0;
            if (args != null)
            {
                foreach (var a in args)
                {
                    if (a is CauseOfDeath c)
                    {
                        cause = c;
                        return true;
                    }
                }
            }
            return false;
        }

        // 'Armored': explosions, bullets and falls
        private static bool IsImmuneCause(CauseOfDeath cause)
        {
            // Nothing is immune without at least one Armored purchase. With one, Blast, Gunshots
            // and Gravity are immune.
            if (Count(SurvivorUpgrade.DamageImmunity) <= 0)
            {
                return false;
            }
            switch (cause)
            {
                case CauseOfDeath.Blast:
                case CauseOfDeath.Gunshots:
                    return true;
                default:
                    return cause == CauseOfDeath.Gravity;
            }
        }

        // monster cause = anything that is not an environmental cause
        private static bool IsMonsterCause(CauseOfDeath cause)
        {
            // Only the causes listed here count as environmental. Every other value, including
            // ones not listed, counts as a monster cause for Bloodlust.
            switch (cause)
            {
                case CauseOfDeath.Gravity:
                case CauseOfDeath.Blast:
                case CauseOfDeath.Suffocation:
                case CauseOfDeath.Gunshots:
                case CauseOfDeath.Drowning:
                case CauseOfDeath.Abandoned:
                case CauseOfDeath.Electrocution:
                    return false;
                default:
                    return true;
            }
        }

        // an immune cause skips the death
        public static bool PrefixKillPlayer(PlayerControllerB __instance, object[] __args)
        {
            // A false return from a Harmony prefix skips KillPlayer. Directors, players outside a
            // match and kills with no cause argument go ahead unchanged.
            if (!IsSurvivorInMatch(__instance))
            {
                return true;
            }
            return !TryGetCause(__args, out var cause) || !IsImmuneCause(cause);
        }

        // 'Heavy swing': +1, +3, +5, ... per purchase
        public static void PrefixHitShovel(Shovel __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Traverse reads the private field by name. If it is missing, the hit runs unmodified.
            var tr = Traverse.Create(__instance).Field("shovelHitForce");
            if (!tr.FieldExists())
            {
                return;
            }
            int id = __instance.GetInstanceID();
            int baseForce;
            // The base force is captured on each shovel's first patched hit and reused after that.
            // The field is set to base plus bonus on every hit, so the bonus never piles up on the
            // last value. Entries are never removed.
            if (!_shovelBaseForce.TryGetValue(id, out baseForce))
            {
                baseForce = tr.GetValue<int>();
                _shovelBaseForce[id] = baseForce;
            }
            // The bonus applies only while a survivor in a match holds the shovel. Otherwise the
            // field goes back to its base.
            int bonus = IsSurvivorInMatch(__instance.playerHeldBy) ? ShovelDamageBonus : 0;
            tr.SetValue(baseForce + bonus);
        }

        public static bool PrefixDamagePlayer(PlayerControllerB __instance, object[] __args)
        {
            if (!IsSurvivorInMatch(__instance))
            {
                return true;
            }
            bool hasCause = TryGetCause(__args, out var cause);
            // An Armored cause skips the damage entirely.
            if (hasCause && IsImmuneCause(cause))
            {
                return false;
            }
            // The first argument is treated as the damage amount. A non-int or non-positive value
            // passes through unchanged.
            if (__args == null || __args.Length == 0 || !(__args[0] is int damage) || damage <= 0)
            {
                return true;
            }
            // Bloodlust multiplies the damage and Tough divides it: 10 damage with one 0.5 Tough
            // purchase gives 10 / 1.5 ≈ 6.67, rounded to 7. Bloodlust applies when there is no
            // cause argument or the cause is not environmental.
            float mult = 1f;
            int monsterBuys = Count(DirectorUpgrade.MonsterDamage);
            if (monsterBuys > 0 && (!hasCause || IsMonsterCause(cause)))
            {
                mult *= 1f + ConfigManager.EffectiveDirMonsterDamageBonus * monsterBuys;
            }
            int healthBuys = Count(SurvivorUpgrade.Health);
            if (healthBuys > 0)
            {
                mult /= 1f + ConfigManager.EffectiveShopHealthBonus * healthBuys;
            }
            if (!Mathf.Approximately(mult, 1f))
            {
                // Writing into __args changes the argument the original method receives. The
                // result is at least 1, so scaled damage never disappears, and the value is left
                // alone when the multiplier is about 1.
                __args[0] = Mathf.Max(1, Mathf.RoundToInt(damage * mult));
            }
            return true;
        }

        // 'Rich moons': the extra amount applies only during the spawn pass of the current moon.
        public static void PrefixSpawnScrap()
        {
            // Extra spawns are the config value times the purchases, added to both minScrap and
            // maxScrap of the current level.
            int extra = ConfigManager.EffectiveShopExtraScrap * Count(SurvivorUpgrade.ExtraScrap);
            var level = RoundManager.Instance?.currentLevel;
            if (extra <= 0 || level == null)
            {
                return;
            }
            // The originals are saved before the raise so the postfix can put them back once this
            // spawn pass ends.
            _origMinScrap = level.minScrap;
            _origMaxScrap = level.maxScrap;
            level.minScrap += extra;
            level.maxScrap += extra;
            Plugin.Log.LogInfo("[Shop] +" + extra + " scrap spawns on this moon.");
        }

        public static void PostfixSpawnScrap()
        {
            var level = RoundManager.Instance?.currentLevel;
            // Restores only when the prefix changed the range, which the sentinel tells.
            if (level == null || _origMinScrap == int.MinValue)
            {
                return;
            }
            level.minScrap = _origMinScrap;
            level.maxScrap = _origMaxScrap;
            _origMinScrap = int.MinValue;
            _origMaxScrap = int.MinValue;
        }

        // 'Booby traps': the numberToSpawn curve of each map object is scaled during this
        // moon's spawn pass, then restored. Neutral unless the upgrade is bought.
        public static void PrefixSpawnMapObjects()
        {
            // The list is cleared first, so the postfix never restores pairs left from an earlier
            // pass.
            _savedTrapCurves.Clear();
            int n = Count(DirectorUpgrade.ExtraTraps);
            var level = RoundManager.Instance?.currentLevel;
            if (n <= 0 || level == null || level.spawnableMapObjects == null)
            {
                return;
            }
            // The factor grows linearly: a 0.5 bonus bought twice gives 1 + 0.5 × 2 = 2.
            float factor = 1f + Mathf.Max(0f, ConfigManager.EffectiveDirExtraTraps) * n;
            foreach (var so in level.spawnableMapObjects)
            {
                if (so == null || so.numberToSpawn == null)
                {
                    continue;
                }
                // The original curve object is kept and a new scaled curve is assigned, so the
                // original is never changed and can be put back as it was.
                _savedTrapCurves.Add(new KeyValuePair<SpawnableMapObject, AnimationCurve>(so, so.numberToSpawn));
                so.numberToSpawn = ScaleCurve(so.numberToSpawn, factor);
            }
            Plugin.Log.LogInfo("[Shop] Traps x" + factor.ToString("0.00") + " on this moon.");
        }

        public static void PostfixSpawnMapObjects()
        {
            // Puts every original curve back, skipping map objects that no longer exist.
            foreach (var kv in _savedTrapCurves)
            {
                if (kv.Key != null)
                {
                    kv.Key.numberToSpawn = kv.Value;
                }
            }
            _savedTrapCurves.Clear();
        }

        private static AnimationCurve ScaleCurve(AnimationCurve curve, float factor)
        {
            // AnimationCurve.keys returns a copy, so the original is not touched. Values and
            // tangents are scaled by the same factor, which stretches the whole curve vertically:
            // a key of 3 becomes 6 at factor 2. The wrap modes are copied to keep the behaviour
            // outside the key range.
            var keys = curve.keys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].value *= factor;
                keys[i].inTangent *= factor;
                keys[i].outTangent *= factor;
            }
            var scaled = new AnimationCurve(keys);
            scaled.preWrapMode = curve.preWrapMode;
            scaled.postWrapMode = curve.postWrapMode;
            return scaled;
        }
    }
}
