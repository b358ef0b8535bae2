using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// MaskedPlayerEnemy is the mimic body itself. These patches redirect its
/// AI, hearing, attacks, sound and movement into the mimic controller and
/// keep the body in whatever the mimic wears.
/// </summary>
[HarmonyPatch(typeof(MaskedPlayerEnemy))]
internal static class MaskedPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void Start(MaskedPlayerEnemy __instance)
    {
        // Only the host turns masked enemies into mimics.
        if (__instance.IsServer) HostServices.Instance?.OnMaskedStart(__instance);
    }

    // Replace the AI tick wholesale for mimics.
    [HarmonyPrefix]
    [HarmonyPatch("DoAIInterval")]
    private static bool DoAIInterval(MaskedPlayerEnemy __instance)
    {
        MimicBrain brain = __instance.GetComponent<MimicBrain>();

        // Still being set up as a mimic: skip the vanilla tick until then.
        if (brain == null &&
            HostServices.Instance != null && HostServices.Instance.SettingUp(__instance))
            return false;

        // A body with no brain is a vanilla masked enemy. A dead mimic also falls back to the
        // vanilla tick.
        if (brain == null || __instance.isEnemyDead) return true;
        // During a kill or other special animation, neither tick runs.
        if (__instance.inSpecialAnimation) return false;

        brain.Tick();

        // The mimic drives the body's movement.
        if (__instance.moveTowardsDestination && __instance.agent.enabled &&
            __instance.agent.isOnNavMesh)
        {
            // The destination is only recorded once SetDestination succeeds, so a failed path is
            // retried on the next tick. An unchanged one is not reissued.
            Vector3 destination = brain.HazardSafeDestination(__instance.destination);
            if (destination != __instance.prevDestination &&
                __instance.agent.SetDestination(destination))
                __instance.prevDestination = destination;
        }

        // The vanilla tick is skipped, so position sync has to happen here, once per AI interval.
        __instance.SyncPositionToClients();
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void Update(MaskedPlayerEnemy __instance)
    {
        // Only the owner, which moves the agent, applies the mimic's speed.
        if (!__instance.IsOwner) return;
        __instance.GetComponent<MimicBrain>()?.ApplySpeed();
    }

    // Mimics keep their look; the body only has to stay enabled and shown.
    [HarmonyPrefix]
    [HarmonyPatch("SetVisibilityOfMaskedEnemy")]
    private static bool SetVisibility(MaskedPlayerEnemy __instance)
    {
        MimicDisguise disguise = MimicDisguise.Of(__instance);
        if (disguise == null) return true;

        // The mesh is re-enabled once, when the body was turned off, not on every call.
        if (!__instance.enemyEnabled)
        {
            __instance.enemyEnabled = true;
            __instance.EnableEnemyMesh(true);
        }
        return false;
    }

    // The disguise points the head itself.
    [HarmonyPrefix]
    [HarmonyPatch("LookAtFocusedPosition")]
    private static bool LookAtFocusedPosition(MaskedPlayerEnemy __instance)
    {
        MimicDisguise disguise = MimicDisguise.Of(__instance);
        if (disguise == null) return true;

        disguise.LookAtFocused();
        return false;
    }

    // Only a hostile mimic attacks on contact.
    [HarmonyPrefix]
    [HarmonyPatch("OnCollideWithPlayer")]
    private static bool OnCollideWithPlayer(MaskedPlayerEnemy __instance)
    {
        MimicDisguise disguise = MimicDisguise.Of(__instance);
        // Vanilla masked enemies always collide as usual.
        return disguise == null || disguise.State.Hostile;
    }

    [HarmonyPrefix]
    [HarmonyPatch("SetHandsOutClientRpc")]
    private static void NoHandsOut(MaskedPlayerEnemy __instance, ref bool setOut)
    {
        // Forced off before the RPC body runs, so a mimic never shows outstretched hands on any
        // client.
        if (MimicDisguise.Of(__instance) != null) setOut = false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("DetectNoise")]
    private static bool DetectNoise(MaskedPlayerEnemy __instance, Vector3 noisePosition,
        float noiseLoudness, int noiseID)
    {
        // For mimics the vanilla handler is skipped on every machine. Only the owner of a living
        // mimic that is not in a special animation passes the noise to the brain.
        if (MimicDisguise.Of(__instance) == null) return true;

        if (__instance.IsOwner && !__instance.isEnemyDead && !__instance.inSpecialAnimation)
            __instance.GetComponent<MimicBrain>()?.OnNoise(noisePosition, noiseLoudness, noiseID);
        return false;
    }

    // Mimics leave the body's mask glow alone.
    [HarmonyPrefix]
    [HarmonyPatch("SetMaskGlow")]
    private static bool SetMaskGlow(MaskedPlayerEnemy __instance)
    {
        // Returns false for mimics, so the original never changes their glow.
        return MimicDisguise.Of(__instance) == null;
    }

    // Remembers the victim of a mimic kill for the postfix.
    [HarmonyPrefix]
    [HarmonyPatch("FinishKillAnimation")]
    [HarmonyPriority(Priority.First)] // before any other kill side effect
    private static void FinishKillAnimationPrefix(MaskedPlayerEnemy __instance,
        bool killedPlayer, out PlayerControllerB __state)
    {
        // As an out parameter, __state must be set on every path. Null tells the postfix to do
        // nothing.
        __state = null;
        PlayerControllerB victim = __instance.inSpecialAnimationWithPlayer;
        MimicDisguise disguise = MimicDisguise.Of(__instance);
        // Vanilla bodies, kills that did not kill and animations with no victim all leave __state
        // null.
        if (!killedPlayer || victim == null || disguise == null) return;

        __state = victim;
        // Before Coroner's own prefix; only when the victim really died.
        if (victim.isPlayerDead) CoronerCompat.OnKill(disguise, victim);
    }

    [HarmonyPostfix]
    [HarmonyPatch("FinishKillAnimation")]
    private static void FinishKillAnimationPostfix(MaskedPlayerEnemy __instance,
        PlayerControllerB __state)
    {
        // The victim was read in the prefix, before the original ran. Only the host's brain learns
        // of the kill.
        if (__state != null && __instance.IsServer)
            __instance.GetComponent<MimicBrain>()?.OnKilled(__state);
    }

    // A living mimic flinches when hit; on the host its brain reacts to the attacker.
    [HarmonyPostfix]
    [HarmonyPatch("HitEnemy")]
    private static void HitEnemy(MaskedPlayerEnemy __instance,
        PlayerControllerB playerWhoHit)
    {
        // The flinch runs on every machine, but never for a dead mimic.
        if (MimicDisguise.Of(__instance) != null && !__instance.isEnemyDead)
            __instance.creatureAnimator.SetTrigger("Damage");

        // Reached for every masked body on the host. Bodies without a brain skip OnHit through the
        // null check.
        if (__instance.IsServer)
            __instance.GetComponent<MimicBrain>()?.OnHit(playerWhoHit);
    }
}

