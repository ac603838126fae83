/*
 * A host-run upgrade shop for two sides, survivors and the director. The host holds both point
 * pools and the per-upgrade purchase counts, checks and applies each purchase in ServerHandleBuy,
 * then sends the whole state, which clients copy in ApplyRemoteState. Effects never hold their own
 * copy of the counts: they read them through Count, which returns zero outside a match. TickLocal
 * applies speed and scrap weight on each client. Harmony prefixes and postfixes, installed once
 * through ApplyPatches, change damage, scrap count, trap curves and planet weather. The host keeps
 * the forced weather in step with the BadWeather count after every reset, purchase and game
 * weather roll.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

using Random = UnityEngine.Random;

namespace LethalDirector
{
    /// <summary>
    /// Effets de la boutique LethalDirector (hôte autoritaire pour toute la partie).
    ///
    /// L'hôte distribue une fois par quota des points d'amélioration aux DEUX camps. Chacun dépense
    /// ses propres points pour ses propres améliorations :
    /// - SURVIVANTS : valeur des scraps, vitesse de déplacement, fusil livré au vaisseau,
    ///   immunité (explosions, balles, chutes), vie (dégâts subis réduits), jetpack livré,
    ///   scraps en plus sur chaque lune, kit utilitaire livré, scraps plus légers.
    /// - DIRECTEUR (hôte) : meilleur taux de crédits, dégâts des mobs, crédits de départ, trappes et
    ///   mobs moins chers, mobs gratuits à midi, quota plus élevé, capacité de ralentissement
    ///   quotidienne, météos mauvaises permanentes (pluie/tempête/inondation), pièges multipliés.
    ///
    /// Achat rejeté hors du vaisseau, sans les points nécessaires ou pour l'autre camp.
    /// </summary>
    public static class UpgradeManager
    {
        // ================= definitions =================

        public const int SurvivorUpgradeCount = 9;
        /// <summary>
        /// These two sizes fix the length of the count arrays, so any upgrade id must stay below
        /// the count for its side.
        /// </summary>
        public const int DirectorUpgradeCount = 10;

        // counts par camp : par id (SurvivorUpgrade / DirectorUpgrade)
        private static readonly int[] _survCounts = new int[SurvivorUpgradeCount];
        /// <summary>
        /// Indexed by the upgrade enum cast to int. The host changes these arrays directly, and
        /// clients overwrite them whenever ApplyRemoteState runs.
        /// </summary>
        private static readonly int[] _dirCounts = new int[DirectorUpgradeCount];

        /// <summary>
        /// Network object ids of items spawned by purchases. SpawnItemInShip fills this set, and it
        /// only runs on the host's purchase path.
        /// </summary>
        private static readonly HashSet<ulong> _purchasedItems = new HashSet<ulong>();
        /// <summary>
        /// Cleared by OnDayStartedHost and set by TickHostRound, so the noon spawn fires at most
        /// once per day.
        /// </summary>
        private static bool _noonSpawnDone;
        /// <summary>
        /// Time.time at which the local slow ends. The value -1 means no slow, since Time.time is
        /// never negative.
        /// </summary>
        private static float _slowUntil = -1f;
        /// <summary>
        /// Speed multiplier while slowed, stored as 1 - amount. For example, an amount of 0.3 gives
        /// 0.7.
        /// </summary>
        private static float _slowFactor = 1f;
        /// <summary>
        /// Maps a level index to its forced bad weather. It stays empty while the director owns no
        /// BadWeather level.
        /// </summary>
        private static readonly Dictionary<int, LevelWeatherType> _forcedWeather = new();
        /// <summary>
        /// Each level's weather from before it was first forced. A key exists only while that level
        /// is overridden, so the original can be put back later.
        /// </summary>
        private static readonly Dictionary<int, LevelWeatherType> _originalWeather = new();
        /// <summary>
        /// The weather types that count as bad. Candidates for forcing are taken only from this
        /// set.
        /// </summary>
        private static readonly LevelWeatherType[] BadWeathers = { LevelWeatherType.Stormy, LevelWeatherType.Rainy, LevelWeatherType.Flooded };

        // hôte : points d'amélioration de chaque camp
        public static int SurvivorPoints { get; private set; }
        /// <summary>
        /// The host owns these values. Clients only receive them through ApplyRemoteState.
        /// </summary>
        public static int DirectorPoints { get; private set; }
        // capacité de ralentissement utilisée aujourd'hui (directeur)
        public static int SlowUsedToday { get; private set; }

        // nom et description d'une amélioration
        public struct UpgradeInfo
        {
            public string Name;
            public string Description;
        }

        /// <summary>
        /// Turns a fraction into a rounded percent label, e.g. 0.25 becomes "25%".
        /// </summary>
        private static string Pct(float v) => $"{Mathf.RoundToInt(v * 100f)}%";

        public static int UpgradeCount(UpgradeSide side) =>
            side == UpgradeSide.Survivor ? SurvivorUpgradeCount : DirectorUpgradeCount;

        /// <summary>
        /// The id is cast to the enum with no range check. An unknown value falls to the default
        /// arm and shows its enum name with an empty description.
        /// </summary>
        public static UpgradeInfo GetInfo(UpgradeSide side, int id) =>
            side == UpgradeSide.Survivor ? GetInfo((SurvivorUpgrade)id) : GetInfo((DirectorUpgrade)id);

        /// <summary>
        /// The text is built from the live effective config on each call. The numbers shown are the
        /// bonus for one level, not the total owned.
        /// </summary>
        public static UpgradeInfo GetInfo(SurvivorUpgrade up) => up switch
        {
            SurvivorUpgrade.ScrapValue => Info("Appraiser", "+" + Pct(ConfigManager.EffectiveShopScrapValueBonus) + " scrap value delivered to the quota"),
            SurvivorUpgrade.MoveSpeed => Info("Quick feet", "+" + Pct(ConfigManager.EffectiveShopMoveSpeedBonus) + " movement speed"),
            SurvivorUpgrade.ShotgunKit => Info("Shotgun", "A shotgun and 2 shells, delivered to the ship"),
            SurvivorUpgrade.DamageImmunity => Info("Armored", "Immune to explosions, bullets and fall damage"),
            SurvivorUpgrade.Health => Info("Tough", "+" + Pct(ConfigManager.EffectiveShopHealthBonus) + " health (damage taken reduced)"),
            SurvivorUpgrade.Jetpack => Info("Jetpack", "A jetpack, delivered to the ship"),
            SurvivorUpgrade.ExtraScrap => Info("Rich moons", $"+{ConfigManager.EffectiveShopExtraScrap} scrap spawns on every moon"),
            SurvivorUpgrade.UtilityKit => Info("Utility kit", "2 stun grenades, a shovel and a pro flashlight"),
            SurvivorUpgrade.LightScrap => Info("Featherweight", "Scrap weighs " + Pct(ConfigManager.EffectiveShopWeightReduction) + " less"),
            _ => Info(up.ToString(), string.Empty)
        };

        /// <summary>
        /// Same as the survivor list. The Molasses text also shows the bound slow key and the
        /// duration, with at most one decimal.
        /// </summary>
        public static UpgradeInfo GetInfo(DirectorUpgrade up) => up switch
        {
            DirectorUpgrade.CreditGain => Info("Funding", "+" + Pct(ConfigManager.EffectiveDirCreditGainBonus) + " credit gain"),
            DirectorUpgrade.MonsterDamage => Info("Bloodlust", "+" + Pct(ConfigManager.EffectiveDirMonsterDamageBonus) + " monster damage"),
            DirectorUpgrade.StartCredits => Info("Head start", $"Start every day with +{ConfigManager.EffectiveDirStartCredits} credits"),
            DirectorUpgrade.CheapTricks => Info("Saboteur", "Tricks cost " + Pct(ConfigManager.EffectiveDirTrickDiscount) + " less"),
            DirectorUpgrade.CheapMonsters => Info("Wholesale", "Monsters cost " + Pct(ConfigManager.EffectiveDirMonsterDiscount) + " less"),
            DirectorUpgrade.NoonSpawn => Info("High noon", $"At 12 PM, {ConfigManager.EffectiveDirNoonSpawnCount} free random monster(s) spawn"),
            DirectorUpgrade.QuotaIncrease => Info("Greedy company", $"+{ConfigManager.EffectiveDirQuotaIncrease} to the survivors' quota"),
            DirectorUpgrade.SlowAbility => Info("Molasses", $"[{ConfigManager.SlowKey.Value}] slows survivors by {Pct(ConfigManager.EffectiveDirSlowAmount)} for {ConfigManager.EffectiveDirSlowDuration:0.#}s, once per day"),
            DirectorUpgrade.BadWeather => Info("Bad omen", "Every moon is always stormy, rainy or flooded"),
            DirectorUpgrade.ExtraTraps => Info("Booby traps", "+" + Pct(ConfigManager.EffectiveDirExtraTraps) + " turrets, landmines and spike traps"),
            _ => Info(up.ToString(), string.Empty)
        };

        private static UpgradeInfo Info(string name, string desc) => new UpgradeInfo { Name = name, Description = desc };

        // ================= points et niveaux =================

        public static int GetPoints(UpgradeSide side) => side == UpgradeSide.Survivor ? SurvivorPoints : DirectorPoints;

        /// <summary>
        /// No bounds check here. Callers must pass an id below UpgradeCount(side), or the array
        /// index throws.
        /// </summary>
        public static int GetCount(UpgradeSide side, int id) =>
            side == UpgradeSide.Survivor ? _survCounts[id] : _dirCounts[id];

        /// <summary>
        /// These return clones, so a caller (for example a sender or the UI) can't change the live
        /// counts.
        /// </summary>
        public static int[] SurvivorCountsCopy() => (int[])_survCounts.Clone();
        public static int[] DirectorCountsCopy() => (int[])_dirCounts.Clone();

        // === helpers d'effets (neutralisés hors match, mais les counts restent affichés) ===

        /// <summary>Les effets en jeu ne s'appliquent que pendant une partie réelle.</summary>
        public static bool EffectsActive => MatchManager.IsMatchActive;
        /// <summary>
        /// The counts are kept when no match is running, so the shop can still show them, but every
        /// effect reads 0 here.
        /// </summary>
        public static int Count(SurvivorUpgrade up) => EffectsActive ? _survCounts[(int)up] : 0;
        public static int Count(DirectorUpgrade up) => EffectsActive ? _dirCounts[(int)up] : 0;
        /// <summary>
        /// A negative configured cost is clamped to 0, so a purchase can never add points.
        /// </summary>
        public static int ItemCost => Mathf.Max(0, ConfigManager.EffectiveShopItemCost);

        public static bool IsLocalSurvivor
        {
            get
            {
                // Null when the round or local player doesn't exist yet.
                var me = StartOfRound.Instance?.localPlayerController;
                // The local player is a survivor only if one exists and is not the director's
                // client. With no player this is false, so LocalSide then reports Director.
                return me != null && me.actualClientId != DirectorManager.DirectorClientId;
            }
        }

        /// <summary>Camp du joueur local : survivant ou directeur.</summary>
        public static UpgradeSide LocalSide => IsLocalSurvivor ? UpgradeSide.Survivor : UpgradeSide.Director;

        /// <summary>Boutique ouverte : en vaisseau, en match.</summary>
        public static bool CanShopNow()
        {
            var round = StartOfRound.Instance;
            // Purchases are allowed only during a match while the ship is in orbit phase, not on a
            // moon.
            return MatchManager.IsMatchActive && round != null && round.inShipPhase;
        }

        // accesseurs pour les méthodes du directeur (effectifs)
        public static float DirectorCreditMultiplier => 1f + ConfigManager.EffectiveDirCreditGainBonus * Count(DirectorUpgrade.CreditGain);
        /// <summary>
        /// Linear: 50 credits per level with 3 levels gives 150.
        /// </summary>
        public static int DirectorStartCredits => ConfigManager.EffectiveDirStartCredits * Count(DirectorUpgrade.StartCredits);
        /// <summary>
        /// Discounts compound per level. A discount of 0.2 with 2 levels gives 0.8^2 = 0.64, and 0
        /// levels gives 1. Clamp01 keeps the base between 0 and 1, so the multiplier is never
        /// negative.
        /// </summary>
        public static float TrickCostMultiplier => Mathf.Pow(1f - Mathf.Clamp01(ConfigManager.EffectiveDirTrickDiscount), Count(DirectorUpgrade.CheapTricks));
        /// <summary>
        /// Same compounding as tricks. A discount of 0.5 with 3 levels gives 0.125.
        /// </summary>
        public static float MonsterCostMultiplier => Mathf.Pow(1f - Mathf.Clamp01(ConfigManager.EffectiveDirMonsterDiscount), Count(DirectorUpgrade.CheapMonsters));

        /// <summary>Utilisations restantes de la capacité de ralentissement aujourd'hui.</summary>
        public static int SlowUsesLeft => Mathf.Max(0, Count(DirectorUpgrade.SlowAbility) - SlowUsedToday);

        /// <summary>Objet acheté en boutique (exclu des invendus).</summary>
        public static bool IsPurchasedItem(ulong networkObjectId) => _purchasedItems.Contains(networkObjectId);

        // ================= cycle de partie (hôte) =================

        public static void ResetForMatchHost()
        {
            // Host only, since clients reset through ResetLocal. Points, counts, slow use and
            // purchased items all return to zero.
            if (!NetworkSync.IsHost) return;
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SurvivorPoints = 0;
            DirectorPoints = 0;
            SlowUsedToday = 0;
            _purchasedItems.Clear();
            // The counts are now zero, so this refresh empties the forced weather, restores the
            // stored originals and sends the empty weather table.
            RefreshForcedWeatherHost();
        }

        /// <summary>
        /// Nouveau quota : remise à zéro des améliorations des deux camps pour tout le monde. Les
        /// points acquis sont conservés.
        /// </summary>
        public static void ResetUpgradesForNewQuotaHost()
        {
            // Unlike ResetForMatchHost, points and the purchased item set are left as they are.
            if (!NetworkSync.IsHost) return;
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SlowUsedToday = 0;
            // This clears the forced weather, since the BadWeather count is now zero.
            RefreshForcedWeatherHost();
            // A buyer id of ulong.MaxValue with upgrade id -1 and 0 points marks a plain state
            // sync. ShowFeedback then shows neither a toast nor a tip.
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0);
        }

        /// <summary>Nouvelle journée : reset du noon-spawn et de la capacité de ralentissement.</summary>
        public static void OnDayStartedHost()
        {
            // Only runs during a match, so a day outside a match leaves _noonSpawnDone untouched.
            if (!NetworkSync.IsHost || !MatchManager.IsMatchActive) return;
            _noonSpawnDone = false;
            // The state is only sent when a slow was actually used, which avoids a sync every day.
            if (SlowUsedToday != 0)
            {
                SlowUsedToday = 0;
                NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0);
            }
        }

        /// <summary>Le quota N rapporte N × points par jour à chacun des deux camps.</summary>
        public static void GrantDailyPointsHost(int quotaNumber)
        {
            if (!NetworkSync.IsHost || !MatchManager.IsMatchActive) return;
            // Points grow with the quota number. Quota 3 at 2 points per day gives 6, and a
            // negative product is clamped to 0.
            int pts = Mathf.Max(0, quotaNumber * ConfigManager.EffectiveShopPointsPerDay);
            if (pts <= 0) return;
            // Both sides get exactly the same amount.
            SurvivorPoints += pts;
            DirectorPoints += pts;
            Plugin.Log.LogInfo($"[Shop] +{pts} point(s) for each side (survivors {SurvivorPoints}, director {DirectorPoints}).");
            // A positive pointsGranted makes each client show the upgrade points tip.
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, pts);
        }

        // ================= achat (hôte autoritaire) =================

        public static void ServerHandleBuy(ulong buyerClientId, UpgradeSide side, int upgradeId)
        {
            // Invalid requests return without any reply, so the buyer's client just sees no
            // change.
            if (!NetworkSync.IsHost || !CanShopNow()) return;
            // This range check is what keeps the array writes below in bounds.
            if (upgradeId < 0 || upgradeId >= UpgradeCount(side)) return;
            // chaque camp n'achète que ses propres améliorations
            bool senderIsDirector = buyerClientId == DirectorManager.DirectorClientId;
            if (side == UpgradeSide.Director && !senderIsDirector) return;
            if (side == UpgradeSide.Survivor && senderIsDirector) return;

            // Every upgrade and every level costs the same flat price.
            int cost = ItemCost;
            if (GetPoints(side) < cost) return;

            if (side == UpgradeSide.Survivor)
            {
                SurvivorPoints -= cost;
                // The count goes up before the purchase is applied, so effects like BadWeather
                // already see the new level when they refresh.
                _survCounts[upgradeId]++;
                ApplySurvivorPurchaseHost((SurvivorUpgrade)upgradeId);
            }
            else
            {
                DirectorPoints -= cost;
                _dirCounts[upgradeId]++;
                ApplyDirectorPurchaseHost((DirectorUpgrade)upgradeId);
            }

            Plugin.Log.LogInfo($"[Shop] {side} bought {GetInfo(side, upgradeId).Name} (x{GetCount(side, upgradeId)}).");
            // Sending the buyer and upgrade id makes every client show a "bought" toast.
            NetworkSync.BroadcastUpgradeState(buyerClientId, side, upgradeId, 0);
        }

        /// <summary>
        /// Only item upgrades need work at purchase time. The other survivor upgrades take effect
        /// wherever Count is read.
        /// </summary>
        private static void ApplySurvivorPurchaseHost(SurvivorUpgrade up)
        {
            switch (up)
            {
                case SurvivorUpgrade.ShotgunKit:
                    SpawnItemInShip("Shotgun");
                    // Names are tried in order: an exact match on any name wins first, then a
                    // substring match.
                    SpawnItemInShip("Ammo", "Shotgun shell", "Shell");
                    SpawnItemInShip("Ammo", "Shotgun shell", "Shell"); // 2 boîtes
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

        /// <summary>
        /// Only these two upgrades act at once. The rest are read through Count when their effect
        /// runs.
        /// </summary>
        private static void ApplyDirectorPurchaseHost(DirectorUpgrade up)
        {
            switch (up)
            {
                case DirectorUpgrade.QuotaIncrease:
                    var time = TimeOfDay.Instance;
                    if (time != null)
                    {
                        // profitQuota is raised right away. ResetUpgradesForNewQuotaHost never
                        // lowers it again.
                        time.profitQuota += Mathf.Max(0, ConfigManager.EffectiveDirQuotaIncrease);
                        // A match state broadcast sends the new quota to clients.
                        NetworkSync.BroadcastMatchState(false, false, 0); // sync du quota
                    }
                    break;
                case DirectorUpgrade.BadWeather:
                    // The count has already gone up, so the refresh rolls and sends bad weather
                    // for every timed planet.
                    RefreshForcedWeatherHost();
                    break;
            }
        }

        /// <summary>Tick hôte pendant la journée : une fois à midi, spawn gratuit du noon-spawn.</summary>
        public static void TickHostRound()
        {
            // The _noonSpawnDone flag stops repeat spawns after the first tick at or past noon.
            if (!NetworkSync.IsHost || !EffectsActive || _noonSpawnDone) return;
            // Any hour of 12 or later triggers. If ticking starts in the afternoon, the spawn
            // happens on the first tick.
            if (DirectorManager.CurrentHour24 < 12) return;
            // The flag is set even when no spawn is due, so a NoonSpawn bought later that day
            // can't fire until the next day.
            _noonSpawnDone = true;
            // The total is levels times the per-level count. With 2 levels and 3 per level, 6 free
            // monsters spawn.
            int noon = Count(DirectorUpgrade.NoonSpawn) * Mathf.Max(0, ConfigManager.EffectiveDirNoonSpawnCount);
            for (int i = 0; i < noon; i++)
                DirectorManager.ServerSpawnRandomFree();
            if (noon > 0) Plugin.Log.LogInfo($"[Shop] High noon: {noon} free monster(s).");
        }

        // ================= capacité de ralentissement =================

        /// <summary>Utilisation de la capacité de ralentissement (directeur) : consomme une utilisation du jour et ralentit les survivants.</summary>
        public static void RequestSlow()
        {
            // A client-side pre-check on the synced counts that only picks the message. The host
            // checks again in ServerHandleSlow.
            if (SlowUsesLeft <= 0)
            {
                DirectorUI.ShowToast(Count(DirectorUpgrade.SlowAbility) > 0 ? "Slow already used today" : "Buy 'Molasses' in the shop to slow survivors", true);
                return;
            }
            NetworkSync.RequestSlow();
        }

        /// <summary>Hôte : une utilisation par jour — ralentit TOUS les survivants (lui compris s'il en est un).</summary>
        public static void ServerHandleSlow(ulong senderClientId)
        {
            // Only the director's client may slow, and only while a director is active.
            if (!NetworkSync.IsHost || !DirectorManager.IsDirectorActive) return;
            if (senderClientId != DirectorManager.DirectorClientId) return;
            if (SlowUsesLeft <= 0) return;
            // The use is counted before the broadcasts, so the state sent afterwards already shows
            // it.
            SlowUsedToday++;
            // Duration is at least 0.5s. The amount is clamped to 0..1, so the slowed speed factor
            // 1 - amount stays between 0 and 1.
            float duration = Mathf.Max(0.5f, ConfigManager.EffectiveDirSlowDuration);
            float amount = Mathf.Clamp01(ConfigManager.EffectiveDirSlowAmount);
            NetworkSync.BroadcastSlow(duration, amount);
            // Side Director with id -1 is a pure sync. It updates SlowUsesLeft everywhere and
            // shows no toast.
            NetworkSync.BroadcastUpgradeState(ulong.MaxValue, UpgradeSide.Director, -1, 0);
        }

        /// <summary>
        /// Runs on every client. Only a survivor records the slow, which TickLocal then applies to
        /// movement speed.
        /// </summary>
        public static void ApplySlowLocal(float duration, float amount)
        {
            if (IsLocalSurvivor)
            {
                // A new slow replaces the end time instead of adding to it.
                _slowUntil = Time.time + duration;
                _slowFactor = 1f - amount;
                DirectorUI.ShowToast($"You are slowed for {duration:0.#}s!", true);
            }
            else DirectorUI.ShowToast($"Survivors slowed for {duration:0.#}s", false);
        }

        // ================= météo mauvaise permanente (bad weather) =================

        /// <summary>
        /// Hôte : tire une météo "mauvaise" par planète parmi les météos possibles de la planète
        /// (randomWeathers), pluie par défaut.
        /// </summary>
        public static void RefreshForcedWeatherHost()
        {
            if (!NetworkSync.IsHost) return;
            // Cleared first, so with no BadWeather level the table stays empty and the apply step
            // below restores every level.
            _forcedWeather.Clear();
            var levels = StartOfRound.Instance?.levels;
            if (levels != null && Count(DirectorUpgrade.BadWeather) > 0)
            {
                for (int i = 0; i < levels.Length; i++)
                {
                    var level = levels[i];
                    // Levels whose planetHasTime is false are never forced.
                    if (level == null || !level.planetHasTime) continue;
                    var candidates = new List<LevelWeatherType>();
                    if (level.randomWeathers != null)
                        foreach (var rw in level.randomWeathers)
                        {
                            if (rw == null) continue;
                            // Only bad weathers the planet can roll on its own qualify, each added
                            // once.
                            if (Array.IndexOf(BadWeathers, rw.weatherType) >= 0 && !candidates.Contains(rw.weatherType))
                                candidates.Add(rw.weatherType);
                        }
                    // With no qualifying weather, Rainy is used.
                    if (candidates.Count == 0) candidates.Add(LevelWeatherType.Rainy);
                    // The integer Random.Range excludes its upper bound, so every candidate can be
                    // drawn.
                    _forcedWeather[i] = candidates[Random.Range(0, candidates.Count)];
                }
            }
            ApplyForcedWeatherLocal();
            // Clients receive this table in SetForcedWeatherFromHost.
            NetworkSync.BroadcastWeather(_forcedWeather);
        }

        /// <summary>Client : applique le tirage reçu de l'hôte.</summary>
        public static void SetForcedWeatherFromHost(Dictionary<int, LevelWeatherType> forced)
        {
            // The received entries are copied into the local table instead of keeping the caller's
            // dictionary.
            _forcedWeather.Clear();
            foreach (var kv in forced) _forcedWeather[kv.Key] = kv.Value;
            ApplyForcedWeatherLocal();
        }

        /// <summary>
        /// Each level is either forced, or put back to its stored original once it is no longer in
        /// the forced table.
        /// </summary>
        private static void ApplyForcedWeatherLocal()
        {
            var levels = StartOfRound.Instance?.levels;
            if (levels == null) return;
            for (int i = 0; i < levels.Length; i++)
            {
                var level = levels[i];
                if (level == null) continue;
                if (_forcedWeather.TryGetValue(i, out var forcedW))
                {
                    // Only the first override records the original, so a later re-roll never
                    // stores a forced weather as the original.
                    if (!_originalWeather.ContainsKey(i)) _originalWeather[i] = level.currentWeather;
                    level.currentWeather = forcedW;
                }
                else if (_originalWeather.TryGetValue(i, out var original))
                {
                    level.currentWeather = original;
                    // The entry is removed after the restore, so a later apply won't restore it
                    // again.
                    _originalWeather.Remove(i);
                }
            }
        }

        /// <summary>Postfix SetPlanetsWeather : nouvelles météos du jeu, on repart d'un tirage propre.</summary>
        public static void PostfixSetPlanetsWeather()
        {
            // The game has just rolled new weather, so the stored originals are stale. The next
            // apply records the fresh ones as originals.
            _originalWeather.Clear();
            if (NetworkSync.IsHost) RefreshForcedWeatherHost();
            else ApplyForcedWeatherLocal();
        }

        // ================= helpers d'équipement / spawn sur le vaisseau =================

        private static Item FindItem(params string[] names)
        {
            // Two passes: an exact, case-insensitive name match across all names first, then a
            // substring match in the same name order.
            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null) return null;
            foreach (var name in names)
                foreach (var item in items)
                    if (item != null && string.Equals(item.itemName, name, StringComparison.OrdinalIgnoreCase))
                        return item;
            foreach (var name in names)
                foreach (var item in items)
                    if (item != null && item.itemName != null && item.itemName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return item;
            return null;
        }

        /// <summary>Spawn d'un item sur le vaisseau, comme une livraison (gravité, soulevable) ; objet tracké pour ne jamais finir dans la pile d'invendus.</summary>
        private static void SpawnItemInShip(params string[] names)
        {
            var round = StartOfRound.Instance;
            var item = FindItem(names);
            // A missing round, item or prefab only logs a warning, and the purchase's points stay
            // spent.
            if (round == null || item == null || item.spawnPrefab == null)
            {
                Plugin.Log.LogWarning("[Shop] Item '" + names[0] + "' not found: nothing delivered.");
                return;
            }
            // Spawns near the first player spawn point, or at the ship's elevator if there is
            // none, with a random horizontal offset of up to 1.2 and a lift of 0.6.
            Vector3 pos = (round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0
                              ? round.playerSpawnPositions[0].position
                              : round.elevatorTransform.position)
                          + new Vector3(Random.Range(-1.2f, 1.2f), 0.6f, Random.Range(-1.2f, 1.2f));
            // Parented to the elevator transform so the item moves with the ship.
            var obj = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, round.elevatorTransform);
            var grab = obj.GetComponent<GrabbableObject>();
            if (grab != null)
            {
                // Marked as already in the ship room and elevator, with its fall reset.
                grab.fallTime = 0f;
                grab.isInShipRoom = true;
                grab.isInElevator = true;
            }
            var netObj = obj.GetComponent<NetworkObject>();
            if (netObj == null)
            {
                // An object without a NetworkObject can't be sent to clients, so it is destroyed.
                UnityEngine.Object.Destroy(obj);
                return;
            }
            // This Spawn must run on the server, which the host-only purchase path provides.
            // destroyWithScene is false, so a scene change won't destroy the object.
            netObj.Spawn(destroyWithScene: false);
            // IsPurchasedItem checks this set.
            _purchasedItems.Add(netObj.NetworkObjectId);
        }

        // ================= état reçu de l'hôte =================

        public static void ApplyRemoteState(int survPoints, int dirPoints, int[] survCounts, int[] dirCounts, int slowUsed,
                                            ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted)
        {
            // The host's values replace the local ones outright, with no merging.
            SurvivorPoints = survPoints;
            DirectorPoints = dirPoints;
            SlowUsedToday = slowUsed;
            // Copies only up to the shorter length. Slots past a short incoming array keep their
            // old values.
            for (int i = 0; i < SurvivorUpgradeCount && i < survCounts.Length; i++) _survCounts[i] = survCounts[i];
            for (int i = 0; i < DirectorUpgradeCount && i < dirCounts.Length; i++) _dirCounts[i] = dirCounts[i];
            ShowFeedback(buyerClientId, side, boughtId, pointsGranted);
        }

        public static void ShowFeedback(ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted)
        {
            // un achat peut changer les stats des mobs : rafraîchit le catalogue
            if (DirectorManager.IsRoundActive) DirectorManager.RebuildEnemyCatalog();
            UpgradeSide mySide = UpgradeManager.LocalSide;
            // An id in range marks a purchase. Otherwise the message is a points grant or a plain
            // sync.
            if (boughtId >= 0 && boughtId < UpgradeCount(side))
            {
                // A survivor buyer is named from the matching player's username when one is found.
                // The director is always shown by role.
                var buyerName = side == UpgradeSide.Director ? "The director" : "A survivor";
                if (side == UpgradeSide.Survivor)
                    foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? Array.Empty<PlayerControllerB>())
                    {
                        if (player != null && player.actualClientId == buyerClientId) buyerName = player.playerUsername;
                    }
                DirectorUI.ShowToast($"{buyerName} bought {GetInfo(side, boughtId).Name}", false);
            }
            else if (pointsGranted > 0)
            {
                // The tip shows the local side's total, and the amount granted is the same for
                // both sides.
                int myPoints = UpgradeManager.GetPoints(mySide);
                HUDManager.Instance?.DisplayTip("UPGRADE POINTS", $"+{pointsGranted}  ·  {myPoints} to spend in the shop [{ConfigManager.MenuKey.Value}]", false, false, "LC_Tip1");
            }
        }

        /// <summary>
        /// Client-side counterpart of ResetForMatchHost. It also clears the forced weather and
        /// restores the original weather, without sending anything.
        /// </summary>
        public static void ResetLocal()
        {
            Array.Clear(_survCounts, 0, _survCounts.Length);
            Array.Clear(_dirCounts, 0, _dirCounts.Length);
            SurvivorPoints = 0;
            DirectorPoints = 0;
            SlowUsedToday = 0;
            _purchasedItems.Clear();
            _forcedWeather.Clear();
            ApplyForcedWeatherLocal();
        }

        // ================= application côté survivant (chaque client) =================

        private static float _baseMoveSpeed = -1f;
        /// <summary>
        /// True while this code has changed movementSpeed, so the base is restored only once.
        /// </summary>
        private static bool _statsModified;
        /// <summary>
        /// Original weights keyed by item asset. Each new factor starts from these, so reductions
        /// never build up on each other.
        /// </summary>
        private static readonly Dictionary<Item, float> _originalWeights = new Dictionary<Item, float>();
        /// <summary>
        /// The weight factor last written to the items. It is compared each tick to skip needless
        /// rewrites.
        /// </summary>
        private static float _appliedWeightFactor = 1f;

        public static void TickLocal()
        {
            var player = StartOfRound.Instance?.localPlayerController;
            if (player == null) return;

            // Speed effects only apply to a survivor during a match. The director or an idle
            // player keeps the base speed.
            bool survivorMode = EffectsActive && IsLocalSurvivor;
            if (_baseMoveSpeed < 0f) _baseMoveSpeed = player.movementSpeed;

            // vitesse (+%) + ralentissement du directeur ; reset complet si plus survivant en match
            bool slowed = survivorMode && Time.time < _slowUntil;
            if (survivorMode)
            {
                // Speed bonuses add per level, and the slow then multiplies in. A bonus of 0.1
                // with 2 levels while slowed by 0.5 gives 1.2 × 0.5 = 0.6.
                float factor = 1f + ConfigManager.EffectiveShopMoveSpeedBonus * Count(SurvivorUpgrade.MoveSpeed);
                if (slowed) factor *= _slowFactor;
                player.movementSpeed = _baseMoveSpeed * factor;
                _statsModified = true;
            }
            else if (_statsModified)
            {
                // Restored once after leaving survivor mode, so other code's speed changes aren't
                // overwritten every tick.
                player.movementSpeed = _baseMoveSpeed;
                _statsModified = false;
            }

            // poids des scraps ramassés réduit
            {
                float reduction = Mathf.Clamp01(ConfigManager.EffectiveShopWeightReduction);
                // Reductions compound: 0.2 per level with 2 levels gives 0.8^2 = 0.64. Outside a
                // match the factor is 1, which restores the original weights.
                float factor = EffectsActive ? Mathf.Pow(1f - reduction, Count(SurvivorUpgrade.LightScrap)) : 1f;
                // Item weights and carried weight are rewritten only when the factor changes.
                if (!Mathf.Approximately(factor, _appliedWeightFactor))
                {
                    ApplyScrapWeight(factor);
                    RecomputeCarryWeight(player);
                }
            }
        }

        /// <summary>
        /// Applique le facteur de poids sur les valeurs originales mémorisées (jamais de division
        /// cumulée) : weight = 1 + (orig - 1) x factor, factor=1 restaure l'original.
        /// </summary>
        private static void ApplyScrapWeight(float factor)
        {
            // Changes the shared item assets, so every instance of a scrap type changes at once.
            var itemsList = StartOfRound.Instance?.allItemsList?.itemsList;
            if (itemsList == null) return;
            foreach (var item in itemsList)
            {
                if (item == null || !item.isScrap) continue;
                if (!_originalWeights.TryGetValue(item, out float orig))
                {
                    orig = item.weight;
                    _originalWeights[item] = orig;
                }
                // Only the part above 1 is scaled. An original of 1.5 with factor 0.64 gives 1 +
                // 0.5 × 0.64 = 1.32, and an original at or below 1 becomes 1.
                item.weight = 1f + Mathf.Max(0f, orig - 1f) * factor;
            }
            _appliedWeightFactor = factor;
        }

        private static void RecomputeCarryWeight(PlayerControllerB player)
        {
            if (player == null || player.ItemSlots == null) return;
            // Starts at the base of 1 and adds each held item's weight above 1, clamped to 0..10
            // per item. This brings the held load in line with the new item weights.
            float total = 1f;
            foreach (var gb in player.ItemSlots)
            {
                if (gb != null && gb.itemProperties != null)
                    total += Mathf.Clamp(gb.itemProperties.weight - 1f, 0f, 10f);
            }
            player.carryWeight = total;
        }

        /// <summary>Point d'entrée pour patcher les méthodes cibles.</summary>
        public static void ApplyPatches(Harmony harmony)
        {
            // Prefix and postfix are named by string and looked up on this class, so renaming one
            // of those methods silently disables its effect.
            TryPatch(harmony, typeof(PlayerControllerB), "DamagePlayer", "PrefixDamagePlayer");
            TryPatch(harmony, typeof(PlayerControllerB), "KillPlayer", "PrefixKillPlayer");
            TryPatch(harmony, typeof(RoundManager), "SpawnScrapInLevel", "PrefixSpawnScrap", "PostfixSpawnScrap");
            TryPatch(harmony, typeof(RoundManager), "SpawnMapObjects", "PrefixSpawnMapObjects", "PostfixSpawnMapObjects");
            // Only a postfix here: weather is forced again after the game rolls new planet
            // weather.
            TryPatch(harmony, typeof(StartOfRound), "SetPlanetsWeather", null, "PostfixSetPlanetsWeather");
        }

        /// <summary>
        /// A missing target logs a warning and skips. Any exception is logged, so one failed patch
        /// doesn't stop the others.
        /// </summary>
        private static void TryPatch(Harmony harmony, Type type, string methodName, string prefix, string? postfix = null)
        {
            try
            {
                var original = AccessTools.Method(type, methodName, null, null);
                if (original == null)
                {
                    Plugin.Log.LogWarning($"[Shop] {type.Name}.{methodName} not found: related upgrade disabled.");
                    return;
                }
                var pre = prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(UpgradeManager), prefix, null, null)) : null;
                var post = postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(UpgradeManager), postfix, null, null)) : null;
                harmony.Patch(original, prefix: pre, postfix: post);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Shop] Failed to patch {type.Name}.{methodName}: {e.Message}");
            }
        }

        /// <summary>
        /// Neither the director nor anyone outside a match is affected.
        /// </summary>
        private static bool IsSurvivorInMatch(PlayerControllerB player) =>
            EffectsActive && player != null && player.actualClientId != DirectorManager.DirectorClientId;

        /// <summary>Cause de mort parmi les arguments.</summary>
        private static bool TryGetCause(object[] args, out CauseOfDeath cause)
        {
            // Scans for the first CauseOfDeath argument instead of relying on where it sits in the
            // parameter list.
            cause = default;
            if (args == null) return false;
            foreach (var arg in args)
                if (arg is CauseOfDeath c) { cause = c; return true; }
            return false;
        }

        private static bool IsImmuneCause(CauseOfDeath cause)
        {
            // Any level of DamageImmunity blocks explosions, gunshots and falls.
            if (Count(SurvivorUpgrade.DamageImmunity) <= 0) return false;
            return cause == CauseOfDeath.Blast || cause == CauseOfDeath.Gunshots || cause == CauseOfDeath.Gravity;
        }

        /// <summary>Mort infligée par un mob (pour le bonus de "dégâts des mobs").</summary>
        private static bool IsMonsterCause(CauseOfDeath cause) =>
            cause != CauseOfDeath.Gravity
            && cause != CauseOfDeath.Blast
            && cause != CauseOfDeath.Gunshots
            && cause != CauseOfDeath.Drowning
            && cause != CauseOfDeath.Suffocation
            && cause != CauseOfDeath.Electrocution
            && cause != CauseOfDeath.Abandoned;

        /// <summary>
        /// Returning false skips the original DamagePlayer. Writing to __args changes the arguments
        /// the original receives.
        /// </summary>
        public static bool PrefixDamagePlayer(PlayerControllerB __instance, object[] __args)
        {
            if (!IsSurvivorInMatch(__instance)) return true;

            bool causeKnown = TryGetCause(__args, out CauseOfDeath cause);
            // Immune damage is cancelled entirely.
            if (causeKnown && IsImmuneCause(cause)) return false;

            // The first argument must be a positive int damage value. Otherwise the damage passes
            // through unchanged.
            if (__args == null || __args.Length == 0 || !(__args[0] is int dmg) || dmg <= 0) return true;

            float factor = 1f;
            int dm = Count(DirectorUpgrade.MonsterDamage);
            // An unknown cause counts as monster damage.
            if (dm > 0 && (!causeKnown || IsMonsterCause(cause)))
                factor *= 1f + ConfigManager.EffectiveDirMonsterDamageBonus * dm;
            int h = Count(SurvivorUpgrade.Health);
            // Health divides the damage instead of adding health. Damage 30 with a monster factor
            // of 1.5 and one Health level at 0.25 becomes 30 × 1.5 / 1.25 = 36.
            if (h > 0) factor /= 1f + ConfigManager.EffectiveShopHealthBonus * h;
            if (!Mathf.Approximately(factor, 1f))
                __args[0] = Mathf.Max(1, Mathf.RoundToInt(dmg * factor));
            return true;
        }

        public static bool PrefixKillPlayer(PlayerControllerB __instance, object[] __args)
        {
            if (!IsSurvivorInMatch(__instance)) return true;
            // Immune causes skip the kill. Any other cause, or no cause found, lets the original
            // run.
            return !(TryGetCause(__args, out CauseOfDeath cause) && IsImmuneCause(cause));
        }

        // ---------- Lunes riches : scrap en plus sur chaque lune ----------

        private static int _origMinScrap = int.MinValue;
        /// <summary>
        /// int.MinValue means nothing was saved, so the postfix doesn't restore anything.
        /// </summary>
        private static int _origMaxScrap = int.MinValue;

        public static void PrefixSpawnScrap()
        {
            // A total of 3 per level with 2 levels raises both the minimum and maximum scrap by 6.
            int extra = ConfigManager.EffectiveShopExtraScrap * Count(SurvivorUpgrade.ExtraScrap);
            var level = RoundManager.Instance?.currentLevel;
            if (extra <= 0 || level == null) return;
            // Saved before the change so PostfixSpawnScrap can undo it after the spawn.
            _origMinScrap = level.minScrap;
            _origMaxScrap = level.maxScrap;
            level.minScrap += extra;
            level.maxScrap += extra;
            Plugin.Log.LogInfo($"[Shop] +{extra} scrap spawns on this moon.");
        }

        public static void PostfixSpawnScrap()
        {
            var level = RoundManager.Instance?.currentLevel;
            // Restores only if the prefix actually changed the level, then resets the saved values
            // for the next moon.
            if (level == null || _origMinScrap == int.MinValue) return;
            level.minScrap = _origMinScrap;
            level.maxScrap = _origMaxScrap;
            _origMinScrap = int.MinValue;
            _origMaxScrap = int.MinValue;
        }

        // ---------- Pièges plus nombreux en jeu ----------

        private static readonly List<KeyValuePair<SpawnableMapObject, AnimationCurve>> _savedTrapCurves =
            new List<KeyValuePair<SpawnableMapObject, AnimationCurve>>();

        public static void PrefixSpawnMapObjects()
        {
            // Cleared first so the postfix only undoes this call's changes.
            _savedTrapCurves.Clear();
            int count = Count(DirectorUpgrade.ExtraTraps);
            var level = RoundManager.Instance?.currentLevel;
            if (count <= 0 || level == null || level.spawnableMapObjects == null) return;
            // A negative bonus is clamped to 0. A bonus of 0.5 with 2 levels gives a factor of
            // 2.0.
            float factor = 1f + Mathf.Max(0f, ConfigManager.EffectiveDirExtraTraps) * count;
            foreach (var mapObj in level.spawnableMapObjects)
            {
                if (mapObj == null || mapObj.numberToSpawn == null) continue;
                // The original curve object is stored and the field gets a new scaled curve, so
                // the original stays unchanged for the restore.
                _savedTrapCurves.Add(new KeyValuePair<SpawnableMapObject, AnimationCurve>(mapObj, mapObj.numberToSpawn));
                mapObj.numberToSpawn = ScaleCurve(mapObj.numberToSpawn, factor);
            }
            Plugin.Log.LogInfo($"[Shop] Traps x{factor:0.00} on this moon.");
        }

        public static void PostfixSpawnMapObjects()
        {
            foreach (var saved in _savedTrapCurves)
                if (saved.Key != null) saved.Key.numberToSpawn = saved.Value;
            _savedTrapCurves.Clear();
        }

        /// <summary>
        /// Values and both tangents are scaled alike, so the curve is stretched vertically and
        /// keeps its shape. A new curve with the same wrap modes is returned.
        /// </summary>
        private static AnimationCurve ScaleCurve(AnimationCurve curve, float factor)
        {
            var keys = curve.keys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].value *= factor;
                keys[i].inTangent *= factor;
                keys[i].outTangent *= factor;
            }
            return new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
        }
    }
}
