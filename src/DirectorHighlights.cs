/*
 * Draws see-through outlines on enemies and on other players. It does this by adding overlay
 * renderers that reuse each source renderer's mesh (and its bones, for skinned meshes) with x-ray
 * materials. Tick runs the whole thing: it creates the four materials once, reconciles the enemy
 * and player dictionaries against live game state every half second, and then recolours enemy
 * overlays and pulses player overlays every frame. Enemy colour follows command state, with
 * ordered over selected over base. Player overlays appear only during a timed ping, which plays
 * the HUD scan sound and fades out; ClearAll destroys every overlay and resets the ping clock.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// Wykrywanie wrogów i graczy przez ściany (obrys przez geometrię — renderery moba lub modelu gracza bez teleportu i bez GO moba).
    /// </summary>
    public static class DirectorHighlights
    {
        /// <summary>
        /// Every overlay object gets this name, and BuildSet skips renderers on objects with it, so
        /// collecting an enemy's child renderers again never outlines an earlier overlay.
        /// </summary>
        internal const string OverlayName = "LethalDirector_Highlight";

        /// <summary>
        /// Alpha below 1 keeps outlines translucent; ColPlayer's alpha is also scaled by PingFade
        /// every frame while a ping is active.
        /// </summary>
        public static readonly Color ColEnemy = new Color(0.2f, 1f, 0.35f, 0.45f);
        public static readonly Color ColSelected = new Color(1f, 0.85f, 0.1f, 0.6f);
        public static readonly Color ColOrdered = new Color(1f, 0.2f, 0.15f, 0.6f);
        public static readonly Color ColPlayer = new Color(1f, 1f, 1f, 0.75f);

        /// <summary>
        /// Each material is shared by every overlay of its kind, so changing one material's colour
        /// recolours all of those overlays at once.
        /// </summary>
        private static Material _matEnemy;
        private static Material _matSelected;
        private static Material _matOrdered;
        private static Material _matPlayer;
        /// <summary>
        /// Set on the first attempt even if creation fails, so it is not retried every frame; Tick
        /// then stops early for as long as _matEnemy is null.
        /// </summary>
        private static bool _materialsTried;

        /// <summary>
        /// Accumulates frame time so the dictionaries are reconciled at most twice a second instead
        /// of every frame.
        /// </summary>
        private static float _syncTimer;

        /// <summary>
        /// Never shorter than half a second, even if the configured value is smaller.
        /// </summary>
        public static float PingDuration => Mathf.Max(0.5f, ConfigManager.EffectivePlayerPingDuration);
        /// <summary>
        /// Always at least half a second longer than the duration, so pings never overlap; for
        /// example, duration 2 with a configured interval of 1 gives an interval of 2.5.
        /// </summary>
        public static float PingInterval => Mathf.Max(PingDuration + 0.5f, ConfigManager.EffectivePlayerPingInterval);
        /// <summary>
        /// Starting far in the past makes the first UpdatePing fire a ping at once for any interval
        /// shorter than 999 seconds.
        /// </summary>
        public static float LastPingTime { get; private set; } = -999f;

        public static bool IsPingActive => Time.time - LastPingTime < PingDuration;

        public static float PingFade
        {
            get
            {
                if (!IsPingActive)
                {
                    return 0f;
                }
                // Falls linearly from 1 to 0 over the ping; with a duration of 2 and 0.5 s
                // elapsed, it returns 0.75.
                return 1f - (Time.time - LastPingTime) / PingDuration;
            }
        }

        public static float NextPingIn => Mathf.Max(0f, PingInterval - (Time.time - LastPingTime));

        /// <summary>
        /// Sources and Overlays are parallel lists, where Overlays[i] copies Sources[i], and
        /// SyncVisibility relies on that pairing. State caches the applied enemy colour (0 base, 1
        /// selected, 2 ordered); -1 forces the first update to assign a material.
        /// </summary>
        private sealed class HighlightSet
        {
            public readonly List<Renderer> Sources = new List<Renderer>();
            public readonly List<Renderer> Overlays = new List<Renderer>();
            public int State = -1;
        }

        /// <summary>
        /// Keys are Unity objects, so a destroyed enemy or player compares equal to null through
        /// Unity's overloaded ==, which is why the loops check pair.Key == null.
        /// </summary>
        private static readonly Dictionary<EnemyAI, HighlightSet> _enemies = new Dictionary<EnemyAI, HighlightSet>();
        private static readonly Dictionary<PlayerControllerB, HighlightSet> _players = new Dictionary<PlayerControllerB, HighlightSet>();

        public static void Tick(float deltaTime)
        {
            EnsureMaterials();
            // If material creation failed, no overlays are built or updated.
            if (_matEnemy == null)
            {
                return;
            }

            _syncTimer += deltaTime;
            if (_syncTimer >= 0.5f)
            {
                _syncTimer = 0f;
                SyncEnemies();
                SyncPlayers();
            }

            UpdateEnemies();
            UpdatePing();
        }

        public static void ClearAll()
        {
            foreach (HighlightSet set in _enemies.Values)
            {
                DestroySet(set);
            }
            foreach (HighlightSet set in _players.Values)
            {
                DestroySet(set);
            }
            _enemies.Clear();
            _players.Clear();
            LastPingTime = -999f;
        }

        private static void SyncEnemies()
        {
            // Switching the option off destroys all enemy overlays; they are rebuilt at the next
            // sync after it is switched back on.
            if (!ConfigManager.ShowEnemyHighlights.Value)
            {
                foreach (HighlightSet set in _enemies.Values)
                {
                    DestroySet(set);
                }
                _enemies.Clear();
                return;
            }

            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated.
            List<EnemyAI> stale = new List<EnemyAI>();
            foreach (KeyValuePair<EnemyAI, HighlightSet> pair in _enemies)
            {
                if (pair.Key == null || pair.Key.isEnemyDead)
                {
                    DestroySet(pair.Value);
                    stale.Add(pair.Key);
                }
            }
            foreach (EnemyAI enemy in stale)
            {
                _enemies.Remove(enemy);
            }

            foreach (EnemyAI enemy in EnemyCommandManager.GetAliveEnemies())
            {
                if (enemy == null || _enemies.ContainsKey(enemy))
                {
                    continue;
                }
                // Inactive children are included, so renderers hidden at build time still get
                // overlays, which SyncVisibility shows once the source is enabled.
                _enemies[enemy] = BuildSet(enemy.GetComponentsInChildren<Renderer>(true), _matEnemy);
            }
        }

        /// <summary>
        /// Kolor podążający za stanem wroga: rozkaz (czerwony) &gt; zaznaczenie (żółty) &gt; baza (zielony).
        /// </summary>
        private static void UpdateEnemies()
        {
            foreach (KeyValuePair<EnemyAI, HighlightSet> pair in _enemies)
            {
                EnemyAI enemy = pair.Key;
                if (enemy == null)
                {
                    continue;
                }
                HighlightSet set = pair.Value;

                ulong id = enemy.NetworkObjectId;
                bool ordered = EnemyCommandManager.TryGet(id, out _);
                bool selected = EnemyCommandManager.HasSelection && EnemyCommandManager.SelectedEnemyId == id;
                // Ordered wins over selected: an enemy that has a command and is also selected
                // gets state 2.
                int state = ordered ? 2 : (selected ? 1 : 0);

                // The material is swapped only when the state changes, so the arrays are not
                // rewritten every frame.
                if (set.State != state)
                {
                    set.State = state;
                    SetMaterial(set, state == 2 ? _matOrdered : (state == 1 ? _matSelected : _matEnemy));
                }

                // Enemy overlays are always requested visible, but SyncVisibility still hides any
                // whose source renderer is disabled or destroyed.
                SyncVisibility(set, true);
            }
        }

        private static void SyncPlayers()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }

            List<PlayerControllerB> stale = new List<PlayerControllerB>();
            foreach (KeyValuePair<PlayerControllerB, HighlightSet> pair in _players)
            {
                PlayerControllerB p = pair.Key;
                // Players who stop being controlled, or who are the director, lose their overlays,
                // so the director never outlines itself.
                if (p == null || !p.isPlayerControlled || p.actualClientId == DirectorManager.DirectorClientId)
                {
                    DestroySet(pair.Value);
                    stale.Add(p);
                }
            }
            foreach (PlayerControllerB p in stale)
            {
                _players.Remove(p);
            }

            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.actualClientId == DirectorManager.DirectorClientId || _players.ContainsKey(p))
                {
                    continue;
                }
                List<Renderer> sources = new List<Renderer>();
                // Only the player's main body model renderer is outlined.
                if (p.thisPlayerModel != null)
                {
                    sources.Add(p.thisPlayerModel);
                }
                _players[p] = BuildSet(sources, _matPlayer);
            }
        }

        /// <summary>Krótki, wyraźny impuls XRay na wszystkich graczach.</summary>
        private static void UpdatePing()
        {
            // After a ping fires, IsPingActive stays true for PingDuration, and the next ping
            // comes PingInterval after this one.
            if (Time.time - LastPingTime >= PingInterval)
            {
                LastPingTime = Time.time;
                PlayPingSound();
            }

            bool active = IsPingActive;
            if (active)
            {
                Color c = ColPlayer;
                c.a *= PingFade;
                // Because _matPlayer is shared, this single colour write fades every player
                // overlay together.
                XRayMaterials.SetColor(_matPlayer, c);
            }
            foreach (KeyValuePair<PlayerControllerB, HighlightSet> pair in _players)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                // Dead players stay hidden even during a ping; between pings all player overlays
                // are hidden.
                SyncVisibility(pair.Value, active && !pair.Key.isPlayerDead);
            }
        }

        private static void PlayPingSound()
        {
            // The HUD fields are read by name through Traverse, and any exception is swallowed, so
            // a failed sound never interrupts the visual ping.
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null)
                {
                    return;
                }
                Traverse t = Traverse.Create(hud);
                AudioClip scan = t.Field("scanSFX").GetValue<AudioClip>();
                AudioSource src = t.Field("UIAudio").GetValue<AudioSource>();
                if (scan != null && src != null)
                {
                    src.PlayOneShot(scan, 0.7f);
                }
            }
            catch
            {
            }
        }

        private static void EnsureMaterials()
        {
            if (_materialsTried)
            {
                return;
            }
            _materialsTried = true;
            _matEnemy = XRayMaterials.Create(ColEnemy);
            _matSelected = XRayMaterials.Create(ColSelected);
            _matOrdered = XRayMaterials.Create(ColOrdered);
            _matPlayer = XRayMaterials.Create(ColPlayer);
        }

        /// <summary>
        /// Buduje nakładki rozmiaru oryginału bez teleportu: dla SkinnedMeshRenderer ten sam mesh
        /// i kości (kości w miejscu), dla MeshRenderer ten sam mesh z MeshFilter.
        /// </summary>
        private static HighlightSet BuildSet(IEnumerable<Renderer> sources, Material mat)
        {
            HighlightSet set = new HighlightSet();
            foreach (Renderer src in sources)
            {
                if (src == null || src.gameObject.name == OverlayName)
                {
                    continue;
                }
                Renderer overlay = null;

                if (src is SkinnedMeshRenderer smr)
                {
                    if (smr.sharedMesh == null)
                    {
                        continue;
                    }
                    // The overlay is a child of the source with an identity local transform, so it
                    // sits exactly on the source.
                    GameObject go = CreateOverlayObject(smr.transform, smr.gameObject.layer);
                    SkinnedMeshRenderer over = go.AddComponent<SkinnedMeshRenderer>();
                    over.sharedMesh = smr.sharedMesh;
                    // Sharing the source's bone transforms makes the overlay deform with the
                    // animated skeleton without copying the pose.
                    over.bones = smr.bones;
                    over.rootBone = smr.rootBone;
                    over.localBounds = smr.localBounds;
                    // Bounds are recomputed every frame, so the overlay is not culled when
                    // animation carries it outside the copied localBounds.
                    over.updateWhenOffscreen = true;
                    // One material slot per submesh makes every part of the mesh draw with the
                    // highlight.
                    over.sharedMaterials = FillMaterials(mat, smr.sharedMesh.subMeshCount);
                    overlay = over;
                }
                else if (src is MeshRenderer mr)
                {
                    MeshFilter filter = mr.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    GameObject go = CreateOverlayObject(mr.transform, mr.gameObject.layer);
                    MeshFilter overFilter = go.AddComponent<MeshFilter>();
                    overFilter.sharedMesh = filter.sharedMesh;
                    MeshRenderer over = go.AddComponent<MeshRenderer>();
                    over.sharedMaterials = FillMaterials(mat, filter.sharedMesh.subMeshCount);
                    overlay = over;
                }

                if (overlay == null)
                {
                    continue;
                }
                overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                overlay.receiveShadows = false;
                // Disabling dynamic occlusion keeps culling from hiding the overlay behind walls,
                // which would defeat the see-through outline.
                overlay.allowOcclusionWhenDynamic = false;
                // The overlay starts out mirroring the source's visibility.
                overlay.enabled = src.enabled;
                set.Sources.Add(src);
                set.Overlays.Add(overlay);
            }
            return set;
        }

        private static GameObject CreateOverlayObject(Transform parent, int layer)
        {
            GameObject go = new GameObject(OverlayName)
            {
                layer = layer,
            };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            return go;
        }

        private static Material[] FillMaterials(Material mat, int count)
        {
            // At least one slot is allocated, even when the mesh reports zero submeshes.
            Material[] materials = new Material[Mathf.Max(1, count)];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = mat;
            }
            return materials;
        }

        private static void SetMaterial(HighlightSet set, Material mat)
        {
            foreach (Renderer overlay in set.Overlays)
            {
                if (overlay == null)
                {
                    continue;
                }
                // The getter returns a copy of the array, so the edited array must be assigned
                // back for the change to take effect.
                Material[] mats = overlay.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = mat;
                }
                overlay.sharedMaterials = mats;
            }
        }

        private static void SyncVisibility(HighlightSet set, bool visible)
        {
            for (int i = 0; i < set.Overlays.Count; i++)
            {
                Renderer overlay = set.Overlays[i];
                // The shared index is valid because BuildSet always adds a source and its overlay
                // together.
                Renderer source = set.Sources[i];
                if (overlay == null)
                {
                    continue;
                }
                bool show = visible && source != null && source.enabled;
                // The renderer is touched only when its visibility actually changes.
                if (overlay.enabled != show)
                {
                    overlay.enabled = show;
                }
            }
        }

        private static void DestroySet(HighlightSet set)
        {
            if (set == null)
            {
                return;
            }
            foreach (Renderer overlay in set.Overlays)
            {
                if (overlay != null)
                {
                    // Only the overlay's own GameObject is destroyed; the source renderer and its
                    // object are left untouched.
                    Object.Destroy(overlay.gameObject);
                }
            }
            set.Overlays.Clear();
            set.Sources.Clear();
        }
    }
}
