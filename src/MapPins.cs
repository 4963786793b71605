/*
 * Adapts the game's minimap to the tracker's pin map. Pins are added, renamed, checked, searched
 * and removed as plain object handles that are really Minimap.PinData. A static flag set around
 * the mod's own removals lets the RemovePin patch tell them apart from removals made by hand.
 * Another patch forwards each loaded minimap to the tracker. A third hides tracked pins from
 * GetSharedMapData by swapping the pin list for the length of the call.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ResourcePins;

// Minimap pins behind the tracker's pin map. Pins this mod removes itself are not reported as removed by hand.
internal sealed class MapPins : IPinMap
{
    /// <summary>
    /// True only while Remove runs; the finally clears it even if RemovePin throws, so a failed
    /// removal cannot silence later hand removals.
    /// </summary>
    private static bool _removingOwn;

    // Minimap.m_pins, shared by the hand-made pins and every pin any other mod put on the map.
    internal static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> All =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    public object Add(V3 pos, int type, string name) =>
        Minimap.instance.AddPin(ToVector(pos), (Minimap.PinType)type, name, true, false, 0L, default(PlatformUserID));

    public void Remove(object pin)
    {
        _removingOwn = true;
        try
        {
            Minimap.instance.RemovePin((Minimap.PinData)pin);
        }
        finally
        {
            _removingOwn = false;
        }
    }

    public void SetChecked(object pin, bool value) => ((Minimap.PinData)pin).m_checked = value;

    public void Rename(object pin, string name)
    {
        var data = (Minimap.PinData)pin;
        data.m_name = name;
        // A pin without a name label keeps only the new m_name, while a shown label gets the
        // localized text at once.
        if (data.m_NamePinData?.PinNameText != null)
            data.m_NamePinData.PinNameText.text = Localization.instance.Localize(name);
    }

    /// <summary>
    /// Matches any pin of the type within 1 unit on the ground plane, including pins this mod does
    /// not track.
    /// </summary>
    public bool HasPinNear(V3 pos, int type)
    {
        var position = ToVector(pos);
        foreach (var pin in All(Minimap.instance))
            if ((int)pin.m_type == type && Utils.DistanceXZ(position, pin.m_pos) < PinRegistry.SimilarPinDistance)
                return true;
        return false;
    }

    public object FindOwn(V3 pos, int type, string name)
    {
        var p = ToVector(pos);
        // Unlike HasPinNear, this also requires owner id 0 and the exact name, and it returns the
        // first match or null.
        return All(Minimap.instance).FirstOrDefault(pin =>
            pin.m_ownerID == 0L && (int)pin.m_type == type && pin.m_name == name &&
            Utils.DistanceXZ(p, pin.m_pos) < PinRegistry.SimilarPinDistance);
    }

    public IEnumerable<object> PinsNear(V3 pos, float distance)
    {
        var p = ToVector(pos);
        // ToList copies the matches, so pins can be removed from the map while the result is being
        // enumerated.
        return All(Minimap.instance).Where(pin => Utils.DistanceXZ(p, pin.m_pos) < distance).ToList();
    }

    internal static V3 ToV3(Vector3 v) => new V3(v.x, v.y, v.z);

    private static Vector3 ToVector(V3 v) => new Vector3(v.X, v.Y, v.Z);

    // Every pin leaving the map passes through RemovePin; only those this mod did not remove itself count
    // as removed by hand.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
    private static class RemovePin
    {
        private static void Prefix(Minimap.PinData pin)
        {
            if (!_removingOwn) Tracker.OnRemovedByHand(pin);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.LoadMapData))]
    private static class LoadMapData
    {
        private static void Postfix(Minimap __instance) => Tracker.OnMapLoaded(__instance);
    }

    // The shared map data leaves this mod's own pins out.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    private static class GetSharedMapData
    {
        private static List<Minimap.PinData> _real;

        // Takes the tracked pins out of the list for the duration of the call.
        private static void Prefix(Minimap __instance)
        {
            _real = null;
            var registry = Tracker.Registry;
            if (registry == null) return;
            var own = new HashSet<object>(registry.Pins.Select(p => p.Handle).Where(h => h != null));
            // Through the ref, the filtered list is written straight into m_pins, so
            // GetSharedMapData sees only the other pins.
            ref var pins = ref All(__instance);
            _real = pins;
            pins = _real.Where(p => !own.Contains(p)).ToList();
        }

        // Puts the full list back afterwards.
        private static void Finalizer(Minimap __instance)
        {
            // _real stays null when there was no registry. A Finalizer runs even if
            // GetSharedMapData throws, so the full list comes back whenever it was swapped.
            if (_real == null) return;
            All(__instance) = _real;
            _real = null;
        }
    }
}
