/*
 * Tests the encoders and decoders that carry resource, place and chest sightings, explored-map
 * runs and saved exploration masks, checking round trips, splitting into parts and rejection of
 * input for another world or protocol. Map coverage is handled as runs of consecutive pixel
 * indices, built from sorted indices or from bit arrays and packed into size-limited messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ResourcePins.Tests;

public class WireTests
{
    /// <summary>
    /// Formats runs as space-separated "Start+Length" pairs, so whole run lists can be compared as
    /// one string.
    /// </summary>
    static string Runs(IEnumerable<MapRun> runs) => string.Join(" ", runs.Select(r => $"{r.Start}+{r.Length}"));
    /// <summary>
    /// Inverse of Runs; an empty string gives an empty list.
    /// </summary>
    static List<MapRun> ParseRuns(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(r => r.Split('+')).Select(p => new MapRun(int.Parse(p[0]), int.Parse(p[1]))).ToList();

    [Fact]
    public void SyncWire_RoundTripsEveryField()
    {
        var b = new SyncBatch();
        b.Resources.Add(new Sighting { Item = "Sap", Kind = MemberKind.Regrows, RespawnMinutes = 30, Pos = new V3(1, 2, 3), Picked = true, PickedTime = 5, ReadyAt = 6, SeenAt = 7 });
        b.Resources.Add(new Sighting { Item = "Tin", Label = "Tin ore", Pos = new V3(4, 5, 6), Anchor = new V3(9, 8, 7) });
        b.Places.Add(new PlaceSighting { Location = "Camp1", Category = "Camps", Pos = new V3(1, 1, 1), Interior = true, Radius = 12 });
        b.Chests.Add(new ChestSighting { Pos = new V3(2, 2, 2), Fill = ChestFill.Empty });
        b.Gone.Add(new GoneNode("Tin", new V3(3, 3, 3), 99));

        // The batch is written for world 42 with the ask flag set and read back with the same
        // world, so it must be accepted.
        Assert.True(SyncWire.TryRead(SyncWire.Write(42, true, b), 42, out int protocol, out bool ask, out var r));
        Assert.Equal((SyncWire.Protocol, true), (protocol, ask));
        var s = r.Resources[0];
        Assert.Equal(("Sap", "", MemberKind.Regrows, 30f, true, 5L, 6L, 7L), (s.Item, s.Label, s.Kind, s.RespawnMinutes, s.Picked, s.PickedTime, s.ReadyAt, s.SeenAt));
        Assert.Equal(s.Pos, s.Anchor); // a null anchor travels as the position
        Assert.Equal(new V3(1, 2, 3), s.Pos);
        Assert.Equal(("Tin ore", new V3(9, 8, 7)), (r.Resources[1].Label, r.Resources[1].Anchor.Value));
        var p = Assert.Single(r.Places);
        Assert.Equal(("Camp1", "Camps", "", true, 12f), (p.Location, p.Category, p.Label, p.Interior, p.Radius));
        Assert.Equal((new V3(2, 2, 2), ChestFill.Empty), (r.Chests[0].Pos, r.Chests[0].Fill));
        var g = Assert.Single(r.Gone);
        Assert.Equal(("Tin", new V3(3, 3, 3), 99L), (g.Item, g.Pos, g.At));
    }

    [Fact]
    public void SyncWire_RejectsOtherWorldOrProtocol_ReportingProtocol()
    {
        // An empty batch is enough here, because rejection depends only on the world and protocol
        // in the header.
        var bytes = SyncWire.Write(42, true, new SyncBatch());
        // A world mismatch still reports the current protocol, but the ask flag comes back false
        // and the batch comes back null.
        Assert.False(SyncWire.TryRead(bytes, 43, out int protocol, out bool ask, out var batch));
        Assert.Equal((SyncWire.Protocol, false, null), (protocol, ask, batch));
        // Overwriting the first four bytes with another integer changes the protocol field, so the
        // protocol sits at the very start of the message.
        BitConverter.GetBytes(2).CopyTo(bytes, 0);
        Assert.False(SyncWire.TryRead(bytes, 42, out protocol, out _, out batch));
        Assert.Equal(2, protocol);
        Assert.Null(batch);
    }

    /// <summary>
    /// The split limit counts items across all four lists in the order resources, places, chests,
    /// gone; for example, three resources and one place with a limit of two give "RR" and "RP".
    /// </summary>
    [Theory]
    [InlineData(3, 1, 0, 0, 2, "RR|RP")]
    [InlineData(0, 0, 0, 0, 5, "")]
    [InlineData(1, 1, 1, 2, 2, "RP|CG|G")]
    public void SyncBatch_Split_CountsAcrossAllFourLists(int r, int p, int c, int g, int max, string shape)
    {
        var b = new SyncBatch();
        for (int i = 0; i < r; i++) b.Resources.Add(new Sighting());
        for (int i = 0; i < p; i++) b.Places.Add(new PlaceSighting());
        for (int i = 0; i < c; i++) b.Chests.Add(new ChestSighting());
        for (int i = 0; i < g; i++) b.Gone.Add(new GoneNode("x", default, 0));
        var parts = b.Split(max);
        Assert.Equal(shape, string.Join("|", parts.Select(x => new string('R', x.Resources.Count) + new string('P', x.Places.Count)
            + new string('C', x.Chests.Count) + new string('G', x.Gone.Count))));
        Assert.Equal(r + p + c + g, parts.Sum(x => x.Resources.Count + x.Places.Count + x.Chests.Count + x.Gone.Count));
    }

    /// <summary>
    /// Consecutive indices merge into one run, but a repeated index starts a new run; for example,
    /// {3, 3, 4} gives 3+1 and then 3+2.
    /// </summary>
    [Theory]
    [InlineData(new[] { 3, 4, 5, 9 }, "3+3 9+1")]
    [InlineData(new[] { 3, 3, 4 }, "3+1 3+2")]
    [InlineData(new int[0], "")]
    public void MapRuns_FromSorted(int[] sorted, string runs)
    {
        Assert.Equal(runs, Runs(MapRuns.FromSorted(sorted)));
    }

    [Theory]
    [InlineData(40, "35+5", null, "35+5")]        // run closed at Length inside a short last word
    [InlineData(64, "30+4", null, "30+4")]        // run across a word boundary
    [InlineData(96, "20+61", null, "20+61")]      // full word inside a run skipped
    [InlineData(32, "0+32", null, "0+32")]        // full last word closed after the loop
    [InlineData(64, "31+1 63+1", null, "31+1 63+1")] // top bits
    [InlineData(64, "0+64", "10+3", "0+10 13+51")]
    [InlineData(70, "0+70", "32+32", "0+32 64+6")]
    [InlineData(10, "", "0+10", "")]
    public void MapRuns_FromBits_WithExclusion(int length, string set, string? exclude, string runs)
    {
        // Expands runs into a BitArray of the test's length, so set and exclude masks can be given
        // as run strings.
        BitArray Bits(string s) { var a = new BitArray(length); foreach (int i in MapRuns.Pixels(ParseRuns(s))) a[i] = true; return a; }
        // Excluded pixels are subtracted; for example, 0+64 minus 10+3 leaves 0+10 and 13+51.
        var got = MapRuns.FromBits(Bits(set), exclude == null ? null : Bits(exclude));
        Assert.Equal(runs, Runs(got));
    }

    [Theory]
    [InlineData("0+1 2+1 4+1", "0+1 2+1", 4, "2/0 1/1 0/1")] // walked first; seen gets what is left
    [InlineData("0+1 200+1", "", 4, "1/0 1/0")]             // gap 199 costs 2 bytes, over the 2 left
    [InlineData("100+30 140+1", "", 4, "2/0")]            // gap from the previous run's end
    [InlineData("", "", 4, "0/0")]
    public void MapWire_WriteParts_FillsBudgetWithWholeRuns(string walked, string seen, int budget, string shape)
    {
        // The budget limits how many runs fit in each part; runs are never cut, so a run that does
        // not fit starts the next part.
        var parts = MapWire.WriteParts(1, MapKind.Delta, true, false, 64, ParseRuns(walked), ParseRuns(seen), budget);
        var msgs = parts.Select(p => { Assert.True(MapWire.TryRead(p, 1, out _, out var m)); return m; }).ToList();
        Assert.Equal(shape, string.Join(" ", msgs.Select(m => $"{m.Walked.Count}/{m.Seen.Count}")));
        // Only the first part carries the ask-back request, so a reply is asked for once per batch
        // rather than once per part.
        Assert.Equal(msgs.Select((m, i) => i == 0), msgs.Select(m => m.AskBack));
    }

    [Fact]
    public void MapWire_RoundTripsAcrossParts()
    {
        // Starts offset by i % 7 and lengths up to 300 give gaps and lengths of varied size, and
        // 700 runs against a budget of 500 force more than two parts.
        var walked = Enumerable.Range(0, 400).Select(i => new MapRun(i * 1000 + i % 7, i % 300 + 1)).ToList();
        var seen = Enumerable.Range(0, 300).Select(i => new MapRun(i * 40, 3)).ToList();
        var parts = MapWire.WriteParts(9, MapKind.Full, true, true, 2048, walked, seen, 500);
        Assert.True(parts.Count > 2);
        var msgs = parts.Select(p => { Assert.True(MapWire.TryRead(p, 9, out int pr, out var m)); Assert.Equal(MapWire.Protocol, pr); return m; }).ToList();
        Assert.All(msgs, m => Assert.Equal((MapKind.Full, true, 2048), (m.Kind, m.FromServer, m.Size)));
        // Joining the parts' runs in order must give back the input lists exactly, so parts keep
        // run order.
        Assert.Equal(Runs(walked), Runs(msgs.SelectMany(m => m.Walked)));
        Assert.Equal(Runs(seen), Runs(msgs.SelectMany(m => m.Seen)));
    }

    [Fact]
    public void MapWire_RejectsOtherWorldOrProtocol_ReportingProtocol()
    {
        // The budget is left out here, so the single run fits in the first part.
        var bytes = MapWire.WriteParts(9, MapKind.Full, false, false, 8, new[] { new MapRun(0, 1) }, new MapRun[0])[0];
        Assert.False(MapWire.TryRead(bytes, 10, out int protocol, out var msg));
        Assert.Equal((MapWire.Protocol, null), (protocol, msg));
        BitConverter.GetBytes(5).CopyTo(bytes, 0);
        Assert.False(MapWire.TryRead(bytes, 9, out protocol, out msg));
        Assert.Equal(5, protocol);
    }

    /// <summary>
    /// Builds the compressed input that ExploredMask.Read takes: an int 3, the cell count, then one
    /// byte per cell.
    /// </summary>
    static byte[] Gz(int area, byte[] raw)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(new GZipStream(ms, CompressionMode.Compress))) { w.Write(3); w.Write(area); w.Write(raw); }
        return ms.ToArray();
    }

    /// <summary>
    /// The area must be a nonzero perfect square whose cell count fills whole bytes, and the
    /// payload must hold one byte per cell; on rejection Read returns null and sets size to 0.
    /// </summary>
    [Theory]
    [InlineData(100, 100)] // square, not whole bytes
    [InlineData(72, 72)]   // not square
    [InlineData(0, 0)]
    [InlineData(64, 63)]   // short payload
    public void ExploredMask_Read_RejectsBadAreaOrShortPayload(int area, int bytes)
    {
        Assert.Null(ExploredMask.Read(Gz(area, new byte[bytes]), out int size));
        Assert.Equal(0, size);
    }

    [Fact]
    public void ExploredMask_Read_PacksOneBitPerCell()
    {
        var raw = new byte[64];
        // Any nonzero cell counts as explored, and bits fill from the low end: cell 10 is bit 2 of
        // byte 1, which is 4, and cell 63 is the top bit of byte 7.
        raw[10] = 1; raw[63] = 200;
        var bits = ExploredMask.Read(Gz(64, raw), out int size);
        // The reported size is the side of the square, so an area of 64 gives 8.
        Assert.Equal(8, size);
        Assert.Equal(new byte[] { 0, 4, 0, 0, 0, 0, 0, 0x80 }, bits);
    }

    [Fact]
    public void ExploredMask_Or_UnitesIntoFirst()
    {
        var bits = new byte[] { 1, 0 };
        var other = new byte[] { 2, 4, 8 };
        // Only the first array's length is used and changed: {1, 0} with {2, 4, 8} becomes {3, 4},
        // the extra 8 is ignored, and the second array is left as it was.
        ExploredMask.Or(bits, other);
        Assert.Equal(new byte[] { 3, 4 }, bits);
        Assert.Equal(new byte[] { 2, 4, 8 }, other);
    }

    [Fact]
    public void ExploredMask_Write_LaysHeaderAndLeavesStreamOpen()
    {
        var ms = new MemoryStream();
        // Write compresses into the caller's stream and leaves it open, so the test can rewind it
        // and read the output back.
        ExploredMask.Write(ms, 8, 12f, new byte[] { 0xAA, 0x55 });
        Assert.True(ms.CanWrite);
        ms.Position = 0;
        using var r = new BinaryReader(new GZipStream(ms, CompressionMode.Decompress));
        Assert.Equal("RPEX", new string(r.ReadChars(4)));
        Assert.Equal((ExploredMask.FileVersion, 8, 12f), (r.ReadInt32(), r.ReadInt32(), r.ReadSingle()));
        // Asking for ten bytes but getting only the two mask bytes shows that nothing follows the
        // mask after the RPEX tag, version, size and float header.
        Assert.Equal(new byte[] { 0xAA, 0x55 }, r.ReadBytes(10));
    }
}
