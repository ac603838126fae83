/*
 * Builds the objects the game scene would hold, from system components and enemy types to moons,
 * items, the surface, the facility and two players, and keeps references Program reads. Order
 * matters: BuildMoons looks enemy types up in _enemies, so BuildEnemyTypes runs first, and
 * BuildPlayers reads the spawn points BuildOutside sets. Every prefab passes through AddNetwork
 * into Prefabs, which Program registers with the NetworkManager before starting. Both peers run
 * the same construction, so their scene objects line up.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalDirector.Example
{
    /// <summary>
    /// The small world the game would load: nine moons, their monsters (an Old Bird with a nest
    /// among them), a facility under the surface with vents, valves, a breaker box, a turret and
    /// a mine, the ship with its items, a terminal with its interact trigger and two players.
    /// Every process builds it the same way, in the same order, so scene network ids match.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Top of the facility floor; Program treats any position below half of it (-100) as inside
        /// the facility.
        /// </summary>
        public const float FacilityY = -200f;

        /// <summary>
        /// Prefabs carrying a NetworkObject, in creation order.
        /// </summary>
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public StartOfRound Round;
        public RoundManager RoundManager;
        public TimeOfDay Time;
        public Terminal Terminal;
        public GameNetworkManager GameNetworkManager;
        public PlayerControllerB[] Players;
        public Item[] ScrapItems;

        /// <summary>
        /// One mesh shared by enemy bodies, vent meshes and player models.
        /// </summary>
        private readonly Mesh _mesh = new Mesh { name = "Mesh" };
        /// <summary>
        /// Enemy types by name; a name missing from this dictionary throws when a moon or the nest
        /// looks it up.
        /// </summary>
        private readonly Dictionary<string, EnemyType> _enemies = new Dictionary<string, EnemyType>();

        public World(bool isHost)
        {
            GameObject systems = new GameObject("Systems");
            Round = systems.AddComponent<StartOfRound>();
            RoundManager = systems.AddComponent<RoundManager>();
            Time = systems.AddComponent<TimeOfDay>();
            GameNetworkManager = systems.AddComponent<GameNetworkManager>();
            HUDManager hud = systems.AddComponent<HUDManager>();
            hud.UIAudio = systems.AddComponent<AudioSource>();
            hud.scanSFX = new AudioClip { name = "Scan" };
            SoundManager sound = systems.AddComponent<SoundManager>();
            sound.ambienceAudio = systems.AddComponent<AudioSource>();
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            // Starting credits, which a host route passes to ChangeLevelServerRpc.
            Terminal.groupCredits = 250;
            // The terminal's trigger is one that "act <n> interact" can find when a player is
            // within 3 m of it.
            Terminal.gameObject.AddComponent<InteractTrigger>();

            // Enemy types come before the moons that refer to them, and the moons before anything
            // that reads the current level.
            BuildEnemyTypes();
            Round.levels = BuildMoons();
            Round.currentLevel = Round.levels[0];
            Round.currentLevelID = 0;
            Round.allItemsList = BuildItems();
            BuildOutside();
            BuildFacility();
            BuildPlayers(isHost);
        }

        // ------------------------------------------------------------ monsters and moons

        private void BuildEnemyTypes()
        {
            // Ten inside types; Flowerman, Spring and Jester have power 3, the rest 1.
            foreach (string name in new[] { "Hoarding bug", "Centipede", "Bunker Spider", "Puffer", "Flowerman", "Spring", "Jester", "Nutcracker", "Blob", "Butler" })
                AddEnemyType(name, name == "Flowerman" || name == "Spring" || name == "Jester" ? 3f : 1f, false);
            // RadMech is built as an outside type so the nest and the last two moons can refer to
            // it; Baboon hawk has power 0.5, the rest 3.
            foreach (string name in new[] { "MouthDog", "ForestGiant", "Earth Leviathan", "Baboon hawk", "RadMech" })
                AddEnemyType(name, name == "Baboon hawk" ? 0.5f : 3f, true);
            foreach (string name in new[] { "Manticoil", "Red Locust Bees" })
                AddEnemyType(name, 1f, true).isDaytimeEnemy = true;

            // The Old Bird rests in a nest until it wakes.
            GameObject nest = GameObject.CreatePrefab("OldBirdNest");
            // The nest and the RadMech type refer to each other: the nest holds the type, the type
            // holds the nest prefab.
            nest.AddComponent<EnemyAINestSpawnObject>().enemyType = _enemies["RadMech"];
            AddNetwork(nest, "OldBirdNest");
            _enemies["RadMech"].nestSpawnPrefab = nest;
        }

        /// <summary>
        /// Creates the type, its prefab with AI and NavMeshAgent, and a child body on the Enemies
        /// layer. A repeated name replaces the dictionary entry but adds a second prefab.
        /// </summary>
        private EnemyType AddEnemyType(string name, float power, bool outside)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = name;
            type.enemyName = name;
            type.PowerLevel = power;
            type.isOutsideEnemy = outside;

            GameObject prefab = GameObject.CreatePrefab(name);
            EnemyAI ai = prefab.AddComponent<EnemyAI>();
            ai.enemyType = type;
            ai.isOutside = outside;
            ai.agent = prefab.AddComponent<NavMeshAgent>();
            GameObject body = new GameObject("Body");
            body.transform.SetParent(prefab.transform, false);
            body.layer = LayerMask.NameToLayer("Enemies");
            body.AddComponent<MeshFilter>().sharedMesh = _mesh;
            // Bounds centred one unit up with height 2 span the body from its feet to two units
            // above them.
            body.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.up, new Vector3(1f, 2f, 1f));
            AddNetwork(prefab, name);
            type.enemyPrefab = prefab;
            _enemies[name] = type;
            return type;
        }

        private SelectableLevel[] BuildMoons()
        {
            string[] names = { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend", "Titan", "Artifice" };
            string[] inside = { "Hoarding bug", "Centipede", "Bunker Spider", "Puffer", "Flowerman", "Spring", "Jester", "Nutcracker", "Blob", "Butler" };
            string[] outside = { "MouthDog", "ForestGiant", "Earth Leviathan", "Baboon hawk" };
            LevelWeatherType[][] weathers =
            {
                new[] { LevelWeatherType.Rainy, LevelWeatherType.Foggy },
                new[] { LevelWeatherType.Stormy, LevelWeatherType.Eclipsed },
                new[] { LevelWeatherType.Flooded, LevelWeatherType.Foggy }
            };
            // One ambience library is shared by every moon.
            var ambience = ScriptableObject.CreateInstance<LevelAmbienceLibrary>();
            ambience.insideAmbience = new[] { new AudioClip { name = "Ambience drip" }, new AudioClip { name = "Ambience hum" } };
            ambience.insideAmbienceInsanity = new[] { new RandomAudioClip { audioClip = new AudioClip { name = "Ambience whisper" } } };
            GameObject turret = GameObject.CreatePrefab("TurretContainer");
            GameObject mine = GameObject.CreatePrefab("Landmine");

            var levels = new SelectableLevel[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.name = names[i];
                // Number and name, e.g. i = 0 gives "11 Experimentation" and i = 8 gives "91
                // Artifice"; Program uses the last word.
                level.PlanetName = (i + 1) * 10 + 1 + " " + names[i];
                level.levelID = i;
                // Later moons are stronger: more power, so more director credits.
                level.maxEnemyPowerCount = 4 + i;
                // Outside power grows by 2 a moon: 6 on the first, 22 on the last.
                level.maxOutsideEnemyPowerCount = 6 + 2 * i;
                // Weather sets cycle every three moons, so moons 0, 3 and 6 share rainy and foggy.
                level.randomWeathers = System.Array.ConvertAll(weathers[i % weathers.Length], w => new RandomWeatherWithVariables { weatherType = w });
                int[] rarity = { 50, 30, 15, 5 };
                for (int k = 0; k < 4; k++)
                    level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = _enemies[inside[(i + k) % inside.Length]], rarity = rarity[k] });
                // Two outside monsters at 70 and 30, picked by i and i + 1 modulo four.
                level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = _enemies[outside[i % outside.Length]], rarity = 70 });
                level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = _enemies[outside[(i + 1) % outside.Length]], rarity = 30 });
                // The Old Bird is native on the last two moons only.
                if (i >= names.Length - 2)
                    level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = _enemies["RadMech"], rarity = 20 });
                // Even moons have Manticoil by day, odd ones Red Locust Bees.
                level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = _enemies[i % 2 == 0 ? "Manticoil" : "Red Locust Bees"], rarity = 50 });
                level.levelAmbienceClips = ambience;
                // The turret and mine counts follow curves from 1 to 3 and from 2 to 6 across the
                // curve's input range from 0 to 1.
                level.spawnableMapObjects = new[]
                {
                    new SpawnableMapObject { prefabToSpawn = turret, numberToSpawn = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 3f)) },
                    new SpawnableMapObject { prefabToSpawn = mine, numberToSpawn = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(1f, 6f)) }
                };
                levels[i] = level;
            }
            return levels;
        }

        // ------------------------------------------------------------ items

        private AllItemsList BuildItems()
        {
            var list = ScriptableObject.CreateInstance<AllItemsList>();
            // Six ordinary items, each weighing 1.1.
            foreach (string name in new[] { "Shotgun", "Ammo", "Jetpack", "Stun grenade", "Shovel", "Pro-flashlight" })
                list.itemsList.Add(AddItem(name, false, 1.1f));
            // Program's scrap command indexes this array modulo three, so the order picks which
            // item each value gives.
            ScrapItems = new[] { AddItem("Large axle", true, 1.16f), AddItem("Brass bell", true, 1.25f), AddItem("Gold bar", true, 1.77f) };
            list.itemsList.AddRange(ScrapItems);
            return list;
        }

        private Item AddItem(string name, bool scrap, float weight)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = name;
            item.isScrap = scrap;
            item.weight = weight;
            GameObject prefab = GameObject.CreatePrefab(name);
            // Only the shovel gets a Shovel component, which "act swing" needs and "game" prints a
            // last hit force for.
            GrabbableObject grab = name == "Shovel" ? prefab.AddComponent<Shovel>() : prefab.AddComponent<GrabbableObject>();
            grab.itemProperties = item;
            AddNetwork(prefab, name);
            item.spawnPrefab = prefab;
            return item;
        }

        private void AddNetwork(GameObject prefab, string name)
        {
            // The prefab name is set on its NetworkObject before the prefab joins Prefabs.
            prefab.AddComponent<NetworkObject>().PrefabName = name;
            Prefabs.Add(prefab);
        }

        // ------------------------------------------------------------ places

        private static GameObject Place(string name, Vector3 position, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        /// <summary>A walkable slab whose top is at the given height, with a collider the aim ray hits.</summary>
        private static void Ground(string name, float top, float size, string layer)
        {
            // The unit-high box is centred half a unit below the top, e.g. the facility floor top
            // at -200 puts its centre at -200.5.
            GameObject go = Place(name, new Vector3(0f, top - 0.5f, 0f));
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<BoxCollider>().size = new Vector3(size, 1f, size);
            // The same box is added to the NavMesh surfaces, so agents can walk on it.
            NavMesh.Surfaces.Add(new Bounds(go.transform.position, new Vector3(size, 1f, size)));
        }

        private void BuildOutside()
        {
            Ground("Terrain", 0f, 600f, "Terrain");

            GameObject ship = Place("Ship", Vector3.zero);
            Round.elevatorTransform = ship.transform;
            // A trigger box 12 by 4 by 8, centred 2 up, marks the ship's room.
            BoxCollider bounds = Place("ShipBounds", new Vector3(0f, 2f, 0f), ship.transform).AddComponent<BoxCollider>();
            bounds.size = new Vector3(12f, 4f, 8f);
            bounds.isTrigger = true;
            Round.shipBounds = bounds;
            // Four spawn points around the ship; BuildPlayers uses the first two.
            Round.playerSpawnPositions = new[]
            {
                Place("Spawn0", new Vector3(-1f, 0f, 1f), ship.transform).transform,
                Place("Spawn1", new Vector3(1f, 0f, 1f), ship.transform).transform,
                Place("Spawn2", new Vector3(-1f, 0f, -1f), ship.transform).transform,
                Place("Spawn3", new Vector3(1f, 0f, -1f), ship.transform).transform
            };

            // Outside AI nodes: one near the ship, the others far from it (two of them 14 m apart).
            Vector3[] nodes = { new Vector3(8f, 0f, 8f), new Vector3(60f, 0f, 0f), new Vector3(70f, 0f, 10f), new Vector3(0f, 0f, 80f), new Vector3(-70f, 0f, 20f), new Vector3(30f, 0f, -90f), new Vector3(-90f, 0f, -60f) };
            var nodeObjects = new List<GameObject>();
            foreach (Vector3 p in nodes)
            {
                GameObject node = Place("OutsideAINode", p);
                // Each node is tagged as an outside AI node and stored in
                // RoundManager.outsideAINodes.
                node.tag = "OutsideAINode";
                nodeObjects.Add(node);
            }
            RoundManager.outsideAINodes = nodeObjects.ToArray();

            // The surface entrance stands above the inside one at the same x and z, which are 50 m
            // down the negative z axis.
            EntranceTeleport main = Place("MainEntrance", new Vector3(0f, 0f, -50f)).AddComponent<EntranceTeleport>();
            main.isEntranceToBuilding = true;
        }

        private void BuildFacility()
        {
            Ground("FacilityFloor", FacilityY, 200f, "Room");

            EntranceTeleport inside = Place("EntranceInside", new Vector3(0f, FacilityY, -50f)).AddComponent<EntranceTeleport>();
            // The inside entrance point lies 2 m further along z.
            inside.entrancePoint = Place("EntrancePoint", new Vector3(0f, FacilityY, -48f), inside.transform).transform;

            var vents = new List<EnemyVent>();
            // Four vents 30 m from the facility centre, each with a floor node 2 m along z.
            Vector3[] ventSpots = { new Vector3(-30f, FacilityY, 0f), new Vector3(0f, FacilityY, 30f), new Vector3(30f, FacilityY, 0f), new Vector3(0f, FacilityY, -30f) };
            foreach (Vector3 p in ventSpots)
            {
                GameObject go = Place("EnemyVent", p);
                EnemyVent vent = go.AddComponent<EnemyVent>();
                vent.ventAnimator = go.AddComponent<Animator>();
                vent.floorNode = Place("FloorNode", p + new Vector3(0f, 0f, 2f), go.transform).transform;
                GameObject mesh = Place("VentMesh", p, go.transform);
                mesh.AddComponent<MeshFilter>().sharedMesh = _mesh;
                mesh.AddComponent<MeshRenderer>();
                vents.Add(vent);
            }
            RoundManager.allEnemyVents = vents.ToArray();

            // Five valves 1 m above the floor, 5 m apart from z 10 to 30.
            for (int i = 0; i < 5; i++)
                Place("SteamValve", new Vector3(-10f, FacilityY + 1f, 10f + 5f * i)).AddComponent<SteamValveHazard>();
            Place("BreakerBox", new Vector3(40f, FacilityY + 1f, 40f)).AddComponent<BreakerBox>();
            Place("Turret", new Vector3(20f, FacilityY, -20f)).AddComponent<Turret>();
            GameObject mine = Place("Landmine", new Vector3(-20f, FacilityY, -20f));
            mine.AddComponent<Landmine>();
            // The mine's collider is a trigger, the kind "act <n> mine" imitates entering and
            // leaving.
            mine.AddComponent<BoxCollider>().isTrigger = true;
        }

        private void BuildPlayers(bool isHost)
        {
            // Index equals client id, host 0 and client 1, matching the ownership Program hands
            // out on connect.
            string[] names = { "Host", "Client" };
            Players = new PlayerControllerB[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go = Place(names[i], Round.playerSpawnPositions[i].position);
                go.layer = LayerMask.NameToLayer("Player");
                PlayerControllerB p = go.AddComponent<PlayerControllerB>();
                go.AddComponent<NetworkObject>();
                p.playerUsername = names[i];
                p.actualClientId = (ulong)i;
                p.playerClientId = (ulong)i;
                p.isPlayerControlled = true;
                p.isInHangarShipRoom = true;
                p.thisController = go.AddComponent<CharacterController>();
                p.quickMenuManager = go.AddComponent<QuickMenuManager>();
                p.currentVoiceChatAudioSource = go.AddComponent<AudioSource>();
                p.gameplayCamera = Place("Camera", go.transform.position + Vector3.up * 1.6f, go.transform).AddComponent<Camera>();
                GameObject model = Place("Model", go.transform.position, go.transform);
                p.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
                p.thisPlayerModel.sharedMesh = _mesh;
                p.thisPlayerModel.localBounds = new Bounds(Vector3.up, new Vector3(0.8f, 2f, 0.8f));
                p.usernameCanvas = Place("Username", go.transform.position + Vector3.up * 2.2f, go.transform).AddComponent<Canvas>();
                p.cursorIcon = go.AddComponent<Canvas>();
                p.cursorTip = go.AddComponent<TextLabel>();
                Players[i] = p;
            }
            Round.allPlayerScripts = Players;
            // The host controls player 0 and a client player 1.
            Round.localPlayerController = Players[isHost ? 0 : 1];
            // Only the local player's camera renders.
            for (int i = 0; i < Players.Length; i++)
                Players[i].gameplayCamera.enabled = Players[i] == Round.localPlayerController;
        }
    }
}
