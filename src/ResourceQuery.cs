/*
 * Turns pin entries into the JSON the API returns: ReadyIn and Looted derive per-pin values,
 * Matches applies the text filter, and Query keeps the pins within the radius, nearest first.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ResourcePins;

public static class ResourceQuery {
    public sealed class Entry {
        public string Prefab, Name;
        public bool Place;
        public float X, Z;
        public int Count;
        public double? ReadyIn;
        public bool? Looted;
    }

    public static bool Matches(string prefab, string name, string filter) {
        // A case-insensitive substring test on either field: filter "ore" matches prefab
        // CopperOre, and a null field counts as empty.
        if (!string.IsNullOrEmpty(filter)
            && (prefab ?? "").IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0
            && (name ?? "").IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0) return false;
        return true;
    }

    // the earliest regrowth: when you want anything off this pin again
    public static double? ReadyIn(PinRecord pin, long now) {
        if (pin.IsPlace || !PinRegistry.Regrowing(pin, now)) return null;
        var readyAt = pin.Members.Where(m => m.Kind == MemberKind.Regrows).Min(m => m.ReadyAt);
        // Ticks to seconds: ready 3e8 ticks from now gives 30, and a time already passed gives 0.
        return System.Math.Max(0, readyAt - now) / 1e7;
    }

    // null for a resource or a place without chests
    public static bool? Looted(PinRecord pin) => pin.IsPlace && pin.Chests.Count > 0 ? PinRegistry.Looted(pin) : null;

    public static string Query(IEnumerable<Entry> pins, float x, float z, float radius, string filter) {
        return JsonConvert.SerializeObject(new {
            pins = pins.Select(p => new {
                p, d = V3.DistanceXZ(new V3(p.X, 0, p.Z), new V3(x, 0, z))
            }).Where(t => t.d <= radius && Matches(t.p.Prefab, t.p.Name, filter))
              .OrderBy(t => t.d)
              .Select(t => new {
                  prefab = t.p.Prefab, name = t.p.Name, kind = t.p.Place ? "place" : "resource",
                  x = t.p.X, z = t.p.Z, count = t.p.Count, readyIn = t.p.ReadyIn, looted = t.p.Looted,
              }),
        });
    }

    public static string Error(string message) => JsonConvert.SerializeObject(new { error = message });
}
