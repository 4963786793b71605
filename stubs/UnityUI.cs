/*
 * Stand-in for UnityEngine.UI and TextMeshPro, not the real UI: graphics keep their colour, sprite
 * and text, buttons keep their click listeners for the host to invoke, and layout components keep
 * their settings. Nothing is drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>
    /// Unlike Unity's UnityEvent, this stub has no RemoveListener or RemoveAllListeners, so a
    /// listener added to a button stays for the life of the event. Invoke runs the listeners in the
    /// order they were added, over a copy of the list.
    /// </summary>
    public sealed class UnityEvent
    {
        readonly List<System.Action> _listeners = new();
        public void AddListener(System.Action call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public sealed class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public sealed class RectMask2D : Behaviour { }

    public sealed class HorizontalLayoutGroup : Behaviour
    {
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public sealed class LayoutElement : Behaviour
    {
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis }
    /// <summary>
    /// TextMeshPro's TextWrappingModes also has whitespace-preserving modes, which this stub leaves
    /// out.
    /// </summary>
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
