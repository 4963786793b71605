/*
 * Defines the run-length form that explored pixels travel in. A run is a start index and a length
 * in the index order MapSync uses, y*size+x. MapRuns builds runs from sorted index lists or bit
 * arrays and expands them back into indices, and MapMessage holds one map message's fields.
 */
using System.Collections;
using System.Collections.Generic;

namespace ResourcePins;

// A run of pixels in the map's own order.
public readonly struct MapRun
{
    public readonly int Start;
    public readonly int Length;

    public MapRun(int start, int length)
    {
        Start = start;
        Length = length;
    }
}

public static class MapRuns
{
    // Runs of consecutive numbers.
    public static List<MapRun> FromSorted(IList<int> sorted)
    {
        // [3,4,5,9] gives (3,3) and (9,1). A repeated index starts a new overlapping run, so
        // [3,3,4] gives (3,1) and (3,2). An empty list gives no runs.
        var runs = new List<MapRun>();
        for (var i = 0; i < sorted.Count;)
        {
            var start = sorted[i];
            var next = start + 1;
            for (i++; i < sorted.Count && sorted[i] == next; next++, i++) { }
            runs.Add(new MapRun(start, next - start));
        }
        return runs;
    }

    // The bits that are set, except those the exclusion covers.
    public static List<MapRun> FromBits(BitArray bits, BitArray exclude = null)
    {
        // BitArray.CopyTo packs bit i into word i/32 at bit i%32, so masking with the inverted
        // exclusion words clears the excluded bits 32 at a time.
        var words = new int[(bits.Length + 31) / 32];
        bits.CopyTo(words, 0);
        if (exclude != null)
        {
            var cleared = new int[words.Length];
            exclude.CopyTo(cleared, 0);
            for (var i = 0; i < words.Length; i++) words[i] &= ~cleared[i];
        }
        var runs = new List<MapRun>();
        var start = -1;
        for (var w = 0; w < words.Length; w++)
        {
            var word = words[w];
            // Whole words are skipped when they can neither start nor end a run: all clear outside
            // a run, or all set (-1) inside one.
            if (word == 0 && start < 0) continue;
            if (word == -1 && start >= 0) continue;
            for (var b = 0; b < 32; b++)
            {
                var index = w * 32 + b;
                // Bits past Length in the last word count as clear, which closes a run at Length.
                var set = index < bits.Length && (word & 1 << b) != 0;
                if (set && start < 0) start = index;
                else if (!set && start >= 0)
                {
                    runs.Add(new MapRun(start, index - start));
                    start = -1;
                }
            }
        }
        // Reached only when the last word is full and its top bit is set; shorter final words
        // close their run inside the loop.
        if (start >= 0) runs.Add(new MapRun(start, bits.Length - start));
        return runs;
    }

    // Every pixel index a set of runs covers, in order.
    public static IEnumerable<int> Pixels(IEnumerable<MapRun> runs)
    {
        foreach (var run in runs)
            for (var i = 0; i < run.Length; i++)
                yield return run.Start + i;
    }
}

public sealed class MapMessage
{
    public MapKind Kind;
    public bool AskBack;
    public bool FromServer;
    public int Size;
    public List<MapRun> Walked = new();
    public List<MapRun> Seen = new();
}
