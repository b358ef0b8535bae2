/*
 * Gives Masked kills a custom Coroner cause of death. Init registers a generic cause and a
 * self-copy cause, RegisterFor adds a cause for one name whose lines mention that player, and
 * ReportKill picks one of these for a victim. Each cause is a tag registered through Coroner's
 * API. Its text lines are built as an XML document and pushed into Coroner's language handlers by
 * reflection. The injected set limits each tag to one injection, and ReportKill uses a per-name
 * tag only if it is already registered, so RegisterFor has to run for a name before kills credited
 * to it.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Coroner;
using GameNetcodeStuff;
using HarmonyLib;

namespace PlayerMimics;

// Optional Coroner integration. Everything here touches Coroner, so it must only be
// called once Coroner is known to be loaded.
internal static class CoronerBridge
{
    /// <summary>
    /// Tag of the fallback cause, and also the prefix of every per-name tag that TagFor builds.
    /// </summary>
    const string GenericTag = "DeathEnemyPlayerMimic";
    const string SelfTag = "DeathEnemyPlayerMimicSelf";

    /// <summary>
    /// NoInlining keeps each entry point a separate JIT unit, so Coroner types are resolved only
    /// when one of these methods actually runs, not when a caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Init()
    {
        Inject(GenericTag, new[] {
            "Was killed by a Masked disguised as a crewmate.",
            "Trusted the wrong crewmate.",
            "Never asked for a second opinion.",
            "Walked with the Impostor.",
            "Counted the crew. Got one too many.",
            "Was sure it was a friend.",
            "Didn't notice the extra crewmate.",
            "Never checked who they were talking to.",
            "Was led away by a familiar face.",
            "Heard a friendly voice. It wasn't.",
            "Let the wrong one carry the scrap.",
            "Thought everyone made it back to the ship.",
        });
        Inject(SelfTag, new[] {
            "Was killed by a Masked disguised as themselves.",
            "Met their own double. It went badly.",
            "Was replaced.",
            "Was killed by their own face.",
            "Found out what they look like from behind.",
            "Had a familiar voice in their ear.",
            "Was outplayed by themselves.",
            "Lost an argument with themselves.",
        });
        Plugin.Log.LogInfo("Coroner integration on");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RegisterFor(string name) => Inject(TagFor(name), NamedLines(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void ReportKill(string copiedName, PlayerControllerB victim)
    {
        // Copying yourself gets the "as themselves" cause.
        string tag = victim.playerUsername == copiedName ? SelfTag : TagFor(copiedName);
        // Names that were never registered fall back to the generic cause.
        if (!API.IsRegistered(tag)) tag = GenericTag;
        // Cause registers the tag if it is missing, so the GenericTag fallback is registered here
        // even if Init never ran.
        API.SetCauseOfDeath(victim, Cause(tag));
    }

    static string[] NamedLines(string name) => new[] {
        $"Was killed by a Masked disguised as {name}.",
        $"Trusted {name}. It wasn't {name}.",
        $"Followed {name} somewhere quiet.",
        $"Should have asked {name} a security question.",
        $"Got too close to the thing wearing {name}.",
        $"Thought {name} was acting a bit off.",
        $"Took {name} at their word.",
        $"Was walked home by {name}. Not the real one.",
        $"Asked {name} to wait up. It did.",
        $"Answered when {name} called.",
        $"Followed {name}'s voice into the dark.",
        $"Was told by {name} that it was safe.",
        $"Stuck with {name}. Big mistake.",
        $"Never saw what was wearing {name}.",
        $"Didn't know {name} had already died.",
        $"Learned {name} wasn't {name}.",
    };

    // FNV-1a hash of the name, as a hex suffix.
    static string TagFor(string name)
    {
        const uint offsetBasis = 2166136261u;
        const uint prime = 16777619u;
        uint h = offsetBasis;
        // Each UTF-16 char is XORed in whole, not byte by byte, and the multiply wraps in uint, so
        // a given name always yields the same eight-digit lowercase hex suffix.
        foreach (char c in name) { h ^= c; h *= prime; }
        return $"{GenericTag}As{h:x8}";
    }

    static AdvancedCauseOfDeath Cause(string tag) =>
        !API.IsRegistered(tag) ? API.Register(tag) : AdvancedCauseOfDeath.Registry[tag];

    static readonly System.Collections.Generic.HashSet<string> injected = new();

    // Appended to Coroner's own language data tables rather than waiting for a language
    // file on disk, reached through the Coroner plugin instance.
    static void Inject(string tag, string[] lines)
    {
        // Add returns false for a tag already seen, so calling RegisterFor again for the same name
        // injects nothing more.
        if (!injected.Add(tag)) return;
        Cause(tag);
        var section = new XElement("strings");
        // Yields base/strings elements named after the tag, one per line, each carrying its text
        // in a text attribute.
        foreach (var text in lines) section.Add(new XElement(tag, new XAttribute("text", text)));
        var doc = new XDocument(new XElement("base", section));
        var plugin = Coroner.Plugin.Instance;
        foreach (var field in new[] { "LanguageHandler", "FallbackLanguageHandler" })
        {
            // Both handlers are looked up by name through reflection, and a missing field, a null
            // handler or an absent method is skipped without throwing.
            var handler = AccessTools.Field(typeof(Coroner.Plugin), field)?.GetValue(plugin);
            var populate = handler == null ? null : AccessTools.Method(handler.GetType(), "PopulateLanguageData");
            populate?.Invoke(handler, new object[] { doc, true });
        }
    }
}
