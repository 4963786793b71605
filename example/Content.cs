/*
 * The content the game would ship, built for the example under the names the plug-in's default
 * settings use: items with display names, resource prefabs, chests, a loot stand, creatures and
 * locations of every place category.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ResourcePins.Example;

/// <summary>
/// The static constructor fills Items, Prefabs, Locations and Parts on the first use of any member
/// of Content, so Host can read the lists without building them first; Words is initialised before
/// that constructor body runs.
/// </summary>
static class Content
{
    /// <summary>What a location places round its proxy: a prefab, an offset, and whether it is inside.</summary>
    public sealed record Part(string Prefab, float Dx, float Dz, bool Interior);

    /// <summary>
    /// Holds every object made by Item; each one is also in Prefabs, so the ObjectDB list Host
    /// builds is a subset of the scene's prefab list.
    /// </summary>
    public static readonly List<GameObject> Items = new();
    /// <summary>
    /// Holds every object made through Item or Prefab, which includes pickables and creatures, but
    /// not locations or their children.
    /// </summary>
    public static readonly List<GameObject> Prefabs = new();
    /// <summary>
    /// Holds one entry per Location call, with the location's root object as its prefab and the
    /// given exterior radius; Host.Spawn finds a location here by that object's name.
    /// </summary>
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new();
    /// <summary>
    /// Keyed by location name; lists what Host.Spawn places around the proxy. Only Crypt2 and
    /// GoblinCamp2 have entries, and other locations fall back to an empty array there.
    /// </summary>
    public static readonly Dictionary<string, Part[]> Parts = new();

    /// <summary>
    /// The keys are the tokens used below without their leading '$'.
    /// </summary>
    static readonly Dictionary<string, string> Words = new()
    {
        ["item_copperore"] = "Copper ore", ["item_tinore"] = "Tin ore", ["item_obsidian"] = "Obsidian",
        ["item_raspberries"] = "Raspberries", ["item_mushroomcommon"] = "Mushroom", ["item_sap"] = "Sap",
        ["item_surtlingcore"] = "Surtling core", ["item_stone"] = "Stone", ["prop_ancientroot"] = "Ancient root",
        ["enemy_greydwarf"] = "Greydwarf", ["enemy_goblin"] = "Goblin", ["enemy_surtling"] = "Surtling",
        ["location_burialchambers"] = "Burial chambers", ["location_antleredaltar"] = "Antlered altar",
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp",
        ["biome_mountain"] = "Mountain", ["biome_plains"] = "Plains", ["biome_ocean"] = "Ocean",
    };

    static Content()
    {
        // Registers every display text before any item, creature or location that carries one of
        // the tokens is made.
        foreach (var (key, text) in Words) Localization.instance.AddWord(key, text);
        var copper = Item("CopperOre", "$item_copperore");
        var tin = Item("TinOre", "$item_tinore");
        var obsidian = Item("Obsidian", "$item_obsidian");
        var raspberry = Item("Raspberry", "$item_raspberries");
        var mushroom = Item("Mushroom", "$item_mushroomcommon");
        Item("Sap", "$item_sap");
        var core = Item("SurtlingCore", "$item_surtlingcore");
        var stone = Item("Stone", "$item_stone");

        // Resources: a deposit, a rock that goes and one that stays when mined, pickables, a root.
        Prefab("rock4_copper").AddComponent<MineRock5>().m_dropItems = Drops(copper, stone);
        // The copper deposit's drop table lists copper and stone, in that order, one DropData
        // each.
        Prefab("MineRock_Tin").AddComponent<MineRock>().m_dropItems = Drops(tin);
        // Unlike the tin rock, this rock has m_removeWhenDestroyed set to false, which Host.Mine
        // reads to leave the object in place after mining.
        var stays = Prefab("MineRock_Obsidian").AddComponent<MineRock>();
        stays.m_dropItems = Drops(obsidian);
        stays.m_removeWhenDestroyed = false;
        Prefab("prop_copper_pile").AddComponent<MineRock5>().m_dropItems = Drops(copper);
        // The bush respawns after 1 minute and the mushroom is given 0, so the two pickables
        // differ only in item and respawn time.
        Pickable("RaspberryBush", raspberry, 1f);
        Pickable("Pickable_Mushroom", mushroom, 0f);
        // Host.Spawn starts each root at m_maxLevel (100 here), and Host.Pick drops its level to
        // 0.
        var root = Prefab("AncientRoot").AddComponent<ResourceRoot>();
        (root.m_name, root.m_maxLevel, root.m_regenPerSec, root.m_emptyTreshold) = ("$prop_ancientroot", 100f, 0.5f, 10f);

        // Loot: chests, a stand, a cartography table.
        Prefab("TreasureChest_meadows").AddComponent<Container>();
        Prefab("TreasureChest_forestcrypt").AddComponent<Container>();
        // The stand is a Pickable, not a Container, so Host.Spawn gives it no inventory and
        // Host.Loot never picks it.
        Pickable("Pickable_SurtlingCoreStand", core, 0f);
        // Has no component; Host.Table finds it by this exact name.
        Prefab("piece_cartographytable");

        // The goblin and greydwarf feed the camp's spawn area weights and the surtling feeds the
        // fire hole's creature spawner.
        var greydwarf = Creature("Greydwarf", "$enemy_greydwarf");
        var goblin = Creature("Goblin", "$enemy_goblin");
        var surtling = Creature("Surtling", "$enemy_surtling");

        // Locations: named by teleport text, by spawn area, by creature spawner, by discover label,
        // and one with no name at all.
        var crypt = Location("Crypt2", true, 20f);
        Child(crypt, "entrance").AddComponent<Teleport>().m_enterText = "$location_burialchambers";
        Parts["Crypt2"] = new[] { new Part("TreasureChest_forestcrypt", 2f, 0f, true), new Part("TreasureChest_forestcrypt", -2f, 1f, true),
                                  new Part("Pickable_SurtlingCoreStand", 0f, -2f, true) };
        // Weights 3 and 1 make goblins three quarters of the camp's total weight.
        var camp = Child(Location("GoblinCamp2", false, 15f), "spawner").AddComponent<SpawnArea>();
        camp.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = goblin, m_weight = 3f });
        camp.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = greydwarf, m_weight = 1f });
        Parts["GoblinCamp2"] = new[] { new Part("TreasureChest_meadows", 5f, 5f, false) };
        Child(Location("FireHole", false, 10f), "spawner").AddComponent<CreatureSpawner>().m_creaturePrefab = surtling;
        // GetComponent finds the Location component that the Location helper added.
        Location("Eikthyrnir", false, 20f).GetComponent<Location>().m_discoverLabel = "$location_antleredaltar";
        // Carries nothing but its Location component, so no teleport text, spawner or discover
        // label can name it.
        Location("Vendor_BlackForest", false, 12f);
    }

    /// <summary>A chest's saved inventory: version, item count and the items.</summary>
    public static byte[] Inventory(params string[] items)
    {
        // BinaryWriter writes each int as 4 bytes and each string with a length prefix;
        // Inventory("Coins", "Amber") gives 4 + 4 + (1 + 5) + (1 + 5) = 20 bytes, and Inventory()
        // gives 8 bytes with a count of 0, which Host.Loot uses as an empty chest.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(106);
            w.Write(items.Length);
            foreach (var item in items) w.Write(item);
        }
        // Disposing the writer also closes the stream, but ToArray still returns the written bytes
        // of a closed MemoryStream.
        return ms.ToArray();
    }

    static GameObject Item(string name, string token)
    {
        // Each item gets an ItemDrop with its token as the shared name and one sprite named after
        // the item plus " icon", which Host.Panel prints beside a row.
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_icons = new[] { new Sprite { name = name + " icon" } };
        Items.Add(go);
        Prefabs.Add(go);
        return go;
    }

    /// <summary>
    /// Registers the object in Prefabs only; callers add the components that decide what kind of
    /// resource it is.
    /// </summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        Prefabs.Add(go);
        return go;
    }

    static void Pickable(string name, GameObject item, float respawnMinutes)
    {
        var pickable = Prefab(name).AddComponent<Pickable>();
        pickable.m_itemPrefab = item;
        pickable.m_respawnTimeMinutes = respawnMinutes;
    }

    static GameObject Creature(string name, string token)
    {
        var go = Prefab(name);
        go.AddComponent<Character>().m_name = token;
        return go;
    }

    /// <summary>
    /// Each item becomes one DropData with every other field left at its default.
    /// </summary>
    static DropTable Drops(params GameObject[] items)
    {
        var table = new DropTable();
        foreach (var item in items) table.m_drops.Add(new DropTable.DropData { m_item = item });
        return table;
    }

    /// <summary>
    /// The location object is never added to Prefabs, so Host.Spawn treats a location name
    /// separately from prefab names.
    /// </summary>
    static GameObject Location(string name, bool interior, float radius)
    {
        var go = new GameObject(name);
        go.AddComponent<Location>().m_hasInterior = interior;
        Locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>(go), m_exteriorRadius = radius });
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the child's local position at the origin under the parent instead of
        // preserving its world position.
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
