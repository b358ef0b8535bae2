// Stand-in for the game's enemies: the AI base ticks DoAIInterval on its owner and steers its agent to the destination; the Masked kills a player it touches; the monsters src names, and the Masked's idle audio.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public Transform eye;
    public GameObject[] allAINodes;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public MeshRenderer[] meshRenderers = new MeshRenderer[0];
    public int thisEnemyIndex;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public AISearchRoutine currentSearch;
    public float stunNormalizedTimer = -1f;

    public float AIIntervalTime = 0.2f;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 prevDestination;
    public Vector3 serverPosition;
    public float targetYRotation;
    public float syncMovementSpeed = 0.22f;
    public float updatePositionThreshold = 1f;

    float nextInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        meshRenderers = GetComponentsInChildren<MeshRenderer>();
        if (allAINodes == null) SetEnemyOutside(isOutside);
        serverPosition = transform.position;
        destination = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        TouchPlayers();
        if (!IsOwner || Time.time < nextInterval) return;
        nextInterval = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    // Follows the target player when moving toward it, and sends the agent to the destination.
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    // The agent takes the destination on the next AI interval.
    public void SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        destination = position;
    }

    public void SyncPositionToClients() => serverPosition = transform.position;

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
    }

    // The AI node at the given rank (0 = farthest) counted from the position; the stand-in
    // neither checks sight lines nor spreads the search over frames.
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0,
        bool doAsync = false, int maxAsyncIterations = 50, int maxDistance = -1)
    {
        var nodes = allAINodes.Where(n => n != null && (maxDistance < 0 || Vector3.Distance(n.transform.position, transform.position) <= maxDistance))
            .OrderByDescending(n => Vector3.Distance(n.transform.position, pos)).ToList();
        return nodes.Count == 0 ? null : nodes[Mathf.Min(offset, nodes.Count - 1)].transform;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true) => search.inProgress = false;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP > 0) return;
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void OnCollideWithPlayer(Collider other) { }

    // There are no trigger colliders here: a living player within a metre touches the enemy.
    void TouchPlayers()
    {
        if (StartOfRound.Instance == null) return;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!player.isPlayerControlled || player.isPlayerDead
                || Vector3.Distance(player.transform.position, transform.position) > 1f) continue;
            var body = player.GetComponent<Collider>();
            if (body != null) OnCollideWithPlayer(body);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableEnemyMesh(bool enable)
    {
        foreach (var r in skinnedMeshRenderers) r.enabled = enable;
        foreach (var r in meshRenderers) r.enabled = enable;
    }

    // The stand-in's behaviour states carry no audio.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudioOfCurrentState() { }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public int currentSuit;
    public GameObject[] maskTypes;
    public Light maskEyesGlowLight;
    public AudioSource movementAudio;
    public int currentFootstepSurfaceIndex;
    public int previousFootstepClip;
    public bool enemyEnabled = true;
    public bool inKillAnimation;
    public float timeAtLastUsingEntrance;

    public Transform headTiltTarget;
    public Transform stareAtTransform;
    public Vector3 focusOnPosition;
    public float lookAtPositionTimer;

    // Declared here (not only on the base) so patches on the Masked stay on the Masked.
    public override void Start() => base.Start();

    public override void DoAIInterval() => base.DoAIInterval();

    public override void Update()
    {
        base.Update();
        SetVisibilityOfMaskedEnemy();
    }

    private void LateUpdate() => LookAtFocusedPosition();

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        => base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    // A touched player is held for a second and killed.
    public override void OnCollideWithPlayer(Collider other)
    {
        var player = other.GetComponent<PlayerControllerB>();
        if (player == null || isEnemyDead || inSpecialAnimation) return;
        StartCoroutine(KillAnimation(player));
    }

    IEnumerator KillAnimation(PlayerControllerB player)
    {
        inSpecialAnimation = true;
        inKillAnimation = true;
        inSpecialAnimationWithPlayer = player;
        player.inAnimationWithEnemy = this;
        yield return new WaitForSeconds(1f);
        player.inAnimationWithEnemy = null;
        bool killed = !isEnemyDead && !player.isPlayerDead;
        if (killed) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
        FinishKillAnimation(killed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishKillAnimation(bool killedPlayer = false)
    {
        inSpecialAnimation = false;
        inKillAnimation = false;
        inSpecialAnimationWithPlayer = null;
    }

    public void SetSuit(int suitId) => currentSuit = suitId;

    // The stand-in world has one floor material.
    public void GetMaterialStandingOn() => currentFootstepSurfaceIndex = 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibilityOfMaskedEnemy() => EnableEnemyMesh(enemyEnabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookAtFocusedPosition()
    {
        if (headTiltTarget == null) return;
        if (lookAtPositionTimer > 0f)
        {
            lookAtPositionTimer -= Time.deltaTime;
            headTiltTarget.LookAt(focusOnPosition);
        }
        else if (stareAtTransform != null) headTiltTarget.LookAt(stareAtTransform.position);
    }

    /// <summary>
    /// Here this RPC, like the other two below it, is a plain call that changes state only on the
    /// instance it is called on; under Netcode for GameObjects, a ServerRpc called from a client is
    /// sent to the server and runs there.
    /// </summary>
    [ServerRpc]
    public void LookAtPlayerServerRpc(int playerId)
        => stareAtTransform = StartOfRound.Instance.allPlayerScripts[playerId].gameplayCamera.transform;

    [ServerRpc]
    public void LookAtPositionServerRpc(Vector3 pos, float lookAtTime)
    {
        stareAtTransform = null;
        focusOnPosition = pos;
        lookAtPositionTimer = lookAtTime;
    }

    [ServerRpc]
    public void StopLookingAtTransformServerRpc() => stareAtTransform = null;

    /// <summary>
    /// This runs only on the instance that calls it; under Netcode for GameObjects, a ClientRpc
    /// invoked on the server runs on every connected client.
    /// </summary>
    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHandsOutClientRpc(bool setOut) => creatureAnimator.SetBool("HandsOut", setOut);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaskGlow(bool enable)
    {
        if (maskEyesGlowLight != null) maskEyesGlowLight.enabled = enable;
    }
}

public class SandSpiderAI : EnemyAI
{
    public List<SandSpiderWebTrap> webTraps = new List<SandSpiderWebTrap>();
    public AudioClip breakWebSFX;
    public AudioClip hitWebSFX;

    // Declared here so a patch on the spider's tick stays on the spider.
    public override void DoAIInterval() => base.DoAIInterval();

    // The web goes away; its slot stays so the other webs keep their ids.
    public void RemoveWeb(int trapID)
    {
        Destroy(webTraps[trapID].gameObject);
        webTraps[trapID] = null;
    }
}

public class CrawlerAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class BlobAI : EnemyAI
{
    public override void DoAIInterval() => base.DoAIInterval();
}

public class ForestGiantAI : EnemyAI
{
    public PlayerControllerB chasingPlayer;
    public bool investigating;
    public bool hasBegunInvestigating;
    public Vector3 investigatePosition;

    // A giant told to investigate walks to the spot.
    public override void DoAIInterval()
    {
        if (investigating && !hasBegunInvestigating)
        {
            hasBegunInvestigating = true;
            SetDestinationToPosition(investigatePosition);
        }
        base.DoAIInterval();
    }
}

// Plays one of its clips now and then.
public class RandomPeriodicAudioPlayer : MonoBehaviour
{
    public AudioSource thisAudio;
    public AudioClip[] randomClips = new AudioClip[0];
    public float audioMinInterval = 15f;

    float nextPlay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Time.time < nextPlay || randomClips.Length == 0) return;
        nextPlay = Time.time + audioMinInterval;
        thisAudio.clip = randomClips[Random.Range(0, randomClips.Length)];
        thisAudio.Play();
    }
}
