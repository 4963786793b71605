/*
 * Describes the saved pin registry: a world's pins with their resources and chests, spots a player
 * ignored, and resources recorded as gone. Every type is marked Serializable. Fields marked
 * NonSerialized carry live presence and the map pin handle, not saved state.
 */
using System;
using System.Collections.Generic;

namespace ResourcePins
{
    /// <summary>A position a player ignored. Remembered so the same
    /// resource there is not asked about again.</summary>
    [Serializable]
    public struct Spot
    {
        public string Item;
        public V3 Pos;
        public Spot(string item, V3 pos) { Item = item; Pos = pos; }
    }

    /// <summary>One resource inside a pin.</summary>
    [Serializable]
    public sealed class Member
    {
        public V3 Pos;
        public MemberKind Kind;
        /// <summary>0 = harvestable now; otherwise the UTC ticks when it regrows.</summary>
        public long ReadyAt;
        public bool Unknown;
        /// <summary>Last time it was seen, in UTC ticks.</summary>
        public long SeenAt;
        /// <summary>Not being sighted right now — runtime only, never saved.</summary>
        [NonSerialized] public bool Absent;
        /// <summary>When it went away. Runtime only, never saved.</summary>
        [NonSerialized] public float AbsentSince;
    }

    /// <summary>One chest inside a pin.</summary>
    [Serializable]
    public sealed class ChestState
    {
        public V3 Pos;
        public bool Empty;
        /// <summary>Runtime only, never saved.</summary>
        [NonSerialized] public bool Absent;
        /// <summary>When it went. Runtime only, never saved.</summary>
        [NonSerialized] public float AbsentSince;
    }

    [Serializable]
    public sealed class PinRecord
    {
        public string Item;
        public int Type;
        public V3 Anchor;
        public bool AppliedChecked;
        public List<Member> Members = new List<Member>();
        /// <summary>Chests gathered into this pin.</summary>
        public List<ChestState> Chests = new List<ChestState>();

        /// <summary>Named place pin. A nonempty <see cref="Category"/> is what identifies a place.</summary>
        public string Category;
        /// <summary>
        /// IsPlace depends on Category alone, so a record with a null or empty Category counts as a
        /// resource pin whatever Label, Interior or Radius hold.
        /// </summary>
        public string Label;
        public bool Interior;
        public float Radius;

        /// <summary>A named place.</summary>
        public bool IsPlace => !string.IsNullOrEmpty(Category);

        /// <summary>The map pin this record reports through. Runtime only, never saved.</summary>
        [NonSerialized] public object Handle;
        /// <summary>
        /// These two fields mirror the runtime Absent and AbsentSince of Member and ChestState at
        /// the level of the whole pin.
        /// </summary>
        [NonSerialized] public bool Absent;
        [NonSerialized] public float AbsentSince;
    }

    [Serializable]
    public sealed class GoneNode
    {
        public string Item;
        public V3 Pos;
        public long At;
        public GoneNode(string item, V3 pos, long at) { Item = item; Pos = pos; At = at; }
    }

    [Serializable]
    public sealed class RegistryData
    {
        /// <summary>
        /// CurrentVersion is layout number 3; Version holds the number a saved registry carries.
        /// </summary>
        public const int CurrentVersion = 3;
        public int Version;
        /// <summary>
        /// WorldUid ties the stored pins to one world.
        /// </summary>
        public long WorldUid;
        public List<PinRecord> Pins = new List<PinRecord>();
        public List<Spot> Ignored = new List<Spot>();
        public List<GoneNode> Gone = new List<GoneNode>();
    }
}
