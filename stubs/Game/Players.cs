// Stand-in for the game's player classes: the player controller's state, its death (which spawns a dead body), its line-of-sight check, and the body.
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isCrouching;
        public bool isSprinting;
        public bool performingEmote;
        public bool inTerminalMenu;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool isTypingChat;
        public bool inVehicleAnimation;
        public bool jetpackControls;
        public bool isUnderwater;
        public EnemyAI inAnimationWithEnemy;
        public QuickMenuManager quickMenuManager;

        public Camera gameplayCamera;
        public Transform localVisorTargetPoint;
        public Transform serverItemHolder;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public Transform usernameBillboard;
        public Canvas usernameCanvas;
        public int currentSuitID;
        public VoicePlayerState voicePlayerState;

        public GrabbableObject currentlyHeldObjectServer;
        public DeadBodyInfo deadBody;
        public EnemyAI redirectToEnemy;

        // Dies where it stands; the body is spawned through SpawnDeadBody.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // Nothing here checks ownership or sends a network message, so whichever instance this
            // is called on dies at once. The game's method acts only for the owning client and
            // passes the death on over the network.
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
                SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // playerId, bodyVelocity, causeOfDeath and deathAnimation are ignored here. The body
            // is a bare object at the player's position plus positionOffset, with no ragdoll for
            // the velocity to push. The game spawns a ragdoll body instead.
            var body = new GameObject(deadPlayerController.playerUsername + " (dead body)").AddComponent<DeadBodyInfo>();
            body.transform.position = deadPlayerController.transform.position + positionOffset;
            body.playerScript = deadPlayerController;
            body.isInShip = deadPlayerController.isInHangarShipRoom;
            deadPlayerController.deadBody = body;
        }

        // Within range and within the view cone (width degrees across) of the camera, or within
        // proximityAwareness at any angle; walls are whatever Physics.Linecast hits.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            var eye = gameplayCamera.transform;
            var to = pos - eye.position;
            if (to.magnitude >= range) return false;
            if (to.magnitude >= proximityAwareness && Vector3.Angle(eye.forward, to) > width / 2f) return false;
            return !Physics.Linecast(eye.position, pos, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
        }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Strangulation, Blast }

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public bool deactivated;
    public bool isInShip;
    public GrabbableObject grabBodyObject;

    public void DeactivateBody(bool setActive)
    {
        deactivated = !setActive;
        gameObject.SetActive(setActive);
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

// The animation events of a player model, which act on its controller.
public class PlayerAnimationEvents : MonoBehaviour
{
    public PlayerControllerB thisPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFootstepServer() => Footstep();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFootstepLocal() => Footstep();

    // The stand-in model has no limp or arm rig to move.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LimpForward() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockArmsToCamera() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockArmsFromCamera() { }

    void Footstep()
    {
        var clips = StartOfRound.Instance.footstepSurfaces[0].clips;
        if (clips.Length > 0) thisPlayerController.movementAudio.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }
}
