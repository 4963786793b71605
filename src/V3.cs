/*
 * A float position with two distances: DistanceXZ ignores height and Distance uses all three axes.
 */
using System;

namespace ResourcePins
{
    [Serializable]
    public struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// (0,5,0) to (3,-7,4) gives sqrt(9 + 16) = 5.
        /// </summary>
        public static float DistanceXZ(V3 a, V3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static float Distance(V3 a, V3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
