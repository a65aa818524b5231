// Stand-in for the game's own classes that the mod builds on: the enemy base class and its helpers,
// the players, the round, doors and entrances. Only what the mod calls, with the game's plain rules;
// walls, navmesh and network are not modelled.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning, Electrocution, Strangulation }

public class EnemyType
{
    public bool canDie = true;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public const int sightRange = 60;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public Transform eye;
    public GameObject[] allAINodes;
    public int thisEnemyIndex;
    public int enemyHP;
    public bool isEnemyDead;
    public bool isOutside;
    public float openDoorSpeedMultiplier = 1f;
    public int currentBehaviourStateIndex;
    public bool inSpecialAnimation;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 serverPosition;
    /// <summary>Seconds of stun left; below zero when not stunned.</summary>
    public float stunNormalizedTimer = -1f;
    public float AIIntervalTime = 0.2f;
    private float updateDestinationInterval;

    public virtual void Start() { }

    /// <summary>Counts the stun down and runs DoAIInterval every AIIntervalTime.</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer >= 0f) stunNormalizedTimer -= Time.deltaTime;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 1e-4f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    /// <summary>Steers the agent toward the target player, else toward the destination.</summary>
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (moveTowardsDestination) agent.SetDestination(destination);
    }

    public void GetAINodes() => allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");

    public virtual void SetEnemyOutside(bool outside = false) => isOutside = outside;

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) =>
        stunNormalizedTimer = setToStunned ? setToStunTime : -1f;

    /// <summary>The closest living player on the enemy's side of the building walls within range.</summary>
    private PlayerControllerB ClosestPlayer(float range) => StartOfRound.Instance.allPlayerScripts
        .Where(p => p != null && !p.isPlayerDead && p.isInsideFactory != isOutside && Vector3.Distance(p.transform.position, transform.position) <= range)
        .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = sightRange, int proximityAwareness = -1) => ClosestPlayer(range);

    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        var closest = ClosestPlayer(requireLineOfSight ? sightRange : float.MaxValue);
        if (closest != null) targetPlayer = closest;
        return closest != null;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    /// <summary>Starts the search by heading for its start point.</summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        newSearch.inProgress = true;
        destination = startOfSearch;
        movingTowardsTargetPlayer = false;
        agent.SetDestination(startOfSearch);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true) => search.inProgress = false;

    /// <summary>The living local player behind the collider, or null.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var player = other.GetComponent<PlayerControllerB>();
        return player != null && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead ? player : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
}

/// <summary>Sits beside the enemy's trigger collider and passes contacts on to the enemy.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    private void OnTriggerStay(Collider other) => mainScript.OnCollideWithPlayer(other);
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class RoundManager
{
    /// <summary>The main entrance (entrance id 0) on the side asked for: outside is the one that
    /// leads into the building.</summary>
    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false) =>
        Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance);

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        var entrance = FindMainEntranceScript(getOutsideEntrance);
        if (entrance == null) return Vector3.zero;
        return getTeleportPosition && entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
    }
}

/// <summary>A door: an enemy standing in its trigger opens it in 1 s times its door speed
/// multiplier, unless it is locked.</summary>
public class DoorLock : MonoBehaviour
{
    public bool isLocked;
    private float enemyDoorMeter;

    private void OnTriggerStay(Collider other)
    {
        var enemy = other.GetComponent<EnemyAICollisionDetect>();
        if (isLocked || enemy == null) return;
        enemyDoorMeter += Time.deltaTime * enemy.mainScript.openDoorSpeedMultiplier;
        if (enemyDoorMeter >= 1f) GetComponent<AnimatedObjectTrigger>().boolValue = true;
    }
}

/// <summary>The door's open state: boolValue true is open.</summary>
public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;
}

public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    /// <summary>True for the outside door, the one that leads into the building.</summary>
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public AudioClip[] doorAudios;
    public AudioSource entrancePointAudio;
}

public class WalkieTalkie : MonoBehaviour
{
    /// <summary>Sends a sound over the walkie-talkies in use; this scene has none.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool disableLookInput;
        public float fearLevel;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;

        /// <summary>Lowers health; at zero the player dies of the given cause.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = System.Math.Max(0, health - damageNumber);
            if (health > 0) return;
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel) fearLevel = targetFearLevel;
        }
    }
}
