/*
 * Turns comma-separated setting lists into a map from location name to category. It also holds the
 * rules the index applies: which categories have loot or interiors, how to name a place after a
 * creature, which creature dominates, how to read a chest's item count, and whether a chest
 * belongs to a place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ResourcePins;

public sealed class PlaceCatalog
{
    public const string Dungeons = "Dungeons";
    public const string Spawners = "Spawners";
    public const float InteriorMinY = 4000f;

    readonly Dictionary<string, string> _category = new();

    /// <summary>
    /// Names are trimmed and blanks are dropped, names that fail known go to unknown, and a
    /// duplicate keeps its first category.
    /// </summary>
    public PlaceCatalog(IEnumerable<(string category, string csv)> lists, Func<string, bool> known, out List<string> unknown)
    {
        unknown = new List<string>();
        foreach (var (category, csv) in lists)
        {
            foreach (var name in (csv ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                if (!known(name)) { unknown.Add(name); continue; }
                if (!_category.ContainsKey(name))
                    _category[name] = category;
            }
        }
    }

    public IReadOnlyDictionary<string, string> Places => _category;
    public string Category(string location) => _category.TryGetValue(location, out var c) ? c : null;

    public static bool HasLoot(string category) => category is Dungeons or "Camps";

    public static bool IsInterior(string category) => category == Dungeons;

    public static string CreatureName(string category, string creature) => creature == null ? null : category switch
    {
        "Camps"  => creature + " camp",
        Spawners => creature + " spawner",
        _        => null,
    };

    public static string Fallback(string category) => category switch
    {
        Dungeons  => "Dungeon",
        "Camps"   => "Camp",
        Spawners  => "Spawner",
        "Bosses"  => "Boss altar",
        "Traders" => "Trader",
        _         => category,
    };

    /// <summary>
    /// Shares are summed per creature, skipping null names and shares that are not positive, and
    /// the highest total wins. On a tie the entry met earlier in enumeration is kept, and empty
    /// input gives null.
    /// </summary>
    public static string Dominant(IEnumerable<(string creature, float share)> found)
    {
        var totals = new Dictionary<string, float>();
        foreach (var (creature, share) in found.Where(f => f.creature != null && f.share > 0f))
            totals[creature] = totals.TryGetValue(creature, out var sum) ? sum + share : share;

        string best = null;
        foreach (var pair in totals)
            if (best == null || pair.Value > totals[best])
                best = pair.Key;
        return best;
    }

    /// <summary>
    /// Returns Unknown unless default items were added and at least six bytes exist. When the
    /// leading little-endian int is 108 or more, the count is the 16-bit value at bytes 4–5;
    /// otherwise it is the 32-bit value at bytes 4–7, which needs eight bytes.
    /// </summary>
    public static ChestFill ReadChest(bool addedDefaultItems, byte[] items)
    {
        if (!addedDefaultItems || items == null || items.Length < 6) return ChestFill.Unknown;

        int count;
        if ((items[0] | items[1] << 8 | items[2] << 16 | items[3] << 24) >= 108)
            count = items[4] | items[5] << 8;
        else if (items.Length >= 8)
            count = items[4] | items[5] << 8 | items[6] << 16 | items[7] << 24;
        else
            return ChestFill.Unknown;

        return count != 0 ? ChestFill.Full : ChestFill.Empty;
    }

    /// <summary>
    /// An interior chest must lie above InteriorMinY and share the anchor's 64-unit zone on both X
    /// and Z. An exterior chest must lie at or below that height and within radius on the XZ plane.
    /// </summary>
    public static bool OwnsChest(V3 anchor, bool interior, float radius, V3 chest)
        => interior ? chest.Y > InteriorMinY && Zone(chest.X) == Zone(anchor.X) && Zone(chest.Z) == Zone(anchor.Z)
                    : chest.Y <= InteriorMinY && V3.DistanceXZ(anchor, chest) <= radius;

    /// <summary>
    /// Zones are centred on multiples of 64; for example, -32 up to just under 32 maps to 0, and 32
    /// maps to 1.
    /// </summary>
    static int Zone(float v) => (int)Math.Floor((v + 32f) / 64f);
}
