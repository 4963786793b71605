/*
 * Decides whether one scanned prefab yields an item on the configured list, and how it is
 * gathered, returning a Resource or null. The constructor turns the configured items into a set
 * and the comma-separated blocklist into anchored, case-insensitive wildcard patterns. Classify
 * first applies its rejection rules, then tries drop lists in the order mine, fracture, destroy,
 * then a root, then a pickable item. ParseItems lets a caller split a configured list into names
 * its predicate accepts and names it rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ResourcePins
{
    /// <summary>Turns a prefab from the scan dump into a pinnable resource, or null if it is none.</summary>
    public sealed class Classifier
    {
        const string Stone = "Stone";
        /// <summary>
        /// Destroy drops are used only when at most this many distinct non-Stone items fall:
        /// [Stone, Flint, Flint, Resin] counts 2 and passes, while three kinds fail.
        /// </summary>
        const int MaxDestroyItems = 2;

        readonly HashSet<string> _items;
        readonly List<Regex> _blocklist;

        public Classifier(IEnumerable<string> items, string blocklist)
        {
            _items = new HashSet<string>(items);
            // Each entry is escaped, its "*" turned into ".*" and the whole anchored, so "Rock*"
            // matches "rock_4" but not "bigrock".
            _blocklist = Split(blocklist)
                .Select(g => new Regex("^" + Regex.Escape(g).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase))
                .ToList();
        }

        public static List<string> ParseItems(string config, Func<string, bool> known, out List<string> unknown)
        {
            var items = new List<string>();
            unknown = new List<string>();
            // Duplicates collapse to their first occurrence, and blank entries were already
            // removed by Split.
            foreach (var item in Split(config).Distinct())
                (known(item) ? items : unknown).Add(item);
            return items;
        }

        public bool Blocked(string prefab) => _blocklist.Any(r => r.IsMatch(prefab));

        public Resource Classify(PrefabInfo p)
        {
            if (p.HasCharacter) return null;
            // && binds tighter than ||, so a blocked name is rejected in every case, while the
            // rigidbody and kept-ZDO rejections are waived when HasLeviathan is set.
            if ((p.NonKinematicRigidbody || p.KeepsZdoWhenMined) && !p.HasLeviathan || Blocked(p.Name))
                return null;

            string drop = FirstConfigured(p.MineDrops) ?? FirstConfigured(p.FractureDrops);
            if (drop == null && p.DestroyDrops != null
                && p.DestroyDrops.Where(d => d != Stone).Distinct().Count() <= MaxDestroyItems)
                drop = FirstConfigured(p.DestroyDrops);

            if (drop != null) return new Resource { Item = drop, Kind = MemberKind.Mined };

            if (p.Root != null && _items.Contains(SapRoot.Item))
                return new Resource { Item = SapRoot.Item, Kind = MemberKind.Regrows, Root = p.Root };

            if (p.PickItem != null && _items.Contains(p.PickItem))
                return new Resource
                {
                    Item = p.PickItem,
                    Kind = p.RespawnMinutes > 0 ? MemberKind.Regrows : MemberKind.Oneshot,
                    RespawnMinutes = p.RespawnMinutes,
                    DefaultPicked = p.DefaultPicked,
                };

            return null;
        }

        string FirstConfigured(List<string> drops)
            => drops == null ? null : drops.FirstOrDefault(_items.Contains);

        static IEnumerable<string> Split(string list)
            => (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
    }
}
