/*
 * Runs the mimic's errands one step at a time. BeginTask saves what to return to. Each call of a
 * step method (pick up, drop, cross a door, go to the ship) moves the task on: walk closer, pause
 * briefly, then send one networked action through ModNetwork. Finishing holds the mimic still
 * until finishAt passes, and then FinishTask restores the saved state. Fields such as taskItem,
 * stepAt, finishAt and the route fields carry progress between calls, and ClearTask puts them back
 * to their starting values. Door helpers pick, remember and cross entrances, while Update,
 * ApplySpeed and LateUpdate handle stamina, speed and turning each frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace PlayerMimics;

/// <summary>
/// The brain that drives a mimic's Masked: tasks (pick something up, drop it, walk through a
/// door, go back to the ship) and the low-level movement toward whatever point they pick.
/// </summary>
internal sealed partial class MimicBrain : MonoBehaviour
{
    // ----- TASKS ------------------------------------------------------------
    private void BeginTask(Behaviour b, GameNetcodeStuff.PlayerControllerB? target, float seconds)
    {
        // When a task starts another, as GoToShipStep does with Drop, the state saved before the
        // first task stays in place, so FinishTask returns to what ran before either.
        if (!IsTask(Current))            // a task keeps its objective when a movement state comes on top of it
        {
            resumeBehaviour = Current is Behaviour.Stare or Behaviour.Triage or Behaviour.Rescue
                ? Behaviour.BlendIn      // a high-level state never leaves it planning from its middle
                : Current;
            resumeTarget = Target;
        }
        // The behaviour switches at once; only the resume fields depend on what ran before.
        SetBehaviour(b, target, seconds);
    }

    /// <summary>
    /// The -1 values mark "not started yet" for the timers that test for a negative. A lastTaskPath
    /// of -100 lets WalkTo's 0.8 s throttle pass on the first call, and 1.4 is the lowest reach
    /// WalkTo can set.
    /// </summary>
    private void ClearTask()
    {
        taskItem = null;
        giveTo = null;
        dropAll = false;
        dropScrapOnly = false;
        taskDoor = null;
        finishAt = 0f;
        shipArrived = false;
        shipSpot = Vector3.zero;
        shipRoomSince = -1f;
        taskDone = false;
        doorArriveAt = -1f;
        routePauseAt = -1f;
        taskReach = 1.4f;
        lastTaskPath = -100f;
    }

    private void FinishTask(string? evt, Behaviour? then = null)
    {
        if (!string.IsNullOrEmpty(evt))
            AddEvent(evt!, null, 0f, true);

        // An explicit next state wins over the saved one, as EntranceStep does when its door is
        // gone.
        Behaviour next = then ?? resumeBehaviour;
        bool needsTarget = next is Behaviour.BlendIn or Behaviour.Snipe or Behaviour.Hunt or Behaviour.Follow;
        GameNetcodeStuff.PlayerControllerB? t = resumeTarget;
        // A saved target that died or left control is dropped, so no state resumes chasing it.
        if (t != null && (t.isPlayerDead || !t.isPlayerControlled))
            t = null;
        // BlendIn is the fallback in three cases: a chasing state has lost its target, an attack
        // can't happen now, or the saved state is itself a task.
        if ((t == null && needsTarget) ||
            (next == Behaviour.Attack && !CanAttack(out _)) ||
            IsTask(next))            // never resume into another task
            next = Behaviour.BlendIn;

        SetBehaviour(next, t, DefaultDuration(next));
    }

    /// <summary>Why a task gave up, for the mod panel's log.</summary>
    private string? TaskGaveUp() => Current switch
    {
        Behaviour.PickUp when taskItem != null => "You couldn't get to the " + taskItem.itemProperties.itemName + ".",
        Behaviour.Entrance => "You couldn't get to the door.",
        Behaviour.GoToShip when !InShipRoom() => "You didn't make it back to the ship.",
        _ => null,
    };

    /// <summary>Walks toward a walkable spot next to a point, repathing at most every 0.8 s.</summary>
    private void WalkTo(Vector3 pos)
    {
        // Example: after a repath at 3.0 s, calls at 3.5 s do nothing and the next repath comes at
        // 3.8 s or later.
        if (Time.time - lastTaskPath < 0.8f)
            return;
        lastTaskPath = Time.time;
        // Falls back to the raw point when no navmesh point is found within 2 m.
        Vector3 spot = TryNavPoint(pos, 2f, out var n) ? n : pos;
        // Lets the arrival check accept standing as close as the navmesh allows: a spot 1.5 m from
        // the item gives a reach of 2.0, an exact hit gives 0.5 raised to 1.4, and a 3 m offset is
        // capped at 2.8.
        taskReach = Mathf.Clamp(FlatDistance(spot, pos) + 0.5f, 1.4f, 2.8f);
        Masked!.SetDestinationToPosition(spot, false);
    }

    /// <summary>Stands still while a pick-up/drop/door animation plays out, then ends the task.</summary>
    private bool Finishing()
    {
        // A finishAt of zero or less means no closing animation is pending. Returning true tells
        // the step method to do nothing else this call.
        if (finishAt <= 0f)
            return false;
        Stop();
        if (Time.time >= finishAt)
            FinishTask(null);
        return true;
    }

    private void PickUpStep()
    {
        if (Finishing())
            return;

        GrabbableObject? item = taskItem;
        // The player's name is reported only when another player is now holding the item; any
        // other reason ends the task silently.
        if (!Loose(item))
        {
            GameNetcodeStuff.PlayerControllerB? holder = item != null && item.isHeld ? item.playerHeldBy : null;
            FinishTask(holder != null
                ? holder.playerUsername + " picked up the " + item!.itemProperties.itemName + " before you."
                : null);
            return;
        }

        string name = item!.itemProperties.itemName;
        if (!Inventory!.CanTake(item, out string why))
        {
            FinishTask("You can't pick up the " + name + ": " + why + ".");
            return;
        }

        Vector3 at = item.transform.position;
        // Reach is judged flat, with a separate 2.2 m height limit, so an item on the floor above
        // or below still counts as out of reach.
        if (FlatDistance(transform.position, at) > taskReach || Mathf.Abs(at.y - transform.position.y) > 2.2f)
        {
            WalkTo(at);
            // Every walking call pushes stepAt forward, so the grab waits 0.2–0.5 s after the
            // mimic stops.
            stepAt = Time.time + Random.Range(0.2f, 0.5f);
            return;
        }

        Stop();
        // Re-aims only when not already looking within 0.5 m of the item, so the glance isn't
        // restarted every call.
        if (lookPoint == null || Vector3.Distance(lookPoint.Value, at) > 0.5f)
            LookAtPoint(at, 1.5f);

        // The grab also waits 0.3 s after any inventory change and needs the network object to
        // send through.
        if (Time.time < stepAt || Time.time - Inventory.LastChange < 0.3f || ModNetwork.Instance == null)
            return;

        // A negative slot means nowhere to put it; the task ends without a message.
        int slot = Inventory.FreeSlotFor(item);
        if (slot < 0)
        {
            FinishTask(null);
            return;
        }

        item.heldByPlayerOnServer = true;
        ModNetwork.Instance.MimicGrab(Masked!, item, slot);
        AddEvent("You picked up the " + Describe(item) + ".", null, 0f, true);
        // Example: a grab animation time of 0.6 s keeps the mimic still until 0.75 s after the
        // grab; a missing time counts as 0.4 s.
        float grabTime = item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;
        finishAt = Time.time + grabTime + 0.15f;
    }

    private void DropStep()
    {
        if (Finishing())
            return;

        // A recipient who died or left control is forgotten, and the drop happens where the mimic
        // stands.
        if (giveTo != null && (giveTo.isPlayerDead || !giveTo.isPlayerControlled))
            giveTo = null;

        if (giveTo != null)
        {
            // The mimic walks to the recipient until they are on the same side of the building and
            // within 2.3 m.
            if (!SameSide(giveTo) || Dist(giveTo) > 2.3f)
            {
                GoTo(giveTo.transform.position, giveTo.isInsideFactory);
                stepAt = Time.time + Random.Range(0.3f, 0.6f);
                return;
            }
            Stop();
            if (lookPlayer != giveTo)
                LookAtPlayer(giveTo, 2f);
        }
        else
            Stop();

        // Drops are spaced by stepAt and by 0.35 s since the last inventory change, so each switch
        // or drop settles before the next.
        if (Time.time < stepAt || Time.time - Inventory!.LastChange < 0.35f)
            return;

        GrabbableObject? item = NextDrop();
        if (item == null)
        {
            FinishTask(null);
            return;
        }

        int slot = Inventory.SlotOf(item);
        // Takes two calls when the item isn't in hand: this one switches slots and waits 0.35–0.7
        // s, and a later one drops.
        if (slot != Inventory.Current)
        {
            if (Inventory.HandsFull)
            {
                FinishTask("You can't switch items while holding the " + Inventory.Held!.itemProperties.itemName +
                           " with both hands; drop it first.");
                return;
            }
            ModNetwork.Instance?.MimicSwitch(Masked!, slot);
            stepAt = Time.time + Random.Range(0.35f, 0.7f);
            return;
        }

        // Drops ahead of the mimic when allowed; HostDrop decides whether that applies.
        HostDrop(item, true);
        // The item just dropped is left out of the count, since it may still be listed, so "more"
        // means other matching items remain.
        bool more = dropAll && Inventory.Items.Any(x =>
            x.Item != item && (!dropScrapOnly || x.Item.itemProperties.isScrap));
        // The last argument is true only for the final drop of a batch.
        AddEvent(giveTo != null
                ? "You dropped the " + item.itemProperties.itemName + " for " + giveTo.playerUsername + "."
                : InShipRoom() && item.itemProperties.isScrap
                    ? "You dropped the " + Describe(item) + " in the ship."
                    : "You dropped the " + item.itemProperties.itemName + ".",
            null, 0f, !more);
        if (more)
        {
            stepAt = Time.time + Random.Range(0.4f, 0.8f);
            return;
        }
        finishAt = Time.time + 0.4f;
    }

    private GrabbableObject? NextDrop()
    {
        // In single-item mode the task item is returned only while it is still carried; null ends
        // DropStep.
        if (!dropAll)
            return taskItem != null && Inventory!.SlotOf(taskItem) >= 0 ? taskItem : null;

        GrabbableObject? held = Inventory!.Held;
        // In drop-all mode the held item goes first, which saves a slot switch; otherwise the
        // first matching item is used.
        if (held != null && (!dropScrapOnly || held.itemProperties.isScrap))
            return held;

        return Inventory.Items.Select(x => x.Item)
            .FirstOrDefault(i => !dropScrapOnly || i.itemProperties.isScrap);
    }

    private void HostDrop(GrabbableObject item, bool ahead)
    {
        if (ModNetwork.Instance == null)
            return;

        StartOfRound round = StartOfRound.Instance;
        // The point is raised 0.3 m so that standing on the ship's floor counts as inside its
        // bounds.
        bool standingInShip = round.shipBounds != null &&
                              round.shipBounds.bounds.Contains(transform.position + Vector3.up * 0.3f);
        Vector3 floor;
        // An ahead drop is tried only outside the ship and only for items that allow it.
        if (ahead && !standingInShip && item.itemProperties.allowDroppingAheadOfPlayer)
        {
            var ray = new Ray(transform.position + Vector3.up * 0.4f, transform.forward);
            // Casts 1.7 m forward from 0.4 m up and stops 0.3 m short of whatever it hits: a hit
            // at 1.0 m gives 0.7 m, and a hit at 0.2 m gives the 0.01 m floor of the clamp.
            Vector3 point = Physics.Raycast(ray, out RaycastHit hit, 1.7f, 268438273, QueryTriggerInteraction.Ignore)
                ? ray.GetPoint(Mathf.Clamp(hit.distance - 0.3f, 0.01f, 2f))
                : ray.GetPoint(1.7f);
            floor = item.GetItemFloorPosition(point);
            // When the floor search hands back the point unchanged, the drop uses the floor under
            // the mimic instead.
            if (floor == point)
                floor = item.GetItemFloorPosition();
        }
        else
            floor = item.GetItemFloorPosition();

        // Ship membership is judged at the landing point. The position is then sent in the chosen
        // parent's local space, the ship for items landing in the ship and the props container
        // otherwise.
        bool inShip = round.shipBounds != null && round.shipBounds.bounds.Contains(floor);
        bool inShipRoom = inShip && InShipRoom();
        Transform parent = inShip ? round.elevatorTransform : round.propsContainer;
        ModNetwork.Instance.MimicDrop(Masked!, item, parent.InverseTransformPoint(floor), inShip, inShipRoom,
            (int)transform.localEulerAngles.y);
    }

    private void DropEverythingOnDeath()
    {
        // droppedOnDeath makes this run only once, even though Update calls it every frame after
        // death.
        if (droppedOnDeath || Disguise == null || Disguise.Inventory == null)
            return;
        droppedOnDeath = true;
        foreach (var (_, item) in Inventory!.Items)
            HostDrop(item, false);
    }

    private void EntranceStep()
    {
        if (Finishing())
            return;

        EntranceTeleport? door = taskDoor;
        // The door must face the mimic's current side; otherwise the task is dropped in favour of
        // BlendIn.
        if (door == null || door.entrancePoint == null || door.isEntranceToBuilding != Masked!.isOutside)
        {
            FinishTask(null, Behaviour.BlendIn);
            return;
        }

        if (!AtDoor(door))
        {
            // Walking away from the door resets the pause, so the pause starts over on each
            // arrival.
            doorArriveAt = -1f;
            Masked.SetDestinationToPosition(DoorSpot(door), false);
            return;
        }

        Stop();
        if (doorArriveAt < 0f)
        {
            // On arrival the mimic picks a 0.4–0.9 s pause once and glances at the door.
            doorArriveAt = Time.time + Random.Range(0.4f, 0.9f);
            LookAtPoint(door.transform.position + Vector3.up * 1.4f, 1f);
        }
        // The 2 s since lastDoorUse also applies to WalkThroughDoorToward, so door crossings are
        // spaced.
        if (Time.time < doorArriveAt || Time.time - lastDoorUse < 2f)
            return;

        // The direction is read before CrossDoor so the text and side lock describe this crossing.
        bool goingIn = Masked.isOutside;
        if (!CrossDoor(door))
        {
            FinishTask(null, Behaviour.BlendIn);
            return;
        }
        // When any audience player is left on the side being exited, the mimic is locked to its
        // new side for 45 s; WaitByDoor then keeps it by the door.
        if (AlivePlayers().Any(p => IsAudience(p) && p.isInsideFactory != goingIn))
        {
            sideLockInside = goingIn;
            sideLockUntil = Time.time + 45f;
        }

        // Only players within 40 m of the entrance count, and the message names at most two of
        // them.
        List<GameNetcodeStuff.PlayerControllerB> leftBehind = AlivePlayers()
            .Where(p => IsAudience(p) && p.isInsideFactory != goingIn &&
                        Vector3.Distance(p.transform.position, door.entrancePoint.position) < 40f)
            .ToList();
        AddEvent("You went " + (goingIn ? "inside" : "outside") + " through " + DoorName(door) +
                 (leftBehind.Count > 0
                     ? ". " + string.Join(" and ", leftBehind.Take(2).Select(p => p.playerUsername)) + " " +
                       (leftBehind.Count == 1 ? "is" : "are") + " still on the other side: wait for them by the door."
                     : "."),
            null, 0f, true);
        finishAt = Time.time + 0.5f;
        // After crossing, the mimic blends in instead of resuming what ran before the task.
        resumeBehaviour = Behaviour.BlendIn;
    }

    private void GoToShipStep()
    {
        if (Finishing())
            return;
        // Everything else waits while WaitAtShutDoor reports it is handling the moment.
        if (WaitAtShutDoor())
            return;

        // Vector3.zero means no spot is picked yet; one is chosen per task and kept.
        if (shipSpot == Vector3.zero)
            shipSpot = ShipSpot();

        // shipRoomSince records when the mimic entered the room and clears whenever it leaves.
        bool inRoom = InShipRoom();
        if (!inRoom)
            shipRoomSince = -1f;
        else if (shipRoomSince < 0f)
            shipRoomSince = Time.time;

        // It keeps walking while outside the room, or while inside but over 1.2 m from its spot
        // during its first 5 s there. After that it counts as arrived wherever it stands.
        if (!shipArrived &&
            (!inRoom || (FlatDistance(transform.position, shipSpot) > 1.2f && Time.time - shipRoomSince < 5f)))
        {
            // Sprints only outside the room, and only while the ship is leaving or late in the day
            // (above 0.9 of the normalized time).
            wantSprint = !inRoom && (StartOfRound.Instance.shipIsLeaving ||
                                     (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay > 0.9f));
            GoTo(shipSpot, false);
            return;
        }

        Stop();
        // After arrival each call just keeps the mimic still.
        if (shipArrived)
            return;
        shipArrived = true;

        // Carried scrap starts a nested drop of every scrap item. The flags are set after
        // BeginTask so NextDrop and Doing see drop-all mode.
        if (Inventory!.Items.Any(x => x.Item.itemProperties.isScrap))
        {
            BeginTask(Behaviour.Drop, null, 20f);
            dropAll = true;
            dropScrapOnly = true;
            stepAt = Time.time + Random.Range(0.3f, 0.7f);
            AddEvent("You're back in the ship with your scrap: dropping it so it counts.", null, 0f, false);
            return;
        }

        // taskDone makes Doing report waiting in the ship.
        taskDone = true;
        AddEvent("You're back in the ship.", null, 0f, true);
    }

    /// <summary>A walkable spot inside the ship's room, picked at random.</summary>
    private static Vector3 ShipSpot()
    {
        // Eight random probes, kept 1 m in from the walls and 0.5 m above the floor, are each
        // snapped to the navmesh. A hit counts only if it lies inside the room's footprint;
        // otherwise the room's center is used.
        Bounds room = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        for (int i = 0; i < 8; i++)
        {
            var probe = new Vector3(
                Random.Range(room.min.x + 1f, room.max.x - 1f),
                room.min.y + 0.5f,
                Random.Range(room.min.z + 1f, room.max.z - 1f));
            if (NavMesh.SamplePosition(probe, out NavMeshHit hit, 2f, NavMesh.AllAreas) &&
                room.Contains(new Vector3(hit.position.x, room.center.y, hit.position.z)))
                return hit.position;
        }
        return RoundManager.Instance.GetNavMeshPosition(room.center, default, 4f);
    }

    /// <summary>Where to stand to use a door, asked once per door and remembered.</summary>
    private Vector3 DoorSpot(EntranceTeleport door)
    {
        // Spots are cached per door, so the navmesh search in ExitSpot runs once for each door.
        if (doorSpots.TryGetValue(door, out Vector3 spot))
            return spot;
        spot = ExitSpot(door.entrancePoint.position);
        doorSpots[door] = spot;
        return spot;
    }

    private bool AtDoor(EntranceTeleport door)
    {
        Vector3 entrance = door.entrancePoint.position;
        // Example: a door spot 2 m from the entrance gives a reach of 2.6 m; the reach stays
        // between 1.6 m and 3 m.
        float reach = Mathf.Clamp(FlatDistance(DoorSpot(door), entrance) + 0.6f, 1.6f, 3f);
        return FlatDistance(transform.position, entrance) < reach &&
               Mathf.Abs(entrance.y - transform.position.y) < 2.2f;
    }

    private void WalkThroughDoorToward(Vector3 point)
    {
        // While the side lock holds the mimic's current side, it waits by the door instead of
        // crossing.
        if (Time.time < sideLockUntil && sideLockInside == !Masked!.isOutside)
        {
            WaitByDoor();
            return;
        }

        // The door is chosen again when there is none, when it faces the other side, or when the
        // goal has moved more than 15 m since the choice.
        if (routeDoor == null || routeDoor.isEntranceToBuilding != Masked!.isOutside ||
            Vector3.Distance(point, routeFor) > 15f)
        {
            routeDoor = DoorToward(point);
            routeFor = point;
            routePauseAt = -1f;
        }

        EntranceTeleport? door = routeDoor;
        // With no door on this side the mimic heads straight for the point.
        if (door == null)
        {
            Masked!.SetDestinationToPosition(point, false);
            return;
        }

        if (!AtDoor(door))
        {
            routePauseAt = -1f;
            Masked!.SetDestinationToPosition(DoorSpot(door), false);
            return;
        }

        Stop();
        if (routePauseAt < 0f)
            routePauseAt = Time.time + Random.Range(0.3f, 0.7f);
        if (Time.time < routePauseAt || Time.time - lastDoorUse < 2f)
            return;

        // Clearing the route makes the next call choose a door from the new side.
        routePauseAt = -1f;
        routeDoor = null;
        CrossDoor(door);
    }

    /// <summary>The door on this side with the shortest way to the point; the main entrance
    /// gets a 10 m head start.</summary>
    private EntranceTeleport? DoorToward(Vector3 point)
    {
        EntranceTeleport? best = null;
        float bestCost = float.MaxValue;
        foreach (EntranceTeleport door in DoorsHere())
        {
            // Cost is the walk to this door plus the distance from its exit to the point. Example:
            // 20 m to a side door plus 30 m onward plus 10 m gives 60.
            float cost = Vector3.Distance(transform.position, door.entrancePoint.position) +
                         Vector3.Distance(door.exitScript.entrancePoint.position, point) +
                         (door.entranceId == 0 ? 0f : 10f);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = door;
            }
        }
        return best;
    }

    private bool CrossDoor(EntranceTeleport door)
    {
        EntranceTeleport? exit = door.exitScript;
        // The exit is looked up on demand when the door has none yet; without one the crossing is
        // skipped and false returned.
        if (exit == null && door.FindExitPoint())
            exit = door.exitScript;
        if (exit == null || exit.entrancePoint == null || ModNetwork.Instance == null)
            return false;

        // The time is recorded first, so both door-walking paths hold off for 2 s after any
        // crossing.
        lastDoorUse = Time.time;
        Vector3 spot = ExitSpot(exit.entrancePoint.position);
        ModNetwork.Instance.MimicEntrance(Masked!, door, spot, exit.entrancePoint.eulerAngles.y);
        return true;
    }

    /// <summary>A walkable spot at the height of a door's point: right on it if possible,
    /// else the closest one in a ring around it.</summary>
    private static Vector3 ExitSpot(Vector3 p)
    {
        // First tries right on the point, within 0.5 m and then 1.5 m, accepting only hits within
        // 1.2 m of its height.
        foreach (float radius in new[] { 0.5f, 1.5f })
        {
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, radius, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - p.y) < 1.2f)
                return hit.position;
        }

        Vector3? best = null;
        float bestDistance = float.MaxValue;
        // Then tries 12 directions 30° apart at 1.5 m and 3 m, keeping the closest hit at the
        // right height.
        for (int i = 0; i < 12; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
            foreach (float step in new[] { 1.5f, 3f })
            {
                if (!NavMesh.SamplePosition(p + dir * step, out NavMeshHit hit, 1f, NavMesh.AllAreas) ||
                    Mathf.Abs(hit.position.y - p.y) >= 1.2f)
                    continue;
                float distance = Vector3.Distance(hit.position, p);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = hit.position;
                }
            }
        }
        if (best.HasValue)
            return best.Value;

        // Logs the case and falls back to the game's own nearest navmesh point within 5 m.
        Plugin.Log.LogWarning($"No walkable spot at the height of the exit at {p}; using the game's nearest point");
        return RoundManager.Instance.GetNavMeshPosition(p, default, 5f);
    }

    /// <summary>Stands a few steps out from the nearest door, now and then looking at it.</summary>
    private void WaitByDoor()
    {
        wantSprint = false;
        // The nearest door on the mimic's current side, if any.
        EntranceTeleport? door = DoorsHere()
            .OrderBy(d => Vector3.Distance(d.entrancePoint.position, transform.position))
            .FirstOrDefault();
        if (door == null)
        {
            Stop();
            return;
        }

        Vector3 entrance = door.entrancePoint.position;
        // The waiting spot is 3 m out along the entrance's forward direction, or the entrance
        // itself when that spot isn't on the navmesh.
        Vector3 spot = TryNavPoint(entrance + door.entrancePoint.forward * 3f, 2f, out var n) ? n : entrance;
        if (FlatDistance(transform.position, spot) > 1.2f)
        {
            Masked!.SetDestinationToPosition(spot, false);
            return;
        }

        Stop();
        // When nothing else holds its gaze, an 8% chance per call makes it glance at the door for
        // 1–2.5 s.
        if (!LookTarget().HasValue && Random.value < 0.08f)
            LookAtPoint(entrance + Vector3.up * 1.5f, Random.Range(1f, 2.5f));
    }

    private string CurrentAction()
    {
        if (Current != Behaviour.Entrance)
            return ActionName(Current);
        // A door that is not the building's entrance leads out, so it reports go_outside.
        return taskDoor != null && !taskDoor.isEntranceToBuilding ? "go_outside" : "go_inside";
    }

    private string Doing()
    {
        // Builds a short phrase for the overlay; an empty string means nothing worth showing.
        switch (Current)
        {
            case Behaviour.PickUp:
                return taskItem != null ? "going to pick up the " + taskItem.itemProperties.itemName : "";
            case Behaviour.Drop:
                string what = dropAll
                    ? dropScrapOnly ? "your scrap" : "everything"
                    : taskItem != null ? "the " + taskItem.itemProperties.itemName : "it";
                return "dropping " + what + (giveTo != null ? " for " + giveTo.playerUsername : "");
            case Behaviour.Entrance:
                return taskDoor != null
                    ? "going " + (taskDoor.isEntranceToBuilding ? "inside" : "outside") + " through " + DoorName(taskDoor)
                    : "";
            case Behaviour.GoToShip:
                return taskDone ? "waiting in the ship" : "heading back to the ship";
            default:
                // Outside tasks, it shows the side-lock wait only while the lock holds the current
                // side.
                return Time.time < sideLockUntil && sideLockInside == !Masked!.isOutside
                    ? "waiting by the door for the others to come through"
                    : "";
        }
    }

    private string TaskItemRef(Dictionary<string, GrabbableObject> view)
    {
        // Drop-all mode is reported by its filter rather than by an item.
        if (Current == Behaviour.Drop && dropAll)
            return dropScrapOnly ? "scrap" : "all";
        if (taskItem == null || Current is not (Behaviour.PickUp or Behaviour.Drop))
            return "";
        // Returns the key the view uses for the task item, falling back to its plain name when it
        // isn't listed.
        foreach (KeyValuePair<string, GrabbableObject> entry in view)
        {
            if (entry.Value == taskItem)
                return entry.Key;
        }
        return taskItem.itemProperties.itemName;
    }

    private string ItemsOverlay()
    {
        MimicInventory? inv = Disguise != null ? Disguise.Inventory : null;
        string doing = Doing();
        // Marks the item in hand with *, tags the belt slot and appends total weight in pounds;
        // the text is empty when nothing is carried.
        string carried = inv == null || inv.IsEmpty
            ? ""
            : string.Join(", ", inv.Items.Select(x =>
                  (x.Slot == inv.Current ? "*" : "") + x.Item.itemProperties.itemName +
                  (x.Slot == MimicInventory.Belt ? " (belt)" : ""))) +
              $" ({MimicInventory.Pounds(inv.CarryWeight)} lb)";
        if (doing.Length == 0 && carried.Length == 0)
            return "";
        // Joins the two parts with " | " only when both are present, ending in a newline unless
        // the result is empty.
        return doing + (doing.Length > 0 && carried.Length > 0 ? " | " : "") + carried + "\n";
    }

    /// <summary>Still running from whoever last hit it.</summary>
    internal bool Fleeing => Time.time < fleeUntil;

    private void InitMotion()
    {
        // Don't walk to the center of the map on the first tick.
        wanderPoint = transform.position;
        // Sets the starting follow slot and delays the first idle glance by 1–3 s.
        RollFollowSlot();
        nextIdleLook = Time.time + Random.Range(1f, 3f);
    }

    private void ResetMovementPlan()
    {
        // Zeroed and negative timers let each movement routine start a fresh choice on its next
        // call; lastFollowPath at -100 does this for the follow repath timer.
        nextWanderPick = 0f;
        lingerUntil = 0f;
        heading = "";
        spotOfInterest = null;
        followMoving = false;
        followReactAt = -1f;
        lastFollowPath = -100f;
        nextFleePick = 0f;
    }

    // ----- LOW LEVEL --------------------------------------------------------
    private void Update()
    {
        if (Masked == null)
            return;

        // A dead mimic only drops its things; stamina, movement and syncing stop.
        if (Masked.isEnemyDead)
        {
            DropEverythingOnDeath();   // the disguise drops its things
            return;
        }

        float dt = Time.deltaTime;
        NavMeshAgent? agent = Masked.agent;
        // A speed above about 0.71 m/s (squared 0.5) counts as moving.
        bool moving = agent != null && agent.enabled && agent.velocity.sqrMagnitude > 0.5f;

        // ---------------------------------------------------------------
        // STAMINA
        // Attacking sprints by intent: getting there fast is the point.
        // Everything else sprints only when its setting or its habit says so and only while
        // moving: it gives out at 0.1 stamina and starts again once it is back at 0.3. The cost
        // grows with what it carries, and what rests it best is standing still, not walking.
        // ---------------------------------------------------------------
        if (Current == Behaviour.Attack)
            isSprinting = moving && (lunging || wantSprint);
        else if ((!wantSprint && !habitSprint) || !moving)
            isSprinting = false;                   // no thinking about it: ends the moment it stops
        else if (isSprinting)
        {
            // Example: sprinting drains to 0.1 and stops; walking resumes sprinting only once
            // stamina is back at 0.3.
            if (stamina <= 0.1f)
            {
                isSprinting = false;
                exhausted = true;                  // stays walking until it has got its breath back
            }
        }
        else if (stamina >= 0.3f)
            isSprinting = true;

        if (isSprinting)
        {
            // A lunging attack sprints for free. Otherwise a full bar lasts SprintSeconds divided
            // by CarryWeight, so a weight of 1.5 gives two thirds as long.
            if (Current != Behaviour.Attack || !lunging)
                stamina = Mathf.Max(0f, stamina - dt / SprintSeconds * CarryWeight);
            // Speeds up slowly toward the sprint maximum but drops back to normal ten times
            // faster.
            sprintMultiplier = Mathf.Lerp(sprintMultiplier, SprintMultiplierMax, dt);
        }
        else
        {
            // Refilling from empty takes SprintSeconds plus 4 s standing, or plus 9 s walking.
            stamina = Mathf.Min(1f, stamina + dt / (SprintSeconds + (moving ? 9f : 4f)));
            if (exhausted && stamina >= 0.3f)
                exhausted = false;
            sprintMultiplier = Mathf.Lerp(sprintMultiplier, 1f, 10f * dt);
        }

        HabitBodyStep();
        // Sprinting cancels crouching even when crouching is wanted.
        crouching = (wantCrouch || habitCrouch) && !isSprinting;
        HazardStep();

        // ---------------------------------------------------------------
        // MOVEMENT, VISUALS, NETWORK
        // ---------------------------------------------------------------
        if (habit != null)
            SyncVisuals();

        // While moving, position goes to clients at most every 0.1 s.
        if (moving && Time.time - lastPositionSync >= 0.1f)
        {
            lastPositionSync = Time.time;
            Masked.SyncPositionToClients();
        }
    }

    /// <summary>Sets the agent's speed: the lunge of an attack, or the walking speed scaled by
    /// crouch, sprint and what it carries, capped unless its habit sprints; hazards apply to both.</summary>
    internal void ApplySpeed()
    {
        NavMeshAgent? agent = Masked!.agent;
        // Leaves speed alone while the mimic is dead, stunned or in a special animation.
        if (agent == null || Masked!.isEnemyDead || Masked!.stunNormalizedTimer >= 0f ||
            Masked!.inSpecialAnimation)
            return;

        // Example: a walk speed of 4 crouched gives 2.67, and a carry weight of 1.2 brings it to
        // 2.22. speedCap then limits it unless sprinting comes from habit.
        agent.speed = Current == Behaviour.Attack && lunging
            ? AttackSpeed / CarryWeight
            : Mathf.Min(Cfg.WalkSpeed.Value / (crouching ? 1.5f : 1f) * sprintMultiplier / CarryWeight,
                        isSprinting && habitSprint ? float.MaxValue : speedCap);
        // Hazards scale the result after the cap, so they slow even a lunge.
        agent.speed *= HazardSpeedFactor;
    }

    /// <summary>
    /// Without an inventory the weight is 1, which leaves every speed and stamina formula
    /// unchanged.
    /// </summary>
    private float CarryWeight =>
        Disguise != null && Disguise.Inventory != null ? Disguise.Inventory.CarryWeight : 1f;

    private void LateUpdate()
    {
        // Turning is left alone while dead, in a special animation or stunned, as in ApplySpeed.
        if (Masked == null || Masked.isEnemyDead || Masked.inSpecialAnimation ||
            Masked.stunNormalizedTimer >= 0f)
            return;

        float? wanted = WantedYaw();
        if (wanted == null)
        {
            yawVelocity = 0f;       // no stale momentum when control comes back
            return;
        }

        // Turns faster while moving (0.12 s smoothing against 0.2 s), never above 720° per second.
        float smoothTime = Disguise!.Moving ? 0.12f : 0.2f;
        float yaw = Mathf.SmoothDampAngle(
            transform.eulerAngles.y, wanted.Value, ref yawVelocity, smoothTime, 720f, Time.deltaTime);
        // Only yaw is kept, so the body stays upright.
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }
}
