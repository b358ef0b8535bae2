using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Tells the host when a player's dead body spawns.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("SpawnDeadBody")]
    private static void SpawnDeadBody(PlayerControllerB deadPlayerController)
    {
        // Only the host tracks deaths. A null body controller is ignored.
        if (!HostServices.IsHost || deadPlayerController == null) return;
        HostServices.Instance?.OnPlayerDied(deadPlayerController);
    }
}

/// <summary>
/// Footstep and arm animation events read the player controller; on a model
/// with none the event is skipped.
/// </summary>
[HarmonyPatch]
internal static class PlayerAnimationEventsPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>
        TargetMethods()
    {
        foreach (string name in new[] {
            "PlayFootstepServer", "PlayFootstepLocal", "LimpForward",
            "LockArmsToCamera", "UnlockArmsFromCamera" })
        {
            System.Reflection.MethodInfo m =
                AccessTools.Method(typeof(PlayerAnimationEvents), name);
            // AccessTools.Method gives null for a missing method. Such names are skipped, so the
            // other events still get patched.
            if (m != null) yield return m;
        }
    }

    private static bool Prefix(PlayerAnimationEvents __instance)
    {
        // Returning false skips the original event, which would otherwise read the missing
        // controller.
        return __instance.thisPlayerController != null;
    }
}

/// <summary>
/// Tells every mimic when the ship leaves.
/// </summary>
[HarmonyPatch(typeof(StartOfRound))]
internal static class RoundPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("ShipLeave")]
    private static void ShipLeave()
    {
        // A postfix, so it runs after the original ShipLeave. Every brain in MimicBrain.All
        // receives the event.
        foreach (MimicBrain brain in MimicBrain.All)
            brain.AddEvent("The ship is leaving!", null, 0f, true);
    }
}
