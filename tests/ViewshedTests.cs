using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ResourcePins.Tests
{
    public class ViewshedTests
    {
        // A 64x64 map of 1 m pixels; world (0, 0) is pixel (32, 32).
        const int Size = 64;

        static List<int> Look(float[] heights, float x, float z, float eye, float yaw, float water = -100f)
        {
            var seen = new List<int>();
            Viewshed.Compute(heights, Size, 1f, x, z, eye, yaw, 90f, 10f, water, seen);
            return seen;
        }

        static int At(int px, int py) => py * Size + px;

        [Fact]
        public void FlatGroundShowsTheSectorWithinRangeOnly()
        {
            var flat = new float[Size * Size];
            var seen = Look(flat, 0, 0, 2, 90);
            // Looking along +X: every pixel within 10 m and 45° of that axis, plus the eye's own.
            var expected = new List<int>();
            for (var py = 0; py < Size; py++)
                for (var px = 0; px < Size; px++)
                {
                    int dx = px - 32, dy = py - 32;
                    if (dx * dx + dy * dy <= 100 && Math.Abs(dy) <= dx) expected.Add(At(px, py));
                }
            Assert.Equal(expected.Count, seen.Count);
            Assert.Equal(expected.OrderBy(i => i), seen.OrderBy(i => i));

            // At the map's bottom edge looking off it (-Z), only the eye's pixel is left.
            Assert.Equal(new[] { At(10, 0) }, Look(flat, -22, -32, 2, 180));
        }

        [Fact]
        public void HillHidesTheGroundBehindItButNotItsFace()
        {
            var heights = new float[Size * Size];
            for (var px = 0; px < Size; px++) heights[At(px, 37)] = 10;
            var seen = Look(heights, 0, 0, 2, 0);
            Assert.Contains(At(32, 36), seen);
            Assert.Contains(At(32, 37), seen);
            Assert.Contains(At(35, 37), seen);
            Assert.DoesNotContain(At(32, 38), seen);
            Assert.DoesNotContain(At(34, 41), seen);
        }

        [Fact]
        public void GroundUnderWaterIsSeenAsItsSurface()
        {
            // A deep sea floor with a bump 2 m ahead of an eye 40 m up.
            var heights = new float[Size * Size];
            for (var px = 0; px < Size; px++) heights[At(px, 34)] = 35;
            // The floor 6 m out is hidden behind the bump, the water 30 m above it is not.
            Assert.DoesNotContain(At(32, 38), Look(heights, 0, 0, 40, 0));
            Assert.Contains(At(32, 38), Look(heights, 0, 0, 40, 0, water: 30));
        }
    }
}
