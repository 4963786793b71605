/*
 * Converts a SyncBatch to bytes and back with BinaryWriter and BinaryReader, after a header of
 * protocol number, world id and an askBack flag. Write and TryRead must list the same fields in
 * the same order. Each section is a count followed by that many records: resources, then places,
 * then chests, then gone nodes. TryRead stops after the header and returns false when the protocol
 * or the world differs, so such messages are dropped.
 */
using System.IO;

namespace ResourcePins
{
    /// <summary>Hand-rolled so the message format is ours to define: a field added here costs one
    /// line and cannot fall out of step with a class elsewhere.</summary>
    public static class SyncWire
    {
        /// <summary>
        /// Must change whenever the field list changes, because TryRead rejects any other number.
        /// </summary>
        public const int Protocol = 3;

        public static byte[] Write(long world, bool askBack, SyncBatch b)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                w.Write(Protocol);
                w.Write(world);
                w.Write(askBack);
                w.Write(b.Resources.Count);
                foreach (var r in b.Resources)
                {
                    w.Write(r.Item);
                    // BinaryWriter.Write(string) throws on null, so a missing label goes out as ""
                    // and comes back as "" rather than null.
                    w.Write(r.Label ?? "");
                    w.Write((int)r.Kind);
                    w.Write(r.RespawnMinutes);
                    WritePos(w, r.Pos);
                    // A missing anchor is sent as the position itself, so the reader always gets a
                    // concrete anchor.
                    WritePos(w, r.Anchor ?? r.Pos);
                    w.Write(r.Picked);
                    w.Write(r.PickedTime);
                    w.Write(r.ReadyAt);
                    w.Write(r.SeenAt);
                }
                w.Write(b.Places.Count);
                foreach (var p in b.Places)
                {
                    w.Write(p.Location);
                    w.Write(p.Category);
                    w.Write(p.Label ?? "");
                    WritePos(w, p.Pos);
                    w.Write(p.Interior);
                    w.Write(p.Radius);
                }
                w.Write(b.Chests.Count);
                foreach (var c in b.Chests)
                {
                    WritePos(w, c.Pos);
                    w.Write((int)c.Fill);
                }
                w.Write(b.Gone.Count);
                foreach (var g in b.Gone)
                {
                    w.Write(g.Item);
                    WritePos(w, g.Pos);
                    w.Write(g.At);
                }
            }
            return stream.ToArray();
        }

        public static bool TryRead(byte[] data, long world, out int protocol, out bool askBack, out SyncBatch batch)
        {
            askBack = false;
            batch = null;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                // protocol is an out value so the caller can see the sender's number even when the
                // read fails.
                protocol = r.ReadInt32();
                // The world id is read only when the protocol matches. A truncated message throws
                // EndOfStreamException from the reader rather than returning false.
                if (protocol != Protocol || r.ReadInt64() != world)
                    return false;
                askBack = r.ReadBoolean();
                var b = new SyncBatch();
                int n = r.ReadInt32();
                // Object initializers run in the order written, so these reads follow the same
                // field order Write used.
                for (int i = 0; i < n; i++)
                    b.Resources.Add(new Sighting
                    {
                        Item = r.ReadString(),
                        Label = r.ReadString(),
                        Kind = (MemberKind)r.ReadInt32(),
                        RespawnMinutes = r.ReadSingle(),
                        Pos = ReadPos(r),
                        Anchor = ReadPos(r),
                        Picked = r.ReadBoolean(),
                        PickedTime = r.ReadInt64(),
                        ReadyAt = r.ReadInt64(),
                        SeenAt = r.ReadInt64(),
                    });
                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    b.Places.Add(new PlaceSighting
                    {
                        Location = r.ReadString(),
                        Category = r.ReadString(),
                        Label = r.ReadString(),
                        Pos = ReadPos(r),
                        Interior = r.ReadBoolean(),
                        Radius = r.ReadSingle(),
                    });
                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    b.Chests.Add(new ChestSighting { Pos = ReadPos(r), Fill = (ChestFill)r.ReadInt32() });
                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    b.Gone.Add(new GoneNode(r.ReadString(), ReadPos(r), r.ReadInt64()));
                batch = b;
                return true;
            }
        }

        /// <summary>
        /// A position is three floats, X then Y then Z, 12 bytes in all.
        /// </summary>
        static void WritePos(BinaryWriter w, V3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        static V3 ReadPos(BinaryReader r) => new V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
