using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine.InputSystem;

namespace LethalDirector
{
    /// <summary>
    /// Match state is static: the host changes it through the *Host methods, and clients overwrite
    /// it from ApplyRemoteState and ResetLocal.
    /// </summary>
    public static class MatchManager
    {
        public const int RoundsToWin = 2;
        public const int MaxRounds = 3;
        public const float RecapDurationSeconds = 15f;

        // Host-only state/flags for the automatic moon loop.
        // Next round's moon. -1 = no moon picked yet.
        public static int ForcedLevelId { get; private set; } = -1;
        private static bool _needMoonPick;        // host: pick a moon once the ship lands
        private static float _orbitSince = -1f;   // host: start of the continuous orbit window
        private static bool _allowRoute;          // host: bypasses the patch for our own route
        private static float _lastRouteAttempt = -10f; // host: debounce route retries
        private static bool _dayPointsPending;    // host: grant once at the next day-end
        private static int _quotaEnemiesSpawned;  // host: accumulated at each day
        private static int _quotaCreditsSpent;    // host: accumulated at each day

        public static bool IsMatchActive { get; private set; }
        public static int RoundNumber { get; private set; } = 1;
        public static int SurvivorWins { get; private set; }
        public static int DirectorWins { get; private set; }
        public static int QuotaTarget { get; private set; }
        public static int DaysPerQuota { get; private set; }

        // Result of the quota that was just fulfilled/closed.
        public static RoundWinner LastRoundWinner { get; private set; }
        public static int LastRoundNumber { get; private set; }
        public static int LastSold { get; private set; }
        public static int LastTarget { get; private set; }
        public static int LastEnemiesSpawned { get; private set; }
        public static int LastCreditsSpent { get; private set; }
        // The match is over: only then is it declared (e.g. 2-0 or 2-1). Otherwise None.
        public static RoundWinner MatchWinner { get; private set; } = RoundWinner.None;

        // When the last recap was shown (to keep it on screen for a while).
        public static float RecapShownAt { get; private set; } = -1f;
        /// <summary>
        /// RecapShownAt stays -1 until a quota resolves, so no recap shows before then; after that
        /// it shows for 15 seconds of local time.
        /// </summary>
        public static bool IsRecapVisible => RecapShownAt >= 0f && Time.time - RecapShownAt < RecapDurationSeconds;

        private static int _lastPickedLevelId = -1; // host: to avoid repeating back-to-back

        // ---------------------------------------------------------------------
        // HOST: automatic moon loop during a match
        // ---------------------------------------------------------------------

        // On all clients: whether the ship is allowed to go to this moon.
        public static bool IsRoutingAllowed(int levelId)
        {
            if (!IsMatchActive) return true;
            if (!ConfigManager.RandomMoons.Value) return true; // manual mode
            if (_allowRoute) return true;                      // our own route
            return levelId == ForcedLevelId;                   // only the forced moon
        }

        // HOST, each frame: once the ship is stable in orbit, routes it to the next round's moon.
        public static void TickHostOrbit()
        {
            if (!NetworkSync.IsHost) return;
            if (!IsMatchActive || !ConfigManager.RandomMoons.Value) return;
            StartOfRound sor = StartOfRound.Instance;
            // Any frame outside a stable orbit restarts the wait, so the 1.5 seconds below must be
            // continuous.
            if (sor == null || !sor.inShipPhase || sor.travellingToNewLevel) { _orbitSince = -1f; return; }
            if (_orbitSince < 0f) _orbitSince = Time.time;
            if (Time.time - _orbitSince < 1.5f) return;

            // Pick the next moon once per round (after the ship lands).
            if (_needMoonPick)
            {
                // Cleared before picking, so an empty pick (-1) is not retried every frame;
                // routing then waits for the next day start.
                _needMoonPick = false;
                // Picked from the current quota's moon list.
                ForcedLevelId = PickRandomMoon(RoundNumber);
            }

            // Does nothing when no moon was picked or the ship is already at the picked moon.
            if (ForcedLevelId < 0 || sor.currentLevelID == ForcedLevelId) return;

            // The route can be requested again every frame until travel begins, so retries are
            // limited to one every 3 seconds.
            if (Time.time - _lastRouteAttempt < 3f) return;
            _lastRouteAttempt = Time.time;
            Terminal term = Object.FindObjectOfType<Terminal>();
            // Passes the current group credits along with the route, or 0 when no terminal exists.
            int credits = term != null ? term.groupCredits : 0;
            // Set only while the call runs, so PrefixChangeLevel lets this route through. The
            // finally block clears it even if the call throws.
            _allowRoute = true;
            try { sor.ChangeLevelServerRpc(ForcedLevelId, credits); }
            finally { _allowRoute = false; }

            string moonName = GetLevelName(ForcedLevelId);
            Plugin.Log.LogInfo($"[Match] Quota {RoundNumber}: routing to {moonName}.");
            HUDManager.Instance?.DisplayTip("NEXT MOON",
                $"Quota {RoundNumber}: the ship is heading to {moonName}", false, false, "LC_Tip1");
        }

