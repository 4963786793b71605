/*
 * Implements IPinMap with no effect, so pin code can run unchanged where no map exists.
 */
using System.Collections.Generic;

namespace ResourcePins
{
    /// <summary>
    /// The placeholder for Valheim's map where there is none: every call does nothing.
    /// </summary>
    public sealed class NoMap : IPinMap
    {
        /// <summary>
        /// Returns a fresh object, not null, so a record still gets a handle; the lookups below
        /// find nothing.
        /// </summary>
        public object Add(V3 pos, int type, string name) => new object();
        public void Remove(object pin) { }
        public void SetChecked(object pin, bool value) { }
        public void Rename(object pin, string name) { }
        public bool HasPinNear(V3 pos, int type) => false;
        public IEnumerable<object> PinsNear(V3 pos, float distance) => System.Linq.Enumerable.Empty<object>();
        public object FindOwn(V3 pos, int type, string name) => null;
    }
}
