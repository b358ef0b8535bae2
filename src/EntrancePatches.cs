/*
 * Replaces the entrance teleport's per-frame update with one that leaves mimics out of the
 * near-activity check. The prefix always returns false, so the game's own Update never runs for
 * any entrance. Once an exit point is found, living enemies are scanned at most once a second, and
 * the hover tip changes only when the result differs from the last scan.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Reimplements the near-entrance enemy check so that mimics do not trigger
/// the activity warning.
/// </summary>
[HarmonyPatch(typeof(EntranceTeleport))]
internal static class EntrancePatches
{
    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    private static bool Update(EntranceTeleport __instance)
    {
        EntranceTeleport self = __instance;
        if (self.triggerScript == null || !self.isEntranceToBuilding) return false;
        if (self.checkForEnemiesInterval > 0f)
        {
            self.checkForEnemiesInterval -= Time.deltaTime;
            return false;
        }
        if (!self.gotExitPoint)
        {
            if (self.FindExitPoint()) self.gotExitPoint = true;
            return false;
        }

        // Restarting the one-second countdown here means the scan below runs at most once per
        // second.
        self.checkForEnemiesInterval = 1f;

        bool enemyNear = false;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (MimicDisguise.Of(enemy) != null) continue; // mimics don't count
            if (Vector3.Distance(enemy.transform.position,
                self.exitScript.entrancePoint.transform.position) < 7.7f)
            { enemyNear = true; break; }
        }

        // Comparing with the previous result means the tip is rewritten only when the result
        // changes.
        if (enemyNear && !self.enemyNearLastCheck)
        {
            self.enemyNearLastCheck = true;
            self.triggerScript.hoverTip = "[Near activity detected!]";
        }
        else if (!enemyNear && self.enemyNearLastCheck)
        {
            self.enemyNearLastCheck = false;
            self.triggerScript.hoverTip = "Enter: [LMB]";
        }
        return false;
    }
}
