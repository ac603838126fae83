/*
 * Harmony hooks that tie the mod's managers into the game's round cycle and keep the active
 * director out of the match. Start, disconnect, level load, level generation and ship departure
 * hand control to DirectorController, DirectorUI, MatchManager, DirectorManager and NetworkSync in
 * a fixed order. TimeOfDay.Update drives the director's round clock on every peer. Every other
 * hook is a prefix that returns false to skip the game's method, or a postfix that rewrites its
 * result, whenever DirectorManager reports a director as active or the player involved as the
 * active director.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalDirector
{
    // ============================================================
    //  PATCHES HARMONY
    // ============================================================
    [HarmonyPatch]
    public static partial class Patches
    {
        // -------------------------------------------------------
        //  Cycle de vie (rounds, orbite)
        // -------------------------------------------------------
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void PostfixStart()
        {
            // Runs on every peer when StartOfRound starts. The controller and UI come first, then
            // enemy prices, and network sync is initialised last.
            DirectorController.EnsureExists();
            DirectorUI.EnsureExists();
            ConfigManager.RegisterAllEnemyPrices();
            NetworkSync.Initialize();
        }

        // Déconnexion : retour à l'état d'orbite et remise à zéro de la synchro réseau.
        [HarmonyPatch(typeof(GameNetworkManager), "StartDisconnect")]
        [HarmonyPrefix]
        public static void PrefixDisconnect()
        {
            // As a prefix, this clears the director state before the game's own disconnect code
            // runs. It passes false, while the ship-departure hook ShipLeave passes true.
            DirectorManager.OnReturnToOrbit(false);
            NetworkSync.Reset();
        }

        // Démarrage du jour (hôte uniquement).
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPostfix]
        public static void PostfixLoadLevel()
        {
            // As a postfix, this runs after LoadNewLevel completes. Match day bookkeeping is
            // opened before the director's round starts.
            MatchManager.OnDayStartedHost();
            DirectorManager.OnRoundStarted();
        }

        // Tous les pairs : notifier le Director que le niveau est généré
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void PostfixFinishGenerating()
        {
            // A postfix on a ClientRpc runs on each peer that receives the RPC, after that peer
            // has built the level.
            DirectorManager.OnLevelGenerated();
        }

        // -------------------------------------------------------
        //  Fin du jour (dépôt du scrap par l'hôte, puis retour en orbite)
        // -------------------------------------------------------
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void PostfixShipLeave()
        {
            DirectorManager.OnReturnToOrbit(true);
        }

        /// <summary>
        /// The order here is fixed: ship scrap is deposited first, then the day is closed, and only
        /// then does director state return to orbit. The day's director totals were already added
        /// at ShipLeave, so this passes false and they are not counted twice.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        [HarmonyPostfix]
        public static void PostfixShipHasLeft()
        {
            MatchManager.DepositShipScrapHost();
            MatchManager.OnDayEndedHost();
            DirectorManager.OnReturnToOrbit(false);
        }

        // -------------------------------------------------------
        //  Chronomètre du round (tout joueur)
        //  Postfix sur TimeOfDay.Update (tourne aussi hors IsServer sur les clients).
        // -------------------------------------------------------
        [HarmonyPatch(typeof(TimeOfDay), "Update")]
        [HarmonyPostfix]
        public static void PostfixTimeUpdate()
        {
            // TimeOfDay.Update runs every frame on each peer, so each peer advances its own round
            // clock by that frame's elapsed seconds.
            DirectorManager.TickRound(Time.deltaTime);
        }

        // -------------------------------------------------------
        //  Mobs techniques du jeu (hôte uniquement)
        // -------------------------------------------------------
        // Mobs "intérieur" : aucun en 1v1.
        [HarmonyPatch(typeof(RoundManager), "PlotOutEnemiesForNextHour")]
        [HarmonyPrefix]
        public static bool PrefixPlotInsideEnemies()
        {
            // Returning false from a Harmony prefix skips the original method. While a director is
            // active, the game never plots inside enemies; otherwise its normal spawning runs
            // untouched.
            return !DirectorManager.IsDirectorActive;
        }

        // Mobs "extérieur" : aucun en 1v1 (nuit ou jour).
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
        [HarmonyPrefix]
        public static bool PrefixSpawnOutsideEnemies()
        {
            // The same rule applies to outside spawns.
            return !DirectorManager.IsDirectorActive;
        }

        /// <summary>
        /// The same rule applies to daytime outside spawns, so in a director round every monster
        /// comes from the director.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside")]
        [HarmonyPrefix]
        public static bool PrefixSpawnDaytimeEnemies()
        {
            return !DirectorManager.IsDirectorActive;
        }

        // -------------------------------------------------------
        //  Monstres : cible du Director toujours invalide
        // -------------------------------------------------------
        [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
        [HarmonyPrefix]
        public static bool PrefixEnemyTargetable(PlayerControllerB playerScript, ref bool __result)
        {
            // Setting __result and returning false makes the check report false without running
            // it, so no enemy AI ever treats the director as a target. Any other player goes
            // through the game's own check.
            if (DirectorManager.IsActiveDirector(playerScript))
            {
                __result = false;
                return false;
            }

            return true;
        }

        // -------------------------------------------------------
        //  Dégâts sur le Director : bloqués
        // -------------------------------------------------------
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        public static bool PrefixDamagePlayer(PlayerControllerB __instance)
        {
            // The whole DamagePlayer method is skipped for the director, including anything it
            // would do besides lowering health.
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // KillPlayer aussi bloqué : certains appels tuent sans passer par DamagePlayer.
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        public static bool PrefixKillPlayer(PlayerControllerB __instance)
        {
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // -------------------------------------------------------
        //  Pas du Director : inaudibles
        // -------------------------------------------------------
        [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
        [HarmonyPrefix]
        public static bool PrefixPlayFootstep(PlayerControllerB __instance)
        {
            // Only the director's footstep sound is skipped; every other player's steps play
            // normally.
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // -------------------------------------------------------
        //  Tourelle : ignore la ligne de vue du Director
        // -------------------------------------------------------
        [HarmonyPatch(typeof(Turret), "CheckForPlayersInLineOfSight")]
        [HarmonyPostfix]
        public static void PostfixTurretSight(ref PlayerControllerB __result)
        {
            // The postfix replaces the player the turret found with null, so the turret behaves as
            // if nobody were in sight. A null result is left as it is.
            if (__result != null && DirectorManager.IsActiveDirector(__result))
            {
                __result = null;
            }
        }

        // -------------------------------------------------------
        //  Mines : le Director ne les déclenche pas
        // -------------------------------------------------------
        [HarmonyPatch(typeof(Landmine), "OnTriggerEnter")]
        [HarmonyPrefix]
        public static bool PrefixLandmineEnter(Collider other)
        {
            // This exits early when no director is active or there is no collider, so the mine
            // runs normally without any component lookup.
            if (!DirectorManager.IsDirectorActive || other == null) return true;

            // The collider can belong to a child object of the player, so the parents are searched
            // when the collider's own object has no PlayerControllerB.
            PlayerControllerB player = other.GetComponent<PlayerControllerB>()
                                    ?? other.GetComponentInParent<PlayerControllerB>();

            if (player != null && DirectorManager.IsActiveDirector(player))
                return false;

            return true;
        }

        /// <summary>
        /// Exit is skipped the same way as enter, so the mine sees neither the director arriving
        /// nor leaving.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "OnTriggerExit")]
        [HarmonyPrefix]
        public static bool PrefixLandmineExit(Collider other)
        {
            if (!DirectorManager.IsDirectorActive || other == null) return true;

            PlayerControllerB player = other.GetComponent<PlayerControllerB>()
                                    ?? other.GetComponentInParent<PlayerControllerB>();

            if (player != null && DirectorManager.IsActiveDirector(player))
                return false;

            return true;
        }

        // -------------------------------------------------------
        //  Pas d'interactions pour le Director
        // -------------------------------------------------------
        // Interaction avec l'environnement natif (portes, etc.)
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        public static bool PrefixInteractPerformed(PlayerControllerB __instance)
        {
            // This skips the native interact input for the director only.
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // Interaction avec les "InteractTrigger"
        [HarmonyPatch(typeof(InteractTrigger), "Interact")]
        [HarmonyPrefix]
        public static bool PrefixInteractTrigger(Transform playerTransform)
        {
            // InteractTrigger receives a Transform rather than a player, so the player is resolved
            // from it or its parents, as for mines.
            if (!DirectorManager.IsDirectorActive || playerTransform == null) return true;

            PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>()
                                    ?? playerTransform.GetComponentInParent<PlayerControllerB>();

            if (player != null && DirectorManager.IsActiveDirector(player))
                return false;

            return true;
        }

        // -------------------------------------------------------
        //  Pas de ramassage pour le Director
        // -------------------------------------------------------
        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        public static bool PrefixBeginGrabObject(PlayerControllerB __instance)
        {
            // This stops a grab from starting on the director's side.
            return !DirectorManager.IsActiveDirector(__instance);
        }

        // Bloque aussi la confirmation du ramassage côté client.
        [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
        [HarmonyPrefix]
        public static bool PrefixGrabObjectClientRpc(PlayerControllerB __instance)
        {
            // A ClientRpc prefix runs on each receiving peer, so every peer declines to complete a
            // grab for the director.
            return !DirectorManager.IsActiveDirector(__instance);
        }
    }
}
