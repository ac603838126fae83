/*
 * Lets the director take over one monster at a time and walk it with the movement keys. A key
 * press on the director's client sends a request through NetworkSync. The host checks the rules,
 * spends a use, silences the monster, hands network ownership to the director and broadcasts the
 * new state, which every peer applies through ApplyRemoteState. Each frame on the director's
 * client, UpdateDirector turns keys into a flat direction and places the camera behind the
 * monster. ApplyToEnemy then turns that direction into a NavMesh destination, and only on the
 * monster's owner. IsPossessing and PossessedEnemyId are the shared state, and an id of 0 means no
 * monster.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace LethalDirector
{
    /// <summary>
    /// Possession (activable/désactivable à volonté) d'un mob par le Director pendant
    /// une manche, en 1v1.
    /// </summary>
    /// <remarks>
    /// Le Director choisit une direction avec ses touches ; le mob, dont l'ownership
    /// réseau lui est transféré, suit cette direction via son NavMeshAgent.
    /// </remarks>
    public static class PossessionManager
    {
        /// <summary>
        /// The camera sits 5 units back along the view direction from a point 2.8 units above the
        /// monster.
        /// </summary>
        const float CameraDistance = 5.0f;          // derrière le mob
        const float CameraHeight = 2.8f;
        /// <summary>
        /// Each update, the destination is placed 4 units ahead of the monster, so it keeps walking
        /// for as long as a key is held.
        /// </summary>
        const float StepDistance = 4f;              // distance de la cible de NavMesh

        /// <summary>
        /// This is written by UpdateDirector and read by ApplyToEnemy. It is a unit vector on the
        /// ground plane, or zero when no key is held.
        /// </summary>
        static Vector3 _desiredDirection;

        /// <summary>
        /// The host changes these itself when it grants or releases; other peers mirror them
        /// through ApplyRemoteState.
        /// </summary>
        public static bool IsPossessing { get; private set; }
        public static ulong PossessedEnemyId { get; private set; }

        // -------------------------------------------------------
        //  Actions du Directeur
        // -------------------------------------------------------
        public static bool IsPossessed(EnemyAI enemy)
        {
            // Both the flag and the id have to match, because the id alone is 0 when nothing is
            // possessed.
            return IsPossessing
                && enemy != null
                && enemy.NetworkObjectId == PossessedEnemyId;
        }

        public static EnemyAI GetPossessedEnemy()
        {
            if (!IsPossessing) return null;
            return EnemyCommandManager.FindEnemyById(PossessedEnemyId);
        }

        /// <summary>Touche de possession : contrôle du mob visé (tant que autorisé) ou fin de possession en cours.</summary>
        public static void HandlePossessKey(PlayerControllerB player)
        {
            // The same key asks the host for a release. Local state is not cleared here; it
            // changes when the host's broadcast arrives.
            if (IsPossessing)
            {
                NetworkSync.RequestPossess(PossessedEnemyId, true);
                return;
            }

            Camera cam = player != null ? player.gameplayCamera : null;
            if (cam == null) return;

            EnemyAI target = EnemyCommandManager.FindEnemyUnderCrosshair(cam);
            if (target == null)
            {
                DirectorUI.ShowToast("Aim at a monster to possess it", true);
                return;
            }
            // The host repeats the uses and grace checks in ServerHandleRequest, so these checks
            // only give the player immediate feedback.
            if (UpgradeManager.PossessionsLeft <= 0)
            {
                DirectorUI.ShowToast("Buy 'Puppet master' in the shop to possess a monster", true);
                return;
            }
            if (DirectorManager.IsInGracePeriod)
            {
                DirectorUI.ShowToast("Grace period: you can't possess yet", true);
                return;
            }

            NetworkSync.RequestPossess(target.NetworkObjectId, false);
        }

        // -------------------------------------------------------
        //  Tick du Directeur : caméra, entrées, cible
        // -------------------------------------------------------
        public static void UpdateDirector(PlayerControllerB player)
        {
            // If the monster has vanished or died, possession ends: the host releases directly,
            // while a client asks the host using the stored id.
            EnemyAI enemy = GetPossessedEnemy();
            if (enemy == null || enemy.isEnemyDead)
            {
                // Cible disparue : on lâche proprement
                if (NetworkSync.IsHost) ServerRelease();
                else if (IsPossessing) NetworkSync.RequestPossess(PossessedEnemyId, true);

                _desiredDirection = Vector3.zero;
                return;
            }

            Transform camT = player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : player.transform;

            // Direction de la caméra à plat ; si on regarde droit vers le bas ou vers
            // le ciel, on prend celle du corps.
            Vector3 fwd = camT.forward;
            fwd.y = 0f;
            // If the view points almost straight up or down, the flattened vector is close to zero
            // and cannot be normalised, so the body's forward is used instead.
            if (fwd.sqrMagnitude < 0.001f)
                fwd = player.transform.forward;
            fwd.Normalize();

            // Repère droite orthonormé.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 move = Vector3.zero;
            Keyboard kb = Keyboard.current;
            if (kb != null && !player.isTypingChat && !DirectorUI.IsMenuOpen)
            {
                // Z and Q are accepted beside W and A to cover AZERTY keyboards. Opposite keys
                // cancel out: holding W and S gives zero.
                if (kb.wKey.isPressed || kb.zKey.isPressed || kb.upArrowKey.isPressed) move += fwd;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed)  move -= fwd;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) move += right;
                if (kb.aKey.isPressed || kb.qKey.isPressed || kb.leftArrowKey.isPressed) move -= right;
            }

            // A diagonal such as forward plus right has length about 1.414. Normalising it to
            // about (0.707, 0.707) keeps diagonal movement at the same speed as straight movement.
            _desiredDirection = move.sqrMagnitude > 0.001f ? move.normalized : Vector3.zero;

            // Caméra derrière le mob, visée vers où il regarde.
            Vector3 look = enemy.transform.position + Vector3.up * CameraHeight;
            // The camera is placed against the current view direction, so turning the view orbits
            // the camera around the monster at a fixed distance.
            player.transform.position = look - camT.forward * CameraDistance;

            // Intérieur/extérieur = celui du mob.
            player.isInsideFactory = !enemy.isOutside;
        }

        // -------------------------------------------------------
        //  Application sur le mob (chez le propriétaire du mob)
        // -------------------------------------------------------

        /// <summary>N'agit que chez le Director, lorsqu'il est propriétaire du mob possédé.</summary>
        public static void ApplyToEnemy(EnemyAI enemy)
        {
            // Only the owning peer's NavMesh changes count, so every other peer returns here and
            // leaves the monster's AI alone.
            if (!IsPossessed(enemy)) return;
            if (!enemy.IsOwner || !DirectorManager.IsLocalPlayerDirector) return; // sinon laisse faire l'IA

            // Plus de poursuite de joueur : le mob suit la destination choisie par le Director.
            enemy.targetPlayer = null;
            enemy.movingTowardsTargetPlayer = false;
            enemy.moveTowardsDestination = true;

            // For a monster at (10,0,5) with direction (0.707,0,0.707), the target is about
            // (12.83,0,7.83). A zero direction gives the monster's own position, so it stops.
            Vector3 target = enemy.transform.position + _desiredDirection * StepDistance;
            enemy.destination = target;

            // NavMesh : destination mise à jour seulement si elle a assez changé
            NavMeshAgent agent = enemy.agent;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // A squared threshold of 0.25 means the path is recomputed only when the target
                // has moved more than 0.5 units.
                if ((agent.destination - target).sqrMagnitude > 0.25f)
                    agent.SetDestination(target);
            }
        }

        /// <summary>
        /// Refuse tout transfert d'ownership d'un mob possédé, sauf vers le Director.
        /// </summary>
        public static bool AllowOwnershipChange(EnemyAI enemy, ulong newOwnerClientId)
        {
            // A monster that is not possessed can change owner freely; a possessed one can only go
            // to the director's client.
            return !IsPossessed(enemy) || newOwnerClientId == DirectorManager.DirectorClientId;
        }
        // -------------------------------------------------------
        //  Côté hôte
        // -------------------------------------------------------
        public static void ServerHandleRequest(ulong senderClientId, ulong enemyId, bool release)
        {
            // Only the host decides, and only requests sent by the director's client are accepted.
            if (!NetworkSync.IsHost) return;
            if (senderClientId != DirectorManager.DirectorClientId) return;

            if (release) { ServerRelease(); return; }

            // A request is refused during grace or while another possession is running. A use is
            // spent only after the monster is confirmed alive, so a missing target costs nothing.
            if (!DirectorManager.IsDirectorActive || IsPossessing || DirectorManager.IsInGracePeriod) return;
            EnemyAI enemy = EnemyCommandManager.FindEnemyById(enemyId);
            if (enemy == null || enemy.isEnemyDead) return;
            if (!UpgradeManager.TryConsumePossessionHost()) return;

            // Neutraliser les effets du mob AVANT d'en prendre le contrôle.
            NetworkSync.BroadcastEnemyCommand(enemyId,
                Vector3.zero, 0f, true);

            // State is set before the ownership change, so IsPossessed already matches this
            // monster when that change runs.
            IsPossessing = true;
            PossessedEnemyId = enemyId;

            // Passer l'ownership réseau du mob au client directeur, pour que ses
            // mises à jour ne soient pas écrasées par l'ancien propriétaire.
            try
            {
                // Traverse calls the game's ChangeOwnershipOfEnemy by name with the director's
                // client id. If it throws, only a warning is logged and the possession remains.
                Traverse.Create(enemy).Method("ChangeOwnershipOfEnemy",
                    new object[] { DirectorManager.DirectorClientId }).GetValue();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Possess] Could not transfer the monster to the director: " + e.Message);
            }

            Plugin.Log.LogInfo(string.Format("[Possess] Director possesses {0} ({1} use(s) left).",
                EnemyCommandManager.EnemyName(enemy), UpgradeManager.PossessionsLeft));
            // This announces the new possession and its monster id to all peers.
            NetworkSync.BroadcastPossession(true, enemyId);
        }

        /// <summary>Libère la possession (hôte uniquement) et la diffuse à tous.</summary>
        public static void ServerRelease()
        {
            // The broadcast clears the state on the host too (ApplyRemoteState), so a host
            // director also gets the leave message.
            if (!NetworkSync.IsHost || !IsPossessing) return;
            NetworkSync.BroadcastPossession(false, PossessedEnemyId);
        }

        public static void ApplyRemoteState(bool possessing, ulong enemyId)
        {
            // The previous value means the leave message appears only on a real change from
            // possessing to free, not on a repeated release.
            bool wasPossessing = IsPossessing;
            IsPossessing = possessing;
            PossessedEnemyId = possessing ? enemyId : 0;
            // The direction is cleared on every change, so a new possession never starts moving
            // with stale input.
            _desiredDirection = Vector3.zero;

            if (!DirectorManager.IsLocalPlayerDirector) return;

            if (possessing)
            {
                EnemyAI enemy = EnemyCommandManager.FindEnemyById(enemyId);
                DirectorUI.ShowToast("You control " + EnemyCommandManager.EnemyName(enemy)
                    + "  ·  [" + ConfigManager.PossessKey.Value + "] leave", false);
            }
            else if (wasPossessing)
            {
                DirectorUI.ShowToast("You left the monster", false);
            }
        }

        /// <summary>
        /// This clears local state only, without the host check or broadcast that ServerRelease
        /// performs.
        /// </summary>
        public static void ResetLocal()
        {
            IsPossessing = false;
            PossessedEnemyId = 0;
            _desiredDirection = Vector3.zero;
        }
    }
}
