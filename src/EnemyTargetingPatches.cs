using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalDirector
{
    public static class EnemyTargetingPatches
    {
        private const float DirectorNoiseRadius = 3f;

        public static void Apply(Harmony harmony)
        {
            TryPatch(harmony, typeof(EnemyAI), "CheckLineOfSightForPlayer", prefix: null, postfix: nameof(NullIfDirector));
            TryPatch(harmony, typeof(EnemyAI), "CheckLineOfSightForClosestPlayer", prefix: null, postfix: nameof(NullIfDirector));
            TryPatch(harmony, typeof(EnemyAI), "GetClosestPlayer", prefix: null, postfix: nameof(NullIfDirector));
            // Each of these postfixes replaces a returned director player with null, as if no
            // player had been found.
            TryPatch(harmony, typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions", prefix: null, postfix: nameof(NullIfDirector));
            TryPatch(harmony, typeof(EnemyAI), "TargetClosestPlayer", prefix: null, postfix: nameof(PostfixTargetClosestPlayer));
            TryPatch(harmony, typeof(EnemyAI), "SetMovingTowardsTargetPlayer", prefix: nameof(PrefixSetMovingTowardsTargetPlayer), postfix: null);
            // Update is patched twice. The prefix clears a director target before the AI runs, and
            // the postfix applies orders and possession after it.
            TryPatch(harmony, typeof(EnemyAI), "Update", prefix: nameof(PrefixEnemyUpdate), postfix: null);
            TryPatch(harmony, typeof(EnemyAI), "Update", prefix: null, postfix: nameof(PostfixEnemyUpdateOrders));
            TryPatch(harmony, typeof(RoundManager), "PlayAudibleNoise", prefix: nameof(PrefixPlayAudibleNoise), postfix: null);
            TryPatch(harmony, typeof(EnemyAI), "ChangeOwnershipOfEnemy", prefix: nameof(PrefixChangeOwnershipOfEnemy), postfix: null);
        }

        /// <summary>
        /// Patches by name (through AccessTools) rather than through reflected method objects:
        /// a method whose signature doesn't match (e.g. a version difference) is skipped with a
        /// warning instead of killing the whole patch set.
        /// </summary>
        private static void TryPatch(Harmony harmony, System.Type type, string methodName, string prefix = null, string postfix = null)
        {
            // A failure is logged and swallowed so the remaining TryPatch calls in Apply still
            // run.
            try
            {
                MethodInfo original = AccessTools.Method(type, methodName);
                if (original == null)
                {
                    Plugin.Log.LogWarning($"[EnemyTargeting] {type.Name}.{methodName} introuvable : patch ignoré.");
                    return;
                }

                // Prefix and postfix names are resolved inside this class, and callers pass them
                // through nameof so renames stay in sync.
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(EnemyTargetingPatches), prefix)) : null;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(EnemyTargetingPatches), postfix)) : null;
                harmony.Patch(original, prefix: pre, postfix: post);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[EnemyTargeting] Échec du patch {type.Name}.{methodName} : {ex.Message}");
            }
        }

        public static void NullIfDirector(ref PlayerControllerB __result)
        {
            if (__result != null && DirectorManager.IsActiveDirector(__result))
            {
                __result = null;
            }
        }

        public static void PostfixTargetClosestPlayer(EnemyAI __instance, ref bool __result)
        {
            if (__instance.targetPlayer != null && DirectorManager.IsActiveDirector(__instance.targetPlayer))
            {
                __instance.targetPlayer = null;
                // This reports that no player was targeted.
                __result = false;
            }
        }

        /// <summary>
        /// Blocks any attempt by the game to make the enemy move toward the DIRECTOR player
        /// (GetClosestPlayer / SetTargetToClosestPlayer / nearby-player attraction).
        /// Stops the enemy's own lunge movement so it simply stays in place.
        /// </summary>
        public static bool PrefixSetMovingTowardsTargetPlayer(object[] __args)
        {
            // The argument is read through __args rather than by parameter name.
            if (__args != null && __args.Length > 0 && __args[0] is PlayerControllerB p && DirectorManager.IsActiveDirector(p))
            {
                // A Harmony prefix that returns false skips the original method.
                return false; // skip original: don't activate the move-towards behaviour
            }
            return true;
        }

        /// <summary>If the enemy somehow targets the DIRECTOR this frame, drop the target.</summary>
        public static void PrefixEnemyUpdate(EnemyAI __instance)
        {
            PlayerControllerB t = __instance.targetPlayer;
            if (t != null && DirectorManager.IsActiveDirector(t))
            {
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
            }
        }

        /// <summary>After the enemy AI (and the original aggression) ran, force any DIRECTOR order.</summary>
        public static void PostfixEnemyUpdateOrders(EnemyAI __instance)
        {
            EnemyCommandManager.ApplyToEnemy(__instance);
            PossessionManager.ApplyToEnemy(__instance);
        }

        /// <summary>A possessed enemy only changes owner to the DIRECTOR's client.</summary>
        public static bool PrefixChangeOwnershipOfEnemy(EnemyAI __instance, ulong newOwnerClientId)
        {
            return PossessionManager.AllowOwnershipChange(__instance, newOwnerClientId);
        }

        /// <summary>
        /// Enemies still react to noises made by their target (stick/body hits, walking...).
        /// The original noise reaction lasts 3 s and keeps the enemy roaming toward the player:
        /// noises made within 3 m of the DIRECTOR player are skipped entirely.
        /// </summary>
        public static bool PrefixPlayAudibleNoise(object[] __args)
        {
            // If the first argument is not a Vector3, the original method runs unchanged.
            if (__args == null || __args.Length == 0 || !(__args[0] is Vector3 noisePosition))
                return true;

            PlayerControllerB director = DirectorManager.GetDirectorPlayer();
            if (director == null || !DirectorManager.IsActiveDirector(director))
                return true;

            // Noises at exactly 3 m or closer are dropped for every enemy. Noises farther away run
            // the original method.
            return (noisePosition - director.transform.position).sqrMagnitude > DirectorNoiseRadius * DirectorNoiseRadius;
        }
    }
}
