/*
 * Builds and maintains a scrollable filter list on the large map and a one-line legend of the
 * active filter under the small map. `MapFilter` calls `Refresh` from each large-map pin update;
 * it creates the panel on demand, rebuilds pooled rows when the pin signature changes and resizes
 * the panel to fit. `Show` marks, scrolls to and labels a chosen filter. Row and fold clicks call
 * back into `MapFilter.Select` and `ToggleFold`, and folded headers are held in `Collapsed`. A
 * wheel patch lets the panel consume scrolling while the pointer is over it.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ResourcePins
{
    // The filter panel on the large map and the legend on the small one,
    // drawn with the game's own font.
    static class FilterPanel
    {
        const float Width = 260f;
        /// <summary>
        /// Every row is this tall; row i sits at -i × RowHeight, and the content is rows ×
        /// RowHeight high.
        /// </summary>
        const float RowHeight = 34f;
        /// <summary>
        /// Inset of the viewport inside the panel on each side, counted twice in the height and
        /// scroll sums.
        /// </summary>
        const float Pad = 4f;
        /// <summary>
        /// Gap above the panel; together with `Bottom` it is subtracted from the large map's height
        /// in `Fit`.
        /// </summary>
        const float Top = 12f;
        const float Bottom = 80f; // the large map's controls, at the bottom
        const float Margin = 10f;

        static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.6f);
        static readonly Color ActiveColor = new Color(1f, 0.75f, 0.25f, 0.4f);
        /// <summary>
        /// Fully transparent: idle rows and the fold target draw nothing but still carry an image
        /// for their buttons.
        /// </summary>
        static readonly Color IdleColor = new Color(1f, 1f, 1f, 0f);

        // Folded headers: kept across relistings and signature changes, so
        // the player's layout survives discoveries and renames.
        internal static readonly HashSet<string> Collapsed = new();

        class Row
        {
            public RectTransform Rect;
            public Image Background;
            public Image Icon;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Count;
            public TextMeshProUGUI Fold;
            public Button FoldButton;
            /// <summary>
            /// The option key the row currently shows; both click handlers read it at click time.
            /// </summary>
            public string Key = "";
        }

        static GameObject _panel;
        static RectTransform _panelRect, _viewport, _content;
        static readonly List<Row> Rows = new();
        /// <summary>
        /// How many pooled rows are in use; rows from this index on are hidden.
        /// </summary>
        static int _rows;
        /// <summary>
        /// The pin signature the rows were built for; 0 after `Forget`.
        /// </summary>
        static int _signature;

        /// <summary>
        /// A missing panel leaves the pooled rows without live objects, so the pool is emptied
        /// before `Create` builds a new panel.
        /// </summary>
        static void Forget()
        {
            Rows.Clear();
            _rows = 0;
            _signature = 0;
        }

        internal static void Reset()
        {
            // Clears the highlight and the remembered `_active` key, and hides the legend.
            Mark("");
            if (_legend != null) _legend.SetActive(false);
        }

        // Only while the large map is open.
        internal static void Refresh(PinRegistry registry, string current)
        {
            // With the panel turned off in the config it is hidden, not destroyed, so its rows are
            // kept for later.
            if (!Plugin.FilterPanel.Value)
            {
                if (_panel != null) _panel.SetActive(false);
                return;
            }

            if (_panel == null)
            {
                Forget();
                Create();
            }
            _panel.SetActive(true);

            // Only when the lists could have changed.
            var signature = MapFilter.Signature(registry);
            // `Rows.Count == 0` forces the first build even when the signature is 0, as it is for
            // an empty registry.
            if (signature != _signature || Rows.Count == 0)
            {
                _signature = signature;
                Rebuild(registry);
                Mark(current);
            }
            Fit();
        }

        // A manual click and a hotkey cycle alike: list the entry, mark its
        // row, put it on the legend.
        internal static void Show(PinRegistry registry, string current)
        {
            Mark(current);
            Reveal(current);
            UpdateLegend(registry, current);
        }

        static void Create()
        {
            var holder = new GameObject("ResourcePinsFilterPanel", typeof(RectTransform));
            // Parented to the large map's root, so it shows and hides with the large map.
            holder.transform.SetParent(Minimap.instance.m_largeRoot.transform, false);
            _panel = holder;
            _panelRect = (RectTransform)holder.transform;
            // Pivot at the top-left corner: the panel grows downward, and
            // `Fit` resizes it around its anchor.
            _panelRect.anchorMax = _panelRect.anchorMin = _panelRect.pivot = new Vector2(0f, 1f);
            _panelRect.anchoredPosition = new Vector2(Margin, -Top);
            // 42 is the panel's smallest height, the same floor `Fit` applies.
            _panelRect.sizeDelta = new Vector2(Width, 42f);
            holder.AddComponent<Image>().color = PanelColor;

            // `RectMask2D` clips rows scrolled outside the viewport.
            var vp = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            vp.transform.SetParent(holder.transform, false);
            _viewport = (RectTransform)vp.transform;
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = new Vector2(Pad, Pad);
            _viewport.offsetMax = new Vector2(-Pad, -Pad);

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(vp.transform, false);
            _content = (RectTransform)content.transform;
            // Stretched across the width and pinned to the viewport's top, so its height alone
            // sets how far it extends downward.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
        }

        static void Rebuild(PinRegistry registry)
        {
            var biomes = MapFilter.ItemBiomes(registry);
            var options = PinFilter.Options(registry.Pins, biomes, Collapsed);

            // Pooled: rows are reused across rebuilds.
            while (Rows.Count < options.Count)
                Rows.Add(NewRow());

            // Rows beyond the options are hidden, not removed, so the pool only grows.
            for (var i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                row.Rect.gameObject.SetActive(i < options.Count);
                if (i >= options.Count) continue;

                var option = options[i];
                row.Key = option;
                // Example: the fourth option, i = 3, sits 102 units below the top.
                row.Rect.anchoredPosition = new Vector2(0f, -i * RowHeight);

                row.Name.text = MapFilter.OptionName(registry, option);
                row.Count.text = PinFilter.Count(registry.Pins, option, biomes).ToString();
                row.Icon.sprite = Icon(option);

                var header = PinFilter.IsHeader(option);
                row.FoldButton.gameObject.SetActive(header);
                row.Fold.text = Collapsed.Contains(option) ? "+" : "-";

                // Headers indent past the fold button, children further, others sit at the left;
                // the name starts RowHeight + 2 after the icon's left edge, so a child's name
                // begins at 66.
                var indent = header ? 26f : PinFilter.IsChild(option) ? 30f : 6f;
                ((RectTransform)row.Icon.transform).anchoredPosition = new Vector2(indent, 0f);
                row.Name.rectTransform.offsetMin = new Vector2(indent + RowHeight + 2f, 0f);
            }

            _rows = options.Count;
            // Height only: with stretched anchors, a width delta of 0 means the viewport's full
            // width.
            _content.sizeDelta = new Vector2(0f, _rows * RowHeight);
        }

        static Row NewRow()
        {
            // The large map's biome label lends its font, material and colour to every text.
            var label = Minimap.instance.m_biomeNameLarge;

            var holder = new GameObject("Row", typeof(RectTransform));
            holder.transform.SetParent(_content, false);
            // The row's own image is its background and the target of the whole-row button.
            var row = new Row { Rect = (RectTransform)holder.transform, Background = holder.AddComponent<Image>() };
            row.Rect.anchorMin = new Vector2(0f, 1f);
            row.Rect.anchorMax = new Vector2(1f, 1f);
            row.Rect.pivot = new Vector2(0.5f, 1f);
            row.Rect.sizeDelta = new Vector2(0f, RowHeight);

            var button = holder.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            // `row.Key` read when pressed: the pooled rows change options.
            button.onClick.AddListener(() => MapFilter.Select(row.Key));

            var iconHolder = new GameObject("Icon", typeof(RectTransform));
            iconHolder.transform.SetParent(holder.transform, false);
            row.Icon = iconHolder.AddComponent<Image>();
            row.Icon.raycastTarget = false;
            row.Icon.preserveAspect = true;
            var iconRect = (RectTransform)iconHolder.transform;
            iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(6f, 0f);
            iconRect.sizeDelta = new Vector2(28f, 28f);

            // The fold arrow: its own click target, shown on header rows only.
            var foldHolder = new GameObject("Fold", typeof(RectTransform));
            foldHolder.transform.SetParent(holder.transform, false);
            foldHolder.AddComponent<Image>().color = IdleColor;
            var foldRect = (RectTransform)foldHolder.transform;
            foldRect.pivot = foldRect.anchorMin = foldRect.anchorMax = new Vector2(0f, 0.5f);
            foldRect.anchoredPosition = Vector2.zero;
            // 24 wide and as tall as the row, at the row's left edge beneath the header indent.
            foldRect.sizeDelta = new Vector2(RowHeight - 10f, RowHeight);
            row.FoldButton = foldHolder.AddComponent<Button>();
            row.FoldButton.transition = Selectable.Transition.None;
            row.FoldButton.onClick.AddListener(() => ToggleFold(row.Key));
            row.Fold = NewText("Text", foldHolder.transform, label, TextAlignmentOptions.Center);
            row.Fold.rectTransform.anchorMin = Vector2.zero;
            row.Fold.rectTransform.anchorMax = Vector2.one;
            row.Fold.rectTransform.offsetMin = row.Fold.rectTransform.offsetMax = Vector2.zero;

            // The name stops 48 units short of the right edge, leaving room for the count;
            // overlong names end in an ellipsis.
            row.Name = NewText("Name", holder.transform, label, TextAlignmentOptions.Left);
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Name.rectTransform.anchorMin = Vector2.zero;
            row.Name.rectTransform.anchorMax = Vector2.one;
            row.Name.rectTransform.offsetMax = new Vector2(-48f, 0f);

            // Right-aligned, so the number ends 8 units from the row's right edge.
            row.Count = NewText("Count", holder.transform, label, TextAlignmentOptions.Right);
            row.Count.rectTransform.anchorMin = Vector2.zero;
            row.Count.rectTransform.anchorMax = Vector2.one;
            row.Count.rectTransform.offsetMin = new Vector2(42f, 0f);
            row.Count.rectTransform.offsetMax = new Vector2(-8f, 0f);

            return row;
        }

        // The game's own label font and material.
        static TextMeshProUGUI NewText(string name, Transform parent, TMP_Text font, TextAlignmentOptions alignment)
        {
            var holder = new GameObject(name, typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var text = holder.AddComponent<TextMeshProUGUI>();
            text.font = font.font;
            text.fontSharedMaterial = font.fontSharedMaterial;
            text.color = font.color;
            text.fontSize = 18f;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Texts ignore clicks so the row and fold buttons underneath receive them.
            text.raycastTarget = false;
            return text;
        }

        // Fold or unfold a header, then relist.
        static void ToggleFold(string key)
        {
            var registry = Tracker.Registry;
            // With a registry, a successful `Remove` unfolds the header; otherwise the key is
            // added, folding it.
            if (registry == null || !Collapsed.Remove(key)) Collapsed.Add(key);
            if (registry == null) return;
            Rebuild(registry);
            // Rebuilding moves keys between rows, so the remembered `_active` key is marked again.
            Mark(_active);
            Fit();
        }

        static void Mark(string current)
        {
            // Stored even without a panel, so a later fold can re-mark the active row.
            _active = current;
            if (_panel == null) return;
            for (var i = 0; i < _rows; i++)
                Rows[i].Background.color = Rows[i].Key == current ? ActiveColor : IdleColor;
        }

        static string _active = "";

        static void Reveal(string current)
        {
            if (_panel == null || !_panel.activeSelf) return;
            for (var i = 0; i < _rows; i++)
            {
                if (Rows[i].Key != current) continue;
                // Example: with a 300-unit viewport and the content at 0, row 9 spans 306 to 340,
                // so the content scrolls to 40; a row above the view scrolls to its own top.
                var top = i * RowHeight;
                var shown = _content.anchoredPosition.y;
                var height = _viewport.rect.height;
                if (top < shown) Scroll(top);
                else if (top + RowHeight > shown + height) Scroll(top + RowHeight - height);
            }
        }

        // From every "UpdatePins" on the large map: the map can be resized,
        // and the content height changes with every rebuild.
        static void Fit()
        {
            var full = ((RectTransform)Minimap.instance.m_largeRoot.transform).rect.height;
            var available = full - Top - Bottom;
            // Example: 10 rows need 348 units; a map 600 high leaves 508, so 348 is used, and the
            // panel never shrinks below 42.
            var height = Mathf.Max(42f, Mathf.Min(_rows * RowHeight + Pad * 2f, available));
            if (!Mathf.Approximately(_panelRect.sizeDelta.y, height))
                _panelRect.sizeDelta = new Vector2(Width, height);
            // Re-clamps the current offset to the new size.
            Scroll(_content.anchoredPosition.y);
        }

        // `anchoredPosition.y` is the scroll offset: the content's top
        // is anchored at the viewport's.
        static void Scroll(float y)
        {
            // The largest offset puts the last row at the viewport's bottom; it is 0 when every
            // row fits.
            var max = Mathf.Max(0f, _rows * RowHeight - (_panelRect.sizeDelta.y - Pad * 2f));
            _content.anchoredPosition = new Vector2(0f, Mathf.Clamp(y, 0f, max));
        }

        static Sprite Icon(string key)
        {
            // "All" and the headers: the pin icon; places and categories:
            // the place icon; items: their own icon when they have one.
            if (key.Length == 0 || key != PinFilter.Places && PinFilter.IsHeader(key))
                return PinSprite(Plugin.PinIcon.Value);
            if (key == PinFilter.Places || PinFilter.GroupName(key) != null && !PinFilter.IsHeader(key))
                return PinSprite(Plugin.PlaceIcon.Value);

            // Items look up their prefab in the object database for an icon; any failure falls
            // back to the pin icon.
            var prefab = ObjectDB.instance != null && ObjectDB.instance.TryGetItemPrefab(key, out var go)
                ? go.GetComponent<ItemDrop>() : null;
            var sprite = prefab != null ? prefab.m_itemData.GetIcon() : null;
            return sprite != null ? sprite : PinSprite(Plugin.PinIcon.Value);
        }

        // The game's own pin sprite for a pin type.
        static Sprite PinSprite(Minimap.PinType type)
        {
            foreach (var entry in Minimap.instance.m_icons)
                if (entry.m_name == type) return entry.m_icon;
            // Null when the game has no sprite for the type.
            return null;
        }

        // The legend on the small map: the active filter, by the name the
        // player sees.
        static GameObject _legend;
        static Image _legendIcon;
        static TextMeshProUGUI _legendText;

        static void UpdateLegend(PinRegistry registry, string current)
        {
            // The legend is only built once a non-empty filter is selected.
            if (_legend == null && current.Length > 0) CreateLegend();
            if (_legend == null) return;

            _legend.SetActive(current.Length > 0);
            if (current.Length == 0) return;
            _legendIcon.sprite = Icon(current);
            _legendText.text = Lang.T("Pins: ", "Marcadores: ") + MapFilter.OptionName(registry, current);
        }

        static void CreateLegend()
        {
            var label = Minimap.instance.m_biomeNameSmall;

            // Under the small map's bottom-right corner.
            _legend = new GameObject("ResourcePinsLegend", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            _legend.transform.SetParent(Minimap.instance.m_smallRoot.transform, false);
            var rect = (RectTransform)_legend.transform;
            // Anchored at the small map's bottom-right, with its top-right pivot 4 units below
            // that corner.
            rect.anchorMax = rect.anchorMin = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(0f, -4f);
            rect.sizeDelta = new Vector2(320f, 24f);
            var group = _legend.GetComponent<HorizontalLayoutGroup>();
            group.childAlignment = TextAnchor.MiddleRight;
            group.spacing = 6f;
            // The layout group sizes the children from their preferred sizes, keeping the icon at
            // 20 by 20.
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(LayoutElement));
            icon.transform.SetParent(_legend.transform, false);
            _legendIcon = icon.AddComponent<Image>();
            _legendIcon.raycastTarget = false;
            _legendIcon.preserveAspect = true;
            var layout = icon.GetComponent<LayoutElement>();
            layout.preferredWidth = layout.preferredHeight = 20f;

            _legendText = NewText("Text", _legend.transform, label, TextAlignmentOptions.Right);
            _legendText.fontSize = 16f;
        }

        // The scroll wheel over the panel scrolls it instead of zooming
        // the map. One notch a frame: the wheel may be read more than once
        // in the same frame.
        static int _wheelFrame = -1;

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        static class MouseWheel
        {
            [HarmonyPostfix]
            static void Apply(ref float __result)
            {
                // Zeroing the result hides the wheel from the game's own map zoom.
                if (__result != 0f && TakeWheel(__result)) __result = 0f;
            }
        }

        internal static bool TakeWheel(float delta)
        {
            // Only while the panel is visible and the pointer is inside its rectangle.
            if (_panel == null || !_panel.activeInHierarchy ||
                !RectTransformUtility.RectangleContainsScreenPoint(_panelRect, ZInput.pointerPosition, null))
                return false;

            // Later reads in the same frame still return true, so they are zeroed too, but scroll
            // no further.
            if (_wheelFrame != Time.frameCount)
            {
                _wheelFrame = Time.frameCount;
                // Positive up: toward the top of the list, where scrolling
                // is zero.
                Scroll(_content.anchoredPosition.y - Mathf.Sign(delta) * RowHeight);
            }
            return true;
        }
    }
}
