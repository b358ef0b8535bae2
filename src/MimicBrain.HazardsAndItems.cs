using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Coroner;
using Random = UnityEngine.Random;

namespace PlayerMimics;

internal sealed partial class MimicBrain : MonoBehaviour
{
    /// <summary>The route option that steps around the hazard: a point 2.2 m to one side of <paramref name="mine"/>,
    /// across the straight line <paramref name="a"/>-><paramref name="b"/>, the side the line passes on tried first.
    /// Null when the hazard is off the line, or no safe spot on the mesh is found beside it.</summary>
    private Vector3? AroundMine(Vector3 a, Vector3 b, Vector3 mine)
    {
        // A mine more than 1.5 m above or below the route's nearest point is on another floor and
        // is ignored.
        if (Mathf.Abs(mine.y - Closest(a, b, mine).y) > 1.5f) return null;
        if (FlatDistance(Closest(a, b, mine), mine) > MineAvoidRange) return null;
        var dir = Flat(b - a).normalized;
        var side = Vector3.Cross(Vector3.up, dir);
        // Picks the side of the mine the route already passes on, so that side is tried first. A
        // line straight through the mine gives a dot of zero and tries the positive side first.
        var sign = Vector3.Dot(Flat(Closest(a, b, mine) - mine), side) >= 0 ? 1f : -1f;
        // The other side is tried only when the first is off the mesh or near another noticed
        // mine.
        foreach (var s in new[] { sign, -sign })
        {
            if (TryNavPoint(mine + side * (s * 2.2f), 0.8f, out var p) && SafeSpot(p)) return p;
        }
        return null;
    }

    /// <summary>The route option that circles around the end of a web strip that is straight ahead: the
    /// nearer clean spot just past either end of the strip.</summary>
    private Vector3? AroundWeb(Vector3 a, Vector3 b, SandSpiderWebTrap w)
    {
        var (c, d) = WebEnds(w);
        // Crosses is strict, so a route that only touches the strip or ends on it is not treated
        // as blocked.
        if (!Crosses(Flat(a), Flat(b), Flat(c), Flat(d))) return null;                 // the web is off the line
        if (Mathf.Abs(Closest(a, b, w.centerOfWeb.position).y - w.centerOfWeb.position.y) > 2.5f) return null;
        var dir = Flat(d - c).normalized;
        Vector3? best = null;
        var bestLen = float.MaxValue;
        foreach (var go in new[] { c - dir * WebAvoidRange, d + dir * WebAvoidRange })
        {
            // The detour point must be reachable from where the Masked stands without crossing the
            // strip. A route start a that differs from its position is not checked here.
            if (TryNavPoint(go, 0.6f, out var p) && SafeSpot(p)
                && !Crosses(Flat(transform.position), Flat(p), Flat(c), Flat(d)))
            {
                // The nearer end is measured flat from the Masked, not from the route start.
                var l = FlatDistance(transform.position, p);
                if (l < bestLen) { best = p; bestLen = l; }
            }
        }
        return best;
    }

    /// <summary>Can take a route through here: no mine this one has noticed within 1.6 m.</summary>
    private bool SafeSpot(Vector3 p)
    {
        foreach (var h in noticedHazards)
            if (h is Landmine m && FlatDistance(p, m.transform.position) < MineAvoidRange) return false;
        return true;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    /// <summary>The point on segment ab closest to p.</summary>
    private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        // A segment shorter than 1 cm uses t=0, which avoids dividing by near zero. Example:
        // a=(0,0,0), b=(4,0,0), p=(1,0,3) gives t=0.25 and returns (1,0,0). For p=(6,0,0), t
        // clamps to 1 and the result is b.
        var t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return a + ab * t;
    }

    /// <summary>Whether flat segment p1p2 crosses flat segment q1q2 (touching does not count).</summary>
    private static bool Crosses(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2)
    {
        // 2D cross product in the x-z plane. Its sign says which side of the line o->e the point f
        // lies on, and it is zero when f is on the line.
        float Cross(Vector3 o, Vector3 e, Vector3 f) => (e.x - o.x) * (f.z - o.z) - (e.z - o.z) * (f.x - o.x);
        var d1 = Cross(q1, q2, p1);
        var d2 = Cross(q1, q2, p2);
        var d3 = Cross(p1, p2, q1);
        var d4 = Cross(p1, p2, q2);
        // Both products must be strictly negative, so segments that only touch or lie on one line
        // give zero and count as not crossing. Example: p1=(0,0), p2=(2,0), q1=(1,-1), q2=(1,1)
        // gives d1=-2, d2=2, d3=2, d4=-2, so they cross.
        return d1 * d2 < 0f && d3 * d4 < 0f;
    }

