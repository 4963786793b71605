/*
 * Tests drive one shared in-process host with line scripts and check the captured console text,
 * the written config, the log and registry files, and Harmony's list of patched methods. The first
 * use of Play writes a config and loads the plug-in once, so every test sees the same host and
 * settings. Each test joins its own world and character name to keep its pins apart from the
 * others. Tests that change a setting run a command to put it back before their asserts, so a
 * failing assert cannot leave the changed value for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using ResourcePins.Example;
using Xunit;

namespace ResourcePins.Tests;

/// <summary>
/// The plug-in as the example's host loads it: once per test run, over a config file that still
/// holds a former default Items list. Commands run in-process and their output is returned.
/// </summary>
static class Play
{
    /// <summary>
    /// The folder is per process, so two test runs at the same time never share config, registry or
    /// log files.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "resourcepins-tests-" + Environment.ProcessId);
    /// <summary>
    /// Holds the console text printed while the Host was built, including the notice about the
    /// upgraded Items list.
    /// </summary>
    internal static readonly string LoadOutput;
    /// <summary>
    /// Set once by the static constructor. Run and Leave use it, so no command can run before the
    /// plug-in has loaded.
    /// </summary>
    static Host _host;

    /// <summary>
    /// The config has to exist before the Host is created, because the plug-in binds its settings
    /// from this file when it loads.
    /// </summary>
    static Play()
    {
        var config = Path.Combine(Root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        // The file holds only the Items key, and its list differs from the current default. Every
        // other setting, and the new Items value, must therefore be written by the plug-in when it
        // binds.
        File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[General]\nItems = CopperOre,TinOre,IronScrap,SilverOre,Obsidian,"
            + "BlackMarble,Softtissue,FlametalOreNew,Raspberry,Blueberries,Cloudberry,Mushroom,MushroomYellow,DragonEgg,Sap\n");
        LoadOutput = Capture(() => _host = new Host(Root));
    }

    /// <summary>
    /// Each script line is trimmed so the indentation of the verbatim strings never reaches the
    /// host. Callers split the whole captured text on echoed commands such as "&gt; pins".
    /// </summary>
    internal static string Run(string script) => Capture(() =>
    {
        foreach (var line in script.Split('\n')) _host.Run(line.Trim());
    });

    /// <summary>
    /// The output is captured and discarded. One frame is advanced after leaving, before the caller
    /// checks the state.
    /// </summary>
    internal static void Leave() => Capture(() => { _host.Leave(); UnityEngine.Frames.Next(); });

    /// <summary>
    /// Joins Root with the given parts. For example, ("BepInEx", "ResourcePins", "log.csv") reads
    /// that file under Root, and a missing file throws.
    /// </summary>
    internal static string File_(params string[] path) => File.ReadAllText(Path.Combine(new[] { Root }.Concat(path).ToArray()));

    /// <summary>
    /// The finally block restores the real console even when the action throws, so later tests are
    /// not left writing into a dead StringWriter.
    /// </summary>
    static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Escaping makes parts with regex characters, such as "(10, 10)", match literally. Matches do
    /// not overlap, so "Copper ore x3 Copper ore" counts "Copper ore" as 2.
    /// </summary>
    internal static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}

/// <summary>
/// Placing the class in the xUnit collection named game keeps its tests from running in parallel
/// with other tests of that collection. This matters because they all share Play's single host.
/// </summary>
[Collection("game")]
public class JobTests
{
    /// <summary>
    /// Every bound setting must appear as a "Key = " line in the file. Items must have been
    /// replaced by its default, because the file held an untouched former default. Each listed
    /// method must carry a Harmony patch.
    /// </summary>
    [Fact]
    public void Load_binds_every_setting_upgrades_an_untouched_former_default_and_patches()
    {
        var cfg = Play.File_("BepInEx", "config", Plugin.Guid + ".cfg");
        // NonPublic includes internal fields, so internal entries such as Items are counted along
        // with private ones.
        var entries = typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        // The multiline regex matches only "Word = " at the start of a line, so section headers
        // and comment lines are not counted.
        Assert.Equal(entries, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("Items: updated to the new default list.", Play.LoadOutput);
        // The trailing newline makes the check match the whole default value, not just a prefix of
        // a longer list.
        Assert.Contains("Items = " + Plugin.Items.DefaultValue + "\n", cfg);
        // Only the type and method names are compared, so overloads of the same name are not told
        // apart.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var method in new[] { "Minimap.RemovePin", "Minimap.LoadMapData", "Minimap.GetSharedMapData", "Minimap.UpdatePins",
                     "Minimap.UpdateExplore", "Minimap.UpdateBiome", "Minimap.Explore", "ZNet.Awake", "ZNet.SaveWorld",
                     "PlayerProfile.Save", "ZInput.GetMouseScrollWheel" })
            Assert.Contains(method, patched);
    }

    /// <summary>
    /// The copper nodes at (10, 10) and (15, 12) are about 5.4 apart and must merge into one pin,
    /// with (10, -20) as a second pin. The pile at (0, -10) gets no pin. Obsidian is not in Items
    /// and gets no pin. The pin at (10, 10) stays while the node at (15, 12) remains, and goes once
    /// both are mined.
    /// </summary>
    [Fact]
    public void Resource_pins_merge_nearby_nodes_drop_gone_ones_and_honour_the_lists()
    {
        var output = Play.Run(@"join Pins A
            config General.Items CopperOre,TinOre,NoSuchOre
            spawn rock4_copper 10 10
            spawn rock4_copper 15 12
            spawn rock4_copper 10 -20
            spawn prop_copper_pile 0 -10
            spawn MineRock_Obsidian -10 -10
            spawn MineRock_Tin -10 20
            wait 3
            pins
            mine 10 10
            wait 14
            pins
            mine 15 12
            wait 14
            pins");
        // The default Items list is restored before the asserts, so it is in place for later tests
        // even if an assert fails.
        Play.Run("config General.Items " + Plugin.Items.DefaultValue);
        Assert.Contains("Unknown item 'NoSuchOre' in Items", output);
        // Element 0 is the output before the first "pins". Element n runs from the nth "pins" up
        // to the next one, so it also holds the output of any mine and wait commands in between.
        var scans = output.Split("> pins");
        Assert.Equal(2, Play.Count(scans[1], "Copper ore"));
        Assert.Contains("\"Copper ore\" (10, 10)", scans[2]);
        Assert.DoesNotContain("(10, 10)", scans[3]);
        Assert.DoesNotContain("(0, -10)", scans[1]);
        Assert.DoesNotContain("Obsidian", scans[1]);
        Assert.Contains("Icon3 \"Tin ore\" (-10, 20)", scans[3]);
    }

    /// <summary>
    /// A picked raspberry bush must show an X three seconds later. After 62 more seconds it must be
    /// shown again, with a "ready" notice. The notice setting is switched off by the script's last
    /// line.
    /// </summary>
    [Fact]
    public void A_picked_regrowing_resource_gets_the_X_until_it_is_ready()
    {
        var output = Play.Run(@"config Notices.Regrow true
            join Regrowth A
            spawn RaspberryBush 0 20
            wait 3
            pick 0 20
            wait 3
            pins
            wait 62
            pins
            config Notices.Regrow false").Split("> pins");
        Assert.Contains("[TopLeft] Raspberries: picked", output[0]);
        Assert.Contains("\"Raspberries\" (0, 20) X", output[1]);
        Assert.Contains("[TopLeft] Raspberries: ready", output[1]);
        Assert.Contains("\"Raspberries\" (0, 20) shown", output[2]);
    }

    /// <summary>
    /// The place icon is set to Icon3, which the PlaceIcon error message says must differ from
    /// PinIcon. The plug-in must therefore fall back to Icon1 and use it for all five places. Two
    /// loot actions near the crypt bring the "looted" notice while its pin is still shown, and the
    /// X appears only after the later pick at (10, 8).
    /// </summary>
    [Fact]
    public void Places_get_labels_and_the_place_icon_and_the_X_once_looted()
    {
        var output = Play.Run(@"config Pins.PlaceIcon Icon3
            join Places A
            spawn Crypt2 10 10
            spawn GoblinCamp2 -20 20
            spawn FireHole 20 -20
            spawn Eikthyrnir -20 -20
            spawn Vendor_BlackForest 25 25
            wait 3
            pins
            loot 12 10
            loot 8 11
            wait 3
            pins
            pick 10 8
            wait 3
            pins");
        // Restored before the asserts, like the Items list in the resource test.
        Play.Run("config Pins.PlaceIcon Icon1");
        Assert.Contains("PlaceIcon Icon3 must be Icon0, Icon1, Icon2 or Icon4 and differ from PinIcon; using Icon1.", output);
        var scans = output.Split("> pins");
        foreach (var place in new[] { "Burial chambers\" (10, 10) shown", "Goblin camp\" (-20, 20)", "Surtling spawner\" (20, -20)",
                     "Antlered altar\" (-20, -20)", "Trader\" (25, 25)" })
            Assert.Contains("Icon1 \"" + place, scans[1]);
        Assert.Contains("Burial chambers\" (10, 10) shown", scans[2]);
        Assert.Contains("Burial chambers\" (10, 10) X", scans[3]);
        Assert.Contains("[TopLeft] Burial chambers: looted", scans[2]);
    }

    /// <summary>
    /// After the pin is removed by name, rejoining the same world and character must not pin the
    /// still-standing copper node again.
    /// </summary>
    [Fact]
    public void A_pin_deleted_by_hand_stays_deleted()
    {
        var output = Play.Run(@"join Deleted A
            spawn rock4_copper 10 10
            wait 3
            unpin Copper
            wait 3
            join Deleted A
            wait 3
            pins");
        Assert.Contains("removed the pin Copper ore", output);
        Assert.DoesNotContain("Copper ore", output.Split("> pins")[1]);
    }

    /// <summary>
    /// The first join starts from an empty registry. The second join loads the one pin it saved,
    /// and the pin must be listed only once. A format-2 file must be rewritten as format 3. The two
    /// saves must still leave a .v2.bak byte-for-byte equal to the original, so the second save
    /// does not overwrite the backup.
    /// </summary>
    [Fact]
    public void Pins_persist_with_the_character_and_an_older_file_is_migrated_and_backed_up_once()
    {
        var output = Play.Run(@"join Persist A
            spawn rock4_copper 10 10
            wait 3
            join Persist A
            wait 3
            pins");
        Assert.Contains("Registry Persist_A.json: 0 pins.", output);
        Assert.Contains("Registry Persist_A.json: 1 pins.", output);
        Assert.Equal(1, Play.Count(output.Split("> pins")[1], "Copper ore"));

        var dir = Path.Combine(Play.Root, "BepInEx", "ResourcePins");
        // A format-2 registry with a single dungeon pin, written under the character name the
        // script joins as next.
        var old = "{\"Version\":2,\"Pins\":[{\"Item\":\"Crypt2\",\"Type\":1,\"Category\":\"Dungeons\",\"Label\":\"Dungeon\"}]}";
        File.WriteAllText(Path.Combine(dir, "Migrate_A.json"), old);
        output = Play.Run("join Migrate A\nsave\nsave");
        Assert.Contains("migrated to format 3", output);
        Assert.Equal(old, File.ReadAllText(Path.Combine(dir, "Migrate_A.json.v2.bak")));
        Assert.Contains("\"Version\": 3", File.ReadAllText(Path.Combine(dir, "Migrate_A.json")));
    }

    /// <summary>
    /// The first wait comes before the spawns, so the three copper nodes are all found in one batch
    /// and must give a single "x3" notice. The removal notice appears after the language is
    /// switched and must use the Spanish text.
    /// </summary>
    [Fact]
    public void Notices_show_one_message_a_batch_in_the_games_language()
    {
        var output = Play.Run(@"join Notices A
            wait 3
            spawn rock4_copper 10 10
            spawn rock4_copper 30 10
            spawn rock4_copper -20 -20
            wait 3
            language Spanish
            mine -20 -20
            wait 24
            language English");
        Assert.Contains("[TopLeft] Pin: Copper ore x3", output);
        Assert.Contains("[TopLeft] Marcador eliminado: Copper ore", output);
    }

    /// <summary>
    /// The log may already hold rows from earlier tests, so each expected row is checked with
    /// Contains. The add row shows the coordinates with one decimal place and a member count of 1.
    /// </summary>
    [Fact]
    public void The_debug_log_writes_the_index_places_pins_and_sync_events()
    {
        Play.Run(@"config Debug.Log true
            join Logged A
            spawn rock4_copper 10 10
            wait 3
            config Debug.Log false");
        var log = Play.File_("BepInEx", "ResourcePins", "log.csv");
        Assert.StartsWith("time,event,item,x,z,members,detail", log);
        foreach (var row in new[] { ",index,CopperOre,", ",place,Crypt2,", ",add,CopperOre,10.0,10.0,1,Mined", ",sync,state," })
            Assert.Contains(row, log);
    }

    /// <summary>
    /// Walking to (0, 60) must mark that ground as walked and (0, 120) ahead as seen. Ground at z
    /// 300, past the hill, and at z -120 must stay unexplored. On the large map, the pointer's
    /// biome reads blank over unexplored ground. With vision off, a walk to (0, -200) must give a
    /// walked count of at least 10 and no seen ground within a radius of 90.
    /// </summary>
    [Fact]
    public void Map_vision_explores_the_walked_ground_and_what_the_camera_sees_but_not_behind_hills()
    {
        var output = Play.Run(@"hill 0 180 60 80
            join Vision A
            walk 0 60
            wait 1
            explored 0 60 0
            explored 0 120 0
            explored 0 300 0
            explored 0 -120 0
            map large
            pointer 0 60
            pointer 0 120
            pointer 0 -600
            config Map.Vision false
            walk 0 -200
            explored 0 -200 90
            config Map.Vision true");
        Assert.Contains("round 0 60: 1 walked", output);
        Assert.Contains("round 0 120: 0 walked, 1 seen", output);
        Assert.Contains("round 0 300: 0 walked, 0 seen, 1 unexplored", output);
        Assert.Contains("round 0 -120: 0 walked, 0 seen, 1 unexplored", output);
        Assert.Contains("biome at 0 60: Meadows", output);
        Assert.Contains("biome at 0 120: Meadows", output);
        Assert.Contains("biome at 0 -600: (blank)", output);
        // The pattern \d\d+ needs at least two digits, so the walked count is 10 or more.
        Assert.Matches(@"round 0 -200: \d\d+ walked, 0 seen, 0 unexplored", output);
    }

    /// <summary>
    /// In the command string, F steps through Places, Dungeons, the biome, Copper ore, Raspberries
    /// and (none), and shift+F steps back to Raspberries. On the small map the legend stays at
    /// Raspberries after F, so the key does not advance there.
    /// </summary>
    [Fact]
    public void The_filter_key_cycles_the_large_map_and_shift_goes_back()
    {
        // Each legend line is captured up to its end, and Trim drops any trailing carriage return.
        var legend = (string keys) => Regex.Matches(Play.Run(keys), "legend: (.*)").Select(m => m.Groups[1].Value.Trim()).ToArray();
        Play.Run(@"join Filter A
            spawn Crypt2 10 10
            spawn rock4_copper -10 10
            spawn RaspberryBush 10 -10
            wait 3
            map large");
        Assert.Equal(new[] { "Pins: Places", "Pins: Dungeons", "Pins: Meadows", "Pins: Copper ore", "Pins: Raspberries", "(none)", "Pins: Raspberries" },
            legend("key F\npanel\nkey F\npanel\nkey F\npanel\nkey F\npanel\nkey F\npanel\nkey F\npanel\nkey shift+F\npanel"));
        Assert.Equal(new[] { "Pins: Raspberries" }, legend("map small\nkey F\npanel"));
        Play.Run("map large\nclick All");
        // Here the world is set to Swamp, and the same three spawns put Swamp in the biome's
        // place, three presses into the cycle.
        Play.Run(@"biome Swamp 0 0 500
            join FilterSwamp A
            spawn Crypt2 10 10
            spawn rock4_copper -10 10
            spawn RaspberryBush 10 -10
            wait 3
            map large");
        // Single also checks that exactly one legend line was printed.
        Assert.Equal("Pins: Swamp", legend("key F\nkey F\nkey F\npanel").Single());
        Play.Run("click All");
    }

    /// <summary>
    /// The first panel lists counts and icons: All (3) is selected and Places (1) uses the place
    /// icon. Folding Places must hide Dungeons. Selecting Copper must hide both the raspberry pin
    /// and its name, and clicking All shows it again.
    /// </summary>
    [Fact]
    public void The_filter_panel_counts_folds_selects_scrolls_and_hides_filtered_pins_and_names()
    {
        var output = Play.Run(@"join Panel A
            spawn Crypt2 10 10
            spawn rock4_copper -10 10
            spawn RaspberryBush 10 -10
            wait 3
            map large
            wait 1
            panel
            fold Places
            click Copper
            wait 1
            panel
            pins");
        var panels = output.Split("> panel");
        Assert.Contains("*   All (3) [pin Icon3]", panels[1]);
        Assert.Contains("- Places (1) [pin Icon1]", panels[1]);
        Assert.Contains("Copper ore (1) [CopperOre icon]", panels[1]);
        Assert.DoesNotContain("Dungeons", panels[2]);
        Assert.Contains("*   Copper ore (1)", panels[2]);
        Assert.Contains("legend: Pins: Copper ore", panels[2]);
        Assert.Contains("\"Raspberries\" (10, -10) hidden, name hidden", panels[2]);
        Assert.Contains("\"Copper ore\" (-10, 10) shown", panels[2]);
        // Carriage returns are stripped so the check against "\n" also holds where the console
        // writes "\r\n".
        Assert.Contains("\"Raspberries\" (10, -10) shown\n", Play.Run("click All\nwait 1\npins").Replace("\r", ""));

        // A 200-pixel screen is too short for the whole panel, so the wheel can scroll it. The
        // asserts expect the map zoom to stay at 1.00 while the panel scrolls to 34 and then back
        // to 0. The finally block restores the height and the All filter for later tests.
        UnityEngine.Screen.height = 200;
        try
        {
            output = Play.Run("fold Places\nwait 1\nwheel -1\npanel\nwheel 1\npanel");
            Assert.Contains("map zoom 1.00", output);
            Assert.Contains("panel: scroll 34", output);
            Assert.Contains("panel: scroll 0", output.Split("wheel 1")[1]);
        }
        finally { UnityEngine.Screen.height = 1080; Play.Run("click All"); }
    }

    [Fact]
    public void A_cartography_table_gets_the_map_without_the_plugins_pins()
    {
        Play.Run("join Table A\nspawn piece_cartographytable 3 3\nspawn rock4_copper 10 10\nwait 3");
        // Adds a pin through the game's own minimap, as a player would, so the table can be
        // checked for holding that pin but not the plug-in's copper pin.
        Minimap.instance.AddPin(new UnityEngine.Vector3(5, 32, 5), Minimap.PinType.Icon0, "Home", true, false, 0L, default);
        var output = Play.Run("table 3 3\npins");
        Assert.Contains("the table holds 1 pins; Home", output);
        Assert.Contains("\"Copper ore\" (10, 10)", output);
    }

    /// <summary>
    /// In the first query, tin at distance 10 must come before copper at 30. The raspberry at
    /// distance 20 falls inside the radius but is dropped by the "ore" filter. NaN coordinates must
    /// give a JSON error. After leaving, a direct call must give not_in_game.
    /// </summary>
    [Fact]
    public void The_api_lists_pins_near_a_point_filtered_nearest_first_or_an_error()
    {
        var output = Play.Run(@"join Api A
            spawn rock4_copper 30 0
            spawn MineRock_Tin 10 0
            spawn RaspberryBush 0 20
            wait 3
            query 0 0 35 ore
            query NaN 0 10");
        Assert.Contains("{\"pins\":[{\"prefab\":\"TinOre\",\"name\":\"Tin ore\",\"kind\":\"resource\",\"x\":10.0,\"z\":0.0,\"count\":1,\"readyIn\":null,"
            + "\"looted\":null},{\"prefab\":\"CopperOre\"", output);
        // Element 1 holds only the first query's output, so a raspberry in the NaN query's output
        // would not count.
        Assert.DoesNotContain("Raspberr", output.Split("> query")[1]);
        Assert.Contains("{\"error\":\"x, z and radius must be numbers\"}", output);
        Play.Leave();
        Assert.Equal("{\"error\":\"not_in_game\"}", ResourceApi.Query(0, 0, 10, ""));
    }

    [Fact]
    public void Changed_settings_rebuild_the_indexes_and_restart_the_map_exchange()
    {
        var log = Path.Combine(Play.Root, "BepInEx", "ResourcePins", "log.csv");
        // The log's length is noted before the test, so the sync check looks only at rows appended
        // by this test. The length is 0 when no log exists yet.
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        var output = Play.Run(@"join Settings A
            spawn rock4_copper 10 10
            spawn Crypt2 -10 -10
            wait 3
            config General.Items TinOre
            wait 3
            pins
            config Places.Dungeons Crypt3
            wait 3
            config Debug.Log true
            config Map.MapSync false
            config Map.MapSync true
            wait 1
            config Debug.Log false");
        // Both changed lists are put back to their defaults before the asserts.
        Play.Run($"config General.Items {Plugin.Items.DefaultValue}\nconfig Places.Dungeons {Plugin.Dungeons.DefaultValue}");
        Assert.Contains("Pin removed: Copper ore", output);
        Assert.DoesNotContain("Copper ore", output.Split("> pins")[1]);
        Assert.Contains("Indexed 1 resource prefabs for 1 items.", output);
        Assert.Contains("Indexed 4 places", output);
        Assert.Contains(",sync,map,,,,Full to 0", File.ReadAllText(log).Substring(before));
    }

    /// <summary>
    /// Each of the two routed calls comes from peer 42 and carries a package whose first byte is
    /// set to 2, which the expected warning reports as that peer's protocol. The warning must
    /// appear only once.
    /// </summary>
    [Fact]
    public void A_peer_on_another_protocol_is_warned_about_once()
    {
        Play.Run("join Protocol A");
        var package = SyncWire.Write(ZNet.World.m_uid, false, new SyncBatch());
        package[0] = 2;
        var output = "";
        for (var i = 0; i < 2; i++)
        {
            // The wait after each enqueue lets the host process the queued call before the next
            // one is added.
            ZRoutedRpc.instance.m_incoming.Enqueue(new ZRoutedRpc.Call(42L, 0L, "ResourcePins_Delta", package, null));
            output += Play.Run("wait 0.1");
        }
        Assert.Equal(1, Play.Count(output, "Ignored pins from 42: it sends ResourcePins protocol 2, this version speaks 3."));
    }
}
