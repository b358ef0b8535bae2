/*
 * Declares the mod's settings as static BepInEx config entries and binds them all to the plugin's
 * config file in Bind. Each field stays null until Bind has run, so Bind must be called before any
 * other code reads a setting. The descriptions mark most entries as host only or per player. The
 * only entry with a change listener is CollectTrainingData: changing it calls ModNetwork's
 * BroadcastHostStatus straight away.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace PlayerMimics;

/// <summary>
/// Bind writes each field once, and other code reads it through Value. A ConfigEntry's Value
/// follows edits made after startup, such as from a config manager, so reading Value when it is
/// needed picks those edits up, while a copied value would not.
/// </summary>
internal static class Cfg
{
	/// <summary>
	/// Stored under section General, key Enabled. The Revive section also has a key named Enabled,
	/// but that one is a separate entry held in ReviveEnabled.
	/// </summary>
	internal static ConfigEntry<bool> Enabled;

	/// <summary>
	/// The default points at a server on this machine. It is a plain string, and nothing here
	/// checks that it is a well-formed URL.
	/// </summary>
	internal static ConfigEntry<string> ServerUrl;

	internal static ConfigEntry<bool> UseLlm;

	internal static ConfigEntry<float> DecisionInterval;

	/// <summary>
	/// AloneAttackSeconds is a separate, usually shorter threshold for attacks on a lone player.
	/// According to the descriptions, this one still governs attacks that others can see.
	/// </summary>
	internal static ConfigEntry<float> MinSecondsBeforeAttack;

	/// <summary>
	/// Uses the same 0 to 1 scale as suspicion. No range is attached to it, so a value outside that
	/// scale is stored as written.
	/// </summary>
	internal static ConfigEntry<float> CoverBlownSuspicion;

	internal static ConfigEntry<float> MinSecondsBetweenLines;

	internal static ConfigEntry<float> SmallTalkSeconds;

	/// <summary>
	/// The field name and the file key differ: the file stores this entry as
	/// Voice/RandomClipsWithoutServer.
	/// </summary>
	internal static ConfigEntry<bool> RandomClips;

	internal static ConfigEntry<float> RandomClipSeconds;

	internal static ConfigEntry<float> WalkSpeed;

	internal static ConfigEntry<float> NameTagRange;

	internal static ConfigEntry<bool> MonstersNoticeMimics;

	/// <summary>
	/// A chance from 0 to 1, with no range enforced. The default of 0.12 means roughly 12 of every
	/// 100 visible landmines are missed.
	/// </summary>
	internal static ConfigEntry<float> HazardMistakes;

	internal static ConfigEntry<bool> CopyHabits;

	/// <summary>
	/// This is a chance per 10 seconds, and the description says it doubles when the victim's back
	/// is turned. With the default 0.35 that becomes 0.7.
	/// </summary>
	internal static ConfigEntry<float> Aggression;

	internal static ConfigEntry<float> AloneAttackSeconds;

	internal static ConfigEntry<bool> GrabScrapNearPlayers;

	internal static ConfigEntry<bool> SpawnWithScrap;

	internal static ConfigEntry<bool> ReviveEnabled;

	/// <summary>
	/// The only entry bound with a ConfigDescription range. BepInEx keeps its value within 0 to
	/// 100, so an edited 150 is read as 100.
	/// </summary>
	internal static ConfigEntry<int> ReviveChancePercent;

	internal static ConfigEntry<bool> ReviveOnlyUnobserved;

	internal static ConfigEntry<float> ReviveDelay;

	internal static ConfigEntry<float> WatchedRange;

	/// <summary>
	/// Defaults to Unset, which the description ties to the popup showing on first run and again
	/// after a reset.
	/// </summary>
	internal static ConfigEntry<ConsentChoice> VoiceConsent;

	/// <summary>
	/// These three flags record which extra uses of the player's voice were disclosed when the
	/// player chose Allow. The descriptions say the popup manages them.
	/// </summary>
	internal static ConfigEntry<bool> ConsentIncludedSaving;

	internal static ConfigEntry<bool> ConsentIncludesReplay;

	internal static ConfigEntry<bool> ConsentIncludedTraining;

	/// <summary>
	/// Uses the Input System's Key enum. The default Key.None means no key is bound.
	/// </summary>
	internal static ConfigEntry<Key> ResetConsentKey;

	internal static ConfigEntry<float> MimicVoiceVolume;

	internal static ConfigEntry<bool> StreamLines;

	internal static ConfigEntry<float> StreamLeadSeconds;

	internal static ConfigEntry<bool> SoloMode;

	internal static ConfigEntry<Key> SpawnMaskedKey;

	/// <summary>
	/// Stores a player name as plain text. When it is empty, the spawned Masked copies the host.
	/// </summary>
	internal static ConfigEntry<string> SpawnCopies;

	internal static ConfigEntry<string> MimicName;

	internal static ConfigEntry<bool> ShowBrainOverlay;

	internal static ConfigEntry<bool> LogPrompts;

	/// <summary>
	/// Stored as free text rather than an enum, so the config file does not reject a misspelled
	/// behaviour name.
	/// </summary>
	internal static ConfigEntry<string> ForceBehaviour;

	internal static ConfigEntry<bool> NoAttack;

	internal static ConfigEntry<bool> RevealMasked;

	internal static ConfigEntry<bool> SaveAudioToDisk;

	internal static ConfigEntry<bool> CollectTrainingData;

	/// <summary>
	/// Each Bind call either reads the value already stored under that section and key or creates
	/// the entry with its default. The section and key strings are what identify an entry in the
	/// file. Renaming one therefore leaves the old saved value unread, and the default takes its
	/// place.
	/// </summary>
	internal static void Bind(ConfigFile c)
	{
		Enabled = c.Bind("General", "Enabled", defaultValue: true, "Turns the mod on or off. Everyone in the lobby needs the mod.");
		ServerUrl = c.Bind("General", "AiServerUrl", "http://127.0.0.1:5279", "Host only: the local AI server (speech-to-text, voice cloning, LLM).");
		UseLlm = c.Bind("Brain", "UseLlm", defaultValue: true, "Host only: let the LLM pick what each Masked does. Off, or while the server is down, Masked use simple scripted behaviour.");
		DecisionInterval = c.Bind("Brain", "DecisionInterval", 7f, "Host only: seconds between LLM decisions when nothing happens. Events (being hit, someone talking) decide right away.");
		MinSecondsBeforeAttack = c.Bind("Brain", "MinSecondsBeforeAttack", 90f, "Host only: a Masked won't attack before spending this long near the crew, unless its cover is blown or it's threatened.");
		CoverBlownSuspicion = c.Bind("Brain", "CoverBlownSuspicion", 0.7f, "Host only: suspicion (0-1) at which a Masked counts its cover as blown and may attack right away.");
		MinSecondsBetweenLines = c.Bind("Brain", "MinSecondsBetweenLines", 4f, "Host only: shortest gap between two lines of one Masked.");
		RandomClips = c.Bind("Voice", "RandomClipsWithoutServer", defaultValue: true, "Host only: without the AI server, a Masked now and then plays back something its player really said on voice chat, like Mirage. Only players who allowed their voice are recorded; nothing is saved.");
		RandomClipSeconds = c.Bind("Voice", "RandomClipSeconds", 25f, "Host only: about how many seconds between those clips.");
		SmallTalkSeconds = c.Bind("Brain", "SmallTalkSeconds", 60f, "Host only: about how many seconds a Masked waits before saying something unprompted. It always answers when talked to.");
		WalkSpeed = c.Bind("Brain", "WalkSpeed", 4.6f, "Host only: Masked walking speed. Players walk at 4.6 empty-handed; sprinting and stamina work like a player's.");
		NameTagRange = c.Bind("Brain", "NameTagRange", 5f, "Host only: how close you have to look at a Masked to see its name tag (players: 5). Sent to everyone.");
		MonstersNoticeMimics = c.Bind("Brain", "MonstersNoticeMimics", defaultValue: true, "Host only: roaming spiders, thumpers, slimes and giants go for a Masked that's near a player, so they don't suspiciously ignore it. Masked always run from monsters like players do.");
		HazardMistakes = c.Bind("Brain", "HazardMistakes", 0.12f, "Host only: chance (0-1) that a Masked misses a landmine it could see, and walks onto it like a careless player (webs are missed a bit more often, and running doubles it). Ones it notices it walks around. 0 = never misses.");
		CopyHabits = c.Bind("Brain", "CopyHabits", defaultValue: true, "Host only: records how each player looks around, crouches, jumps and sprints during a round, and a Masked copying them replays that in the same kind of situation (standing or walking, inside, with others, near loot, talking). Nothing is saved; it starts over every game.");
		Aggression = c.Bind("Brain", "Aggression", 0.35f, "Host only: chance (0-1) per 10 seconds that a Masked goes for someone who's alone with it with nobody else around, even if they don't suspect it (twice that when their back is turned). 0 = only the AI decides.");
		AloneAttackSeconds = c.Bind("Brain", "AloneAttackSeconds", 30f, "Host only: time near the crew before a Masked may attack someone who's alone with it. MinSecondsBeforeAttack still applies to attacking in front of others.");
		GrabScrapNearPlayers = c.Bind("Brain", "GrabScrapNearPlayers", defaultValue: true, "Host only: a Masked walking around with players picks up scrap it passes right by (not the apparatus, and not when a player is closer to it), like players loot.");
		SpawnWithScrap = c.Bind("Brain", "SpawnWithScrap", defaultValue: true, "Host only: a Masked that spawns on its own (not a revived player or the spawn key) starts out holding a piece of scrap from the moon, like someone who's been looting.");
		ReviveEnabled = c.Bind("Revive", "Enabled", defaultValue: true, "Host only: dead players can get back up as a Masked that copies them.");
		// The AcceptableValueRange here is what enforces the 0 to 100 bound that the other chance
		// settings lack.
		ReviveChancePercent = c.Bind("Revive", "ChancePercent", 100, new ConfigDescription("Host only: chance in percent that a death comes back as a Masked.", new AcceptableValueRange<int>(0, 100)));
		ReviveOnlyUnobserved = c.Bind("Revive", "OnlyWhenUnobserved", defaultValue: true, "Host only: only deaths nobody saw come back. Off: seen deaths come back too, and whoever saw one knows it's not really them.");
		ReviveDelay = c.Bind("Revive", "DelaySeconds", 8f, "Host only: seconds between the death and the Masked getting up.");
		WatchedRange = c.Bind("Revive", "WatchedRange", 35f, "Host only: a death counts as watched if a living player had line of sight to it within this range.");
		VoiceConsent = c.Bind("Voice", "VoiceCloningConsent", ConsentChoice.Unset, "Per player: your choice from the voice popup. Allow: your voice chat also goes to the host, where an AI copy of your voice is made. Deny: it isn't sent. Unset shows the popup again.");
		ConsentIncludedSaving = c.Bind("Voice", "ConsentIncludedSaving", defaultValue: false, "Per player: set when you allowed cloning while a host was saving audio to disk. Managed by the popup.");
		ConsentIncludesReplay = c.Bind("Voice", "ConsentIncludesReplay", defaultValue: false, "Per player: set when you allowed your voice knowing short things you said can be played back as they were. Managed by the popup.");
		ConsentIncludedTraining = c.Bind("Voice", "ConsentIncludedTraining", defaultValue: false, "Per player: set when you allowed your voice while the host was collecting training data. Managed by the popup.");
		ResetConsentKey = c.Bind("Voice", "ResetConsentKey", Key.None, "Per player: key that clears your consent choice and shows the popup again. None turns it off.");
		MimicVoiceVolume = c.Bind("Voice", "MimicVoiceVolume", 1f, "Per player: volume of AI voices on your end.");
		StreamLines = c.Bind("Voice", "StreamLines", defaultValue: true, "Host only: start playing a Masked's line while the AI server is still making it, as early as it can without running out of audio. Off: the whole line is made first.");
		StreamLeadSeconds = c.Bind("Voice", "StreamLeadSeconds", 0.4f, "Host only: seconds of a streamed line that must be ready before it starts playing (a buffer against hiccups). Slower generation waits for more.");
		SoloMode = c.Bind("Debug", "SoloMode", defaultValue: false, "Host only: Masked copy you and talk to you even with other players around (alone, this happens anyway).");
		SpawnMaskedKey = c.Bind("Debug", "SpawnMaskedKey", Key.None, "Host only: key that spawns a Masked in front of you. None turns it off.");
		SpawnCopies = c.Bind("Debug", "SpawnCopies", "", "Host only: name of the player a spawned Masked copies. Empty copies you.");
		MimicName = c.Bind("Debug", "MimicName", "", "Host only: a name new Masked go by instead of the copied player's: on their name tag, when people talk to them, for the AI and in the death report. They still look and sound like the copied player. Empty: off.");
		ShowBrainOverlay = c.Bind("Debug", "ShowBrainOverlay", defaultValue: false, "Host only: text over each Masked with its behaviour, target, suspicion and last LLM answer. Only the host sees it.");
		LogPrompts = c.Bind("Debug", "LogPrompts", defaultValue: false, "Host only: write every LLM prompt and answer to the BepInEx log.");
		ForceBehaviour = c.Bind("Debug", "ForceBehaviour", "", "Host only: lock every Masked to one behaviour (blend_in, follow, stare, wander, lure, attack, flee, emote). Empty is off.");
		NoAttack = c.Bind("Debug", "NoAttack", defaultValue: false, "Host only: Masked never attack.");
		RevealMasked = c.Bind("Debug", "RevealMasked", defaultValue: false, "Host only: shows a red marker on every Masked, through walls. Only the host sees it.");
		SaveAudioToDisk = c.Bind("Debug", "SaveAudioToDisk", defaultValue: false, "Host only: keep every received voice clip as a WAV file in BepInEx/PlayerMimics/audio. The consent popup tells players.");
		CollectTrainingData = c.Bind("Brain", "CollectTrainingData", defaultValue: false, "Host only: the AI server saves every decision as text (the prompt the AI got and its answer, no audio) on this PC, for training an AI for the mod later. The consent popup tells players, and only those who allow it are heard.");
		// Fires when the value changes at runtime. The null-conditional call does nothing while
		// ModNetwork.Instance is null, for example before networking has started.
		CollectTrainingData.SettingChanged += delegate
		{
			ModNetwork.Instance?.BroadcastHostStatus();
		};
	}
}
