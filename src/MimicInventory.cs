using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PlayerMimics;

// A copy holds the same things its player does: slot 4 is the utility belt, slots 0-3 are the
// hotbar.
internal sealed class MimicInventory : MonoBehaviour
{
	internal const int Belt = 4;

	internal readonly GrabbableObject[] Slots = new GrabbableObject[5];
	internal int Current;
	/// <summary>
	/// Starting at -100 makes the first change look long past.
	/// </summary>
	internal float LastChange = -100f;

	private readonly Dictionary<GrabbableObject, bool> enemiesCouldGrab = [];
	private readonly Dictionary<GrabbableObject, List<Light>> litBeforePocket = [];
	private MimicDisguise? disguise;
	private PlayerControllerB? player;
	private Transform? holder;
	private bool outside;
	private bool inShipRoom;
	private bool inElevator;

	// Unity null is not null. Normalizing here means empty slots are always actual null
	// references and every read below is safe.
	internal static GrabbableObject? Live(GrabbableObject? item) =>
		item != null ? item : null;

	internal GrabbableObject? Held => Live(Slots[Current]);
	internal bool HandsFull => Held != null && Held.itemProperties.twoHanded;

	internal List<(int Slot, GrabbableObject Item)> Items
	{
		get
		{
			List<(int, GrabbableObject)> items = [];
			for (int i = 0; i < Slots.Length; i++)
			{
				GrabbableObject? item = Live(Slots[i]);
				if (item != null)
				{
					items.Add((i, item));
				}
			}
			return items;
		}
	}

	internal bool IsEmpty => Items.Count == 0;

	// 1..10, matching PlayerControllerB.carryWeight: 1 plus each item's weight above 1.
	internal float CarryWeight => Mathf.Clamp(1f + Items.Sum(x => x.Item.itemProperties.weight - 1f), 1f, 10f);

	/// <summary>
	/// Weight above 1 becomes pounds at 105 per unit, clamped to 0..100 units first; for example,
	/// weight 1.2 gives 0.2 * 105 = 21.
	/// </summary>
	internal static int Pounds(float weight) => Mathf.RoundToInt(Mathf.Clamp(weight - 1f, 0f, 100f) * 105f);

	internal int SlotOf(GrabbableObject item) => Array.IndexOf(Slots, item);

	// The utility slot takes nothing that is scrap, two-handed or flagged disallowed. -1 when
	// nothing fits.
	internal int FreeSlotFor(GrabbableObject item)
	{
		Item props = item.itemProperties;
		if (Live(Slots[Belt]) == null && !props.isScrap && !props.twoHanded && !props.disallowUtilitySlot)
		{
			return Belt;
		}
		// The current hotbar slot is preferred before a scan from slot 0.
		if (Current != Belt && Live(Slots[Current]) == null)
		{
			return Current;
		}
		for (int i = 0; i < Belt; i++)
		{
			if (Live(Slots[i]) == null)
			{
				return i;
			}
		}
		return -1;
	}

	// Two-handed items fill both arms in the game, so one cannot be picked up while the other is
	// held.
	internal bool CanTake(GrabbableObject item, out string why)
	{
		why = "";
		if (HandsFull)
		{
			why = $"your hands are full with the {Held!.itemProperties.itemName}";
			return false;
		}
		if (FreeSlotFor(item) < 0)
		{
			why = "your inventory is full";
			return false;
		}
		return true;
	}

	internal void Init(MimicDisguise d)
	{
		disguise = d;
		player = d.Player;
		outside = d.Masked.isOutside;
		// Init can run again; the holder is built only once.
		if (holder == null)
		{
			holder = MakeHolder(d.Player, d.Masked);
		}
	}