        // Moon list for a given Quota.
        private static string GetQuotaMoonList(int quota)
        {
            switch (quota)
            {
                case 1: return ConfigManager.Quota1Moons.Value;
                case 2: return ConfigManager.Quota2Moons.Value;
                // Any quota other than 1 or 2 uses the quota 3 list.
                default: return ConfigManager.Quota3Moons.Value;
            }
        }

        // Picks a random moon from the quota's list (including company moons).
        private static int PickRandomMoon(int quota)
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null) return -1;
            List<int> ids = new List<int>();
            // The list is comma-separated keywords, matched case-insensitively as substrings of
            // planet names. For example, "ti" matches the first planet whose name contains "ti".
            string[] keywords = (GetQuotaMoonList(quota) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in keywords)
            {
                string keyword = raw.Trim();
                if (keyword.Length == 0) continue;
                foreach (SelectableLevel eligible in levels)
                {
                    if (eligible == null || eligible.PlanetName == null) continue;
                    if (eligible.PlanetName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                        && !ids.Contains(eligible.levelID))
                    {
                        ids.Add(eligible.levelID);
                        // Each keyword adds at most one moon: the first in array order that isn't
                        // already listed. A keyword whose first match is already taken moves on to
                        // its next match.
                        break; // first moon for this keyword, no duplicates
                    }
                }
            }
            if (ids.Count == 0)
            {
                Plugin.Log.LogWarning($"[Match] No valid moon found for quota {quota}: '{GetQuotaMoonList(quota)}'.");
                return -1;
            }
            // Prefer not repeating the same moon back to back.
            if (ids.Count > 1) ids.Remove(_lastPickedLevelId);
            // The upper bound of Random.Range for ints is exclusive, so any index in the list can
            // be picked.
            return _lastPickedLevelId = ids[UnityEngine.Random.Range(0, ids.Count)];
        }

        public static string GetLevelName(int levelId)
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels != null)
                foreach (SelectableLevel l in levels)
                    if (l != null && l.levelID == levelId) return l.PlanetName;
            return $"moon #{levelId}";
        }

        // HOST: at the start of each day, mark the daily points as pending and request a moon pick.
        public static void OnDayStartedHost()
        {
            if (NetworkSync.IsHost && IsMatchActive)
            {
                _dayPointsPending = true; // granted at the day-end
                _needMoonPick = true;     // pick the next moon once in orbit
            }
            // Runs on every call, outside the host and match check above.
            UpgradeManager.OnDayStartedHost();
        }

        // HOST: at the day-end, grant the pending daily points unless the deadline has been reached.
        public static void OnDayEndedHost()
        {
            if (!NetworkSync.IsHost || !IsMatchActive || !_dayPointsPending) return;
            // The flag is cleared even when no points are granted, so at most one grant happens
            // per day.
            _dayPointsPending = false;
            // No points on the deadline day.
            if (DaysLeft > 0) UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        // Collected toward the quota.
        public static int CurrentSold
        {
            get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaFulfilled : 0; }
        }
        public static int CurrentQuota
        {
            // Falls back to the match target when the game's TimeOfDay isn't loaded.
            get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : QuotaTarget; }
        }
        public static int DaysLeft
        {
            get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.daysUntilDeadline : 0; }
        }

        public static bool CanStartMatch()
        {
            StartOfRound sor = StartOfRound.Instance;
            return NetworkSync.IsHost
                && !IsMatchActive
                && DirectorManager.HasDirector
                && sor != null
                && sor.inShipPhase;
        }

        // HOST: begins the match and applies the quota manager's values to everyone.
        public static void StartMatch()
        {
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
            // Drops a pending flag left from an earlier match, so a day end can't grant points
            // twice.
            _dayPointsPending = false; // the first day's points are granted below

            // First day of the first round: immediately start the automatic moon loop.
            _needMoonPick = true;
            // A new match may pick any moon, including the last one from the previous match.
            _lastPickedLevelId = -1;
            ForcedLevelId = -1;

            // Clamped to at least 1 so a quota of zero, or zero days, can't be configured.
            QuotaTarget = Mathf.Max(1, ConfigManager.QuotaTarget.Value);
            DaysPerQuota = Mathf.Max(1, ConfigManager.DaysPerQuota.Value);
            ApplyQuotaLocal(QuotaTarget, DaysPerQuota);

            Plugin.Log.LogInfo($"[Match] BO3 started: {QuotaTarget} per quota, {DaysPerQuota} days. Director: {DirectorManager.GetDirectorName()}");
            NetworkSync.BroadcastMatchState(false, true, 0);
            HUDManager.Instance?.DisplayTip("MATCH STARTED",
                $"Best of 3 quotas  ·  {QuotaTarget} credits each", false, false, "LC_Tip1");

            // Daily points for the first day of the quota too, after the broadcast.
            UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        // HOST: abort the match (e.g. if the Director disconnects).
        public static void AbortMatch()
        {
            // Score, round and last-quota stats are kept until the next StartMatch or ResetLocal.
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            IsMatchActive = false;
            MatchWinner = RoundWinner.None;
            RecapShownAt = -1f;
            Plugin.Log.LogInfo("[Match] Match aborted by host.");
            NetworkSync.BroadcastMatchState(false, false, 0);
        }

        // HOST: when the ship leaves, add the day's director metrics to the quota totals.
        public static void OnShipLeaving()
        {
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            _quotaEnemiesSpawned += DirectorManager.EnemiesSpawnedThisRound;
            _quotaCreditsSpent += DirectorManager.CreditsSpentThisRound;
        }

        // HOST: every scrap item left in the ship is deposited: its value counts
        // towards the quota and the items are despawned for everyone.
        public static void DepositShipScrapHost()
        {
            if (!NetworkSync.IsHost || !IsMatchActive) return;
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;

            int value = 0;
            int count = 0;
            foreach (GrabbableObject grab in Object.FindObjectsOfType<GrabbableObject>())
            {
                if (grab == null || grab.itemProperties == null) continue;
                // Scrap held or pocketed by a player is never deposited.
                if (!grab.itemProperties.isScrap || grab.isHeld || grab.isPocketed) continue;
                if (!grab.isInShipRoom && !grab.isInElevator) continue; // only scrap inside the ship
                NetworkObject no = grab.NetworkObject;
                if (no == null || !no.IsSpawned) continue;
                // Purchased items are not deposited.
                if (UpgradeManager.IsPurchasedItem(no.NetworkObjectId)) continue;
                // Negative scrap values count as 0.
                value += Mathf.Max(0, grab.scrapValue);
                count++;
                // Despawn(true) also destroys the object on every client.
                no.Despawn(true);
            }
            // When nothing was deposited, there is no tip and no broadcast.
            if (count == 0) return;

            // Ship deposit: scrap value bonus.
            float scrapMult = 1f + ConfigManager.EffectiveShopScrapValueBonus * UpgradeManager.Count(SurvivorUpgrade.ScrapValue);
            value = Mathf.RoundToInt(value * scrapMult);

            tod.quotaFulfilled += value;
            RefreshQuotaDisplay(tod);
            Plugin.Log.LogInfo($"[Match] Delivered {count} scrap item(s) worth {value}. Quota {tod.quotaFulfilled}/{tod.profitQuota}.");
            ShowDepositTip(value);
            // The deposited amount goes out as the deposit argument, so clients show the same tip.
            NetworkSync.BroadcastMatchState(false, false, value);
        }

        // On all clients: the scrap deposit notification.
        public static void ShowDepositTip(int amount)
        {
            HUDManager.Instance?.DisplayTip("SCRAP DELIVERED",
                $"+{amount} to the quota  ·  {CurrentSold} / {CurrentQuota}", false, false, "LC_Tip1");
        }

        // Forces the quota HUD display to refresh.
        private static void RefreshQuotaDisplay(TimeOfDay tod)
        {
            try
            {
                // Called by name through reflection. If the method is missing, nothing happens,
                // and any exception is swallowed.
                Traverse update = Traverse.Create(tod).Method("UpdateProfitQuotaCurrentTime");
                if (update.MethodExists()) update.GetValue();
            }
            catch { /* cosmetic display only */ }
        }

        // HOST: a quota has been resolved (success/failure in vanilla terms).
        public static void OnQuotaResolvedHost(bool quotaMet)
        {
            if (!NetworkSync.IsHost || !IsMatchActive) return;

            LastRoundNumber = RoundNumber;
            LastRoundWinner = quotaMet ? RoundWinner.Survivor : RoundWinner.Director;
            LastSold = CurrentSold;
            LastTarget = CurrentQuota;
            LastEnemiesSpawned = _quotaEnemiesSpawned;
            LastCreditsSpent = _quotaCreditsSpent;
            // The per-quota totals are copied into the Last* fields above, then restarted for the
            // next quota.
            _quotaEnemiesSpawned = 0;
            _quotaCreditsSpent = 0;

            if (quotaMet) SurvivorWins++;
            else DirectorWins++;

            Plugin.Log.LogInfo($"[Match] Quota {RoundNumber} -> {LastRoundWinner} ({LastSold}/{LastTarget}). Score {SurvivorWins}-{DirectorWins}.");

            // BO3: 2 quotas won decides the match; otherwise the next quota starts.
            if (SurvivorWins >= RoundsToWin || DirectorWins >= RoundsToWin || RoundNumber >= MaxRounds)
            {
                MatchWinner = SurvivorWins > DirectorWins ? RoundWinner.Survivor : RoundWinner.Director;
                IsMatchActive = false;
                Plugin.Log.LogInfo($"[Match] Match over -> {MatchWinner}.");
            }
            else
            {
                RoundNumber++;
            }

            // Effects that end with the quota.
            bool matchContinues = IsMatchActive;
            UpgradeManager.ResetUpgradesForNewQuotaHost();

            // Runs even when the match is over, so the quota counter goes back to 0 and the
            // deadline is reset.
            ApplyQuotaLocal(QuotaTarget, DaysPerQuota);
            RecapShownAt = Time.time;
            NetworkSync.BroadcastMatchState(true, true, 0);

            // Daily points for the first day of the next quota, after the sync.
            if (matchContinues) UpgradeManager.GrantDailyPointsHost(RoundNumber);
        }

        // On all clients: apply the quota values to the game's TimeOfDay.
        public static void ApplyQuotaLocal(int target, int days)
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;
            try
            {
                tod.profitQuota = target;
                tod.quotaFulfilled = 0;
                // The deadline spans a whole number of days. For example, totalTime 900 and 3 days
                // give 2700. It is left alone while totalTime is not positive.
                if (tod.totalTime > 0f) tod.timeUntilDeadline = tod.totalTime * days;
                RefreshQuotaDisplay(tod);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Match] Could not apply quota: {e.Message}");
            }
        }

        // Called by the sync to apply the host state to every client.
        public static void ApplyRemoteState(
            bool active, int round, int survivorWins, int directorWins,
            int quotaTarget, int daysPerQuota, RoundWinner lastWinner, int lastRound,
            int lastSold, int lastTarget, int lastEnemies, int lastCredits,
            RoundWinner matchWinner, bool showRecap, bool applyQuota, int quotaFulfilled, int currentQuota, int deposit)
        {
            IsMatchActive = active;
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

            // This zeroes quotaFulfilled, so it must run before the host's value is written below.
            if (applyQuota) ApplyQuotaLocal(quotaTarget, daysPerQuota);

            // Quota and scrap state from the host (for clients).
            TimeOfDay tod = TimeOfDay.Instance;
            // When the match is inactive and no quota is applied, the local TimeOfDay is left as
            // it is.
            if (tod != null && (active || applyQuota))
            {
                tod.quotaFulfilled = quotaFulfilled;
                // A non-positive value keeps the local profit quota.
                if (currentQuota > 0) tod.profitQuota = currentQuota;
                RefreshQuotaDisplay(tod);
            }

            if (deposit > 0) ShowDepositTip(deposit);
            // The recap timer starts when this client receives the state, not when the host
            // resolved the quota.
            if (showRecap) RecapShownAt = Time.time;
        }

        // Called by the sync when the client receives a reset request.
        // Stops the automatic moon loop: without this, the host would keep pushing the
        // ship to a moon after the match ends.
        public static void ResetLocal()
        {
            // The host moon-pick fields, the Last* stats and the quota settings are not touched
            // here. Clearing IsMatchActive alone stops TickHostOrbit and lifts the route lock.
            IsMatchActive = false;
            RoundNumber = 1;
            SurvivorWins = 0;
            DirectorWins = 0;
            LastRoundWinner = RoundWinner.None;
            MatchWinner = RoundWinner.None;
            RecapShownAt = -1f;
            _quotaEnemiesSpawned = 0;
            _quotaCreditsSpent = 0;
        }

        // The "Survivors" name for the UI (the human player that is not the Director).
        public static string GetSurvivorName()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return "Survivors";
            // Returns only the first controlled player in array order who isn't the Director.
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null) continue;
                if (!p.isPlayerControlled) continue;
                if (p.actualClientId == DirectorManager.DirectorClientId) continue;
                return p.playerUsername;
            }
            return "Survivors";
        }
    }
}