    /// <summary>Per-frame hazard behaviour, called ahead of every state step.</summary>
    private void HazardStep()
    {
        var pos = transform.position;
        if (mineUnderfoot != null)
        {
            // The mine is gone, so it is forgotten without being triggered.
            if (!Live(mineUnderfoot)) { mineUnderfoot = null; }
            else if (FlatDistance(pos, mineUnderfoot.transform.position) > 1.1f)
            {
                // The Masked stepped off the mine: it goes off now.
                var m = mineUnderfoot;
                // Cleared before triggering so later frames cannot set off the same mine a second
                // time.
                mineUnderfoot = null;
                m.TriggerMineOnLocalClientByExiting();
                Plugin.Log.LogDebug($"{Copied!.playerUsername}'s Masked set off a mine");
            }
        }
        else
        {
            // Only one mine is pressed at a time, and the search for a new one is skipped while
            // standing on one.
            foreach (var mine in mines)
            {
                if (!Live(mine) || mine.pressMineDebounceTimer > 0f) continue;
                var mp = mine.transform.position;
                // The 1 m height limit keeps mines on another floor from clicking.
                if (FlatDistance(pos, mp) > MineTriggerRange || Mathf.Abs(pos.y - mp.y) > 1f) continue;
                mineUnderfoot = mine;
                // Makes this scan skip the mine for half a second, here and on later frames.
                mine.pressMineDebounceTimer = 0.5f;
                mine.PressMineServerRpc();
                noticedHazards.Add(mine);
                // Records when the freeze on the mine ends, 1 to 2.5 s from now.
                frozenOnMineUntil = Time.time + Random.Range(1f, 2.5f);
                AddEvent("you stepped on a landmine and it clicked! It goes off when you step off", "mine-click", 3f, true);
                break;
            }
        }
        // While stuck, no other web is checked. The mine step above still runs.
        if (stuckInWeb != null)
        {
            // Stays stuck until the random time passes, then the web breaks on all peers.
            if (Time.time < stuckUntil) return;
            var w = stuckInWeb;
            stuckInWeb = null;
            BreakWeb(w);
            return;
        }
        var feet = pos + Vector3.up * 0.9f;      // a web strip ~0.9 m above the transform catches a step
        foreach (var web in webs)
        {
            // Each web catches this Masked at most once, even after it is broken.
            if (web == null || web.mainScript == null || trippedWebs.Contains(web)) continue;
            // A cheap distance cut before the collider query.
            if (Vector3.Distance(web.centerOfWeb.position, feet) > 8f) continue;
            var col = web.GetComponent<Collider>();
            bool hit = col != null
                ? Vector3.Distance(col.ClosestPoint(feet), feet) < 0.35f
                : WebTouches(web, pos);                   // the strip has no collider of its own
            if (!hit) continue;
            trippedWebs.Add(web);
            noticedHazards.Add(web);
            stuckInWeb = web;
            stuckUntil = Time.time + Random.Range(1.5f, 3.5f);
            // False catches the Masked without breaking the web. BreakWeb sends true once the
            // stuck time runs out.
            ModNetwork.Instance?.WebClientRpc(new NetworkObjectReference(web.mainScript.NetworkObject), web.trapID, false);
            AddEvent("you walked into a spider web and got stuck in it", "web", 5f, true);
            break;
        }
    }

    /// <summary>Whether pos is within 0.4 m of a web strip's flat axis between its two ends.</summary>
    private static bool WebTouches(SandSpiderWebTrap w, Vector3 pos)
    {
        var (c, d) = WebEnds(w);
        var near = Closest(c, d, pos);
        // The vertical band runs from 1.5 m below the lower end to 0.5 m above the higher end.
        return FlatDistance(near, pos) < 0.4f && pos.y > Mathf.Min(c.y, d.y) - 1.5f && pos.y < Mathf.Max(c.y, d.y) + 0.5f;
    }

