using System;
using HarmonyLib;
using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// Prefixes on the game's quota, firing and routing methods. Each returns false to skip the
    /// game's method during a match.
    /// </summary>
    public static class MatchPatches
    {
        public static void Apply(Harmony harmony)
        {
            TryPatch(harmony, typeof(TimeOfDay), "SetNewProfitQuota", nameof(PrefixSetNewProfitQuota));
            TryPatch(harmony, typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc", nameof(PrefixFirePlayers));
            TryPatch(harmony, typeof(StartOfRound), "ChangeLevelServerRpc", nameof(PrefixChangeLevel));
        }

        /// <summary>
        /// A missing or failing patch is logged and skipped, so the mod still loads and the game's
        /// behavior stays as it is.
        /// </summary>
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

                harmony.Patch(original,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MatchPatches), prefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Match] Failed to patch {type.Name}.{methodName}: {e.Message}");
            }
        }

        // When the quota is met: intercept the game's quota resolution during a match.
        public static bool PrefixSetNewProfitQuota()
        {
            if (!MatchManager.IsMatchActive) return true;
            // During a match only the host decides the outcome (the rest is synchronized).
            if (NetworkSync.IsHost) MatchManager.OnQuotaResolvedHost(true);
            // Skips the game's next-quota calculation on every peer. Clients wait for the host's
            // synced state.
            return false;
        }

        // During a match, changing moons is only allowed for the moon picked by the mod.
        public static bool PrefixChangeLevel(object[] __args)
        {
            // The level id is read by position from the first argument. Anything unexpected lets
            // the original call run.
            if (__args == null || __args.Length == 0 || !(__args[0] is int levelId)) return true;
            if (MatchManager.IsRoutingAllowed(levelId)) return true;
            HUDManager.Instance?.DisplayTip("ROUTE LOCKED",
                "During a match the moon is picked at random.", true, false, "LC_Tip1");
            // Skipping the call means no route change is requested at all.
            return false;
        }

        // Deadline failure during a match: defeat resolution.
        public static bool PrefixFirePlayers()
        {
            if (!MatchManager.IsMatchActive) return true;
            if (NetworkSync.IsHost) MatchManager.OnQuotaResolvedHost(false);
            // Players aren't fired during a match. The missed deadline counts as a Director win
            // instead.
            return false;
        }
    }
}
