/*
 * Runs the local player's director mode as a single persistent component: while the mode is on it
 * keeps the player's body state frozen, disables its character controller and moves its transform
 * directly as a free-flying camera. It also adds a night-vision light and colour-coded overlays on
 * enemy vents. EnterDirectorMode and ExitDirectorMode switch the mode and the player's input and
 * collision state. Update then resets vitals each frame, sends hotkeys to other managers, and
 * either flies or hands off to possession, recolouring vent overlays every 0.15 s. LateUpdate
 * clears interaction hover state after all Update calls have run. Vent overlays live in a
 * dictionary keyed by vent that is cleared before every rebuild.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalDirector
{
    /// <summary>
    /// Only one instance is kept: Awake registers it in Instance, and any later duplicate removes
    /// itself.
    /// </summary>
    public class DirectorController : MonoBehaviour
    {
        /// <summary>
        /// Lower and upper bounds that only the scroll-wheel adjustment in Update clamps to; a
        /// value set directly through FlySpeed is not clamped.
        /// </summary>
        private const float MinFlySpeed = 2f;
        private const float MaxFlySpeed = 60f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when the destroyed component is the
        /// registered one.
        /// </summary>
        public static DirectorController Instance { get; private set; }
        public bool IsInDirectorMode { get; private set; }
        public bool NightVisionEnabled { get; private set; }
        public float FlySpeed { get; set; } = 12f;
        /// <summary>
        /// Starts at -1 so the first TeleportToNextSurvivor call advances to index 0.
        /// </summary>
        private int _lastTeleportSurvivorIndex = -1;
        /// <summary>
        /// Each vent maps to the overlay renderers built for it; an empty dictionary means overlays
        /// are not built, which UpdateVentHighlights uses as its cue to rebuild.
        /// </summary>
        private readonly Dictionary<EnemyVent, List<MeshRenderer>> _ventHighlights = new Dictionary<EnemyVent, List<MeshRenderer>>();
        private Light _nightVisionLight;
        private Material _matVentFree;
        private Material _matVentNearest;
        private Material _matVentOccupied;
        /// <summary>
        /// Index into the array returned by DirectorManager.GetAllVents; -1 until a nearest-vent
        /// lookup has run.
        /// </summary>
        private int _cachedNearestVentIndex = -1;
        /// <summary>
        /// Accumulates frame time so vent recolouring runs about every 0.15 s rather than every
        /// frame.
        /// </summary>
        private float _ventHighlightTimer;

        /// <summary>
        /// Index del vent más cercano al director (actualizado cada ~0.15s con las highlights).
        /// </summary>
        public int NearestVentIndex => _cachedNearestVentIndex;

        /// <summary>
        /// Does nothing if an instance already exists; otherwise AddComponent runs Awake, which
        /// registers the new component in Instance.
        /// </summary>
        public static void EnsureExists()
        {
            if (Instance != null)
                return;

            GameObject go = new GameObject("LethalDirector_Controller");
            DontDestroyOnLoad(go);
            go.AddComponent<DirectorController>();
        }

        private void Awake()
        {
            // Destroy(this) removes only the duplicate component, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Overlay materials are created once per instance and shared by every overlay
            // renderer.
            InitHighlightMaterials();
        }

        /// <summary>
        /// Removes overlays, highlights and the night-vision light, because the light is parented
        /// to the player camera and would outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            ClearVentHighlights();
            DirectorHighlights.ClearAll();
            DestroyNightVisionLight();
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Alpha values make the overlays translucent: free vents are dimmest, while nearest and
        /// occupied vents are stronger at 0.65.
        /// </summary>
        private void InitHighlightMaterials()
        {
            _matVentFree = XRayMaterials.Create(new Color(0.1f, 0.55f, 0.75f, 0.4f));
            _matVentNearest = XRayMaterials.Create(new Color(0f, 0.85f, 1f, 0.65f));
            _matVentOccupied = XRayMaterials.Create(new Color(1f, 0.55f, 0.1f, 0.65f));
        }

        /// <summary>
        /// Without a local player it returns early, so IsInDirectorMode stays false and nothing is
        /// changed.
        /// </summary>
        public void EnterDirectorMode()
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null)
                return;

            // The flag must be set before RefreshVentHighlights, which returns early unless
            // IsInDirectorMode is true.
            IsInDirectorMode = true;
            player.disableMoveInput = true;

            if (player.thisController != null)
                player.thisController.enabled = false;

            SetNightVision(true);
            DirectorManager.ApplyRoomCullingForDirector();
            RefreshVentHighlights();
        }

        /// <summary>
        /// Mode state, highlights and culling are reset even when no local player exists; only the
        /// player-specific steps are skipped.
        /// </summary>
        public void ExitDirectorMode(bool teleportToShip = false)
        {
            IsInDirectorMode = false;
            SetNightVision(false);
            ClearVentHighlights();
            DirectorHighlights.ClearAll();
            DirectorManager.RestoreRoomCulling();

            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player != null)
            {
                player.disableMoveInput = false;
                // Look input is also released here, although EnterDirectorMode never disables it.
                player.disableLookInput = false;

                if (player.thisController != null)
                    player.thisController.enabled = true;

                if (teleportToShip)
                    MovePlayerIntoShip(player);
            }
        }

        /// <summary>
        /// Does nothing unless StartOfRound has at least one spawn position.
        /// </summary>
        private static void MovePlayerIntoShip(PlayerControllerB player)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.playerSpawnPositions == null || sor.playerSpawnPositions.Length == 0)
                return;

            // The client id is cast to int, and any out-of-range result, including a negative one
            // from the cast, falls back to slot 0; for example, client id 5 with 4 spawn points
            // uses slot 0.
            int spawnIndex = (int)player.playerClientId;
            if (spawnIndex < 0 || spawnIndex >= sor.playerSpawnPositions.Length)
                spawnIndex = 0;

            player.TeleportPlayer(sor.playerSpawnPositions[spawnIndex].position, false, 0f, false, true);
            // The location flags are set to match the ship spawn point, since the teleport alone
            // does not change them.
            player.isInsideFactory = false;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
        }

        public void ToggleNightVision()
        {
            SetNightVision(!NightVisionEnabled);
        }

        /// <summary>
        /// The flag is stored even when there is no camera, so the light may not match
        /// NightVisionEnabled until a later call finds the camera.
        /// </summary>
        public void SetNightVision(bool enabled)
        {
            NightVisionEnabled = enabled;

            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null || player.gameplayCamera == null)
                return;

            if (enabled)
            {
                // The light is created lazily on first enable, then only toggled; it is destroyed
                // only in OnDestroy.
                if (_nightVisionLight == null)
                {
                    GameObject lightGo = new GameObject("LethalDirector_NightVision");
                    // With worldPositionStays set to false, the light sits at the camera origin
                    // and moves with it.
                    lightGo.transform.SetParent(player.gameplayCamera.transform, false);
                    lightGo.transform.localPosition = Vector3.zero;
                    _nightVisionLight = lightGo.AddComponent<Light>();
                    _nightVisionLight.type = LightType.Point;
                    _nightVisionLight.color = new Color(0.85f, 0.95f, 1f);
                    _nightVisionLight.range = 120f;
                    _nightVisionLight.intensity = 2.2f;
                    _nightVisionLight.shadows = LightShadows.None;
                }

                _nightVisionLight.enabled = true;
            }
            else if (_nightVisionLight != null)
            {
                _nightVisionLight.enabled = false;
            }
        }

        private void DestroyNightVisionLight()
        {
            if (_nightVisionLight != null)
            {
                Destroy(_nightVisionLight.gameObject);
                _nightVisionLight = null;
            }
        }

        /// <summary>
        /// Devuelve true si la tecla se presionó en este frame. Usa Input System.
        /// </summary>
        public static bool WasKeyPressedThisFrame(KeyCode code)
        {
            // Returns false when no keyboard is connected or the KeyCode has no Input System
            // equivalent.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return false;
            Key key = KeyCodeToInputKey(code);
            return key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Explicit cases cover names that differ between the two enums. The default case rewrites
        /// Keypad and Alpha prefixes and parses case-insensitively; for example, KeyCode.F5 becomes
        /// Key.F5 and KeypadEnter becomes "NumpadEnter", while any name with no match gives
        /// Key.None.
        /// </summary>
        private static Key KeyCodeToInputKey(KeyCode code)
        {
            switch (code)
            {
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Alpha1: return Key.Digit1;
                case KeyCode.Alpha2: return Key.Digit2;
                case KeyCode.Alpha3: return Key.Digit3;
                case KeyCode.Alpha4: return Key.Digit4;
                case KeyCode.Alpha5: return Key.Digit5;
                case KeyCode.Alpha6: return Key.Digit6;
                case KeyCode.Alpha7: return Key.Digit7;
                case KeyCode.Alpha8: return Key.Digit8;
                case KeyCode.Alpha9: return Key.Digit9;
                case KeyCode.Keypad0: return Key.Numpad0;
                case KeyCode.Keypad1: return Key.Numpad1;
                case KeyCode.Keypad2: return Key.Numpad2;
                case KeyCode.Keypad3: return Key.Numpad3;
                case KeyCode.Keypad4: return Key.Numpad4;
                case KeyCode.Keypad5: return Key.Numpad5;
                case KeyCode.Keypad6: return Key.Numpad6;
                case KeyCode.Keypad7: return Key.Numpad7;
                case KeyCode.Keypad8: return Key.Numpad8;
                case KeyCode.Keypad9: return Key.Numpad9;
                default:
                    string keyName = code.ToString();
                    // Substring(6) and Substring(5) strip exactly "Keypad" and "Alpha", keeping
                    // the suffix, such as "Plus" or "7".
                    if (keyName.StartsWith("Keypad")) keyName = "Numpad" + keyName.Substring(6);
                    else if (keyName.StartsWith("Alpha")) keyName = "Digit" + keyName.Substring(5);
                    if (System.Enum.TryParse(keyName, true, out Key parsed)) return parsed;
                    return Key.None;
            }
        }

        /// <summary>
        /// Convierte un Key del Input System al KeyCode equivalente.
        /// </summary>
        public static bool TryInputKeyToKeyCode(Key key, out KeyCode code)
        {
            // code is reset first so it is KeyCode.None on every failure path.
            code = KeyCode.None;
            if (key == Key.None)
                return false;
            string name;
            switch (key)
            {
                case Key.LeftCtrl: name = "LeftControl"; break;
                case Key.RightCtrl: name = "RightControl"; break;
                case Key.Enter: name = "Return"; break;
                case Key.Backquote: name = "BackQuote"; break;
                default:
                    name = key.ToString();
                    // This is the reverse of the prefix rewrite in KeyCodeToInputKey; for example,
                    // Key.Digit3 becomes "Alpha3" and parses to KeyCode.Alpha3.
                    if (name.StartsWith("Digit")) name = "Alpha" + name.Substring(5);
                    else if (name.StartsWith("Numpad")) name = "Keypad" + name.Substring(6);
                    break;
            }
            // Succeeds only if the parsed KeyCode maps back to a real Key, so any code returned
            // here can be detected by WasKeyPressedThisFrame.
            return System.Enum.TryParse(name, true, out code) && code != KeyCode.None && KeyCodeToInputKey(code) != Key.None;
        }

        private void Update()
        {
            // All three conditions must hold; if the director role is lost while the local flag is
            // still set, the per-frame overrides stop.
            if (!IsInDirectorMode || !DirectorManager.IsDirectorActive || !DirectorManager.IsLocalPlayerDirector)
                return;

            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null)
                return;

            // Modo director: nunca morir ni agotarse (evita voice chat muted y ragdoll)
            player.health = 100;
            player.sprintMeter = 1f;
            player.isExhausted = false;
            player.insanityLevel = 0f;
            player.drunkness = 0f;
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            player.isUnderwater = false;
            // Move input is reasserted every frame rather than relying on the value set at entry.
            player.disableMoveInput = true;

            // Collider CharacterController desactivado para no disparar SetHoverTipAndCurrentInteractTrigger sobre triggers (trains, etc.)
            if (player.thisController != null && player.thisController.enabled)
                player.thisController.enabled = false;

            // While chat, the quick menu or the director UI is open, hotkeys and flying are
            // skipped, but possession updates, the interior flag and highlights still run below.
            if (player.isTypingChat || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) || DirectorUI.IsMenuOpen)
            {
                // No mover cámara ni teclas de vuelo
            }
            else
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    float scroll = mouse.scroll.ReadValue().y;
                    // Any scroll beyond the dead zone changes speed by a fixed 2 units, whatever
                    // its size; for example, 12 scrolled up becomes 14, and at 60 it stays at 60.
                    if (Mathf.Abs(scroll) > 0.01f)
                        FlySpeed = Mathf.Clamp(FlySpeed + Mathf.Sign(scroll) * 2f, MinFlySpeed, MaxFlySpeed);
                }

                if (WasKeyPressedThisFrame(ConfigManager.NightVisionKey.Value))
                    ToggleNightVision();

                if (WasKeyPressedThisFrame(ConfigManager.TeleportPlayerKey.Value))
                    TeleportToNextSurvivor();

                if (WasKeyPressedThisFrame(ConfigManager.CommandKey.Value))
                    EnemyCommandManager.HandleCommandKey(player);

                if (WasKeyPressedThisFrame(ConfigManager.CancelCommandKey.Value))
                    EnemyCommandManager.HandleCancelKey();

                if (WasKeyPressedThisFrame(ConfigManager.SlowKey.Value))
                    UpgradeManager.RequestSlow();

                if (WasKeyPressedThisFrame(ConfigManager.PossessKey.Value))
                    PossessionManager.HandlePossessKey(player);

                // Free flight is skipped while possessing, so the two never move the player in the
                // same frame.
                if (!PossessionManager.IsPossessing)
                    HandleFreeFly(player);
            }

            if (PossessionManager.IsPossessing)
                PossessionManager.UpdateDirector(player);

            // The interior state is inferred from height alone; TeleportToPosition uses the same
            // threshold of -80.
            player.isInsideFactory = player.transform.position.y < -80f;
            DirectorHighlights.Tick(Time.deltaTime);

            _ventHighlightTimer += Time.deltaTime;
            // The timer resets to zero instead of subtracting 0.15, so a long frame does not
            // trigger catch-up runs.
            if (_ventHighlightTimer >= 0.15f)
            {
                _ventHighlightTimer = 0f;
                UpdateVentHighlights(player.transform.position);
            }
        }

        private void LateUpdate()
        {
            if (!IsInDirectorMode || !DirectorManager.IsDirectorActive || !DirectorManager.IsLocalPlayerDirector)
                return;

            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null)
                return;

            // Suprimir hover/cursor de interacción (evita TeleporterTrigger, Train, etc.)
            try
            {
                // Private fields are reached by name through Harmony's Traverse; the empty catch
                // means any failure here just skips suppression for that frame.
                var t = Traverse.Create(player);
                t.Field("hoveringOverTrigger").SetValue(null);
                Behaviour cursorIcon = t.Field("cursorIcon").GetValue<Behaviour>();
                if (cursorIcon != null && cursorIcon.enabled)
                    cursorIcon.enabled = false;
                object cursorTip = t.Field("cursorTip").GetValue();
                if (cursorTip != null)
                    Traverse.Create(cursorTip).Property("text").SetValue(string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Forward and strafe follow the camera, while up and down use world axes. The summed
        /// direction is normalised so diagonals are no faster; for example, at speed 12 with Shift
        /// held (26.4 units/s) and a 0.016 s frame, the player moves about 0.42 units.
        /// </summary>
        private void HandleFreeFly(PlayerControllerB player)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            // Falls back to the player's own transform when there is no gameplay camera.
            Transform cam = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            Vector3 dir = Vector3.zero;

            if (keyboard.wKey.isPressed || keyboard.zKey.isPressed || keyboard.upArrowKey.isPressed)
                dir += cam.forward;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
                dir -= cam.forward;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
                dir += cam.right;
            if (keyboard.aKey.isPressed || keyboard.qKey.isPressed || keyboard.leftArrowKey.isPressed)
                dir -= cam.right;

            if (keyboard.spaceKey.isPressed)
                dir += Vector3.up;
            if (keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed)
                dir += Vector3.down;

            // Opposite keys cancel to a zero vector, which this threshold skips, so normalising a
            // zero vector is never attempted.
            if (dir.sqrMagnitude > 0.0001f)
            {
                float currentSpeed = FlySpeed * (keyboard.leftShiftKey.isPressed ? 2.2f : 1f);
                player.transform.position += dir.normalized * (currentSpeed * Time.deltaTime);
            }
        }

        /// <summary>
        /// The transform is set directly, since the character controller is off in director mode,
        /// and the nearest vent is recomputed at once instead of waiting for the 0.15 s timer.
        /// </summary>
        public void TeleportToPosition(Vector3 position)
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null)
                return;

            player.transform.position = position;
            player.isInsideFactory = position.y < -80f;
            _cachedNearestVentIndex = DirectorManager.FindNearestVentIndex(position);
        }

        public void TeleportToPlayer(PlayerControllerB target)
        {
            if (target == null)
                return;

            // Places the director 1.5 units above the target's feet.
            Vector3 pos = target.transform.position + Vector3.up * 1.5f;
            TeleportToPosition(pos);
        }

        public void TeleportToNextSurvivor()
        {
            if (StartOfRound.Instance == null)
                return;

            // The list is rebuilt on every call, leaving out empty slots, uncontrolled or dead
            // players, and the director's own client.
            List<PlayerControllerB> survivors = new List<PlayerControllerB>();
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                if (player.actualClientId == DirectorManager.DirectorClientId)
                    continue;
                survivors.Add(player);
            }

            if (survivors.Count == 0)
                return;

            // The modulo keeps the index valid even if the list shrank; for example, a last index
            // of 3 with now 2 survivors gives (3 + 1) % 2 = 0.
            _lastTeleportSurvivorIndex = (_lastTeleportSurvivorIndex + 1) % survivors.Count;
            TeleportToPlayer(survivors[_lastTeleportSurvivorIndex]);
        }

        public void TeleportToFacilityInterior()
        {
            EntranceTeleport[] entrances = Object.FindObjectsOfType<EntranceTeleport>();
            EntranceTeleport best = null;
            foreach (EntranceTeleport ent in entrances)
            {
                // Only entrances whose isEntranceToBuilding flag is false are considered. One with
                // entranceId 0 wins at once; otherwise the first one found is used.
                if (ent == null || ent.isEntranceToBuilding)
                    continue;
                if (ent.entranceId == 0)
                {
                    best = ent;
                    break;
                }
                if (best == null)
                    best = ent;
            }

            if (best != null)
            {
                Vector3 target = best.entrancePoint != null
                    ? best.entrancePoint.position + Vector3.up * 1.2f
                    : best.transform.position + Vector3.up * 1.2f;
                TeleportToPosition(target);
                return;
            }

            // If no such entrance exists, the first vent is used as a fallback; if that is missing
            // too, the player is not moved.
            EnemyVent[] vents = DirectorManager.GetAllVents();
            if (vents != null && vents.Length > 0 && vents[0] != null)
                TeleportToPosition(vents[0].transform.position + Vector3.up * 1.5f);
        }

        public void TeleportToShip()
        {
            if (StartOfRound.Instance == null)
                return;

            if (StartOfRound.Instance.playerSpawnPositions != null && StartOfRound.Instance.playerSpawnPositions.Length > 0)
            {
                // Spawn point 0 is preferred, lifted 1 unit; shipBounds is used only when there
                // are no spawn points.
                Vector3 spawn = StartOfRound.Instance.playerSpawnPositions[0].position + Vector3.up * 1f;
                TeleportToPosition(spawn);
                return;
            }

            if (StartOfRound.Instance.shipBounds != null)
                TeleportToPosition(StartOfRound.Instance.shipBounds.transform.position + Vector3.up * 1.5f);
        }

        public void RefreshVentHighlights()
        {
            // Clearing first means repeated calls never stack overlays, and overlays end up
            // removed when the mode is off or highlighting is disabled.
            ClearVentHighlights();

            if (!IsInDirectorMode || !ConfigManager.ShowVentHighlight.Value || _matVentFree == null)
                return;

            EnemyVent[] vents = DirectorManager.GetAllVents();
            if (vents == null || vents.Length == 0)
                return;

            foreach (EnemyVent vent in vents)
            {
                if (vent == null)
                    continue;

                List<MeshRenderer> overlays = new List<MeshRenderer>();
                // The argument true includes inactive children, so overlays are built for disabled
                // vent meshes too.
                MeshFilter[] meshFilters = vent.GetComponentsInChildren<MeshFilter>(true);

                if (meshFilters != null && meshFilters.Length > 0)
                {
                    foreach (MeshFilter mf in meshFilters)
                    {
                        if (mf == null || mf.sharedMesh == null)
                            continue;

                        GameObject overlay = new GameObject("LethalDirector_VentHighlight");
                        overlay.transform.SetParent(mf.transform, false);
                        overlay.transform.localPosition = Vector3.zero;
                        overlay.transform.localRotation = Quaternion.identity;
                        // Scaling the overlay to 1.03 copies of the original mesh keeps it
                        // slightly outside the source surface.
                        overlay.transform.localScale = Vector3.one * 1.03f;

                        MeshFilter overlayMf = overlay.AddComponent<MeshFilter>();
                        overlayMf.sharedMesh = mf.sharedMesh;
                        MeshRenderer overlayMr = overlay.AddComponent<MeshRenderer>();
                        overlayMr.sharedMaterial = _matVentFree;
                        overlayMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        overlayMr.receiveShadows = false;
                        overlayMr.allowOcclusionWhenDynamic = false;

                        overlays.Add(overlayMr);
                    }
                }
                else
                {
                    GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    fallback.name = "LethalDirector_VentHighlight";
                    // The cube's collider is removed so the overlay adds no collision.
                    Object.Destroy(fallback.GetComponent<Collider>());
                    fallback.transform.SetParent(vent.transform, false);
                    fallback.transform.localPosition = Vector3.zero;
                    fallback.transform.localScale = new Vector3(1.1f, 0.9f, 0.35f);

                    MeshRenderer mr = fallback.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = _matVentFree;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.allowOcclusionWhenDynamic = false;

                    overlays.Add(mr);
                }

                // Every overlay starts with the free material; UpdateVentHighlights applies the
                // nearest and occupied colours later.
                _ventHighlights[vent] = overlays;
            }
        }

        private void UpdateVentHighlights(Vector3 directorPos)
        {
            // The nearest index is cached even when highlighting is disabled, so NearestVentIndex
            // stays current.
            _cachedNearestVentIndex = DirectorManager.FindNearestVentIndex(directorPos);

            if (!ConfigManager.ShowVentHighlight.Value)
            {
                if (_ventHighlights.Count > 0)
                    ClearVentHighlights();
                return;
            }

            EnemyVent[] vents = DirectorManager.GetAllVents();
            if (vents == null || vents.Length == 0)
                return;

            // Rebuilds overlays when highlighting is turned back on after being cleared, or when
            // none were built.
            if (_ventHighlights.Count == 0)
                RefreshVentHighlights();

            // Loop position i is compared with the cached nearest index, so both refer to the
            // array from GetAllVents.
            for (int i = 0; i < vents.Length; i++)
            {
                EnemyVent vent = vents[i];
                if (vent == null || !_ventHighlights.TryGetValue(vent, out var overlays))
                    continue;

                // An occupied vent always shows the occupied colour, even when it is also the
                // nearest.
                Material mat = vent.occupied ? _matVentOccupied : (i == _cachedNearestVentIndex ? _matVentNearest : _matVentFree);
                foreach (MeshRenderer mr in overlays)
                {
                    // The material is assigned only when it changes, which avoids redundant writes
                    // on every tick.
                    if (mr != null && mr.sharedMaterial != mat)
                        mr.sharedMaterial = mat;
                }
            }
        }

        /// <summary>
        /// Destroys only the overlay GameObjects this component created, then empties the map so
        /// the next refresh starts fresh.
        /// </summary>
        public void ClearVentHighlights()
        {
            foreach (var kvp in _ventHighlights)
            {
                if (kvp.Value == null)
                    continue;
                foreach (MeshRenderer r in kvp.Value)
                {
                    if (r != null)
                        Destroy(r.gameObject);
                }
            }
            _ventHighlights.Clear();
        }
    }

}
