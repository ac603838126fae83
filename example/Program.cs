/*
 * Runs one peer of a networked game session, host or client, and drives it with text commands from
 * standard input. Main parses the arguments and builds a Program. The constructor builds the
 * World, starts the network, installs a connection callback, a named-message handler and an
 * after-update hook, loads the plug-in and runs the first frame. Run then feeds each line to
 * Execute, which calls Frame after most commands. Host-side game events travel to clients as named
 * messages that are replayed through Execute with typed false, so a client never forwards them
 * again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalDirector.Example
{
    /// <summary>
    /// The start: does the host program's part and no more. It builds the world, starts the
    /// network as host or client, loads the plug-in through the mod loader, then runs frames and
    /// reads one command a line from standard input until "quit" or the end of input.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The delta time each Frame hands to the engine loop, so "frames 60" advances about one
        /// simulated second.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Name of the named message carrying a command line from host to clients; both peers
        /// register and send under this same string.
        /// </summary>
        private const string GameEventMessage = "Example_GameEvent";

        private readonly bool _isHost;
        /// <summary>
        /// Left null by the constructor when the network fails to start, which Main turns into exit
        /// code 1.
        /// </summary>
        private readonly World _world;

        public static int Main(string[] args)
        {
            // Exit code 2 for a missing or unknown role; nothing is built in that case.
            if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
            {
                Console.WriteLine("usage: host|client [--port N] [--config DIR]");
                return 2;
            }
            bool isHost = args[0] == "host";
            int port = 7777;
            // The default directory depends on the role, e.g. "config-host", so two peers on one
            // machine keep separate plug-in settings.
            string config = "config-" + args[0];
            // Options are read in pairs, so a trailing option with no value is ignored, and an
            // unknown option is skipped together with the token after it. Example: "client --port
            // 9000" sets port 9000 and keeps "config-client".
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                // A non-numeric port throws here, outside Run's handler, and ends the program.
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--config") config = args[i + 1];
            }

            var program = new Program(isHost, port, config);
            if (program._world == null)
                return 1;
            program.Run(Console.In);
            // Run returns on "quit" or end of input; the null-conditional covers a missing
            // singleton.
            NetworkManager.Singleton?.Shutdown();
            return 0;
        }

        public Program(bool isHost, int port, string configDir)
        {
            _isHost = isHost;
            _world = new World(isHost);

            // Every prefab is registered before StartHost or StartClient, so spawned objects can
            // be matched by prefab on both peers.
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            foreach (GameObject prefab in _world.Prefabs)
                network.AddNetworkPrefab(prefab);
            if (!(isHost ? network.StartHost(port) : network.StartClient(port)))
            {
                Console.WriteLine("[example] could not " + (isHost ? "listen on" : "connect to") + " 127.0.0.1:" + port);
                _world = null;
                return;
            }
            // Spawns the scene objects World built; both processes build them in the same order,
            // which keeps their ids in step.
            network.SpawnSceneObjects();
            // The last level id the host announced to clients; the after-update hook compares
            // against it, and the connect callback sets it to -1 to force a fresh announcement on
            // the next frame.
            int routedLevel = _world.Round.currentLevelID;
            // Each player owns its own player object, so its moves reach the other peers.
            network.OnClientConnectedCallback += id =>
            {
                // Client ids 1 upward receive their own player object by index; id 0 stays with
                // the host, and ids past the player array are ignored.
                if (_isHost && id > 0 && id < (ulong)_world.Players.Length)
                    _world.Players[id].NetworkObject.ChangeOwnership(id);
                // A joining client loads the moon the server is on.
                routedLevel = -1;
            };
            // Game events raised on the host reach the clients, as the game's own RPCs would.
            network.CustomMessagingManager.RegisterNamedMessageHandler(GameEventMessage, (sender, reader) =>
            {
                // Reads the string Forward wrote. Only a client executes it, with typed false,
                // which stops it forwarding the line again and selects the client branches of
                // route and land.
                reader.ReadValueSafe(out string line);
                if (!_isHost) Execute(line, false);
            });

            // The game tells the clients when the server routes the ship, as ChangeLevelClientRpc would.
            EngineLoop.AfterUpdate += () =>
            {
                // Runs once per frame on the host only, and only when the level id differs from
                // the last announced one.
                if (!_isHost || _world.Round.currentLevelID == routedLevel) return;
                routedLevel = _world.Round.currentLevelID;
                // Sends the planet name's last word, e.g. "21 Assurance" gives "route Assurance",
                // which the client's route branch finds by substring.
                Forward("route " + _world.Round.currentLevel.PlanetName.Split(' ').Last());
            };

            // The config path is set before the plug-in loads, so its settings are read from the
            // per-role directory.
            BepInEx.Paths.ConfigPath = configDir;
            BepInEx.Bootstrap.Chainloader.LoadPlugin(typeof(Plugin));
            Console.WriteLine("[example] " + (isHost ? "host" : "client " + network.LocalClientId) + " ready on 127.0.0.1:" + port);
            // The first frame starts StartOfRound, and with it the plug-in's start hook.
            Frame();
        }

        /// <summary>One frame: the engine's messages, the coroutines, the network pump, then OnGUI.</summary>
        public static void Frame()
        {
            // Ticks the engine with the fixed delta, then draws the GUI, so "screen" shows what
            // this frame drew.
            EngineLoop.RunFrame(FrameSeconds);
            EngineLoop.RunGui();
        }

        public void Run(TextReader input)
        {
            string line;
            // A null line means end of input, which ends the loop like "quit".
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with "#" are skipped, so command scripts can
                // carry comments.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Echoes each command, so the output can be read next to the input.
                Console.WriteLine("> " + line);
                if (line == "quit")
                    return;
                // Parse errors, missing arguments (index out of range) and the ArgumentExceptions
                // thrown for unknown moons, monsters and actions print a message and reading
                // continues. Any other exception leaves Run.
                try
                {
                    Execute(line, true);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine("[example] bad argument: " + line);
                }
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same whatever the machine's locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads tokens 1 to 3 as x, y, z; fewer tokens throw IndexOutOfRangeException, which Run
        /// reports.
        /// </summary>
        private static Vector3 V(string[] a) => new Vector3(F(a[1]), F(a[2]), F(a[3]));
        /// <summary>
        /// Key names match ignoring case, so "space" and "Space" give the same key.
        /// </summary>
        private static Key K(string s) => (Key)Enum.Parse(typeof(Key), s, true);

        /// <summary>
        /// typed is true for input lines and false for lines replayed from the host. Commands that
        /// break out of the switch are followed by one Frame so their effect is processed; frames,
        /// sleep, screen, game, scroll-free lookups like these, click and unknown commands return
        /// without it.
        /// </summary>
        private void Execute(string line, bool typed)
        {
            // Repeated spaces give no empty tokens, so "tp  1 2 3" still reads x, y and z from
            // tokens 1 to 3.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            PlayerControllerB local = _world.Round.localPlayerController;
            switch (a[0])
            {
                case "frames":
                    // Zero or a negative count runs no frame.
                    for (int i = int.Parse(a[1]); i > 0; i--) Frame();
                    return;
                case "sleep":
                    // Frames run about every 15 ms of real time until the deadline, so the network
                    // pump delivers messages from the other process while waiting; for example
                    // "sleep 300" runs roughly twenty frames.
                    var until = DateTime.UtcNow.AddMilliseconds(int.Parse(a[1]));
                    while (DateTime.UtcNow < until)
                    {
                        Frame();
                        System.Threading.Thread.Sleep(15);
                    }
                    return;
                case "screen":
                    Console.WriteLine("--- screen ---");
                    // Items recorded by the last OnGUI; line breaks in their text are shown as " |
                    // " to keep one item per line.
                    foreach (GuiItem item in GUI.LastFrame)
                        Console.WriteLine(item.Kind + ": " + item.Text.Replace("\n", " | "));
                    Console.WriteLine("--------------");
                    return;
                case "game":
                    PrintGame();
                    return;
                // Input commands act on this process only and are never forwarded.
                case "press": Keyboard.current.Press(K(a[1])); break;
                case "hold": Keyboard.current.Hold(K(a[1])); break;
                case "release": Keyboard.current.Release(K(a[1])); break;
                case "scroll": Mouse.current.Scroll(F(a[1])); break;
                case "look":
                    Transform cam = local.gameplayCamera.transform;
                    // Aims the local camera from its own position at the given point.
                    cam.rotation = Quaternion.LookRotation(V(a) - cam.position);
                    break;
                case "tp":
                    // An optional fifth token picks a player by index, otherwise the local player
                    // moves. Example: "tp 0 -200 0 1" puts the client player inside, as -200 is
                    // below FacilityY / 2 = -100.
                    PlayerControllerB moved = a.Length > 4 ? _world.Players[int.Parse(a[4])] : local;
                    moved.transform.position = V(a);
                    // Below ground is inside the facility, as its entrances would tell the game.
                    moved.isInsideFactory = moved.transform.position.y < World.FacilityY / 2f;
                    break;
                // Token 1 is the player index and token 2 the action name; Act runs on this peer
                // only.
                case "act": Act(_world.Players[int.Parse(a[1])], a[2]); break;
                case "enemy": Enemy(a, typed); break;
                // Plays an audible noise at the given point through the round manager.
                case "noise": _world.RoundManager.PlayAudibleNoise(V(a)); break;
                case "click":
                    // The text after "click " is matched against the GUI, and one frame runs so
                    // OnGUI can consume it. A click still pending afterwards matched nothing, and
                    // it is cleared so a later frame cannot take it.
                    GUI.QueueClick(line.Substring(6));
                    Frame();
                    if (GUI.PendingClicks > 0)
                    {
                        GUI.ClearClicks();
                        Console.WriteLine("[example] nothing to click: " + line.Substring(6));
                    }
                    return;
                case "disconnect":
                    // Starts the game's own disconnect path on this peer.
                    _world.GameNetworkManager.StartDisconnect();
                    break;
                // These change shared game state, so GameEvent may pass them on to the clients.
                case "land": case "leave": case "hour": case "damage": case "kill": case "route": case "deadline": case "newquota": case "scrap":
                    GameEvent(a, typed);
                    break;
                default:
                    Console.WriteLine("[example] unknown command: " + a[0]);
                    return;
            }
            Frame();
        }

        /// <summary>What the game itself does on these events; the host passes each on to the clients.</summary>
        private void GameEvent(string[] a, bool typed)
        {
            // forward starts as the tokens rejoined with single spaces; land replaces it, and
            // scrap, route or an unchanged deadline or quota never send it.
            StartOfRound round = _world.Round;
            string forward = string.Join(" ", a);
            switch (a[0])
            {
                case "land":
                    // A client lands on the moon the host loaded.
                    if (a.Length > 1) SetLevel(int.Parse(a[1]));
                    // The host forwards "land <id>", e.g. "land 3", so a client first sets level 3
                    // and then starts the game on the same moon.
                    round.StartGame();
                    forward = "land " + round.currentLevelID;
                    break;
                case "leave":
                    // The ship first leaves and then has left, the order the game itself calls
                    // them in.
                    round.ShipLeave();
                    round.ShipHasLeft();
                    break;
                // Sets the in-game hour on TimeOfDay.
                case "hour": _world.Time.SetHour(int.Parse(a[1])); break;
                case "damage":
                    // Token 3 is an optional cause of death, parsed ignoring case; without it the
                    // cause is Unknown.
                    _world.Players[int.Parse(a[1])].DamagePlayer(int.Parse(a[2]), true, true, a.Length > 3 ? (CauseOfDeath)Enum.Parse(typeof(CauseOfDeath), a[3], true) : CauseOfDeath.Unknown);
                    break;
                // Kills the player by index with a zero vector.
                case "kill": _world.Players[int.Parse(a[1])].KillPlayer(Vector3.zero); break;
                case "route":
                    // The first moon whose planet name contains the argument, ignoring case, is
                    // taken; "route 71" picks "71 Rend", while "route 1" picks "11
                    // Experimentation", the first match.
                    SelectableLevel level = round.levels.FirstOrDefault(l => l.PlanetName.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? throw new ArgumentException("no such moon");
                    // The host asks the server RPC with its credits and the after-update hook
                    // later announces the change. A typed route on a client changes nothing; a
                    // replayed one sets the level directly.
                    if (_isHost) round.ChangeLevelServerRpc(level.levelID, _world.Terminal.groupCredits);
                    else if (!typed) SetLevel(level.levelID);
                    break;
                // A call that the host's patch skipped never reaches the clients.
                case "deadline":
                    // An unchanged timesFired after the call means it had no effect here, so the
                    // event returns before forwarding.
                    int fired = round.timesFired;
                    round.FirePlayersAfterDeadlineClientRpc();
                    if (round.timesFired == fired) return;
                    break;
                case "newquota":
                    // Same check with timesFulfilledQuota: no change, no forwarding.
                    int met = _world.Time.timesFulfilledQuota;
                    _world.Time.SetNewProfitQuota();
                    if (_world.Time.timesFulfilledQuota == met) return;
                    break;
                case "scrap":
                    if (!_isHost) { Console.WriteLine("[example] scrap is placed by the host"); return; }
                    // The absolute value, modulo the three scrap items, picks the prefab, while
                    // the raw number becomes the value. Example: "scrap 80" spawns a Gold bar (80
                    // % 3 = 2) worth 80.
                    Item item = _world.ScrapItems[Mathf.Abs(int.Parse(a[1])) % _world.ScrapItems.Length];
                    // Created one unit above the elevator and parented to it, so it lies in the
                    // ship.
                    GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, round.elevatorTransform.position + Vector3.up, Quaternion.identity, round.elevatorTransform);
                    GrabbableObject grab = go.GetComponent<GrabbableObject>();
                    grab.scrapValue = int.Parse(a[1]);
                    grab.isInShipRoom = true;
                    grab.isInElevator = true;
                    // Spawning replicates the item to the clients through the network, which is
                    // why scrap returns without a forwarded line.
                    go.GetComponent<NetworkObject>().Spawn();
                    return;
            }
            // Only typed host commands are forwarded, which keeps replayed lines from echoing
            // back; route is left to the after-update hook.
            if (typed && _isHost && a[0] != "scrap" && a[0] != "route")
                Forward(forward);
        }

        /// <summary>What the game calls when a player acts; each runs on the peer where it is typed.</summary>
        private static void Act(PlayerControllerB p, string action)
        {
            // An unknown action throws ArgumentException, which Run reports as a bad argument.
            switch (action)
            {
                case "step": p.PlayFootstepSound(); break;
                case "interact":
                    // The trigger the player aims at: here one within 3 m.
                    p.hoveringOverTrigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => Vector3.Distance(t.transform.position, p.transform.position) <= 3f);
                    // The trigger is the first one within 3 m in FindObjectsOfType order, not the
                    // closest, or null when none is near.
                    p.Interact_performed(default);
                    break;
                case "grab": p.BeginGrabObject(); break;
                // Uses the first Shovel in the player's slots; with none it throws, which Run
                // reports.
                case "swing": (p.ItemSlots.OfType<Shovel>().FirstOrDefault() ?? throw new ArgumentException("no shovel held")).HitShovel(); break;
                // Each mine less than 1 m away gets both messages through reflection, since they
                // are non-public, with the player's CharacterController as the collider.
                case "mine":
                    // The engine's physics: the player's collider enters a mine under its feet, then leaves it.
                    foreach (Landmine mine in UnityEngine.Object.FindObjectsOfType<Landmine>().Where(m => Vector3.Distance(m.transform.position, p.transform.position) < 1f))
                        foreach (string message in new[] { "OnTriggerEnter", "OnTriggerExit" })
                            typeof(Landmine).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mine, new object[] { p.thisController });
                    break;
                default: throw new ArgumentException("no such action");
            }
        }

        /// <summary>What a monster's AI and the game call on it; its death is passed on to the clients.</summary>
        private void Enemy(string[] a, bool typed)
        {
            // Matches "#<NetworkObjectId>" exactly or any substring of the enemy name ignoring
            // case, taking the first found; "enemy jest look" and "enemy #12 kill" both work.
            EnemyAI e = UnityEngine.Object.FindObjectsOfType<EnemyAI>().FirstOrDefault(x => a[1] == "#" + x.NetworkObjectId || x.enemyType.enemyName.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new ArgumentException("no such monster");
            switch (a[2])
            {
                case "look":
                    // Both line-of-sight results are stored, and "game" prints them as "sees".
                    e.seenPlayer = e.CheckLineOfSightForPlayer();
                    e.seenClosestPlayer = e.CheckLineOfSightForClosestPlayer();
                    break;
                // Token 3 is the player index whose controller is tested for the standard
                // collision conditions.
                case "touch": e.touchedPlayer = e.MeetsStandardPlayerCollisionConditions(_world.Players[int.Parse(a[3])].thisController); break;
                // Token 3 is the new owner's client id.
                case "owner": e.ChangeOwnershipOfEnemy(ulong.Parse(a[3])); break;
                case "kill":
                    e.KillEnemy();
                    // Forwarded by network id rather than name, so a client kills the same
                    // instance even when several share a name.
                    if (typed && _isHost) Forward("enemy #" + e.NetworkObjectId + " kill");
                    break;
                default: throw new ArgumentException("no such action");
            }
        }

        private static void Forward(string line)
        {
            // The temporary writer starts at 256 bytes and may grow to 4096; the using block
            // disposes it after sending.
            using (var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096))
            {
                writer.WriteValueSafe(line);
                // Sent reliably to every connected peer; without a running network nothing is
                // sent.
                NetworkManager.Singleton?.CustomMessagingManager?.SendNamedMessageToAll(GameEventMessage, writer, NetworkDelivery.Reliable);
            }
        }

        private void SetLevel(int levelId)
        {
            // Sets both level fields together; the id indexes Round.levels, so it must lie from 0
            // to 8.
            _world.Round.currentLevel = _world.Round.levels[levelId];
            _world.Round.currentLevelID = levelId;
        }

        private void PrintGame()
        {
            StartOfRound r = _world.Round;
            TimeOfDay t = _world.Time;
            // The flags are checked in order, so a leaving ship reads "leaving" even while it is
            // still marked landed.
            string phase = r.shipIsLeaving ? "leaving" : r.shipHasLanded ? "landed" : r.inShipPhase ? "orbit" : "landing";
            var sb = new StringBuilder();
            // The hour is whole hours elapsed plus 6; for example day time 150 with 60-second
            // hours prints hour 8.
            sb.AppendLine($"[GAME] moon {r.currentLevel.PlanetName} (id {r.currentLevelID}), ship {phase}, time {t.normalizedTimeOfDay:0.000}, hour {(int)(t.currentDayTime / t.lengthOfHours) + 6}");
            // Each moon appears by its planet name's last word with its current weather.
            sb.AppendLine("[GAME] weather " + string.Join(", ", r.levels.Select(l => l.PlanetName.Split(' ').Last() + "=" + l.currentWeather)));
            sb.AppendLine($"[GAME] quota {t.quotaFulfilled} / {t.profitQuota}, days left {t.daysUntilDeadline}, terminal credits {_world.Terminal.groupCredits}, power {(_world.RoundManager.powerOn ? "on" : "off")}");
            foreach (PlayerControllerB p in r.allPlayerScripts)
                sb.AppendLine($"[GAME] player {p.playerClientId} {p.playerUsername} pos {p.transform.position} health {p.health} speed {p.movementSpeed:0.00} dead {p.isPlayerDead} visible {p.thisPlayerModel.enabled} disableMoveInput {p.disableMoveInput} footsteps {p.footstepsPlayed} grabs {p.objectsGrabbed}");
            foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                sb.AppendLine($"[GAME] enemy #{e.NetworkObjectId} {e.enemyType.enemyName} pos {e.transform.position} destination {e.destination} target {(e.targetPlayer != null ? e.targetPlayer.playerUsername : "none")} owner {e.OwnerClientId} dead {e.isEnemyDead} sees {e.seenPlayer?.playerUsername ?? "none"}, {e.seenClosestPlayer?.playerUsername ?? "none"} touches {e.touchedPlayer?.playerUsername ?? "none"} heard {e.heardNoiseAt?.ToString() ?? "none"}");
            foreach (EnemyAINestSpawnObject n in UnityEngine.Object.FindObjectsOfType<EnemyAINestSpawnObject>())
                sb.AppendLine($"[GAME] nest {n.enemyType?.enemyName} pos {n.transform.position}");
            for (int i = 0; i < _world.RoundManager.allEnemyVents.Length; i++)
            {
                EnemyVent v = _world.RoundManager.allEnemyVents[i];
                sb.AppendLine($"[GAME] vent {i} pos {v.transform.position} occupied {v.occupied} open {v.ventIsOpen}");
            }
            foreach (SteamValveHazard v in UnityEngine.Object.FindObjectsOfType<SteamValveHazard>())
                sb.AppendLine($"[GAME] valve pos {v.transform.position} burst {v.valveHasBurst}");
            foreach (Turret tu in UnityEngine.Object.FindObjectsOfType<Turret>())
                sb.AppendLine($"[GAME] turret pos {tu.transform.position} target {tu.targetPlayer?.playerUsername ?? "none"}");
            foreach (Landmine m in UnityEngine.Object.FindObjectsOfType<Landmine>())
                sb.AppendLine($"[GAME] mine pos {m.transform.position} exploded {m.hasExploded}");
            foreach (InteractTrigger it in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                sb.AppendLine($"[GAME] trigger on {it.gameObject.name} interactions {it.timesInteracted}");
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                sb.AppendLine($"[GAME] item #{g.NetworkObjectId} {g.itemProperties.itemName} value {g.scrapValue} weight {g.itemProperties.weight:0.00} in ship {g.isInShipRoom}{(g is Shovel s ? " last hit force " + s.lastHitForce : "")}");
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                sb.AppendLine($"[GAME] light {l.gameObject.name} on {l.enabled}");
            // Overlays the plug-in draws (vent and monster/survivor highlights), with their colour.
            foreach (Renderer o in UnityEngine.Object.FindObjectsOfType<Renderer>().Where(o => o.gameObject.name.StartsWith("LethalDirector_")))
                sb.AppendLine($"[GAME] overlay {o.gameObject.name} on {o.transform.root.gameObject.name} shown {o.enabled} colour {o.sharedMaterial?.color}");
            // AudioSource.Played lists the clips played so far, and the line is printed only when
            // it is not empty.
            if (AudioSource.Played.Count > 0)
                sb.AppendLine("[GAME] sounds played " + string.Join(", ", AudioSource.Played));
            Console.Write(sb.ToString());
        }
    }
}
