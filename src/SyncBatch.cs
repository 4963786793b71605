/*
 * Gathers resource, place, chest and gone sightings bound for the server, and Split cuts a large
 * batch into smaller ones using one item count shared across the four lists.
 */
using System.Collections.Generic;

namespace ResourcePins
{
    /// <summary>A group of sightings to tell the server about.</summary>
    public sealed class SyncBatch
    {
        public List<Sighting> Resources = new List<Sighting>();
        public List<PlaceSighting> Places = new List<PlaceSighting>();
        public List<ChestSighting> Chests = new List<ChestSighting>();
        public List<GoneNode> Gone = new List<GoneNode>();

        public bool IsEmpty => Resources.Count == 0 && Places.Count == 0 && Chests.Count == 0 && Gone.Count == 0;

        /// <summary>The batch carved into packages of at most <paramref name="maxItems"/> sightings,
        /// counted across all four lists.</summary>
        public List<SyncBatch> Split(int maxItems)
        {
            // Starting with one part means the result is never empty, even for an empty batch.
            var parts = new List<SyncBatch> { new SyncBatch() };
            int count = 0;

            SyncBatch Part()
            {
                // While count++ < maxItems the current part fills; the call that would go past it
                // starts a new part with count 1. With maxItems 2, three resources and a place
                // give parts [R, R] and [R, P].
                if (count++ < maxItems) return parts[parts.Count - 1];
                count = 1;
                parts.Add(new SyncBatch());
                return parts[parts.Count - 1];
            }

            foreach (var s in Resources) Part().Resources.Add(s);
            foreach (var p in Places) Part().Places.Add(p);
            foreach (var c in Chests) Part().Chests.Add(c);
            foreach (var g in Gone) Part().Gone.Add(g);

            return parts;
        }
    }
}
