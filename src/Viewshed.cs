/*
 * Finds the map pixels seen from an eye above the height map: within a range on the ground plane,
 * inside a horizontal view angle centred on the camera's yaw and not hidden behind higher ground.
 * Rays go from the eye's pixel to every pixel on the border of the square that holds the range,
 * and a pixel is seen when it rises at least as steeply from the eye as everything nearer on its
 * ray. Ground below the water level counts as the water surface.
 */
using System;
using System.Collections.Generic;

namespace ResourcePins
{
    // A radial line-of-sight sweep over the minimap's heights.
    internal static class Viewshed
    {
        // Adds to `seen` the index y*size+x of each pixel seen from (x, eyeHeight, z), each once.
        // Yaw 0 looks along +Z and 90 along +X; angleDegrees is the full width of the view.
        internal static void Compute(float[] heights, int size, float pixelSize, float x, float z, float eyeHeight,
            float yawDegrees, float angleDegrees, float range, float waterLevel, List<int> seen)
        {
            var center = size / 2;
            var ex = (int)Math.Round(x / pixelSize + center);
            var ey = (int)Math.Round(z / pixelSize + center);
            if (ex < 0 || ey < 0 || ex >= size || ey >= size) return;
            // The eye's own pixel is always seen.
            seen.Add(ey * size + ex);

            var r = Math.Max(0, (int)(range / pixelSize));
            var side = 2 * r + 1;
            // Pixels already added, indexed within the square around the eye.
            var added = new bool[side * side];
            added[r * side + r] = true;

            // Every border pixel of the square, walked once: each side gives 2r of them.
            for (var b = 0; b < 8 * r; b++)
            {
                var k = b % (2 * r) - r;
                var (dx, dy) = (b / (2 * r)) switch { 0 => (k, -r), 1 => (r, k), 2 => (-k, r), _ => (-r, -k) };
                var maxSlope = float.NegativeInfinity;
                for (var i = 1; i <= r; i++)
                {
                    var ox = (int)Math.Round((double)i * dx / r);
                    var oy = (int)Math.Round((double)i * dy / r);
                    var px = ex + ox;
                    var py = ey + oy;
                    // The map is a square, so a ray that leaves it does not come back.
                    if (px < 0 || py < 0 || px >= size || py >= size) break;

                    var wx = (px - center) * pixelSize - x;
                    var wz = (py - center) * pixelSize - z;
                    var distance = (float)Math.Sqrt(wx * wx + wz * wz);
                    if (distance > range) continue;
                    var slope = (Math.Max(heights[py * size + px], waterLevel) - eyeHeight) / distance;
                    // Pixels outside the view still hide what lies behind them.
                    if (slope >= maxSlope)
                    {
                        maxSlope = slope;
                        var cell = (oy + r) * side + ox + r;
                        if (!added[cell] && InView(wx, wz, yawDegrees, angleDegrees))
                        {
                            added[cell] = true;
                            seen.Add(py * size + px);
                        }
                    }
                }
            }
        }

        // Whether the ground offset (wx, wz) from the eye lies within half the angle of the yaw.
        static bool InView(float wx, float wz, float yawDegrees, float angleDegrees)
        {
            var bearing = Math.Atan2(wx, wz) * 180 / Math.PI;
            // The difference is brought into [-180, 180): bearing 350 against yaw 10 is -20.
            var off = ((bearing - yawDegrees) % 360 + 540) % 360 - 180;
            return Math.Abs(off) <= angleDegrees / 2;
        }
    }
}
