/*
 * Buckets values by item and by half-metre grid cells on X and Z, so Find checks only nine cells
 * around a position. Height plays no part.
 */
using System;
using System.Collections.Generic;

namespace ResourcePins
{
    /// <summary>
    /// Cell index over one item's spots: a sighting finds a same-place entry without a
    /// linear scan of everything in the world. Cells are 0.5 m, the match distance, so a
    /// cell and its eight neighbours always cover it.
    /// </summary>
    internal sealed class SpotIndex<T> where T : class
    {
        const float Cell = 0.5f;
        readonly Dictionary<(string, int, int), List<(V3 Pos, T Value)>> _cells =
            new Dictionary<(string, int, int), List<(V3, T)>>();

        public void Add(string item, V3 pos, T value)
        {
            var key = Key(item, pos);
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<(V3, T)>();
            list.Add((pos, value));
        }

        public void Remove(string item, V3 pos, T value)
        {
            // Only the cell of the given pos is searched, so pos must be the one the value was
            // added with; values match by reference.
            if (_cells.TryGetValue(Key(item, pos), out var list)) list.RemoveAll(e => e.Value == value);
        }

        public T Find(string item, V3 pos)
        {
            // X 1.2 falls in cell floor(2.4) = 2, which covers 1.0 to 1.5, so anything within 0.5
            // lies at most one cell away.
            var (_, cx, cz) = Key(item, pos);
            // The first entry closer than 0.5 on XZ is returned, which need not be the nearest
            // one.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (_cells.TryGetValue((item, cx + dx, cz + dz), out var list))
                        foreach (var (p, v) in list)
                            if (V3.DistanceXZ(p, pos) < Cell) return v;
            return null;
        }

        public void Clear() => _cells.Clear();

        static (string, int, int) Key(string item, V3 pos) =>
            (item, (int)Math.Floor(pos.X / Cell), (int)Math.Floor(pos.Z / Cell));
    }
}
