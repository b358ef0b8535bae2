/*
 * Turns a masked enemy into a look-alike of one player and keeps that disguise running. Apply
 * copies the player's suit, name, footstep audio settings and name tag, hides the mask parts, and
 * creates the animator, sign and inventory. Update returns early until Apply has set Masked and
 * Player. After that it derives a smoothed horizontal velocity each frame, switches between the
 * player body, the kill pose and the dead pose, and fades the name tag depending on whether the
 * local camera is aimed at the mimic. Jumps are simulated as a height in a coroutine that
 * LateUpdate adds to the body transform, and MimicAnimationEvents forwards footstep and clap
 * events from the body's clips into the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PlayerMimics;

/// <summary>
/// Expects a MaskedPlayerEnemy on the same object, which Apply fetches. Other code reaches each
/// live instance through All or Of.
/// </summary>
sealed class MimicDisguise : MonoBehaviour
{
    // ---------------- state set at spawn ----------------

    internal MaskedPlayerEnemy Masked;

    internal PlayerControllerB Player;

    internal bool Revived;
    internal string Name = "";
    internal bool Renamed;
    internal string DebugText = "";
    internal MimicVisualState State;
    internal MimicInventory Inventory;
    /// <summary>
    /// Uses the eased velocity rather than the raw one, so one jittery frame above 0.35 units per
    /// second does not count as walking.
    /// </summary>
    internal bool Moving => smoothedVelocity.magnitude > 0.35f;

    // ---------------- animation ----------------

    MimicAnimator anim;
    /// <summary>
    /// Filled once by HideMask. KeepMaskHidden turns these off again every frame, so any that get
    /// switched back on stay hidden.
    /// </summary>
    readonly List<GameObject> hiddenMasks = new();
    /// <summary>
    /// True while the masked body is shown for a kill animation. UpdateKillPose sets and clears it
    /// only on changes.
    /// </summary>
    bool inKillPose;
    /// <summary>
    /// Set once FallDead has run, so the dead pose is applied only once.
    /// </summary>
    bool deadPose;

    Transform nameTagRoot;
    Transform nameTagBillboard;
    CanvasGroup nameTagAlpha;
    MeshRenderer sign;
    TextMeshPro signText;

    Vector3 lastPosition;
    Vector3 smoothedVelocity;
    /// <summary>
    /// Emote id currently playing. Animate compares it with State.Emote to detect a change, and
    /// FallDead resets it to 0.
    /// </summary>
    int playingEmote;
    float lastFootstep;
    /// <summary>
    /// Current head pitch in degrees, eased toward the target computed in LookAtFocused.
    /// </summary>
    float pitch;
    Coroutine jumpRoutine;
    /// <summary>
    /// jumpHeight is written by JumpRoutine. appliedJump is how much of it LateUpdate has already
    /// added to the body.
    /// </summary>
    float jumpHeight;
    float appliedJump;
    /// <summary>
    /// Gives each mimic its own row of Perlin noise, so head sway differs between mimics.
    /// </summary>
    float noiseSeed;

    /// <summary>
    /// Registry of disguised mimics. Apply adds each instance once, and OnDestroy removes it.
    /// </summary>
    internal static readonly List<MimicDisguise> All = new();

    internal static MimicDisguise Of(EnemyAI enemy) => enemy == null ? null : enemy.GetComponent<MimicDisguise>();

    // ---------------- appear ----------------

    internal void Apply(PlayerControllerB player, bool revived, string name)
    {
        Masked = GetComponent<MaskedPlayerEnemy>();
        Player = player;
        Revived = revived;
        // A blank or whitespace-only name falls back to the username, and other names are trimmed:
        // "  Bob " becomes "Bob". Renamed is true only when the result differs from the username.
        Name = string.IsNullOrWhiteSpace(name) ? player.playerUsername : name.Trim();
        Renamed = Name != player.playerUsername;
        noiseSeed = Random.Range(0f, 100f);

        // The Contains check keeps repeated Apply calls from listing the same mimic twice.
        if (!All.Contains(this)) All.Add(this);

        Masked.mimickingPlayer = player;
        Masked.allowSpawningWithoutPlayer = true;
        Masked.SetSuit(player.currentSuitID);
        Masked.SetEnemyOutside(Masked.isOutside);

        HideMask();
        StopRadarSpin();
        // Deactivates every scan node, inactive ones included.
        foreach (var node in Masked.GetComponentsInChildren<ScanNodeProperties>(true)) node.gameObject.SetActive(false);

        CopyFootstepAudio(player);

        // ??= reuses an animator from an earlier Apply instead of creating another.
        anim ??= MimicAnimator.Create(this);
        MakeNameTag(player);
        MakeSign();

        // Reuses an inventory already on the object before adding a new one.
        Inventory = GetComponent<MimicInventory>() ?? gameObject.AddComponent<MimicInventory>();
        Inventory.Init(this);

        CoronerCompat.OnDisguised(Name);

        // Tighter position sync, so the disguise follows its movement closely.
        Masked.syncMovementSpeed = 0.12f;
        Masked.updatePositionThreshold = 0.3f;
        // Only the owner drives the agent, so only its agent is tuned. updateRotation is turned
        // off, and rotation is set by code instead, as in UsedEntrance.
        if (Masked.IsOwner && Masked.agent != null)
        {
            Masked.agent.acceleration = 24f;
            Masked.agent.autoBraking = true;
            Masked.agent.stoppingDistance = 0.2f;
            Masked.agent.updateRotation = false;
        }

        // Seeds the velocity estimate, so the first Update does not measure a jump from the
        // origin.
        lastPosition = transform.position;

        Plugin.Log.LogInfo($"Masked #{Masked.thisEnemyIndex} now copies {player.playerUsername}{(Renamed ? " as " + Name : "")}" +
                           (revived ? " (revived)" : ""));
    }

    void OnDestroy()
    {
        All.Remove(this);
        anim?.Destroy();
        if (nameTagRoot != null) Destroy(nameTagRoot.gameObject);
    }

    // ---------------- the disguise ----------------

    void HideMask()
    {
        // Matches on a name prefix and includes inactive children.
        foreach (var t in Masked.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("HeadMask")) hiddenMasks.Add(t.gameObject);
        if (Masked.maskTypes != null) hiddenMasks.AddRange(Masked.maskTypes);
        KeepMaskHidden();
    }

    /// <summary>
    /// Runs every frame from Update. It writes only to objects still active or enabled.
    /// </summary>
    void KeepMaskHidden()
    {
        foreach (var g in hiddenMasks)
            if (g != null && g.activeSelf) g.SetActive(false);
        if (Masked.maskEyesGlowLight != null && Masked.maskEyesGlowLight.enabled)
            Masked.maskEyesGlowLight.enabled = false;
    }

    // The radar dot spins through its own animator; stop it and reset its rotation.
    void StopRadarSpin()
    {
        foreach (var t in Masked.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("MapDot"))
            {
                var a = t.GetComponent<Animator>();
                if (a != null) a.enabled = false;
                t.localRotation = Quaternion.identity;
            }
    }

    /// <summary>
    /// Copies routing and distance falloff, so the mimic's footsteps fade with distance like the
    /// player's. The custom curve is copied only when the player's source uses one.
    /// </summary>
    void CopyFootstepAudio(PlayerControllerB player)
    {
        var src = player.movementAudio;
        var dst = Masked.movementAudio;
        if (src == null || dst == null) return;

        dst.outputAudioMixerGroup = src.outputAudioMixerGroup;
        dst.rolloffMode = src.rolloffMode;
        dst.minDistance = src.minDistance;
        dst.maxDistance = src.maxDistance;
        dst.spatialBlend = src.spatialBlend;
        if (src.rolloffMode == AudioRolloffMode.Custom)
            dst.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
    }

    // Copies the player's username canvas (or the billboard, if it isn't inside the canvas) onto
    // the mimic at the same offset, and remembers the path to the billboard inside the copy.
    void MakeNameTag(PlayerControllerB player)
    {
        // Without these, no tag is made, and UpdateNameTag does nothing because nameTagRoot stays
        // null.
        if (player.usernameBillboard == null || player.usernameCanvas == null) return;

        var canvas = player.usernameCanvas.transform;
        var billboard = player.usernameBillboard;
        // The whole canvas is copied when the billboard sits inside it, otherwise just the
        // billboard.
        var offsetRoot = billboard.IsChildOf(canvas) ? canvas : billboard;
        var relative = RelativePath(offsetRoot, billboard);

        var copy = Instantiate(offsetRoot.gameObject, transform);
        copy.name = "PlayerMimicsNameTag";
        // The copied root's position relative to the player becomes its local position under the
        // mimic, so the tag floats at the same height.
        copy.transform.localPosition = player.transform.InverseTransformPoint(offsetRoot.position);
        copy.transform.localRotation = Quaternion.identity;
        nameTagRoot = copy.transform;
        // Falls back to the copied root when the billboard is the root itself or its path is not
        // found.
        nameTagBillboard = relative == null ? copy.transform : copy.transform.Find(relative) ?? copy.transform;
        nameTagAlpha = copy.GetComponentInChildren<CanvasGroup>(true);

        foreach (var t in copy.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            t.text = Name;
            t.enabled = true;
        }
        // The tag starts hidden and fully transparent, and UpdateNameTag reveals it.
        if (nameTagAlpha != null) nameTagAlpha.alpha = 0;
        SetNameTagVisible(false);
    }

    /// <summary>
    /// Builds a slash-joined path from just below root down to child. For example, root Canvas and
    /// child Canvas/Panel/Billboard give "Panel/Billboard". It returns null when child is the root.
    /// </summary>
    static string RelativePath(Transform root, Transform child)
    {
        if (child == root) return null;
        var parts = new List<string>();
        for (var t = child; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
        return string.Join("/", parts);
    }

    // The sign the sign emote holds up, made from BetterEmotes' Sign prefab and placed on the
    // mimic's body.
    void MakeSign()
    {
        // No sign is made without the BetterEmotes prefab or an animator to attach it to.
        var prefab = BetterEmotesCompat.SignPrefab;
        if (prefab == null || anim == null) return;

        var s = Instantiate(prefab, anim.Body.transform);
        s.name = "Sign";
        s.transform.localPosition = new Vector3(0.029f, -0.4500f, 1.3217f);
        s.transform.localRotation = Quaternion.Euler(65.556f, 180f, 180f);

        sign = s.GetComponent<MeshRenderer>();
        var textTransform = s.transform.Find("Text");
        signText = textTransform != null ? textTransform.GetComponent<TextMeshPro>() : null;

        // The sign and its text stay hidden until the sign emote plays.
        if (sign != null) sign.enabled = false;
        if (textTransform != null) textTransform.gameObject.SetActive(false);
    }

    internal void SetState(MimicVisualState s) => State = s;

    // ---------------- every frame ----------------

    void Update()
    {
        if (Masked == null || Player == null) return;

        // The floor on dt prevents a division by zero on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var velocity = (transform.position - lastPosition) / dt;
        lastPosition = transform.position;
        velocity.y = 0;
        // Speeds above 30 are treated as a teleport and ignored. For example, moving 5 units in
        // 1/60 s reads as 300.
        if (velocity.magnitude > 30) velocity = Vector3.zero;
        // Moves about 17% toward the new velocity per frame at 60 fps. Lerp clamps its factor, so
        // frames longer than 0.1 s snap straight to it.
        smoothedVelocity = Vector3.Lerp(smoothedVelocity, velocity, 10 * dt);

        KeepMaskHidden();
        // A living mimic is animated unless it is in a kill. A dead one falls into the dead pose
        // once.
        if (anim != null && !Masked.isEnemyDead)
        {
            UpdateKillPose();
            if (!inKillPose) Animate();
        }
        else if (anim != null && !deadPose)
        {
            FallDead();
        }
        UpdateNameTag(dt);
    }

    void UpdateKillPose()
    {
        if (Masked.inKillAnimation && !inKillPose)
        {
            inKillPose = true;
            anim.ShowMaskedBody();
            anim.MaskedBool("killing", true);
        }
        else if (!Masked.inKillAnimation && inKillPose)
        {
            inKillPose = false;
            anim.ShowPlayerBody();
        }
    }

    // Stops any custom emote and switches to the masked body's dead pose.
    void FallDead()
    {
        deadPose = true;
        if (playingEmote >= TooManyEmotesCompat.Base) TooManyEmotesCompat.Stop(Masked);
        playingEmote = 0;
        anim.ShowMaskedBody();
        anim.StopDriver();
        anim.MaskedBool("Stunned", false);
        anim.MaskedBool("Dead", true);
    }

    void Animate()
    {
        // Emotes from 1000 up are custom animations, started and stopped through TooManyEmotes.
        if (State.Emote != playingEmote)
        {
            // Switching from a custom emote to a built-in one only stops the custom one. Switching
            // between two custom emotes stops the old one and plays the new one.
            if (playingEmote >= TooManyEmotesCompat.Base) TooManyEmotesCompat.Stop(Masked);
            if (State.Emote >= TooManyEmotesCompat.Base) TooManyEmotesCompat.Play(Masked, State.Emote);
            playingEmote = State.Emote;
        }

        // Passes the held item, or null when there is no inventory, so the animator can pose the
        // hands.
        anim.Tick(smoothedVelocity, Moving, State, Inventory != null ? Inventory.Held : null);

        if (sign != null)
        {
            // The sign is visible only during the sign emote.
            var show = State.Emote == BetterEmotesCompat.Sign;
            // Keep the sign at the spine's position within its parent.
            var spine = sign.transform.parent.Find("spine");
            if (spine != null) sign.transform.localPosition = spine.localPosition;
            sign.enabled = show;
            if (signText != null)
            {
                signText.gameObject.SetActive(show);
                // Text is reassigned only when it differs, and a null sign text becomes empty.
                if (show && signText.text != State.SignText) signText.text = State.SignText ?? "";
            }
        }
    }

    /// <summary>
    /// Item animations run only while the player body is shown, not during the kill or dead pose.
    /// </summary>
    bool CanAnimateItems => anim != null && anim.OnPlayerBody;

    internal void OnGrab(GrabbableObject item) { if (CanAnimateItems) anim.OnGrab(item); }
    internal void OnSwitch(GrabbableObject old, GrabbableObject now) { if (CanAnimateItems) anim.OnSwitch(old, now); }
    internal void OnDrop(GrabbableObject item) { if (CanAnimateItems) anim.OnDrop(item); }

    // Moves the mimic through an entrance: position, rotation, inside/outside state, door sound
    // and the inside/outside flag of carried items.
    internal void UsedEntrance(EntranceTeleport door, Vector3 pos, float yaw, bool outside)
    {
        var m = Masked;
        m.timeAtLastUsingEntrance = Time.realtimeSinceStartup;

        // The owner's agent is disabled while moving so it is placed at the new position.
        if (m.IsOwner && m.agent != null)
        {
            m.agent.enabled = false;
            transform.position = pos;
            m.agent.enabled = true;
        }
        else
        {
            transform.position = pos;
        }
        // The sync target, the rotation and the velocity history are all reset to the new spot, so
        // the move is not read as motion.
        transform.rotation = Quaternion.Euler(0, yaw, 0);
        m.serverPosition = pos;
        m.targetYRotation = yaw;
        lastPosition = pos;
        smoothedVelocity = Vector3.zero;

        m.SetEnemyOutside(outside);

        // Points the agent at the spot it now stands on.
        if (m.IsOwner && m.agent != null && m.agent.enabled)
            m.SetDestinationToPosition(pos, false);

        if (door != null)
        {
            // Looks up the exit when it is not known yet. The door sound plays only if the exit is
            // found.
            if (door.exitScript == null) door.FindExitPoint();
            if (door.exitScript != null) door.PlayAudioAtTeleportPositions();
        }

        if (Inventory != null)
            foreach (var (_, item) in Inventory.Items) item.isInFactory = !outside;
    }

    // ---------------- head ----------------

    internal void LookAtFocused()
    {
        // Focus comes from a timed look-at position first, then from a stared-at transform within
        // 80 units. Nothing is focused during a special animation.
        var m = Masked;
        if (m.headTiltTarget == null) return;

        Vector3? focus = null;
        if (!m.inSpecialAnimation)
        {
            if (m.lookAtPositionTimer > 0)
            {
                m.lookAtPositionTimer -= Time.deltaTime;
                focus = m.focusOnPosition;
            }
            else if (m.stareAtTransform != null && Vector3.Distance(m.stareAtTransform.position, transform.position) <= 80f)
                focus = m.stareAtTransform.position;
        }

        float target = 0;
        if (focus != null)
        {
            var to = focus.Value - m.headTiltTarget.position;
            float flat = new Vector2(to.x, to.z).magnitude;
            // The flat distance is floored at 0.3, so a target straight above does not flip the
            // head, and the result is clamped to ±45. For example, a target 1 up and 2 across
            // gives atan2(1,2) ≈ 26.6, which becomes a pitch of -26.6 degrees.
            target = Mathf.Clamp(-Mathf.Atan2(to.y, Mathf.Max(flat, 0.3f)) * Mathf.Rad2Deg, -45, 45);
        }

        // Adds up to ±3.5 degrees of slow idle sway.
        target += (Mathf.PerlinNoise(Time.time * 0.3f, noiseSeed) - 0.5f) * 7;
        pitch = Mathf.Lerp(pitch, target, 6 * Time.deltaTime);
        m.headTiltTarget.localEulerAngles = new Vector3(pitch, 0, 0);
    }

    // ---------------- name tag ----------------

    void UpdateNameTag(float dt)
    {
        if (nameTagRoot == null || nameTagAlpha == null) return;

        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        // The tag is hidden for disabled or dead mimics and while the local player is dead.
        bool visible = Masked.enemyEnabled && !Masked.isEnemyDead && localPlayer != null && !localPlayer.isPlayerDead;
        if (!visible)
        {
            SetNameTagVisible(false);
            return;
        }

        // The host reads its own config, and clients use the range the host sent.
        float range = HostServices.IsHost ? Cfg.NameTagRange.Value : ModNetwork.HostNameTagRange;
        var cam = localPlayer.gameplayCamera.transform;
        // The Enemies layer is added so the ray can hit the mimic's own colliders. Walls in the
        // other layers can block it.
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << LayerMask.NameToLayer("Enemies"));

        // The first hit must belong to this mimic's hierarchy. Trigger colliders count.
        if (Physics.Raycast(cam.position, cam.forward, out var hit, range, mask, QueryTriggerInteraction.Collide)
            && hit.collider.transform.IsChildOf(transform))
        {
            SetNameTagVisible(true);
            nameTagAlpha.alpha = 1;
        }
        else if (nameTagAlpha.alpha > 0)
        {
            // Fades at one unit per second, so a fully shown tag disappears about one second after
            // the gaze leaves.
            nameTagAlpha.alpha -= dt;
        }
        else
        {
            SetNameTagVisible(false);
            return;
        }

        if (nameTagBillboard != null)
            nameTagBillboard.LookAt(localPlayer.localVisorTargetPoint);
    }

    void SetNameTagVisible(bool visible)
    {
        // Toggles the object only when its state would change.
        if (nameTagRoot != null && nameTagRoot.gameObject.activeSelf != visible)
            nameTagRoot.gameObject.SetActive(visible);
    }

    // ---------------- footsteps, jumps and claps ----------------

    internal void Footstep()
    {
        // Footsteps need a moving, living, enabled mimic.
        if (!Moving || Masked.isEnemyDead || !Masked.enemyEnabled) return;
        if (Time.time - lastFootstep < 0.12f) return; // the animation can fire an event per foot per frame
        lastFootstep = Time.time;

        var surfaces = StartOfRound.Instance.footstepSurfaces;
        Masked.GetMaterialStandingOn();
        // GetMaterialStandingOn updates the surface index used to pick clips.
        var clips = surfaces[Masked.currentFootstepSurfaceIndex].clips;
        if (clips.Length == 0) return;

        int pick = Random.Range(0, clips.Length);
        // Avoids repeating the last clip: with 4 clips, a repeat of pick 3 becomes 0.
        if (pick == Masked.previousFootstepClip) pick = (pick + 1) % clips.Length;
        Masked.previousFootstepClip = pick;

        // Sprinting steps are loudest and crouching steps quietest.
        float volume = State.Sprinting ? 0.9f : State.Crouching ? 0.35f : 0.6f;
        // PlayOneShot has no pitch argument, so the source's pitch is varied instead.
        Masked.movementAudio.pitch = Random.Range(0.93f, 1.07f);
        Masked.movementAudio.PlayOneShot(clips[pick], volume);
        WalkieTalkie.TransmitOneShotAudio(Masked.movementAudio, clips[pick], volume);

        // Each gait sends its own noise range and loudness. The in-ship flag is passed only when
        // the mimic is in the ship and the hangar doors are closed.
        RoundManager.Instance.PlayAudibleNoise(transform.position,
            State.Sprinting ? 22 : State.Crouching ? 8 : 17,
            State.Sprinting ? 0.6f : State.Crouching ? 0.2f : 0.4f,
            0, Masked.isInsidePlayerShip && StartOfRound.Instance.hangarDoorsClosed, 7);
    }

    internal void Jump()
    {
        // A new jump restarts the coroutine instead of stacking a second one.
        if (anim == null || inKillPose || Masked.isEnemyDead || State.Crouching) return;
        if (jumpRoutine != null) StopCoroutine(jumpRoutine);
        jumpRoutine = StartCoroutine(JumpRoutine());
    }

    System.Collections.IEnumerator JumpRoutine()
    {
        anim?.Bool("Jumping", true);
        PlayOneShot(JumpClip());

        yield return new WaitForSeconds(0.15f); // a short crouch before rising
        const float velocity = 6.5f;
        jumpHeight = 0;
        // With a launch speed of 6.5 and gravity of 24, the peak is 6.5² / 48 ≈ 0.88 units after
        // about 0.27 s. The landing comes about 0.54 s after the crouch.
        float v = velocity;
        do
        {
            yield return null;
            float dt = Time.deltaTime;
            jumpHeight = Mathf.Max(0, jumpHeight + v * dt);
            v -= 24f * dt;
        } while (jumpHeight > 0 && !Masked.isEnemyDead && !inKillPose);

        // Also reached early on death or a kill, so LateUpdate lowers the body back to its rest
        // height.
        jumpHeight = 0;
        anim?.Bool("Jumping", false);
        PlayOneShot(StartOfRound.Instance.playerHitGroundSoft);
        jumpRoutine = null;
    }

    // The jump height is applied to the body transform only - the root, its agent and its
    // colliders all stay put.
    void LateUpdate()
    {
        // Skips when the body is the root itself, which would move the agent and colliders. It
        // also skips when nothing changed.
        if (anim == null || anim.Body.transform == transform || Mathf.Approximately(jumpHeight, appliedJump)) return;
        // Only the difference is applied: a height of 0.5 with 0.3 already applied moves the body
        // up 0.2.
        anim.Body.transform.position += Vector3.up * (jumpHeight - appliedJump);
        appliedJump = jumpHeight;
    }

    AudioClip JumpClip()
    {
        var suits = StartOfRound.Instance.unlockablesList.unlockables;
        // Uses the suit's jump sound when the suit id is valid and has one, otherwise the default
        // jump sound.
        int id = Player != null ? Player.currentSuitID : -1;
        if (id >= 0 && id < suits.Count && suits[id].jumpAudio != null) return suits[id].jumpAudio;
        return StartOfRound.Instance.playerJumpSFX;
    }

    void PlayOneShot(AudioClip clip)
    {
        if (clip == null || Masked.movementAudio == null) return;
        // Resets the pitch that Footstep randomizes, so other sounds play at normal pitch.
        Masked.movementAudio.pitch = 1;
        Masked.movementAudio.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(Masked.movementAudio, clip, 1f);
    }

    internal void Clap()
    {
        // Plays nothing when BetterEmotes supplies no clap clip.
        var clip = BetterEmotesCompat.RandomClap();
        if (clip != null && Masked.movementAudio != null) { Masked.movementAudio.pitch = 1; Masked.movementAudio.PlayOneShot(clip); }
    }
}

// Receives the animation events of the mimic's body. Events it has no use for are empty, so
// clips that fire them find a receiver.
sealed class MimicAnimationEvents : MonoBehaviour
{
    /// <summary>
    /// Set by other code. Each handler checks it for null first.
    /// </summary>
    internal MimicDisguise Disguise;

    /// <summary>
    /// All three footstep events lead to Footstep, whose 0.12 s gate drops duplicates.
    /// </summary>
    public void PlayFootstepServer() { Disguise?.Footstep(); }
    public void PlayFootstepLocal() { Disguise?.Footstep(); }

    public void PlayFootstepSound() { Disguise?.Footstep(); }
    public void PlayClapSound() { Disguise?.Clap(); }
    public void LimpForward() { }

    public void LockArmsToCamera() { }
    public void UnlockArmsFromCamera() { }
}
