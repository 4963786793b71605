/*
 * Counts pin events by event kind, subject and place flag, then Show turns each count into one
 * top-left HUD message with the item's display name and icon. Text does two jobs: it decides from
 * the settings whether an event kind is switched on, and it builds the English or Spanish wording.
 * Mute makes the next Show drop its batch.
 */
using System.Collections.Generic;

namespace ResourcePins
{
    /// <summary>
    /// One message per batch of changes, not one per sighting: coming back to your base
    /// means a page of chests.
    /// </summary>
    internal static class Notices
    {
        static readonly Dictionary<(string Event, string Name, bool Place), int> _pending = new Dictionary<(string, string, bool), int>();
        static bool _muted;

        internal static void Mute() { _muted = true; }

        internal static void Event(string evt, PinRecord pin, string detail)
        {
            // Text returns null for a switched-off or unknown event, so such events are never
            // counted; the name plays no part in that check.
            if (Text(evt, "", pin.IsPlace) == null) return;
            // Places group by label and resources by item, so three picks of the same item make
            // one entry with count 3.
            var key = (evt, pin.IsPlace ? pin.Label : pin.Item, pin.IsPlace);
            _pending.TryGetValue(key, out int n);
            _pending[key] = n + 1;
        }

        internal static void Show()
        {
            // A mute or a missing HUD discards the whole batch and clears the mute, so Mute
            // affects one Show call only.
            if (_muted || MessageHud.instance == null)
            {
                _muted = false;
                _pending.Clear();
                return;
            }
            foreach (var batch in _pending)
            {
                // Only resource entries look up an item prefab; when one is found, its shared name
                // and icon replace the raw item key.
                var prefab = !batch.Key.Place && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(batch.Key.Name) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                string subject = drop != null ? drop.m_itemData.m_shared.m_name : batch.Key.Name;
                var icon = drop != null ? drop.m_itemData.GetIcon() : null;
                // A single event passes 0 as the amount, and larger batches pass their count.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Text(batch.Key.Event, subject, batch.Key.Place), batch.Value > 1 ? batch.Value : 0, icon);
            }
            _pending.Clear();
        }

        static string Text(string evt, string name, bool place)
        {
            switch (evt)
            {
                case "add":
                    if (place) return Plugin.NotifyPlaces.Value ? Lang.T("Pin: " + name, "Marcador: " + name) : null;
                    return Plugin.NotifyAdded.Value ? Lang.T("Pin: " + name, "Marcador: " + name) : null;
                case "check":
                    if (place) return Plugin.NotifyPlaces.Value ? Lang.T(name + ": looted", name + ": saqueado") : null;
                    return Plugin.NotifyRegrow.Value ? Lang.T(name + ": picked", name + ": recolectado") : null;
                case "remove": return !place && Plugin.NotifyRemoved.Value ? Lang.T("Pin removed: " + name, "Marcador eliminado: " + name) : null;
                case "uncheck": return !place && Plugin.NotifyRegrow.Value ? Lang.T(name + ": ready", name + ": listo") : null;
            }
            return null;
        }
    }
}
