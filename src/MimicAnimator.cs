/*
 * Drives the Masked's visible body with the player's movement animations by running a hidden copy
 * of the player Animator and mirroring it. Create adds a child object with an always-animating
 * driver Animator on the local player controller, then swaps the body onto the other-clients
 * controller. The Bool, Float, Integer and Trigger setters write each name to the driver and,
 * while the body is on the player controller, to the body as well, provided the target has that
 * parameter. Each frame, Tick sets the movement parameters, cross-fades the body to any new driver
 * state and updates layer weights. ShowMaskedBody restores the Masked controller, after which only
 * MaskedBool reaches the body.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace PlayerMimics
{
    // An off-screen copy of the game's player-movement Animator. Its parameters and shown states are
    // mirrored onto the Masked's visible body while that body uses the player controller.
    internal sealed class MimicAnimator
    {
        /// <summary>
        /// Cross-fade length in seconds for mirrored states; OnGrab also subtracts it so
        /// GrabValidated arrives about when the fade ends.
        /// </summary>
        private const float StateFade = 0.1f;

        private readonly MimicDisguise disguise;
        private readonly Animator body;                 // the visible rig
        private readonly Animator driver;              // the off-screen copy of the game's movement animator
        private readonly RuntimeAnimatorController maskedController;
        private readonly RuntimeAnimatorController othersController;   // what StartOfRound gives a connected client's body

        /// <summary>
        /// driverParams is filled lazily by DriverReady, while bodyParams is refilled on every
        /// controller swap, so a write is skipped on any side whose controller lacks that name.
        /// </summary>
        private readonly HashSet<string> driverParams = new HashSet<string>();
        private readonly HashSet<string> bodyParams = new HashSet<string>();
        /// <summary>
        /// Maps layer name to body layer index, including -1 for a missing layer; cleared on each
        /// controller swap because indices belong to one controller.
        /// </summary>
        private readonly Dictionary<string, int> bodyLayers = new Dictionary<string, int>();
        private readonly List<IRigConstraint> armRigs = new List<IRigConstraint>();
        // Mirroring is keyed on the shown state's full-path hash, per driver layer.
        internal bool OnPlayerBody { get; private set; }
        internal Animator Body => body;
        /// <summary>
        /// Holds one full-path hash per driver layer, with 0 meaning nothing shown yet on that
        /// layer.
        /// </summary>
        private int[] shownStates = System.Array.Empty<int>();
        private float emoteWeight, holdWeight;
        private bool wasCrouching;
        /// <summary>
        /// Time.time at which GrabValidated is set by Tick; -1 means none is pending.
        /// </summary>
        private float grabValidateAt = -1;

        private MimicAnimator(MimicDisguise disguise, Animator body, Animator driver, RuntimeAnimatorController masked, RuntimeAnimatorController others)
        {
            this.disguise = disguise;
            this.body = body;
            this.driver = driver;
            maskedController = masked;
            othersController = others;
        }

        // The driver's parameters are read once it is initialized; until then no commands reach it.
        private bool DriverReady()
        {
            // Once any name is cached the driver counts as ready for good; a controller with no
            // parameters would be re-read on every call.
            if (driverParams.Count > 0)
            {
                return true;
            }
            if (!driver.isInitialized)
            {
                return false;
            }
            foreach (var p in driver.parameters)
            {
                driverParams.Add(p.name);
            }
            if (driverParams.Contains("animationSpeed"))
            {
                // Starts clips playing forward until Tick sets the direction.
                driver.SetFloat("animationSpeed", 1);
            }
            return driverParams.Count > 0;
        }

        internal static MimicAnimator? Create(MimicDisguise disguise)
        {
            var masked = disguise.Masked;
            var masterAnimator = masked.creatureAnimator;
            // Returning null leaves the Masked on its own controller and animations.
            if (masterAnimator == null || masterAnimator.runtimeAnimatorController == null)
            {
                return null;
            }
            // A Masked variant without the player's rig keeps its own animations.
            if (masterAnimator.transform.Find("spine") == null)
            {
                Plugin.Log.LogWarning($"Masked rig doesn't match the player rig ({masterAnimator.transform.name}); keeping Masked animations");
                return null;
            }

            var controller = BetterEmotesCompat.LocalController;
            var others = BetterEmotesCompat.OthersController;
            var source = "BetterEmotes";
            // Both compat controllers are needed; if either is missing, the pair falls back to
            // StartOfRound's, and if those are missing too no mimic is made.
            if (controller == null || others == null)
            {
                controller = StartOfRound.Instance.localClientAnimatorController;
                others = StartOfRound.Instance.otherClientsAnimatorController;
                source = "vanilla";
            }
            if (controller == null || others == null)
            {
                return null;
            }

            var holder = new GameObject("PlayerMimicsAnimationDriver");
            // Parenting to the Masked ties the driver's lifetime to it; false keeps the local
            // transform unchanged.
            holder.transform.SetParent(masked.transform, false);
            var driver = holder.AddComponent<Animator>();
            driver.runtimeAnimatorController = controller;
            driver.applyRootMotion = false;
            // AlwaysAnimate keeps the state machine advancing even though the driver has no
            // renderer of its own, and root motion is off so it never moves its object.
            driver.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The driver's event component gets the disguise; the one added to the body further
            // down is given none here.
            holder.AddComponent<MimicAnimationEvents>().Disguise = disguise;

            // The body's current controller is saved as the Masked controller that ShowMaskedBody
            // later restores.
            var mimic = new MimicAnimator(disguise, masterAnimator, driver, masterAnimator.runtimeAnimatorController, others);
            mimic.FindArmRigs();
            mimic.ShowPlayerBody();
            if (masterAnimator.GetComponent<MimicAnimationEvents>() == null)
            {
                masterAnimator.gameObject.AddComponent<MimicAnimationEvents>();
            }
            Plugin.Log.LogInfo($"Masked #{masked.thisEnemyIndex}: player animations on ({source}, {mimic.armRigs.Count} arm IK)");
            return mimic;
        }

        internal void Destroy()
        {
            if (driver != null)
            {
                Object.Destroy(driver.gameObject);
            }
        }

        internal void ShowPlayerBody()
        {
            SetBodyController(othersController);
            OnPlayerBody = true;
            // Forget what was shown so the driver's current states are shown again.
            System.Array.Clear(shownStates, 0, shownStates.Length);
            // Copies only parameters the driver also has, and only bools, floats and ints;
            // triggers are left alone. When DriverReady has not run yet, driverParams is empty and
            // nothing is copied.
            foreach (var p in body.parameters)
            {
                if (!driverParams.Contains(p.name))
                {
                    continue;
                }
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        body.SetBool(p.name, driver.GetBool(p.name));
                        break;
                    case AnimatorControllerParameterType.Float:
                        body.SetFloat(p.name, driver.GetFloat(p.name));
                        break;
                    case AnimatorControllerParameterType.Int:
                        body.SetInteger(p.name, driver.GetInteger(p.name));
                        break;
                }
            }
        }

        internal void ShowMaskedBody()
        {
            SetBodyController(maskedController);
            OnPlayerBody = false;
        }

        private void SetBodyController(RuntimeAnimatorController controller)
        {
            body.runtimeAnimatorController = controller;
            // Rebind resets the body's bindings and state for the new controller before its
            // parameter names are re-read.
            body.Rebind();
            bodyParams.Clear();
            foreach (var p in body.parameters)
            {
                bodyParams.Add(p.name);
            }
            // Layer indices from the previous controller would be wrong, so they are looked up
            // again on demand.
            bodyLayers.Clear();
            // The rigs are rebuilt after the rebind.
            foreach (var rig in disguise.Masked.GetComponentsInChildren<RigBuilder>(true))
            {
                rig.Clear();
                rig.Build();
            }
        }

        // Hands/arms IK chains only.
        private void FindArmRigs()
        {
            armRigs.Clear();
            // Inactive chains are included; the tip's name is lowercased, so a tip named "Hand.R"
            // matches "hand".
            foreach (var chain in disguise.Masked.GetComponentsInChildren<ChainIKConstraint>(true))
            {
                var tip = chain.data.tip;
                if (tip == null)
                {
                    continue;
                }
                var name = tip.name.ToLowerInvariant();
                if (name.Contains("hand") || name.Contains("arm"))
                {
                    armRigs.Add(chain);
                }
            }
        }

        internal void Bool(string name, bool value)
        {
            // Null or empty names are dropped before any lookup.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (DriverReady() && driverParams.Contains(name))
            {
                driver.SetBool(name, value);
            }
            if (OnPlayerBody && bodyParams.Contains(name))
            {
                body.SetBool(name, value);
            }
        }

        internal void Float(string name, float value)
        {
            if (DriverReady() && driverParams.Contains(name))
            {
                driver.SetFloat(name, value);
            }
            if (OnPlayerBody && bodyParams.Contains(name))
            {
                body.SetFloat(name, value);
            }
        }

        internal void Integer(string name, int value)
        {
            if (DriverReady() && driverParams.Contains(name))
            {
                driver.SetInteger(name, value);
            }
            if (OnPlayerBody && bodyParams.Contains(name))
            {
                body.SetInteger(name, value);
            }
        }

        internal void Trigger(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (DriverReady() && driverParams.Contains(name))
            {
                // Resetting before setting clears any still-pending instance so the trigger is
                // freshly set on both animators.
                driver.ResetTrigger(name);
                driver.SetTrigger(name);
            }
            if (OnPlayerBody && bodyParams.Contains(name))
            {
                body.ResetTrigger(name);
                body.SetTrigger(name);
            }
        }

        /// <summary>
        /// Only OnGrab uses this, to clear a Throw left pending from an earlier drop.
        /// </summary>
        private void ResetTrigger(string name)
        {
            if (DriverReady() && driverParams.Contains(name))
            {
                driver.ResetTrigger(name);
            }
            if (OnPlayerBody && bodyParams.Contains(name))
            {
                body.ResetTrigger(name);
            }
        }

        internal void Tick(Vector3 velocity, bool moving, MimicVisualState state, GrabbableObject? held)
        {
            // Nothing is updated while the Masked controller is on the body or before the driver
            // has parameters.
            if (!OnPlayerBody || !DriverReady())
            {
                return;
            }
            var dt = Time.deltaTime;
            // Any emote stops the walking animations.
            var emoting = state.Emote is > 0 and < TooManyEmotesCompat.Base;
            moving &= state.Emote == 0;
            // Velocity is moved into the disguise's local space, so x is sideways and z is
            // forward.
            var local = disguise.transform.InverseTransformDirection(velocity);
            var dir = new Vector2(local.x, local.z);
            // Near-zero velocities keep their raw direction instead of being normalized.
            if (dir.sqrMagnitude > 0.0001f)
            {
                dir.Normalize();
            }
            Bool("Walking", moving);
            Bool("Sprinting", moving && state.Sprinting);
            Bool("Sideways", moving && Mathf.Abs(dir.y) < 0.3f);
            // Backward (0,-1) and left (-1,0) both have x and y below 0.5, so they give -1 and
            // play in reverse; forward (0,1) and right (1,0) give 1. Sideways holds for left and
            // right since |y| is 0 there.
            Float("animationSpeed", moving && dir.y < 0.5f && dir.x < 0.5f ? -1 : 1);
            // startCrouching fires only on the false-to-true change, not every crouched frame.
            if (state.Crouching && !wasCrouching)
            {
                Trigger("startCrouching");
            }
            wasCrouching = state.Crouching;
            Bool("crouching", state.Crouching);
            Bool("hinderedMovement", false);

            Integer("emoteNumber", emoting ? state.Emote : 0);

            // Sets the GrabValidated scheduled by OnGrab once its time passes, then clears the
            // schedule.
            if (grabValidateAt > 0 && Time.time >= grabValidateAt)
            {
                grabValidateAt = -1;
                Bool("GrabValidated", true);
            }

            CopyDriverStates();
            Weights(dt, emoting, held);
        }

        // Shows the driver's state only on a full-path-hash change. The cross-fade goes to the
        // first body layer that has that state, or isn't made at all.
        private void CopyDriverStates()
        {
            if (driverParams.Contains("animationSpeed") && bodyParams.Contains("animationSpeed"))
            {
                var speed = driver.GetFloat("animationSpeed");
                if (body.GetFloat("animationSpeed") != speed)
                {
                    body.SetFloat("animationSpeed", speed);
                }
            }
            // A new array is all zeros, so every layer is shown again after the driver's layer
            // count changes.
            if (shownStates.Length != driver.layerCount)
            {
                shownStates = new int[driver.layerCount];
            }
            for (var layer = 0; layer < shownStates.Length; layer++)
            {
                // During a transition the destination state is mirrored, so the body starts
                // heading there at once.
                var shown = driver.IsInTransition(layer)
                    ? driver.GetNextAnimatorStateInfo(layer)
                    : driver.GetCurrentAnimatorStateInfo(layer);
                var hash = shown.fullPathHash;
                // Skipping unchanged hashes means one cross-fade per state change rather than one
                // every frame.
                if (hash == 0 || hash == shownStates[layer])
                {
                    continue;
                }
                shownStates[layer] = hash;
                // Only the lowest-indexed body layer holding that state is cross-faded; if none
                // has it, nothing changes.
                for (var b = 0; b < body.layerCount; b++)
                {
                    if (body.HasState(b, hash))
                    {
                        body.CrossFadeInFixedTime(hash, StateFade, b);
                        break;
                    }
                }
            }
        }

        private void Weights(float dt, bool emoting, GrabbableObject? held)
        {
            // UpperBodyEmotes and SpecialAnimations are forced to 0 on every tick.
            SetLayerWeight("UpperBodyEmotes", 0);
            // With dt 0.02 the factor is 0.2, so starting an emote moves the weight 0 to 0.2 to
            // 0.36, while holding uses a factor of 0.5: 0 to 0.5 to 0.75.
            emoteWeight = Mathf.Lerp(emoteWeight, emoting ? 1 : 0, 10 * dt);
            SetLayerWeight("EmotesNoArms", emoteWeight);

            holdWeight = Mathf.Lerp(holdWeight, held != null ? 1 : 0, 25 * dt);
            SetLayerWeight("HoldingItemsRightHand", holdWeight);
            // For one-handed items the two-handed layer takes the rest: 0.8 on the right-hand layer
            // gives 0.2 here.
            SetLayerWeight("HoldingItemsBothHands", held == null || held.itemProperties.twoHandedAnimation ? holdWeight : 1 - holdWeight);
            SetLayerWeight("SpecialAnimations", 0);

            foreach (var arm in armRigs)
            {
                // Arm IK chains are set to full weight on every tick.
                arm.weight = 1;
            }
        }

        private void SetLayerWeight(string layer, float weight)
        {
            // A -1 result is cached too, so a missing layer is looked up once per controller.
            if (!bodyLayers.TryGetValue(layer, out var index))
            {
                index = body.GetLayerIndex(layer);
                bodyLayers[layer] = index;
            }
            if (index >= 0)
            {
                body.SetLayerWeight(index, weight);
            }
        }

        internal void OnGrab(GrabbableObject item)
        {
            // Earlier grab flags and a pending Throw are cleared before Grab and the item's own
            // grab bool are set; GrabValidated follows later from Tick.
            Bool("GrabInvalidated", false);
            Bool("GrabValidated", false);
            Bool("cancelHolding", false);
            ResetTrigger("Throw");
            Bool("Grab", true);
            Bool(item.itemProperties.grabAnim, true);
            // A grab time of 0 uses 0.4, giving validation 0.3 s later; a grab time of 0.2 gives
            // 0.1, which is raised to the 0.15 s floor.
            var t = item.itemProperties.grabAnimationTime > 0 ? item.itemProperties.grabAnimationTime : 0.4f;
            grabValidateAt = Time.time + Mathf.Max(0.15f, t - StateFade);
        }

        internal void OnSwitch(GrabbableObject? old, GrabbableObject now)
        {
            // The old item's grab bool is turned off before the new item's is turned on.
            if (old != null)
            {
                Bool(old.itemProperties.grabAnim, false);
            }
            if (now == null)
            {
                Bool("Grab", false);
                Bool("cancelHolding", true);
                return;
            }
            Bool("Grab", true);
            Bool(now.itemProperties.grabAnim, true);
            if (old != null)
            {
                // The two-handed switch trigger fires when either item is two-handed; with no old
                // item, only the bools are set and no switch triggers fire.
                if (now.itemProperties.twoHandedAnimation || old.itemProperties.twoHandedAnimation)
                {
                    Trigger("SwitchHoldAnimationTwoHanded");
                }
                Trigger("SwitchHoldAnimation");
                Trigger(now.itemProperties.pocketAnim);
            }
            // Switching validates at once, without the delay that OnGrab uses.
            Bool("GrabValidated", true);
            Bool("cancelHolding", false);
        }

        internal void OnDrop(GrabbableObject? item)
        {
            // Clearing the schedule keeps a drop made before the grab delay from later setting
            // GrabValidated.
            grabValidateAt = -1;
            Bool("Grab", false);
            if (item != null)
            {
                Bool(item.itemProperties.grabAnim, false);
            }
            Bool("cancelHolding", true);
            Trigger("Throw");
        }

        internal void MaskedBool(string name, bool value)
        {
            // Writes only while the Masked controller is on the body; the driver is never touched.
            if (!OnPlayerBody && bodyParams.Contains(name))
            {
                body.SetBool(name, value);
            }
        }

        internal void StopDriver()
        {
            // Disabling the driver Animator stops its state advancing; OnPlayerBody is left as it
            // was.
            driver.enabled = false;
        }
    }
}
