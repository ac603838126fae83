/*
 * Runs the Director role on both host and clients: it tracks which client is the Director, starts
 * and ends a round from the ship's landing state, and adds credits every tick from the in-game
 * hour and a moon multiplier. The host prices a catalog of enemies from the current level's
 * rarities plus enemies that appear only on other levels. It then spends credits to spawn them
 * through a vent after a delay or at a random outside node, subject to a post-landing grace period
 * and a cap on living enemies. Tricks take a split path: the host validates and charges,
 * broadcasts an id and parameter string through NetworkSync, and each receiving client applies the
 * effect in ClientApplyTrickEffect, so indexes in that string must resolve to the same objects on
 * every machine. Locally it hides the Director player's renderers and can switch off room culling,
 * recording what it changed so a return to orbit can undo it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

namespace LethalDirector
{
    /// <summary>
    /// Gestionnaire central : gère les crédits du joueur Director,
    /// le multiplicateur de lune, les dépenses d'ennemis (spawn via vent) et de pièges
    /// (cut lights / steam valves / ambient sound / meteor shower), et la synchronisation.
    /// </summary>
    public static class DirectorManager
    {
        // === Constants ===
        public const ulong NoDirectorId = ulong.MaxValue;

        // === Trick identifiers (synchronized across clients) ===
        public const int TrickCutLights = 1;
        /// <summary>
        /// GetTrickCost, ServerTriggerTrick and ClientApplyTrickEffect all switch on these ids. Any
        /// other id costs 0, fails on the host and is ignored by clients.
        /// </summary>
        public const int TrickSteamValves = 2;
        public const int TrickAmbientSound = 3;
        public const int TrickMeteorShower = 4;

        // === Public state ===
        public static ulong DirectorClientId { get; private set; } = NoDirectorId;
        /// <summary>
        /// Set by OnRoundStarted, which TickRound calls once the ship has landed and is not
        /// leaving, and cleared by OnReturnToOrbit.
        /// </summary>
        public static bool IsRoundActive { get; private set; }

        /// <summary>Crédits du Director (gérés par l'hôte, répliqués).</summary>
        public static float Credits { get; set; }

        /// <summary>
        /// Recomputed on every landed tick in TickRound and reset to 0 at round start, so between
        /// rounds it keeps the last rate.
        /// </summary>
        public static float CurrentCreditsPerSecond { get; private set; }
        /// <summary>
        /// Starts at 8 so that before the first landed tick the hourly rate factor Max(1, hour - 7)
        /// is 1.
        /// </summary>
        public static int CurrentHour24 { get; private set; } = 8;

        /// <summary>
        /// Stays at 1 until CalculateMoonMultiplier finds a current level; after that it is never
        /// below 0.05.
        /// </summary>
        public static float MoonMultiplier { get; private set; } = 1f;
        public static int CurrentMoonTotalPower { get; private set; }

        /// <summary>Catalogues des ennemis achetables (lune actuelle + hors lune).</summary>
        public static List<SpawnEntryInfo> InsideEnemies { get; } = new List<SpawnEntryInfo>();
        /// <summary>
        /// Both lists are rebuilt together by RebuildEnemyCatalog and emptied on return to orbit.
        /// Spawn requests look enemies up in them by exact name.
        /// </summary>
        public static List<SpawnEntryInfo> OutsideEnemies { get; } = new List<SpawnEntryInfo>();

        // === Cached caméra originale (pour restaurer le culling/clip lors du départ) ===
        private static float _originalFarClipPlane = -1f;

        // === Statistiques de la manche en cours (affichées à l'écran de stats de fin) ===
        public static int EnemiesSpawnedThisRound { get; private set; }
        /// <summary>
        /// Counts every credit the host deducts this round: enemy spawns, tricks and SpendCredits,
        /// not only spawns.
        /// </summary>
        public static int CreditsSpentThisRound { get; private set; }

        // === Hidden renderers ===
        private static readonly Dictionary<ulong, List<Renderer>> _hiddenRenderers = new Dictionary<ulong, List<Renderer>>();

        // === Local state ===
        private static bool _hadLivingSurvivorThisRound;
        /// <summary>
        /// Host-only accumulator of landed tick time; credits are broadcast and the timer reset
        /// each time it reaches one second.
        /// </summary>
        private static float _creditSyncTimer;
        /// <summary>
        /// Set once room culling has been switched off for the local Director, so TickRound stops
        /// rescanning every MonoBehaviour in the scene each frame. Cleared by level generation,
        /// RestoreRoomCulling and the round start/end resets.
        /// </summary>
        private static bool _cullingDisabledThisRound;

        // Pending vent spawns (délais avant éclosion) — comptés dans le plafond anti-lag.
        private static int _pendingVentSpawns;

        // Anti-lag : temps du landing + cache du compte d'ennemis vivants.
        public static float LandedAtTime { get; private set; } = -1f;
        /// <summary>
        /// Last counted number of living EnemyAI objects, excluding pending vent spawns, which are
        /// added on read.
        /// </summary>
        private static int _enemyCountCache;
        /// <summary>
        /// Starting at -10 guarantees the first CountAliveEnemies call recounts, since Time.time
        /// minus -10 is at least 0.5.
        /// </summary>
        private static float _enemyCountCacheTime = -10f;

        /// <summary>
        /// NoDirectorId (ulong.MaxValue) is the sentinel for "no Director chosen". Assigning any
        /// other id, including 0, counts as having one.
        /// </summary>
        public static bool HasDirector => DirectorClientId != NoDirectorId;

        /// <summary>
        /// True only while a Director is assigned and a round is running; every host spawn and
        /// trick entry point checks this.
        /// </summary>
        public static bool IsDirectorActive => HasDirector && IsRoundActive;

        public static bool IsLocalPlayerDirector
        {
            get
            {
                // Any missing piece (no Director, no round object, no local controller) yields
                // false rather than throwing.
                if (!HasDirector ||
                    StartOfRound.Instance == null ||
                    StartOfRound.Instance.localPlayerController == null)
                {
                    return false;
                }

                return StartOfRound.Instance.localPlayerController.actualClientId == DirectorClientId;
            }
        }

        /// <summary>
        /// Unlike IsDirectorActive, this also accepts the Director after landing but before
        /// IsRoundActive is set: outside the ship phase it returns true even if the round flag has
        /// not been raised yet.
        /// </summary>
        public static bool IsActiveDirector(PlayerControllerB player)
        {
            if (!HasDirector || player == null || player.actualClientId != DirectorClientId)
            {
                return false;
            }

            if (IsRoundActive)
            {
                return true;
            }

            // Fallback for the gap between leaving the ship phase and TickRound raising
            // IsRoundActive.
            StartOfRound sr = StartOfRound.Instance;
            return sr != null && !sr.inShipPhase;
        }

        /// <summary>
        /// Returns the first player-controlled script whose actualClientId matches; null when no
        /// Director is set or the Director is not currently controlling a player.
        /// </summary>
        public static PlayerControllerB GetDirectorPlayer()
        {
            if (!HasDirector || StartOfRound.Instance == null)
            {
                return null;
            }

            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p != null && p.isPlayerControlled && p.actualClientId == DirectorClientId)
                {
                    return p;
                }
            }

            return null;
        }

        public static string GetDirectorName()
        {
            PlayerControllerB p = GetDirectorPlayer();
            // The literal "None" is used only for display and logging.
            return p != null ? p.playerUsername : "None";
        }

        public static void SetDirectorClientId(ulong clientId)
        {
            // Before switching to a different client, the previous Director's hidden renderers and
            // disabled components are turned back on. Reassigning the same id leaves visuals
            // alone.
            if (DirectorClientId != NoDirectorId && DirectorClientId != clientId)
            {
                RestorePlayerVisuals(DirectorClientId);
            }

            DirectorClientId = clientId;
            Plugin.Log.LogInfo($"[Director] Set to: {GetDirectorName()} (ClientId={clientId})");
        }

        // ---------------------- Round lifecycle ----------------------

        public static void OnRoundStarted()
        {
            // Resets all per-round state. It runs once per landing because TickRound only calls it
            // while IsRoundActive is false.
            IsRoundActive = true;
            // Credits restart from the upgrade-provided start value each round, not from what was
            // left over.
            Credits = UpgradeManager.DirectorStartCredits;
            CurrentCreditsPerSecond = 0f;
            CurrentHour24 = 8;
            _hadLivingSurvivorThisRound = false;
            _creditSyncTimer = 0f;
            _cullingDisabledThisRound = false;
            LandedAtTime = -1f;

            // Stats de fin de manche
            EnemiesSpawnedThisRound = 0;
            CreditsSpentThisRound = 0;
            _pendingVentSpawns = 0;

            // Only the host sends its configuration; clients use whatever they last received.
            if (NetworkSync.IsHost)
            {
                NetworkSync.BroadcastConfig();
            }

            CalculateMoonMultiplier();
            RebuildEnemyCatalog();

            if (HasDirector)
            {
                // Hides the Director on this machine whether or not the local player is the
                // Director, so every client stops seeing them.
                ApplyDirectorVisibilityToAll();

                if (IsLocalPlayerDirector)
                {
                    // Only the Director's own client enters Director mode and gets the control
                    // tip.
                    DirectorController.Instance?.EnterDirectorMode();

                    HUDManager.Instance?.DisplayTip(
                        "DIRECTOR MODE ACTIVE",
                        $"[{ConfigManager.MenuKey.Value}] Menu  |  [{ConfigManager.NightVisionKey.Value}] Night Vision  |  [{ConfigManager.TeleportPlayerKey.Value}] TP Player  |  Scroll: Speed",
                        false,
                        false,
                        "LC_Tip1");
                }
            }
        }

        public static void OnLevelGenerated()
        {
            // Runs again once the level is generated, so the multiplier and catalog use that
            // level's data. For the local Director the culling flag is cleared first so
            // ApplyRoomCullingForDirector processes the new level's tiles.
            CalculateMoonMultiplier();
            RebuildEnemyCatalog();

            if (IsDirectorActive && IsLocalPlayerDirector)
            {
                _cullingDisabledThisRound = false;
                ApplyRoomCullingForDirector();
                DirectorController.Instance?.RefreshVentHighlights();
            }
        }

        /// <summary>
        /// shipLeaving is true only for an actual departure; it notifies MatchManager and lets the
        /// Director's exit know the ship left.
        /// </summary>
        public static void OnReturnToOrbit(bool shipLeaving = false)
        {
            if (shipLeaving)
            {
                MatchManager.OnShipLeaving();
            }

            // Clearing the landing time makes the next round's grace period start from its own
            // landing.
            LandedAtTime = -1f;
            EnemyCommandManager.ClearAll();

            DirectorController controller = DirectorController.Instance;
            if (controller != null && controller.IsInDirectorMode)
            {
                // Director mode is exited before visuals and culling are restored, so the
                // controller leaves while its camera settings are still in place.
                controller.ExitDirectorMode(shipLeaving && IsLocalPlayerDirector);
            }

            // Re-enables every renderer hidden for any client, not only the current Director.
            RestoreAllVisuals();
            RestoreRoomCulling();

            // These resets run last, after the restores above that depend on the Director id and
            // culling state.
            IsRoundActive = false;
            Credits = 0f;
            _hadLivingSurvivorThisRound = false;
            _cullingDisabledThisRound = false;
            InsideEnemies.Clear();
            OutsideEnemies.Clear();
        }

        // ---------------------- Moon Multiplier ----------------------

        public static void CalculateMoonMultiplier()
        {
            // Defaults applied when there is no current level: multiplier 1 and total power 0.
            MoonMultiplier = 1f;
            CurrentMoonTotalPower = 0;

            if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
            {
                SelectableLevel lvl = StartOfRound.Instance.currentLevel;
                // Inside plus outside power, floored at 1. For example, 10 + 8 gives 18; with an
                // effective divisor of 6 the multiplier is 3.0.
                CurrentMoonTotalPower = Mathf.Max(1, lvl.maxEnemyPowerCount + lvl.maxOutsideEnemyPowerCount);

                // Sigma 3.0 : diviseur réglable depuis le host (effectif = preset × perso).
                float divisor = Mathf.Max(1f, ConfigManager.EffectiveMoonPowerDivisor);
                // The divisor is floored at 1 and the result at 0.05, so a level with power 1 and
                // a large divisor still earns some credits.
                MoonMultiplier = Mathf.Max(0.05f, CurrentMoonTotalPower / divisor);
            }
        }

        // ---------------------- Enemy catalog (vanilla + OffMoon) ----------------------

        /// <summary>
        /// Reconstruit le catalogue d'ennemis :
        /// - ennemis déjà disponibles sur la lune actuelle (rareté strictement positive) ;
        /// - ennemis des autres lunes (OffMoon), absents de la lune actuelle, ajoutés en
        ///   "hors lune" au prix de base majoré du multiplicateur hors lune.
        /// </summary>
        public static void RebuildEnemyCatalog()
        {
            // Cleared first so an early return below leaves both catalogs empty rather than stale.
            InsideEnemies.Clear();
            OutsideEnemies.Clear();

            if (StartOfRound.Instance == null || StartOfRound.Instance.currentLevel == null)
            {
                return;
            }

            SelectableLevel currentLevel = StartOfRound.Instance.currentLevel;
            SelectableLevel[] allLevels = StartOfRound.Instance.levels;

            // Maps each enemy type to its rarity and its index in the current level's list. The
            // pair (-1, -1) marks an off-moon enemy.
            Dictionary<EnemyType, (int rarity, int nativeLevelIndex)> currentInside = new Dictionary<EnemyType, (int rarity, int nativeLevelIndex)>();
            Dictionary<EnemyType, (int rarity, int nativeLevelIndex)> currentOutside = new Dictionary<EnemyType, (int rarity, int nativeLevelIndex)>();

            if (currentLevel.Enemies != null)
            {
                for (int i = 0; i < currentLevel.Enemies.Count; i++)
                {
                    SpawnableEnemyWithRarity entry = currentLevel.Enemies[i];
                    if (entry?.enemyType?.enemyPrefab == null) continue;

                    // Only the first entry with positive rarity counts as native. Types with
                    // rarity 0 are skipped here and may be added below as off-moon.
                    if (entry.rarity > 0 && !currentInside.ContainsKey(entry.enemyType))
                    {
                        currentInside[entry.enemyType] = (entry.rarity, i);
                    }
                }
            }

            if (currentLevel.OutsideEnemies != null)
            {
                for (int i = 0; i < currentLevel.OutsideEnemies.Count; i++)
                {
                    SpawnableEnemyWithRarity entry = currentLevel.OutsideEnemies[i];
                    if (entry?.enemyType?.enemyPrefab == null) continue;

                    if (entry.rarity > 0 && !currentOutside.ContainsKey(entry.enemyType))
                    {
                        currentOutside[entry.enemyType] = (entry.rarity, i);
                    }
                }
            }

            // Captured before off-moon types are merged in, so the price baseline reflects only
            // native enemies.
            int nativeInsideCount = currentInside.Count;
            int nativeOutsideCount = currentOutside.Count;

            // OffMoon : tous les ennemis présents sur d'autres lunes mais pas sur la lune actuelle.
            if (allLevels != null)
            {
                // Any enemy type with a prefab on any level that is not already native is added
                // once as off-moon. Native entries are never overwritten because of the
                // ContainsKey check.
                foreach (SelectableLevel level in allLevels)
                {
                    if (level == null) continue;

                    if (level.Enemies != null)
                    {
                        foreach (SpawnableEnemyWithRarity entry in level.Enemies)
                        {
                            if (entry?.enemyType?.enemyPrefab == null) continue;
                            if (!currentInside.ContainsKey(entry.enemyType))
                            {
                                // Rarity -1 is what BuildCatalogList reads as off-moon; index -1
                                // means no slot in the current level's list.
                                currentInside[entry.enemyType] = (-1, -1);
                            }
                        }
                    }

                    if (level.OutsideEnemies != null)
                    {
                        foreach (SpawnableEnemyWithRarity entry in level.OutsideEnemies)
                        {
                            if (entry?.enemyType?.enemyPrefab == null) continue;
                            if (!currentOutside.ContainsKey(entry.enemyType))
                            {
                                currentOutside[entry.enemyType] = (-1, -1);
                            }
                        }
                    }
                }
            }

            // Inside and outside catalogs are priced independently, each against its own native
            // count and rarity total.
            BuildCatalogList(currentInside, InsideEnemies, false, nativeInsideCount);
            BuildCatalogList(currentOutside, OutsideEnemies, true, nativeOutsideCount);
        }

        /// <summary>
        /// Turns a rarity map into priced, sorted catalog entries. Native enemies pay more the
        /// rarer they are, and off-moon enemies pay a flat surcharge.
        /// </summary>
        private static void BuildCatalogList(
            Dictionary<EnemyType, (int rarity, int nativeLevelIndex)> source,
            List<SpawnEntryInfo> target,
            bool isOutside,
            int nativeCount)
        {
            // Only native (positive) rarities contribute to the total; off-moon entries carry -1.
            float totalRarity = 0f;
            foreach (KeyValuePair<EnemyType, (int rarity, int nativeLevelIndex)> kvp in source)
            {
                if (kvp.Value.rarity > 0)
                {
                    totalRarity += kvp.Value.rarity;
                }
            }

            // With no native enemies the total would be 0; 100 is used so the division below stays
            // finite.
            if (totalRarity <= 0f) totalRarity = 100f;

            // The even share each native enemy would have. With 4 natives this is 25 percent; with
            // none, Max(1, 0) makes it 100.
            float oldPercentPerEnemy = 100f / Mathf.Max(1, nativeCount);
            float minPriceMult = ConfigManager.EffectiveMinPriceMultiplier;
            float maxPriceMult = ConfigManager.EffectiveMaxPriceMultiplier;
            // The off-moon surcharge is floored at 1, so off-moon enemies never cost less than
            // their base price times the upgrade multiplier.
            float offMoonMult = Mathf.Max(1f, ConfigManager.EffectiveOffMoonPriceMultiplier);

            foreach (KeyValuePair<EnemyType, (int rarity, int nativeLevelIndex)> kvp in source)
            {
                EnemyType enemyType = kvp.Key;
                int rarity = kvp.Value.rarity;
                int nativeLevelIndex = kvp.Value.nativeLevelIndex;
                bool isOffMoon = rarity < 0;

                int basePrice = ConfigManager.GetBasePrice(enemyType);
                int finalPrice;
                float spawnPercentage = 0f;

                // Off-moon price: for example, base 40 × surcharge 2 × cost multiplier 1 gives 80,
                // never below 1. Spawn percentage stays 0.
                if (isOffMoon)
                {
                    // Hors lune : prix de base majoré du multiplicateur hors lune.
                    finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * offMoonMult * UpgradeManager.MonsterCostMultiplier));
                }
                else
                {
                    // Example: rarities 50, 30, 15, 5 (total 100, 4 natives, even share 25). The
                    // rarity-5 enemy has 5 percent, so sqrt(25 / 5) ≈ 2.24 before clamping; base
                    // 40 becomes about 89. The rarity-50 enemy gets sqrt(0.5) ≈ 0.71, giving 28.
                    spawnPercentage = (rarity / totalRarity) * 100f;
                    float calculatedMultiplier = Mathf.Sqrt(oldPercentPerEnemy / Mathf.Max(0.01f, spawnPercentage));
                    calculatedMultiplier = Mathf.Clamp(calculatedMultiplier, minPriceMult, maxPriceMult);
                    finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * calculatedMultiplier * UpgradeManager.MonsterCostMultiplier));
                }

                // CatalogIndex is a placeholder here and is set after sorting.
                target.Add(new SpawnEntryInfo
                {
                    CatalogIndex = 0,
                    NativeLevelIndex = nativeLevelIndex,
                    EnemyType = enemyType,
                    DisplayName = enemyType.enemyName,
                    SpawnPercentage = spawnPercentage,
                    BasePrice = basePrice,
                    FinalPrice = finalPrice,
                    IsOutside = isOutside,
                    IsOffMoon = isOffMoon
                });
            }

            // Native entries come first (false sorts before true), then cheaper before pricier,
            // then by name ignoring case, so ties give a fixed order.
            target.Sort((a, b) =>
            {
                int c = a.IsOffMoon.CompareTo(b.IsOffMoon);
                if (c != 0) return c;
                c = a.FinalPrice.CompareTo(b.FinalPrice);
                if (c != 0) return c;
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });

            // Each element is read, given its position after sorting, and written back into the
            // list.
            for (int i = 0; i < target.Count; i++)
            {
                SpawnEntryInfo entry = target[i];
                entry.CatalogIndex = i;
                target[i] = entry;
            }
        }

        // ---------------------- Round tick ----------------------

        public static void TickRound(float deltaTime)
        {
            // Called per frame with the elapsed time. It starts the round, keeps the Director
            // hidden and, while landed, adds credits and checks for a survivor wipe.
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null)
            {
                return;
            }

            // Auto-starts the round on the first tick after landing. Because IsRoundActive becomes
            // true, this runs once per landing.
            if (!IsRoundActive && sr.shipHasLanded && !sr.shipIsLeaving)
            {
                OnRoundStarted();
            }

            if (!IsDirectorActive)
            {
                return;
            }

            // Recorded once per round; GraceRemaining measures from this time.
            if (LandedAtTime < 0f && sr.shipHasLanded && !sr.shipIsLeaving)
            {
                LandedAtTime = Time.time;
            }

            // Runs every tick so renderers re-enabled elsewhere are hidden again.
            ApplyDirectorVisibilityToAll();

            // Culling is applied at most once per round through the flag, unless something clears
            // it.
            if (IsLocalPlayerDirector && !_cullingDisabledThisRound && StartOfRound.Instance.shipHasLanded)
            {
                ApplyRoomCullingForDirector();
            }

            // Hour example: normalizedTimeOfDay 0.5 with 18 hours gives 540 minutes, plus 360
            // (06:00) is 900, divided by 60 is hour 15. At 0 it is hour 6.
            if (TimeOfDay.Instance != null && StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving)
            {
                // Horloge 24h de la lune (la journée commence à 06:00).
                // (le cycle commence au landing effectif et finit au décollage effectif)
                CurrentHour24 = ((int)(TimeOfDay.Instance.normalizedTimeOfDay * (60f * TimeOfDay.Instance.numberOfHours)) + 360) / 60;
                // Hour factor is Max(1, hour - 7): 1 up to 08:00, then 8 at 15:00. With moon
                // multiplier 3 and the other multipliers at 1, that is 24 credits per second.
                CurrentCreditsPerSecond = Mathf.Max(1, CurrentHour24 - 7)
                                          * MoonMultiplier
                                          * ConfigManager.EffectiveCreditMultiplier
                                          * UpgradeManager.DirectorCreditMultiplier;

                // Every machine accrues credits locally; the host's broadcast once per second then
                // overrides them with its own total.
                Credits += CurrentCreditsPerSecond * deltaTime;

                // Host-only : avance les upgrades auto (upkeep + hôpital) au rythme du
                // revenu de crédits, et répercute d'éventuels changements sur les autres joueurs.
                if (NetworkSync.IsHost)
                {
                    // Host-only upgrade upkeep advances only on landed ticks, at the same pace as
                    // credit income.
                    UpgradeManager.TickHostRound();
                }

                if (NetworkSync.IsHost)
                {
                    // Throttles credit broadcasts to about one per second; spends broadcast
                    // immediately on their own.
                    _creditSyncTimer += deltaTime;
                    if (_creditSyncTimer >= 1f)
                    {
                        _creditSyncTimer = 0f;
                        NetworkSync.BroadcastCredits(Credits);
                    }
                }

                // Only reached while landed and not leaving; CheckSurvivorsWipe repeats those
                // checks itself.
                CheckSurvivorsWipe();
            }
        }

        /// <summary>
        /// Forces the ship to leave once every non-Director player is dead, but only if at least
        /// one of them was seen alive this round. A round with no other living players therefore
        /// never triggers it.
        /// </summary>
        private static void CheckSurvivorsWipe()
        {
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null || sr.inShipPhase || !sr.shipHasLanded || sr.shipIsLeaving || sr.allPlayersDead)
            {
                return;
            }

            int len = 0;
            foreach (PlayerControllerB player in sr.allPlayerScripts)
            {
                if (player == null) continue;
                if (!player.isPlayerControlled) continue;
                // The Director is excluded, so their own survival does not keep the round going.
                if (player.actualClientId == DirectorClientId) continue;

                if (!player.isPlayerDead)
                {
                    len++;
                }
            }

            // Any living survivor marks the round as having had one and stops here.
            if (len > 0)
            {
                _hadLivingSurvivorThisRound = true;
                return;
            }

            // Without a previously seen survivor, zero living players is treated as nothing to
            // end.
            if (_hadLivingSurvivorThisRound)
            {
                Plugin.Log.LogInfo("[Director] All survivors dead: triggering ship departure.");
                // livingPlayers and allPlayersDead are set before the departure call;
                // allPlayersDead also makes the guard above return early on later ticks.
                sr.livingPlayers = 0;
                sr.allPlayersDead = true;
                sr.ShipLeaveAutomatically(false);
            }
        }

        // ---------------------- Spawns ----------------------

        /// <summary>Retourne tous les vents de la lune (avec repli sur la recherche de scène si la liste RoundManager est vide — fix LC 77+ / OffMoon).</summary>
        public static EnemyVent[] GetAllVents()
        {
            // Returns the round manager's vent array when it is populated, or otherwise a scene
            // search, or an empty array, so callers never receive null from here.
            if (RoundManager.Instance != null && RoundManager.Instance.allEnemyVents != null && RoundManager.Instance.allEnemyVents.Length > 0)
            {
                return RoundManager.Instance.allEnemyVents;
            }

            // Repli : la liste RoundManager peut ne pas être peuplée sur les lunes OffMoon
            // (ou aux versions LC modernes). On cherche les EnemyVent directement dans la scène.
            if (IsDirectorActive && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
            {
                // The scene-wide search only runs during an active Director round after landing.
                EnemyVent[] foundVents = UnityEngine.Object.FindObjectsOfType<EnemyVent>();
                if (foundVents != null && foundVents.Length > 0)
                {
                    if (RoundManager.Instance != null)
                    {
                        // The found vents are stored back into the round manager, so later calls
                        // take the fast path and all index lookups use the same array.
                        RoundManager.Instance.allEnemyVents = foundVents;
                    }
                    return foundVents;
                }
            }

            // An empty array rather than null; callers still check both.
            return Array.Empty<EnemyVent>();
        }

        /// <summary>
        /// Picks the unoccupied vent nearest to a position, preferring closed vents; returns -1 if
        /// every vent is null or occupied.
        /// </summary>
        public static int FindNearestVentIndex(Vector3 fromPosition)
        {
            EnemyVent[] vents = GetAllVents();
            if (vents == null || vents.Length == 0) return -1;

            // Priorité : vent fermé (invisible d'abord)
            int closestClosed = -1;
            float closestClosedDist = float.MaxValue;
            int fallbackAny = -1;
            float fallbackDist = float.MaxValue;

            for (int i = 0; i < vents.Length; i++)
            {
                EnemyVent v = vents[i];
                // Occupied vents are never chosen, even as a fallback.
                if (v == null || v.occupied) continue;

                // Squared distance is enough here because it is only compared, never used as a
                // length.
                float dist = Vector3.SqrMagnitude(v.transform.position - fromPosition);
                bool isOpen = IsVentOpen(v);

                if (!isOpen && dist < closestClosedDist)
                {
                    closestClosedDist = dist;
                    closestClosed = i;
                }

                if (dist < fallbackDist)
                {
                    fallbackDist = dist;
                    fallbackAny = i;
                }
            }

            // With no free closed vent, the nearest free vent is used even if it is open.
            if (closestClosed == -1)
            {
                return fallbackAny;
            }

            return closestClosed;
        }

        /// <summary>
        /// Reads the vent's ventIsOpen field through Harmony's Traverse; a null vent counts as
        /// closed.
        /// </summary>
        public static bool IsVentOpen(EnemyVent vent)
        {
            if (vent == null)
                return false;

            // Vanilla LC EnemyVent field: ventIsOpen
            return Traverse.Create(vent).Field("ventIsOpen").GetValue<bool>();
        }

        /// <summary>
        /// Closes a vent on this machine only: clears the open and audio-playing fields and sets
        /// the animator's openVent to false. Out-of-range indexes and null vents are ignored.
        /// </summary>
        public static void ResetVentStateLocal(int ventIndex)
        {
            EnemyVent[] vents = GetAllVents();
            if (vents == null || ventIndex < 0 || ventIndex >= vents.Length)
                return;

            EnemyVent vent = vents[ventIndex];
            if (vent == null)
                return;

            Traverse traverse = Traverse.Create(vent);
            traverse.Field("ventIsOpen").SetValue(false);
            traverse.Field("isPlayingAudio").SetValue(false);

            if (vent.ventAnimator != null)
            {
                vent.ventAnimator.SetBool("openVent", false);
            }
        }

        /// <summary>Retrouve l'index d'un vent par sa position (distance maximale tolérée).</summary>
        public static int FindVentIndexByPosition(Vector3 position, float maxDistance)
        {
            // Returns the vent nearest to position within maxDistance, or -1. Occupied vents are
            // not excluded here; callers check that.
            EnemyVent[] vents = GetAllVents();
            if (vents == null)
            {
                return -1;
            }

            int bestIndex = -1;
            // Starting the best value at the squared limit makes anything farther than maxDistance
            // fail; with 3 units the limit is 9.
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < vents.Length; i++)
            {
                if (vents[i] == null)
                {
                    continue;
                }

                float sqr = (vents[i].transform.position - position).sqrMagnitude;
                // Because the test is <=, a later vent at exactly the same distance replaces an
                // earlier one.
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Host-only : déclenche un spawn aléatoire gratuit (utilisé pour la séquence d'intro
        /// du Director). Choisit un ennemi natif de la lune actuelle et un vent libre,
        /// avec repli sur un ennemi extérieur. Échoue silencieusement si rien n'est disponible.
        /// </summary>
        public static void ServerSpawnRandomFree()
        {
            // Host-only free spawn: it skips grace, cap and credit checks because it calls
            // ServerTrySpawnEnemy with free set to true.
            if (!NetworkSync.IsHost || !IsDirectorActive)
            {
                return;
            }

            // Privilégie l'intérieur.
            List<SpawnEntryInfo> insideNative = InsideEnemies.FindAll(e => !e.IsOffMoon && e.EnemyType != null);
            // Only unoccupied vents are candidates; the chosen vent's position is passed on and
            // resolved back to an index within 3 units.
            EnemyVent[] vents = GetAllVents();
            List<EnemyVent> freeVents = new List<EnemyVent>();
            if (vents != null)
            {
                foreach (EnemyVent v in vents)
                {
                    if (v != null && !v.occupied)
                    {
                        freeVents.Add(v);
                    }
                }
            }

            // The inside path needs both a native inside enemy and a free vent; otherwise it falls
            // back to outside.
            if (insideNative.Count > 0 && freeVents.Count > 0)
            {
                SpawnEntryInfo pick = insideNative[UnityEngine.Random.Range(0, insideNative.Count)];
                EnemyVent vent = freeVents[UnityEngine.Random.Range(0, freeVents.Count)];
                // The boolean result is not checked, so a refused spawn here fails without a log
                // from this method.
                ServerTrySpawnEnemy(false, pick.EnemyType.enemyName, vent.transform.position, true);
                return;
            }

            // Repli sur outdoor si pas de vent
            List<SpawnEntryInfo> outsideNative = OutsideEnemies.FindAll(e => !e.IsOffMoon && e.EnemyType != null);
            if (outsideNative.Count > 0)
            {
                SpawnEntryInfo pick = outsideNative[UnityEngine.Random.Range(0, outsideNative.Count)];
                // The position is ignored on the outside path, which picks its own node.
                ServerTrySpawnEnemy(true, pick.EnemyType.enemyName, Vector3.zero, true);
            }
        }

        /// <summary>
        /// Fait apparaître (host only) un ennemi : à l'intérieur via le vent le plus proche de la position voulue, ou dehors.
        /// </summary>
        /// <param name="free">
        /// True pour les spawns intro/forcés (pas de délai de grâce ni de plafond, pas de déduction de crédit,
        /// pas d'incrémentation du compteur de spawns de manche).
        /// </param>
        public static bool ServerTrySpawnEnemy(bool isOutside, string enemyName, Vector3 requestedVentPos, bool free = false)
        {
            // Returns true once a spawn is placed (outside) or scheduled (inside); false for any
            // refusal, with only the unknown-name case logged.
            if (!NetworkSync.IsHost || !IsDirectorActive)
            {
                return false;
            }

            if (RoundManager.Instance == null || StartOfRound.Instance == null)
            {
                return false;
            }

            // Les spawns gratuits ignorent les 2 garde-fous LAG :
            // - grace period
            // - enemy cap
            if (!free)
            {
                // Paid spawns are refused during the post-landing grace period and while the
                // living-plus-pending enemy count is at the cap.
                if (IsInGracePeriod) return false;
                if (IsEnemyCapReached) return false;
            }

            List<SpawnEntryInfo> source = isOutside ? OutsideEnemies : InsideEnemies;
            // The name must match the host's catalog exactly and case-sensitively, and only the
            // inside or outside list chosen by isOutside is searched.
            int catalogIndex = source.FindIndex(e => e.EnemyType != null && string.Equals(e.EnemyType.enemyName, enemyName, StringComparison.Ordinal));

            if (catalogIndex < 0)
            {
                Plugin.Log.LogWarning($"[Director] Spawn refusé : ennemi '{enemyName}' introuvable dans le catalogue de l'hôte.");
                return false;
            }

            SpawnEntryInfo entry = source[catalogIndex];

            // Credits are checked against the full price before anything is changed; free spawns
            // skip this check.
            if (!free && Credits < entry.FinalPrice)
            {
                return false;
            }

            if (!isOutside)
            {
                // ---------- SPAWN INSIDE (via vent "push-out") ----------
                EnemyVent[] vents = GetAllVents();
                if (vents == null || vents.Length == 0)
                {
                    return false;
                }

                // The requested vent is honoured only if one lies within 3 units and is free;
                // otherwise the free vent nearest the Director is used.
                int ventIndex = FindVentIndexByPosition(requestedVentPos, 3f);
                if (ventIndex < 0 || vents[ventIndex] == null || vents[ventIndex].occupied)
                {
                    // Without a Director player the search starts from the world origin.
                    PlayerControllerB director = GetDirectorPlayer();
                    ventIndex = FindNearestVentIndex(director != null ? director.transform.position : Vector3.zero);
                }

                if (ventIndex < 0 || ventIndex >= vents.Length)
                {
                    return false;
                }

                EnemyVent vent = vents[ventIndex];
                // Re-checked because FindNearestVentIndex may return -1 and a requested index may
                // still point at an occupied vent.
                if (vent == null || vent.occupied)
                {
                    return false;
                }

                // An open vent is first broadcast as closed so every client resets its animation
                // before the new spawn is scheduled.
                if (IsVentOpen(vent))
                {
                    NetworkSync.BroadcastResetVent(vent.transform.position);
                }

                // Max WaitingDuration slider value is 3.0s so 8s covers both visual animation and distance to target.
                float delay = Mathf.Max(0.5f, ConfigManager.VentSpawnDelaySeconds.Value);

                // globalTimeSpeedMultiplier is ~1.4, so spawn 8 in-game seconds later to equal ~5.7 real-world seconds.
                float speedMultiplier = TimeOfDay.Instance != null ? TimeOfDay.Instance.globalTimeSpeedMultiplier : 1.4f;
                // Spawn time in day-time units: for example, currentDayTime 100 with delay 2 and
                // multiplier 1.4 gives 100 + 10 × 1.4 = 114. A missing TimeOfDay uses 0 and 1.4.
                int spawnTimeInt = Mathf.RoundToInt((TimeOfDay.Instance != null ? TimeOfDay.Instance.currentDayTime : 0f) + (delay + 8f) * speedMultiplier);

                // Off-moon enemies and stale indexes fall back to slot 0 of the current level's
                // list, because the vent data expects an index into that list.
                int nativeLevelIndex = 0;
                List<SpawnableEnemyWithRarity> levelEnemies = StartOfRound.Instance.currentLevel?.Enemies;
                if (levelEnemies != null && levelEnemies.Count > 0)
                {
                    if (!entry.IsOffMoon && entry.NativeLevelIndex >= 0 && entry.NativeLevelIndex < levelEnemies.Count)
                    {
                        nativeLevelIndex = entry.NativeLevelIndex;
                    }

                    // The client RPC is sent only when the current level has inside enemies; the
                    // local fields below are set either way.
                    vent.SyncVentSpawnTimeClientRpc(spawnTimeInt, nativeLevelIndex);
                }

                // Sets the vent's enemy type, index and spawn time on the host through reflection,
                // so the vent holds the actual enemy even when the index is only slot 0. It also
                // keeps the vent closed.
                Traverse ventTraverse = Traverse.Create(vent);
                ventTraverse.Field("enemyType").SetValue(entry.EnemyType);
                ventTraverse.Field("enemyTypeIndex").SetValue(nativeLevelIndex);
                ventTraverse.Field("spawnTime").SetValue((float)spawnTimeInt);
                ventTraverse.Field("ventIsOpen").SetValue(false);
                ventTraverse.Field("isPlayingAudio").SetValue(false);
                // Marking the vent occupied stops other requests from choosing it until the spawn
                // routine frees it.
                vent.occupied = true;

                // Credits and stats are charged when the spawn is scheduled, not when the enemy
                // appears, and the new total is broadcast right away.
                if (!free)
                {
                    Credits -= entry.FinalPrice;
                    EnemiesSpawnedThisRound++;
                    CreditsSpentThisRound += entry.FinalPrice;
                    NetworkSync.BroadcastCredits(Credits);
                }

                (DirectorController.Instance != null ? (MonoBehaviour)DirectorController.Instance : RoundManager.Instance)
                    .StartCoroutine(CompleteVentSpawnRoutine(vent, entry, delay));

                // The routine runs on the Director controller when present, otherwise on the round
                // manager, and spawns after the configured delay (at least 0.5 seconds).
                Plugin.Log.LogInfo($"[Director] Scheduled inside spawn: {entry.DisplayName} (OffMoon={entry.IsOffMoon}) at vent #{ventIndex}.");
                return true;
            }

            // ---------- SPAWN OUTSIDE ----------
            GameObject[] nodes = RoundManager.Instance.outsideAINodes;
            // Outside nodes come from the round manager, or from objects tagged OutsideAINode when
            // that array is empty.
            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            }

            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            // A random node is used, then moved to the nearest NavMesh point within 15 units if
            // one exists; otherwise the raw node position is kept.
            Vector3 spawnPos = nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position;

            UnityEngine.AI.NavMeshHit navHit;
            if (UnityEngine.AI.NavMesh.SamplePosition(spawnPos, out navHit, 15f, -1))
            {
                spawnPos = navHit.position;
            }

            // Only yaw is random; the enemy is placed upright.
            GameObject enemyObj = UnityEngine.Object.Instantiate(entry.EnemyType.enemyPrefab, spawnPos, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
            NetworkObject networkObj = enemyObj.GetComponentInChildren<NetworkObject>();
            if (networkObj != null)
            {
                // Spawn(true) spawns the network object with destroyWithScene set, so it is
                // removed when its scene unloads.
                networkObj.Spawn(true);
            }

            EnemyAI enemyAI = enemyObj.GetComponentInChildren<EnemyAI>();
            if (enemyAI != null)
            {
                // Registering in SpawnedEnemies puts the enemy in the round manager's own enemy
                // tracking.
                RoundManager.Instance.SpawnedEnemies.Add(enemyAI);
            }

            // Same charging as the inside path, but here the enemy already exists when credits are
            // taken.
            if (!free)
            {
                Credits -= entry.FinalPrice;
                EnemiesSpawnedThisRound++;
                CreditsSpentThisRound += entry.FinalPrice;
                NetworkSync.BroadcastCredits(Credits);
            }

            Plugin.Log.LogInfo($"[Director] Spawned outside: {entry.DisplayName} at {spawnPos}.");
            return true;
        }

        /// <summary>
        /// Waits the delay, re-checks that the round, host role and vent are still valid, then
        /// spawns at the vent's floor node and opens the vent on all clients. Pending-spawn
        /// accounting is undone in finally on every exit path.
        /// </summary>
        private static IEnumerator CompleteVentSpawnRoutine(EnemyVent vent, SpawnEntryInfo entry, float delay)
        {
            // Counting the spawn as pending makes the enemy cap include it during the wait.
            _pendingVentSpawns++;
            try
            {
                yield return new WaitForSeconds(delay);

                // A round that ended, a lost host role or a destroyed vent cancels the spawn;
                // credits already charged are not returned here.
                if (!IsDirectorActive || !NetworkSync.IsHost || vent == null)
                {
                    yield break;
                }

                if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving)
                {
                    yield break;
                }

                // If the vent was freed during the wait, the spawn is dropped.
                if (!vent.occupied)
                {
                    yield break;
                }

                // Uses the vent's floor node when present, otherwise the vent itself, then moves
                // to the NavMesh within 5 units when possible.
                Vector3 spawnPos = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
                Quaternion spawnRot = vent.floorNode != null ? vent.floorNode.rotation : vent.transform.rotation;

                UnityEngine.AI.NavMeshHit navHit;
                if (UnityEngine.AI.NavMesh.SamplePosition(spawnPos, out navHit, 5f, -1))
                {
                    spawnPos = navHit.position;
                }

                GameObject enemyObj = UnityEngine.Object.Instantiate(entry.EnemyType.enemyPrefab, spawnPos, spawnRot);
                NetworkObject networkObj = enemyObj.GetComponentInChildren<NetworkObject>();
                if (networkObj != null)
                {
                    networkObj.Spawn(true);
                }

                EnemyAI enemyAI = enemyObj.GetComponentInChildren<EnemyAI>();
                if (enemyAI != null && RoundManager.Instance != null)
                {
                    RoundManager.Instance.SpawnedEnemies.Add(enemyAI);
                }

                // The open RPC runs after the enemy exists, so the vent opens together with the
                // new enemy.
                vent.OpenVentClientRpc();

                // Liberer immediatement le vent : le jumpscare duree 5s mais le vent doit etre disponible
                // pour le prochain spawn dans ce laps de temps (host-only).
                vent.occupied = false;
            }
            finally
            {
                // Clamped at 0 so a count that somehow went below zero cannot lower the cap check.
                // Setting the cache time to -10 forces the next count to include the spawned
                // enemy.
                _pendingVentSpawns = Mathf.Max(0, _pendingVentSpawns - 1);
                // Force la rebuild du cache pour que CountAliveEnemies inclue le nouvel ennemi.
                _enemyCountCacheTime = -10f;
            }
        }

        /// <summary>Restant du délai de grâce de début de manche (0 = pas en grâce, ou grâce désactivée).</summary>
        public static float GraceRemaining
        {
            // Example: grace 30 s, landed at 100 s, now 110 s gives 20. Before landing the full 30
            // is reported; with grace 0 or less it is always 0.
            get
            {
                float g = ConfigManager.EffectiveGracePeriodSeconds;
                if (g <= 0f) return 0f;
                if (LandedAtTime < 0f) return g;
                return Mathf.Max(0f, g - (Time.time - LandedAtTime));
            }
        }

        /// <summary>True tant que la grâce de période post-landing n'est pas expirée.</summary>
        public static bool IsInGracePeriod => GraceRemaining > 0f;

        /// <summary>
        /// Compte les ennemis vivants pour le plafond anti-perf. Inclut les slots de vent en cours de délai.
        /// Cache utilisé 0.5s pour éviter le FindObjectsOfType<EnemyAI> spam à chaque tick UI / spawn check.
        /// </summary>
        public static int CountAliveEnemies()
        {
            // Rescans the scene for EnemyAI at most every 0.5 seconds; calls in between reuse the
            // last count.
            if (Time.time - _enemyCountCacheTime >= 0.5f)
            {
                int count = 0;
                EnemyAI[] all = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                for (int i = 0; i < all.Length; i++)
                {
                    EnemyAI e = all[i];
                    if (e == null || e.isEnemyDead) continue;
                    count++;
                }
                _enemyCountCache = count;
                _enemyCountCacheTime = Time.time;
            }
            // Pending vent spawns are added on every read, so they count immediately even while
            // the cache is stale.
            return _enemyCountCache + _pendingVentSpawns;
        }

        /// <summary>
        /// Host-only : déduit un coût du pool de crédits du Director. Utilisé pour
        /// les challenging kills (et tout autre paywall futur). Broadcast automatique.
        /// </summary>
        public static void SpendCredits(int amount)
        {
            // Host-only; zero or negative amounts are ignored.
            if (!NetworkSync.IsHost || amount <= 0) return;
            // Unlike spawns and tricks, this does not require enough credits: the balance is
            // floored at 0, while the full amount is still added to the spent total.
            Credits = Mathf.Max(0f, Credits - amount);
            CreditsSpentThisRound += amount;
            NetworkSync.BroadcastCredits(Credits);
        }

        /// <summary>True si le plafond d'ennemis est aussi atteint (option désactivée → false).</summary>
        public static bool IsEnemyCapReached
        {
            get
            {
                // A cap of 0 or less turns the check off.
                int cap = ConfigManager.EffectiveMaxAliveEnemies;
                return cap > 0 && CountAliveEnemies() >= cap;
            }
        }

        // ---------------------- Special Tricks (atmosphere) ----------------------

        /// <summary>Coût d'un piège d'atmosphère (multipliable dynamiquement par UpgradeManager).</summary>
        public static int GetTrickCost(int trickId)
        {
            // Looks up the configured base cost for the trick, scales it by the upgrade multiplier
            // and rounds, never below 0; unknown ids cost 0.
            int baseCost;
            switch (trickId)
            {
                case TrickCutLights: baseCost = ConfigManager.EffectiveTrickCutLightsCost; break;
                case TrickSteamValves: baseCost = ConfigManager.EffectiveTrickSteamValvesCost; break;
                case TrickAmbientSound: baseCost = ConfigManager.EffectiveTrickAmbientSoundCost; break;
                case TrickMeteorShower: baseCost = ConfigManager.EffectiveTrickMeteorShowerCost; break;
                default: baseCost = 0; break;
            }
            // Example: base 50 with multiplier 1.5 gives 75.
            return Mathf.Max(0, Mathf.RoundToInt(baseCost * UpgradeManager.TrickCostMultiplier));
        }

        /// <summary>
        /// Host-only: validates credits, executes the trick, deducts credits, broadcasts to all clients.
        /// </summary>
        public static bool ServerTriggerTrick(int trickId)
        {
            // Host-only. Every failure returns false with no change to credits: no round, not
            // landed or leaving, grace period, too few credits, or an executor that found nothing
            // to act on.
            if (!NetworkSync.IsHost || !IsDirectorActive)
            {
                return false;
            }

            if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving)
            {
                return false;
            }

            // Sigma 3.2 : grace period — pas de pièges pendant la période de grâce du landing.
            if (IsInGracePeriod) return false;

            // Affordability is checked before the executor runs; the executor itself only
            // validates and broadcasts.
            int cost = GetTrickCost(trickId);
            if (Credits < cost)
            {
                return false;
            }

            bool success;
            switch (trickId)
            {
                case TrickCutLights:
                    success = ServerExecuteCutLights();
                    break;
                case TrickSteamValves:
                    success = ServerExecuteSteamValves();
                    break;
                case TrickAmbientSound:
                    success = ServerExecuteAmbientSound();
                    break;
                case TrickMeteorShower:
                    success = ServerExecuteMeteorShower();
                    break;
                default:
                    success = false;
                    break;
            }

            // Credits are only deducted when the executor succeeded.
            if (success)
            {
                Credits -= cost;
                CreditsSpentThisRound += cost;
                NetworkSync.BroadcastCredits(Credits);
            }

            return success;
        }

        private static bool ServerExecuteCutLights()
        {
            // Fails when there is no breaker box or its power is already off, so cutting lights
            // twice is not charged twice.
            BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            if (breaker == null || !breaker.isPowerOn)
            {
                return false;
            }

            // The breaker is switched off by each client in ClientApplyTrickEffect, not here.
            NetworkSync.BroadcastTrickEffect(TrickCutLights, "");
            Plugin.Log.LogInfo("[Director Trick] Cut facility lights via BreakerBox.");
            return true;
        }

        /// <summary>
        /// Sorting by x, then y, then z gives every machine the same valve order from the same
        /// scene, so the indexes the host broadcasts select the same valves on each client.
        /// </summary>
        private static SteamValveHazard[] GetSortedSteamValves()
        {
            SteamValveHazard[] valves = UnityEngine.Object.FindObjectsOfType<SteamValveHazard>();
            if (valves == null || valves.Length == 0)
            {
                return Array.Empty<SteamValveHazard>();
            }

            // Ties on all three coordinates keep whatever order Array.Sort produces.
            Array.Sort(valves, (a, b) =>
            {
                Vector3 pa = a.transform.position;
                Vector3 pb = b.transform.position;
                int cmp = pa.x.CompareTo(pb.x);
                if (cmp != 0) return cmp;
                cmp = pa.y.CompareTo(pb.y);
                if (cmp != 0) return cmp;
                return pa.z.CompareTo(pb.z);
            });
            return valves;
        }

        /// <summary>
        /// Picks up to three random valves that have neither burst nor been repaired and broadcasts
        /// their sorted indexes; fails if none qualify.
        /// </summary>
        private static bool ServerExecuteSteamValves()
        {
            SteamValveHazard[] valves = GetSortedSteamValves();
            if (valves.Length == 0)
            {
                return false;
            }

            List<int> intactIndices = new List<int>();
            for (int i = 0; i < valves.Length; i++)
            {
                SteamValveHazard valve = valves[i];
                if (valve == null)
                {
                    continue;
                }

                Traverse traverse = Traverse.Create(valve);
                bool valveHasBurst = traverse.Field("valveHasBurst").GetValue<bool>();
                bool valveHasBeenRepaired = traverse.Field("valveHasBeenRepaired").GetValue<bool>();
                // Burst and repaired flags are read through reflection; a valve with either set is
                // skipped.
                if (valveHasBurst || valveHasBeenRepaired)
                {
                    continue;
                }

                intactIndices.Add(i);
            }

            if (intactIndices.Count == 0)
            {
                return false;
            }

            // Fisher-Yates shuffle
            for (int i = intactIndices.Count - 1; i > 0; i--)
            {
                // Fisher-Yates swap: each position i is swapped with a random j from 0 to i
                // inclusive, so every order is equally likely.
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = intactIndices[i];
                intactIndices[i] = intactIndices[j];
                intactIndices[j] = tmp;
            }

            // At most three valves; with two intact valves both are taken.
            int ventsToBurst = Mathf.Min(3, intactIndices.Count);
            List<int> selected = intactIndices.GetRange(0, ventsToBurst);
            // Indexes are joined with commas, for example "4,0,7", and parsed back the same way by
            // clients.
            string paramStr = string.Join(",", selected);

            NetworkSync.BroadcastTrickEffect(TrickSteamValves, paramStr);
            Plugin.Log.LogInfo($"[Director Trick] Burst {ventsToBurst} steam valve(s): [{paramStr}].");
            return true;
        }

        /// <summary>
        /// Collects the level's inside ambience clips first and then the clips inside its insanity
        /// entries, skipping nulls. The broadcast index points into this combined list.
        /// </summary>
        private static AudioClip[] GetInsideAmbientClips()
        {
            List<AudioClip> allClips = new List<AudioClip>();
            object ambienceObj = null;

            if (StartOfRound.Instance?.currentLevel != null)
            {
                // The current level's ambience field is tried first; the sound manager's current
                // ambience is used only if that is null.
                ambienceObj = Traverse.Create(StartOfRound.Instance.currentLevel).Field("levelAmbienceClips").GetValue();
            }

            // Both lookups go through reflection, so a missing field gives null and leads to an
            // empty result.
            if (ambienceObj == null && SoundManager.Instance != null)
            {
                ambienceObj = Traverse.Create(SoundManager.Instance).Field("currentLevelAmbience").GetValue();
            }

            if (ambienceObj != null)
            {
                Traverse ambienceTraverse = Traverse.Create(ambienceObj);

                AudioClip[] insideClips = ambienceTraverse.Field("insideAmbience").GetValue<AudioClip[]>();
                if (insideClips != null)
                {
                    foreach (AudioClip clip in insideClips)
                    {
                        if (clip != null) allClips.Add(clip);
                    }
                }

                // Insanity entries are read as a generic array of objects, and each contributes
                // its audioClip field.
                Array insideInsanity = ambienceTraverse.Field("insideAmbienceInsanity").GetValue() as Array;
                if (insideInsanity != null)
                {
                    foreach (object valObj in insideInsanity)
                    {
                        if (valObj != null)
                        {
                            AudioClip clip = Traverse.Create(valObj).Field("audioClip").GetValue<AudioClip>();
                            if (clip != null) allClips.Add(clip);
                        }
                    }
                }
            }

            return allClips.ToArray();
        }

        /// <summary>
        /// Sends a random clip index rather than the clip; each client rebuilds the same list and
        /// plays that index.
        /// </summary>
        private static bool ServerExecuteAmbientSound()
        {
            AudioClip[] clips = GetInsideAmbientClips();
            if (clips.Length == 0)
            {
                return false;
            }

            // The index range covers the combined inside and insanity list built above.
            int index = UnityEngine.Random.Range(0, clips.Length);
            NetworkSync.BroadcastTrickEffect(TrickAmbientSound, index.ToString());
            Plugin.Log.LogInfo($"[Director Trick] Played ambient sound #{index} ({clips[index].name}).");
            return true;
        }

        /// <summary>
        /// Refuses if a meteor shower already looks active, and succeeds only if TimeOfDay has a
        /// float meteorShowerAtTime field; scheduling happens on clients.
        /// </summary>
        private static bool ServerExecuteMeteorShower()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
            {
                return false;
            }

            Type type = tod.GetType();

            // Three possible field names are tried for the active flag; if none exists the active
            // check is skipped.
            FieldInfo fieldActive = type.GetField("meteorShowerActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                                    type.GetField("doingMeteorShower", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                                    type.GetField("activeMeteorShower", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Only a bool field is read; any other type is ignored.
            if (fieldActive != null && fieldActive.FieldType == typeof(bool))
            {
                bool isActive = (bool)fieldActive.GetValue(tod);
                if (isActive)
                {
                    Plugin.Log.LogInfo("[Director Trick] Meteor shower is already active.");
                    return false;
                }
            }

            // The presence of this float field decides success, matching the field
            // ScheduleMeteorShowerLocal writes.
            FieldInfo fieldTime = type.GetField("meteorShowerAtTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldTime != null && fieldTime.FieldType == typeof(float))
            {
                // An empty parameter; clients compute the time themselves.
                NetworkSync.BroadcastTrickEffect(TrickMeteorShower, "");
                Plugin.Log.LogInfo("[Director Trick] Meteor shower triggered.");
                return true;
            }

            Plugin.Log.LogWarning("[Director Trick] Meteor shower field not found in this Lethal Company version.");
            return false;
        }

        /// <summary>
        /// Moves the shower time just behind the current day time on this machine and clears a done
        /// flag if one exists. Missing TimeOfDay or a missing float field does nothing.
        /// </summary>
        private static void ScheduleMeteorShowerLocal()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
            {
                return;
            }

            Type type = tod.GetType();
            FieldInfo fieldTime = type.GetField("meteorShowerAtTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldTime == null || fieldTime.FieldType != typeof(float))
            {
                return;
            }

            // Example: normalized time 0.4 gives 0.399. The value is clamped to 0.001–0.98, so at
            // the very start it is 0.001 and late in the day it stays at 0.98.
            float newTime = Mathf.Clamp(tod.normalizedTimeOfDay - 0.001f, 0.001f, 0.98f);
            fieldTime.SetValue(tod, newTime);

            // Reset "hasDoneMeteorShower" flag si présent, pour que la météo de cette manche se déclenche même si déjà fait plus tôt.
            FieldInfo fieldDone = type.GetField("meteorShowerOccurred", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                  ?? type.GetField("hasDoneMeteorShower", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Either name is accepted, and it is only written when it is a bool.
            if (fieldDone != null && fieldDone.FieldType == typeof(bool))
            {
                fieldDone.SetValue(tod, false);
            }
        }

        /// <summary>
        /// Applique un trick localement (appelé par le client recevant le RPC).
        /// </summary>
        public static void ClientApplyTrickEffect(int trickId, string param)
        {
            // Applies the host's broadcast locally. Unknown ids fall through the switch and do
            // nothing.
            switch (trickId)
            {
                case TrickCutLights:
                {
                    BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                    if (breaker != null)
                    {
                        // The breaker's SetSwitchesOff method is called through reflection, then
                        // its power flag is cleared.
                        Traverse.Create(breaker).Method("SetSwitchesOff").GetValue();
                        breaker.isPowerOn = false;
                    }

                    // Power is switched off through the round manager even when no breaker box was
                    // found.
                    RoundManager.Instance?.SwitchPower(false);
                    break;
                }

                case TrickSteamValves:
                {
                    if (!string.IsNullOrEmpty(param))
                    {
                        // The same sorted list the host used, so the broadcast indexes refer to
                        // the same valves.
                        SteamValveHazard[] sortedValves = GetSortedSteamValves();
                        string[] parts = param.Split(',');
                        foreach (string s in parts)
                        {
                            // Unparseable or out-of-range entries are skipped one by one; the rest
                            // still apply.
                            if (int.TryParse(s, out int valveIndex) && valveIndex >= 0 && valveIndex < sortedValves.Length)
                            {
                                SteamValveHazard valve = sortedValves[valveIndex];
                                if (valve != null)
                                {
                                    Traverse traverse = Traverse.Create(valve);
                                    // Sets near-zero crack and burst times and clears the repaired
                                    // flag on each chosen valve.
                                    traverse.Field("valveCrackTime").SetValue(0.0005f);
                                    traverse.Field("valveBurstTime").SetValue(0.001f);
                                    traverse.Field("valveHasBeenRepaired").SetValue(false);
                                }
                            }
                        }
                    }
                    break;
                }

                case TrickAmbientSound:
                {
                    // A non-numeric parameter or an index past this client's clip list plays
                    // nothing.
                    if (int.TryParse(param, out int clipIndex))
                    {
                        AudioClip[] clips = GetInsideAmbientClips();
                        if (clipIndex >= 0 && clipIndex < clips.Length)
                        {
                            AudioClip clip = clips[clipIndex];
                            // Plays through the sound manager's ambience source when available,
                            // otherwise at the local player's position.
                            if (SoundManager.Instance != null && SoundManager.Instance.ambienceAudio != null)
                            {
                                SoundManager.Instance.ambienceAudio.PlayOneShot(clip);
                            }
                            else if (StartOfRound.Instance?.localPlayerController != null)
                            {
                                // PlayClipAtPoint creates a temporary audio source at that point.
                                AudioSource.PlayClipAtPoint(clip, StartOfRound.Instance.localPlayerController.transform.position);
                            }
                        }
                    }
                    break;
                }

                case TrickMeteorShower:
                {
                    // Each receiving client schedules the shower on its own TimeOfDay.
                    ScheduleMeteorShowerLocal();

                    // Only the Director's client shows the confirmation tip.
                    if (IsLocalPlayerDirector)
                    {
                        HUDManager.Instance?.DisplayTip(
                            "TRICK ACTIVATED",
                            $"Meteor shower incoming!",
                            false,
                            false,
                            "LC_Tip1");
                    }
                    break;
                }
            }
        }

        // ---------------------- Visibility / camera ----------------------

        /// <summary>
        /// Pour le Director local : selon la config, désactive les scripts de culling de salles
        /// (AdjacentRoomCulling), réactive les renderers de toutes les salles (composants "Tile")
        /// et allonge la distance de rendu de la caméra. Sinon, restaure le culling.
        /// </summary>
        public static void ApplyRoomCullingForDirector()
        {
            // Does nothing unless the local player is the Director.
            if (!IsLocalPlayerDirector)
            {
                return;
            }

            bool disable = ConfigManager.DisableRoomCulling.Value;

            // Includes inactive objects, and matches the culling script by type name since it is
            // not referenced as a type here.
            MonoBehaviour[] allBehaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in allBehaviours)
            {
                if (behaviour == null) continue;

                string typeName = behaviour.GetType().Name;
                // With culling disabled in config the scripts are turned off; otherwise the else
                // branch restores them.
                if (typeName == "AdjacentRoomCulling")
                {
                    behaviour.enabled = !disable;
                }
            }

            if (disable)
            {
                // Affiche TOUTES les salles : composants (Tile) dont les
                // renderers peuvent rester disabled.
                MonoBehaviour[] solidTiles = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true);
                // A second full scan finds components named Tile and enables all their renderers,
                // inactive children included.
                foreach (MonoBehaviour obj in solidTiles)
                {
                    if (obj == null) continue;
                    if (obj.GetType().Name != "Tile") continue;

                    // Once enabled here, these renderers stay on until some other code turns them
                    // off.
                    Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
                    foreach (Renderer renderer in renderers)
                    {
                        if (renderer != null)
                            renderer.enabled = true;
                    }
                }

                Camera cam = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
                if (cam != null)
                {
                    // The original far clip is cached only once, so repeated calls do not
                    // overwrite it with 450.
                    if (_originalFarClipPlane < 0f)
                    {
                        _originalFarClipPlane = cam.farClipPlane;
                    }
                    // Raises the far clip to at least 450; a larger existing value is kept.
                    cam.farClipPlane = Mathf.Max(cam.farClipPlane, 450f);
                }

                // Marks the work as done so TickRound does not repeat the scans.
                _cullingDisabledThisRound = true;
            }
            else
            {
                RestoreRoomCulling();
            }
        }

        /// <summary>
        /// Re-enables every culling script and puts back the cached far clip plane. It can run on
        /// any client; the camera is only changed if a value was cached.
        /// </summary>
        public static void RestoreRoomCulling()
        {
            // Réactive le culling
            MonoBehaviour[] allBehaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in allBehaviours)
            {
                if (behaviour == null) continue;

                string typeName = behaviour.GetType().Name;
                if (typeName == "AdjacentRoomCulling")
                {
                    behaviour.enabled = true;
                }
            }

            // Restaure la distance de rendu de la camera
            Camera cam = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
            // Only a cached positive value is restored, and the cache is reset to -1 so the next
            // disable caches again.
            if (cam != null && _originalFarClipPlane > 0f)
            {
                cam.farClipPlane = _originalFarClipPlane;
                _originalFarClipPlane = -1f;
            }

            // Clearing the flag lets TickRound reapply culling changes later in the round if
            // needed.
            _cullingDisabledThisRound = false;
        }

        /// <summary>
        /// Hides the Director player's renderers, name canvas and character controller on this
        /// machine, recording each renderer it turns off.
        /// </summary>
        public static void ApplyDirectorVisibilityToAll()
        {
            PlayerControllerB director = GetDirectorPlayer();
            if (director == null)
            {
                return;
            }

            // Hidden renderers are recorded under the Director's client id so they can be restored
            // per player.
            if (!_hiddenRenderers.TryGetValue(director.actualClientId, out List<Renderer> list))
            {
                list = new List<Renderer>();
                _hiddenRenderers[director.actualClientId] = list;
            }

            Renderer[] renderers = director.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                // Only renderers that are currently enabled are disabled and recorded, so
                // restoring never turns on something that was already off.
                if (rend != null && rend.enabled)
                {
                    rend.enabled = false;
                    list.Add(rend);
                }
            }

            if (director.usernameCanvas != null && director.usernameCanvas.enabled)
            {
                director.usernameCanvas.enabled = false;
            }

            // Disabling the controller is part of the hiding and is undone in
            // RestorePlayerVisuals.
            if (director.thisController != null && director.thisController.enabled)
            {
                director.thisController.enabled = false;
            }
        }

        /// <summary>
        /// Re-enables the name canvas and character controller, unmutes voice for that client's
        /// player, then re-enables the recorded renderers and drops the record.
        /// </summary>
        public static void RestorePlayerVisuals(ulong clientId)
        {
            if (StartOfRound.Instance != null)
            {
                foreach (PlayerControllerB otherPlayer in StartOfRound.Instance.allPlayerScripts)
                {
                    if (otherPlayer != null && otherPlayer.actualClientId == clientId)
                    {
                        if (otherPlayer.usernameCanvas != null)
                        {
                            otherPlayer.usernameCanvas.enabled = true;
                        }

                        if (otherPlayer.thisController != null)
                        {
                            otherPlayer.thisController.enabled = true;
                        }

                        // Voice audio is unmuted here as part of restoring the player.
                        if (otherPlayer.currentVoiceChatAudioSource != null)
                        {
                            otherPlayer.currentVoiceChatAudioSource.mute = false;
                        }

                        break;
                    }
                }
            }

            // With no record for this client, only the components above are restored.
            if (_hiddenRenderers.TryGetValue(clientId, out List<Renderer> list))
            {
                foreach (Renderer rend in list)
                {
                    if (rend != null)
                    {
                        rend.enabled = true;
                    }
                }

                list.Clear();
                _hiddenRenderers.Remove(clientId);
            }
        }

        public static void RestoreAllVisuals()
        {
            // The keys are copied first because RestorePlayerVisuals removes entries, and changing
            // a dictionary while enumerating it throws.
            List<ulong> keys = new List<ulong>(_hiddenRenderers.Keys);
            foreach (ulong clientId in keys)
            {
                RestorePlayerVisuals(clientId);
            }
        }
    }
}
