using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Turns the current round into short English phrases: where a position lies relative to the ship
/// and the main entrance, what the clock reads, and a JSON summary of moon, weather, interior and
/// quota. Entrance positions are looked up once per map seed and cached in static fields that all
/// Where calls share.
/// </summary>
internal static class GameContext
{
    static int doorsForRound = -1;
    static Vector3? outsideDoor, insideDoor;

    static void FindDoors()
    {
        var seed = StartOfRound.Instance.randomMapSeed;
        // The lookup reruns when the seed changes or the outside door was not found, so a failed
        // lookup is retried on the next call.
        if (doorsForRound == seed && outsideDoor.HasValue) return;
        doorsForRound = seed;
        outsideDoor = RoundManager.FindMainEntrancePosition(false, true);
        insideDoor = RoundManager.FindMainEntrancePosition(false, false);
    }

    internal static string Interior() =>
        RoundManager.Instance == null ? "facility" :
        RoundManager.Instance.currentDungeonType == 0 ? "factory" :
        RoundManager.Instance.currentDungeonType == 1 ? "mansion" :
        RoundManager.Instance.currentDungeonType == 4 ? "mineshaft" : "facility";

    internal static string Where(PlayerControllerB p)
    {
        if (p.isInHangarShipRoom) return "inside the ship";
        return Where(p.transform.position, p.isInsideFactory);
    }

    internal static string Where(Vector3 pos, bool inside)
    {
        var sor = StartOfRound.Instance;
        FindDoors();
        if (inside)
            return insideDoor.HasValue && Vector3.Distance(pos, insideDoor.Value) < 15
                ? "inside the " + Interior() + ", near the main entrance"
                : "inside the " + Interior();
        if (sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(pos)) return "inside the ship";
        float dShip = Vector3.Distance(pos, sor.elevatorTransform.position);
        // Checks run nearest first: ship bounds, then 18 m from the elevator, then 15 m from the
        // entrance. A spot near both the ship and the door therefore reports the ship.
        if (dShip < 18) return "outside, right next to the ship";
        if (outsideDoor.HasValue && Vector3.Distance(pos, outsideDoor.Value) < 15)
            return "outside, at the " + Interior() + "'s main entrance";
        // Distance is rounded to the nearest ten: 47 m gives 50, while 25 m gives 20 because
        // Mathf.RoundToInt rounds halves to even.
        return "outside on the moon, " + (Mathf.RoundToInt(dShip / 10f) * 10) + " m from the ship";
    }

    internal static string Clock(float hour)
    {
        int h = Mathf.FloorToInt(hour) % 24;
        // For example, 13.7 floors to 13 and reads 1 PM, and both 0 and 12 show as 12.
        string t = (h % 12 == 0 ? 12 : h % 12) + " " + (h < 12 ? "AM" : "PM");
        // The bands are 21 to 4 late night, 18 to 20 dusk, 5 to 8 early and 9 to 17 midday.
        string tod = h >= 21 || h < 5 ? "it's late night, outside is very dangerous and the ship leaves at midnight"
                   : h >= 18 ? "it's getting dark, people are heading back soon"
                   : h < 9 ? "the day just started" : "midday";
        return "the time is " + t + " (" + tod + ")";
    }

    internal static JObject Round()
    {
        var sor = StartOfRound.Instance;
        var lvl = sor.currentLevel;
        var tod = TimeOfDay.Instance;
        var o = new JObject
        {
            ["moon"] = lvl != null ? lvl.PlanetName : "unknown",
            ["weather"] = lvl != null ? lvl.currentWeather.ToString().Replace("None", "clear") : "clear",
            ["interior"] = Interior(),
        };
        if (tod != null) o["quota"] = tod.quotaFulfilled + " of " + tod.profitQuota + " credits sold, " + tod.daysUntilDeadline + " days left";
        return o;
    }
}
