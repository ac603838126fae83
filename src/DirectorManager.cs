/*
 * Runs director mode as process-wide static state for the round. TickRound, called with the
 * elapsed frame time, starts the round once the ship has landed. It then accrues credits from the
 * in-game hour and moon power, keeps the director hidden and forces departure once every survivor
 * has died. OnRoundStarted, OnLevelGenerated and OnReturnToOrbit reset counters, rebuild the
 * priced inside and outside enemy catalogs, and switch room culling on the director's own machine.
 * Host-only entry points check the grace period, enemy cap and credits, deduct the price and
 * broadcast the balance through NetworkSync. Tricks are broadcast as an id plus a string parameter
 * that ClientApplyTrickEffect replays locally.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;

namespace LethalDirector
{
    /// <summary>
    /// One priced monster of the director's inside or outside catalog.
    /// </summary>
    public class SpawnEntryInfo
    {
        public int CatalogIndex;
        /// <summary>Index in the current moon's own list, or -1 off-moon.</summary>
        public int NativeLevelIndex;
        public EnemyType EnemyType;
        public string DisplayName;
        /// <summary>Share of the moon's summed native rarity, in percent; 0 off-moon.</summary>
        public float SpawnPercentage;
        public int BasePrice;
        public int FinalPrice;
        public bool IsOutside;
        public bool IsOffMoon;
    }

    /// <summary>
    /// Everything here is static, so values survive between rounds until OnRoundStarted or
    /// OnReturnToOrbit resets them.
    /// </summary>
    public static partial class DirectorManager
    {
        /// <summary>
        /// Sentinel for "no director": client id 0 is a real id in Netcode (the server's), so the
        /// largest ulong marks the empty slot instead.
        /// </summary>
        public const ulong NoDirectorId = ulong.MaxValue;

        /// <summary>
        /// Only SetDirectorClientId changes this, so switching directors always goes through its
        /// visual restore of the previous one.
        /// </summary>
        public static ulong DirectorClientId { get; private set; } = NoDirectorId;
        public static bool HasDirector => DirectorClientId != NoDirectorId;
        /// <summary>
        /// Set true by OnRoundStarted (reached from TickRound on landing) and false only by
        /// OnReturnToOrbit.
        /// </summary>
        public static bool IsRoundActive { get; private set; }
        /// <summary>
        /// Kept as a float so per-frame accrual of fractions adds up; spending compares it against
        /// integer prices.
        /// </summary>
        public static float Credits { get; set; }
        /// <summary>
        /// Recomputed every landed tick in TickRound and reset to 0 at round start, so it reads 0
        /// until the first landed tick.
        /// </summary>
        public static float CurrentCreditsPerSecond { get; private set; }
        public static int CurrentHour24 { get; private set; } = 8;
        public static float MoonMultiplier { get; private set; } = 1f;
        /// <summary>
        /// Zero until a level is loaded; once computed it is at least 1, so it never divides to
        /// nothing.
        /// </summary>
        public static int CurrentMoonTotalPower { get; private set; }
        /// <summary>
        /// Both lists are cleared and refilled by RebuildEnemyCatalog, and each entry's
        /// CatalogIndex equals its position after sorting.
        /// </summary>
        public static List<SpawnEntryInfo> InsideEnemies { get; } = new List<SpawnEntryInfo>();
        public static List<SpawnEntryInfo> OutsideEnemies { get; } = new List<SpawnEntryInfo>();

        /// <summary>
        /// Gate for most host actions: a director must be assigned and the round flag must be set.
        /// </summary>
        public static bool IsDirectorActive => HasDirector && IsRoundActive;

        public static bool IsLocalPlayerDirector
        {
            get
            {
                // Reads false while the local player object is not yet loaded, even if a director
                // is assigned.
                if (!HasDirector || StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null) return false;
                return StartOfRound.Instance.localPlayerController.actualClientId == DirectorClientId;
            }
        }

        /// <summary>
        /// Broader than IsDirectorActive: for the director's own player it also returns true
        /// outside an active round whenever the ship is not in its ship phase.
        /// </summary>
        public static bool IsActiveDirector(PlayerControllerB player)
        {
            if (!HasDirector || player == null || player.actualClientId != DirectorClientId) return false;

            if (IsRoundActive) return true;

            // Outside an active round, the director counts as active whenever the ship is not in orbit.
            var sor = StartOfRound.Instance;
            return sor != null && !sor.inShipPhase;
        }

        /// <summary>
        /// A linear scan that skips slots which are not player-controlled, so it yields null when
        /// the director's slot is not currently controlled.
        /// </summary>
        public static PlayerControllerB GetDirectorPlayer()
        {
            if (!HasDirector || StartOfRound.Instance == null) return null;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p != null && p.isPlayerControlled && p.actualClientId == DirectorClientId)
                    return p;
            }
            return null;
        }

        public static string GetDirectorName()
        {
            var p = GetDirectorPlayer();
            // Falls back to the literal "None" for logs and UI when no controlled director player
            // is found.
            return p != null ? p.playerUsername : "None";
        }

        public static void SetDirectorClientId(ulong clientId)
        {
            // The previous director's hidden renderers and disabled components are restored only
            // on a real switch; re-assigning the same id or assigning from none skips it, and
            // passing NoDirectorId clears the director after restoring the old one.
            if (DirectorClientId != NoDirectorId && DirectorClientId != clientId)
            {
                RestorePlayerVisuals(DirectorClientId);
            }
            DirectorClientId = clientId;
            Plugin.Log.LogInfo($"[Director] Set to: {GetDirectorName()} (ClientId={clientId})");
        }
        /// <summary>
        /// Integer trick ids shared by the cost lookup, the host executors and
        /// ClientApplyTrickEffect; any other id costs 0 and is rejected by ServerTriggerTrick.
        /// </summary>
        public const int TrickCutLights = 1;
        public const int TrickSteamValves = 2;
        public const int TrickAmbientSound = 3;
        public const int TrickMeteorShower = 4;

        /// <summary>
        /// Arms the wipe check: departure is forced only after at least one non-director player has
        /// been seen alive this round.
        /// </summary>
        private static bool _hadLivingSurvivorThisRound;
        /// <summary>
        /// Seconds since the host's last credit broadcast; reset to zero at each broadcast.
        /// </summary>
        private static float _creditSyncTimer;
        /// <summary>
        /// Once set, TickRound stops re-running the scene-wide culling scan every tick; it is
        /// cleared on round start, on each level generation and by RestoreRoomCulling.
        /// </summary>
        private static bool _cullingDisabledThisRound;
        /// <summary>
        /// Saved camera far clip plane; -1 means nothing is saved, and RestoreRoomCulling writes it
        /// back only when a positive value is stored.
        /// </summary>
        private static float _originalFarClipPlane = -1f;
        /// <summary>
        /// Per client id, the renderers this class itself disabled, so a restore re-enables exactly
        /// those and leaves renderers that were already off untouched.
        /// </summary>
        private static readonly Dictionary<ulong, List<Renderer>> _hiddenRenderers
            = new Dictionary<ulong, List<Renderer>>();

        /// <summary>
        /// Time.time of the landing as seen by TickRound, or -1 before it; GraceRemaining counts
        /// from this value.
        /// </summary>
        public static float LandedAtTime { get; private set; } = -1f;

        /// <summary>
        /// Entered from TickRound on the first frame the ship is landed and not leaving, so it runs
        /// once per landing on each peer that ticks.
        /// </summary>
        public static void OnRoundStarted()
        {
            IsRoundActive = true;
            // The round starts from the upgrade-derived starting balance rather than zero;
            // OnReturnToOrbit zeroes it again.
            Credits = UpgradeManager.DirectorStartCredits;
            CurrentCreditsPerSecond = 0f;
            CurrentHour24 = 8;
            _hadLivingSurvivorThisRound = false;
            _creditSyncTimer = 0f;
            _cullingDisabledThisRound = false;
            LandedAtTime = -1f;
            // Clearing this allows OnLevelGenerated to place Old Bird nests once more for the new
            // round.
            _oldBirdNestsDone = false;
            EnemiesSpawnedThisRound = 0;
            CreditsSpentThisRound = 0;
            _pendingVentSpawns = 0;

            // Push the host config to every client at round start.
            if (NetworkSync.IsHost)
            {
                NetworkSync.BroadcastConfig();
            }

            // Both are recomputed again in OnLevelGenerated, which may see more complete level
            // data than this early call.
            CalculateMoonMultiplier();
            RebuildEnemyCatalog();

            if (HasDirector)
            {
                // Hiding is purely local, so every peer that starts the round hides the director's
                // renderers on its own copy of the player.
                ApplyDirectorVisibilityToAll();
                if (IsLocalPlayerDirector)
                {
                    DirectorController.Instance?.EnterDirectorMode();
                    HUDManager.Instance?.DisplayTip(
                        "DIRECTOR MODE ACTIVE",
                        $"[{ConfigManager.MenuKey.Value}] Menu  |  [{ConfigManager.NightVisionKey.Value}] Night Vision  |  [{ConfigManager.TeleportPlayerKey.Value}] TP Player  |  Scroll: Speed");
                }
            }
        }

        /// <summary>
        /// Can run several times per moon: the catalog is rebuilt each time, but the host places
        /// Old Bird nests only once per round because the flag is set before placing.
        /// </summary>
        public static void OnLevelGenerated()
        {
            CalculateMoonMultiplier();
            RebuildEnemyCatalog();

            if (NetworkSync.IsHost && HasDirector && !_oldBirdNestsDone)
            {
                _oldBirdNestsDone = true;
                SpawnOldBirdNestsHost();
            }

            // Only the director's own machine touches culling and vent highlights; other players
            // keep normal culling.
            if (IsDirectorActive && IsLocalPlayerDirector)
            {
                // OnLevelGenerated can run more than once per moon.
                // Re-arm a full culling disable each time so the world stays visible.
                _cullingDisabledThisRound = false;
                ApplyRoomCullingForDirector();
                DirectorController.Instance?.RefreshVentHighlights();
            }
        }

        /// <summary>
        /// The order matters: possession is released before director mode is exited, and visuals
        /// and culling are restored before the round flag drops. ExitDirectorMode receives true
        /// only when the ship is leaving and this machine is the director's.
        /// </summary>
        public static void OnReturnToOrbit(bool shipLeaving = false)
        {
            if (shipLeaving) MatchManager.OnShipLeaving();
            LandedAtTime = -1f;
            // Nothing else in this teardown depends on the cleared enemy commands; unspent credits
            // and the catalog are wiped below, so nothing carries into the next landing.
            EnemyCommandManager.ClearAll();
            // Break possession and give the director their own controller back.
            if (NetworkSync.IsHost) PossessionManager.ServerRelease();
            PossessionManager.ResetLocal();
            var ctrl = DirectorController.Instance;
            if (ctrl != null && ctrl.IsInDirectorMode)
                ctrl.ExitDirectorMode(shipLeaving && IsLocalPlayerDirector);
            RestoreAllVisuals();
            RestoreRoomCulling();
            IsRoundActive = false;
            Credits = 0f;
            _hadLivingSurvivorThisRound = false;
            _cullingDisabledThisRound = false;
            InsideEnemies.Clear();
            OutsideEnemies.Clear();
        }

        /// <summary>
        /// Example: maxEnemyPowerCount 4 plus maxOutsideEnemyPowerCount 8 gives 12; with a divisor
        /// of 10 the multiplier is 1.2. A configured divisor below 1 is treated as 1, and with no
        /// level loaded the multiplier stays 1 and the power 0.
        /// </summary>
        public static void CalculateMoonMultiplier()
        {
            MoonMultiplier = 1f;
            CurrentMoonTotalPower = 0;
            if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
            {
                var level = StartOfRound.Instance.currentLevel;
                // Sum of the moon's inside and outside power caps.
                CurrentMoonTotalPower = Mathf.Max(1, level.maxEnemyPowerCount + level.maxOutsideEnemyPowerCount);
                float divisor = Mathf.Max(1f, ConfigManager.EffectiveMoonPowerDivisor);
                // Credits scale with the moon's total power.
                MoonMultiplier = Mathf.Max(0.05f, CurrentMoonTotalPower / divisor);
            }
        }

        /// <summary>
        /// Builds each catalog in two passes: first the current moon's natively spawnable types
        /// with their rarity and list index, then every type from any moon that is still missing,
        /// marked (-1, -1) as off-moon. The Old Bird is forced into the outside map before both
        /// lists are priced, sorted and indexed.
        /// </summary>
        public static void RebuildEnemyCatalog()
        {
            InsideEnemies.Clear();
            OutsideEnemies.Clear();

            if (StartOfRound.Instance == null || StartOfRound.Instance.currentLevel == null) return;
            SelectableLevel current = StartOfRound.Instance.currentLevel;
            SelectableLevel[] allMoons = StartOfRound.Instance.levels;

            // Current-moon spawnable data. An entry with rarity <= 0 never spawns on this
            // moon, so it is treated as an off-moon monster instead.
            var insideMap = new Dictionary<EnemyType, (int rarity, int nativeIndex)>();
            var outsideMap = new Dictionary<EnemyType, (int rarity, int nativeIndex)>();
            if (current.Enemies != null)
            {
                for (int i = 0; i < current.Enemies.Count; i++)
                {
                    var spawnable = current.Enemies[i];
                    // The first occurrence of a type wins, and i is its index in current.Enemies,
                    // later sent as the vent's enemy type index; entries with rarity 0 are left
                    // for the off-moon pass.
                    if (spawnable?.enemyType?.enemyPrefab != null && spawnable.rarity > 0 && !insideMap.ContainsKey(spawnable.enemyType)) insideMap[spawnable.enemyType] = (spawnable.rarity, i);
                }
            }
            if (current.OutsideEnemies != null)
            {
                for (int i = 0; i < current.OutsideEnemies.Count; i++)
                {
                    var spawnable = current.OutsideEnemies[i];
                    if (spawnable?.enemyType?.enemyPrefab != null && spawnable.rarity > 0 && !outsideMap.ContainsKey(spawnable.enemyType)) outsideMap[spawnable.enemyType] = (spawnable.rarity, i);
                }
            }

            // Monsters of other moons, priced with the off-moon multiplier.
            int insideCount = insideMap.Count;
            int outsideCount = outsideMap.Count;
            if (allMoons != null)
            {
                // The current moon is also in levels; its rarity-0 entries end up off-moon here,
                // while native entries are kept because ContainsKey protects them.
                foreach (var moon in allMoons)
                {
                    if (moon == null) continue;
                    if (moon.Enemies != null)
                    {
                        foreach (var sp in moon.Enemies)
                            if (sp?.enemyType?.enemyPrefab != null && !insideMap.ContainsKey(sp.enemyType)) insideMap[sp.enemyType] = (-1, -1);
                    }
                    if (moon.OutsideEnemies != null)
                    {
                        foreach (var sp in moon.OutsideEnemies)
                            if (sp?.enemyType?.enemyPrefab != null && !outsideMap.ContainsKey(sp.enemyType)) outsideMap[sp.enemyType] = (-1, -1);
                    }
                }
            }

            // Must run before BuildCatalogList so the Old Bird gets a price and a place in the
            // outside list.
            EnsureOldBirdInCatalog(outsideMap);

            // Native prices scale with each enemy's share of the moon's rarity.
            BuildCatalogList(insideMap, InsideEnemies, false, insideCount);
            BuildCatalogList(outsideMap, OutsideEnemies, true, outsideCount);
        }

        /// <summary>
        /// Logs a host-side spawn refusal with its reason.
        /// </summary>
        private static bool Refuse(string enemyName, string reason)
        {
            Plugin.Log.LogWarning($"[Director] Spawn of '{enemyName}' refused: {reason}.");
            return false;
        }

        // --- Dormant Old Bird (nests) ---

        /// <summary>
        /// Takes a natural Old Bird nest (EnemyAINestSpawnObject) out of the world and returns
        /// its position/rotation, or false when the moon has no such nest.
        /// </summary>
        private static bool TryTakeOldBirdNest(EnemyType oldBird, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            try
            {
                var nestType = AccessTools.TypeByName("EnemyAINestSpawnObject");
                if (nestType == null) return false;
                foreach (var o in Object.FindObjectsOfType(nestType))
                {
                    var comp = o as Component;
                    if (comp == null) continue;
                    var enemyType = Traverse.Create(comp).Field("enemyType").GetValue() as EnemyType;
                    if (enemyType != oldBird && !IsOldBird(enemyType)) continue;

                    pos = comp.transform.position;
                    rot = comp.transform.rotation;

                    // Remove it from the round's nest list before destroying it.
                    var list = RoundManager.Instance != null
                        ? Traverse.Create(RoundManager.Instance).Field("enemyNestSpawnObjects").GetValue() as System.Collections.IList
                        : null;
                    if (list != null && list.Contains(comp)) list.Remove(comp);

                    var netObj = comp.GetComponent<NetworkObject>();
                    if (netObj != null && netObj.IsSpawned) netObj.Despawn(true);
                    else Object.Destroy(comp.gameObject);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[Director] Old Bird nest lookup failed: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Cached after the first successful lookup; a failed lookup is not cached, so the costly
        /// resource scan repeats on the next call.
        /// </summary>
        private static EnemyType _oldBirdType;

        private static EnemyType GetOldBirdType()
        {
            if (_oldBirdType != null) return _oldBirdType;
            foreach (var et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (et == null || et.enemyPrefab == null) continue;
                if (IsOldBird(et)) { _oldBirdType = et; break; }
            }
            return _oldBirdType;
        }

        /// <summary>
        /// Reset in OnRoundStarted and set before placing, so a failed placement is not retried
        /// within the round.
        /// </summary>
        private static bool _oldBirdNestsDone;

        /// <summary>
        /// Host-only, once per round: counts the Old Bird nests already on the moon, then
        /// places extra nests at outside AI nodes away from the ship up to the configured
        /// number per moon.
        /// </summary>
        private static void SpawnOldBirdNestsHost()
        {
            int wanted = ConfigManager.EffectiveOldBirdNestsPerMoon;
            var level = StartOfRound.Instance?.currentLevel;
            if (wanted <= 0 || level == null || !level.planetHasTime) return;

            var oldBird = GetOldBirdType();
            var nestType = AccessTools.TypeByName("EnemyAINestSpawnObject");
            if (oldBird == null || nestType == null)
            {
                Plugin.Log.LogWarning("[Director] Old Bird nests are not available in this game version.");
                return;
            }
            var nestPrefab = Traverse.Create(oldBird).Field("nestSpawnPrefab").GetValue<GameObject>();
            if (nestPrefab == null)
            {
                Plugin.Log.LogWarning("[Director] Old Bird has no nest prefab: dormant Old Birds disabled.");
                return;
            }

            // Count the Old Bird nests already on the moon.
            var nestPositions = new List<Vector3>();
            foreach (var o in Object.FindObjectsOfType(nestType))
            {
                var comp = o as Component;
                if (comp == null) continue;
                var enemyType = Traverse.Create(comp).Field("enemyType").GetValue() as EnemyType;
                if (enemyType != oldBird && !IsOldBird(enemyType)) continue;
                nestPositions.Add(comp.transform.position);
            }

            int deficit = wanted - nestPositions.Count;
            if (deficit <= 0) return;

            // Falls back to objects tagged "OutsideAINode" when the round's node array is missing
            // or empty.
            var outsideNodes = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
            if (outsideNodes == null || outsideNodes.Length == 0)
                outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            if (outsideNodes == null || outsideNodes.Length == 0)
            {
                Plugin.Log.LogWarning("[Director] No outside AI node: can't place dormant Old Birds.");
                return;
            }

            // Prefer AI nodes away from the ship, else anywhere.
            var shipPos = StartOfRound.Instance.elevatorTransform != null
                ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
            var candidates = new List<Vector3>();
            foreach (var node in outsideNodes)
            {
                if (node == null) continue;
                if (Vector3.Distance(node.transform.position, shipPos) < 40f) continue;
                candidates.Add(node.transform.position);
            }
            if (candidates.Count == 0)
                foreach (var node in outsideNodes) if (node != null) candidates.Add(node.transform.position);

            // Fisher–Yates shuffle so the nests land on random nodes rather than in array order.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }

            var rm = RoundManager.Instance;
            var list = rm != null ? Traverse.Create(rm).Field("enemyNestSpawnObjects").GetValue() as System.Collections.IList : null;

            int spawned = 0;
            foreach (var pos in candidates)
            {
                if (spawned >= deficit) break;

                // Keep nests apart from each other.
                bool tooClose = false;
                // Checked against existing nests and against those placed in this loop, since each
                // new spot is appended below, keeping all nests at least 25 units apart.
                foreach (var p in nestPositions)
                    if (Vector3.Distance(p, pos) < 25f) { tooClose = true; break; }
                if (tooClose) continue;

                var spot = pos;
                // Snaps onto the navmesh within 10 units; when no navmesh is near, the raw node
                // position is used.
                if (NavMesh.SamplePosition(spot, out var hit, 10f, NavMesh.AllAreas)) spot = hit.position;

                try
                {
                    var go = Object.Instantiate(nestPrefab, spot,
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                    var comp = go.GetComponentInChildren(nestType);
                    if (comp != null)
                    {
                        // The nest is told it holds an Old Bird and joins the round's nest list
                        // before the network spawn, so the spawn sees a configured nest.
                        Traverse.Create(comp).Field("enemyType").SetValue(oldBird);
                        if (list != null) list.Add(comp);
                    }
                    var netObj = go.GetComponentInChildren<NetworkObject>();
                    if (netObj != null) netObj.Spawn(true);
                    nestPositions.Add(spot);
                    spawned++;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"[Director] Failed to place a dormant Old Bird: {e.Message}");
                    // The first failure stops all further placements for this round.
                    break;
                }
            }
            Plugin.Log.LogInfo($"[Director] Placed {spawned} dormant Old Bird(s) on {level.PlanetName}.");
        }

        /// <summary>
        /// Adds the Old Bird as an off-moon outside entry, so it is priced with its own off-moon
        /// multiplier; a type already present (native or from another moon) is left as it is.
        /// </summary>
        private static void EnsureOldBirdInCatalog(Dictionary<EnemyType, (int rarity, int nativeIndex)> outsideMap)
        {
            // Already in the catalog.
            foreach (var t in outsideMap.Keys)
                if (IsOldBird(t)) return;

            var oldBird = GetOldBirdType();
            if (oldBird != null)
            {
                outsideMap[oldBird] = (-1, -1);
                return;
            }

            Plugin.Log.LogWarning("[Director] Old Bird (RadMech) enemy type not found in this game version.");
        }

        /// <summary>
        /// Matches by case-insensitive substring of the enemy name, so any type whose name contains
        /// either phrase counts.
        /// </summary>
        public static bool IsOldBird(EnemyType et)
        {
            if (et == null || et.enemyName == null) return false;
            return et.enemyName.IndexOf("RadMech", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || et.enemyName.IndexOf("Old Bird", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <param name="nativeCount">Number of natively spawnable enemies in this part of the catalog (inside or outside).</param>
        private static void BuildCatalogList(
            Dictionary<EnemyType, (int rarity, int nativeIndex)> source,
            List<SpawnEntryInfo> target,
            bool isOutside,
            int nativeCount)
        {
            float totalRarity = 0f;
            foreach (var kvp in source)
            {
                if (kvp.Value.rarity > 0)
                {
                    totalRarity += kvp.Value.rarity;
                }
            }

            // When no native type has positive rarity, the total falls back to 100 so the division
            // below stays defined.
            if (totalRarity <= 0f)
            {
                totalRarity = 100f;
            }

            // The expected share of a native enemy: at this share it costs its base price.
            float fullPriceSharePct = 100f / Mathf.Max(1, nativeCount);
            float minMul = ConfigManager.EffectiveMinPriceMultiplier;
            float maxMul = ConfigManager.EffectiveMaxPriceMultiplier;
            // Floored at 1 so ordinary off-moon types never cost less than base; the Old Bird has
            // a separate 0.1 floor and can be cheaper.
            float offMoonMul = Mathf.Max(1f, ConfigManager.EffectiveOffMoonPriceMultiplier);
            foreach (var kvp in source)
            {
                EnemyType type = kvp.Key;
                int rarity = kvp.Value.rarity;
                int nativeIndex = kvp.Value.nativeIndex;
                // Native entries always carry rarity above 0 from the filter in
                // RebuildEnemyCatalog, so a negative rarity alone marks off-moon.
                bool offMoon = rarity < 0;
                int basePrice = ConfigManager.GetBasePrice(type);
                int finalPrice;
                float pct = 0f;

                if (offMoon)
                {
                    // Not native: priced with the off-moon multiplier (the Old Bird has its own).
                    float offMoonMultiplier = IsOldBird(type)
                        ? Mathf.Max(0.1f, ConfigManager.EffectiveOldBirdOffMoonMultiplier)
                        : offMoonMul;
                    finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * offMoonMultiplier * UpgradeManager.MonsterCostMultiplier));
                }
                else
                {
                    // Share of this type in percent of the summed native rarity; off-moon entries
                    // keep pct 0.
                    pct = rarity / totalRarity * 100f;

                    // Price multiplier ~ 1/sqrt(share%): an enemy at the expected share for
                    // this moon (100 / nativeCount) costs its base price; rarer ones cost
                    // up to maxMul, common ones are discounted down to minMul.
                    float multiplier = Mathf.Clamp(
                        Mathf.Sqrt(fullPriceSharePct / Mathf.Max(0.01f, pct)),
                        minMul,
                        maxMul);
                    finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * multiplier * UpgradeManager.MonsterCostMultiplier));
                }

                // CatalogIndex is a placeholder here; the real index is assigned after sorting.
                target.Add(new SpawnEntryInfo
                {
                    CatalogIndex = 0,
                    NativeLevelIndex = nativeIndex,
                    EnemyType = type,
                    DisplayName = type.enemyName,
                    SpawnPercentage = pct,
                    BasePrice = basePrice,
                    FinalPrice = finalPrice,
                    IsOutside = isOutside,
                    IsOffMoon = offMoon
                });
            }

            // Native entries come first (false sorts before true), then ascending price, then
            // case-insensitive name for a stable order.
            target.Sort((a, b) =>
            {
                int cmp = a.IsOffMoon.CompareTo(b.IsOffMoon);
                if (cmp != 0) return cmp;
                cmp = a.FinalPrice.CompareTo(b.FinalPrice);
                if (cmp != 0) return cmp;
                return string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.OrdinalIgnoreCase);
            });

            // The read, modify and write-back into the list keeps this correct whether
            // SpawnEntryInfo is a struct or a class.
            for (int i = 0; i < target.Count; i++)
            {
                SpawnEntryInfo entry = target[i];
                entry.CatalogIndex = i;
                target[i] = entry;
            }
        }

        /// <summary>
        /// Meant to run every frame with the frame's elapsed time; the round start, landing time,
        /// hiding, culling, credit accrual, host broadcast and wipe check happen in that order.
        /// </summary>
        public static void TickRound(float deltaTime)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;

            // Start the round as soon as the ship has landed.
            if (!IsRoundActive && sor.shipHasLanded && !sor.shipIsLeaving)
                OnRoundStarted();

            if (!IsDirectorActive) return;

            // Normally recorded on the same tick that started the round; stays -1 until then,
            // which keeps GraceRemaining at the full grace.
            if (LandedAtTime < 0f && sor.shipHasLanded && !sor.shipIsLeaving)
                LandedAtTime = Time.time;

            // Keep the director hidden from everyone.
            ApplyDirectorVisibilityToAll();

            // Runs only until the scan has disabled culling once this round.
            if (IsLocalPlayerDirector && !_cullingDisabledThisRound && StartOfRound.Instance.shipHasLanded)
            {
                ApplyRoomCullingForDirector();
            }

            // Credits accrue while the ship is on the moon.
            if (TimeOfDay.Instance != null && StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving)
            {
                // normalizedTimeOfDay times the day's length in minutes gives minutes elapsed;
                // adding 360 maps normalized 0 to hour 6. Example: 18 hours and 0.25 give 270 +
                // 360 = 630, so hour 10.
                CurrentHour24 = ((int)(TimeOfDay.Instance.normalizedTimeOfDay * (60f * TimeOfDay.Instance.numberOfHours)) + 360) / 60;

                // One unit per hour past 7 AM, at least one.
                CurrentCreditsPerSecond = Mathf.Max(1, CurrentHour24 - 7) * MoonMultiplier
                    * ConfigManager.EffectiveCreditMultiplier * UpgradeManager.DirectorCreditMultiplier;
                // Every peer running this tick accrues locally; the host also broadcasts its own
                // balance once a second.
                Credits += CurrentCreditsPerSecond * deltaTime;
                if (NetworkSync.IsHost)
                {
                    UpgradeManager.TickHostRound();
                }

                if (NetworkSync.IsHost)
                {
                    _creditSyncTimer += deltaTime;
                    if (_creditSyncTimer >= 1f)
                    {
                        // Reset to zero rather than reduced by one second, so the leftover
                        // fraction of a second is dropped.
                        _creditSyncTimer = 0f;
                        NetworkSync.BroadcastCredits(Credits);
                    }
                }

                CheckSurvivorsWipe();
            }
        }

        /// <summary>
        /// Counts controlled, living players other than the director. Seeing any survivor arms the
        /// flag; a later count of zero with the flag armed marks everyone dead and starts the
        /// game's automatic departure. It returns early if the game already flagged all players
        /// dead, so departure is not started twice.
        /// </summary>
        private static void CheckSurvivorsWipe()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.inShipPhase || !sor.shipHasLanded || sor.shipIsLeaving) return;

            if (sor.allPlayersDead) return;

            int livingSurvivors = 0;
            foreach (var p in sor.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled) continue;
                if (p.actualClientId == DirectorClientId) continue;
                if (!p.isPlayerDead)
                {
                    livingSurvivors++;
                }
            }

            if (livingSurvivors > 0)
            {
                _hadLivingSurvivorThisRound = true;
                return;
            }

            if (_hadLivingSurvivorThisRound)
            {
                Plugin.Log.LogInfo("[Director] All survivors dead: triggering ship departure.");

                // Both fields are set before the call so the departure runs with the same
                // "everyone is dead" state the game itself would have.
                sor.livingPlayers = 0;
                sor.allPlayersDead = true;
                // Same automatic departure the game uses when everyone is dead.
                sor.ShipLeaveAutomatically();
            }
        }

        // ------------------------------------------------------------------ spawn logic ---------------------------------------------------------------
        public static EnemyVent[] GetAllVents()
        {
            if (RoundManager.Instance != null && RoundManager.Instance.allEnemyVents != null && RoundManager.Instance.allEnemyVents.Length > 0)
            {
                return RoundManager.Instance.allEnemyVents;
            }

            // The round's vent list can still be empty: scan the scene once and store the result.
            if (IsDirectorActive && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
            {
                EnemyVent[] foundVents = Object.FindObjectsOfType<EnemyVent>();
                if (foundVents != null && foundVents.Length > 0 && RoundManager.Instance != null)
                    RoundManager.Instance.allEnemyVents = foundVents;
                return foundVents;
            }
            return System.Array.Empty<EnemyVent>();
        }

        /// <summary>
        /// Tracks two candidates among unoccupied vents: the nearest closed one and the nearest of
        /// any state. It returns the closed one when one exists, otherwise the nearest open one, or
        /// -1 when every vent is occupied or there are none.
        /// </summary>
        public static int FindNearestVentIndex(Vector3 fromPosition)
        {
            EnemyVent[] vents = GetAllVents();
            if (vents == null || vents.Length == 0) return -1;

            int bestIndex = -1;
            float bestDistSqr = float.MaxValue;
            int nearestFree = -1;
            float nearestFreeDistSqr = float.MaxValue;
            for (int i = 0; i < vents.Length; i++)
            {
                EnemyVent v = vents[i];
                if (v == null || v.occupied) continue;
                float distSqr = (v.transform.position - fromPosition).sqrMagnitude;
                if (!IsVentOpen(v) && distSqr < bestDistSqr)
                {
                    bestDistSqr = distSqr;
                    bestIndex = i;
                }
                if (distSqr < nearestFreeDistSqr)
                {
                    nearestFreeDistSqr = distSqr;
                    nearestFree = i;
                }
            }
            // When every free vent is open, take the closest free one.
            return bestIndex >= 0 ? bestIndex : nearestFree;
        }

        /// <summary>
        /// Reads the vent's open state through reflection; a null vent counts as closed.
        /// </summary>
        public static bool IsVentOpen(EnemyVent vent)
        {
            if (vent == null) return false;
            return Traverse.Create(vent).Field("ventIsOpen").GetValue<bool>();
        }

        /// <summary>
        /// Closes a vent locally: clears ventIsOpen and isPlayingAudio and resets the animator.
        /// </summary>
        public static void ResetVentStateLocal(int ventIndex)
        {
            EnemyVent[] vents = GetAllVents();
            if (vents == null || ventIndex < 0 || ventIndex >= vents.Length) return;
            EnemyVent vent = vents[ventIndex];
            if (vent == null) return;
            var t = Traverse.Create(vent);
            t.Field("ventIsOpen").SetValue(false);
            t.Field("isPlayingAudio").SetValue(false);
            if (vent.ventAnimator != null) vent.ventAnimator.SetBool("openVent", false);
        }

        /// <summary>
        /// Returns the nearest vent within maxDistance, boundary included, occupied or not; with 3
        /// units the squared threshold is 9. It returns -1 when none qualifies.
        /// </summary>
        public static int FindVentIndexByPosition(Vector3 position, float maxDistance)
        {
            EnemyVent[] vents = GetAllVents();
            if (vents == null) return -1;
            int bestIndex = -1;
            float bestDistSqr = maxDistance * maxDistance;
            for (int i = 0; i < vents.Length; i++)
            {
                if (vents[i] == null) continue;
                float distSqr = (vents[i].transform.position - position).sqrMagnitude;
                if (distSqr <= bestDistSqr) { bestDistSqr = distSqr; bestIndex = i; }
            }
            return bestIndex;
        }

        /// <summary>Spawns a random UNPAID native monster: inside when a vent is free, else outside.</summary>
        public static void ServerSpawnRandomFree()
        {
            if (!NetworkSync.IsHost || !IsDirectorActive) return;

            // Inside monster in a free vent
            var insideEntries = InsideEnemies.FindAll(e => !e.IsOffMoon && e.EnemyType != null);
            EnemyVent[] vents = GetAllVents();
            var freeVents = new List<EnemyVent>();
            if (vents != null)
            {
                foreach (var v in vents) if (v != null && !v.occupied) freeVents.Add(v);
            }

            if (insideEntries.Count > 0 && freeVents.Count > 0)
            {
                SpawnEntryInfo pick = insideEntries[Random.Range(0, insideEntries.Count)];
                EnemyVent target = freeVents[Random.Range(0, freeVents.Count)];
                ServerTrySpawnEnemy(false, pick.EnemyType.enemyName, target.transform.position, true);
                return;
            }

            // Otherwise, outside monster
            var outsideEntries = OutsideEnemies.FindAll(e => !e.IsOffMoon && e.EnemyType != null);
            if (outsideEntries.Count > 0)
            {
                SpawnEntryInfo pick = outsideEntries[Random.Range(0, outsideEntries.Count)];
                ServerTrySpawnEnemy(true, pick.EnemyType.enemyName, Vector3.zero, true);
            }
        }

        // Spawns in flight (inside: vent timer not yet elapsed). Counted in CountAliveEnemies
        // so the cap can't be overshot while monsters are still on their way.
        private static int _pendingVentSpawns;

        /// <summary>
        /// Host-only. After checking director state, the loaded round, grace, cap and credits, it
        /// looks up the type by exact, case-sensitive name in the inside or outside list. Inside
        /// spawns reserve a vent, charge at once and finish in CompleteVentSpawnRoutine after the
        /// delay. Outside spawns instantiate immediately and charge only on success. Returns true
        /// once scheduled or spawned.
        /// </summary>
        public static bool ServerTrySpawnEnemy(bool isOutside, string enemyName, Vector3 requestedVentPos, bool free = false)
        {
            if (!NetworkSync.IsHost) return false;
            if (!IsDirectorActive) return Refuse(enemyName, "director mode is not active");
            if (RoundManager.Instance == null || StartOfRound.Instance == null)
                return Refuse(enemyName, "round not loaded");

            if (!free && IsInGracePeriod) return Refuse(enemyName, "grace period");
            if (!free && IsEnemyCapReached) return Refuse(enemyName, "enemy cap reached");

            List<SpawnEntryInfo> targetList = isOutside ? OutsideEnemies : InsideEnemies;
            int index = targetList.FindIndex(
                e => e.EnemyType != null && string.Equals(e.EnemyType.enemyName, enemyName, System.StringComparison.Ordinal));

            if (index < 0)
            {
                Plugin.Log.LogWarning($"[Director] Spawn refusé : ennemi '{enemyName}' introuvable dans le catalogue de l'hôte.");
                return false;
            }

            SpawnEntryInfo info = targetList[index];

            if (!free && Credits < info.FinalPrice)
                return Refuse(enemyName, $"not enough credits ({Mathf.FloorToInt(Credits)} / {info.FinalPrice})");

            if (!isOutside)
            {
                EnemyVent[] vents = GetAllVents();
                if (vents == null || vents.Length == 0) return false;

                // The requested vent must lie within 3 units and be free; otherwise the nearest
                // free vent to the director, or to the world origin without one, is used.
                int targetVentIndex = FindVentIndexByPosition(requestedVentPos, 3f);
                if (targetVentIndex < 0 || vents[targetVentIndex] == null || vents[targetVentIndex].occupied)
                {
                    PlayerControllerB director = GetDirectorPlayer();
                    targetVentIndex = FindNearestVentIndex(director != null
                        ? director.transform.position : Vector3.zero);
                }

                if (targetVentIndex < 0 || targetVentIndex >= vents.Length) return false;
                EnemyVent vent = vents[targetVentIndex];
                if (vent == null || vent.occupied) return false;

                // Close a vent left open by an earlier spawn on every peer.
                if (IsVentOpen(vent)) NetworkSync.BroadcastResetVent(vent.transform.position);

                // Schedule the vent's spawn time past the configured delay.
                float delay = Mathf.Max(0.5f, ConfigManager.VentSpawnDelaySeconds.Value);
                float timeMult = TimeOfDay.Instance != null ? TimeOfDay.Instance.globalTimeSpeedMultiplier : 1.4f;
                int spawnTime = Mathf.RoundToInt((TimeOfDay.Instance != null ? TimeOfDay.Instance.currentDayTime : 0f) + (delay + 8f) * timeMult);

                // Off-moon entries or an out-of-range native index fall back to 0; the client RPC
                // is sent only when the moon has inside enemies.
                int nativeIndex = 0;
                var levelEnemies = StartOfRound.Instance.currentLevel?.Enemies;
                if (levelEnemies != null && levelEnemies.Count > 0)
                {
                    if (!info.IsOffMoon && info.NativeLevelIndex >= 0 && info.NativeLevelIndex < levelEnemies.Count)
                        nativeIndex = info.NativeLevelIndex;
                    vent.SyncVentSpawnTimeClientRpc(spawnTime, nativeIndex);
                }

                // Server-side pre-reserve so subsequent spawns don't pick the same vent
                var ventTraverse = Traverse.Create(vent);
                ventTraverse.Field("enemyType").SetValue(info.EnemyType);
                ventTraverse.Field("enemyTypeIndex").SetValue(nativeIndex);
                ventTraverse.Field("spawnTime").SetValue((float)spawnTime);
                ventTraverse.Field("ventIsOpen").SetValue(false);
                ventTraverse.Field("isPlayingAudio").SetValue(false);
                // CompleteVentSpawnRoutine checks this flag after the delay; clearing it in the
                // meantime drops the spawn.
                vent.occupied = true;

                // Credits are deducted when the spawn is scheduled, not when the monster appears.
                if (!free)
                {
                    Credits -= info.FinalPrice;
                    EnemiesSpawnedThisRound++;
                    CreditsSpentThisRound += info.FinalPrice;
                    NetworkSync.BroadcastCredits(Credits);
                }

                // Run the countdown on the local DirectorController (or RoundManager).
                (DirectorController.Instance != null ? (MonoBehaviour)DirectorController.Instance : RoundManager.Instance)
                    .StartCoroutine(CompleteVentSpawnRoutine(vent, info, delay));

                Plugin.Log.LogInfo($"[Director] Scheduled inside spawn: {info.DisplayName} (OffMoon={info.IsOffMoon}) at vent #{targetVentIndex}.");
                return true;
            }
            else
            {
                if (info.EnemyType == null || info.EnemyType.enemyPrefab == null)
                    return Refuse(enemyName, "this monster has no prefab");

                Vector3 spawnPos;
                Quaternion spawnRot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                // An Old Bird takes the place of a natural nest when the moon has one.
                if (IsOldBird(info.EnemyType) && TryTakeOldBirdNest(info.EnemyType, out Vector3 nestPos, out Quaternion nestRot))
                {
                    spawnPos = nestPos;
                    spawnRot = nestRot;
                }
                else
                {
                    GameObject[] outsideNodes = RoundManager.Instance.outsideAINodes;
                    if (outsideNodes == null || outsideNodes.Length == 0)
                        outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
                    if (outsideNodes == null || outsideNodes.Length == 0)
                        return Refuse(enemyName, "no outside AI node on this moon");
                    spawnPos = outsideNodes[Random.Range(0, outsideNodes.Length)].transform.position;
                }

                // Snaps onto the navmesh within 15 units; when none is near, the raw position is
                // used.
                if (NavMesh.SamplePosition(spawnPos, out NavMeshHit navHit, 15f, NavMesh.AllAreas))
                    spawnPos = navHit.position;

                try
                {
                    GameObject instance = Object.Instantiate(info.EnemyType.enemyPrefab, spawnPos, spawnRot);
                    NetworkObject netObj = instance.GetComponentInChildren<NetworkObject>();
                    // The instance is destroyed when it cannot be networked, so no local-only
                    // monster is left behind.
                    if (netObj == null)
                    {
                        Object.Destroy(instance);
                        return Refuse(enemyName, "prefab has no NetworkObject");
                    }
                    netObj.Spawn(true);

                    EnemyAI ai = instance.GetComponentInChildren<EnemyAI>();
                    // Registered with RoundManager only once, even if it was already added.
                    if (ai != null && !RoundManager.Instance.SpawnedEnemies.Contains(ai))
                        RoundManager.Instance.SpawnedEnemies.Add(ai);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"[Director] Spawn of {info.DisplayName} failed: {e}");
                    return false;
                }

                if (!free)
                {
                    Credits -= info.FinalPrice;
                    EnemiesSpawnedThisRound++;
                    CreditsSpentThisRound += info.FinalPrice;
                    NetworkSync.BroadcastCredits(Credits);
                }
                Plugin.Log.LogInfo($"[Director] Spawned outside: {info.DisplayName} at {spawnPos}.");
                return true;
            }
        }

        /// <summary>
        /// Waits the delay in scaled game seconds, then re-checks that the director is active, this
        /// is the host, the ship is landed and not leaving, and the vent reservation still holds.
        /// It then spawns at the vent's floor node (snapped within 5 units), opens the vent on
        /// clients and frees it. The finally block runs on every exit, including each early yield
        /// break.
        /// </summary>
        private static System.Collections.IEnumerator CompleteVentSpawnRoutine(EnemyVent vent, SpawnEntryInfo entry, float delay)
        {
            _pendingVentSpawns++;
            try
            {
                yield return new WaitForSeconds(delay);
                if (!IsDirectorActive || !NetworkSync.IsHost || vent == null) yield break;

                if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving)
                    yield break;

                // The reservation was released in the meantime: drop this spawn.
                if (!vent.occupied) yield break;

                Vector3 spawnPos = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
                Quaternion spawnRot = vent.floorNode != null ? vent.floorNode.rotation : vent.transform.rotation;

                if (NavMesh.SamplePosition(spawnPos, out NavMeshHit navHit, 5f, NavMesh.AllAreas))
                    spawnPos = navHit.position;

                GameObject instance = Object.Instantiate(entry.EnemyType.enemyPrefab, spawnPos, spawnRot);

                NetworkObject netObj = instance.GetComponentInChildren<NetworkObject>();
                if (netObj != null) netObj.Spawn(true);

                EnemyAI ai = instance.GetComponentInChildren<EnemyAI>();
                if (ai != null && RoundManager.Instance != null)
                {
                    RoundManager.Instance.SpawnedEnemies.Add(ai);
                }

                vent.OpenVentClientRpc();
                vent.occupied = false;
            }
            finally
            {
                // The pending count drops however the routine ended, and the expired cache forces
                // the next CountAliveEnemies to rescan.
                _pendingVentSpawns = Mathf.Max(0, _pendingVentSpawns - 1); // count never goes negative
                _enemyCountCacheTime = -10f; // the landing monster must count against the cap
            }
        }

        /// <summary>
        /// Example: with a grace of 60 seconds and landing 20 seconds ago, 40 remain. A grace of 0
        /// or less disables it, and before landing is recorded the full grace is reported.
        /// </summary>
        public static float GraceRemaining
        {
            get
            {
                float grace = ConfigManager.EffectiveGracePeriodSeconds;
                if (grace <= 0f) return 0f;
                if (LandedAtTime < 0f) return grace;
                return Mathf.Max(0f, grace - (Time.time - LandedAtTime));
            }
        }

        public static bool IsInGracePeriod => GraceRemaining > 0f;

        /// <summary>
        /// Starts at -10 so the first call always rescans; CompleteVentSpawnRoutine resets it to
        /// force a rescan.
        /// </summary>
        private static float _enemyCountCacheTime = -10f;
        private static int _enemyCountCache;

        /// <summary>
        /// Example: 5 living enemies from the last scan plus 2 vent spawns still waiting gives 7
        /// toward the cap.
        /// </summary>
        public static int CountAliveEnemies()
        {
            // Rescan at most every half second; pending vent spawns always count.
            if (Time.time - _enemyCountCacheTime >= 0.5f)
            {
                int alive = 0;
                foreach (var ai in Object.FindObjectsOfType<EnemyAI>())
                    if (ai != null && !ai.isEnemyDead) alive++;
                _enemyCountCache = alive;
                _enemyCountCacheTime = Time.time;
            }
            return _enemyCountCache + _pendingVentSpawns;
        }

        /// <summary>Host-side credit spend (ship upgrades); no-op on non-hosts.</summary>
        public static void SpendCredits(int amount)
        {
            if (!NetworkSync.IsHost || amount <= 0) return;
            Credits = Mathf.Max(0f, Credits - amount);
            CreditsSpentThisRound += amount;
            NetworkSync.BroadcastCredits(Credits);
        }

        /// <summary>
        /// A configured cap of 0 or less means there is no limit.
        /// </summary>
        public static bool IsEnemyCapReached
        {
            get
            {
                int cap = ConfigManager.EffectiveMaxAliveEnemies;
                return cap > 0 && CountAliveEnemies() >= cap;
            }
        }

        // ---------------------------------------------------------------- tricks ---------------------------------------------------------------
        public static int GetTrickCost(int trickId)
        {
            int baseCost = trickId switch
            {
                TrickCutLights => ConfigManager.EffectiveTrickCutLightsCost,
                TrickSteamValves => ConfigManager.EffectiveTrickSteamValvesCost,
                TrickAmbientSound => ConfigManager.EffectiveTrickAmbientSoundCost,
                TrickMeteorShower => ConfigManager.EffectiveTrickMeteorShowerCost,
                _ => 0
            };
            return Mathf.Max(0, Mathf.RoundToInt(baseCost * UpgradeManager.TrickCostMultiplier));
        }

        /// <summary>
        /// Host-only and allowed only while landed and after the grace period, with no free path.
        /// The executors only validate and broadcast; the real effect comes from
        /// ClientApplyTrickEffect on each peer, and credits are charged only when the executor
        /// reports success.
        /// </summary>
        public static bool ServerTriggerTrick(int trickId)
        {
            if (!NetworkSync.IsHost || !IsDirectorActive) return false;
            if (StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving) return false;
            if (IsInGracePeriod) return false;

            int cost = GetTrickCost(trickId);
            if (Credits < cost) return false;

            bool success = trickId switch
            {
                TrickCutLights => ServerExecuteCutLights(),
                TrickSteamValves => ServerExecuteSteamValves(),
                TrickAmbientSound => ServerExecuteAmbientSound(),
                TrickMeteorShower => ServerExecuteMeteorShower(),
                _ => false
            };

            if (success)
            {
                Credits -= cost;
                CreditsSpentThisRound += cost;
                NetworkSync.BroadcastCredits(Credits);
            }
            return success;
        }

        /// <summary>
        /// Refused when there is no breaker box or the power is already off, so the director is not
        /// charged for a blackout that changes nothing.
        /// </summary>
        private static bool ServerExecuteCutLights()
        {
            BreakerBox box = Object.FindObjectOfType<BreakerBox>();
            if (box == null || !box.isPowerOn) return false;

            NetworkSync.BroadcastTrickEffect(TrickCutLights, "");
            Plugin.Log.LogInfo("[Director Trick] Cut facility lights via BreakerBox.");
            return true;
        }

        // Deterministic valve order shared by host and clients, so indices sent over the network match.
        private static SteamValveHazard[] GetSortedSteamValves()
        {
            // Sorting by x, then y, then z of the positions keeps the index list independent of
            // the order FindObjectsOfType returns.
            var valves = Object.FindObjectsOfType<SteamValveHazard>();
            if (valves == null || valves.Length == 0) return System.Array.Empty<SteamValveHazard>();
            System.Array.Sort(valves, (a, b) =>
            {
                Vector3 pa = a.transform.position, pb = b.transform.position;
                int cmp = pa.x.CompareTo(pb.x);
                if (cmp != 0) return cmp;
                cmp = pa.y.CompareTo(pb.y);
                if (cmp != 0) return cmp;
                return pa.z.CompareTo(pb.z);
            });
            return valves;
        }

        /// <summary>
        /// Eligible valves have neither burst nor been repaired. After a Fisher–Yates shuffle, up
        /// to 3 are chosen and their sorted-order indices are sent comma-joined, for example
        /// "4,0,7".
        /// </summary>
        private static bool ServerExecuteSteamValves()
        {
            SteamValveHazard[] valves = GetSortedSteamValves();
            if (valves.Length == 0) return false;

            var eligible = new List<int>();
            for (int i = 0; i < valves.Length; i++)
            {
                SteamValveHazard valve = valves[i];
                if (valve == null) continue;
                var tValve = Traverse.Create(valve);
                bool burst = tValve.Field("valveHasBurst").GetValue<bool>();
                bool repaired = tValve.Field("valveHasBeenRepaired").GetValue<bool>();
                if (!burst && !repaired) eligible.Add(i);
            }
            if (eligible.Count == 0) return false;

            for (int i = eligible.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (eligible[i], eligible[j]) = (eligible[j], eligible[i]);
            }
            int burstCount = Mathf.Min(3, eligible.Count);
            var chosen = eligible.GetRange(0, burstCount);
            string ids = string.Join(",", chosen);

            NetworkSync.BroadcastTrickEffect(TrickSteamValves, ids);
            Plugin.Log.LogInfo($"[Director Trick] Burst {burstCount} steam valve(s): [{ids}].");
            return true;
        }

        /// <summary>
        /// Collects the regular inside clips first, then each insanity entry's audioClip, reading
        /// the level's ambience and falling back to SoundManager's. Host and clients build this
        /// list the same way, so a broadcast index selects the same clip as long as both resolve
        /// the same ambience.
        /// </summary>
        private static AudioClip[] GetInsideAmbientClips()
        {
            var clips = new List<AudioClip>();
            // The moon's ambience set holds both the regular and the insanity clips.
            object ambience = null;
            var curLevel = StartOfRound.Instance?.currentLevel;
            if (curLevel != null)
                ambience = Traverse.Create(curLevel).Field("levelAmbienceClips").GetValue();
            if (ambience == null && SoundManager.Instance != null)
                ambience = Traverse.Create(SoundManager.Instance).Field("currentLevelAmbience").GetValue();
            if (ambience != null)
            {
                var soundFields = Traverse.Create(ambience);
                var insideAmbience = soundFields.Field("insideAmbience").GetValue<AudioClip[]>();
                if (insideAmbience != null)
                    foreach (AudioClip clip in insideAmbience) if (clip != null) clips.Add(clip);
                var insanityAmbience = soundFields.Field("insideAmbienceInsanity").GetValue() as System.Array;
                if (insanityAmbience != null)
                    foreach (object item in insanityAmbience)
                        if (item != null)
                        {
                            var clip = Traverse.Create(item).Field("audioClip").GetValue<AudioClip>();
                            if (clip != null) clips.Add(clip);
                        }
            }
            return clips.ToArray();
        }

        /// <summary>
        /// Only the clip index is sent; each peer resolves it against its own clip list.
        /// </summary>
        private static bool ServerExecuteAmbientSound()
        {
            AudioClip[] clips = GetInsideAmbientClips();
            if (clips.Length == 0) return false;
            int index = Random.Range(0, clips.Length);

            NetworkSync.BroadcastTrickEffect(TrickAmbientSound, index.ToString());
            Plugin.Log.LogInfo($"[Director Trick] Played ambient sound #{index} ({clips[index].name}).");
            return true;
        }

        /// <summary>
        /// Tries three possible names for the active-shower flag and uses the first that exists; a
        /// shower already running is refused. The trick proceeds only when meteorShowerAtTime reads
        /// as a float, because GetValue yields null for a missing field.
        /// </summary>
        private static bool ServerExecuteMeteorShower()
        {
            TimeOfDay time = TimeOfDay.Instance;
            if (time == null) return false;

            var tTime = Traverse.Create(time);
            var meteorActiveField = tTime.Field("meteorShowerActive");
            if (!meteorActiveField.FieldExists()) meteorActiveField = tTime.Field("doingMeteorShower");
            if (!meteorActiveField.FieldExists()) meteorActiveField = tTime.Field("activeMeteorShower");
            var meteorFlag = meteorActiveField.FieldExists() ? meteorActiveField.GetValue() : null;
            // Don't stack a second shower on an active one.
            if (meteorFlag is bool meteorActive && meteorActive)
            {
                Plugin.Log.LogInfo("[Director Trick] Meteor shower is already active.");
                return false;
            }

            if (tTime.Field("meteorShowerAtTime").GetValue() is float)
            {
                NetworkSync.BroadcastTrickEffect(TrickMeteorShower, "");
                Plugin.Log.LogInfo("[Director Trick] Meteor shower triggered.");
                return true;
            }

            Plugin.Log.LogWarning("[Director Trick] Meteor shower field not found in this Lethal Company version.");
            return false;
        }

        /// <summary>
        /// Applied locally with the broadcast parameter; unknown ids fall through and do nothing.
        /// </summary>
        public static void ClientApplyTrickEffect(int trickId, string param)
        {
            switch (trickId)
            {
                case TrickCutLights:
                    BreakerBox box = Object.FindObjectOfType<BreakerBox>();
                    if (box != null)
                    {
                        // Flip the breaker's switches off when this game version has SetSwitchesOff.
                        var setSwitches = Traverse.Create(box).Method("SetSwitchesOff");
                        // GetValue on the method accessor invokes SetSwitchesOff; when it does not
                        // exist, only the power flag and the power switch below are changed.
                        if (setSwitches.MethodExists()) setSwitches.GetValue();
                        box.isPowerOn = false;
                    }
                    if (RoundManager.Instance != null)
                    {
                        RoundManager.Instance.SwitchPower(false);
                    }
                    break;

                case TrickSteamValves:
                    if (!string.IsNullOrEmpty(param))
                    {
                        // Same deterministic order as the host's ServerExecuteSteamValves.
                        SteamValveHazard[] valves = GetSortedSteamValves();
                        foreach (string idStr in param.Split(','))
                        {
                            // Indices that do not parse or fall outside the local valve array are
                            // skipped without error.
                            if (int.TryParse(idStr, out int index) && index >= 0 && index < valves.Length)
                            {
                                SteamValveHazard valve = valves[index];
                                if (valve != null)
                                {
                                    var tValve = Traverse.Create(valve);
                                    tValve.Field("valveCrackTime").SetValue(0.0005f);
                                    tValve.Field("valveBurstTime").SetValue(0.001f);
                                    tValve.Field("valveHasBeenRepaired").SetValue(false);
                                }
                            }
                        }
                    }
                    break;

                case TrickAmbientSound:
                    // A parameter that does not parse, or an index beyond the local clip list,
                    // plays nothing.
                    if (int.TryParse(param, out int clipIndex))
                    {
                        AudioClip[] clips = GetInsideAmbientClips();
                        if (clipIndex >= 0 && clipIndex < clips.Length)
                        {
                            AudioClip clip = clips[clipIndex];
                            // Prefer the ambience source, else play at the local player.
                            var ambience = SoundManager.Instance?.ambienceAudio;
                            if (ambience != null) ambience.PlayOneShot(clip);
                            else if (StartOfRound.Instance?.localPlayerController is GameNetcodeStuff.PlayerControllerB local)
                                AudioSource.PlayClipAtPoint(clip, local.transform.position);
                        }
                    }
                    break;

                case TrickMeteorShower:
                    ScheduleMeteorShowerLocal();
                    if (IsLocalPlayerDirector)
                    {
                        HUDManager.Instance?.DisplayTip("TRICK ACTIVATED", "Meteor shower incoming!");
                    }
                    break;
            }
        }

        /// <summary>
        /// Example: at normalized time 0.4 the shower is set to 0.399, just behind the current
        /// time. The clamp keeps it between 0.001 and 0.98, and the "already happened" flag, under
        /// either name, is cleared so it can fire again.
        /// </summary>
        private static void ScheduleMeteorShowerLocal()
        {
            TimeOfDay time = TimeOfDay.Instance;
            if (time == null) return;

            var tTime = Traverse.Create(time);
            var meteorField = tTime.Field("meteorShowerAtTime");
            if (!(meteorField.GetValue() is float)) return;

            // Schedule the shower just behind the current time of day so it starts right away.
            float target = Mathf.Clamp(time.normalizedTimeOfDay - 0.001f, 0.001f, 0.98f);
            meteorField.SetValue(target);

            var meteorFlag = tTime.Field("meteorShowerOccurred");
            if (!meteorFlag.FieldExists())
                meteorFlag = tTime.Field("hasDoneMeteorShower");
            if (meteorFlag.FieldExists() && meteorFlag.GetValue() is bool) meteorFlag.SetValue(false);
        }

        /// <summary>
        /// Only on the director's machine. Components are matched by type name. When the config
        /// disables culling, every AdjacentRoomCulling is turned off and every Tile renderer is
        /// forced on. The camera then sees at least 450 units, and the flag stops TickRound from
        /// repeating this. Otherwise it restores normal culling, which leaves the flag cleared.
        /// </summary>
        public static void ApplyRoomCullingForDirector()
        {
            if (!IsLocalPlayerDirector) return;
            bool cullingEnabled = !ConfigManager.DisableRoomCulling.Value;

            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb.GetType().Name == "AdjacentRoomCulling")
                {
                    mb.enabled = cullingEnabled;
                }
            }

            if (!cullingEnabled)
            {
                foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    if (mb.GetType().Name == "Tile")
                    {
                        foreach (var renderer in mb.GetComponentsInChildren<Renderer>(true))
                        {
                            if (renderer != null) renderer.enabled = true;
                        }
                    }
                }

                Camera cam = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
                if (cam != null)
                {
                    // Saved only on the first call so a later call cannot overwrite the original
                    // with the raised value.
                    if (_originalFarClipPlane < 0f)
                    {
                        _originalFarClipPlane = cam.farClipPlane;
                    }
                    cam.farClipPlane = Mathf.Max(cam.farClipPlane, 450f);
                }
                _cullingDisabledThisRound = true;
            }
            else
            {
                RestoreRoomCulling();
            }
        }

        /// <summary>
        /// Re-enables every AdjacentRoomCulling component and restores the far clip plane only when
        /// one was saved, then clears the saved value and the per-round flag.
        /// </summary>
        public static void RestoreRoomCulling()
        {
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb.GetType().Name == "AdjacentRoomCulling")
                {
                    mb.enabled = true;
                }
            }

            Camera cam = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
            if (cam != null && _originalFarClipPlane > 0f)
            {
                cam.farClipPlane = _originalFarClipPlane;
                _originalFarClipPlane = -1f;
            }
            _cullingDisabledThisRound = false;
        }

        /// <summary>
        /// Purely local. Only renderers that are currently enabled are disabled and recorded, so
        /// repeated calls add just the ones that were turned back on. The name canvas and character
        /// controller are also switched off but not recorded; RestorePlayerVisuals re-enables them
        /// without condition.
        /// </summary>
        public static void ApplyDirectorVisibilityToAll()
        {
            var directorPlayer = GetDirectorPlayer();
            if (directorPlayer == null) return;

            if (!_hiddenRenderers.TryGetValue(directorPlayer.actualClientId, out var hiddenList))
            {
                hiddenList = new List<Renderer>();
                _hiddenRenderers[directorPlayer.actualClientId] = hiddenList;
            }

            foreach (var renderer in directorPlayer.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hiddenList.Add(renderer);
                }
            }

            if (directorPlayer.usernameCanvas != null && directorPlayer.usernameCanvas.enabled)
            {
                directorPlayer.usernameCanvas.enabled = false;
            }
            if (directorPlayer.thisController != null && directorPlayer.thisController.enabled)
            {
                directorPlayer.thisController.enabled = false;
            }
        }

        // Re-enables a player's name canvas, controller, voice and hidden renderers.
        public static void RestorePlayerVisuals(ulong clientId)
        {
            if (StartOfRound.Instance != null)
            {
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || p.actualClientId != clientId) continue;
                    if (p.usernameCanvas != null) p.usernameCanvas.enabled = true;
                    if (p.thisController != null) p.thisController.enabled = true;
                    if (p.currentVoiceChatAudioSource != null) p.currentVoiceChatAudioSource.mute = false;
                    break;
                }
            }

            // Renderers destroyed since they were hidden fail Unity's null check and are skipped.
            if (_hiddenRenderers.TryGetValue(clientId, out var list))
            {
                foreach (var renderer in list)
                {
                    if (renderer != null) renderer.enabled = true;
                }
                list.Clear();
                _hiddenRenderers.Remove(clientId);
            }
        }

        /// <summary>
        /// The keys are copied first because RestorePlayerVisuals removes entries from the
        /// dictionary during the loop.
        /// </summary>
        public static void RestoreAllVisuals()
        {
            var keys = new List<ulong>(_hiddenRenderers.Keys);
            foreach (var clientId in keys)
            {
                RestorePlayerVisuals(clientId);
            }
        }

        // ---- Round stats ----
        public static int EnemiesSpawnedThisRound { get; private set; }
        /// <summary>
        /// Both counters are reset in OnRoundStarted; spawned enemies count only paid spawns, while
        /// credits spent also include tricks and SpendCredits.
        /// </summary>
        public static int CreditsSpentThisRound { get; private set; }
    }
}
