/*
 * The map the registry draws its pins on, as plain object handles; MapPins is the game's minimap
 * and NoMap stands in where there is none.
 */
using System.Collections.Generic;

namespace ResourcePins
{
    public interface IPinMap
    {
        object Add(V3 pos, int type, string name);
        void Remove(object pin);
        void SetChecked(object pin, bool value);
        void Rename(object pin, string name);
        bool HasPinNear(V3 pos, int type);
        IEnumerable<object> PinsNear(V3 pos, float distance);
        object FindOwn(V3 pos, int type, string name);
    }
}
