/*
 * Runs a best-of-three match on the host and mirrors it on clients. The host steers the ship to a
 * moon drawn from each quota's configured list and counts days through OnDayStartedHost and
 * OnDayEndedHost. It banks scrap lying in the ship into the game's quota counter, and rules a
 * quota when its days run out or when the patched game quota or deadline calls fire. Each change
 * goes out through NetworkSync.BroadcastMatchState, and clients copy it in ApplyRemoteState.
 * MatchPatches adds Harmony prefixes that replace the game's own quota and firing logic during a
 * match and lock routing to the picked moon.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// Who took a quota or the match. Sent as one byte.
    /// </summary>
    public enum RoundWinner : byte
    {
        None,
        Survivor,
        Director
    }

    /// <summary>
    /// The host decides, others obey. Best-of-3 match: SetNewProfitQuota and
    /// FirePlayersAfterDeadline are intercepted; a quota has DaysPerQuota in-game days to reach its
    /// scrap target, on a moon picked at random for each quota.
    /// </summary>
    public static partial class MatchManager
    {
        /// <summary>
        /// A side takes the match at two quota wins; since each quota gives exactly one win, at
        /// most three quotas are played.
        /// </summary>
        public const int RoundsToWin = 2;
        public const int MaxRounds = 3;
        public const float RecapDurationSeconds = 15f;

        // BO3 "quotas"
        public static bool IsMatchActive { get; private set; }
        public static int SurvivorWins { get; private set; }
        public static int DirectorWins { get; private set; }
        public static int QuotaTarget { get; private set; }
        public static int DaysPerQuota { get; private set; }

        public static RoundWinner LastRoundWinner { get; private set; }
        public static int RoundNumber { get; private set; } = 1;
        public static int LastRoundNumber { get; private set; }
        public static int LastSold { get; private set; }
        public static int LastTarget { get; private set; }
        public static int LastEnemiesSpawned { get; private set; }
        public static int LastCreditsSpent { get; private set; }
        public static RoundWinner MatchWinner { get; private set; }
        public static float RecapShownAt { get; private set; } = -1f;
        public static int ForcedLevelId { get; private set; } = -1;
        /// <summary>
        /// Visible for 15 seconds from RecapShownAt: shown at 100 s, it is visible at 110 s and
        /// gone at 115 s; the -1 marker keeps it hidden until a recap is set.
        /// </summary>
        public static bool IsRecapVisible => RecapShownAt >= 0f && Time.time - RecapShownAt < RecapDurationSeconds;

        /// <summary>
        /// Set on every new day, at match start and after a quota is ruled; the next orbit tick
        /// consumes it to draw a moon.
        /// </summary>
        private static bool _needMoonPick;
        /// <summary>
        /// Raised only around the host's own ChangeLevelServerRpc call, so the routing prefix lets
        /// that call through.
        /// </summary>
        private static bool _allowRoute;
        /// <summary>
        /// Makes OnDayEndedHost count a day once per started day, even if the end event fires
        /// again.
        /// </summary>
        private static bool _dayPointsPending;
        private static int _quotaEnemiesSpawned;
        private static int _quotaCreditsSpent;
        /// <summary>
        /// Time the ship was first seen idle in orbit, -1 while not in orbit; reset whenever the
        /// ship lands or travels.
        /// </summary>
        private static float _orbitSince = -1f;
        /// <summary>
        /// Starts 10 s in the past so the first routing attempt isn't held back by the 3 s spacing.
        /// </summary>
        private static float _lastRouteAttempt = -10f;
        /// <summary>
        /// Remembered so the next draw can skip the moon just played.
        /// </summary>
        private static int _lastPickedLevelId = -1;
        /// <summary>
        /// Starts far in the past so the first quota ruling passes the 30 s guard.
        /// </summary>
        private static float _lastResolveTime = -999f;

        /// <summary>
        /// Every route is allowed outside a match, with random moons off, or while the host routes
        /// itself; otherwise only the picked moon passes.
        /// </summary>
        public static bool IsRoutingAllowed(int levelId)
        {
            if (!IsMatchActive || !ConfigManager.RandomMoons.Value || _allowRoute) return true;
            return levelId == ForcedLevelId;
        }

        /// <summary>
        /// While the crew is in orbit, re-route them toward the quota's moon until they are there.
        /// </summary>
        public static void TickHostOrbit()
        {
            // Host-only and meant to be called repeatedly; each call waits, picks a moon if needed
            // and sends at most one route request.
            if (!NetworkSync.IsHost || !IsMatchActive || !ConfigManager.RandomMoons.Value) return;

            var start = StartOfRound.Instance;
            if (start == null || !start.inShipPhase || start.travellingToNewLevel)
            {
                _orbitSince = -1f;
                return;
            }
            // The ship must sit in orbit for 1.5 s in a row before routing; a landing or trip
            // resets the timer.
            if (_orbitSince < 0f) _orbitSince = Time.time;
            if (Time.time - _orbitSince < 1.5f) return; // let the ship settle in orbit

            // A pending pick, or a forced moon no longer in this quota's pool, such as after the
            // round advanced, draws a new moon; a result of -1 means no valid moon, and then
            // nothing is routed.
            if (_needMoonPick || (ForcedLevelId >= 0 && !GetQuotaPool(RoundNumber).Contains(ForcedLevelId)))
            {
                _needMoonPick = false;
                ForcedLevelId = PickRandomMoon(RoundNumber);
            }

            if (ForcedLevelId < 0 || start.currentLevelID == ForcedLevelId) return;
            // Re-sends every 3 s until currentLevelID matches, so a request that didn't take is
            // retried.
            if (Time.time - _lastRouteAttempt < 3f) return;
            _lastRouteAttempt = Time.time;

            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The current group credits are passed along, or 0 if no terminal is found.
            int credits = terminal != null ? terminal.groupCredits : 0;

            // The flag is dropped in finally so a throwing call can't leave routing unlocked.
            _allowRoute = true;
            try
            {
                start.ChangeLevelServerRpc(ForcedLevelId, credits);
            }
            finally
            {
                _allowRoute = false;
            }

            string moon = GetLevelName(ForcedLevelId);
            Plugin.Log.LogInfo($"[Match] Quota {RoundNumber}: routing to {moon}.");
            HUDManager.Instance?.DisplayTip("NEXT MOON", $"Quota {RoundNumber}: the ship is heading to {moon}");
        }

        /// <summary>
        /// Quotas 1 and 2 use their own lists; any other number, including 3, uses the third list.
        /// </summary>
        private static string GetQuotaMoonList(int quota) =>
            quota switch
            {
                1 => ConfigManager.Quota1Moons.Value,
                2 => ConfigManager.Quota2Moons.Value,
                _ => ConfigManager.Quota3Moons.Value
            };

        /// <summary>
        /// Resolves a quota's keywords (e.g. "experimentation, march") to the list of matching
        /// moon ids, in the user's order and without duplicates.
        /// </summary>
        private static List<int> GetQuotaPool(int quota)
        {
            var pool = new List<int>();
            var levels = StartOfRound.Instance?.levels;
            // Before the level list exists the pool is empty, which PickRandomMoon treats as no
            // valid moon.
            if (levels == null) return pool;

            // A null list reads as empty, giving an empty pool.
            string[] keywords = (GetQuotaMoonList(quota) ?? string.Empty).Split(',');
            foreach (string raw in keywords)
            {
                string keyword = raw.Trim();
                // Blank entries from stray commas, as in "a,,b", are skipped.
                if (keyword.Length == 0) continue;

                // Each keyword adds at most one moon: the first level, in the game's level order,
                // whose name contains it case-insensitively and isn't in the pool yet. With
                // "march, march" the second keyword adds something only if another level name also
                // contains "march".
                foreach (var level in levels)
                {
                    if (level == null || level.PlanetName == null) continue;
                    if (level.PlanetName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (pool.Contains(level.levelID)) continue;
                    pool.Add(level.levelID);
                    break; // first new match for this keyword
                }
            }
            return pool;
        }

        /// <summary>
        /// Picks one moon from quota <paramref name="quota"/>'s list (avoiding the previous one if
        /// the pool has more than one). Returns -1 if no valid moon is found.
        /// </summary>
        private static int PickRandomMoon(int quota)
        {
            var pool = GetQuotaPool(quota);
            if (pool.Count == 0)
            {
                Plugin.Log.LogWarning($"[Match] No valid moon found for quota {quota}: '{GetQuotaMoonList(quota)}'.");
                return -1;
            }
            // Drops the last pick only when another choice remains: a pool [3, 5] after picking 3
            // becomes [5], while a lone [3] stays and may repeat. The int overload of Random.Range
            // excludes its upper bound, so the index stays in range.
            if (pool.Count > 1) pool.Remove(_lastPickedLevelId);
            // The pick is stored before returning so the next call can avoid it.
            return _lastPickedLevelId = pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        public static string GetLevelName(int levelId)
        {
            var levels = StartOfRound.Instance?.levels;
            if (levels != null)
                foreach (var level in levels)
                    if (level != null && level.levelID == levelId) return level.PlanetName;
            // Falls back to a generated label when the id isn't in the level list or levels aren't
            // loaded.
            return $"moon #{levelId}";
        }

        /// <summary>Called by StartOfRoundPatch when a day begins.</summary>
        public static void OnDayStartedHost()
        {
            // Only the host tracks days, while UpgradeManager is notified whether or not a match
            // is running.
            if (NetworkSync.IsHost && IsMatchActive)
            {
                _dayPointsPending = true;
                // Every new day requests a fresh moon, so the next stay in orbit draws again from
                // the same quota's pool, avoiding the previous moon when it can.
                _needMoonPick = true;
            }
            UpgradeManager.OnDayStartedHost();
        }

        public static void OnDayEndedHost()
        {
            // Without a matching day start, repeated end events are ignored.
            if (!NetworkSync.IsHost || !IsMatchActive || !_dayPointsPending) return;
            _dayPointsPending = false;
            DaysPlayed++;
            // With 3 days per quota, the first two day endings broadcast state and grant points,
            // and the third rules the quota: it counts as met when sold reaches the target, so 300
            // of 300 is met.
            if (DaysPlayed >= DaysPerQuota)
            {
                OnQuotaResolvedHost(CurrentSold >= CurrentQuota);
                return;
            }
            NetworkSync.BroadcastMatchState(false, false, 0);
            UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        /// <summary>
        /// Read live from the game's quota counter, which DepositShipScrapHost adds to; 0 before
        /// TimeOfDay exists.
        /// </summary>
        public static int CurrentSold => TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaFulfilled : 0;
        public static int CurrentQuota => TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : QuotaTarget;
        /// <summary>
        /// Clamped so a day count past the limit shows 0, not a negative.
        /// </summary>
        public static int DaysLeft => Mathf.Max(0, DaysPerQuota - DaysPlayed);
        public static int DaysPlayed { get; private set; }

        /// <summary>True when the host can start a match from the ship.</summary>
        public static bool CanStartMatch()
        {
            var start = StartOfRound.Instance;
            // A match needs someone in the Director's seat.
            return NetworkSync.IsHost && !IsMatchActive && DirectorManager.HasDirector &&
                   start != null && start.inShipPhase;
        }

        /// <summary>Host: starts a best-of-3 match.</summary>
        public static void StartMatch()
        {
            // Checked again here so a direct call can't start a second match or one without a
            // Director.
            if (!CanStartMatch()) return;

            IsMatchActive = true;
            RoundNumber = 1;
            SurvivorWins = 0;
            DirectorWins = 0;
            LastRoundWinner = RoundWinner.None;
            MatchWinner = RoundWinner.None;
            RecapShownAt = -1f;
            _quotaEnemiesSpawned = 0;
            _quotaCreditsSpent = 0;
            UpgradeManager.ResetForMatchHost();

            _dayPointsPending = false;
            _needMoonPick = true;
            _lastPickedLevelId = -1;
            ForcedLevelId = -1;
            // Config values below 1 are raised to 1, so a quota always has a target and at least
            // one day.
            QuotaTarget = Mathf.Max(1, ConfigManager.QuotaTarget.Value);
            DaysPerQuota = Mathf.Max(1, ConfigManager.DaysPerQuota.Value);
            DaysPlayed = 0;
            _lastResolveTime = -999f;

            // Resets the host's TimeOfDay to the new target with nothing fulfilled.
            ApplyQuotaLocal(QuotaTarget, DaysPerQuota);
            Plugin.Log.LogInfo($"[Match] BO3 started: {QuotaTarget} per quota, {DaysPerQuota} days. Director: {DirectorManager.GetDirectorName()}");
            NetworkSync.BroadcastMatchState(false, true, 0);
            HUDManager.Instance?.DisplayTip("MATCH STARTED", $"Best of 3 quotas  ·  {QuotaTarget} credits each");
            // Day 1 has no "ended" event to pay points out from, so grant it here.
            UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        /// <summary>Host: ends the running match without a winner.</summary>
        public static void AbortMatch()
        {
            // Scores and the last quota's data are left as they are; only the active flag, winner
            // and recap clock are cleared.
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            IsMatchActive = false;
            MatchWinner = RoundWinner.None;
            RecapShownAt = -1f;
            // With no match, BadWeather counts 0: every peer gets the game's own weather back.
            UpgradeManager.RefreshForcedWeatherHost();
            Plugin.Log.LogInfo("[Match] Match aborted by host.");
            NetworkSync.BroadcastMatchState(false, false, 0);
        }

        /// <summary>Host: adds this day's Director stats to the quota totals when the ship leaves.</summary>
        public static void OnShipLeaving()
        {
            // Called per departure; the day's Director totals accumulate until OnQuotaResolvedHost
            // copies and zeroes them.
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            _quotaEnemiesSpawned += DirectorManager.EnemiesSpawnedThisRound;
            _quotaCreditsSpent += DirectorManager.CreditsSpentThisRound;
        }

        /// <summary>
        /// Host: puts every scrap item lying in the ship into the quota, applying the crew's
        /// scrap value upgrades. Scrap still held or pocketed and items bought by the crew are skipped.
        /// </summary>
        public static void DepositShipScrapHost()
        {
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;

            int total = 0, count = 0;
            // Scans every grabbable in the scene. An item counts only if it is scrap, lies loose
            // in the ship room or elevator, is spawned on the network and isn't a crew purchase.
            foreach (var obj in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (obj == null || obj.itemProperties == null) continue;
                if (!obj.itemProperties.isScrap) continue;
                if (obj.isHeld || obj.isPocketed) continue;           // still in someone's hand
                if (!(obj.isInShipRoom || obj.isInElevator)) continue; // not in the ship

                var netObj = obj.NetworkObject;
                if (netObj == null || !netObj.IsSpawned) continue;

                // Items the crew bought must not be counted.
                if (UpgradeManager.IsPurchasedItem(netObj.NetworkObjectId)) continue;

                total += Mathf.Max(0, obj.scrapValue);
                count++;
                // Despawning removes the item, so the same scrap can't be banked by a later call.
                netObj.Despawn(true);
            }
            // When nothing is banked, no tip is shown and nothing is broadcast.
            if (count == 0) return;

            // The bonus grows linearly with upgrade count: with a 0.1 bonus and two ScrapValue
            // upgrades, 250 worth of scrap becomes 250 × 1.2 = 300. It is applied to the sum,
            // which is then rounded once.
            float multiplier = 1f + ConfigManager.EffectiveShopScrapValueBonus * UpgradeManager.Count(SurvivorUpgrade.ScrapValue);
            total = Mathf.RoundToInt(total * multiplier);
            tod.quotaFulfilled += total;
            RefreshQuotaDisplay(tod);

            Plugin.Log.LogInfo($"[Match] Delivered {count} scrap item(s) worth {total}. Quota {tod.quotaFulfilled}/{tod.profitQuota}.");
            ShowDepositTip(total);
            // The deposited amount goes out with the state so clients show the same tip.
            NetworkSync.BroadcastMatchState(false, false, total);
        }

        /// <summary>Local-only notification so host and survivors all see the same credit feedback.</summary>
        public static void ShowDepositTip(int amount)
        {
            HUDManager.Instance?.DisplayTip("SCRAP DELIVERED", $"+{amount} to the quota  ·  {CurrentSold} / {CurrentQuota}");
        }

        /// <summary>Host: rules the current quota, updates the score and moves on to the next quota or ends the match.</summary>
        public static void OnQuotaResolvedHost(bool quotaMet)
        {
            if (!NetworkSync.IsHost || !IsMatchActive) return;

            // The game may fire the deadline path more than once.
            if (Time.time - _lastResolveTime < 30f) return;
            _lastResolveTime = Time.time;

            // Resetting the day count and flagging a moon pick prepare the next quota; both happen
            // even when this ruling ends the match.
            DaysPlayed = 0;
            _needMoonPick = true;

            LastRoundNumber = RoundNumber;
            LastRoundWinner = quotaMet ? RoundWinner.Survivor : RoundWinner.Director;
            // Sold and target are copied before ApplyQuotaLocal below zeroes the game's counter;
            // swapping that order would record 0 sold.
            LastSold = CurrentSold;
            LastTarget = CurrentQuota;
            LastEnemiesSpawned = _quotaEnemiesSpawned;
            LastCreditsSpent = _quotaCreditsSpent;
            _quotaEnemiesSpawned = 0;
            _quotaCreditsSpent = 0;

            if (quotaMet)
                SurvivorWins++;
            else
                DirectorWins++;

            Plugin.Log.LogInfo($"[Match] Quota {RoundNumber} -> {LastRoundWinner} ({LastSold}/{LastTarget}). Score {SurvivorWins}-{DirectorWins}.");

            // The match ends at two wins for one side or after quota 3. Each quota adds exactly
            // one win, so after quota 3 the score is 2-1 one way and the comparison can't tie; a
            // 2-0 score ends the match after quota 2.
            if (SurvivorWins >= RoundsToWin || DirectorWins >= RoundsToWin || RoundNumber >= MaxRounds)
            {
                MatchWinner = SurvivorWins > DirectorWins ? RoundWinner.Survivor : RoundWinner.Director;
                IsMatchActive = false;
                Plugin.Log.LogInfo($"[Match] Match over -> {MatchWinner}.");
            }
            else RoundNumber++;

            // Read after the end check, so the points below are granted only when another quota
            // follows.
            bool matchContinues = IsMatchActive;

            UpgradeManager.ResetUpgradesForNewQuotaHost();
            // Reapplies the base target with the counter at zero, even when the match has just
            // ended.
            ApplyQuotaLocal(QuotaTarget, DaysPerQuota);
            RecapShownAt = Time.time;
            NetworkSync.BroadcastMatchState(true, true, 0);
            // A new quota starts without a "day ended" event, so its points are handed out here.
            if (matchContinues) UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        /// <summary>Sets quota target/days in the local TimeOfDay and refreshes the quota display.</summary>
        public static void ApplyQuotaLocal(int target, int days)
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return;
            try
            {
                tod.profitQuota = target;
                // Clears the banked amount; callers that need the old value read it first.
                tod.quotaFulfilled = 0;
                // The deadline becomes one day length times days + 1: with totalTime 100 and 3
                // days, timeUntilDeadline is 400. It is left alone while totalTime isn't positive
                // yet.
                if (tod.totalTime > 0f)
                    tod.timeUntilDeadline = tod.totalTime * (days + 1);
                RefreshQuotaDisplay(tod);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Match] Could not apply quota: {e.Message}"); }
        }

        private static void RefreshQuotaDisplay(TimeOfDay tod)
        {
            try
            {
                // Looked up by name through Harmony's Traverse, so it runs only if TimeOfDay has a
                // method with that name; any exception is swallowed so a failed refresh never
                // stops the caller.
                var m = Traverse.Create(tod).Method("UpdateProfitQuotaCurrentTime");
                if (m.MethodExists()) m.GetValue();
            }
            catch { }
        }

        /// <summary>Applies the host's match state on a client.</summary>
        public static void ApplyRemoteState(bool active, int round, int survivorWins, int directorWins,
            int quotaTarget, int daysPerQuota, RoundWinner lastWinner,
            int lastRound, int lastSold, int lastTarget, int lastEnemies, int lastCredits,
            RoundWinner matchWinner, bool showRecap, bool applyQuota,
            int quotaFulfilled, int currentQuota, int deposit, int daysPlayed)
        {
            // Overwrites every mirrored field with the host's values; nothing is merged.
            IsMatchActive = active;
            DaysPlayed = daysPlayed;
            RoundNumber = round;
            SurvivorWins = survivorWins;
            DirectorWins = directorWins;
            QuotaTarget = quotaTarget;
            DaysPerQuota = daysPerQuota;
            LastRoundWinner = lastWinner;
            LastRoundNumber = lastRound;
            LastSold = lastSold;
            LastTarget = lastTarget;
            LastEnemiesSpawned = lastEnemies;
            LastCreditsSpent = lastCredits;
            MatchWinner = matchWinner;

            // applyQuota resets the local quota first, then the host's fulfilled amount and
            // current quota below overwrite it, so the client ends on the host's numbers, not
            // zero.
            if (applyQuota) ApplyQuotaLocal(quotaTarget, daysPerQuota);

            var tod = TimeOfDay.Instance;
            if (tod != null && (active || applyQuota))
            {
                tod.quotaFulfilled = quotaFulfilled;
                // A non-positive quota from the host leaves the local target unchanged.
                if (currentQuota > 0) tod.profitQuota = currentQuota;
                RefreshQuotaDisplay(tod);
            }

            // A positive deposit repeats the host's SCRAP DELIVERED tip, using the totals just
            // applied.
            if (deposit > 0) ShowDepositTip(deposit);
            // The recap clock uses local Time.time, so each machine shows it for 15 seconds from
            // when the state arrives.
            if (showRecap) RecapShownAt = Time.time;
        }

        /// <summary>
        /// Returns the name of the first controlled player who isn't the Director, or "Survivors"
        /// when there is none.
        /// </summary>
        public static string GetSurvivorName()
        {
            var start = StartOfRound.Instance;
            if (start == null) return "Survivors";
            foreach (var p in start.allPlayerScripts)
            {
                if (p == null) continue;
                if (p.isPlayerControlled && p.actualClientId != DirectorManager.DirectorClientId)
                    return p.playerUsername;
            }
            return "Survivors";
        }

        public static void ResetLocal()
        {
            IsMatchActive = false;
            DaysPlayed = 0;
            // Quotas are numbered from 1, which GetQuotaMoonList and the pool lookup expect.
            RoundNumber = 1;
            SurvivorWins = 0;
            DirectorWins = 0;
            LastRoundWinner = RoundWinner.None;
            MatchWinner = RoundWinner.None;
            RecapShownAt = -1f;
            _quotaEnemiesSpawned = 0;
            _quotaCreditsSpent = 0;
        }
    }

    /// <summary>
    /// BO3 interception patches: the host is the only one who decides, everyone else obeys.
    ///
    ///  - SetNewProfitQuota: the game starts a new quota -> intercepted; the quota counts as met.
    ///  - FirePlayersAfterDeadlineClientRpc: end-of-deadline punishment -> the quota counts as missed.
    ///  - ChangeLevelServerRpc: during a match only the randomly picked moon may be routed to.
    ///
    /// Outside a match the original methods run untouched.
    /// </summary>
    public static class MatchPatches
    {
        public static void Apply(Harmony harmony)
        {
            // Each patch is tried on its own, so one missing method doesn't stop the others.
            TryPatch(harmony, typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota), nameof(PrefixSetNewProfitQuota));
            TryPatch(harmony, typeof(StartOfRound), nameof(StartOfRound.FirePlayersAfterDeadlineClientRpc), nameof(PrefixFirePlayers));
            TryPatch(harmony, typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), nameof(PrefixChangeLevel));
        }

        private static void TryPatch(Harmony harmony, Type type, string methodName, string prefix)
        {
            try
            {
                var original = AccessTools.Method(type, methodName);
                if (original == null)
                {
                    Plugin.Log.LogWarning($"[Match] {type.Name}.{methodName} not found: the BO3 quota system may not work.");
                    return;
                }
                // All three are prefixes, and a prefix returning false skips the game's method.
                harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(typeof(MatchPatches), prefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Match] Failed to patch {type.Name}.{methodName}: {e.Message}");
            }
        }

        public static bool PrefixSetNewProfitQuota()
        {
            // In a match every machine skips the game's new quota, but only the host rules it as
            // met; clients wait for the broadcast.
            if (!MatchManager.IsMatchActive) return true;
            if (NetworkSync.IsHost)
                MatchManager.OnQuotaResolvedHost(true);
            return false;
        }

        public static bool PrefixChangeLevel(object[] __args)
        {
            // __args gives the call's arguments by position; if the first isn't an int, the call
            // goes through unchecked.
            if (!(__args != null && __args.Length > 0 && __args[0] is int levelId)) return true;
            if (MatchManager.IsRoutingAllowed(levelId)) return true;

            // A blocked route shows a warning tip on the machine where the call was intercepted.
            HUDManager.Instance?.DisplayTip("ROUTE LOCKED", "During a match the moon is picked at random.", isWarning: true);
            return false;
        }

        /// <summary>Host rules the quota as missed when the deadline runs out.</summary>
        public static bool PrefixFirePlayers()
        {
            // Every machine skips the firing, and the host alone scores the quota as missed; the
            // 30 s guard in OnQuotaResolvedHost absorbs repeat calls.
            if (!MatchManager.IsMatchActive) return true;
            if (NetworkSync.IsHost)
                MatchManager.OnQuotaResolvedHost(false);
            return false;
        }
    }
}
