/*
 * Runs the per-frame ticks for config sync, the host's orbit handling and local upgrades, then
 * draws every overlay with IMGUI. Update ticks those managers first, then either feeds key presses
 * to a pending key rebind or toggles the menu on the menu key. OnGUI draws in a fixed order: the
 * match banner, the recap, the director HUD, the menu and then the toasts. Most menu buttons only
 * send NetworkSync requests. The host's Start and Abort buttons call MatchManager directly, and
 * settings are written straight into their config entries. Toasts live in a static list that any
 * caller can fill through ShowToast.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalDirector
{
    /// <summary>
    /// Persistent IMGUI layer: the Director menu (match, director tools, shop, settings), the
    /// director's HUD and overlays, the match status, the recap and the toasts. It also runs the
    /// per-frame ticks of the managers, on every peer; each of them guards itself.
    /// </summary>
    public class DirectorUI : MonoBehaviour
    {
        /// <summary>
        /// Each toast expires this many seconds after ShowToast adds it, and DrawToasts prunes it
        /// then.
        /// </summary>
        private const float ToastSeconds = 4f;
        /// <summary>
        /// _tab indexes this array, and DrawMenu's switch maps 0 to 2 to their tabs and any other
        /// index to Settings, so the names must stay in the switch's order.
        /// </summary>
        private static readonly string[] Tabs = { "Match", "Director", "Shop", "Settings" };

        public static DirectorUI Instance { get; private set; }
        /// <summary>
        /// Only Update flips this, and the cursor lock follows it.
        /// </summary>
        public static bool IsMenuOpen { get; private set; }

        /// <summary>
        /// The list is static, so ShowToast works even before a DirectorUI instance exists; each
        /// entry stores its expiry time, not its age.
        /// </summary>
        private static readonly List<(string text, bool warning, float until)> _toasts = new List<(string, bool, float)>();
        /// <summary>
        /// Index into Tabs; DrawMenu's switch maps any value above 2 to Settings.
        /// </summary>
        private int _tab;
        private Vector2 _scroll;
        /// <summary>
        /// The KeyCode entry waiting for its new key, or null.
        /// </summary>
        private ConfigEntryBase _rebinding;

        /// <summary>
        /// Creates a persistent host object; Awake on the added component registers Instance.
        /// </summary>
        public static void EnsureExists()
        {
            // Idempotent, as DirectorController.EnsureExists.
            if (Instance != null)
                return;

            GameObject go = new GameObject("LethalDirector_UI");
            // The object survives scene loads, so the menu, HUD and ticks continue across levels.
            DontDestroyOnLoad(go);
            go.AddComponent<DirectorUI>();
        }

        public static void ShowToast(string message, bool warning = false)
        {
            // A toast shown at Time.time 10 is stored with an expiry of 14 and stops drawing after
            // that.
            _toasts.Add((message, warning, Time.time + ToastSeconds));
            Plugin.Log.LogInfo("[Toast] " + (warning ? "(!) " : "") + message);
        }

        private void Awake()
        {
            // A second component removes only itself, not its GameObject, and the first instance
            // stays registered.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // The check stops a destroyed duplicate from clearing the live instance's
            // registration.
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // The ticks run before the rebind early return, so they keep running while a key is
            // being rebound.
            NetworkSync.TickConfigSync();
            MatchManager.TickHostOrbit();
            UpgradeManager.TickLocal();

            // While a rebind is pending, the menu key check below is skipped, so pressing the menu
            // key becomes the new binding instead of closing the menu.
            if (_rebinding != null)
            {
                PollRebind();
                return;
            }

            // Before a round exists the player is null, and the menu key still works.
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            // MenuKey can be null before the config is bound; DrawMenu reads its value safely
            // because the menu can only open through this check.
            if (ConfigManager.MenuKey != null && (player == null || !player.isTypingChat)
                && DirectorController.WasKeyPressedThisFrame(ConfigManager.MenuKey.Value))
            {
                IsMenuOpen = !IsMenuOpen;
                // The cursor is freed while the menu is open and locked again when it closes.
                Cursor.lockState = IsMenuOpen ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = IsMenuOpen;
            }
        }

        /// <summary>
        /// The next key pressed becomes the entry's value; a key with no KeyCode is ignored.
        /// </summary>
        private void PollRebind()
        {
            // With no keyboard present, the rebind simply stays pending.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            foreach (var control in keyboard.allKeys)
            {
                if (!control.wasPressedThisFrame)
                    continue;
                // Only the first key pressed this frame is tried; if it has no KeyCode, the rebind
                // stays pending and later presses are tried on later frames.
                if (DirectorController.TryInputKeyToKeyCode(control.keyCode, out KeyCode code))
                {
                    _rebinding.BoxedValue = code;
                    ShowToast(_rebinding.Definition.Key + " = " + code);
                    _rebinding = null;
                }
                return;
            }
        }

        private void OnGUI()
        {
            // The match banner is drawn on every frame, and it returns early on its own when no
            // match is active.
            DrawMatchStatus();
            if (MatchManager.IsRecapVisible)
                DrawRecap();
            // The HUD needs director mode to be on and the local player to be the director.
            if (DirectorController.Instance != null && DirectorController.Instance.IsInDirectorMode && DirectorManager.IsLocalPlayerDirector)
                DrawDirectorHud();
            if (IsMenuOpen)
                DrawMenu();
            DrawToasts();
        }

        // ---------------------------------------------------------------- menu

        private void DrawMenu()
        {
            // A 660 px column centred on screen, with 60 px margins at the top and bottom; at
            // 1920×1080 this gives Rect(630, 60, 660, 960).
            GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 330f, 60f, 660f, Screen.height - 120f), GUI.skin.box);
            GUILayout.Label("DIRECTOR MENU  ·  [" + ConfigManager.MenuKey.Value + "] close");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // The selected tab is marked with arrows; clicking any tab changes which body is
                // drawn from the next frame on.
                if (GUILayout.Button(i == _tab ? "> " + Tabs[i] + " <" : Tabs[i]))
                    _tab = i;
            }
            GUILayout.EndHorizontal();

            // The scroll position is stored across frames and shared by all four tabs.
            _scroll = GUILayout.BeginScrollView(_scroll);
            switch (_tab)
            {
                case 0: DrawMatchTab(); break;
                case 1: DrawDirectorTab(); break;
                case 2: DrawShopTab(); break;
                default: DrawSettingsTab(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawMatchTab()
        {
            GUILayout.Label("Director: " + DirectorManager.GetDirectorName());
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
            {
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled)
                        continue;
                    // Directorship is matched by actualClientId against DirectorManager's id.
                    bool isDirector = p.actualClientId == DirectorManager.DirectorClientId;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(p.playerUsername + (isDirector ? "  [DIRECTOR]" : ""));
                    // The host checks the phase and the match; a client's request goes through it.
                    if (!isDirector && GUILayout.Button("Make " + p.playerUsername + " director"))
                        NetworkSync.RequestSetDirector(p.actualClientId);
                    GUILayout.EndHorizontal();
                }
            }

            // Start and Abort call MatchManager directly, so they are offered only on the host.
            if (NetworkSync.IsHost)
            {
                // The condition comes before the Button call, so the button exists only when a
                // match can start.
                if (MatchManager.CanStartMatch() && GUILayout.Button("Start match"))
                    MatchManager.StartMatch();
                if (MatchManager.IsMatchActive && GUILayout.Button("Abort match"))
                    MatchManager.AbortMatch();
            }

            if (!MatchManager.IsMatchActive)
                GUILayout.Label("No match in progress.");
        }

        private void DrawDirectorTab()
        {
            // Both conditions are needed, so a director sees this line until a round is running.
            if (!DirectorManager.IsLocalPlayerDirector || !DirectorManager.IsRoundActive)
            {
                GUILayout.Label("The director's tools open once the ship has landed.");
                return;
            }

            // Credits are floored and grace time is ceiled: 12.9 credits shows as 12, and 3.2 s of
            // grace shows as 4s.
            GUILayout.Label("Credits: " + Mathf.FloorToInt(DirectorManager.Credits)
                + (DirectorManager.IsInGracePeriod ? "  ·  grace " + Mathf.CeilToInt(DirectorManager.GraceRemaining) + "s" : ""));

            GUILayout.Label("INSIDE (through the nearest vent)");
            foreach (SpawnEntryInfo entry in DirectorManager.InsideEnemies)
                DrawCatalogEntry(entry);
            GUILayout.Label("OUTSIDE");
            foreach (SpawnEntryInfo entry in DirectorManager.OutsideEnemies)
                DrawCatalogEntry(entry);

            GUILayout.Label("TRICKS");
            DrawTrick(DirectorManager.TrickCutLights, "Cut the lights");
            DrawTrick(DirectorManager.TrickSteamValves, "Burst steam valves");
            DrawTrick(DirectorManager.TrickAmbientSound, "Ambient sound");
            DrawTrick(DirectorManager.TrickMeteorShower, "Meteor shower");

            GUILayout.Label("CAMERA");
            DirectorController ctrl = DirectorController.Instance;
            // Without a controller, the camera section stops after its heading, while the tricks
            // above still show.
            if (ctrl == null)
                return;
            if (GUILayout.Button("Teleport to next survivor"))
                ctrl.TeleportToNextSurvivor();
            if (GUILayout.Button("Teleport to facility"))
                ctrl.TeleportToFacilityInterior();
            if (GUILayout.Button("Teleport to ship"))
                ctrl.TeleportToShip();
            // Toggle returns the new state every frame, and SetNightVision is called only when
            // that state changes.
            bool nightVision = GUILayout.Toggle(ctrl.NightVisionEnabled, "Night vision");
            if (nightVision != ctrl.NightVisionEnabled)
                ctrl.SetNightVision(nightVision);
        }

        private static void DrawCatalogEntry(SpawnEntryInfo entry)
        {
            // Percentages have no decimals, so 12.6 shows as 13%.
            string share = entry.IsOffMoon ? "off-moon" : entry.SpawnPercentage.ToString("0") + "%";
            GUILayout.BeginHorizontal();
            GUILayout.Label(entry.DisplayName + "  ·  " + entry.FinalPrice + " cr  ·  " + share);
            if (GUILayout.Button("Buy " + entry.DisplayName))
            {
                // Outside spawns send Vector3.zero, and inside spawns also send zero when there is
                // no usable nearest vent.
                Vector3 ventPosition = Vector3.zero;
                if (!entry.IsOutside)
                {
                    // The host falls back to the vent nearest the director when this one is
                    // taken or too far.
                    EnemyVent[] vents = DirectorManager.GetAllVents();
                    // -1 stands for no controller; together with the bounds check, it keeps the
                    // index from going out of range.
                    int index = DirectorController.Instance != null ? DirectorController.Instance.NearestVentIndex : -1;
                    if (vents != null && index >= 0 && index < vents.Length && vents[index] != null)
                        ventPosition = vents[index].transform.position;
                }
                // The enemy is named by its enemyName string and validated on the host.
                NetworkSync.RequestSpawnEnemy(entry.IsOutside, entry.EnemyType.enemyName, ventPosition);
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawTrick(int trickId, string label)
        {
            // The cost is read again on each frame, so the label follows price changes.
            if (GUILayout.Button(label + " (" + DirectorManager.GetTrickCost(trickId) + " cr)"))
                NetworkSync.RequestTrick(trickId);
        }

        private void DrawShopTab()
        {
            UpgradeSide side = UpgradeManager.LocalSide;
            // The value is read once per draw, and it both shows the notice and disables every Buy
            // button.
            bool open = UpgradeManager.CanShopNow();
            GUILayout.Label((side == UpgradeSide.Survivor ? "SURVIVOR SHOP" : "DIRECTOR SHOP")
                + "  ·  " + UpgradeManager.GetPoints(side) + " point(s)  ·  " + UpgradeManager.ItemCost + " per upgrade");
            if (!open)
                GUILayout.Label("The shop opens in orbit during a match.");

            for (int id = 0; id < UpgradeManager.UpgradeCount(side); id++)
            {
                UpgradeManager.UpgradeInfo info = UpgradeManager.GetInfo(side, id);
                GUILayout.BeginHorizontal();
                GUILayout.Label(info.Name + " x" + UpgradeManager.GetCount(side, id) + "  ·  " + info.Description);
                // GUI.enabled is set only around the Buy button and restored to true, so later
                // controls are not greyed out.
                GUI.enabled = open;
                if (GUILayout.Button("Buy " + info.Name))
                    NetworkSync.RequestBuyUpgrade(side, id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        private void DrawSettingsTab()
        {
            // Before the config file is loaded, the tab is blank.
            ConfigFile file = ConfigManager.File;
            if (file == null)
                return;

            // The entry list is rebuilt from the file's keys on each frame.
            var entries = new List<ConfigEntryBase>();
            foreach (ConfigDefinition definition in file.Keys)
                entries.Add(file[definition]);

            // Only sections listed in SectionOrder are drawn, so entries in any other section
            // never appear.
            foreach (string section in ConfigManager.SectionOrder)
            {
                // The "(host's values)" tag comes from the first entry found in the section and is
                // shown only to clients.
                GUILayout.Label("[" + section + "]" + (ConfigManager.IsHostSynced(entries.Find(e => e.Definition.Section == section)) && !NetworkSync.IsHost ? "  (host's values)" : ""));
                foreach (ConfigEntryBase entry in entries)
                {
                    if (entry.Definition.Section == section)
                        DrawSetting(entry);
                }
            }
        }

        private void DrawSetting(ConfigEntryBase entry)
        {
            string key = entry.Definition.Key;
            string value = ConfigManager.GetDisplayValue(entry);
            // Synced entries follow the host, so only the host edits them.
            bool editable = NetworkSync.IsHost || !ConfigManager.IsHostSynced(entry);

            GUILayout.BeginHorizontal();
            // Strings are never edited here, and entries that cannot be edited show as plain
            // labels, whatever their type.
            if (!editable || entry.SettingType == typeof(string))
            {
                GUILayout.Label(key + ": " + value);
            }
            else if (entry.SettingType == typeof(bool))
            {
                bool current = (bool)entry.BoxedValue;
                // A write happens only when the toggle changes, so the config is not touched on
                // every frame.
                if (GUILayout.Toggle(current, key) != current)
                    entry.BoxedValue = !current;
            }
            else if (entry.SettingType == typeof(KeyCode))
            {
                // Clicking arms the rebind; Update then sends key presses to PollRebind until one
                // of them maps to a KeyCode.
                string text = _rebinding == entry ? key + ": press a key..." : key + ": " + value;
                if (GUILayout.Button(text))
                    _rebinding = entry;
            }
            else if (entry.SettingType == typeof(int) || entry.SettingType == typeof(float))
            {
                GUILayout.Label(key + ": " + value);
                // Ints and floats share one step size, which defaults to 1 when the entry has
                // none.
                float step = ConfigManager.GetStep(entry, 1f);
                if (GUILayout.Button(key + " -"))
                    Step(entry, -step);
                if (GUILayout.Button(key + " +"))
                    Step(entry, step);
            }
            GUILayout.EndHorizontal();
            // The description line is drawn under every entry, including read-only ones.
            GUILayout.Label("    " + entry.Description.Description);
        }

        /// <summary>
        /// Moves a number by one step, kept within the entry's acceptable range.
        /// </summary>
        private static void Step(ConfigEntryBase entry, float delta)
        {
            // Int steps are rounded first, so a step of 2.4 adds 2. Float sums are rounded to four
            // decimals so that repeated steps do not drift.
            object next = entry.SettingType == typeof(int)
                ? (object)((int)entry.BoxedValue + Mathf.RoundToInt(delta))
                : (float)System.Math.Round((float)entry.BoxedValue + delta, 4);
            // Without AcceptableValues, the value is unbounded in both directions.
            AcceptableValueBase range = entry.Description.AcceptableValues;
            entry.BoxedValue = range != null ? range.Clamp(next) : next;
        }

        // ---------------------------------------------------------------- HUD and overlays

        private static void DrawMatchStatus()
        {
            if (!MatchManager.IsMatchActive)
                return;
            // Clients are not told the drawn moon; once routed, it is the current one.
            string moon = MatchManager.ForcedLevelId >= 0 ? MatchManager.GetLevelName(MatchManager.ForcedLevelId)
                : StartOfRound.Instance?.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "-";
            // A single-line banner, 600 px wide, centred 8 px below the top of the screen.
            GUI.Label(new Rect(Screen.width * 0.5f - 300f, 8f, 600f, 24f),
                "Quota " + MatchManager.RoundNumber + " of " + MatchManager.MaxRounds
                + "  ·  Score " + MatchManager.SurvivorWins + " - " + MatchManager.DirectorWins
                + "  ·  Sold " + MatchManager.CurrentSold + " / " + MatchManager.CurrentQuota
                + "  ·  " + MatchManager.DaysLeft + " day(s) left  ·  Moon " + moon);
        }

        private static string WinnerName(RoundWinner winner)
        {
            // Any value other than Survivor or Director reads as "Nobody".
            return winner == RoundWinner.Survivor ? MatchManager.GetSurvivorName()
                : winner == RoundWinner.Director ? DirectorManager.GetDirectorName() : "Nobody";
        }

        private static void DrawRecap()
        {
            var lines = new List<string>
            {
                "QUOTA " + MatchManager.LastRoundNumber + " RECAP  ·  " + WinnerName(MatchManager.LastRoundWinner) + " takes it",
                "Sold " + MatchManager.LastSold + " / " + MatchManager.LastTarget,
                "Enemies spawned " + MatchManager.LastEnemiesSpawned + "  ·  Credits spent " + MatchManager.LastCreditsSpent,
                "Score " + MatchManager.GetSurvivorName() + " " + MatchManager.SurvivorWins + " - " + MatchManager.DirectorWins + " " + DirectorManager.GetDirectorName()
            };
            // The match winner is added only after the match has ended and a winner has been set.
            if (!MatchManager.IsMatchActive && MatchManager.MatchWinner != RoundWinner.None)
                lines.Add("MATCH WINNER: " + WinnerName(MatchManager.MatchWinner));
            // The box grows 24 px per line, so five lines give a height of 150 px.
            GUI.Box(new Rect(Screen.width * 0.5f - 250f, Screen.height * 0.3f, 500f, 30f + 24f * lines.Count), string.Join("\n", lines));
        }

        private static void DrawDirectorHud()
        {
            // A cap of zero or less is shown as "no cap".
            int cap = ConfigManager.EffectiveMaxAliveEnemies;
            var lines = new List<string>
            {
                "Credits " + Mathf.FloorToInt(DirectorManager.Credits) + "  (+" + DirectorManager.CurrentCreditsPerSecond.ToString("0.0") + "/s)",
                "Hour " + DirectorManager.CurrentHour24 + ":00",
                "Enemies " + DirectorManager.CountAliveEnemies() + " / " + (cap > 0 ? cap.ToString() : "no cap"),
                "Orders " + EnemyCommandManager.Count + " active  ·  cooldown " + EnemyCommandManager.CooldownRemaining.ToString("0.0") + "s",
                "Next ping " + DirectorHighlights.NextPingIn.ToString("0") + "s",
                "Speed " + (DirectorController.Instance != null ? DirectorController.Instance.FlySpeed.ToString("0") : "-"),
                "Slows left " + UpgradeManager.SlowUsesLeft + "  ·  Possessions left " + UpgradeManager.PossessionsLeft
            };
            // Inserting at index 2 puts the grace line right after the hour line.
            if (DirectorManager.IsInGracePeriod)
                lines.Insert(2, "Grace " + Mathf.CeilToInt(DirectorManager.GraceRemaining) + "s");
            if (PossessionManager.IsPossessing)
                lines.Add("Possessing " + EnemyCommandManager.EnemyName(PossessionManager.GetPossessedEnemy()));
            // The box is 30 + 22 px per line, so the seven base lines give 184 px.
            GUI.Box(new Rect(10f, 40f, 300f, 30f + 22f * lines.Count), string.Join("\n", lines));

            // Screen projection uses the local player's gameplay camera, and without it no world
            // overlays are drawn.
            Camera cam = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
            if (cam == null)
                return;

            // Boxes around the selected monster and the ones following an order.
            foreach (EnemyAI enemy in EnemyCommandManager.GetAliveEnemies())
            {
                // An enemy that is both selected and ordered is labelled "(ordered)".
                bool selected = EnemyCommandManager.HasSelection && EnemyCommandManager.SelectedEnemyId == enemy.NetworkObjectId;
                bool ordered = EnemyCommandManager.TryGet(enemy.NetworkObjectId, out _);
                if ((selected || ordered) && EnemyCommandManager.TryGetGuiRect(cam, enemy, out Rect rect))
                    GUI.Box(rect, EnemyCommandManager.EnemyName(enemy) + (ordered ? " (ordered)" : " (selected)"));
            }

            // ShowESP gates the vent and ping labels only; the boxes above are always drawn.
            if (!ConfigManager.ShowESP.Value)
                return;

            EnemyVent[] vents = DirectorManager.GetAllVents();
            // With -1, no vent is marked as nearest.
            int nearest = DirectorController.Instance != null ? DirectorController.Instance.NearestVentIndex : -1;
            for (int i = 0; i < vents.Length; i++)
            {
                if (vents[i] != null)
                    DrawWorldLabel(cam, vents[i].transform.position, i == nearest ? "VENT (nearest)" : "VENT");
            }

            if (!DirectorHighlights.IsPingActive || StartOfRound.Instance == null)
                return;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                // Dead players and the director are skipped, so only living survivors are
                // labelled.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.actualClientId == DirectorManager.DirectorClientId)
                    continue;
                float distance = Vector3.Distance(cam.transform.position, p.transform.position);
                // The label floats 2 m above the player, with the distance from the camera in
                // whole metres.
                DrawWorldLabel(cam, p.transform.position + Vector3.up * 2f, p.playerUsername + " " + distance.ToString("0") + " m");
            }
        }

        private static void DrawWorldLabel(Camera cam, Vector3 world, string text)
        {
            // The z value is the depth in front of the camera.
            Vector3 sp = cam.WorldToScreenPoint(world);
            // Points behind the camera would project mirrored.
            if (sp.z <= 0.1f)
                return;
            // Screen y counts from the bottom and GUI y from the top, so y is flipped; the 120×20
            // label is centred on the point.
            GUI.Label(new Rect(sp.x - 60f, Screen.height - sp.y - 10f, 120f, 20f), text);
        }

        private static void DrawToasts()
        {
            // Expired toasts are removed only here, so pruning happens only while OnGUI runs.
            _toasts.RemoveAll(t => Time.time > t.until);
            for (int i = 0; i < _toasts.Count; i++)
            {
                // Toasts stack upward in steps of 24 px, starting 160 px above the bottom; at a
                // height of 1080 the first sits at y 920 and the second at 896.
                GUI.Label(new Rect(Screen.width * 0.5f - 300f, Screen.height - 160f - 24f * i, 600f, 22f),
                    (_toasts[i].warning ? "(!) " : "") + _toasts[i].text);
            }
        }
    }
}
