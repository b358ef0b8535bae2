using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PlayerMimics;

/// <summary>Each player's choice from the voice popup, kept in their own config.</summary>
internal enum ConsentChoice { Unset, Allow, Deny }

/// <summary>
/// Every peer: asks the local player whether their voice may go to the host, telling what the
/// host does with it, and keeps the answer in the config.
/// </summary>
internal sealed class ConsentPopup : MonoBehaviour
{
    GUIStyle style;

    // A host that wants voices may play short things a player said back as they were (random
    // clips whenever its AI is not in use); its status doesn't say more.
    static bool HostReplays => ModNetwork.HostWantsVoice;

    void Update()
    {
        var key = Cfg.ResetConsentKey.Value;
        if (key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame)
            Choose(ConsentChoice.Unset);

        // An Allow that didn't cover what the host does now is asked again.
        if (ModNetwork.Instance != null && ModNetwork.HostStatusKnown && Cfg.VoiceConsent.Value == ConsentChoice.Allow
            && ((ModNetwork.HostSavesAudio && !Cfg.ConsentIncludedSaving.Value)
                || (ModNetwork.HostCollectsText && !Cfg.ConsentIncludedTraining.Value)
                || (HostReplays && !Cfg.ConsentIncludesReplay.Value)))
            Choose(ConsentChoice.Unset);
    }

    void Choose(ConsentChoice choice)
    {
        var allow = choice == ConsentChoice.Allow;
        Cfg.VoiceConsent.Value = choice;
        Cfg.ConsentIncludedSaving.Value = allow && ModNetwork.HostSavesAudio;
        Cfg.ConsentIncludesReplay.Value = allow && HostReplays;
        Cfg.ConsentIncludedTraining.Value = allow && ModNetwork.HostCollectsText;
        ModNetwork.Instance?.SendConsent();
    }

    void OnGUI()
    {
        if (ModNetwork.Instance == null || !ModNetwork.HostStatusKnown || Cfg.VoiceConsent.Value != ConsentChoice.Unset) return;
        style ??= new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = true };

        var uses = new List<string>();
        if (ModNetwork.HostAiOnline) uses.Add("an AI copy of your voice is made on the host's PC, and Masked copying you talk with it");
        if (HostReplays) uses.Add("short things you said can be played back as they were by a Masked copying you");
        if (ModNetwork.HostSavesAudio) uses.Add("the host saves what you say to disk as audio files");
        if (ModNetwork.HostCollectsText) uses.Add("the host collects the Masked's decisions as text for training an AI");
        var text = "<b>Voice cloning</b>\n\nIf you allow it, your voice chat also goes to the host" +
                   (uses.Count > 0 ? ":\n- " + string.Join("\n- ", uses) : ", which doesn't use it right now.") +
                   "\n\nDeny: your voice isn't sent. You can change this in the config.";

        var box = new Rect(Screen.width / 2f - 260, Screen.height / 2f - 160, 520, 320);
        GUI.Box(box, "");
        GUI.Label(new Rect(box.x + 20, box.y + 15, box.width - 40, box.height - 80), text, style);
        if (GUI.Button(new Rect(box.x + 20, box.yMax - 55, 230, 40), "Allow")) Choose(ConsentChoice.Allow);
        if (GUI.Button(new Rect(box.xMax - 250, box.yMax - 55, 230, 40), "Deny")) Choose(ConsentChoice.Deny);
    }
}
