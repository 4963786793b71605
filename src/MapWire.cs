/*
 * Encodes a map's walked and seen runs into small binary messages and reads them back. WriteParts
 * passes both run lists to Take, which deals whole runs into each part until a byte budget runs
 * out. Write then lays a plain header (protocol, world, kind, flags, size) followed by a
 * deflate-compressed body, which WriteRuns fills with varint run counts, gaps and lengths. TryRead
 * checks protocol and world from the header, then ReadRuns inflates the body into the message's
 * lists. Take and WriteRuns must measure runs the same way, because Take's budget predicts what
 * WriteRuns will emit.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ResourcePins
{
    public static class MapWire
    {
        /// <summary>Wire layout version, first four bytes of every message.</summary>
        public const int Protocol = 1;

        /// <summary>Largest run payload a single part carries.</summary>
        public const int PartBytes = 9000;

        /// <summary>Splits a map into pieces that each fit in an RPC package. Runs are laid
        /// in order; only the first part asks for a reply.</summary>
        public static List<byte[]> WriteParts(long world, MapKind kind, bool askBack, bool fromServer, int size, IList<MapRun> walked, IList<MapRun> seen, int partBytes = PartBytes)
        {
            var parts = new List<byte[]>();
            // w and s are cursors into walked and seen; they carry over from part to part, so runs
            // go out in order across the parts.
            int w = 0, s = 0;
            // A do-while always yields at least one part, so an empty map still sends one message
            // with its header.
            do
            {
                // Walked runs are taken first and seen runs get only the budget they leave; the
                // budget counts run bytes before compression, not the header or the two count
                // prefixes.
                var budget = partBytes;
                var wk = Take(walked, ref w, ref budget);
                var sn = Take(seen, ref s, ref budget);
                // parts.Count == 0 holds only while the first part is built, so later parts never
                // ask for a reply.
                parts.Add(Write(world, kind, askBack && parts.Count == 0, fromServer, size, wk, sn));
            } while (w < walked.Count || s < seen.Count);
            return parts;
        }

        /// <summary>Parses a wire message. A message from another world or with an unknown
        /// protocol comes back false.</summary>
        public static bool TryRead(byte[] data, long world, out int protocol, out MapMessage message)
        {
            message = null;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                protocol = r.ReadInt32();
                // protocol is already set when the world check fails, so a caller can tell a
                // version mismatch from a message for another world.
                if (protocol != Protocol || r.ReadInt64() != world)
                    return false;
                var msg = new MapMessage { Kind = (MapKind)r.ReadByte(), AskBack = r.ReadBoolean(), FromServer = r.ReadBoolean(), Size = r.ReadInt32() };
                // leaveOpen is true because the outer reader owns the stream and disposes it.
                using (var gz = new BinaryReader(new DeflateStream(r.BaseStream, CompressionMode.Decompress, true)))
                {
                    ReadRuns(gz, msg.Walked);
                    ReadRuns(gz, msg.Seen);
                }
                message = msg;
                return true;
            }
        }

        /// <summary>Whole runs only: a run never spans two parts.</summary>
        private static List<MapRun> Take(IList<MapRun> runs, ref int index, ref int budget)
        {
            var taken = new List<MapRun>();
            int laid = 0;
            while (index < runs.Count)
            {
                var run = runs[index];
                // laid restarts at 0 for each part, just as WriteRuns restarts it per message, so
                // this cost is exactly the bytes WriteRuns will write for the run.
                int cost = VarLength(run.Start - laid) + VarLength(run.Length - 1);
                if (cost > budget) break;
                budget -= cost; taken.Add(run); laid = run.Start + run.Length; index++;
            }
            return taken;
        }

        private static byte[] Write(long world, MapKind kind, bool askBack, bool fromServer, int size, List<MapRun> walked, List<MapRun> seen)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Protocol);
                w.Write(world);
                w.Write((byte)kind);
                w.Write(askBack);
                w.Write(fromServer);
                w.Write(size);
                // The header stays uncompressed so TryRead can reject a message before inflating
                // anything; the deflate writer closes before ms.ToArray, so its last block is in
                // the array.
                using (var gz = new BinaryWriter(new DeflateStream(ms, CompressionLevel.Optimal, true)))
                {
                    WriteRuns(gz, walked);
                    WriteRuns(gz, seen);
                }
            }
            return ms.ToArray();
        }

        private static void WriteRuns(BinaryWriter w, List<MapRun> runs)
        {
            WriteVar(w, runs.Count);
            int laid = 0;
            foreach (var run in runs)
            {
                // Gaps, not absolute starts: runs (10,5) then (20,3) write 10,4 then 5,2, since
                // the second gap is 20 - 15. Lengths are stored minus one, so a run is at least
                // one long.
                WriteVar(w, run.Start - laid);
                WriteVar(w, run.Length - 1);
                laid = run.Start + run.Length;
            }
        }

        private static void ReadRuns(BinaryReader r, List<MapRun> runs)
        {
            int laid = 0;
            for (int n = ReadVar(r); n > 0; n--)
            {
                // The same example read back: start 10, length 5, laid 15; then start 15 + 5 = 20,
                // length 3.
                int start = laid + ReadVar(r), length = ReadVar(r) + 1;
                runs.Add(new MapRun(start, length));
                laid = start + length;
            }
        }

        /// <summary>Seven bits a byte, low first.</summary>
        private static void WriteVar(BinaryWriter w, int value)
        {
            // 300 is written as 0xAC then 0x02: the low seven bits, 44, with the continuation bit
            // set, then 2. A negative value goes out as its unsigned bit pattern, five bytes.
            uint v = (uint)value;
            for (; v >= 128; v >>= 7) w.Write((byte)(v | 128));
            w.Write((byte)v);
        }

        private static int ReadVar(BinaryReader r)
        {
            int value = 0;
            // Five bytes at most, with shifts 0 to 28; a fifth byte still flagged as continuing
            // throws.
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (b & 127) << shift;
                if (b < 128) return value;
            }
            throw new InvalidDataException("Bad varint in a map message.");
        }

        private static int VarLength(int value)
        {
            int n = 1;
            // Counts the bytes WriteVar would emit: 300 gives 2, anything under 128 gives 1.
            for (uint v = (uint)value; v >= 128; v >>= 7) n++;
            return n;
        }
    }
}
