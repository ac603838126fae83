/*
 * Lets the DIRECTOR aim at an enemy to select it, then aim at a spot to send it there, and keeps
 * each order as a timed entry keyed by network object id. On the DIRECTOR's client,
 * HandleCommandKey selects, or checks cooldown, credits and inside/outside, and sends a request
 * through NetworkSync. ServerHandleRequest runs on the host, checks cooldown, credits and navmesh
 * again, spends the credits and broadcasts the order. ApplyLocal records the order on a peer, and
 * ApplyToEnemy runs each enemy frame to prune the order and, on the owner, to steer the enemy. The
 * targeting helpers share a half-second enemy cache and a per-enemy renderer cache, and ClearAll
 * resets all of this state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalDirector
{
    /// <summary>
    /// DIRECTOR command system: select a monster (aim at it + key), then click anywhere to
    /// order it to move there (within the enemy's own inside/outside rules). Commands expire
    /// on their own, and can always be cancelled.
    /// </summary>
    public static class EnemyCommandManager
    {
        /// <summary>
        /// Compared with a distance whose vertical part is halved, so an enemy counts as arrived
        /// within 3 m sideways or within 6 m straight above or below.
        /// </summary>
        private const float ArriveDistance = 3f;

        // Point-and-click targeting
        private const float SelectionMarginRatio = 0.35f;   // grabs generously around the enemy on screen
        /// <summary>
        /// Fraction of screen height, so at 1080 px the grown box always reaches at least 54 px
        /// past the enemy.
        /// </summary>
        private const float SelectionMinMarginScreen = 0.05f;
        /// <summary>
        /// Fallback: an enemy whose grown box misses the crosshair can still be picked if its
        /// centre lies within this angle of the view direction.
        /// </summary>
        private const float SelectionConeDegrees = 9f;
        /// <summary>
        /// Compared squared in FindNearestEnemyTo, so enemies farther than 80 m from the aimed
        /// point are never picked as a fallback.
        /// </summary>
        private const float NearestEnemyMaxDistance = 80f;

        /// <summary>
        /// Zero means the mask is not built yet; TryGetAimPoint builds it on first use.
        /// </summary>
        private static int _aimMask;

        /// <summary>
        /// Example: a 3 s cooldown with the last order applied 1 s ago gives 2 s. The -999 start
        /// value makes it zero until the first order.
        /// </summary>
        public static float CooldownRemaining =>
            Mathf.Max(0f, ConfigManager.EffectiveCommandCooldown - (Time.time - _lastOrderTime));

        /// <summary>
        /// ExpireAt is an absolute Time.time deadline, not a duration.
        /// </summary>
        public struct EnemyCommand
        {
            public Vector3 Target;
            public float ExpireAt;
        }

        /// <summary>
        /// One entry per enemy, so a new order replaces the previous one for that enemy.
        /// </summary>
        private static readonly Dictionary<ulong, EnemyCommand> _commands = new Dictionary<ulong, EnemyCommand>();
        /// <summary>
        /// Host-only throttle, kept apart from _lastOrderTime, which every peer updates.
        /// </summary>
        private static float _lastServerCommandTime = -999f;
        private static float _lastOrderTime = -999f;

        /// <summary>Enemy the DIRECTOR has selected (aim a spot, press key to order it there).</summary>
        public static ulong SelectedEnemyId { get; private set; }
        /// <summary>
        /// SelectedEnemyId only counts while this is true; clearing the selection leaves the old id
        /// in place, and only ClearAll zeroes it.
        /// </summary>
        public static bool HasSelection { get; private set; }

        public static int Count => _commands.Count;
        /// <summary>
        /// Exposes the live dictionary, which ApplyToEnemy and ApplyLocal change; callers should
        /// finish enumerating it before those run.
        /// </summary>
        public static IEnumerable<KeyValuePair<ulong, EnemyCommand>> All => _commands;

        /// <summary>Applies a command locally (broadcasts and host). Does not spend credits.</summary>
        public static void ApplyLocal(ulong enemyId, Vector3 target, float duration, bool cancel)
        {
            // A cancel ignores target and duration and is a no-op when the enemy has no order.
            if (cancel)
            {
                _commands.Remove(enemyId);
                return;
            }

            _commands[enemyId] = new EnemyCommand { Target = target, ExpireAt = Time.time + duration };
            // Restarts the client-side cooldown on every peer that applies a non-cancel order.
            _lastOrderTime = Time.time;
        }

        public static bool TryGet(ulong enemyId, out EnemyCommand command) =>
            _commands.TryGetValue(enemyId, out command);

        public static void ClearAll()
        {
            _commands.Clear();
            // Resetting both timestamps to -999 makes the cooldowns read zero straight away.
            _lastOrderTime = -999f;
            _lastServerCommandTime = -999f;
            HasSelection = false;
            SelectedEnemyId = 0;
        }

        // ---------- Called by the enemy Update patch (every frame, for every enemy) ----------

        public static void ApplyToEnemy(EnemyAI enemy)
        {
            // Cheap early exit, because this runs for every enemy on every frame.
            if (_commands.Count == 0 || enemy == null)
                return;
            ulong id = enemy.NetworkObjectId;
            if (!_commands.TryGetValue(id, out EnemyCommand cmd))
                return;

            // Expired and dead entries are only removed here, so an enemy whose Update stops
            // running keeps its entry.
            if (enemy.isEnemyDead || Time.time > cmd.ExpireAt)
            {
                _commands.Remove(id);
                return;
            }

            Vector3 diff = enemy.transform.position - cmd.Target;
            // Halving the height difference lets an enemy count as arrived when it stands on a
            // floor slightly above or below the navmesh point.
            diff.y *= 0.5f;
            if (diff.sqrMagnitude <= ArriveDistance * ArriveDistance)
            {
                _commands.Remove(id); // arrived
                return;
            }
            // Every peer prunes expired, dead or arrived entries; only the owner steers.
            if (!enemy.IsOwner)
                return; // the host/owner drives the enemy and replicates its movement

            // Force the order, overriding the enemy's own targeting (its patches also
            // neutralize the DIRECTOR-player aggression). The move itself is its normal AI.
            enemy.movingTowardsTargetPlayer = false;
            // The destination fields are written every frame so that the enemy's own AI, which ran
            // just before this, cannot keep its own target.
            enemy.moveTowardsDestination = true;
            enemy.destination = cmd.Target;

            NavMeshAgent agent = enemy.agent;
            // SetDestination is only re-issued when the agent's destination differs by more than 1
            // m, so the path is not recomputed every frame, and only on an enabled agent that is
            // on the navmesh.
            if (agent != null && agent.enabled && agent.isOnNavMesh &&
                (agent.destination - cmd.Target).sqrMagnitude > 1f)
            {
                agent.SetDestination(cmd.Target);
            }
        }

        // ---------- Server side ----------

        public static void ServerHandleRequest(ulong enemyId, Vector3 target, bool cancel)
        {
            // Only the host decides orders, and only while a DIRECTOR is active.
            if (!NetworkSync.IsHost || !DirectorManager.IsDirectorActive)
                return;

            if (cancel)
            {
                // A cancel goes out with no cooldown, cost or enemy check, and with a zero
                // duration.
                NetworkSync.BroadcastEnemyCommand(enemyId, Vector3.zero, 0f, true);
                return;
            }

            // Cooldown
            float cooldown = Mathf.Max(0.4f, ConfigManager.EffectiveCommandCooldown - 0.25f);
            // The host cooldown is the configured one minus 0.25 s, with a 0.4 s floor. For
            // example 2 s becomes 1.75 s, and 0.5 s becomes 0.4 s.
            if (Time.time - _lastServerCommandTime < cooldown)
                return;

            EnemyAI enemy = FindEnemyById(enemyId);
            if (enemy == null || enemy.isEnemyDead)
                return;

            int cost = ConfigManager.EffectiveCommandCost;
            if (DirectorManager.Credits < cost)
                return;

            // Snaps the target to the nearest navmesh point within 6 m; if none is found, the
            // request is dropped before any credits are spent.
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 6f, NavMesh.AllAreas))
                return;
            target = hit.position;

            // Credits and the host timestamp change only after every check has passed.
            DirectorManager.SpendCredits(cost);
            _lastServerCommandTime = Time.time;

            // Orders always last at least 5 s, whatever the config says.
            float duration = Mathf.Max(5f, ConfigManager.CommandDurationSeconds.Value);
            NetworkSync.BroadcastEnemyCommand(enemyId, target, duration, cancel: false);

            Plugin.Log.LogInfo($"[Director] Order: {enemy.enemyType?.enemyName} -> {target} ({cost} cr).");
        }

        // ---------- Director inputs (selection / order / cancel) ----------

        public static void HandleCommandKey(PlayerControllerB player)
        {
            Camera cam = player != null ? player.gameplayCamera : null;
            if (cam == null)
                return;

            // Aiming at an enemy always means selection; only aiming at empty space issues an
            // order.
            EnemyAI under = FindEnemyUnderCrosshair(cam);

            if (under != null)
            {
                // Pressing the key again on the selected enemy toggles the selection off.
                if (HasSelection && SelectedEnemyId == under.NetworkObjectId)
                {
                    HasSelection = false;
                    DirectorUI.ShowToast("Selection cleared");
                    return;
                }

                SelectedEnemyId = under.NetworkObjectId;
                HasSelection = true;
                DirectorUI.ShowToast($"{EnemyName(under)} selected  ·  aim a spot and press [{ConfigManager.CommandKey.Value}]");
                return;
            }

            // An order: move the selected enemy to the aimed spot (click anywhere)
            if (!TryGetAimPoint(cam, out Vector3 target))
            {
                DirectorUI.ShowToast("No valid destination here", warning: true);
                return;
            }

            // Points above y = -80 count as outside and points at or below it as inside; this must
            // match the enemy's isOutside flag.
            bool targetIsOutside = target.y > -80f;

            EnemyAI chosen = HasSelection ? FindEnemyById(SelectedEnemyId) : null;
            // A selected enemy that despawned or died drops the selection and falls through to the
            // nearest-enemy search.
            if (HasSelection && (chosen == null || chosen.isEnemyDead))
            {
                HasSelection = false;
                chosen = null;
            }

            // No (valid) selection: fall back to the nearest enemy of the right kind
            if (chosen == null)
                chosen = FindNearestEnemyTo(target, targetIsOutside);

            if (chosen == null)
            {
                DirectorUI.ShowToast("No enemy nearby", warning: true);
                return;
            }

            // Needed for an explicit selection; the fallback search already keeps only enemies on
            // the target's side.
            if (chosen.isOutside != targetIsOutside)
            {
                DirectorUI.ShowToast($"{EnemyName(chosen)} can't go there (inside / outside)", warning: true);
                return;
            }

            // These client checks only give feedback; the host repeats its own cooldown and credit
            // checks.
            float cd = CooldownRemaining;
            if (cd > 0f)
            {
                DirectorUI.ShowToast($"Orders on cooldown ({cd:0.0}s)", warning: true);
                return;
            }

            int cost = ConfigManager.EffectiveCommandCost;
            if (DirectorManager.Credits < cost)
            {
                DirectorUI.ShowToast($"Not enough credits ({cost} cr)", warning: true);
                return;
            }

            // This only sends a request, so the toast shows before the host accepts it, and the
            // host may still refuse it.
            NetworkSync.RequestEnemyCommand(chosen.NetworkObjectId, target, cancel: false);
            DirectorUI.ShowToast($"{EnemyName(chosen)} → {Vector3.Distance(chosen.transform.position, target):0} m  ·  {cost} cr");
        }

        /// <summary>Cancel the order of the selected enemy, or every order if none is selected.</summary>
        public static void HandleCancelKey()
        {
            if (HasSelection)
            {
                // The cancel is sent even if the selected enemy has no active order.
                NetworkSync.RequestEnemyCommand(SelectedEnemyId, Vector3.zero, cancel: true);
                HasSelection = false;
                DirectorUI.ShowToast("Order cancelled");
                return;
            }

            if (_commands.Count == 0)
                return;

            // Works on a snapshot of the keys, and each cancel goes through the host like a single
            // cancel would.
            foreach (ulong id in new List<ulong>(_commands.Keys))
                NetworkSync.RequestEnemyCommand(id, Vector3.zero, cancel: true);

            DirectorUI.ShowToast("All orders cancelled");
        }

        // ---------- Targeting helpers (shared with the overlay drawing) ----------

        private static readonly List<EnemyAI> _enemyCache = new List<EnemyAI>();
        /// <summary>
        /// Starting at -10 forces a scan on the first call.
        /// </summary>
        private static float _enemyCacheTime = -10f;
        private static readonly Dictionary<EnemyAI, Renderer[]> _rendererCache = new Dictionary<EnemyAI, Renderer[]>();
        /// <summary>
        /// Shared scratch buffer for TryGetScreenRect, so calls must not overlap.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[8];
        /// <summary>
        /// -2 means not looked up yet, since NameToLayer returns -1 for a missing layer.
        /// </summary>
        private static int _mapRadarLayer = -2;

        public static List<EnemyAI> GetAliveEnemies()
        {
            // Rescans the scene at most every 0.5 s, so between scans the list can still hold
            // enemies that have died since.
            if (Time.time - _enemyCacheTime >= 0.5f)
            {
                _enemyCache.Clear();
                foreach (EnemyAI e in Object.FindObjectsOfType<EnemyAI>())
                {
                    if (e != null && !e.isEnemyDead)
                        _enemyCache.Add(e);
                }
                _enemyCacheTime = Time.time;
            }

            // Unity's null check also catches destroyed objects, so despawned enemies leave the
            // list every call.
            _enemyCache.RemoveAll(e => e == null);

            // Prunes only when the renderer cache exceeds the alive count by more than 8, for
            // example 14 cached with 5 alive.
            if (_rendererCache.Count > _enemyCache.Count + 8)
            {
                var stale = new List<EnemyAI>();
                foreach (EnemyAI key in _rendererCache.Keys)
                    if (key == null || key.isEnemyDead)
                        stale.Add(key);
                foreach (EnemyAI key in stale)
                    _rendererCache.Remove(key);
            }

            return _enemyCache;
        }

        public static EnemyAI FindEnemyById(ulong id)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null)
                return null;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject netObj) || netObj == null)
                return null;
            // Searches children too, so the EnemyAI need not sit on the NetworkObject's own
            // GameObject.
            return netObj.GetComponentInChildren<EnemyAI>();
        }

        /// <summary>Enemy under the crosshair, with a generous on-screen margin (GTA-style target lock).</summary>
        public static EnemyAI FindEnemyUnderCrosshair(Camera cam)
        {
            if (cam == null)
                return null;

            var crosshair = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float minMargin = Screen.height * SelectionMinMarginScreen;

            EnemyAI best = null;
            float bestScore = float.MaxValue;

            foreach (EnemyAI enemy in GetAliveEnemies())
            {
                if (!TryGetScreenRect(cam, enemy, out Rect rect, out float depth, out Vector3 worldCenter))
                    continue;

                // Depth is the nearest visible corner's distance in front of the camera; enemies
                // farther than 250 m are never picked.
                if (depth > 250f)
                    continue;

                // Example at 1080 px: a 200x400 px box grows by 140 px on each side, while a 20x30
                // px box grows by the 54 px minimum.
                float margin = Mathf.Max(minMargin, Mathf.Max(rect.width, rect.height) * SelectionMarginRatio);
                var grown = new Rect(rect.x - margin, rect.y - margin, rect.width + margin * 2f, rect.height + margin * 2f);
                bool contains = grown.Contains(crosshair);
                float angle = Vector3.Angle(cam.transform.forward, worldCenter - cam.transform.position);

                if (!contains && angle > SelectionConeDegrees)
                    continue;

                // The 1000 offset makes any enemy whose box contains the crosshair beat every
                // cone-only one. Next comes screen distance as a percentage of screen height, plus
                // the angle in degrees. Example: 108 px off-centre at 1080 px with a 5° angle
                // gives 10 + 5 = 15.
                float score = (contains ? 0f : 1000f) +
                              Vector2.Distance(crosshair, rect.center) / Screen.height * 100f +
                              angle;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = enemy;
                }
            }

            return best;
        }

        /// <summary>Envelope box of all the renderers of an enemy, excluding the decoy layers.</summary>
        public static Bounds GetEnemyBounds(EnemyAI enemy)
        {
            // The layer is looked up once and reused.
            if (_mapRadarLayer == -2)
                _mapRadarLayer = LayerMask.NameToLayer("MapRadar");

            if (!_rendererCache.TryGetValue(enemy, out Renderer[] valid) || valid == null)
            {
                var list = new List<Renderer>();
                // Built once per enemy and including inactive children, so renderers that switch
                // on later are already in the list.
                foreach (Renderer r in enemy.GetComponentsInChildren<Renderer>(true))
                {
                    // Only mesh renderers are kept; the highlight overlay and the MapRadar layer
                    // are skipped so they don't inflate the box.
                    if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer))
                        continue;
                    if (r.gameObject.name == DirectorHighlights.OverlayName)
                        continue;
                    if (r.gameObject.layer == _mapRadarLayer)
                        continue; // minimap decoy box
                    list.Add(r);
                }
                valid = list.ToArray();
                _rendererCache[enemy] = valid;
            }

            bool hasVisibleRenderer = false;
            Bounds bounds = default;
            // The bounds are rebuilt on every call from the renderers currently enabled and
            // active, because they move each frame.
            foreach (Renderer r in valid)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                if (!hasVisibleRenderer)
                {
                    bounds = r.bounds;
                    hasVisibleRenderer = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            if (!hasVisibleRenderer)
                bounds = new Bounds(enemy.transform.position + Vector3.up, new Vector3(1.5f, 2f, 1.5f));

            return bounds;
        }

        public static bool TryGetScreenRect(Camera cam, EnemyAI enemy, out Rect rect, out float depth, out Vector3 worldCenter)
        {
            rect = default;
            depth = 0f;

            Bounds bounds = GetEnemyBounds(enemy);
            worldCenter = bounds.center;

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            _corners[0] = new Vector3(min.x, min.y, min.z);
            _corners[1] = new Vector3(max.x, min.y, min.z);
            _corners[2] = new Vector3(min.x, max.y, min.z);
            _corners[3] = new Vector3(max.x, max.y, min.z);
            _corners[4] = new Vector3(min.x, min.y, max.z);
            _corners[5] = new Vector3(max.x, min.y, max.z);
            _corners[6] = new Vector3(min.x, max.y, max.z);
            _corners[7] = new Vector3(max.x, max.y, max.z);

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            float minZ = float.MaxValue;
            int visible = 0;

            foreach (Vector3 corner in _corners)
            {
                Vector3 sp = cam.WorldToScreenPoint(corner);
                // Corners behind the camera or within 0.1 of it are skipped, so an enemy that is
                // partly behind the camera gets a box from its front corners only.
                if (sp.z <= 0.1f)
                    continue;

                visible++;
                minX = Mathf.Min(minX, sp.x);
                maxX = Mathf.Max(maxX, sp.x);
                minY = Mathf.Min(minY, sp.y);
                maxY = Mathf.Max(maxY, sp.y);
                minZ = Mathf.Min(minZ, sp.z);
            }

            if (visible == 0)
                return false;

            // Screen coordinates, with the origin at the bottom left.
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            depth = minZ;
            return true;
        }

        /// <summary>The enemy box in the coordinates of OnGUI (y inverted, slightly grown).</summary>
        public static bool TryGetGuiRect(Camera cam, EnemyAI enemy, out Rect guiRect)
        {
            guiRect = default;
            if (!TryGetScreenRect(cam, enemy, out Rect screenRect, out _, out _))
                return false;

            // Flips y to the top-left origin that OnGUI uses (y = height - yMax) and grows the box
            // 6 px on each side.
            guiRect = new Rect(screenRect.xMin - 6f, Screen.height - screenRect.yMax - 6f, screenRect.width + 12f, screenRect.height + 12f);
            return true;
        }

        private static EnemyAI FindNearestEnemyTo(Vector3 point, bool pointIsOutside)
        {
            EnemyAI best = null;
            // Starting at 80 squared means an enemy is only chosen if it is closer than 80 m.
            float bestDistSqr = NearestEnemyMaxDistance * NearestEnemyMaxDistance;

            foreach (EnemyAI enemy in GetAliveEnemies())
            {
                // Only enemies on the same inside/outside side as the point are considered.
                if (enemy.isOutside != pointIsOutside)
                    continue;

                float distSqr = (enemy.transform.position - point).sqrMagnitude;
                if (distSqr < bestDistSqr)
                {
                    bestDistSqr = distSqr;
                    best = enemy;
                }
            }

            return best;
        }

        /// <summary>World point under the crosshair (ray against the level geometry, never against player suits).</summary>
        public static bool TryGetAimPoint(Camera cam, out Vector3 point)
        {
            point = Vector3.zero;

            if (_aimMask == 0)
            {
                string[] layerNames = { "Default", "Room", "Colliders", "Terrain" };
                foreach (string name in layerNames)
                {
                    int layer = LayerMask.NameToLayer(name);
                    if (layer >= 0)
                        _aimMask |= 1 << layer;
                }

                // If none of the named layers exist, the ray tests every layer except layer 2.
                if (_aimMask == 0)
                    _aimMask = ~(1 << 2); // every layer except Ignore Raycast
            }

            // A ray of up to 250 m that ignores triggers and tests only the masked layers.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 250f, _aimMask, QueryTriggerInteraction.Ignore))
                return false;

            // Uses the same 6 m navmesh snap as the host, which samples again from this already
            // snapped point.
            if (!NavMesh.SamplePosition(hit.point, out NavMeshHit navHit, 6f, NavMesh.AllAreas))
                return false;

            point = navHit.position;
            return true;
        }

        public static string EnemyName(EnemyAI enemy)
        {
            // Returns "Enemy" for a null enemy or one with no enemyType.
            return enemy != null && enemy.enemyType != null ? enemy.enemyType.enemyName : "Enemy";
        }
    }
}