	private static Transform MakeHolder(PlayerControllerB player, MaskedPlayerEnemy masked)
	{
		Transform h = new GameObject("PlayerMimicsItemHolder").transform;
		Transform mesh = masked.creatureAnimator != null ? masked.creatureAnimator.transform : masked.transform;
		Transform own = player.serverItemHolder;
		Transform? bone = null;
		if (own != null && own.parent != null)
		{
			List<string> path = [];
			// This walks from the holder's parent up to the player root, then drops everything
			// above "spine" so the rest can be looked up under the Masked's animator.
			for (Transform? t = own.parent; t != null && t != player.transform; t = t.parent)
			{
				path.Insert(0, t.name);
			}
			int start = path.IndexOf("spine");
			if (start >= 0)
			{
				bone = mesh.Find(string.Join("/", path.Skip(start)));
			}
		}

		if (bone != null)
		{
			h.SetParent(bone, false);
			// The player's local offsets are copied so the item sits as it would in the player's
			// hand.
			h.localPosition = own!.localPosition;
			h.localRotation = own.localRotation;
			h.localScale = own.localScale;
			return h;
		}

		// Without a matching bone the right hand holds the item, or failing that a fixed spot.
		Transform? hand = masked.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "hand.R");
		h.SetParent(hand != null ? hand : masked.transform, false);
		if (hand == null)
		{
			h.localPosition = new Vector3(0.3f, 1.1f, 0.4f);
		}
		Plugin.Log.LogWarning($"Masked #{masked.thisEnemyIndex}: no player item holder bone; held items use {(hand != null ? "hand.R" : "a fixed spot")}");
		return h;
	}

	internal void Grab(GrabbableObject item, int slot)
	{
		if (item == null || slot < 0 || slot >= Slots.Length)
		{
			return;
		}
		if (item.isHeld)
		{
			return;
		}

		// An item moved to another slot must not stay in its old one.
		int was = SlotOf(item);
		if (was >= 0)
		{
			Slots[was] = null!;
		}

		GrabbableObject? previous = Held;
		if (previous != null && previous != item)
		{
			Pocket(previous);
		}

		Slots[slot] = item;
		Current = slot;
		LastChange = Time.time;
		if (!enemiesCouldGrab.ContainsKey(item))
		{
			enemiesCouldGrab[item] = item.grabbableToEnemies;
		}
		item.grabbableToEnemies = false;
		// Update treats any other parentObject as the item having been taken, so this must be set
		// on every grab.
		item.parentObject = holder;
		item.hasHitGround = false;
		item.isPocketed = false;
		item.isInFactory = !disguise!.Masked.isOutside;

		StartOfRound round = StartOfRound.Instance;
		// Dropped items can sit under anything; root them under the props container or the ship.
		if (item.transform.parent != round.propsContainer && item.transform.parent != round.elevatorTransform)
		{
			item.transform.SetParent(item.isInElevator ? round.elevatorTransform : round.propsContainer, true);
		}
		// A docked apparatus has to be disconnected, or the machine keeps its power.
		PullApparatus(item);
		item.GrabItemFromEnemy(disguise.Masked);
		item.isHeldByEnemy = true;
		item.EnablePhysics(false);
		item.EnableItemMeshes(true);
		ShowLights(item);

		if (disguise.Masked.IsServer)
		{
			item.heldByPlayerOnServer = true;
		}

		// Forcing this sets the elevator flags on every item right away, even if the position has
		// not changed.
		TrackShip(true);

		AudioSource audio = disguise.Masked.creatureSFX;
		AudioClip[] grab = round.playerGrabSFX;
		if (audio != null && grab != null && grab.Length > 0)
		{
			audio.PlayOneShot(grab[UnityEngine.Random.Range(0, grab.Length)]);
		}
		if (audio != null && item.itemProperties.grabSFX != null)
		{
			audio.PlayOneShot(item.itemProperties.grabSFX, 1f);
		}
		disguise.OnGrab(item);
	}

	// Docked in a machine, the apparatus runs its disconnect coroutine; docked in the ship, it
	// plays the disconnect sound.
	private static void PullApparatus(GrabbableObject item)
	{
		if (item is not LungProp lung)
		{
			return;
		}
		if (lung.isLungDocked)
		{
			lung.isLungDocked = false;
			if (lung.disconnectAnimation != null)
			{
				lung.StopCoroutine(lung.disconnectAnimation);
			}
			lung.disconnectAnimation = lung.StartCoroutine(lung.DisconnectFromMachinery());
		}
		if (lung.isLungDockedInElevator)
		{
			lung.isLungDockedInElevator = false;
			AudioSource? audio = lung.GetComponent<AudioSource>();
			if (audio != null && lung.disconnectSFX != null)
			{
				audio.PlayOneShot(lung.disconnectSFX);
			}
		}
	}

	// Switching pockets the previous item rather than dropping it.
	internal void Switch(int slot)
	{
		if (slot < 0 || slot >= Slots.Length || slot == Current)
		{
			return;
		}
		GrabbableObject? previous = Held;
		if (previous != null)
		{
			Pocket(previous);
		}
		Current = slot;
		LastChange = Time.time;
		GrabbableObject? now = Held;
		if (now != null)
		{
			now.isPocketed = false;
			now.EnableItemMeshes(true);
			ShowLights(now);
		}
		disguise!.OnSwitch(previous, now);
	}

	// Releases the item from its slot and lets it fall to the target like a player's drop.
	internal void Drop(GrabbableObject item, Vector3 target, bool droppedInElevator, bool droppedInShipRoom, int floorYRot)
	{
		if (item == null)
		{
			return;
		}
		int slot = SlotOf(item);
		if (slot < 0)
		{
			return;
		}
		// This is read before the slot is emptied; only dropping the held item tells the disguise.
		bool wasHeld = slot == Current;
		Slots[slot] = null!;
		LastChange = Time.time;
		StartOfRound round = StartOfRound.Instance;
		// Release runs before the new parent and fall values are set below.
		Release(item);

		item.transform.SetParent(droppedInElevator ? round.elevatorTransform : round.propsContainer, true);
		item.transform.localScale = item.originalScale;
		item.fallTime = 0f;
		// This is in the new parent's local space, so it must come after SetParent.
		item.startFallingPosition = item.transform.parent.InverseTransformPoint(item.transform.position);
		item.targetFloorPosition = target;
		item.floorYRot = floorYRot;
		item.isInFactory = !outside;
		player!.SetItemInElevator(droppedInShipRoom, droppedInElevator, item);
		// New scrap is collected only outside the ship phase.
		if (droppedInShipRoom && !round.inShipPhase)
		{
			RoundManager.Instance.CollectNewScrapForThisRound(item);
		}
		if (wasHeld && disguise != null)
		{
			disguise.OnDrop(item);
		}
	}

	private void Pocket(GrabbableObject item)
	{
		item.isPocketed = true;
		// Lights on the item are turned off and remembered, so they come back when it is taken
		// out again.
		item.EnableItemMeshes(false);
		HideLights(item);
		AudioSource? audio = item.GetComponent<AudioSource>();
		if (audio != null && item.itemProperties.pocketSFX != null)
		{
			audio.PlayOneShot(item.itemProperties.pocketSFX, 1f);
		}
	}

	// Only lights that were on; a torch already off is not ours to turn back on.
	private void HideLights(GrabbableObject item)
	{
		List<Light> on = [.. item.GetComponentsInChildren<Light>().Where(l => l.enabled)];
		if (on.Count == 0)
		{
			return;
		}
		foreach (Light l in on)
		{
			l.enabled = false;
		}
		// An entry is stored only when some light was on; ShowLights does nothing without one.
		litBeforePocket[item] = on;
	}

	private void ShowLights(GrabbableObject item)
	{
		if (!litBeforePocket.TryGetValue(item, out List<Light>? lights))
		{
			return;
		}
		// The entry is removed first, so each remembered set is switched on once.
		litBeforePocket.Remove(item);
		foreach (Light l in lights)
		{
			// A light may have been destroyed since it was pocketed.
			if (l != null)
			{
				l.enabled = true;
			}
		}
	}

	private void Release(GrabbableObject item)
	{
		item.parentObject = null!;
		item.isHeldByEnemy = false;
		item.isPocketed = false;
		item.heldByPlayerOnServer = false;
		if (enemiesCouldGrab.TryGetValue(item, out bool could))
		{
			item.grabbableToEnemies = could;
			enemiesCouldGrab.Remove(item);
		}
		ShowLights(item);
		item.EnablePhysics(true);
		item.EnableItemMeshes(true);
		if (item is not ExtensionLadderItem)
		{
			item.DiscardItemFromEnemy();
		}
	}

	private void TrackShip(bool force)
	{
		StartOfRound round = StartOfRound.Instance;
		if (round == null || round.shipBounds == null || round.shipInnerRoomBounds == null)
		{
			return;
		}
		// The point is raised 0.3 so a copy standing on the floor still counts as inside the
		// bounds.
		Vector3 p = transform.position + Vector3.up * 0.3f;
		bool room = round.shipInnerRoomBounds.bounds.Contains(p);
		bool ship = round.shipBounds.bounds.Contains(p);
		if (!force && room == inShipRoom && ship == inElevator)
		{
			return;
		}
		inShipRoom = room;
		inElevator = ship;
		foreach ((_, GrabbableObject item) in Items)
		{
			player!.SetItemInElevator(room, ship, item);
		}
	}

	private void Update()
	{
		if (disguise == null || disguise.Masked == null)
		{
			return;
		}
		// Follows the creature as it goes in and out.
		outside = disguise.Masked.isOutside;
		for (int i = 0; i < Slots.Length; i++)
		{
			GrabbableObject? item = Slots[i];
			// The first test is a plain reference check and the second is Unity's, so a destroyed
			// item still has its slot cleared but is not touched further.
			if (item is not null && (item == null || item.isHeld || item.deactivated || item.parentObject != holder))
			{
				Slots[i] = null!;
				if (item != null)
				{
					// Taken or destroyed by something else: give back what Grab changed.
					if (enemiesCouldGrab.TryGetValue(item, out bool could))
					{
						item.grabbableToEnemies = could;
					}
					enemiesCouldGrab.Remove(item);
					ShowLights(item);
					if (item.parentObject == holder)
					{
						item.parentObject = null!;
					}
				}
				if (i == Current)
				{
					disguise.OnDrop(item!);
				}
			}
		}
		if (!IsEmpty)
		{
			TrackShip(false);
		}
	}

	// Dying drops the whole inventory, each item falling to the floor below it.
	private void OnDestroy()
	{
		StartOfRound round = StartOfRound.Instance;
		// While the round is being torn down these may be gone; then nothing is dropped.
		if (round == null || round.propsContainer == null || round.elevatorTransform == null)
		{
			return;
		}
		foreach ((_, GrabbableObject item) in Items)
		{
			Vector3 floor = item.GetItemFloorPosition(default);
			bool inElevator = round.shipBounds != null && round.shipBounds.bounds.Contains(floor);
			// The ship room only counts inside the ship bounds.
			bool inShipRoom = inElevator
				&& round.shipInnerRoomBounds != null
				&& round.shipInnerRoomBounds.bounds.Contains(floor + Vector3.up * 0.3f);
			// The target is local to the same parent Drop chooses from inElevator.
			Drop(
				item,
				(inElevator ? round.elevatorTransform : round.propsContainer).InverseTransformPoint(floor),
				inElevator,
				inShipRoom,
				(int)transform.eulerAngles.y);
		}
	}
}
