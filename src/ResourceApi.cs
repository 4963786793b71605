/*
 * Lets other add-ons read the tracked pins: Query turns each registry pin into a
 * ResourceQuery.Entry and hands the filtering, sorting and JSON writing to ResourceQuery.
 */
using System.Linq;

namespace ResourcePins;

// For other mods.
public static class ResourceApi {
    // JSON text: {"pins": [{prefab, name, kind, x, z, count, readyIn, looted}, ...]}
    // filter matches prefab and shown name, case-insensitive; empty lists everything;
    // readyIn is seconds until an empty resource node regrows, null when it is not
    // regrowing; looted is whether every chest of a place has been opened, null when it
    // has no chests.
    public static string Query(float x, float z, float radius, string filter) {
        var reg = Tracker.Registry;
        if (reg == null || Minimap.instance == null || ZNet.instance == null) return ResourceQuery.Error("not_in_game");
        // Infinity passes this check, so an infinite radius lists every pin.
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsNaN(radius)) return ResourceQuery.Error("x, z and radius must be numbers");
        // Ticks are 100 ns units of game time, the unit ReadyIn compares against.
        long now = ZNet.instance.GetTime().Ticks;
        return ResourceQuery.Query(
            reg.Pins.Select(p => new ResourceQuery.Entry {
                Prefab = p.Item, Name = MapFilter.ShownName(p), Place = p.IsPlace,
                X = p.Anchor.X, Z = p.Anchor.Z, Count = p.IsPlace ? 1 : p.Members.Count,
                ReadyIn = ResourceQuery.ReadyIn(p, now), Looted = ResourceQuery.Looted(p),
            }), x, z, radius, filter);
    }
}
