/*
 * Converts the explored mask between a gzip payload of one byte per cell and a packed array of one
 * bit per cell, and writes packed bits behind a header.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ResourcePins
{
    // The explored mask: which cells of the map the player has uncovered.
    // The codec only.
    static class ExploredMask
    {
        internal const int FileVersion = 1;
        internal const float PixelSize = 12f;

        // Null when the header disagrees with the payload.
        internal static byte[] Read(byte[] tableData, out int size)
        {
            size = 0;
            using var reader = new BinaryReader(new GZipStream(new MemoryStream(tableData), CompressionMode.Decompress));
            reader.ReadInt32(); // version
            var area = reader.ReadInt32();
            // Example: an area of 4096 gives side 64 and 512 bytes of bits; an area of 100 is
            // square but not a multiple of 8, so it is rejected.
            var side = (int)Math.Round(Math.Sqrt(area));
            // The area must be a square and a whole number of bytes of bits.
            if (area <= 0 || side * side != area || area % 8 != 0) return null;

            // A short payload yields fewer bytes than asked for, which is caught here.
            var raw = reader.ReadBytes(area);
            if (raw.Length != area) return null;

            var bits = new byte[area / 8];
            // Cell i goes to byte i >> 3, bit i & 7: cell 10 sets bit 2 of byte 1.
            for (var i = 0; i < area; i++)
                if (raw[i] != 0)
                    bits[i >> 3] |= (byte)(1 << (i & 7));

            size = side;
            return bits;
        }

        internal static void Or(byte[] bits, byte[] other)
        {
            // `other` must be at least as long as `bits`; the union is written into `bits`.
            for (var i = 0; i < bits.Length; i++) bits[i] |= other[i];
        }

        // A gzip stream with a format of its own: a magic, the version, the
        // size, the pixel size and the bits.
        internal static void Write(Stream output, int size, float pixelSize, byte[] bits)
        {
            // The final true leaves `output` open after the gzip stream is disposed.
            using var gzip = new GZipStream(output, CompressionMode.Compress, true);
            using var writer = new BinaryWriter(gzip);

            writer.Write(new[] { (byte)'R', (byte)'P', (byte)'E', (byte)'X' });
            writer.Write(FileVersion);
            writer.Write(size);
            writer.Write(pixelSize);
            writer.Write(bits);
        }
    }
}
