/*
 * What a scan or a peer reports: a resource node, a place or a chest, as SyncWire carries them.
 */
namespace ResourcePins
{
    /// <summary>How much loot a chest or stand still holds.</summary>
    public enum ChestFill
    {
        Unknown,
        Empty,
        Full,
    }

    /// <summary>One resource node seen at one moment.</summary>
    public sealed class Sighting
    {
        public string Item;
        public string Label;
        public MemberKind Kind;
        public float RespawnMinutes;
        public V3 Pos;
        /// <summary>The sender's pin anchor; null means the sighting's own position.</summary>
        public V3? Anchor;
        public bool Picked;
        public long PickedTime;
        public long ReadyAt;
        public long SeenAt;
    }

    /// <summary>One configured location seen at one moment.</summary>
    public sealed class PlaceSighting
    {
        public string Location;
        public string Category;
        public string Label;
        public V3 Pos;
        public bool Interior;
        public float Radius;
    }

    /// <summary>One chest or loot stand seen at one moment.</summary>
    public sealed class ChestSighting
    {
        public V3 Pos;
        public ChestFill Fill;
    }
}
