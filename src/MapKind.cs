/*
 * The kind of a map message, one byte on the wire.
 */
namespace ResourcePins
{
    public enum MapKind : byte
    {
        /// <summary>The sender's whole map.</summary>
        Full,
        /// <summary>Pixels newly walked or seen since the last delta.</summary>
        Delta,
        /// <summary>Asks the receiver for its whole map.</summary>
        Request,
        /// <summary>An offer: the sender has a map to give.</summary>
        Here,
    }
}