    /// <summary>Breaks the web on every peer.</summary>
    private static void BreakWeb(SandSpiderWebTrap w)
    {
        if (w.mainScript == null || ModNetwork.Instance == null) return;
        ModNetwork.Instance.WebClientRpc(new NetworkObjectReference(w.mainScript.NetworkObject), w.trapID, true);
    }

    /// <summary>Multiplies the nav speed: a Masked in a web crawls.</summary>
    private float HazardSpeedFactor => stuckInWeb != null ? 0.35f : 1f;

    private MimicInventory Inventory => Disguise.Inventory;

    private static bool IsTask(Behaviour b) => b is Behaviour.PickUp or Behaviour.Drop or Behaviour.Entrance or Behaviour.GoToShip;

    private static List<GrabbableObject> AllItems()
    {
        // The list is shared by every brain and refreshed at most every 2 s, so entries may be
        // destroyed. Callers filter through Loose.
        if (Time.time - itemsFound < 2f) return items;
        itemsFound = Time.time;
        items.Clear();
        items.AddRange(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
        return items;
    }

    private static List<EntranceTeleport> Doors()
    {
        // The cache is refreshed every 5 s, or at once when a cached door has been destroyed.
        if (Time.time - doorsFound < 5f && doors.All(d => d != null)) return doors;
        doorsFound = Time.time;
        doors.Clear();
        foreach (var d in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (d.entrancePoint == null) continue;
            // Doors whose exit cannot be linked are left out.
            if (d.exitScript == null) d.FindExitPoint();
            if (d.exitScript != null && d.exitScript.entrancePoint != null) doors.Add(d);
        }
        return doors;
    }

    /// <summary>The doors on this Masked's side of the wall.</summary>
    private IEnumerable<EntranceTeleport> DoorsHere()
        => Doors().Where(d => d.isEntranceToBuilding == Masked.isOutside);

    /// <summary>How a door is named in the prompt.</summary>
    private static string DoorName(EntranceTeleport d) => d.entranceId == 0 ? "the main entrance" : "a fire exit";

    /// <summary>True while the Masked is inside the ship's interior room.</summary>
    private bool InShipRoom()
    {
        var round = StartOfRound.Instance;
        return round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(transform.position + Vector3.up * 0.3f);
    }

    /// <summary>Same checks as the player's own interact ray, against what every peer already has spawned.</summary>
    private static bool Loose(GrabbableObject item) =>
        item != null && item.itemProperties != null && item.grabbable && !item.deactivated
        && !item.isHeld && !item.isHeldByEnemy && !item.isPocketed && !item.heldByPlayerOnServer
        && item.parentObject == null
        && item.NetworkObject != null && item.NetworkObject.IsSpawned
        && item is not RagdollGrabbableObject                                       // a body is not loot
        // not one lying on the company desk
        && (item.transform.parent == null || item.transform.parent.GetComponentInParent<DepositItemsDesk>() == null);

    /// <summary>An apparatus still plugged in: it can be taken, but doing that cuts power to the facility.</summary>
    private static bool DockedApparatus(GrabbableObject item) => item is LungProp p && p.isLungDocked;

    /// <summary>Up to <paramref name="max"/> loose items in the head's line of sight, nearest first.</summary>
    private List<GrabbableObject> ItemsInView(int max = 6)
    {
        var eye = Head;
        var seen = new List<(GrabbableObject item, float dist)>();
        foreach (var item in AllItems())
        {
            if (!Loose(item)) continue;
            var at = item.transform.position;
            var dist = Vector3.Distance(transform.position, at);
            if (dist > 18f) continue;
            // Past the near range an item behind shoulder is behind the Masked, not on its way.
            var toward = at - transform.position;
            toward.y = 0f;
            // Within 8 m every direction counts. The squared-length check skips the angle test
            // when the item is almost straight above or below.
            if (dist > 8f && toward.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, toward) > 110f) continue;
            var to = at + Vector3.up * 0.2f;
            // The ray aims 0.2 m above the item. A hit within 0.3 m of that point, or 0.8 m for a
            // docked apparatus, is taken as the item itself or what it rests on, so the item still
            // counts as seen.
            if (Physics.Linecast(eye, to, out var hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                if (Vector3.Distance(hit.point, to) > (DockedApparatus(item) ? 0.8f : 0.3f)) continue;
            seen.Add((item, dist));
        }
        return seen.OrderBy(s => s.dist).Take(max).Select(s => s.item).ToList();
    }

    /// <summary>Human description for the prompt: name, what it is worth if scrap, what carrying it costs.</summary>
    private static string Describe(GrabbableObject item)
    {
        var p = item.itemProperties;
        var bits = new List<string>();
        if (p.isScrap) bits.Add($"${item.scrapValue}");
        if (p.twoHanded) bits.Add("two-handed");
        var lb = MimicInventory.Pounds(p.weight);
        if (lb > 0) bits.Add($"{lb} lb");
        return bits.Count > 0 ? $"{p.itemName} ({string.Join(", ", bits)})" : p.itemName;
    }

    /// <summary>One line for the model: the id to quote, what it is, where it lies and what taking it costs.</summary>
    private JObject ItemJson(string id, GrabbableObject item)
    {
        var p = item.itemProperties;
        var row = new JObject
        {
            ["id"] = id,
            ["item"] = p.itemName,
            ["distance_m"] = Mathf.RoundToInt(Vector3.Distance(transform.position, item.transform.position)),
        };
        // Anything that is not scrap is flagged as a tool.
        if (p.isScrap) row["value"] = item.scrapValue;
        else row["tool"] = true;
        var lb = MimicInventory.Pounds(p.weight);
        if (lb > 0) row["weight_lb"] = lb;
        if (p.twoHanded) row["two_handed"] = true;
        if (item.isInShipRoom) row["in_ship"] = "already collected";
        if (DockedApparatus(item)) row["note"] = "plugged into the machine; pulling it out cuts the power to the building";
        if (!Inventory.CanTake(item, out var why)) row["cant_pick_up"] = why;
        return row;
    }

    /// <summary>The carried items, served straight out of the Masked's hand slots, one line each.</summary>
    private JToken InventoryJson()
    {
        var shown = new JArray();
        foreach (var (slot, item) in Inventory.Items)
        {
            // Hand slots are shown 1-based to match the "slot3" form ResolveCarried accepts. Index
            // 4 is the belt.
            var where = slot == MimicInventory.Belt ? "belt" : $"slot{slot + 1}";
            shown.Add($"{where}: {Describe(item)}" + (slot == Inventory.Current ? " (in your hands)" : " (pocketed)"));
        }
        // An empty inventory is sent as a sentence instead of an empty array.
        return shown.Count == 0 ? "empty: 4 slots and the utility belt are free" : shown;
    }

    /// <summary>Adds the loot to a prompt and records the id-to-item map on the way back in.</summary>
    private void AddItemContext(JObject you, JObject request, JArray allowed, out Dictionary<string, GrabbableObject> view)
    {
        view = new Dictionary<string, GrabbableObject>();
        var shown = new JArray();
        var n = 1;
        foreach (var item in ItemsInView())
        {
            // Ids i1, i2 and so on follow view order, nearest first. The map turns them back into
            // items when the reply comes in.
            var id = "i" + n++;
            view[id] = item;
            shown.Add(ItemJson(id, item));
        }
        var held = Inventory.Held;
        you["holding"] = held != null ? Describe(held) : "nothing";
        you["inventory"] = InventoryJson();
        var lb = MimicInventory.Pounds(Inventory.CarryWeight);
        if (lb > 0) you["carrying_weight_lb"] = lb;
        request["items_in_view"] = shown;
        // pick_up is offered only when at least one seen item could actually be taken.
        if (view.Values.Any(i => Inventory.CanTake(i, out _))) allowed.Add("pick_up");
        if (!Inventory.IsEmpty)
        {
            allowed.Add("drop");
            // Switching is offered when something else is carried and both hands aren't taken.
            if (Inventory.Items.Any(x => x.Slot != Inventory.Current) && !Inventory.HandsFull)
                allowed.Add("hold");
        }
        if (DoorsHere().Any()) allowed.Add(Masked.isOutside ? "go_inside" : "go_outside");
        // Still offered while already heading to the ship, so the model can keep that choice.
        if (!InShipRoom() || Current == Behaviour.GoToShip) allowed.Add("go_to_ship");
    }

    /// <summary>Whether an id names this item: either direction, so "key" matches "Brass key" and vice versa.</summary>
    private static bool NameMatches(GrabbableObject item, string name)
    {
        var a = item.itemProperties.itemName.ToLowerInvariant();
        var b = name.Trim().ToLowerInvariant();
        // References shorter than 3 characters never match. Example: "key" matches "brass key",
        // but "a" matches nothing.
        return b.Length >= 3 && (a == b || a.Contains(b) || b.Contains(a));
    }

    /// <summary>An item the model named: a prompt id, "it", or a name of something it can see.</summary>
    private GrabbableObject? ResolveSeen(string itemRef, Dictionary<string, GrabbableObject> view)
    {
        var r = itemRef.Trim().ToLowerInvariant();
        // A pronoun or an empty reference picks the nearest seen item that is still loose.
        if (r is "" or "it" or "this" or "that") return view.Values.Where(Loose).OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault();
        // A bare number like "2" is read as the id "i2".
        if (int.TryParse(r, out var n)) r = "i" + n;
        // An id whose item is no longer loose gives null rather than falling back to a name
        // search.
        if (view.TryGetValue(r, out var item)) return Loose(item) ? item : null;
        // Name matches are not limited to what was shown: any loose item within 20 m counts, and
        // the nearest wins.
        var farther = AllItems().Where(i => Loose(i) && Vector3.Distance(i.transform.position, transform.position) < 20f && NameMatches(i, r));
        return view.Values.Where(i => Loose(i) && NameMatches(i, r)).Concat(farther)
                   .OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault();
    }

    /// <summary>"it", a hand name, a slot ("3", "slot3", "belt"), or an item name: what the Masked is carrying.</summary>
    private GrabbableObject? ResolveCarried(string itemRef)
    {
        var r = itemRef.Trim().ToLowerInvariant();
        if (r is "" or "it" or "this" or "that" or "held" or "hand" or "item" or "hands" or "current") return Inventory.Held;
        if (r is "belt" or "utility belt") return MimicInventory.Live(Inventory.Slots[MimicInventory.Belt]);
        // "slot1" to "slot4" map to indices 0 to 3. Numbers outside that range fall through to a
        // name match.
        if (int.TryParse(r.Replace("slot", "").Trim(), out var n) && n is >= 1 and <= 4)
            return MimicInventory.Live(Inventory.Slots[n - 1]);
        return Inventory.Items.Select(x => x.Item).FirstOrDefault(i => NameMatches(i, r));
    }

    /// <summary>Runs an action the model asked for. False means it was refused and must not count as done.</summary>
    private bool StartTask(string action, string itemRef, GameNetcodeStuff.PlayerControllerB? target, Dictionary<string, GrabbableObject> view)
    {
        switch (action)
        {
            case "pick_up":
                var item = ResolveSeen(itemRef, view);
                if (item == null) { AddEvent($"You tried to pick up \"{itemRef}\" but don't see it.", "noitem", 10f, false); return false; }
                if (!Inventory.CanTake(item, out var why)) { AddEvent($"You can't pick up the {item.itemProperties.itemName}: {why}.", "cantpick", 10f, false); return false; }
                // Asking again for the item already being fetched does not restart the task.
                if (Current == Behaviour.PickUp && taskItem == item) return true;
                BeginTask(Behaviour.PickUp, null, 25f);
                taskItem = item;
                return true;
            case "drop":
                if (Inventory.IsEmpty) return false;
                // "all" is the whole inventory, "all scrap" just the scrap.
                var low = itemRef.Trim().ToLowerInvariant();
                var all = low is "all" or "everything" or "all scrap" or "scrap" or "loot";
                var carried = all ? null : ResolveCarried(itemRef);
                if (!all && carried == null) { AddEvent($"You tried to drop \"{itemRef}\" but you're not carrying it.", "nodrop", 10f, false); return false; }
                // A hand-over needs the target on the same side and within 30 m. Otherwise it is a
                // plain drop.
                var give = target != null && SameSide(target) && Dist(target) < 30f ? target : null;
                // A repeat of the running drop keeps it going rather than restarting its timers.
                if (Current == Behaviour.Drop && taskItem == carried && dropAll == all && giveTo == give) return true;
                BeginTask(Behaviour.Drop, give, 20f);
                taskItem = carried;
                dropAll = all;
                // "all" and "everything" drop the whole inventory. "all scrap", "scrap" and "loot"
                // drop only scrap.
                dropScrapOnly = all && low is not ("all" or "everything");
                giveTo = give;
                stepAt = Time.time + Random.Range(0.15f, 0.4f);
                return true;
            case "hold":
                var switchTo = ResolveCarried(itemRef);
                if (switchTo == null) return false;
                var slot = Inventory.SlotOf(switchTo);
                if (slot == Inventory.Current) return true;
                if (Inventory.HandsFull)
                {
                    AddEvent($"You can't switch items while holding the {Inventory.Held!.itemProperties.itemName} with both hands; drop it first.", "twohands", 10f, false);
                    return true;      // done for now: the event tells the model it needs a hand free
                }
                // Within 0.3 s of the last inventory change no switch is sent, but the request
                // still reports done.
                if (Time.time - Inventory.LastChange > 0.3f) ModNetwork.Instance?.MimicSwitch(Masked, slot);
                return true;
            case "go_inside":
            case "go_outside":
                if ((action == "go_inside") != Masked.isOutside) return false;   // already on that side
                // Fire exits get a 10 m penalty, so the main entrance wins unless a fire exit is
                // more than 10 m closer.
                var door = DoorsHere().OrderBy(d => Vector3.Distance(transform.position, d.entrancePoint.position) + (d.entranceId == 0 ? 0f : 10f)).FirstOrDefault();
                if (door == null) return false;
                if (Current == Behaviour.Entrance) return true;                             // already on its way
                BeginTask(Behaviour.Entrance, null, 60f);
                taskDoor = door;
                return true;
            case "go_to_ship":
                if (Current == Behaviour.GoToShip) return true;
                BeginTask(Behaviour.GoToShip, null, 150f);
                return true;
        }
        // An unknown action is refused.
        return false;
    }

    /// <summary>Scrap walking past: if a player is close, the Masked takes it in passing (about seven times
    /// in ten that it is scrap nearby), one at a time.</summary>
    private void GrabScrapInPassing()
    {
        if (!Cfg.GrabScrapNearPlayers.Value
            || Current is not (Behaviour.Idle or Behaviour.Stay or Behaviour.Wander)
            || Fleeing || HuntingKnower || Masked.inSpecialAnimation
            || Time.time - lastPassingGrab < 12f || Inventory.HandsFull
            || Inventory.CarryWeight > 1.35f || InShipRoom()) return;
        var watchers = AlivePlayers().Where(p => IsAudience(p) && SameSide(p) && Dist(p) < 12f).ToList();
        if (watchers.Count == 0) return;
        foreach (var item in ItemsInView(4))
        {
            if (passedOver.Contains(item)) continue;
            var at = item.transform.position;
            var dist = Vector3.Distance(at, transform.position);
            if (dist > 3.5f || !item.itemProperties.isScrap || item.isInShipRoom || item.isInElevator
                || DockedApparatus(item) || !Inventory.CanTake(item, out _)) continue;
            // Leave it to a player who is nearer to it.
            if (watchers.Any(p => Vector3.Distance(p.transform.position, at) < dist)) continue;
            // The item is marked before the roll, so each item gets one 70% roll and a failed roll
            // is not retried every frame.
            passedOver.Add(item);
            if (Random.value > 0.7f) continue;
            lastPassingGrab = Time.time;
            Plugin.Log.LogDebug($"{Copied!.playerUsername}'s Masked grabs the {item.itemProperties.itemName} in passing");
            BeginTask(Behaviour.PickUp, null, 12f);
            taskItem = item;
            stepAt = Time.time + Random.Range(0.2f, 0.5f);
            return;
        }
    }

    /// <summary>Hands the Masked an item it starts with, silently. Without a free slot it gets nothing.</summary>
    internal void GiveStartingItem(GrabbableObject item)
    {
        var slot = Inventory.FreeSlotFor(item);
        if (slot < 0 || ModNetwork.Instance == null) return;
        // Set at once so Loose rejects the item for every brain before the grab reaches the peers.
        item.heldByPlayerOnServer = true;
        ModNetwork.Instance.MimicGrab(Masked, item, slot);
        // Keeps the passing grab from ever picking this item again if it is dropped later.
        passedOver.Add(item);
    }
}
