// Stand-in for the game's world pieces: entrances (paired by entranceId, warning of enemies near the inside door), landmines and spider webs that keep their state, the ship's door, interact triggers and scan nodes.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public Transform exitPoint;
    public EntranceTeleport exitScript;
    public InteractTrigger triggerScript;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios = new AudioClip[0];
    public bool gotExitPoint;
    public bool enemyNearLastCheck;
    public float checkForEnemiesInterval;

    // The other side of this door: the same id, the other way through.
    public bool FindExitPoint()
    {
        foreach (var door in FindObjectsOfType<EntranceTeleport>())
        {
            if (door.entranceId != entranceId || door.isEntranceToBuilding == isEntranceToBuilding) continue;
            exitScript = door;
            exitPoint = door.entrancePoint;
            return true;
        }
        return false;
    }

    public void PlayAudioAtTeleportPositions()
    {
        if (doorAudios.Length == 0) return;
        var clip = doorAudios[Random.Range(0, doorAudios.Length)];
        entrancePointAudio.PlayOneShot(clip);
        exitScript.entrancePointAudio.PlayOneShot(clip);
    }

    // Once a second the outside door checks for living enemies near the inside door and shows
    // a warning in its hover tip.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (triggerScript == null || !isEntranceToBuilding) return;
        if (checkForEnemiesInterval > 0f)
        {
            checkForEnemiesInterval -= Time.deltaTime;
            return;
        }
        if (!gotExitPoint)
        {
            gotExitPoint = FindExitPoint();
            return;
        }
        checkForEnemiesInterval = 1f;
        bool near = RoundManager.Instance.SpawnedEnemies.Exists(e => e != null && !e.isEnemyDead
            && Vector3.Distance(e.transform.position, exitScript.entrancePoint.position) < 7.7f);
        if (near == enemyNearLastCheck) return;
        enemyNearLastCheck = near;
        triggerScript.hoverTip = near ? "[Near activity detected!]" : "Enter: [LMB]";
    }
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
}

public class Landmine : NetworkBehaviour
{
    public bool mineActivated = true;
    public bool hasExploded;
    public float pressMineDebounceTimer;

    bool pressed;

    private void Update()
    {
        if (pressMineDebounceTimer > 0f) pressMineDebounceTimer -= Time.deltaTime;
    }

    // Stepped on: it clicks.
    [ServerRpc(RequireOwnership = false)]
    public void PressMineServerRpc() => pressed = true;

    // Stepped off after a click: it explodes and kills the players within 5 m.
    public void TriggerMineOnLocalClientByExiting()
    {
        if (!pressed || hasExploded) return;
        hasExploded = true;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player.isPlayerControlled && !player.isPlayerDead && Vector3.Distance(player.transform.position, transform.position) < 5f)
                player.KillPlayer(Vector3.up * 5f, true, CauseOfDeath.Blast);
    }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public int trapID;
    public Transform centerOfWeb;
    public AudioSource webAudio;
    public float zScale = 1f;
}

public class HangarShipDoor : NetworkBehaviour
{
    public Transform outsideDoorPoint;
}

// Makes an object show up on the crew's scanner.
public class ScanNodeProperties : MonoBehaviour { }
