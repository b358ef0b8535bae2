// Stand-in for the game's items: item properties hold values; a grabbable object follows its parent object while held and falls to its target spot once dropped.
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool disallowUtilitySlot;
    public bool allowDroppingAheadOfPlayer;
    public int minValue;
    public int maxValue;
    public GameObject spawnPrefab;
    public string grabAnim;
    public string pocketAnim;
    public float grabAnimationTime;
    public AudioClip grabSFX;
    public AudioClip pocketSFX;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInFactory;
    public bool isInElevator;
    public bool isInShipRoom;

    public Vector3 originalScale = Vector3.one;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public int floorYRot;
    public bool hasHitGround;

    public virtual void Start() => originalScale = transform.localScale;

    // A dropped item falls from startFallingPosition to targetFloorPosition (both local to its
    // parent) over half a second.
    public virtual void Update()
    {
        if (parentObject != null || isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = true;
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = enable;
    }

    public virtual void GrabItemFromEnemy(EnemyAI enemy) => isHeldByEnemy = true;

    public virtual void DiscardItemFromEnemy() => isHeldByEnemy = false;

    // Straight down onto what Physics.Raycast hits; with nothing hit, the start itself.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * 0.1f
            : startPosition;
    }
}

// The apparatus: docked in the building's machine or in the ship.
public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    public bool isLungDockedInElevator;
    public Coroutine disconnectAnimation;
    public AudioClip disconnectSFX;

    // Pulled out of the machine; the stand-in building has no power to cut.
    public IEnumerator DisconnectFromMachinery()
    {
        isLungDocked = false;
        yield break;
    }
}

public class ExtensionLadderItem : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    // Carries a sound to walkie-talkies in use; the stand-in world has none switched on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

// The company's sales desk.
public class DepositItemsDesk : NetworkBehaviour { }
