/*
 * Each frame, a configured key spawns a Masked in front of the local player that copies a chosen
 * player. Each GUI pass draws red name labels and yellow debug text above every live disguise
 * listed in MimicDisguise.All.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PlayerMimics;

// Host-only debugging. Both tools are off unless their config entry is enabled; the
// spawn key uses the same HostServices spawn path as the gameplay code.
internal sealed class DebugTools : MonoBehaviour
{
    GUIStyle style;

    void Update()
    {
        var key = Cfg.SpawnMaskedKey.Value;
        if (key == Key.None || Keyboard.current == null || !Keyboard.current[key].wasPressedThisFrame) return;
        if (!HostServices.IsHost || HostServices.Instance == null || RoundManager.Instance == null) return;

        var local = GameNetworkManager.Instance.localPlayerController;
        if (local == null || local.isPlayerDead || StartOfRound.Instance.inShipPhase)
        {
            Plugin.Log.LogInfo("Spawn key: land on a moon first");
            return;
        }
        var name = Cfg.SpawnCopies.Value.Trim();
        // A blank name, or one that matches no controlled player when case is ignored, makes the
        // Masked copy the local player.
        var target = name.Length > 0
            ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p =>
                  p.isPlayerControlled && string.Equals(p.playerUsername, name, System.StringComparison.OrdinalIgnoreCase)) ?? local
            : local;
        var pos = local.transform.position + local.transform.forward * 4f;
        // Placed 4 units ahead and turned 180 degrees from the player's yaw so it faces them, so a
        // yaw of 30 gives 210.
        if (HostServices.Instance.SpawnMasked(pos, local.transform.eulerAngles.y + 180f, target, false) != null)
            Plugin.Log.LogInfo("Spawned a Masked copying " + target.playerUsername);
    }

    void OnGUI()
    {
        var showBrain = Cfg.ShowBrainOverlay.Value && HostServices.IsHost;
        var showNames = Cfg.RevealMasked.Value && HostServices.IsHost;
        if (!showBrain && !showNames) return;
        var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (cam == null) return;
        // Created lazily because GUI.skin can only be used inside OnGUI, then reused on later
        // frames.
        style ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.LowerCenter, richText = true };
        foreach (var d in MimicDisguise.All)
        {
            if (d == null || d.Masked == null || d.Masked.isEnemyDead) continue;
            var world = d.transform.position + Vector3.up * 2.6f;
            var p = cam.WorldToScreenPoint(world);
            // A point with z at or below zero is behind the camera and would otherwise be drawn
            // mirrored on screen.
            if (p.z <= 0) continue;
            // WorldToScreenPoint uses the camera's rendering resolution, not the
            // window's, so scale the point to screen space.
            var scale = new Vector2((float)Screen.width / cam.pixelWidth, (float)Screen.height / cam.pixelHeight);
            // GUI space has its origin at the top left, so y is flipped. A camera rendering
            // 960x540 in a 1920x1080 window gives a scale of 2, which turns p=(480,270) into
            // (960,540).
            var pos = new Vector2(p.x * scale.x, Screen.height - p.y * scale.y);
            if (showNames)
            {
                GUI.color = Color.red;
                GUI.Label(new Rect(pos.x - 60, pos.y - 20, 120, 20), "<b>MASKED (" + d.Name + ")</b>", style);
            }
            if (showBrain && d.DebugText.Length > 0)
            {
                GUI.color = Color.yellow;
                GUI.Label(new Rect(pos.x - 200, pos.y - 110, 400, 90), d.DebugText, style);
            }
            // Resetting the color keeps the red or yellow tint from carrying over to later labels
            // or to other GUI drawn afterwards.
            GUI.color = Color.white;
        }
    }
}
