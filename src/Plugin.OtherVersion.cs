/*
 * Hooks the game's round lifecycle and its player, enemy and trap code through Harmony so that one
 * player can act as an untouchable director. Postfixes on level start, level generation, ship
 * departure and disconnect pass each phase on to DirectorManager and MatchManager, and
 * TimeOfDay.Update feeds frame time to the director's round tick. Prefixes that return false skip
 * the game's own method, so vanilla enemy spawning stops while a director is active. The active
 * director also cannot be targeted, damaged, killed, heard, or interact with or grab anything.
 * Plugin.Awake loads config first, applies these patches and the separate patch sets, then creates
 * a persistent host object.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalDirector
{
    [HarmonyPatch]
    public static class Patches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void PostfixStart()
        {
            // Runs after StartOfRound.Start, so the controller and UI are ensured here too before
            // enemy prices are registered and network sync starts.
            DirectorController.EnsureExists();
            DirectorUI.EnsureExists();
            ConfigManager.RegisterAllEnemyPrices();
            NetworkSync.Initialize();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "StartDisconnect")]
        [HarmonyPrefix]
        public static void PrefixDisconnect()
        {
            // As a prefix, this resets director state with false before the game tears the
            // connection down, then clears network sync.
            DirectorManager.OnReturnToOrbit(false);
            NetworkSync.Reset();
        }

        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPostfix]
        public static void PostfixLoadLevel()
        {
            // The match day starts before the director round so the round sees the new day.
            MatchManager.OnDayStartedHost();
            DirectorManager.OnRoundStarted();
        }

        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void PostfixFinishGenerating()
        {
            DirectorManager.OnLevelGenerated();
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void PostfixShipLeave()
        {
            DirectorManager.OnReturnToOrbit(true);
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        [HarmonyPostfix]
        public static void PostfixShipHasLeft()
        {
            // Scrap is deposited before the day ends, and orbit return runs after both; ShipLeave
            // already called OnReturnToOrbit(true) once.
            MatchManager.DepositShipScrapHost();
            MatchManager.OnDayEndedHost();
            DirectorManager.OnReturnToOrbit(true);
        }

        [HarmonyPatch(typeof(TimeOfDay), "Update")]
        [HarmonyPostfix]
        public static void PostfixTimeUpdate()
        {
            // Called every frame, so the round advances by frame time, e.g. about 0.0167 s per
            // call at 60 fps.
            DirectorManager.TickRound(Time.deltaTime);
        }

        // Bloque TOUS les spawns automatiques du vanilla quand le Directeur est actif
        [HarmonyPatch(typeof(RoundManager), "PlotOutEnemiesForNextHour")]
        [HarmonyPrefix]
        public static bool PrefixPlotInsideEnemies()
        {
            // A Harmony prefix returning false skips the original, so the hour's inside spawn plan
            // is dropped while a director is active; true lets vanilla run.
            return !DirectorManager.IsDirectorActive;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
        [HarmonyPrefix]
        public static bool PrefixSpawnOutsideEnemies()
        {
            return !DirectorManager.IsDirectorActive;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside")]
        [HarmonyPrefix]
        public static bool PrefixSpawnDaytimeEnemies()
        {
            return !DirectorManager.IsDirectorActive;
        }

        [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
        [HarmonyPrefix]
        public static bool PrefixEnemyTargetable(PlayerControllerB playerScript, ref bool __result)
        {
            // Setting __result and returning false makes PlayerIsTargetable report false for the
            // director without running the game's check; other players fall through.
            if (DirectorManager.IsActiveDirector(playerScript))
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Bloque les dégâts et la mort du Directeur
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        public static bool PrefixDamagePlayer(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        public static bool PrefixKillPlayer(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // Supprime les pas du Directeur
        [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
        [HarmonyPrefix]
        public static bool PrefixPlayFootstep(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // Ignorer les tourelles
        [HarmonyPatch(typeof(Turret), "CheckForPlayersInLineOfSight")]
        [HarmonyPostfix]
        public static void PostfixTurretSight(ref PlayerControllerB __result)
        {
            // As a postfix, this replaces the turret's chosen target with null when it is the
            // director, so the turret acts as if it saw no one; a null result is left as is.
            if (__result != null && DirectorManager.IsActiveDirector(__result))
            {
                __result = null;
            }
        }

        // Ignorer les mines
        [HarmonyPatch(typeof(Landmine), "OnTriggerEnter")]
        [HarmonyPrefix]
        public static bool PrefixLandmineEnter(Collider other)
        {
            // The early return skips component lookups when no director is active or no collider
            // is given.
            if (!DirectorManager.IsDirectorActive || other == null) return true;
            // The collider may sit on a child of the player, so the parent lookup covers that;
            // non-player colliders give null and reach vanilla.
            var p = other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>();
            if (p != null && DirectorManager.IsActiveDirector(p)) return false;
            return true;
        }

        [HarmonyPatch(typeof(Landmine), "OnTriggerExit")]
        [HarmonyPrefix]
        public static bool PrefixLandmineExit(Collider other)
        {
            if (!DirectorManager.IsDirectorActive || other == null) return true;
            var p = other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>();
            // Exit is blocked as well as enter, so the mine never sees the director leave either.
            if (p != null && DirectorManager.IsActiveDirector(p)) return false;
            return true;
        }

        // Bloque l'interaction physique du Directeur
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        public static bool PrefixInteractPerformed(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        [HarmonyPatch(typeof(InteractTrigger), "Interact")]
        [HarmonyPrefix]
        public static bool PrefixInteractTrigger(Transform playerTransform)
        {
            if (!DirectorManager.IsDirectorActive || playerTransform == null) return true;
            // The interacting player's component is looked up on the transform or its parents.
            var p = playerTransform.GetComponent<PlayerControllerB>() ?? playerTransform.GetComponentInParent<PlayerControllerB>();
            if (p != null && DirectorManager.IsActiveDirector(p)) return false;
            return true;
        }

        // Bloque la prise et l'attrapage d'objets par le Directeur
        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        public static bool PrefixBeginGrabObject(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
        [HarmonyPrefix]
        public static bool PrefixGrabObjectClientRpc(PlayerControllerB __instance)
        {
            // Blocking the client RPC as well as BeginGrabObject also stops a grab that arrives
            // over the network.
            return !DirectorManager.IsActiveDirector(__instance);
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string PluginGuid    = "Lordevia.LethalDirector_1v1";
        public const string PluginName    = "Lethaldirector(1v1)";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Instance and Log are set at the start of Awake, so other code sees them only after Awake
        /// runs.
        /// </summary>
        public static Plugin Instance  { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log      = Logger;

            // Init config toujours en premier
            ConfigManager.Init(Config);

            _harmony = new Harmony(PluginGuid);
            try
            {
                // A failure in the main patch set is logged rather than rethrown, so the other
                // patch sets and the host object are still set up.
                _harmony.PatchAll(typeof(Patches));
            }
            catch (Exception ex)
            {
                Log.LogError($"Erreur pendant l'application des patches principaux : {ex}");
            }

            // Patches séparés pour les spawns et le ciblage ennemi
            EnemyTargetingPatches.Apply(_harmony);
            MatchPatches.Apply(_harmony);
            UpgradeManager.ApplyPatches(_harmony);

            // Spawn du contrôleur MonoBehaviour
            var go = new GameObject("LethalDirector_Host");
            // The host survives scene loads, and HideAndDontSave keeps it out of the hierarchy and
            // saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<DirectorController>();
            go.AddComponent<DirectorUI>();

            Log.LogInfo($"{PluginName} v{PluginVersion} par Lordevia chargé !");
        }
    }
}
