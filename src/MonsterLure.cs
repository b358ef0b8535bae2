using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

// An idle outdoor monster is pointed at a Masked copy within range that has crew near it and is
// in sight, through the same destination call it uses for a noise.
[HarmonyPatch]
internal static class MonsterLure
{
	private sealed class Lure
	{
		public MimicBrain Mimic = null!;
		public float Until;
	}

	/// <summary>
	/// One error turns the lure off for every monster, and Reset leaves this set.
	/// </summary>
	private static bool failed;
	private static readonly Dictionary<EnemyAI, Lure> active = [];
	private static readonly Dictionary<EnemyAI, float> nextTry = [];

	private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(SandSpiderAI), nameof(SandSpiderAI.DoAIInterval));
		yield return AccessTools.Method(typeof(CrawlerAI), nameof(CrawlerAI.DoAIInterval));
		yield return AccessTools.Method(typeof(BlobAI), nameof(BlobAI.DoAIInterval));
		yield return AccessTools.Method(typeof(ForestGiantAI), nameof(ForestGiantAI.DoAIInterval));
	}

	internal static void Reset()
	{
		active.Clear();
		nextTry.Clear();
	}

	private static void Postfix(EnemyAI __instance)
	{
		if (failed)
		{
			return;
		}
		try
		{
			Step(__instance);
		}
		catch (Exception e)
		{
			failed = true;
			Plugin.Log.LogWarning($"Turned off monsters noticing Masked after an error: {e}");
		}
	}

	private static void Step(EnemyAI m)
	{
		// Only the owning client steers a monster.
		if (!Cfg.MonstersNoticeMimics.Value || MimicBrain.All.Count == 0 || m.isEnemyDead || !m.IsOwner)
		{
			active.Remove(m);
			return;
		}
		float now = Time.time;

		if (active.TryGetValue(m, out Lure lure))
		{
			MimicBrain mimic = lure.Mimic;
			// A lure ends when it has lasted 10 s, the copy dies, the monster stops idling, or one
			// is inside and the other outside.
			bool keep = mimic != null && mimic.Masked != null && !mimic.Masked!.isEnemyDead
				&& now < lure.Until && Idle(m) && mimic.Masked!.isOutside == m.isOutside;
			float d = keep ? Vector3.Distance(m.transform.position, mimic.transform.position) : 0f;
			// Forest giants count as arrived from farther away.
			float range = m is ForestGiantAI ? 6f : 2f;
			if (!keep || d < range)
			{
				active.Remove(m);
				// After arriving or giving up, a monster waits 20 s before it can be lured again.
				nextTry[m] = now + 20f;
				if (keep)
				{
					// This is called only on arrival, not when the lure is dropped.
					mimic!.OnMonsterClose(m);
				}
				return;
			}
			Steer(m, mimic.transform.position);
			return;
		}

		if (nextTry.TryGetValue(m, out float limit) && now < limit)
		{
			return;
		}
		// An unlured monster scans at most once a second.
		nextTry[m] = now + 1f;
		if (!Idle(m))
		{
			return;
		}

		// Only Masked with crew nearby count.
		float noticeRange = m is ForestGiantAI ? 30f : m is BlobAI ? 6f : 15f;
		Vector3 eye = m.eye != null ? m.eye.position : m.transform.position + Vector3.up;
		foreach (MimicBrain mimic in MimicBrain.All)
		{
			if (mimic == null || mimic.Masked == null || mimic.Masked!.isEnemyDead
				|| mimic.Masked!.isOutside != m.isOutside
				|| Vector3.Distance(m.transform.position, mimic.transform.position) > noticeRange
				|| !mimic.HasCrewWithin(30f))
			{
				continue;
			}
			// Only a Masked in plain sight draws a monster.
			if (Physics.Linecast(eye, mimic.Head, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
			{
				continue;
			}
			active[m] = new Lure { Mimic = mimic, Until = now + 10f };
			Plugin.Log.LogInfo($"{m.enemyType.enemyName} goes for {mimic.Copied!.playerUsername}'s Masked");
			Steer(m, mimic.transform.position);
			return;
		}
	}

	private static bool Idle(EnemyAI m)
	{
		// Never cut into an attack or a chase.
		if (m.currentBehaviourStateIndex != 0 || m.targetPlayer != null)
		{
			// State 0 is taken as idle.
			return false;
		}
		return m is not ForestGiantAI giant || giant.chasingPlayer == null;
	}

	// Forest giants are sent to investigate the position; the others get it as a destination.
	private static void Steer(EnemyAI m, Vector3 target)
	{
		if (m is ForestGiantAI giant)
		{
			giant.investigating = true;
			giant.hasBegunInvestigating = false;
			giant.investigatePosition = target;
			return;
		}
		// A running search would pick its own destination.
		if (m.currentSearch != null && m.currentSearch.inProgress)
		{
			m.StopSearch(m.currentSearch, false);
		}
		m.movingTowardsTargetPlayer = false;
		m.SetDestinationToPosition(target);
	}
}
