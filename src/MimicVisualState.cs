using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

/// <summary>Everything a mimic looks like beyond its suit.</summary>
internal struct MimicVisualState
{
    /// <summary>Mask off, eyes open, stalking on sight (NPC-clone semantics).</summary>
    public bool Hostile;

    /// <summary>Running animation at guard speed instead of walking.</summary>
    public bool Sprinting;

    /// <summary>Crouching animation, disguise collider crouched.</summary>
    public bool Crouching;

    /// <summary>Emote index from the shared catalog, -1 for none.</summary>
    public int Emote;

    /// <summary>Sign text the mimic shows.</summary>
    public string SignText;

    /// <summary>
    /// Value comparison for telling whether anything visible changed.
    /// </summary>
    public readonly bool SameAs(MimicVisualState o)
    {
        // A null sign text equals an empty one, so going from null to "" counts as no change.
        return Hostile == o.Hostile && Sprinting == o.Sprinting && Crouching == o.Crouching
            && Emote == o.Emote && (SignText ?? "") == (o.SignText ?? "");
    }
}
