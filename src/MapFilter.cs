/*
 * Hides map pins that fail the active filter each time the game refreshes its pins, and keeps
 * hidden pins' name labels off after the game's delayed label activation turns them back on.
 * `Select` stores the filter key in `_current`, forces an immediate pin update and tells the
 * panel, while the update's postfix also refreshes the large-map panel. Per-item biomes are cached
 * behind a signature of the pin list, and each pin's biome is looked up once. Option keys are
 * turned here into the names the panel and legend show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ResourcePins
{
    static class MapFilter
    {
        /// <summary>
        /// Calls the game's pin update directly; `Select` uses it so a new filter applies at once
        /// rather than on the next refresh.
        /// </summary>
        static readonly Action<Minimap> UpdatePinsNow = AccessTools.MethodDelegate<Action<Minimap>>(
            AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdatePins)));

        /// <summary>
        /// The active filter key; empty means no filter, so every pin is shown.
        /// </summary>
        static string _current = "";
        /// <summary>
        /// Set by `Select` so the next update runs one full pass even for the empty key, which
        /// turns previously hidden pins back on.
        /// </summary>
        static bool _changed;

        // Cached per pin: a pin's biome is looked up once.
        static readonly ConditionalWeakTable<PinRecord, string> PinBiomes = new();
        static IReadOnlyDictionary<string, string> _itemBiomes = new Dictionary<string, string>();

        /// <summary>
        /// The biome at the pin's anchor, from the world generator, stored in the weak table so the
        /// entry goes away with the pin.
        /// </summary>
        static string BiomeOf(PinRecord pin)
        {
            if (PinBiomes.TryGetValue(pin, out var cached))
                return cached;

            var anchor = pin.Anchor;
            var biome = WorldGenerator.instance.GetBiome(new Vector3(anchor.X, anchor.Y, anchor.Z)).ToString();
            PinBiomes.Add(pin, biome);
            return biome;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        static class UpdatePins
        {
            [HarmonyPostfix]
            static void Apply(Minimap __instance)
            {
                var registry = Tracker.Registry;
                if (registry == null) return;

                // The panel lives on the large map only; the small map skips it but is still
                // filtered below.
                if (__instance.m_mode == Minimap.MapMode.Large)
                    FilterPanel.Refresh(registry, _current);

                // No filter and nothing pending: every pin is left as the game drew it.
                if (_current.Length == 0 && !_changed) return;
                _changed = false;

                var biomes = ItemBiomes(registry);
                foreach (var pin in registry.Pins)
                {
                    if (!(pin.Handle is Minimap.PinData pinData)) continue;

                    var filtered = PinFilter.Hidden(pin, _current, biomes);
                    var wasHidden = pinData.m_uiElement != null && !pinData.m_uiElement.gameObject.activeSelf;

                    // Only at the transition.
                    if (pinData.m_uiElement != null && pinData.m_uiElement.gameObject.activeSelf == filtered)
                        pinData.m_uiElement.gameObject.SetActive(!filtered);

                    // The name of a hidden pin stays hidden too, and comes back with its pin.
                    if ((filtered || wasHidden) && pinData.m_NamePinData?.PinNameGameObject != null)
                        pinData.m_NamePinData.PinNameGameObject.SetActive(!filtered);
                }
            }
        }

        // The coroutine turns names back on as it places them: hide them
        // again once it is done.
        [HarmonyPatch]
        static class DelayActivation
        {
            /// <summary>
            /// Patches the `MoveNext` of the game's `DelayActivation` enumerator, which runs once
            /// per step of the coroutine.
            /// </summary>
            static MethodBase TargetMethod() =>
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Minimap), nameof(Minimap.DelayActivation)));

            [HarmonyPostfix]
            static void Apply(object __instance, bool __result)
            {
                var registry = Tracker.Registry;
                // A false `__result` means the coroutine has finished, so its label is final; only
                // a non-empty filter can hide anything.
                if (__result || registry == null || _current.Length == 0) return;

                var go = Traverse.Create(__instance).Field<GameObject>("go").Value;
                if (go == null || !go.activeSelf) return;

                var biomes = ItemBiomes(registry);
                foreach (var pin in registry.Pins)
                {
                    if (pin.Handle is not Minimap.PinData pinData) continue;
                    if (pinData.m_NamePinData?.PinNameGameObject == go && PinFilter.Hidden(pin, _current, biomes))
                        go.SetActive(false);
                }
            }
        }

        // The biome dictionary: recomputed only when the pins' signature
        // changes and the world generator is there.
        internal static IReadOnlyDictionary<string, string> ItemBiomes(PinRegistry registry)
        {
            var signature = Signature(registry);
            // Without the world generator the old dictionary is returned and the signature stays
            // stale, so a later call retries.
            if (signature != _biomesSignature && WorldGenerator.instance != null)
            {
                _biomesSignature = signature;
                _itemBiomes = PinFilter.ItemBiomes(registry.Pins, BiomeOf);
            }
            return _itemBiomes;
        }

        static int _biomesSignature;

        // The pin count plus each pin's item: a changed item changes the
        // signature even when no pin was added or removed.
        internal static int Signature(PinRegistry registry)
        {
            // Example: one place pin and one item pin give 2 + 17 + the item's hash code; a pin
            // with no item adds 0.
            var signature = registry.Pins.Count;
            for (var i = 0; i < registry.Pins.Count; i++)
                signature += registry.Pins[i].IsPlace ? 17 : registry.Pins[i].Item?.GetHashCode() ?? 0;
            return signature;
        }

        internal static void Reset()
        {
            // Clears the filter and the item biomes without forcing a pin update; the panel and
            // legend are reset through `FilterPanel.Reset`.
            _current = "";
            _biomesSignature = 0;
            FilterPanel.Reset();
        }

        // What the player sees: the pin's own name, localized.
        internal static string ShownName(PinRecord pin)
        {
            var raw = pin.Handle is Minimap.PinData data ? data.m_name : pin.Label;
            // Falls back to `pin.Item` only when the raw name is null; an empty name is returned
            // as is, and without localization the raw name comes back untranslated.
            return Localization.instance == null || string.IsNullOrEmpty(raw) ? raw ?? pin.Item : Localization.instance.Localize(raw);
        }

        internal static string OptionName(PinRegistry registry, string option)
        {
            if (option.Length == 0) return Lang.T("All", "Todos");
            if (option == PinFilter.Places) return Lang.T("Places", "Lugares");
            // A group key: either its biome or one of its categories.
            if (PinFilter.GroupName(option) is { } group)
                return option == PinFilter.Biome(group) ? BiomeName(group) : CategoryName(group);

            // Any other key is an item: its name comes from the first non-place pin carrying it,
            // or is the key itself when no pin does.
            var pin = registry.Pins.FirstOrDefault(p => !p.IsPlace && p.Item == option);
            return pin == null ? option : ShownName(pin);
        }

        // The keys stay English; only the shown name is translated.
        static string CategoryName(string category)
        {
            switch (category)
            {
                case "Dungeons": return Lang.T("Dungeons", "Mazmorras");
                case "Camps": return Lang.T("Camps", "Campamentos");
                case "Spawners": return Lang.T("Spawners", "Generadores");
                case "Bosses": return Lang.T("Bosses", "Jefes");
                case "Traders": return Lang.T("Traders", "Comerciantes");
                case "LootStands": return Lang.T("Loot stands", "Puestos de botín");
                default: return category;
            }
        }

        // "$biome_" plus the id lowercased is each biome's token; for any
        // other key there is no name, so the camel-cased key stands in.
        static string BiomeName(string biome)
        {
            var localized = Localization.instance?.Localize("$biome_" + biome.ToLower());
            // A result starting with '[' is taken as a missing token; the key is then split at
            // case changes, so "BlackForest" becomes "Black Forest".
            return !string.IsNullOrEmpty(localized) && localized[0] != '[' ? localized
                : System.Text.RegularExpressions.Regex.Replace(biome, "(?<=[a-z])(?=[A-Z])", " ");
        }

        // The filter key on the large map: each press selects the next entry of the panel's list,
        // with Shift the one before, as a click on it would.
        internal static void Tick()
        {
            var registry = Tracker.Registry;
            if (registry == null || Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large
                || !Plugin.FilterKey.Value.IsDown()) return;
            var back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            var options = PinFilter.Options(registry.Pins, ItemBiomes(registry), FilterPanel.Collapsed);
            Select(PinFilter.Next(_current, options, back));
        }

        internal static void Select(string filter)
        {
            var registry = Tracker.Registry;
            if (registry == null || Minimap.instance == null) return;
            // Stored before the forced update so the postfix reads the new key; `_changed` makes
            // that pass run even for the empty key.
            _current = filter;
            _changed = true;
            UpdatePinsNow(Minimap.instance);
            FilterPanel.Show(registry, _current);
        }
    }
}
