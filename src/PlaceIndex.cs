/*
 * Builds a cached index of the configured places, keyed by zone location hash, along with the
 * stable name hashes of chest and loot-stand prefabs, and gives each place a label. Get checks the
 * configured names against the zone system's locations through PlaceCatalog. It briefly loads each
 * place prefab to read its interior flag, scans the scene prefabs for containers, and resolves the
 * map icon. Label and PrefabLabel both use Named, which prefers a discover label or teleport text
 * and otherwise names the place after its most weighted creature. The index stays until Reset is
 * called or a different ZNetScene appears.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ResourcePins;

internal sealed class PlaceIndex
{
    /// <summary>
    /// _index and _builtFor together form the cache, and the index is reused only while
    /// ZNetScene.instance is the same object it was built for.
    /// </summary>
    static PlaceIndex _index;
    static ZNetScene _builtFor;

    public int Icon;
    public readonly Dictionary<int, PlaceDef> Places = new();
    public readonly HashSet<int> Chests = new();
    public readonly HashSet<int> Stands = new();

    internal static void Reset() => _index = null;

    internal static PlaceIndex Get()
    {
        var scene = ZNetScene.instance;
        var zones = ZoneSystem.instance;
        // Returns null until both singletons exist and locations are registered, caching nothing,
        // so callers have to ask again later.
        if (scene == null || zones == null || zones.m_locations.Count == 0) return null;
        if (_index != null && ReferenceEquals(_builtFor, scene)) return _index;

        // When several zone locations share a prefab name, the first one in m_locations is kept.
        var byPrefab = new Dictionary<string, ZoneSystem.ZoneLocation>();
        foreach (var loc in zones.m_locations)
            if (loc.m_prefab.IsValid && !byPrefab.ContainsKey(loc.m_prefab.name))
                byPrefab[loc.m_prefab.name] = loc;

        // Order matters here: a name listed under two settings keeps its first category, so
        // Spawners beats Dungeons, which beats Camps, and so on.
        var catalog = new PlaceCatalog(new[]
        {
            (PlaceCatalog.Spawners,  Plugin.Spawners.Value),
            (PlaceCatalog.Dungeons,  Plugin.Dungeons.Value),
            ("Camps",                Plugin.Camps.Value),
            ("Bosses",               Plugin.Bosses.Value),
            ("Traders",              Plugin.Traders.Value),
        }, byPrefab.ContainsKey, out var unknown);

        // _warned is static and Add returns false for names already reported, so each unknown name
        // is logged once even across rebuilds.
        foreach (var name in unknown.Where(_warned.Add))
            Plugin.Log.LogWarning($"Unknown location '{name}' (names are case-sensitive); ignored.");

        _index = new PlaceIndex();
        _builtFor = scene;

        foreach (var (prefab, category) in catalog.Places)
        {
            // The indexer cannot miss, because the catalog only accepted names that byPrefab
            // contains.
            var zoneLoc = byPrefab[prefab];

            // A null value means the flag was not read or the asset had no Location. A dungeon in
            // that state still counts as interior, and only an explicit false turns it off.
            bool? hasInterior = null;
            if (PlaceCatalog.IsInterior(category) || Plugin.LogEvents.Value)
            {
                // Load and Release are paired so the asset is held only while m_hasInterior is
                // read.
                zoneLoc.m_prefab.Load();
                var authored = zoneLoc.m_prefab.Asset != null ? zoneLoc.m_prefab.Asset.GetComponent<Location>() : null;
                hasInterior = authored != null ? authored.m_hasInterior : null;
                zoneLoc.m_prefab.Release();
            }

            _index.Places[zoneLoc.Hash] = new PlaceDef
            {
                Location = zoneLoc,
                Category = category,
                Interior = PlaceCatalog.IsInterior(category) && hasInterior != false,
            };

            if (Plugin.LogEvents.Value)
                PinLog.Place(prefab, category, hasInterior.HasValue ? hasInterior.Value.ToString() : "?",
                    zoneLoc.m_exteriorRadius, zoneLoc.m_interiorRadius);
        }

        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            // A chest is any prefab with a Container anywhere in its hierarchy, inactive children
            // included, that is neither a Character nor a TombStone.
            if (prefab.GetComponentInChildren<Container>(true) != null
                && prefab.GetComponent<Character>() == null
                && prefab.GetComponent<TombStone>() == null)
                _index.Chests.Add(prefab.name.GetStableHashCode());
        }

        // A loot stand name is accepted only if the scene has that prefab and the prefab carries a
        // Pickable.
        foreach (var name in (Plugin.LootStands.Value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            var stand = scene.GetPrefab(name);
            if (stand != null && stand.GetComponent<Pickable>() != null)
                _index.Stands.Add(stand.name.GetStableHashCode());
            else if (_warned.Add(name))
                Plugin.Log.LogWarning($"Unknown loot stand '{name}' (names are case-sensitive, it must be a Pickable); ignored.");
        }

        // Example: a PlaceIcon equal to PinIcon, or one outside the allowed set, sets fell, and
        // the first allowed icon that differs from PinIcon is used instead.
        _index.Icon = PlaceIcons.Resolve((int)Plugin.PlaceIcon.Value, (int)Plugin.PinIcon.Value, out var fell);
        if (fell)
            Plugin.Log.LogWarning($"PlaceIcon {Plugin.PlaceIcon.Value} must be Icon0, Icon1, Icon2 or Icon4 " +
                                  $"and differ from PinIcon; using {(Minimap.PinType)_index.Icon}.");

        Plugin.Log.LogInfo($"Indexed {_index.Places.Count} places, {_index.Chests.Count} chest prefabs and {_index.Stands.Count} loot stands.");
        return _index;
    }

    internal static readonly int ProxyPrefab = "LocationProxy".GetStableHashCode();

    static readonly HashSet<string> _warned = new();

    /// <summary>
    /// Uses the prefab asset if it is already loaded, otherwise the live instance found for the
    /// proxy ZDO. Returns null when neither yields a Location, and otherwise a specific name or the
    /// category fallback.
    /// </summary>
    internal static string Label(PlaceDef place, ZDO proxy)
    {
        var prefab = place.Location.m_prefab.IsLoaded ? place.Location.m_prefab.Asset.GetComponent<Location>() : null;
        if (prefab == null)
        {
            var go = ZNetScene.instance.FindInstance(proxy);
            prefab = go != null ? go.GetComponentInChildren<Location>() : null;
        }
        if (prefab == null) return null;

        return Named(prefab, place.Category) ?? PlaceCatalog.Fallback(place.Category);
    }

    static string Named(Location loc, string category) => NameToken(loc) ?? PlaceCatalog.CreatureName(category, Creature(loc));

    /// <summary>
    /// Each CreatureSpawner counts as a full share of 1, while each SpawnArea splits 1 among its
    /// entries by weight. For example, weights 3 and 1 give 0.75 and 0.25, so a single spawner
    /// outweighs either entry.
    /// </summary>
    static string Creature(Location loc)
    {
        var found = new List<(string creature, float share)>();

        foreach (var spawner in loc.GetComponentsInChildren<CreatureSpawner>(true))
            found.Add((CharacterName(spawner.m_creaturePrefab), 1f));

        foreach (var area in loc.GetComponentsInChildren<SpawnArea>(true))
        {
            var total = area.m_prefabs.Sum(p => p.m_weight);
            foreach (var entry in area.m_prefabs)
                found.Add((CharacterName(entry.m_prefab), entry.m_weight / total));
        }

        return PlaceCatalog.Dominant(found);
    }

    /// <summary>
    /// Returns null for a missing prefab, a non-character or a name that fails IsNamed, so Dominant
    /// skips it.
    /// </summary>
    static string CharacterName(GameObject prefab)
    {
        var character = prefab != null ? prefab.GetComponent<Character>() : null;
        return character != null && IsNamed(character.m_name)
            ? Localization.instance.Localize(character.m_name)
            : null;
    }

    /// <summary>
    /// The discover label wins; otherwise the first teleport enter text that passes IsNamed is
    /// used, or null if none does.
    /// </summary>
    static string NameToken(Location loc)
    {
        var primary = loc.m_discoverLabel;
        return IsNamed(primary) ? primary : loc.GetComponentsInChildren<Teleport>(true)
            .Select(t => t.m_enterText).FirstOrDefault(IsNamed);
    }

    /// <summary>
    /// Finds a place by prefab name and loads its asset only while naming it, with finally
    /// releasing it even if naming throws. Unlike Label, it never falls back to the category name.
    /// </summary>
    internal string PrefabLabel(string location)
    {
        var place = Places.Values.FirstOrDefault(p => p.Location.m_prefab.name == location);
        if (place == null) return null;

        place.Location.m_prefab.Load();
        try
        {
            var go = place.Location.m_prefab.Asset;
            var prefab = go != null ? go.GetComponent<Location>() : null;
            return prefab != null ? Named(prefab, place.Category) : null;
        }
        finally { place.Location.m_prefab.Release(); }
    }

    /// <summary>
    /// A token counts as named only if it is non-empty and its localized text does not start with
    /// '['.
    /// </summary>
    static bool IsNamed(string token) => !string.IsNullOrEmpty(token) && !Localization.instance.Localize(token).StartsWith("[");
}
