/*
 * Defines the filter strings for the pin list and decides which pins each one hides. A filter is
 * empty (show all), the Places header, a place category, a biome header or a bare item name; the @
 * prefixes keep the first four apart from item names. ItemBiomes gives each item one biome, which
 * Hidden and Options both read. Next steps through the list that Options builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ResourcePins
{
    /// <summary>
    /// The filter's three levels: places and biome groups hold their items under a
    /// header, a header alone keeps its whole group.
    /// </summary>
    public static class PinFilter
    {
        public const string Places = "@places";
        const string CategoryPrefix = "@place:";
        const string BiomePrefix = "@biome:";

        /// <summary>The biomes items are grouped under, in display order.</summary>
        public static readonly string[] Biomes =
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean",
        };

        public static string Category(string category) => CategoryPrefix + category;

        public static string Biome(string biome) => BiomePrefix + biome;

        /// <summary>Which group a header row names, or null when it is not one.</summary>
        public static string GroupName(string filter) =>
            filter.StartsWith(CategoryPrefix) ? filter.Substring(CategoryPrefix.Length) :
            filter.StartsWith(BiomePrefix) ? filter.Substring(BiomePrefix.Length) : null;

        /// <summary>
        /// Category filters are not headers: they sit as children under Places, so IsChild is true
        /// for them as well as for items.
        /// </summary>
        public static bool IsHeader(string filter) =>
            filter == Places || filter.StartsWith(BiomePrefix);

        public static bool IsChild(string filter) =>
            filter.Length > 0 && !IsHeader(filter);

        /// <summary>
        /// An item's biome: whichever one holds most of its pins. Ties go to the biome
        /// listed first.
        /// </summary>
        public static Dictionary<string, string> ItemBiomes(IEnumerable<PinRecord> pins, Func<PinRecord, string> biomeOf)
        {
            var votes = new Dictionary<string, int[]>();
            foreach (var pin in pins.Where(p => !p.IsPlace))
            {
                // One tally slot per entry in Biomes, in the same order.
                if (!votes.TryGetValue(pin.Item, out var tally))
                    votes[pin.Item] = tally = new int[Biomes.Length];
                int index = System.Array.IndexOf(Biomes, biomeOf(pin));
                // A biome that is not in the list casts no vote.
                if (index >= 0) tally[index]++;
            }
            var result = new Dictionary<string, string>();
            foreach (var entry in votes)
            {
                // best moves only on a strictly larger count, so ties keep the earlier biome:
                // Swamp 2 and Plains 2 give Swamp. An item with no votes in listed biomes stays at
                // index 0, Meadows.
                int best = 0;
                for (int i = 1; i < Biomes.Length; i++)
                    if (entry.Value[i] > entry.Value[best]) best = i;
                result[entry.Key] = Biomes[best];
            }
            return result;
        }

        /// <summary>True when a pin is hidden by the current filter. Empty shows everything.</summary>
        public static bool Hidden(PinRecord pin, string filter, IReadOnlyDictionary<string, string> itemBiomes)
        {
            if (string.IsNullOrEmpty(filter)) return false;
            if (filter == Places) return !pin.IsPlace;
            if (filter.StartsWith(CategoryPrefix)) return !pin.IsPlace || pin.Category != GroupName(filter);
            if (filter.StartsWith(BiomePrefix))
            {
                // An item missing from itemBiomes is hidden under every biome filter.
                return pin.IsPlace || !itemBiomes.TryGetValue(pin.Item, out var biome) || biome != GroupName(filter);
            }
            // Any other string is an item name, and only resource pins of exactly that item stay
            // visible.
            return pin.IsPlace || pin.Item != filter;
        }

        /// <summary>
        /// The cycle the filter button walks, in display order.
        /// Groups appear only when nonempty; a header stays listed when collapsed so one
        /// click can open the group back up. Items list alphabetically within their biome.
        /// </summary>
        public static List<string> Options(IEnumerable<PinRecord> pins, IReadOnlyDictionary<string, string> itemBiomes,
            ISet<string> collapsed = null)
        {
            // The empty string comes first and stands for no filter.
            var opts = new List<string> { "" };
            var all = pins.ToList();
            var places = all.Where(p => p.IsPlace).ToList();
            if (places.Count > 0)
            {
                opts.Add(Places);
                if (collapsed == null || !collapsed.Contains(Places))
                {
                    var categories = places.Select(p => p.Category).Distinct().ToList();
                    // Known categories keep the fixed Categories order, and any others follow in
                    // ordinal order.
                    opts.AddRange(Categories.Where(categories.Contains)
                        .Concat(categories.Except(Categories).OrderBy(c => c, StringComparer.Ordinal)).Select(Category));
                }
            }
            var items = all.Where(p => !p.IsPlace).Select(p => p.Item).Distinct();
            foreach (var biome in Biomes)
            {
                // Items missing from itemBiomes fall into no group and are never offered.
                var group = items.Where(i => itemBiomes.TryGetValue(i, out var b) && b == biome).OrderBy(i => i, StringComparer.Ordinal).ToList();
                if (group.Count == 0) continue;
                opts.Add(Biome(biome));
                // The header is added before the collapsed check, so a closed group still shows
                // its header.
                if (collapsed == null || !collapsed.Contains(Biome(biome))) opts.AddRange(group);
            }
            return opts;
        }

        public static int Count(IEnumerable<PinRecord> pins, string filter, IReadOnlyDictionary<string, string> itemBiomes) =>
            pins.Count(p => !Hidden(p, filter, itemBiomes));

        /// <summary>
        /// The option after <paramref name="current"/> in what the button is showing;
        /// a filter no longer offered falls back to showing everything.
        /// </summary>
        public static string Next(string current, IReadOnlyList<string> options, bool back = false)
        {
            int at = -1;
            // There is no break, so the last matching option wins; a null current counts as the
            // empty filter.
            for (int i = 0; i < options.Count; i++) if (options[i] == (current ?? "")) at = i;
            // Going back adds Count - 1, which is one step back modulo Count: with options "",
            // "@places", "x", forward from "x" gives "" and back from "" gives "x".
            return at >= 0 ? options[(at + (back ? options.Count - 1 : 1)) % options.Count] : "";
        }

        static readonly string[] Categories = { "Dungeons", "Camps", "Spawners", "Bosses", "Traders", "LootStands" };
    }
}
