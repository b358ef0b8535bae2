// Stand-in for the game's round and level classes: the ship's state, the round manager (nav-mesh lookups, enemy spawning, noises, scrap values), the network manager and the levels; data holds values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed;

    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Camera activeCamera;
    public DissonanceComms voiceChatModule;
    public int collidersAndRoomMaskAndDefault;

    public FootstepSurface[] footstepSurfaces = { new FootstepSurface() };
    public UnlockablesList unlockablesList = new UnlockablesList();
    public RuntimeAnimatorController localClientAnimatorController;
    public RuntimeAnimatorController otherClientsAnimatorController;
    public AudioClip playerJumpSFX;
    public AudioClip playerHitGroundSoft;
    public AudioClip[] playerGrabSFX = new AudioClip[0];
    public UnityEvent<PlayerControllerB> PlayerJumpEvent = new UnityEvent<PlayerControllerB>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    // The ship closes its doors and takes off; the round ends once it has left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        // In this stub only the two flags change: nothing moves and the round does not end. In the
        // game, this call sets off the ship's departure.
        shipIsLeaving = true;
        hangarDoorsClosed = true;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public int currentDungeonType;
    public List<GrabbableObject> scrapCollectedThisRound = new List<GrabbableObject>();
    public bool GotNavMeshPositionResult;

    private void Awake() => Instance = this;

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navHit.position : pos;
    }

    // The door's outside or inside side; its teleport point or the door itself.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        foreach (var door in Object.FindObjectsOfType<EntranceTeleport>())
            if (door.entranceId == 0 && door.isEntranceToBuilding == getOutsideEntrance)
                return getTeleportPosition ? door.entrancePoint.position : door.transform.position;
        return Vector3.zero;
    }

    // A copy of the type's prefab at the spot, spawned on the network and listed; it is outside
    // when the nearest AI node is an outside one.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        enemyType ??= StartOfRound.Instance.currentLevel.Enemies[enemyNumber].enemyType;
        var copy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var enemy = copy.GetComponentInChildren<EnemyAI>(true);
        enemy.enemyType = enemyType;
        enemy.thisEnemyIndex = SpawnedEnemies.Count;
        enemy.SetEnemyOutside(NearestNodeIsOutside(spawnPosition));
        var netObject = copy.GetComponentInChildren<NetworkObject>(true);
        netObject.Spawn();
        SpawnedEnemies.Add(enemy);
        return new NetworkObjectReference(netObject);
    }

    bool NearestNodeIsOutside(Vector3 pos)
    {
        bool outside = true;
        float best = float.MaxValue;
        foreach (var node in insideAINodes)
            if (Vector3.Distance(node.transform.position, pos) < best) { best = Vector3.Distance(node.transform.position, pos); outside = false; }
        foreach (var node in outsideAINodes)
            if (Vector3.Distance(node.transform.position, pos) < best) { best = Vector3.Distance(node.transform.position, pos); outside = true; }
        return outside;
    }

    // Enemies within range hear it; a closed ship halves the range.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        // Here only enemies listed in SpawnedEnemies hear the noise, judged by the distance from
        // their transforms. The game instead finds the listeners with a physics overlap around the
        // spot.
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var enemy in SpawnedEnemies.ToArray())
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) < noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    [ClientRpc]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var netObject))
                netObject.GetComponent<GrabbableObject>().scrapValue = allScrapValue[i];
    }

    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        if (!scrapCollectedThisRound.Contains(scrapObject)) scrapCollectedThisRound.Add(scrapObject);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    // Nothing to set up here; kept as the point where the network prefabs get registered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public float normalizedTimeOfDay;
    public int quotaFulfilled;
    public int profitQuota = 130;
    public int daysUntilDeadline = 3;

    private void Awake() => Instance = this;
}

public enum LevelWeatherType { None, Rainy, Foggy, Stormy }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public int levelID;
    public LevelWeatherType currentWeather;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class FootstepSurface
{
    public AudioClip[] clips = new AudioClip[0];
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public AudioClip jumpAudio;
}
