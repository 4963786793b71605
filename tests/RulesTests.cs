/*
 * Tests the rules around the registry through hand-built inputs, one function per test and mostly
 * as theory rows. Classifier decides which prefabs become resource pins and of which kind.
 * PlaceCatalog reads place lists, chest contents and chest ownership, and PinFilter builds and
 * applies map filters. The remaining tests cover SpotIndex lookups, ResourceQuery JSON, SapRoot
 * regrowth times and RegistryJson saving and loading. Only the RegistryJson tests touch the file
 * system, inside a unique temporary directory that is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static ResourcePins.MemberKind;

namespace ResourcePins.Tests;

public class RulesTests
{
    /// <summary>
    /// Splits a comma list without trimming; null gives null.
    /// </summary>
    static List<string> L(string csv) => csv?.Split(',').ToList();
    /// <summary>
    /// The item list limits which items can become pins. The blocklist holds two wildcard patterns
    /// padded with spaces.
    /// </summary>
    static readonly Classifier Cls = new(new[] { "Copper", "Wood", "Resin", "Raspberry", "Sap", "Thistle" }, " Blocked* , *_old");

    [Fact]
    public void Classifier_Classify_PicksKindByRule()
    {
        Resource C(PrefabInfo p) => Cls.Classify(p);
        // Creatures, loose rigidbodies and objects that keep their state when mined are refused,
        // as is a blocked name written in lower case.
        Assert.Null(C(new PrefabInfo { Name = "Troll", HasCharacter = true, MineDrops = L("Copper") }));
        Assert.Null(C(new PrefabInfo { Name = "Log", NonKinematicRigidbody = true, MineDrops = L("Wood") }));
        Assert.Null(C(new PrefabInfo { Name = "Rock", KeepsZdoWhenMined = true, MineDrops = L("Copper") }));
        Assert.Null(C(new PrefabInfo { Name = "blockedrock", MineDrops = L("Copper") }));
        // The leviathan flag overrides the keep-when-mined refusal, and Stone is passed over for
        // Copper.
        Assert.Equal("Copper", C(new PrefabInfo { Name = "Leviathan", HasLeviathan = true, KeepsZdoWhenMined = true, MineDrops = L("Stone,Copper") }).Item);
        // Fracture drops win over mine drops, the root and the pick item.
        var fr = C(new PrefabInfo { Name = "Stub", MineDrops = L("Stone"), FractureDrops = L("Wood"), Root = new SapRoot(), PickItem = "Raspberry" });
        Assert.Equal(("Wood", Mined), (fr.Item, fr.Kind));
        var root = new SapRoot();
        // A root gives Sap as regrowing and keeps the same root object.
        var sap = C(new PrefabInfo { Name = "Root", Root = root, PickItem = "Raspberry" });
        Assert.Equal(("Sap", Regrows), (sap.Item, sap.Kind));
        Assert.Same(root, sap.Root);
        var rb = C(new PrefabInfo { Name = "Bush", PickItem = "Raspberry", RespawnMinutes = 5 });
        Assert.Equal(("Raspberry", Regrows, 5f), (rb.Item, rb.Kind, rb.RespawnMinutes));
        // A default-picked pick with no respawn time is a one-shot.
        var th = C(new PrefabInfo { Name = "Thistle", PickItem = "Thistle", DefaultPicked = true });
        Assert.Equal((Oneshot, true), (th.Kind, th.DefaultPicked));
        // A pick item outside the list gives null, and so does a root when Sap is not listed.
        Assert.Null(C(new PrefabInfo { Name = "Flower", PickItem = "Dandelion" }));
        Assert.Null(new Classifier(new[] { "Raspberry" }, "").Classify(new PrefabInfo { Name = "Root", Root = root }));
    }

    [Theory]
    [InlineData("BlockedRock", true)]
    [InlineData("BLOCKED", true)]
    [InlineData("rock_OLD", true)]
    [InlineData("xBlocked", false)]
    [InlineData("rock_old2", false)]
    public void Classifier_Blocklist_WildcardCaseInsensitive(string prefab, bool blocked)
    {
        // Blocked* matches only at the start and *_old only at the end, ignoring case.
        Assert.Equal(blocked, Cls.Blocked(prefab));
    }

    [Theory]
    [InlineData("Wood,Resin,Stone,Stone", "Wood")]
    [InlineData("Feathers,Wood,Wood", "Wood")]
    [InlineData("Feathers,Wood,Resin", null)] // three kinds besides Stone
    public void Classifier_DestroyDrops_OnlyWithFewKinds(string drops, string? item)
    {
        // Stone is not counted: Wood with Resin or with Feathers gives Wood, while three kinds
        // give nothing.
        Assert.Equal(item, Cls.Classify(new PrefabInfo { Name = "Bush", DestroyDrops = L(drops) })?.Item);
    }

    [Fact]
    public void Classifier_ParseItems_SplitsUnknownOut()
    {
        // Entries are trimmed and blanks and repeats are dropped, keeping order. Names that fail
        // the check go to unknown.
        var items = Classifier.ParseItems(" Copper , Tin,,Copper, Nope ", i => i != "Nope", out var unknown);
        Assert.Equal(new[] { "Copper", "Tin" }, items);
        Assert.Equal(new[] { "Nope" }, unknown);
    }

    [Fact]
    public void PlaceCatalog_FirstCategoryWins_UnknownListed()
    {
        // Camp1 is listed twice and keeps Camps. Blanks are skipped, Nope is reported unknown, and
        // a null list adds nothing.
        var cat = new PlaceCatalog(new[] { ("Camps", " Camp1, Nope ,"), ("Dungeons", "Camp1,Crypt"), ("Traders", null) }, n => n != "Nope", out var unknown);
        Assert.Equal(("Camps", "Dungeons", null), (cat.Category("Camp1"), cat.Category("Crypt"), cat.Category("Other")));
        Assert.Equal(2, cat.Places.Count);
        Assert.Equal(new[] { "Nope" }, unknown);
    }

    [Theory]
    [InlineData(true, new byte[] { 108, 0, 0, 0, 0, 0 }, ChestFill.Empty)]
    [InlineData(true, new byte[] { 109, 0, 0, 0, 0, 1 }, ChestFill.Full)]
    [InlineData(true, new byte[] { 108, 0, 0, 0, 0, 0, 9, 9 }, ChestFill.Empty)] // 16-bit count
    [InlineData(true, new byte[] { 106, 0, 0, 0, 0, 0, 0, 1 }, ChestFill.Full)]  // 32-bit count
    [InlineData(true, new byte[] { 106, 0, 0, 0, 1, 0 }, ChestFill.Unknown)]    // old format, too short
    [InlineData(true, new byte[] { 108, 0, 0, 0, 1 }, ChestFill.Unknown)]
    [InlineData(false, new byte[] { 108, 0, 0, 0, 1, 0 }, ChestFill.Unknown)]
    public void PlaceCatalog_ReadChest_BothFormats(bool added, byte[] items, ChestFill fill)
    {
        // A chest that is not marked added reads Unknown.
        Assert.Equal(fill, PlaceCatalog.ReadChest(added, items));
    }

    [Theory]
    [InlineData(true, 31, 5000, -32, true)]
    [InlineData(true, 32, 5000, 0, false)]   // next zone on X
    [InlineData(true, 0, 5000, -33, false)]  // next zone on Z
    [InlineData(true, 0, 4000, 0, false)]    // not above InteriorMinY
    [InlineData(false, 6, 4000, 8, true)]    // exactly at radius 10
    [InlineData(false, 6, 0, 8.1f, false)]
    [InlineData(false, 0, 4001, 0, false)]
    public void PlaceCatalog_OwnsChest_InteriorZoneOrExteriorRadius(bool interior, float x, float y, float z, bool owns)
    {
        // The owner stands at height 5000 inside or 0 outside, with radius 10. Interior rows
        // bracket the zone edges: 31 and -32 belong, 32 and -33 do not. Exterior distance is
        // measured on the ground, so (6, 4000, 8) is exactly 10 away and belongs, and z 8.1 is
        // 10.08 away and does not. Height 4001 is refused even at the centre.
        Assert.Equal(owns, PlaceCatalog.OwnsChest(new V3(0, interior ? 5000 : 0, 0), interior, 10, new V3(x, y, z)));
    }

    [Fact]
    public void PlaceCatalog_Dominant_SumsSharesTiesKeepFirst()
    {
        // Shares add up per name, so a with 2 beats b with 1.5, and on equal sums the first name
        // wins. The negative share and the null name are skipped, so a counts 2 and beats b's 1,
        // although null has 9.
        Assert.Equal("a", PlaceCatalog.Dominant(new[] { ("a", 1f), ("b", 1.5f), ("a", 1f) }));
        Assert.Equal("b", PlaceCatalog.Dominant(new[] { ("b", 1f), ("a", 1f) }));
        Assert.Equal("a", PlaceCatalog.Dominant(new[] { ("c", 0f), ("a", 2f), ("a", -1.5f), (null, 9f), ("b", 1f) }));
        // No shares give null.
        Assert.Null(PlaceCatalog.Dominant(new (string, float)[0]));
    }

    [Theory]
    [InlineData("Dungeons", "Draugr", "Dungeon", null)]
    [InlineData("Camps", "Greydwarf", "Camp", "Greydwarf camp")]
    [InlineData("Spawners", "Skeleton", "Spawner", "Skeleton spawner")]
    [InlineData("Bosses", "Eikthyr", "Boss altar", null)]
    [InlineData("Traders", "Haldor", "Trader", null)]
    [InlineData("LootStands", "x", "LootStands", null)]
    [InlineData("Camps", null, "Camp", null)]
    public void PlaceCatalog_FallbackAndCreatureName(string category, string? creature, string fallback, string? name)
    {
        // Camps and Spawners name the creature and the other categories don't. An unknown category
        // is its own fallback, and a null creature gives no name.
        Assert.Equal((fallback, name), (PlaceCatalog.Fallback(category), PlaceCatalog.CreatureName(category, creature)));
    }

    [Theory]
    [InlineData(2, 1, 2, false)]
    [InlineData(1, 1, 0, true)]  // same as the pin icon: Default skipped
    [InlineData(5, 0, 1, true)]  // not allowed
    public void PlaceIcons_Resolve_FallsBackNeverToPinIcon(int requested, int pinIcon, int icon, bool fellBack)
    {
        // An allowed icon other than the pin's is used as is. Otherwise the fallback is 0, or 1
        // when the pin itself uses 0.
        Assert.Equal((icon, fellBack), (PlaceIcons.Resolve(requested, pinIcon, out bool fb), fb));
    }

    /// <summary>
    /// Res makes a resource pin; Plc makes a place pin whose item is built from the category.
    /// </summary>
    static PinRecord Res(string item) => new() { Item = item };
    static PinRecord Plc(string category) => new() { Item = "loc" + category, Category = category };
    /// <summary>
    /// Mystery has no entry here.
    /// </summary>
    static readonly Dictionary<string, string> Biomes = new() { ["Tin"] = "BlackForest", ["Copper"] = "BlackForest", ["Flint"] = "Meadows" };

    [Fact]
    public void PinFilter_Options_OrderAndCollapse()
    {
        var pins = new[] { Plc("Zeta"), Plc("Camps"), Plc("Dungeons"), Plc("Alpha"), Plc("Camps"), Res("Tin"), Res("Copper"), Res("Flint"), Res("Tin"), Res("Mystery") };
        // The blank option comes first, then all places, with Dungeons and Camps before Alpha and
        // Zeta. Next come biomes, Meadows before BlackForest, each followed by its items sorted by
        // name. Duplicate categories collapse, and Mystery, with no biome, gets no option.
        Assert.Equal(new[] { "", "@places", "@place:Dungeons", "@place:Camps", "@place:Alpha", "@place:Zeta",
            "@biome:Meadows", "Flint", "@biome:BlackForest", "Copper", "Tin" }, PinFilter.Options(pins, Biomes));
        var collapsed = new HashSet<string> { PinFilter.Places, PinFilter.Biome("BlackForest") };
        // A collapsed header stays but hides the entries under it.
        Assert.Equal(new[] { "", "@places", "@biome:Meadows", "Flint", "@biome:BlackForest" }, PinFilter.Options(pins, Biomes, collapsed));
        // Without place pins there is no places header.
        Assert.Equal(new[] { "", "@biome:BlackForest", "Tin" }, PinFilter.Options(new[] { Res("Tin") }, Biomes));
    }

    [Theory]
    [InlineData("", false, false, false)]
    [InlineData("@places", true, true, false)]
    [InlineData("@place:Camps", true, true, false)]
    [InlineData("@place:Dungeons", true, true, true)]
    [InlineData("@biome:BlackForest", false, true, true)]
    [InlineData("@biome:Meadows", true, true, true)]
    [InlineData("Copper", false, true, true)]
    public void PinFilter_Hidden_PerFilterKind(string filter, bool copper, bool mystery, bool camp)
    {
        bool H(PinRecord p) => PinFilter.Hidden(p, filter, Biomes);
        // The tuple says whether Copper, Mystery and a camp are hidden. A Dungeons filter hides
        // camps too, a biome filter hides places and Mystery, and an item filter shows only that
        // item.
        Assert.Equal((copper, mystery, camp), (H(Res("Copper")), H(Res("Mystery")), H(Plc("Camps"))));
    }

    [Theory]
    [InlineData("x", false, "")]
    [InlineData("", true, "x")]
    [InlineData("@places", true, "")]
    [InlineData(null, false, "@places")]
    [InlineData("gone", false, "")]
    [InlineData("gone", true, "")]
    public void PinFilter_Next_StepsAndWraps(string? current, bool back, string next)
    {
        // Next steps through the list and wraps at both ends. null steps forward like the blank,
        // and a value not in the list goes to the blank.
        Assert.Equal(next, PinFilter.Next(current, new[] { "", "@places", "x" }, back));
    }

    [Fact]
    public void PinFilter_ItemBiomes_MostPinsTiesToEarlierBiome()
    {
        var pins = new List<(PinRecord, string)> {
            (Res("Copper"), "Plains"), (Res("Copper"), "Swamp"), (Res("Copper"), "Plains"), (Res("Copper"), "Swamp"),
            (Res("Tin"), "Nowhere"), (Res("Tin"), "Nowhere"), (Res("Tin"), "Mistlands"),
            (Res("Flint"), "Nowhere"), (Plc("Camps"), "Plains"),
        };
        var biome = pins.ToDictionary(p => p.Item1, p => p.Item2);
        // For each item the biome with the most pins wins, and Copper's tie goes to Swamp over
        // Plains. Nowhere is not counted, so an item found only there gets Meadows, and place pins
        // get no entry.
        var got = PinFilter.ItemBiomes(pins.Select(p => p.Item1), p => biome[p]);
        Assert.Equal(new Dictionary<string, string> { ["Copper"] = "Swamp", ["Tin"] = "Mistlands", ["Flint"] = "Meadows" }, got);
    }

    [Fact]
    public void SpotIndex_FindsWithinHalfMetreAcrossCells()
    {
        var ix = new SpotIndex<string>();
        string a = "a", b = "b";
        ix.Add("Copper", new V3(-0.25f, 0, 0), a);
        ix.Add("Copper", new V3(1.05f, 0, 1.05f), b);
        // Lookups ignore height and reach into neighbour cells, so a spot 0.45 away is found.
        Assert.Same(a, ix.Find("Copper", new V3(0.2f, 50, 0)));   // neighbour cell, height ignored
        Assert.Null(ix.Find("Copper", new V3(0.25f, 0, 0)));      // exactly 0.5 away
        Assert.Same(b, ix.Find("Copper", new V3(0.9f, 0, 0.9f))); // diagonal cell
        Assert.Null(ix.Find("Tin", new V3(-0.25f, 0, 0)));
        // An equal but separate string is not removed, so removal matches by reference.
        ix.Remove("Copper", new V3(-0.25f, 0, 0), new string('a', 1));
        Assert.Same(a, ix.Find("Copper", new V3(-0.25f, 0, 0)));
        ix.Remove("Copper", new V3(-0.25f, 0, 0), a);
        Assert.Null(ix.Find("Copper", new V3(-0.25f, 0, 0)));
    }

    [Fact]
    public void ResourceQuery_Query_RadiusFilterNearestFirst()
    {
        ResourceQuery.Entry E(string prefab, string name, float x, float z, bool place = false) => new() { Prefab = prefab, Name = name, X = x, Z = z, Place = place };
        var pins = new[] { E("CopperOre", "Copper", 0, 10), E("Tin", "Tin deposit", 3, 0), E("Camp1", "Boar camp", 0, 10.01f, true),
            E("Camp2", "Ore camp", -5, 0, true) };
        pins[1].ReadyIn = 30; pins[3].Looted = true;
        // Radius 10 around (0, 0) keeps Copper at exactly 10 but drops Camp1 at 10.01. Results
        // come nearest first.
        var all = (JArray)JObject.Parse(ResourceQuery.Query(pins, 0, 0, 10, null))["pins"];
        Assert.Equal(new[] { "Tin", "Camp2", "CopperOre" }, all.Select(p => (string)p["prefab"]));
        Assert.Equal(new[] { "resource", "place", "resource" }, all.Select(p => (string)p["kind"]));
        // readyIn is 30. looted is absent for a resource and true for the looted place.
        Assert.Equal((30.0, (bool?)null, true), ((double)all[0]["readyIn"], (bool?)all[0]["looted"], (bool)all[1]["looted"]));
        // The filter matches prefab or name, ignoring case: Camp2 through Ore camp and CopperOre
        // through its prefab.
        var ore = (JArray)JObject.Parse(ResourceQuery.Query(pins, 0, 0, 10, "ORE"))["pins"];
        Assert.Equal(new[] { "Camp2", "CopperOre" }, ore.Select(p => (string)p["prefab"]));
    }

    [Fact]
    public void ResourceQuery_ReadyInAndLooted()
    {
        long now = 1000;
        var pin = new PinRecord { Item = "Sap", Members = {
            new Member { Kind = Regrows, ReadyAt = now + 500_000_000 }, new Member { Kind = Regrows, ReadyAt = now + 300_000_000 }, new Member { Kind = Mined } } };
        // 300,000,000 ticks is 30 seconds, the wait of the nearest pending member.
        Assert.Equal(30.0, ResourceQuery.ReadyIn(pin, now));
        // Once one member is ready, the pin has no wait left.
        Assert.Null(ResourceQuery.ReadyIn(pin, now + 400_000_000));
        // Looted is null without chests, true when all chests are empty and false once one is not.
        Assert.Null(ResourceQuery.Looted(pin));
        var place = Plc("Camps");
        Assert.Null(ResourceQuery.Looted(place));
        place.Chests.Add(new ChestState { Empty = true });
        Assert.True(ResourceQuery.Looted(place));
        place.Chests.Add(new ChestState());
        Assert.False(ResourceQuery.Looted(place));
    }

    [Theory]
    [InlineData(4, 0.5f, 1000, 120_000_999, 120_001_000)]
    [InlineData(4, 0.5f, 1000, 120_001_000, 0)] // now reached full
    [InlineData(9, 3, 0, 0, 3_333_334)]         // rounded up
    [InlineData(10, 0.5f, 0, 0, 0)]             // at threshold
    [InlineData(4, 0, 0, 0, 0)]                 // no regrowth
    public void SapRoot_ReadyAt(float level, float regen, long last, long now, long ready)
    {
        // Level 4 needs 6 more to reach threshold 10, and at 0.5 per second that is 12 s, or
        // 120,000,000 ticks after last 1000. Level 9 at 3 per second needs a third of a second,
        // 3,333,333.3 ticks, rounded up. A ready time already reached, a level at threshold or
        // zero regrowth give 0.
        Assert.Equal(ready, new SapRoot { EmptyThreshold = 10, RegenPerSec = regen }.ReadyAt(level, last, now));
    }

    [Fact]
    public void RegistryJson_Save_BacksUpOnceWhenMigrated_AndClearsFlags()
    {
        // A unique temporary directory keeps runs apart, and finally deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "rp-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = Path.Combine(dir, "a", "pins.json");
            var fresh = new PinRegistry(new RegistryData { Version = 3, WorldUid = 1 }, 1) { Dirty = true };
            // Save creates the missing folder and clears Dirty. A registry that was not migrated
            // gets no backup.
            RegistryJson.Save(fresh, path);
            Assert.False(fresh.Dirty);
            Assert.False(File.Exists(path + ".v2.bak"));

            var reg = new PinRegistry(new RegistryData { Version = 2, WorldUid = 1 }, 1);
            File.WriteAllText(path, "old");
            // A migrated save copies the existing file to .v2.bak first, leaves no .tmp file,
            // writes version 3 and clears both flags.
            RegistryJson.Save(reg, path);
            Assert.Equal("old", File.ReadAllText(path + ".v2.bak"));
            Assert.False(reg.Dirty || reg.Migrated);
            Assert.False(File.Exists(path + ".tmp"));
            Assert.Equal(3, RegistryJson.Read(File.ReadAllText(path)).Version);
            // A second migrated save keeps the first backup.
            reg.Migrated = true;
            File.WriteAllText(path, "newer");
            RegistryJson.Save(reg, path);
            Assert.Equal("old", File.ReadAllText(path + ".v2.bak"));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void RegistryJson_Read_FillsNulls_AndRuntimeStateIsNotSaved()
    {
        // Even JSON null yields empty lists.
        var d = RegistryJson.Read("null");
        Assert.True(d.Pins != null && d.Ignored != null && d.Gone != null);
        // Null pins and chests are dropped, and null lists become empty.
        d = RegistryJson.Read("{\"Pins\":[null,{\"Item\":\"x\",\"Members\":null,\"Chests\":[null]}],\"Ignored\":null,\"Gone\":null}");
        var p = Assert.Single(d.Pins);
        Assert.True(p.Members.Count == 0 && p.Chests.Count == 0 && d.Ignored != null && d.Gone != null);

        var data = new RegistryData { Version = 3, WorldUid = 5, Gone = { new GoneNode("Tin", new V3(1, 2, 3), 9) }, Ignored = { new Spot("Copper", new V3(4, 5, 6)) },
            Pins = { new PinRecord { Item = "Sap", Handle = new object(), Absent = true, Members = { new Member { Kind = Regrows, ReadyAt = 7, Absent = true } } } } };
        // Handle, Absent and IsPlace are not written, while the stored fields round-trip.
        var json = RegistryJson.Write(data);
        Assert.DoesNotContain("Handle", json);
        Assert.DoesNotContain("Absent", json);
        Assert.DoesNotContain("IsPlace", json);
        var back = RegistryJson.Read(json);
        Assert.Equal((5L, "Tin", new V3(1, 2, 3), 9L), (back.WorldUid, back.Gone[0].Item, back.Gone[0].Pos, back.Gone[0].At));
        Assert.Equal(("Copper", new V3(4, 5, 6)), (back.Ignored[0].Item, back.Ignored[0].Pos));
        Assert.Equal((Regrows, 7L), (back.Pins[0].Members[0].Kind, back.Pins[0].Members[0].ReadyAt));
    }
}
