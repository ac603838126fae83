// Stand-in for the game's own round classes (StartOfRound, RoundManager, TimeOfDay, SelectableLevel
// and the level data, LevelWeatherType, CauseOfDeath). Plain holders of the fields the plug-in
// reads and writes, and the methods it patches or calls, each with a minimal body doing the game's
// obvious part. Methods the plug-in patches are NoInlining, so the JIT does not inline them past
// the patches. ClientRpc/ServerRpc methods here run locally only: the example host forwards its
// game events to the clients itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[Serializable]
public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
}

[Serializable]
public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public AnimationCurve numberToSpawn;
}

[Serializable]
public class RandomAudioClip
{
    public AudioClip audioClip;
}

public class LevelAmbienceLibrary : ScriptableObject
{
    public AudioClip[] insideAmbience = new AudioClip[0];
    public RandomAudioClip[] insideAmbienceInsanity = new RandomAudioClip[0];
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public bool planetHasTime = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount;
    public int maxOutsideEnemyPowerCount;
    public int minScrap = 8;
    public int maxScrap = 12;
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public LevelAmbienceLibrary levelAmbienceClips;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipBounds;
    public Transform elevatorTransform;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public AllItemsList allItemsList;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public int livingPlayers;
    public bool allPlayersDead;
    public int randomMapSeed = 1;
    /// <summary>Times the crew was fired, so a host can tell the call ran.</summary>
    public int timesFired;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        inShipPhase = true;
        livingPlayers = allPlayerScripts.Length;
        SetPlanetsWeather();
    }

    /// <summary>The ship's lever: the server loads the routed moon; every peer then finishes it.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        allPlayersDead = false;
        livingPlayers = 0;
        foreach (PlayerControllerB p in allPlayerScripts) if (p != null && p.isPlayerControlled && !p.isPlayerDead) livingPlayers++;
        // Every peer moves on to the seed the server used, so all roll the same weather later.
        if (IsServer) RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        randomMapSeed++;
        RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
        shipHasLanded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipIsLeaving = true;
        HUDManager.Instance?.DisplayTip("SHIP", "The ship is leaving.");
    }

    /// <summary>The ship is back in orbit: monsters are unloaded, the dead revived, the weather rolled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        RoundManager.Instance?.UnloadLevel();
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null) continue;
            p.isPlayerDead = false;
            p.health = 100;
            if (playerSpawnPositions.Length > 0) p.transform.position = playerSpawnPositions[(int)p.playerClientId % playerSpawnPositions.Length].position;
        }
        allPlayersDead = false;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.OnDayEnded();
        SetPlanetsWeather();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        HUDManager.Instance?.DisplayTip("SHIP", leavingOnMidnight ? "Midnight: the autopilot takes the ship away." : "Everyone is dead: the autopilot takes the ship away.", true);
        StartCoroutine(LeaveAfterDelay());
    }

    private IEnumerator LeaveAfterDelay()
    {
        ShipLeave();
        yield return new WaitForSeconds(2f);
        ShipHasLeft();
    }

    /// <summary>Rolls each moon's weather from its list (or none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather()
    {
        var rng = new System.Random(randomMapSeed);
        foreach (SelectableLevel level in levels)
        {
            if (level == null) continue;
            level.currentWeather = LevelWeatherType.None;
            if (level.randomWeathers.Length > 0 && rng.NextDouble() < 0.5)
                level.currentWeather = level.randomWeathers[rng.Next(level.randomWeathers.Length)].weatherType;
        }
    }

    /// <summary>The terminal's route: switches the current moon and sets the group credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        foreach (SelectableLevel level in levels)
        {
            if (level == null || level.levelID != levelID) continue;
            currentLevel = level;
            currentLevelID = levelID;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
            Debug.Log("[GAME] Routed to " + level.PlanetName + ".");
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats = null, bool abridgedVersion = false)
    {
        timesFired++;
        HUDManager.Instance?.DisplayTip("FIRED", "The crew missed the deadline and is fired.", true);
        TimeOfDay.Instance?.ResetQuota();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new List<EnemyAINestSpawnObject>();
    public bool powerOn = true;
    public int currentHour;

    private void Awake() => Instance = this;

    /// <summary>Server: loads the moon and starts its spawn passes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        powerOn = true;
        foreach (BreakerBox box in UnityEngine.Object.FindObjectsOfType<BreakerBox>()) box.isPowerOn = true;
        currentHour = -1;
        SpawnScrapInLevel();
        SpawnMapObjects();
    }

    /// <summary>Server, on the moon: the game's own spawn passes run once every in-game hour.</summary>
    private void Update()
    {
        StartOfRound sor = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        if (!IsServer || sor == null || time == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        int hour = (int)(time.currentDayTime / time.lengthOfHours);
        if (hour == currentHour) return;
        currentHour = hour;
        PlotOutEnemiesForNextHour();
        SpawnDaytimeEnemiesOutside();
        SpawnEnemiesOutside();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        if (StartOfRound.Instance != null) currentLevel = StartOfRound.Instance.currentLevel;
    }

    /// <summary>The game's own inside spawns: one native monster through a free vent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlotOutEnemiesForNextHour()
    {
        EnemyVent vent = Array.Find(allEnemyVents, v => v != null && !v.occupied);
        if (currentLevel == null || vent == null || currentLevel.Enemies.Count == 0) return;
        // Always the first entry of Enemies, placed at the first free vent; rarity and
        // maxEnemyPowerCount play no part in this stub, unlike the game, which picks monsters by
        // weighted rarity within the moon's power limit.
        SpawnEnemy(currentLevel.Enemies[0].enemyType, vent.floorNode != null ? vent.floorNode.position : vent.transform.position, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside()
    {
        if (currentLevel == null || currentLevel.OutsideEnemies.Count == 0 || outsideAINodes.Length == 0) return;
        // Always the first outside entry at the first outside node, with no rarity weighting or
        // outside power limit, unlike the game.
        SpawnEnemy(currentLevel.OutsideEnemies[0].enemyType, outsideAINodes[0].transform.position, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside()
    {
        if (currentLevel == null || currentLevel.DaytimeEnemies.Count == 0 || outsideAINodes.Length == 0) return;
        SpawnEnemy(currentLevel.DaytimeEnemies[0].enemyType, outsideAINodes[0].transform.position, true);
    }

    private void SpawnEnemy(EnemyType type, Vector3 position, bool outside)
    {
        if (type?.enemyPrefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(type.enemyPrefab, position, Quaternion.identity);
        go.GetComponent<NetworkObject>()?.Spawn(true);
        EnemyAI ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
    }

    /// <summary>Scrap spawn pass: the count it would place, from the moon's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        // Only logs the moon's range; no scrap is placed in this stub, unlike the game, which
        // spawns scrap items in the facility.
        if (currentLevel != null) Debug.Log("[GAME] Scrap spawns: " + currentLevel.minScrap + " to " + currentLevel.maxScrap + ".");
    }

    /// <summary>Map hazard pass: the count of each object, from its curve.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMapObjects()
    {
        if (currentLevel == null) return;
        // Each curve is read at 1 and logged, and nothing is instantiated in this stub, unlike the
        // game, which places the hazards in the level.
        foreach (SpawnableMapObject so in currentLevel.spawnableMapObjects)
            if (so?.numberToSpawn != null) Debug.Log("[GAME] Map objects " + (so.prefabToSpawn != null ? so.prefabToSpawn.name : "?") + ": " + so.numberToSpawn.Evaluate(1f).ToString("0.##") + ".");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness);
    }

    public void SwitchPower(bool on)
    {
        powerOn = on;
        Debug.Log("[GAME] Facility power " + (on ? "on" : "off") + ".");
    }

    /// <summary>Leaving the moon: every spawned monster and nest is despawned.</summary>
    public void UnloadLevel()
    {
        foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
        {
            NetworkObject no = enemy.GetComponent<NetworkObject>();
            if (no != null && no.IsSpawned) no.Despawn(true); else UnityEngine.Object.Destroy(enemy.gameObject);
        }
        foreach (EnemyAINestSpawnObject nest in UnityEngine.Object.FindObjectsOfType<EnemyAINestSpawnObject>())
        {
            NetworkObject no = nest.GetComponent<NetworkObject>();
            if (no != null && no.IsSpawned) no.Despawn(true); else UnityEngine.Object.Destroy(nest.gameObject);
        }
        SpawnedEnemies.Clear();
        enemyNestSpawnObjects.Clear();
        foreach (EnemyVent vent in allEnemyVents) { vent.occupied = false; vent.ventIsOpen = false; }
        foreach (SteamValveHazard valve in UnityEngine.Object.FindObjectsOfType<SteamValveHazard>()) valve.ResetValve();
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float currentDayTime;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public float lengthOfHours = 100f;
    public float totalTime = 1800f;
    public float globalTimeSpeedMultiplier = 1f;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public float timeUntilDeadline = 1800f * 4;
    /// <summary>Days left before the deadline, worked out of timeUntilDeadline, which holds one day more.</summary>
    public int daysUntilDeadline => Mathf.Max(0, (int)(timeUntilDeadline / totalTime) - 1);
    public float meteorShowerAtTime = -1f;
    public bool meteorShowerActive;
    public bool meteorShowerOccurred;
    public string quotaText = "";

    private void Awake() => Instance = this;

    /// <summary>Runs the clock while the ship is on the moon, and starts a scheduled meteor shower.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        normalizedTimeOfDay = currentDayTime / totalTime;
        if (!meteorShowerOccurred && meteorShowerAtTime >= 0f && normalizedTimeOfDay >= meteorShowerAtTime)
        {
            meteorShowerOccurred = true;
            meteorShowerActive = true;
            HUDManager.Instance?.DisplayTip("METEOR SHOWER", "Meteors are falling!", true);
        }
    }

    /// <summary>Sets the clock to an hour of the day (6 AM is the start).</summary>
    public void SetHour(int hour)
    {
        currentDayTime = Mathf.Clamp((hour - 6) * lengthOfHours, 0f, totalTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
    }

    public void OnDayEnded()
    {
        currentDayTime = 0f;
        normalizedTimeOfDay = 0f;
        meteorShowerActive = false;
        meteorShowerOccurred = false;
        meteorShowerAtTime = -1f;
        timeUntilDeadline = Mathf.Max(0f, timeUntilDeadline - totalTime);
    }

    /// <summary>The quota is met: a higher one is set, the surplus carries over, the days reset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = Mathf.Max(0, quotaFulfilled - profitQuota);
        // A fixed step in this stub, with no random part, unlike the game: from the starting 130,
        // the first fulfilment gives 130 + 100 + 50 × 1 = 280, and the second gives 280 + 200 =
        // 480.
        profitQuota += 100 + 50 * timesFulfilledQuota;
        ResetDeadline();
        HUDManager.Instance?.DisplayTip("NEW QUOTA", "Next quota: " + profitQuota + ".");
    }

    public void ResetQuota()
    {
        timesFulfilledQuota = 0;
        quotaFulfilled = 0;
        profitQuota = 130;
        ResetDeadline();
    }

    private void ResetDeadline()
    {
        timeUntilDeadline = totalTime * 4;
        UpdateProfitQuotaCurrentTime();
    }

    public void UpdateProfitQuotaCurrentTime()
    {
        quotaText = "PROFIT QUOTA: " + quotaFulfilled + " / " + profitQuota;
    }
}
