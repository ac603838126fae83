// Stand-in for the game's world objects (HUDManager, Terminal, GameNetworkManager, SoundManager,
// BreakerBox, SteamValveHazard, Turret, Landmine, InteractTrigger, EntranceTeleport, Item,
// GrabbableObject, Shovel). Plain holders of the fields the plug-in reads and writes, and the
// methods it patches or calls, with the parameter names its patches bind to and a minimal body
// doing the game's obvious part (DisplayTip prints "[TIP] header: body").
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public AudioSource UIAudio;
    public AudioClip scanSFX;

    private void Awake() => Instance = this;

    /// <summary>
    /// This stub prints to the console and ignores isWarning, useSave and prefsKey; in the game,
    /// useSave together with prefsKey shows a tip only once per save.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        System.Console.WriteLine("[TIP] " + headerText + ": " + bodyText);
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>Leaves the session and closes the connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDisconnect()
    {
        NetworkManager.Singleton?.Shutdown();
        Debug.Log("[GAME] Disconnected.");
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioSource ambienceAudio;
    public LevelAmbienceLibrary currentLevelAmbience;

    private void Awake() => Instance = this;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;

    public void SetSwitchesOff()
    {
        isPowerOn = false;
    }
}

public class SteamValveHazard : NetworkBehaviour
{
    public bool valveHasBurst;
    public bool valveHasBeenRepaired;
    /// <summary>Times of day (0 to 1) at which the valve cracks and then bursts.</summary>
    public float valveCrackTime = 2f;
    /// <summary>
    /// normalizedTimeOfDay never goes past 1, so with the default of 2 a valve never bursts unless
    /// these times are set from outside; the game rolls these times itself.
    /// </summary>
    public float valveBurstTime = 2f;

    private void Update()
    {
        TimeOfDay tod = TimeOfDay.Instance;
        if (valveHasBurst || valveHasBeenRepaired || tod == null || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded) return;
        if (tod.normalizedTimeOfDay >= valveBurstTime)
        {
            valveHasBurst = true;
            Debug.Log("[GAME] A steam valve burst.");
        }
    }

    public void ResetValve()
    {
        valveHasBurst = false;
        valveHasBeenRepaired = false;
        valveCrackTime = 2f;
        valveBurstTime = 2f;
    }
}

public class Turret : NetworkBehaviour
{
    public float range = 30f;
    public PlayerControllerB targetPlayer;

    /// <summary>Looks for a player every frame.</summary>
    private void Update() => targetPlayer = CheckForPlayersInLineOfSight();

    /// <summary>The first living player within range, if any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) <= range)
                return p;
        return null;
    }
}

public class Landmine : NetworkBehaviour
{
    public bool mineActivated;
    public bool hasExploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (other != null && (other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>()) != null)
            mineActivated = true;
    }

    /// <summary>
    /// The game detonates an explosion that can hurt everyone nearby; this stub only deals 100
    /// damage to the player who steps off an armed mine.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider other)
    {
        PlayerControllerB player = other != null ? other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>() : null;
        if (player == null || !mineActivated) return;
        mineActivated = false;
        hasExploded = true;
        player.DamagePlayer(100, true, true, CauseOfDeath.Blast);
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public int timesInteracted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform) => timesInteracted++;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public bool isInElevator;
    public int scrapValue;
    public float fallTime = 1f;
    public PlayerControllerB playerHeldBy;
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    /// <summary>The force of the last hit landed.</summary>
    public int lastHitForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (!cancel) lastHitForce = shovelHitForce;
    }
}
