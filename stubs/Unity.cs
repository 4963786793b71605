/*
 * Stand-in for UnityEngine, not the engine: game objects with components, a transform tree whose
 * RectTransforms lay themselves out on the screen, plain maths types, textures that keep their
 * pixels, and a frame loop (Frames.Step) that calls every active MonoBehaviour's Update, steps the
 * coroutines, advances Time and clears the keys pressed this frame. Only what the plug-in and the
 * host's part call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        internal virtual bool Gone => false;
        static bool IsNull(Object o) => o is null || o.Gone;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>A copy of a game object with its components and children, awake.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a game object can be copied here, and any other object fails the cast; Unity
            // also copies a component with its game object and returns the copy's component.
            var source = (GameObject)(Object)original;
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            // Only the position carries over, so the copy's eulerAngles start at zero, whereas
            // Unity keeps the original's rotation.
            copy.transform.position = source.transform.position;
            copy.SetActive(source.activeSelf);
            foreach (var c in source.Components.Skip(1))
            {
                // Components are copied field by field, so lists, arrays and other reference
                // fields stay shared with the original, whereas Unity gives the copy its own
                // serialized values.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                // Awake runs here even when the copy is inactive, whereas Unity waits until the
                // object becomes active.
                if (clone is MonoBehaviour b) { Frames.Behaviours.Add(b); Frames.Call(b, "Awake"); }
            }
            foreach (var child in source.transform.Children)
                Instantiate(child.gameObject).transform.SetParent(copy.transform, false);
            return (T)(Object)copy;
        }

        /// <summary>Takes a game object out of the world: its behaviours stop and get OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Destroying a component does nothing in this stub, whereas Unity removes it from its
            // game object.
            if (obj is not GameObject go) return;
            foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
            go.transform.SetParent(null, false);
            // The object goes at once and its behaviours get no OnDisable; Unity destroys at the
            // end of the frame and calls OnDisable before OnDestroy.
            foreach (var c in go.Components.OfType<MonoBehaviour>())
            {
                Frames.Behaviours.Remove(c);
                Frames.Call(c, "OnDestroy");
            }
            go.Destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool Destroyed;
        internal override bool Gone => Destroyed;
        bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform asked for replaces the plain Transform, as in Unity.
            var transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
                AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag is set here, so no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                Frames.Behaviours.Add(b);
                Frames.Call(b, "Awake");
            }
            return c;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            // The component keeps its own copy of the name, so renaming the game object later
            // leaves it unchanged; in Unity a component's name is always its game object's.
            c.name = name;
            Components.Add(c);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal override bool Gone => gameObject is null || gameObject.Destroyed;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine first runs in the next frame step, whereas Unity runs it up to its first
            // yield inside StartCoroutine.
            var c = new Coroutine { Routine = routine, Owner = this };
            Frames.Coroutines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal float WaitUntil;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// Positions do not follow the parent, so moving a transform leaves its children where they
        /// were, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>
        /// Only direct children match by name here, whereas Unity also takes paths with slashes.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
    }

    /// <summary>
    /// Lays out like Unity's: the anchors pick a part of the parent's rectangle, sizeDelta adds to it
    /// and the pivot sits anchoredPosition away from the anchors' point. A root fills the screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var screen = ScreenRect();
                return new Rect(-pivot.x * screen.width, -pivot.y * screen.height, screen.width, screen.height);
            }
        }

        /// <summary>The rectangle on the screen, in pixels from the bottom-left corner.</summary>
        public Rect ScreenRect()
        {
            var outer = parent is RectTransform p ? p.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);
            float w = outer.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float h = outer.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            float px = outer.x + outer.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
            float py = outer.y + outer.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
            return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored, so every rectangle is tested as Unity tests it with no camera, on an
        /// overlay canvas.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect.ScreenRect().Contains(screenPoint);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        /// <summary>
        /// This compares exactly, whereas Unity's Vector2 equality allows a tiny difference.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture2D : Object
    {
        readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// A pixel outside the texture throws here, whereas Unity clamps or repeats the coordinates
        /// according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;

        /// <summary>A block of pixels, row by row from its bottom row.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (var row = 0; row < blockHeight; row++)
                Array.Copy(_pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        /// <summary>Sends the pixels to the screen; nothing is drawn here.</summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object { }
    public sealed class Material : Object { }
    public sealed class Rigidbody : Component { public bool isKinematic; }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 65f;
        public float aspect = 16f / 9f;
        /// <summary>
        /// The host sets this here, whereas Unity's is read-only and finds the camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum TextAnchor { MiddleRight }

    /// <summary>
    /// The numbers behind these names differ from Unity's KeyCode values, so only the names match.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    /// <summary>The keys the host holds; a key pressed counts as down in the frame of the press.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new();
        static readonly HashSet<KeyCode> Down = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The host presses a key: held until released, down until the frame ends.</summary>
        public static void Press(KeyCode key) { Held.Add(key); Down.Add(key); }
        public static void Release(KeyCode key) => Held.Remove(key);
        internal static void EndFrame() => Down.Clear();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Frames.Step;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        /// <summary>
        /// This uses a fixed tolerance, whereas Unity's grows with the size of the numbers.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    /// <summary>
    /// The engine's frame loop, driven by the host: each step advances time, calls Update on every
    /// active behaviour in the order they were added and steps the coroutines.
    /// </summary>
    public static class Frames
    {
        public const float Step = 0.05f;
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();

        public static void Run(float seconds, float step = Step)
        {
            for (var t = 0f; t < seconds - 1e-4f; t += step) Next(step);
        }

        /// <summary>Set by the host when peers must keep pace: each frame then lasts its step in real time.</summary>
        public static bool RealTime { get; set; }
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static double _frameEnd;

        public static void Next(float step = Step)
        {
            if (RealTime)
            {
                _frameEnd = Math.Max(_frameEnd + step, Clock.Elapsed.TotalSeconds - step);
                var wait = _frameEnd - Clock.Elapsed.TotalSeconds;
                if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Time.deltaTime = step;
            Time.time += step;
            Time.realtimeSinceStartup += step;
            Time.frameCount++;
            foreach (var b in Behaviours.ToList())
                if (Behaviours.Contains(b) && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            foreach (var c in Coroutines.ToList())
            {
                if (Time.time < c.WaitUntil) continue;
                // A coroutine stops here only when its owner's game object is destroyed, whereas
                // Unity also stops it when the object is deactivated.
                if (c.Owner.gameObject.Destroyed || !c.Routine.MoveNext()) { Coroutines.Remove(c); continue; }
                if (c.Routine.Current is WaitForSeconds w) c.WaitUntil = Time.time + w.Seconds;
            }
            Input.EndFrame();
        }

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>Calls a message method such as Awake or Update, if the behaviour has one.</summary>
        internal static void Call(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var type = target.GetType(); type != null && m == null; type = type.BaseType)
                    m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {target.GetType().Name}.{method}: {e.InnerException}"); }
        }
    }
}
