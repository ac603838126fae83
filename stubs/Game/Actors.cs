// Stand-in for the game's players and monsters (GameNetcodeStuff.PlayerControllerB, EnemyAI,
// EnemyType, EnemyVent, EnemyAINestSpawnObject). Plain holders of the fields the plug-in reads and
// writes, and the methods it patches or calls, with the parameter names its patches bind to and a
// minimal body doing the game's obvious part: damage lowers health, a kill marks the player dead,
// a monster targets the nearest targetable player and walks to its destination.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public float sprintMeter = 1f;
        public bool isExhausted;
        public float insanityLevel;
        public float drunkness;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public bool isUnderwater;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool isTypingChat;
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public float movementSpeed = 4.6f;
        public float carryWeight = 1f;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public Canvas usernameCanvas;
        public AudioSource currentVoiceChatAudioSource;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public InteractTrigger hoveringOverTrigger;
        public Behaviour cursorIcon;
        public TextLabel cursorTip;
        /// <summary>Footsteps played, counted so a host can show them.</summary>
        public int footstepsPlayed;
        /// <summary>Objects this player picked up.</summary>
        public int objectsGrabbed;

        /// <summary>
        /// Unlike the game's KillPlayer, which also drops the held items and leaves a body, this
        /// stub only marks the player dead, sets health to 0, logs the cause and lowers
        /// StartOfRound.livingPlayers by one (never below 0); spawnBody and positionOffset are
        /// ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            Debug.Log("[GAME] " + playerUsername + " died (" + causeOfDeath + ").");
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            sor.livingPlayers = Mathf.Max(0, sor.livingPlayers - 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepSound() => footstepsPlayed++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (hoveringOverTrigger != null) hoveringOverTrigger.Interact(transform);
        }

        /// <summary>Grabs what the player reaches for: here the nearest free item within 3 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            GrabbableObject item = null;
            float reach = 3f;
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                float d = Vector3.Distance(g.transform.position, transform.position);
                if (!g.isHeld && d <= reach) { reach = d; item = g; }
            }
            if (item != null) GrabObjectClientRpc(true, item.NetworkObjectId);
        }

        /// <summary>The grabbed item goes into the first free slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, ulong grabbedObjectId)
        {
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (!grabValidated || slot < 0 || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(grabbedObjectId, out NetworkObject no)) return;
            GrabbableObject item = no.GetComponent<GrabbableObject>();
            item.isHeld = true;
            item.playerHeldBy = this;
            ItemSlots[slot] = item;
            objectsGrabbed++;
        }

        /// <summary>
        /// withRotation and rot are ignored here, so only the position changes; in the game,
        /// withRotation also turns the player.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (enableController && thisController != null) thisController.enabled = true;
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

/// <summary>A text element of the HUD.</summary>
public class TextLabel : Behaviour
{
    public string text { get; set; } = "";
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public GameObject nestSpawnPrefab;
    public float PowerLevel = 1f;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public NavMeshAgent agent;
    public float sightRange = 30f;
    /// <summary>Where the last noise it heard came from, if any.</summary>
    public Vector3? heardNoiseAt;
    /// <summary>The players its AI's last sight checks (any player, closest player) and touch check found.</summary>
    public PlayerControllerB seenPlayer, seenClosestPlayer, touchedPlayer;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        destination = transform.position;
    }

    /// <summary>On the owner: targets the nearest targetable player in sight and walks toward it or its destination.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner) return;
        if (TargetClosestPlayer(1.5f, false, 70f) && targetPlayer != null)
            SetMovingTowardsTargetPlayer(targetPlayer);
        if (movingTowardsTargetPlayer && targetPlayer != null)
            destination = targetPlayer.transform.position;
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh && (agent.destination - destination).sqrMagnitude > 0.01f)
            agent.SetDestination(destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>
    /// requireLineOfSight and cannotBeNearShip are ignored in this stub: it returns the nearest
    /// targetable player by straight distance, with no raycast, as long as that player's inside or
    /// outside state matches the monster's.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(p, cannotBeInShip)) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    /// <summary>
    /// width and proximityAwareness are ignored here, unlike in the game, where they bound a view
    /// angle and a near-awareness radius and walls block sight; this stub returns the first
    /// targetable player in allPlayerScripts within range, not the nearest one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            if (PlayerIsTargetable(p) && Vector3.Distance(transform.position, p.transform.position) <= range) return p;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB p = GetClosestPlayer(true);
        return p != null && Vector3.Distance(transform.position, p.transform.position) <= range ? p : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || other == null) return null;
        PlayerControllerB p = other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>();
        return p != null && PlayerIsTargetable(p, false, overrideIsInsideFactoryCheck) ? p : null;
    }

    /// <summary>
    /// bufferDistance, requireLineOfSight and viewWidth have no effect in this stub; the only limit
    /// is sightRange (30 by default), so any targetable player who is closest and within 30 m
    /// becomes the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        PlayerControllerB closest = GetClosestPlayer(requireLineOfSight);
        targetPlayer = closest != null && Vector3.Distance(transform.position, closest.transform.position) <= sightRange ? closest : null;
        return targetPlayer != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (NetworkObject != null && NetworkObject.IsSpawned && (NetworkManager.Singleton?.IsServer ?? false))
            NetworkObject.ChangeOwnership(newOwnerClientId);
    }

    public void DetectNoise(Vector3 noisePosition, float noiseLoudness) => heardNoiseAt = noisePosition;

    public void KillEnemy()
    {
        isEnemyDead = true;
        if (agent != null) agent.ResetPath();
    }
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public bool ventIsOpen;
    public bool isPlayingAudio;
    public EnemyType enemyType;
    public int enemyTypeIndex;
    public float spawnTime;
    public Transform floorNode;
    public Animator ventAnimator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncVentSpawnTimeClientRpc(int time, int enemyIndex)
    {
        spawnTime = time;
        enemyTypeIndex = enemyIndex;
        occupied = true;
        isPlayingAudio = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenVentClientRpc()
    {
        ventIsOpen = true;
        isPlayingAudio = false;
        if (ventAnimator != null) ventAnimator.SetBool("openVent", true);
    }
}

/// <summary>A spot on the moon where a monster rests before it wakes (a dormant Old Bird).</summary>
public class EnemyAINestSpawnObject : MonoBehaviour
{
    public EnemyType enemyType;
}
