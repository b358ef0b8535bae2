/*
 * Connects to the optional TooManyEmotes mod only through reflection, holding no direct reference
 * to its types. Look finds and caches that mod's types, fields and methods once. Index then turns
 * its emote list into simplified names, and the rest of this mod refers to each emote by a number:
 * Base plus the emote's position in that list. Available, EmoteNumber and NameOf convert between
 * names and numbers, Play and Stop drive a Masked's emote controller, and PlayerEmote reads what a
 * real player is performing. Patch adds three Harmony prefixes that take over, for disguised
 * Masked, when emotes may start and when they must end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

internal static class TooManyEmotesCompat
{
	/// <summary>
	/// Keeps TooManyEmotes numbers at 1000 and above. ShouldStop treats any state emote below this
	/// as not being a TooManyEmotes emote. For example, list index 7 becomes number 1007.
	/// </summary>
	internal const int Base = 1000;

	private const int Offered = 24;

	/// <summary>
	/// Maps a simplified name to its index in allEmotes, not to its position in names.
	/// </summary>
	private static readonly Dictionary<string, int> byName = new Dictionary<string, int>();

	private static string[] names = Array.Empty<string>();

	/// <summary>
	/// Set on the first call to Look, so the reflection lookup runs at most once per session, even
	/// if it fails.
	/// </summary>
	private static bool looked;

	private static IList allEmotes;

	private static IDictionary maskedControllers;

	private static IDictionary playerControllers;

	private static MethodInfo unlockedFor;

	private static MethodInfo perform;

	private static MethodInfo stop;

	private static FieldInfo emoteName;

	private static FieldInfo requiresProp;

	private static FieldInfo isPose;

	private static FieldInfo isPerforming;

	private static FieldInfo performing;

	private static FieldInfo initialized;

	private static FieldInfo animatorField;

	private static PropertyInfo loopable;

	private static PropertyInfo timeNormalized;

	internal static bool Installed => Chainloader.PluginInfos.ContainsKey("FlipMods.TooManyEmotes");

	private static bool Look()
	{
		// Later calls reuse the first outcome. A null allEmotes means the mod is absent or its
		// members were not found.
		if (looked)
		{
			return allEmotes != null;
		}
		looked = true;
		if (!Installed)
		{
			return false;
		}
		try
		{
			Type emoteType = AccessTools.TypeByName("TooManyEmotes.UnlockableEmote");
			Type controllerType = AccessTools.TypeByName("TooManyEmotes.EmoteController");
			emoteName = AccessTools.Field(emoteType, "emoteName");
			requiresProp = AccessTools.Field(emoteType, "requiresHeldProp");
			loopable = AccessTools.Property(emoteType, "loopable");
			isPose = AccessTools.Field(emoteType, "isPose");
			perform = AccessTools.Method(controllerType, "PerformEmote");
			stop = AccessTools.Method(controllerType, "StopPerformingEmote");
			isPerforming = AccessTools.Field(controllerType, "isPerformingEmote");
			performing = AccessTools.Field(controllerType, "performingEmote");
			initialized = AccessTools.Field(controllerType, "initialized");
			animatorField = AccessTools.Field(controllerType, "animator");
			timeNormalized = AccessTools.Property(controllerType, "currentAnimationTimeNormalized");
			allEmotes = AccessTools.Field(AccessTools.TypeByName("TooManyEmotes.EmotesManager"), "allUnlockableEmotes")?.GetValue(null) as IList;
			maskedControllers = AccessTools.Field(AccessTools.TypeByName("TooManyEmotes.EmoteControllerMaskedEnemy"), "allMaskedEnemyEmoteControllers")?.GetValue(null) as IDictionary;
			playerControllers = AccessTools.Field(AccessTools.TypeByName("TooManyEmotes.EmoteControllerPlayer"), "allPlayerEmoteControllers")?.GetValue(null) as IDictionary;
			unlockedFor = AccessTools.Method(AccessTools.TypeByName("TooManyEmotes.SessionManager"), "GetUnlockedEmotes", new[] { typeof(string) });
			// Only these four are required. The other members may be missing, and every use of
			// them is null-checked.
			if (allEmotes == null || perform == null || stop == null || maskedControllers == null)
			{
				throw new MissingMemberException("emote list or controller methods");
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("TooManyEmotes is installed but its emotes couldn't be found: " + ex.Message);
			// Clearing allEmotes makes every later call to Look report failure.
			allEmotes = null;
		}
		return allEmotes != null;
	}

	/// <summary>
	/// Lowercases the name, turns each non-alphanumeric character into a space, and joins the
	/// remaining words with underscores, so "Dance! Party" becomes "dance_party".
	/// </summary>
	private static string Simple(string name)
	{
		return string.Join("_", new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
	}

	private static void Index()
	{
		// Runs until names has been filled. If no emote qualifies, names stays empty and the scan
		// repeats on later calls, while Look stays cached.
		if (names.Length != 0 || !Look())
		{
			return;
		}
		List<string> list = new List<string>();
		for (int i = 0; i < allEmotes.Count; i++)
		{
			object emote = allEmotes[i];
			// Skips emotes that need a held prop. If the requiresHeldProp field was not found, the
			// test yields null, so nothing is skipped.
			if (emote != null && requiresProp?.GetValue(emote) is not true)
			{
				string name = Simple(emoteName?.GetValue(emote) as string ?? "");
				// Drops empty names, names over 32 characters, repeats after simplification (the
				// first one wins), and names BetterEmotesCompat already offers.
				if (name.Length != 0 && name.Length <= 32 && !byName.ContainsKey(name) && !BetterEmotesCompat.EmoteNames.Contains(name))
				{
					byName[name] = i;
					list.Add(name);
				}
			}
		}
		names = list.ToArray();
	}

	internal static IEnumerable<string> Available(PlayerControllerB copied)
	{
		Index();
		if (names.Length == 0)
		{
			return Array.Empty<string>();
		}
		IEnumerable<string> offered = names;
		try
		{
			// If TooManyEmotes returns a non-empty unlocked list for the copied player's username,
			// only those emotes are offered. A missing method, an empty list or an exception
			// leaves the full list.
			if (unlockedFor?.Invoke(null, new object[] { copied.playerUsername }) is IList list && list.Count > 0)
			{
				HashSet<string> unlocked = new HashSet<string>(list.Cast<object>().Select(e => Simple(emoteName?.GetValue(e) as string ?? "")));
				offered = names.Where(unlocked.Contains).ToArray();
			}
		}
		catch (Exception)
		{
		}
		// Sorting on a random key shuffles the names. The query is deferred, so each enumeration
		// reshuffles and takes up to 24 names.
		return offered.OrderBy(_ => UnityEngine.Random.value).Take(Offered);
	}

	internal static int EmoteNumber(string name)
	{
		Index();
		if (!byName.TryGetValue(Simple(name), out var value))
		{
			// 0 means the name is unknown.
			return 0;
		}
		return Base + value;
	}

	internal static string NameOf(int number)
	{
		Index();
		// For example, number 1007 gives index 7. A number below 1000 gives a negative index and
		// returns null.
		int index = number - Base;
		if (allEmotes == null || index < 0 || index >= allEmotes.Count)
		{
			return null;
		}
		return Simple(emoteName?.GetValue(allEmotes[index]) as string ?? "");
	}

	private static object ControllerOf(MaskedPlayerEnemy masked)
	{
		if (!Look())
		{
			return null;
		}
		if (!maskedControllers.Contains(masked))
		{
			return null;
		}
		return maskedControllers[masked];
	}

	internal static void Play(MaskedPlayerEnemy masked, int number)
	{
		object controller = ControllerOf(masked);
		int index = number - Base;
		// A non-null controller means Look succeeded, so allEmotes is set here.
		if (controller == null || index < 0 || index >= allEmotes.Count)
		{
			return;
		}
		try
		{
			perform.Invoke(controller, new object[] { allEmotes[index], -1, false });
		}
		catch (Exception ex)
		{
			// An exception thrown inside the invoked method arrives wrapped by reflection, so its
			// inner message is logged.
			Plugin.Log.LogWarning("TooManyEmotes emote failed on a Masked: " + (ex.InnerException?.Message ?? ex.Message));
		}
	}

	internal static void Stop(MaskedPlayerEnemy masked)
	{
		object controller = ControllerOf(masked);
		// Does nothing when the controller is not performing an emote.
		if (controller != null && isPerforming?.GetValue(controller) is true)
		{
			stop.Invoke(controller, null);
		}
	}

	internal static string PlayerEmote(PlayerControllerB p)
	{
		if (!Look() || playerControllers == null)
		{
			return null;
		}
		if (!playerControllers.Contains(p))
		{
			return null;
		}
		object controller = playerControllers[p];
		if (isPerforming?.GetValue(controller) is not true)
		{
			return null;
		}
		object emote = performing?.GetValue(controller);
		if (emote == null)
		{
			return null;
		}
		// The returned name is in the same simplified form as the keys of byName.
		return Simple(emoteName?.GetValue(emote) as string ?? "");
	}

	internal static void Patch(Harmony harmony)
	{
		if (!Look())
		{
			return;
		}
		try
		{
			Type patcherType = AccessTools.TypeByName("TooManyEmotes.Patches.MaskedEnemyPatcher");
			Type controllerType = AccessTools.TypeByName("TooManyEmotes.EmoteControllerMaskedEnemy");
			// The second argument to Patch is the prefix. A prefix that returns false skips the
			// original method.
			harmony.Patch(AccessTools.Method(patcherType, "OnUpdate"), Hook("NoRandomEmotes"));
			harmony.Patch(AccessTools.Method(controllerType, "CanPerformEmote"), Hook("CanEmote"));
			harmony.Patch(AccessTools.Method(controllerType, "CheckIfShouldStopEmoting"), Hook("ShouldStop"));
			Plugin.Log.LogInfo($"TooManyEmotes support on ({allEmotes.Count} emotes)");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("TooManyEmotes support is off: " + ex.Message);
		}
	}

	private static HarmonyMethod Hook(string name)
	{
		return new HarmonyMethod(AccessTools.Method(typeof(TooManyEmotesCompat), name));
	}

	private static MimicDisguise DisguiseOf(object controller)
	{
		// Emote controllers are components on the Masked's hierarchy. A missing disguise returns
		// null, and the prefixes then let the original run.
		if (controller is not Component component)
		{
			return null;
		}
		return MimicDisguise.Of(component.GetComponentInParent<MaskedPlayerEnemy>());
	}

	private static bool NoRandomEmotes(object[] __args)
	{
		if (__args.Length != 0 && __args[0] is MaskedPlayerEnemy masked)
		{
			// __args holds the original method's arguments. For a disguised Masked, OnUpdate is
			// skipped so that TooManyEmotes does not start emotes on it by itself.
			return MimicDisguise.Of(masked) == null;
		}
		return true;
	}

	private static bool CanEmote(object __instance, ref bool __result)
	{
		MimicDisguise disguise = DisguiseOf(__instance);
		if (disguise == null)
		{
			return true;
		}
		Animator animator = animatorField?.GetValue(__instance) as Animator;
		// Allowed only when the controller is initialized, its animator exists and is enabled, and
		// the Masked is alive and not in a kill animation.
		__result = initialized?.GetValue(__instance) is true && animator != null && animator.enabled && !disguise.Masked.isEnemyDead && !disguise.Masked.inKillAnimation;
		return false;
	}

	private static bool ShouldStop(object __instance, ref bool __result)
	{
		MimicDisguise disguise = DisguiseOf(__instance);
		if (disguise == null)
		{
			return true;
		}
		if (isPerforming?.GetValue(__instance) is not true)
		{
			__result = false;
			return false;
		}
		bool finished = false;
		object emote = performing?.GetValue(__instance);
		// Only one-shot emotes that are not poses end by themselves, once the normalized clip time
		// reaches 1. Looping emotes and poses run until another condition stops them.
		if (emote != null && loopable?.GetValue(emote) is false && isPose?.GetValue(emote) is false && timeNormalized?.GetValue(__instance) is float time)
		{
			finished = time >= 1f;
		}
		// A state emote below Base means the Masked's state no longer asks for a TooManyEmotes
		// emote.
		__result = emote == null || finished || disguise.Masked.isEnemyDead || disguise.Masked.inKillAnimation || disguise.State.Emote < Base;
		return false;
	}
}
