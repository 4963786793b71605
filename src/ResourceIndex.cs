/*
 * Maps each game prefab that yields a configured item to an IndexEntry, keyed by the stable hash
 * of its name. Get builds the table lazily from the network scene's prefab list once the object
 * database has items. It describes each prefab's components as a PrefabInfo and lets the
 * Classifier decide whether and how it counts. The table is kept until the scene instance changes
 * or Reset drops it after a settings change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ResourcePins;

sealed class IndexEntry {
    public string Prefab = null!;
    public Resource Resource = null!;
    public string Label = null!;
}

static class ResourceIndex {
    static Dictionary<int, IndexEntry>? _index;
    static ZNetScene? _builtFor;
    /// <summary>
    /// Names already warned about; Reset does not clear it, so each unknown name is logged once per
    /// session even across rebuilds.
    /// </summary>
    static readonly HashSet<string> _warned = new();

    internal static void Reset() => _index = null;

    // null until the object database is filled
    internal static Dictionary<int, IndexEntry>? Get() {
        var scene = ZNetScene.instance;
        var db = ObjectDB.instance;
        if (scene == null || db == null || db.m_items.Count == 0) return null;
        // The cache belongs to one ZNetScene instance; once a different scene object exists, the
        // table is rebuilt even without a Reset.
        if (_index != null && _builtFor == scene) return _index;

        // invalid collects the configured names that have no item prefab in the object database.
        var items = Classifier.ParseItems(Plugin.Items.Value, n => db.GetItemPrefab(n) != null, out var invalid);
        foreach (var name in invalid.Where(_warned.Add))
            Plugin.Log.LogWarning($"Unknown item '{name}' in Items (names are case-sensitive); ignored.");
        var classifier = new Classifier(items, Plugin.Blocklist.Value);

        _index = new();
        _builtFor = scene;
        foreach (var prefab in scene.m_prefabs) {
            if (prefab == null) continue;
            var resource = classifier.Classify(Describe(prefab));
            if (resource == null) continue;
            var item = db.GetItemPrefab(resource.Item).GetComponent<ItemDrop>();
            // game strings are localization keys
            var entry = new IndexEntry {
                Prefab = prefab.name,
                Resource = resource,
                Label = resource.Root?.Name ?? (item != null ? item.m_itemData.m_shared.m_name : resource.Item),
            };
            _index[prefab.name.GetStableHashCode()] = entry;
            PinLog.Index(entry);
        }
        Plugin.Log.LogInfo($"Indexed {_index.Count} resource prefabs for {items.Count} items.");
        return _index;
    }

    static PrefabInfo Describe(GameObject prefab) {
        var rb = prefab.GetComponent<Rigidbody>();
        var info = new PrefabInfo {
            Name = prefab.name,
            HasCharacter = prefab.GetComponent<Character>() != null,
            HasLeviathan = prefab.GetComponent<Leviathan>() != null,
            NonKinematicRigidbody = rb != null && !rb.isKinematic,
            MineDrops = MineDrops(prefab, out bool keeps),
            KeepsZdoWhenMined = keeps,
        };
        var destructible = prefab.GetComponent<Destructible>();
        if (destructible != null && destructible.m_spawnWhenDestroyed != null) {
            // Fracture drops count only when the object spawned on destruction is itself removed
            // once mined; drops from one that stays are left out.
            var drops = MineDrops(destructible.m_spawnWhenDestroyed, out bool fractureKeepsZdo);
            if (!fractureKeepsZdo) info.FractureDrops = drops;
        }
        if (prefab.GetComponent<DropOnDestroyed>() is { } dropOnDestroyed) info.DestroyDrops = Names(dropOnDestroyed.m_dropWhenDestroyed);
        if (prefab.GetComponent<Pickable>() is { } pickable && pickable.m_itemPrefab != null) {
            info.PickItem = pickable.m_itemPrefab.name;
            info.RespawnMinutes = pickable.m_respawnTimeMinutes;
            info.DefaultPicked = pickable.m_defaultPicked;
        }
        if (prefab.GetComponent<ResourceRoot>() is { } root) {
            info.Root = new SapRoot {
                Name = root.m_name, MaxLevel = root.m_maxLevel,
                RegenPerSec = root.m_regenPerSec, EmptyThreshold = root.m_emptyTreshold,
            };
        }
        return info;
    }

    // mining's drop lists; keepsZdo when a MineRock is not removed once mined out
    static List<string>? MineDrops(GameObject go, out bool keepsZdo) {
        keepsZdo = false;
        // MineRock5 is checked first and always leaves keepsZdo false.
        if (go.GetComponent<MineRock5>() is { } m5) return Names(m5.m_dropItems);
        if (go.GetComponent<MineRock>() is not { } m) return null;
        keepsZdo = !m.m_removeWhenDestroyed;
        return Names(m.m_dropItems);
    }

    /// <summary>
    /// A null table gives null, and drops without an item are skipped.
    /// </summary>
    static List<string>? Names(DropTable? table) => table?.m_drops.Where(d => d.m_item != null).Select(d => d.m_item.name).ToList();
}
