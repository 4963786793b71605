/*
 * Exercises PinRegistry through FakeMap, a recording IPinMap. The tests cover how sightings become
 * pins, and how picks, absence, removal by hand and remote batches remove or revive them. They
 * also check what TakeDelta, Snapshot, migration, binding and a world change produce. xUnit builds
 * a new class instance per test, so each test starts with a fresh version-3 registry and an empty
 * map. Tests that need stored state replace reg with one built from their own RegistryData. Most
 * positions lie on the X axis, so distances in the traces below are differences of X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ResourcePins.MemberKind;

namespace ResourcePins.Tests;

/// <summary>Records what the registry does to the map.</summary>
sealed class FakeMap : IPinMap
{
    /// <summary>
    /// Handles are recorded in call order. PinsNear returns NearPins whatever position or distance
    /// is asked, so a test decides which markers count as near.
    /// </summary>
    public readonly List<object> Added = new(), Removed = new(), NearPins = new();
    /// <summary>
    /// Checked keeps the last value sent per handle. CheckCalls counts every SetChecked call, so a
    /// test can tell that an unchanged state was not sent again.
    /// </summary>
    public readonly Dictionary<object, bool> Checked = new();
    public readonly Dictionary<object, string> Names = new();
    public int CheckCalls;
    /// <summary>
    /// Near answers every HasPinNear query and Own every FindOwn query, regardless of the
    /// arguments.
    /// </summary>
    public bool Near;
    public object Own;
    /// <summary>
    /// Each Add returns a new object, so handles differ by reference. The name is stored so that
    /// renames can be checked through Names.
    /// </summary>
    public object Add(V3 pos, int type, string name) { var h = new object(); Added.Add(h); Names[h] = name; return h; }
    public void Remove(object pin) => Removed.Add(pin);
    public void SetChecked(object pin, bool value) { Checked[pin] = value; CheckCalls++; }
    public void Rename(object pin, string name) => Names[pin] = name;
    public bool HasPinNear(V3 pos, int type) => Near;
    public IEnumerable<object> PinsNear(V3 pos, float distance) => NearPins;
    public object FindOwn(V3 pos, int type, string name) => Own;
}

public class PinRegistryTests
{
    /// <summary>
    /// T and PT are the pin types given for resource and place pins. R is the merge radius passed
    /// to Observe, Prune and ApplyRemote.
    /// </summary>
    const int T = 7, PT = 8;
    const float R = 5;
    readonly FakeMap map = new();
    /// <summary>
    /// Version 3 with matching WorldUid 1 loads without migration or reset, so the registry starts
    /// not Dirty.
    /// </summary>
    PinRegistry reg = new(new RegistryData { Version = 3, WorldUid = 1 }, 1);
    /// <summary>
    /// Label callback for TakeDelta and Snapshot; it answers "n" for anything.
    /// </summary>
    static readonly Func<object, string> N = _ => "n";

    static V3 P(float x, float z = 0) => new(x, 0, z);
    /// <summary>
    /// Builds a sighting whose Label equals its Item. By default it is a mined resource, seen at
    /// time 1 and not picked.
    /// </summary>
    static Sighting S(string item, float x, MemberKind kind = Mined, long seen = 1, bool picked = false,
        long readyAt = 0, long pickedTime = 0, float respawn = 0) => new()
    {
        Item = item, Label = item, Kind = kind, Pos = P(x), SeenAt = seen, Picked = picked,
        ReadyAt = readyAt, PickedTime = pickedTime, RespawnMinutes = respawn,
    };
    static PlaceSighting Place(string loc, float x, string cat = "Camps", string label = "Camp", float radius = 20)
        => new() { Location = loc, Category = cat, Label = label, Pos = P(x), Radius = radius };
    static ChestSighting Chest(float x, float y, ChestFill fill) => new() { Pos = new V3(x, y, 0), Fill = fill };
    void Obs(params Sighting[] s) => reg.Observe(map, s, T, R);
    /// <summary>
    /// Places and Chests each pass an empty array for the other list.
    /// </summary>
    void Places(params PlaceSighting[] p) => reg.ObservePlaces(map, p, new ChestSighting[0], PT);
    void Chests(params ChestSighting[] c) => reg.ObservePlaces(map, new PlaceSighting[0], c, PT);
    void Remote(SyncBatch b) => reg.ApplyRemote(map, b, T, R, PT);
    static SyncBatch Batch(params Sighting[] s) { var b = new SyncBatch(); b.Resources.AddRange(s); return b; }
    /// <summary>
    /// Single throws unless exactly one pin has this item, so each call also asserts uniqueness.
    /// </summary>
    PinRecord Pin(string item) => reg.Pins.Single(p => p.Item == item);

    [Fact]
    public void Observe_MergesIntoNearestPinWithinRadiusElseStartsNewPin()
    {
        // 0.3 is the known member at 0; 8 is beyond 5 of anchor 0; 4 ties between anchors 0 and 8
        // and goes to the later pin; 13 is exactly 5 from anchor 8; Tin never merges with Copper.
        Obs(S("Copper", 0), S("Copper", 0.3f), S("Copper", 8), S("Copper", 4), S("Copper", 13), S("Tin", 0));
        // Copper 0 starts pin A and 0.3 matches A's existing member. 8 starts pin B, 4 joins B on
        // the tie and 13 joins B at distance 5. Tin starts pin C, giving three pins, each added to
        // the map once.
        Assert.Equal(3, reg.Pins.Count);
        Assert.Single(reg.Pins[0].Members);
        // Members keep sighting order, and the anchor stays at the first member, 8, although the
        // pin spans 4 to 13.
        Assert.Equal(new[] { 8f, 4f, 13f }, reg.Pins[1].Members.Select(m => m.Pos.X));
        Assert.Equal(8f, reg.Pins[1].Anchor.X);
        Assert.Equal(3, map.Added.Count);
        Assert.True(reg.Dirty);
    }

    [Fact]
    public void Observe_AdoptsOwnUnboundPin_OtherwiseBlockedByPinNear()
    {
        // With a marker reported nearby and nothing of its own to adopt, the sighting creates
        // nothing.
        map.Near = true;
        Obs(S("Copper", 0));
        Assert.Empty(reg.Pins);
        var own = map.Own = new object();
        Obs(S("Copper", 0));
        // Adoption binds the existing marker rather than calling Add, which the final Added count
        // of one confirms.
        Assert.Same(own, reg.Pins[0].Handle);
        Obs(S("Copper", 20)); // FindOwn gives a handle already bound: not adoptable, so blocked
        Assert.Single(reg.Pins);
        map.Near = false;
        // Once nothing is near, Copper 40 goes through Add as usual.
        Obs(S("Copper", 40));
        Assert.Equal(2, reg.Pins.Count);
        Assert.Single(map.Added);
    }

    [Fact]
    public void Observe_PickedOneshot_DropsMemberAndLastMemberRemovesPin()
    {
        // Berry 0 and 2 share one pin. Cloud is picked when first seen and leaves neither a pin
        // nor a gone record.
        Obs(S("Berry", 0, Oneshot), S("Berry", 2, Oneshot), S("Cloud", 20, Oneshot, picked: true));
        var pin = Assert.Single(reg.Pins);
        // The picked reading at 0 with time 50 drops only that member. The pin keeps the member at
        // 2, so its marker stays.
        Obs(S("Berry", 0, Oneshot), S("Berry", 0, Oneshot, seen: 50, picked: true));
        Assert.Single(pin.Members);
        Assert.Empty(map.Removed);
        Assert.Equal(50, Assert.Single(reg.Export().Gone).At);
        // Picking the last member removes the pin and its marker and records a second gone spot.
        // Unlike removal by hand, nothing goes into Ignored.
        Obs(S("Berry", 2, Oneshot, seen: 60, picked: true));
        Assert.Empty(reg.Pins);
        Assert.Same(pin.Handle, Assert.Single(map.Removed));
        Assert.Equal(2, reg.Export().Gone.Count);
        Assert.Empty(reg.Export().Ignored);
        // A local sighting at a gone spot revives it, whatever its time.
        Obs(S("Berry", 0, Oneshot, seen: 10));
        Assert.Single(reg.Pins);
        // Only the gone record at 0 is cleared, even though the revival time 10 is older than its
        // 50.
        Assert.Equal(2f, Assert.Single(reg.Export().Gone).Pos.X);
    }

    [Fact]
    public void RegrowsPick_SetsReadyAt_AndUpdateChecksFollowsRegrowing()
    {
        // 30 respawn minutes after t0 is 30 * 60 * 10,000,000 = 18,000,000,000 ticks, so ready is
        // 19,000,000,000.
        long t0 = 1_000_000_000, ready = t0 + 30L * 60 * TimeSpan.TicksPerSecond;
        Obs(S("Raspberry", 0, Regrows, picked: true, pickedTime: t0, respawn: 30));
        var pin = reg.Pins[0];
        var m = pin.Members[0];
        Assert.Equal(ready, m.ReadyAt);
        // One tick before ready the pin is regrowing, so it is checked on the map and
        // AppliedChecked remembers that.
        reg.UpdateChecks(map, ready - 1);
        Assert.True(map.Checked[pin.Handle]);
        Assert.True(pin.AppliedChecked);
        reg.UpdateChecks(map, ready); // still regrowing at ReadyAt: no second call
        Assert.Equal(1, map.CheckCalls);
        // Past ReadyAt the pin is ready again, and a second SetChecked clears the mark.
        reg.UpdateChecks(map, ready + 1);
        Assert.False(map.Checked[pin.Handle]);
        Assert.Equal(2, map.CheckCalls);

        // A known ready time wins over the pick time; a pick without time is unknown.
        Obs(S("Raspberry", 0, Regrows, picked: true, readyAt: 5000, pickedTime: t0, respawn: 30));
        Assert.Equal(5000, m.ReadyAt);
        Obs(S("Raspberry", 0, Regrows, picked: true));
        // A pick with neither ready time nor pick time leaves the member Unknown with ReadyAt 0.
        // Regrowing is then false for it, even at now 0.
        Assert.True(m.Unknown);
        Assert.Equal(0, m.ReadyAt);
        Assert.False(PinRegistry.Regrowing(pin, 0));

        // Only Regrows members count here, and the pin is regrowing while none of them is ready.
        // At 1000 both are pending, because a ReadyAt equal to now still counts. At 1500 the first
        // one is ready, so the pin stops regrowing.
        var two = new PinRecord { Members = { new Member { Kind = Regrows, ReadyAt = 1000 }, new Member { Kind = Regrows, ReadyAt = 2000 }, new Member { Kind = Mined } } };
        Assert.True(PinRegistry.Regrowing(two, 1000));
        Assert.False(PinRegistry.Regrowing(two, 1500));
        // A pin with only a mined member is not regrowing.
        Assert.False(PinRegistry.Regrowing(new PinRecord { Members = { new Member { Kind = Mined } } }, 0));
    }

    [Fact]
    public void OnRemovedByHand_BlocksNewPinsNearTheSpot()
    {
        Obs(S("Copper", 0));
        var h = reg.Pins[0].Handle;
        // A handle no pin holds changes nothing.
        reg.OnRemovedByHand(new object());
        Assert.Single(reg.Pins);
        // The marker is already gone from the map, so the record is dropped without calling
        // Remove, and its spot goes into Ignored.
        reg.OnRemovedByHand(h);
        Assert.Empty(reg.Pins);
        Assert.Empty(map.Removed);
        Assert.Equal("Copper", Assert.Single(reg.Export().Ignored).Item);
        Obs(S("Copper", 0), S("Copper", 5)); // within mergeRadius, boundary included
        Assert.Empty(reg.Pins);
        // Ignoring is per item, so Tin is pinned. Copper 5.5 lies beyond 5 of the ignored spot and
        // starts a pin. 4 joins that pin even though it lies near the ignored spot, so ignoring
        // blocks only new pins.
        Obs(S("Tin", 0), S("Copper", 5.5f), S("Copper", 4)); // 4 merges into the pin at 5.5
        Assert.Equal(2, reg.Pins.Count);
        Assert.Equal(2, Pin("Copper").Members.Count);
    }

    [Fact]
    public void Prune_DropsMembersAndChestsMissingForAbsenceSeconds()
    {
        Obs(S("Copper", 0), S("Copper", 3), S("Copper", 50));
        // Pin 0 holds Copper 0 and 3, pin 1 holds Copper 50, and Camp1 at 0 owns a full chest at
        // 1.
        reg.ObservePlaces(map, new[] { Place("Camp1", 0) }, new[] { Chest(1, 0, ChestFill.Full) }, PT);
        var near = reg.Pins[0];
        bool found = false;
        // Prune gets centre 0, range 30, the merge radius, visibility tests for resources and
        // chests, the time in seconds and a tick time of ten times that. Position 3 is always
        // visible; the rest only while found is true.
        void Run(float t) => reg.Prune(map, P(0), 30, R, (i, p) => p.X == 3 || found, c => found, t, (long)t * 10);
        // The find at 106 resets the clock. Counting from the next miss at 110, the run at 119 is
        // 9 seconds in and the run at 120 is the first at 10 seconds.
        Run(100); Run(105); found = true; Run(106); found = false; Run(110); Run(119);
        Assert.Equal(2, near.Members.Count);
        Assert.Single(Pin("Camp1").Chests);
        Run(120);
        Assert.Equal(3f, Assert.Single(near.Members).Pos.X);
        Assert.Empty(Pin("Camp1").Chests);
        Assert.Single(Pin("Camp1").Members); // place member never timed out
        Assert.Single(reg.Pins[1].Members); // out of range
        var g = Assert.Single(reg.Export().Gone);
        // The gone record takes the tick time of the pruning run, 120 * 10 = 1200.
        Assert.Equal((0f, 1200L), (g.Pos.X, g.At));
        // No marker is removed, because each touched pin keeps a member.
        Assert.Empty(map.Removed);
    }

    [Fact]
    public void Prune_MemberlessPinJudgedOnlyWhenAnchorPlusMergeRadiusInRange()
    {
        // Two memberless Copper pins: 20 + 5 = 25 lies within range 30, while 27 + 5 = 32 does
        // not.
        reg = new PinRegistry(new RegistryData { Version = 3, WorldUid = 1, Pins = {
            new PinRecord { Item = "Copper", Anchor = P(20), Handle = "h20" },
            new PinRecord { Item = "Copper", Anchor = P(27), Handle = "h27" } } }, 1);
        // The runs at 100 and 110 leave pin 20 unseen for 10 seconds, so it is pruned with tick
        // time 77.
        for (int t = 100; t <= 110; t += 10) reg.Prune(map, P(0), 30, R, (i, p) => false, c => false, t, 77);
        Assert.Equal(27f, Assert.Single(reg.Pins).Anchor.X);
        Assert.Equal("h20", Assert.Single(map.Removed));
        Assert.Equal((20f, 77L), (reg.Export().Gone[0].Pos.X, reg.Export().Gone[0].At));
        // A pruned pin goes out as gone in the next delta.
        Assert.Equal(20f, Assert.Single(reg.TakeDelta(N).Gone).Pos.X);
    }

    [Fact]
    public void ApplyRemote_GoneAgainstSeenAt_AndNewerSightingRevives()
    {
        reg = new PinRegistry(new RegistryData { Version = 3, WorldUid = 1, Pins = {
            new PinRecord { Item = "Iron", Anchor = P(60), Handle = "iron" } } }, 1);
        // Pins end up as Iron (60), Copper 0 and Copper 20. The three readings at 0 form one
        // member, and the later reading at 60 does not stop it outliving the gone time 90.
        Obs(S("Copper", 0, seen: 80), S("Copper", 0, seen: 100), S("Copper", 0, seen: 60), S("Copper", 20, seen: 100));
        reg.TakeDelta(N);
        var h20 = reg.Pins[2].Handle;
        // Copper 0 survives its gone record. Copper 20, seen at 100, goes to the gone at 120. Tin
        // has no pin but its gone is recorded. The memberless Iron pin at 60 goes to a gone record
        // 0.3 away.
        Remote(new SyncBatch { Gone = {
            new GoneNode("Copper", P(0), 90), new GoneNode("Copper", P(20), 120),
            new GoneNode("Tin", P(40), 100), new GoneNode("Iron", P(60.3f), 100) } });
        Assert.Equal(new[] { 0f }, reg.Pins.Select(p => p.Anchor.X));
        Assert.Equal(new[] { h20, "iron" }, map.Removed);
        // Three gone records are kept: Copper 20, Tin and Iron. The rejected one at 0 is not kept.
        Assert.Equal(3, reg.Export().Gone.Count);
        var d = reg.TakeDelta(N); // the member newer than its gone record goes back out
        Assert.Equal(0f, Assert.Single(d.Resources).Pos.X);
        // Gone records that came from a remote batch are not echoed back.
        Assert.Empty(d.Gone);

        // A remote sighting at the gone time 100 stays blocked. Only the one at 101 is newer, so
        // it revives Tin and clears its record.
        Remote(Batch(S("Tin", 40, seen: 100)));
        Assert.Single(reg.Pins);
        Remote(Batch(S("Tin", 40, seen: 101)));
        Assert.Equal(2, reg.Pins.Count);
        Assert.DoesNotContain(reg.Export().Gone, g => g.Item == "Tin");
        // Changes applied from remote batches are not sent back out.
        Assert.Null(reg.TakeDelta(N));
    }

    [Fact]
    public void ApplyRemote_ReadPickOnlyMovesForward_AndKeepsLocalAbsence()
    {
        // A pick without any time leaves the member Unknown.
        Obs(S("Sap", 0, Regrows, picked: true));
        var m = reg.Pins[0].Members[0];
        reg.TakeDelta(N);
        // Absent is set by hand here to show that remote batches leave local absence alone.
        m.Absent = true;
        // A remote unpicked reading does not move the member back to ready.
        Remote(Batch(S("Sap", 0, Regrows)));
        Assert.True(m.Unknown);
        Remote(Batch(S("Sap", 0, Regrows, picked: true, readyAt: 2000)));
        // Lower or missing remote ready times are ignored, so 2000 stands.
        Remote(Batch(S("Sap", 0, Regrows, picked: true, readyAt: 1000)));
        Remote(Batch(S("Sap", 0, Regrows, picked: true)));
        Assert.Equal((2000L, false, true), (m.ReadyAt, m.Unknown, m.Absent));
        Remote(Batch(S("Sap", 0, Regrows, picked: true, readyAt: 3000)));
        Assert.Equal(3000, m.ReadyAt);
        Assert.Null(reg.TakeDelta(N));
        Obs(S("Sap", 0, Regrows)); // local reading may move it back
        Assert.Equal((0L, false), (m.ReadyAt, m.Absent));
        // Unlike the remote updates, the local change is queued for sync.
        Assert.NotNull(reg.TakeDelta(N));
    }

    [Fact]
    public void TakeDelta_HoldsOnlyChangesSinceLastCall()
    {
        Assert.Null(reg.TakeDelta(N));
        // The first sighting has no Label, so the delta names it through the callback.
        Obs(new Sighting { Item = "Copper", Pos = P(0), SeenAt = 1 }, S("Tin", 20));
        var d = reg.TakeDelta(_ => "mapname");
        Assert.Equal(new[] { "mapname", "Tin" }, d.Resources.Select(r => r.Label));
        Assert.Null(reg.TakeDelta(N));
        Obs(S("Tin", 20));
        // Seeing the same thing again leaves nothing to send.
        Assert.Null(reg.TakeDelta(N));

        // Nothing is visible at time 0 or 10, so both pins are pruned with tick time 5; Tin at 20
        // lies inside range 30.
        for (int t = 0; t <= 10; t += 10) reg.Prune(map, P(0), 30, R, (i, p) => false, c => false, t, 5);
        Obs(new Sighting { Item = "Copper", Pos = P(0), SeenAt = 6 }); // revived before the take
        d = reg.TakeDelta(N);
        // Tin's gone record is sent. The revival at 6 cleared Copper's record, so Copper goes out
        // as a resource instead.
        Assert.Equal("Tin", Assert.Single(d.Gone).Item);
        Assert.Equal("Copper", Assert.Single(d.Resources).Item);
    }

    [Fact]
    public void Snapshot_HoldsEveryPinMemberChestAndGoneRecord()
    {
        // Copper 0 and 2 share one pin. The Berry is picked on its second reading at time 9, which
        // removes its only member and its pin.
        Obs(S("Copper", 0), S("Copper", 2), S("Sap", 20, Regrows, picked: true), S("Berry", 40, Oneshot), S("Berry", 40, Oneshot, seen: 9, picked: true));
        reg.ObservePlaces(map, new[] { Place("Camp1", 100) }, new[] { Chest(101, 0, ChestFill.Empty) }, PT);
        reg.TakeDelta(N);
        // Taken after TakeDelta, the snapshot still holds the full state rather than only the
        // changes.
        var s = reg.Snapshot(N);
        Assert.Equal(new[] { 0f, 2f, 20f }, s.Resources.Select(r => r.Pos.X));
        // Each resource entry carries its pin's anchor, so the member at 2 reports anchor 0.
        Assert.Equal(0f, s.Resources[1].Anchor.Value.X);
        Assert.Equal(new[] { false, false, true }, s.Resources.Select(r => r.Picked));
        Assert.Equal("Camp1", Assert.Single(s.Places).Location);
        Assert.Equal(ChestFill.Empty, Assert.Single(s.Chests).Fill);
        Assert.Equal(9, Assert.Single(s.Gone).At);
    }

    [Fact]
    public void DropItems_RemovesUnpinnedResourcePinsOnly()
    {
        Obs(S("Copper", 0), S("Tin", 20));
        Places(Place("Camp1", 100));
        reg.TakeDelta(N);
        // This leaves a pending change for Copper before the drop.
        Obs(S("Copper", 2));
        var copper = Pin("Copper").Handle;
        // The predicate names items to keep. Copper leaves both registry and map, Tin stays, and
        // the place pin is untouched.
        reg.DropItems(map, i => i == "Tin");
        Assert.Equal(new[] { "Tin", "Camp1" }, reg.Pins.Select(p => p.Item));
        Assert.Same(copper, Assert.Single(map.Removed));
        Assert.Empty(reg.Export().Ignored);
        // Dropping records no ignored spot and sends nothing; Copper's pending change goes with
        // its pin.
        Assert.Null(reg.TakeDelta(N));
        Obs(S("Copper", 0));
        // With no ignored spot left, Copper can be pinned again.
        Assert.Equal(3, reg.Pins.Count);
    }

    [Fact]
    public void ObservePlaces_AddsRelabelsFallbackOnly_AndHonoursDeletionAndGuard()
    {
        // Camp1 gets the category fallback label Camp, while Crypt gets a custom label.
        Places(Place("Camp1", 0), Place("Crypt", 50, "Dungeons", "My crypt"));
        var camp = Pin("Camp1");
        var crypt = Pin("Crypt");
        Assert.Equal(MemberKind.Place, Assert.Single(camp.Members).Kind);
        // Readings within 1 of each place update the same pins. The fallback Camp becomes Boar
        // camp in both registry and map, but the custom label is kept.
        Places(Place("Camp1", 0.9f, label: "Boar camp"), Place("Crypt", 50.5f, "Dungeons", "Other"));
        Assert.Equal(2, reg.Pins.Count);
        Assert.Equal(("Boar camp", "Boar camp", "My crypt"), (camp.Label, map.Names[camp.Handle], crypt.Label));

        reg.OnRemovedByHand(crypt.Handle);
        // The Crypt removed by hand is not added again 1 away.
        Places(Place("Crypt", 51, "Dungeons"));
        Assert.Single(reg.Pins);
        Assert.True(reg.KnowsPlace("Crypt", P(51)));   // deletion counts at exactly 1
        Assert.False(reg.KnowsPlace("Camp1", P(1)));   // a known place only under 1
        Assert.True(reg.KnowsPlace("Camp1", P(0.9f)));

        // PinsNear returns a handle that a pin holds, which does not block a new place.
        map.NearPins.Add(camp.Handle); // bound: does not block
        Places(Place("Tower", 200));
        Assert.Equal(2, reg.Pins.Count);
        // An unbound handle near the spot blocks Tower2.
        map.NearPins.Add(new object());
        Places(Place("Tower2", 300));
        Assert.Equal(2, reg.Pins.Count);
    }

    [Fact]
    public void ObservePlaces_ChestsBelongToLootPlace_AndLootedChecksThePin()
    {
        // Camp1 takes chests within radius 10; the spawner takes none.
        Places(Place("Camp1", 0, radius: 10), Place("Spawner1", 100, "Spawners", "Spawner"));
        var camp = Pin("Camp1");
        // Chests at 3 and 5 fall inside Camp1's radius and 11 falls outside. The chest at 100
        // stands on the spawner but is not kept.
        Chests(Chest(3, 0, ChestFill.Full), Chest(5, 0, ChestFill.Empty), Chest(11, 0, ChestFill.Full), Chest(100, 0, ChestFill.Full));
        Assert.Equal(new[] { 3f, 5f }, camp.Chests.Select(c => c.Pos.X));
        Assert.Empty(Pin("Spawner1").Chests);
        reg.UpdateChecks(map, 0);
        // One full chest keeps the camp unlooted, and the state that is already unchecked is not
        // sent.
        Assert.Equal(0, map.CheckCalls);
        // A reading 0.1 higher still matches the chest at 3. With both chests empty the camp
        // counts as looted and is checked.
        Chests(Chest(3, 0.1f, ChestFill.Empty));
        reg.UpdateChecks(map, 0);
        Assert.True(map.Checked[camp.Handle]);

        reg.TakeDelta(N);
        // Chest 3 stays empty despite the remote Full. Chest 7 is added as not empty, and its
        // later Unknown reading changes nothing.
        Remote(new SyncBatch { Chests = { Chest(3, 0, ChestFill.Full), Chest(7, 0, ChestFill.Full), Chest(7, 0, ChestFill.Unknown) } });
        Assert.Equal(new[] { true, true, false }, camp.Chests.Select(c => c.Empty));
        Chests(Chest(5, 0, ChestFill.Empty)); // same fill again: no change
        Assert.Null(reg.TakeDelta(N));
        // Afterwards two chests remain, one at each height. The full one at height 2 makes the
        // camp unlooted again, and the delta holds one chest.
        Chests(Chest(5, 0, ChestFill.Unknown), Chest(7, 0, ChestFill.Unknown), Chest(3, 2, ChestFill.Full)); // another floor
        Assert.Equal(new[] { 0f, 2f }, camp.Chests.Select(c => c.Pos.Y));
        reg.UpdateChecks(map, 0);
        Assert.False(map.Checked[camp.Handle]);
        Assert.Single(reg.TakeDelta(N).Chests);
    }

    [Fact]
    public void RelabelPlaces_OnlyFallbackLabels_AskingOncePerLocation()
    {
        // Camp1 appears at two spots far apart, giving two pins. Camp3 already has a custom label.
        Places(Place("Camp1", 0), Place("Camp1", 50), Place("Camp2", 100), Place("Camp3", 200, label: "Mine"));
        reg.TakeDelta(N);
        var asked = new List<string>();
        // The callback names Camp1 only; a null answer keeps the fallback label.
        reg.RelabelPlaces(map, l => { asked.Add(l); return l == "Camp1" ? "Boar camp" : null; });
        // Camp1 is asked once for both of its pins, and Camp3 is not asked at all.
        Assert.Equal(new[] { "Camp1", "Camp2" }, asked);
        Assert.Equal(new[] { "Boar camp", "Boar camp", "Camp", "Mine" }, reg.Pins.Select(p => p.Label));
        Assert.Equal("Boar camp", map.Names[reg.Pins[1].Handle]);
        // Only the two renamed pins go out in the delta.
        Assert.Equal(2, reg.TakeDelta(N).Places.Count);
    }

    [Fact]
    public void Migrate_Version2_FoldsDuplicatePlaces_AndBindRemovesDuplicateMarker()
    {
        ChestState C(float x, bool empty) => new() { Pos = P(x), Empty = empty };
        var data = new RegistryData
        {
            Version = 2, WorldUid = 1,
            Pins = {
                new PinRecord { Item = "Copper", Type = T, Anchor = P(0), Members = { new Member { Pos = P(0) } } },
                new PinRecord { Item = "Camp1", Type = PT, Category = "Camps", Anchor = P(100), Members = { new Member() }, Chests = { C(101, true), C(102, false) } },
                new PinRecord { Item = "Camp1", Type = PT, Category = "Camps", Anchor = P(100.5f), Chests = { C(101.2f, false), C(103, true) } },
                new PinRecord { Item = "Lost", Type = T, Anchor = P(500), Chests = null },
            },
            Ignored = { new Spot("Copper", P(9)) }, Gone = { new GoneNode("Tin", P(9), 5) },
        };
        // Loading version 2 migrates inside the constructor.
        reg = new PinRegistry(data, 1);
        Assert.True(reg.Migrated && reg.Dirty);
        Assert.Equal(3, data.Version);
        // The Camp1 record at 100.5 folds into the one at 100. Lost survives despite its null
        // Chests.
        Assert.Equal(new[] { "Copper", "Camp1", "Lost" }, reg.Pins.Select(p => p.Item));
        var camp = reg.Pins[1];
        Assert.Equal(100f, camp.Anchor.X);
        Assert.Equal(MemberKind.Place, Assert.Single(camp.Members).Kind);
        // Chests merge by spot: 101.2 matches 101, which keeps its empty state, and 103 is added
        // after 102.
        Assert.Equal(new[] { true, false, true }, camp.Chests.Select(c => c.Empty));
        // Copper's old member is dropped, and Ignored and Gone are cleared.
        Assert.Empty(reg.Pins[0].Members);
        Assert.Empty(data.Ignored);
        Assert.Empty(data.Gone);

        object hc = "c", hp = "p", hdup = "d", hother = "o";
        // Bind matches markers by type and spot, so the place-type marker at 0 is not taken for
        // Copper. hp binds Camp1, and hdup, a second marker for the same place, is removed from
        // the map.
        reg.Bind(map, new (object, V3, int)[] { (hother, P(0), PT), (hc, P(0.5f), T), (hp, P(100), PT), (hdup, P(100.5f), PT) });
        Assert.Equal(new[] { "Copper", "Camp1" }, reg.Pins.Select(p => p.Item)); // Lost had no marker
        Assert.Same(hc, reg.Pins[0].Handle);
        Assert.Same(hp, camp.Handle);
        Assert.Equal(new[] { hdup }, map.Removed);
        // Binding applies the check state: chest 102 is not empty, so hp is unchecked.
        Assert.False(map.Checked[hp]);
    }

    [Fact]
    public void NewWorldUid_ResetsPickChestAndGoneState()
    {
        var data = new RegistryData
        {
            Version = 3, WorldUid = 1,
            Pins = { new PinRecord { Item = "Sap", Members = { new Member { Kind = Regrows, ReadyAt = 500, Unknown = true } }, Chests = { new ChestState() } } },
            Gone = { new GoneNode("Tin", P(9), 5) },
        };
        var m = data.Pins[0].Members[0];
        // With the same WorldUid nothing changes and the registry stays clean.
        Assert.False(new PinRegistry(data, 1).Dirty);
        Assert.Equal((500L, true), (m.ReadyAt, m.Unknown));
        // A new WorldUid stores the new uid and clears ready times, Unknown flags, chests and gone
        // records.
        reg = new PinRegistry(data, 2);
        Assert.True(reg.Dirty);
        Assert.Equal((2L, 0L, false), (data.WorldUid, m.ReadyAt, m.Unknown));
        Assert.Empty(data.Pins[0].Chests);
        Assert.Empty(data.Gone);
        Remote(Batch(S("Tin", 9, seen: 1))); // the old gone record no longer holds it back
        Assert.Equal(2, reg.Pins.Count);
    }
}