[HarmonyPatch(typeof(EnemyAI))]
internal static class EnemyPatches
{
    // When the renderer lists of a mimic body hold destroyed renderers, rebuild
    // them from the body's own meshes, leaving out players and held items.
    [HarmonyPrefix]
    [HarmonyPatch("EnableEnemyMesh")]
    private static void EnableEnemyMesh(EnemyAI __instance)
    {
        // Other enemies and vanilla masked bodies keep their renderer lists untouched.
        if (__instance is not MaskedPlayerEnemy || MimicDisguise.Of(__instance) == null)
            return;
        // Unity's null test is also true for destroyed renderers, which is what triggers the
        // rebuild.
        if (__instance.skinnedMeshRenderers.All(r => r != null) &&
            __instance.meshRenderers.All(r => r != null))
            return; // nothing to repair

        __instance.skinnedMeshRenderers =
            __instance.GetComponentsInChildren<SkinnedMeshRenderer>().Where(Own).ToArray();
        __instance.meshRenderers =
            __instance.GetComponentsInChildren<MeshRenderer>().Where(Own).ToArray();
    }

    /// <summary>
    /// A renderer under a player controller or a held item belongs to that object, not to the body.
    /// </summary>
    private static bool Own(Renderer r)
    {
        return r.GetComponentInParent<PlayerControllerB>() == null &&
               r.GetComponentInParent<GrabbableObject>() == null;
    }
}

/// <summary>
/// Mimics play none of the creature's state audio (PlayAudioOfCurrentState).
/// </summary>
[HarmonyPatch(typeof(EnemyAI))]
internal static class EnemyStateSoundPatches
{
    [HarmonyPrefix]
    [HarmonyPatch("PlayAudioOfCurrentState")]
    private static bool PlayAudioOfCurrentState(EnemyAI __instance)
    {
        return MimicDisguise.Of(__instance) == null;
    }
}

/// <summary>
/// The mask's idle talk plays only for masked enemies left vanilla.
/// </summary>
[HarmonyPatch(typeof(RandomPeriodicAudioPlayer))]
internal static class MaskSoundPatches
{
    /// <summary>
    /// Caches the parent lookup so it runs once per audio player, not every frame. Null results are
    /// cached too.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<RandomPeriodicAudioPlayer,
        MaskedPlayerEnemy> owners = new();

    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    private static bool Update(RandomPeriodicAudioPlayer __instance)
    {
        if (!owners.TryGetValue(__instance, out MaskedPlayerEnemy enemy))
        {
            // Capped so that ended rounds cannot pile up destroyed players here.
            if (owners.Count > 256) owners.Clear();
            owners[__instance] =
                enemy = __instance.GetComponentInParent<MaskedPlayerEnemy>();
        }
        // An audio player outside any masked enemy always plays.
        if (enemy == null) return true;
        // Without HostServices, every masked enemy keeps its idle talk.
        return HostServices.Instance == null || HostServices.Instance.LeftVanilla(enemy);
    }
}
