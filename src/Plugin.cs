/*
 * Sets up the add-on when BepInEx loads it: binds every setting to the config file, brings
 * outdated default lists up to date, wires setting changes to the caches that depend on them,
 * applies the Harmony patches, and then drives the recurring work from Unity's per-frame Update.
 * The settings live in static fields so the rest of the add-on reads them directly, and Awake
 * fills all of them before PatchAll runs. Editing a list at runtime does not rebuild anything in
 * its handler. It only drops ResourceIndex's cache, which the next Get rebuilds, or resets
 * PlaceIndex.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ResourcePins;

/// <summary>
/// BepInEx reads the GUID, name and version from this attribute to identify the plugin; the
/// constants are public so other code can use the same values, and the Harmony instance is created
/// with the GUID as its id.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin {
    public const string Guid = "zenmeria.resourcepins";
    public const string Name = "ResourcePins";
    public const string Version = "0.4.2";

    /// <summary>
    /// Shared settings and logger for the whole add-on; null! only quiets the nullability checker,
    /// each field stays null until Awake assigns it, so nothing may read them earlier.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<string> Items = null!;
    internal static ConfigEntry<string> Blocklist = null!;
    internal static ConfigEntry<float> ScanRadius = null!;
    internal static ConfigEntry<float> ScanInterval = null!;
    internal static ConfigEntry<float> MergeRadius = null!;
    /// <summary>
    /// Enum-typed entries are stored in the config file by member name, such as Icon3, and BepInEx
    /// parses them back to Minimap.PinType.
    /// </summary>
    internal static ConfigEntry<Minimap.PinType> PinIcon = null!;
    internal static ConfigEntry<Minimap.PinType> PlaceIcon = null!;
    internal static ConfigEntry<string> Dungeons = null!;
    internal static ConfigEntry<string> Camps = null!;
    internal static ConfigEntry<string> Spawners = null!;
    internal static ConfigEntry<string> Bosses = null!;
    internal static ConfigEntry<string> Traders = null!;
    internal static ConfigEntry<string> LootStands = null!;
    internal static ConfigEntry<bool> NotifyAdded = null!;
    internal static ConfigEntry<bool> NotifyRemoved = null!;
    internal static ConfigEntry<bool> NotifyRegrow = null!;
    internal static ConfigEntry<bool> NotifyPlaces = null!;
    internal static ConfigEntry<bool> LogEvents = null!;
    internal static ConfigEntry<bool> Sync = null!;
    internal static ConfigEntry<bool> ExportExplored = null!;
    internal static ConfigEntry<KeyboardShortcut> FilterKey = null!;
    internal static ConfigEntry<bool> FilterPanel = null!;
    internal static ConfigEntry<bool> Vision = null!;
    internal static ConfigEntry<bool> MapSync = null!;
    internal static ConfigEntry<float> VisionInterval = null!;
    internal static ConfigEntry<float> VisionMinRange = null!;
    internal static ConfigEntry<float> VisionMaxRange = null!;
    internal static ConfigEntry<int> WalkedRadius = null!;

    void Awake() {
        // Log is assigned first because UpgradeDefault, called further down, logs through it.
        Log = Logger;

        Enabled = Config.Bind("General", "Enabled", true, "Pins resource nodes around you on the map.");
        // Every default list is one comma-separated string whose exact text matters, because
        // UpgradeDefault compares the whole value against former defaults.
        Items = Config.Bind("General", "Items", "CopperOre,TinOre,IronScrap,SilverOre,Obsidian,BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap,Tar,Fiddleheadfern,MushroomSmokePuff,QueenBee,SulfurStone,ProustitePowder,Vineberry,Ice,GoldOre,Lingonberry,KaleSeeds,Snowball,Chitin", "Item prefab names (case-sensitive) whose nodes get a pin. Unknown names are logged and ignored.");
        Blocklist = Config.Bind("General", "Blocklist", "dvergrprops_pickaxe,dvergrprops_crate,dvergrprops_lantern,dvergrtown_*,prop_*,*trashpile*,barrell*,morgenhole*,morkhalla_*,PropFeast*", "Prefab names that never get a pin, comma-separated; * matches anything, case-insensitive.");
        // AcceptableValueRange makes BepInEx clamp a value outside the range, whether read from
        // the file or set in code, so a ScanRadius of 5 in the file is used as 10.
        ScanRadius = Config.Bind("Scan", "ScanRadius", 40f, new ConfigDescription("Nodes within this many metres of you get pinned; pins this close are checked for removal.", new AcceptableValueRange<float>(10, 120)));
        ScanInterval = Config.Bind("Scan", "ScanInterval", 2f, new ConfigDescription("Seconds between scans.", new AcceptableValueRange<float>(0.5f, 30)));
        MergeRadius = Config.Bind("Pins", "MergeRadius", 12f, new ConfigDescription("A node of the same item this close to an existing pin joins it instead of adding one.", new AcceptableValueRange<float>(0, 50)));
        PinIcon = Config.Bind("Pins", "PinIcon", Minimap.PinType.Icon3, "Map icon of the mod's pins.");
        PlaceIcon = Config.Bind("Pins", "PlaceIcon", Minimap.PinType.Icon1, "Map icon of place pins: Icon0, Icon1, Icon2 or Icon4, different from PinIcon (otherwise Icon1, or Icon0 if PinIcon is Icon1).");
        Dungeons = Config.Bind("Places", "Dungeons", "Crypt2,Crypt3,Crypt4,SunkenCrypt4,HalfBurried_ForestCrypt,TrollCave02,MountainCave02,BearCave,Mistlands_DvergrTownEntrance1,Mistlands_DvergrTownEntrance2,Mistlands_DvergrBossEntrance1,MorgenHole1,MorgenHole2,MorgenHole3,TheHole01,TheDarkestHole,Hildir_crypt,Hildir_cave,Hildir_plainsfortress,CharredFortress,MorkBorg", "Location prefab names (case-sensitive, comma-separated) that get a place pin. Unknown names are logged and ignored. Their loot chests are the ones in the interior.");
        Camps = Config.Bind("Places", "Camps", "GoblinCamp2,GoblinCamp2_1,Greydwarf_camp1,LumberCamp,Mistlands_Harbour1,Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3,Mistlands_Lighthouse1_new,Mistlands_RockSpire1,Mistlands_GuardTower1_ruined_new,Mistlands_GuardTower3_ruined_new,FrozenShip01_DN,FrozenShip02_DN,FrozenShip03_DN,DN_hut01", "Location prefab names (case-sensitive, comma-separated) that get a place pin. Unknown names are logged and ignored. Their loot chests are the ones within the location's radius.");
        Spawners = Config.Bind("Places", "Spawners", "FireHole", "Location prefab names (case-sensitive, comma-separated) that get a place pin. Unknown names are logged and ignored. Creature spawners with no interior and no loot, named after what they spawn. A location listed here and in another list counts as a spawner.");
        Bosses = Config.Bind("Places", "Bosses", "Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,FaderLocation,DN_Bossroom", "Location prefab names (case-sensitive, comma-separated) that get a place pin. Unknown names are logged and ignored.");
        Traders = Config.Bind("Places", "Traders", "Vendor_BlackForest,Hildir_camp,BogWitch_Camp", "Location prefab names (case-sensitive, comma-separated) that get a place pin. Unknown names are logged and ignored.");
        LootStands = Config.Bind("Places", "LootStands", "Pickable_BlackCoreStand,Pickable_MoltenCoreStand,Pickable_SurtlingCoreStand", "Pickable prefab names (case-sensitive, comma-separated) that count as a place's loot like its chests: the place gets the X once they are picked too. Unknown names are logged and ignored.");
        // a config file still holding an older default list gets the new one on the first
        // run after an update; a hand-edited one is left alone
        UpgradeDefault(Items, "CopperOre,TinOre,IronScrap,SilverOre,Obsidian,BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap",
            "CopperOre,TinOre,IronScrap,SilverOre,Obsidian,BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap,Tar,Fiddleheadfern,MushroomSmokePuff,QueenBee,SulfurStone,ProustitePowder,Vineberry",
            "CopperOre,TinOre,IronScrap,SilverOre,Obsidian,BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap,Tar,Fiddleheadfern,MushroomSmokePuff,QueenBee,SulfurStone,ProustitePowder,Vineberry,Ice,GoldOre,Frostwood,Lingonberry,KaleSeeds,Snowball",
            "CopperOre,TinOre,IronScrap,SilverOre,Obsidian,BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap,Tar,Fiddleheadfern,MushroomSmokePuff,QueenBee,SulfurStone,ProustitePowder,Vineberry,Ice,GoldOre,Lingonberry,KaleSeeds,Snowball");
        // Blocklist's former default blocked every name starting with dvergr; the new one names
        // three props and the dvergrtown_ pieces instead, so an untouched file moves to the
        // narrower list while a file with any edit keeps its own.
        UpgradeDefault(Blocklist, "dvergr*,prop_*,*trashpile*,barrell*,morgenhole*",
            "dvergrprops_pickaxe,dvergrprops_crate,dvergrprops_lantern,dvergrtown_*,prop_*,*trashpile*,barrell*,morgenhole*");
        // Camps' current default adds the FrozenShip entries and DN_hut01 beyond the newest former
        // default listed here, so a file holding that list still moves to the full current one.
        UpgradeDefault(Camps, "GoblinCamp2,GoblinCamp2_1,Greydwarf_camp1,LumberCamp,Mistlands_Harbour1,Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3,Mistlands_Lighthouse1_new",
            "GoblinCamp2,GoblinCamp2_1,Greydwarf_camp1,LumberCamp,Mistlands_Harbour1,Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3,Mistlands_Lighthouse1_new,Mistlands_RockSpire1,Mistlands_GuardTower1_ruined_new,Mistlands_GuardTower3_ruined_new");
        // With a single former default, only the six-boss list is upgraded, and it then gains
        // DN_Bossroom; Dungeons, Spawners, Traders and LootStands get no upgrade, so their files
        // keep whatever they hold.
        UpgradeDefault(Bosses, "Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,FaderLocation");
        NotifyAdded = Config.Bind("Notices", "Added", true, "Shows a top-left message when a resource gets a pin.");
        NotifyRemoved = Config.Bind("Notices", "Removed", true, "Shows a top-left message when a pin goes away because its resource is gone.");
        NotifyRegrow = Config.Bind("Notices", "Regrow", false, "Shows a top-left message when a regrowing resource is picked (its pin gets the X) or ready again.");
        NotifyPlaces = Config.Bind("Notices", "Places", true, "Shows a top-left message when a place gets a pin and when all its loot is taken (its pin gets the X).");
        // KeyboardShortcut stores a main key plus modifier keys; the default is F with no
        // modifier.
        FilterKey = Config.Bind("Map", "FilterKey", new KeyboardShortcut(UnityEngine.KeyCode.F), "Key that cycles the large map between all pins, only places and only one item (one press each); with Shift it goes back. Only hides the mod's pins on screen, nothing is deleted. Your own pins always show.");
        FilterPanel = Config.Bind("Map", "FilterPanel", true, "Shows a list of the filters on the left of the large map: click one to show only those pins.");
        Vision = Config.Bind("Map", "Vision", true, "The map shows what you really saw: ground you walk on is explored as usual, ground you only see from afar (from a ship, a hilltop) shows faint, like a teammate's map from the cartography table, and hills hide what is behind them. Off, the game explores a circle around you as usual.");
        MapSync = Config.Bind("Map", "MapSync", true, "Shares the explored map live with other players who have the mod: what anyone walked is walked for all, what anyone saw is seen for all. Separate from pin sharing ([Sync]). If the dedicated server has the mod, it also keeps the map for whoever joins later.");
        VisionInterval = Config.Bind("Map", "VisionInterval", 0.5f, new ConfigDescription("Seconds between looks at what the camera sees.", new AcceptableValueRange<float>(0.1f, 5)));
        VisionMinRange = Config.Bind("Map", "VisionMinRange", 60f, new ConfigDescription("Metres you always see, even in the thickest fog.", new AcceptableValueRange<float>(12, 500)));
        VisionMaxRange = Config.Bind("Map", "VisionMaxRange", 1000f, new ConfigDescription("Metres you see at most, on a clear day.", new AcceptableValueRange<float>(100, 3000)));
        // The value counts map pixels, not metres: by the rule in the description a radius of r
        // covers a square 2r+1 pixels on a side, so 2 gives 5 by 5, about 60 m across, and 0 only
        // the pixel underfoot.
        WalkedRadius = Config.Bind("Map", "WalkedRadius", 1, new ConfigDescription("Map pixels (12 m each) around you that get explored while you walk: 1 is the pixel you stand on and the 8 around it.", new AcceptableValueRange<int>(0, 8)));
        Sync = Config.Bind("Sync", "Enabled", true, "Shares the mod's pins live with other players who have the mod: new pins, pins whose resource is gone and the X. Pins you delete by hand stay deleted only for you. Works on a vanilla server. If the dedicated server has the mod, it also keeps every player's pins for whoever joins later.");
        ExportExplored = Config.Bind("Sync", "ExportExplored", false, "Dedicated server: write the area explored on cartography tables to BepInEx/ResourcePins/<world>_explored.bin, for tools outside the game.");
        LogEvents = Config.Bind("Debug", "Log", false, "Writes the resource index and every pin add, merge, removal and X change to BepInEx/ResourcePins/log.csv.");
        // Changing the item names or the blocklist only drops ResourceIndex's cached table; its
        // next Get builds a new one from the current values, so no index work happens inside the
        // handler.
        Items.SettingChanged += (_, _) => ResourceIndex.Reset();
        Blocklist.SettingChanged += (_, _) => ResourceIndex.Reset();
        Dungeons.SettingChanged += (_, _) => PlaceIndex.Reset();
        Camps.SettingChanged += (_, _) => PlaceIndex.Reset();
        Spawners.SettingChanged += (_, _) => PlaceIndex.Reset();
        Bosses.SettingChanged += (_, _) => PlaceIndex.Reset();
        Traders.SettingChanged += (_, _) => PlaceIndex.Reset();
        LootStands.SettingChanged += (_, _) => PlaceIndex.Reset();
        // Both icon settings reset PlaceIndex: the place icon must differ from PinIcon, so a
        // change to either can change which icon places end up with.
        PlaceIcon.SettingChanged += (_, _) => PlaceIndex.Reset();
        PinIcon.SettingChanged += (_, _) => PlaceIndex.Reset();
        // Inside Plugin the bare name MapSync means the config field, so the MapSync class has to
        // be written with its namespace, here and in Update.
        MapSync.SettingChanged += (_, _) => ResourcePins.MapSync.OnSettingChanged();

        // Patching comes last so every config field and handler is in place before any patched
        // game method can run the add-on's code.
        new Harmony(Guid).PatchAll();
    }

    /// <summary>
    /// Called by Unity every frame; the five calls run in this fixed order on the main thread, with
    /// PinSync.Flush always last in the frame.
    /// </summary>
    void Update() {
        Tracker.Tick();
        MapFilter.Tick();
        ServerStore.Tick();
        ResourcePins.MapSync.Tick();
        PinSync.Flush();
    }

    /// <summary>
    /// Replaces the entry's value with its current default only when the value equals one of the
    /// given former defaults exactly, as a whole string with ordinal comparison. Example: a file
    /// with the third former Items list, which includes Frostwood, gets the current list, which
    /// drops Frostwood and adds Chitin. Awake calls this before attaching any SettingChanged
    /// handler, so the rewrite triggers no index reset. Setting Value also writes the file when the
    /// config saves on set, as BepInEx does by default.
    /// </summary>
    static void UpgradeDefault(ConfigEntry<string> entry, params string[] oldDefaults) {
        if (System.Array.IndexOf(oldDefaults, entry.Value) < 0) return;
        // DefaultValue is typed as object, hence the cast; it holds the string that was passed to
        // Bind.
        entry.Value = (string)entry.DefaultValue;
        Log.LogInfo(entry.Definition.Key + ": updated to the new default list.");
    }
}
