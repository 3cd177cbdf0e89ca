// Stand-in for the Unity engine: objects and components, the few maths types, time, input and
// random. Plain holders of what the plug-in sets; the host in example/ runs the frames (it calls
// Update on each live behaviour and advances Time) and presses the keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public string name;

        /// <summary>An independent copy: fields are copied and list fields get lists of their own.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity names a clone after its original with "(Clone)" appended. This stub leaves the
            // copied name unchanged.
            var copy = (T)original.MemberwiseClone();
            for (var type = copy.GetType(); type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(copy) is IList list && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var fresh = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) fresh.Add(item);
                        f.SetValue(copy, fresh);
                    }
            return copy;
        }

        public static readonly List<Object> Kept = new();

        public static void DontDestroyOnLoad(Object target) => Kept.Add(target);
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject != null ? gameObject.transform : _ownTransform ??= new Transform();
        private Transform _ownTransform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every behaviour added to a game object; the host calls their Update each frame.</summary>
        public static readonly List<MonoBehaviour> Live = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class GameObject : Object
    {
        /// <summary>Every game object made, so the host can print the active overlays.</summary>
        public static readonly List<GameObject> All = new();
        private readonly List<Component> _components = new();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            T c;
            // Asking for a Transform also swaps in a RectTransform here. Unity will not add a
            // Transform to an object that already has one.
            if (typeof(T) == typeof(RectTransform) || typeof(T) == typeof(Transform))
            {
                var rect = new RectTransform { gameObject = this, parent = transform.parent };
                foreach (var child in All.Where(g => g.transform.parent == transform)) child.transform.parent = rect;
                _components.Remove(transform);
                transform = rect;
                c = (T)(Component)rect;
            }
            else
            {
                var ctor = typeof(T).GetConstructor(Type.EmptyTypes);
                c = ctor != null ? (T)ctor.Invoke(null) : (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
                c.gameObject = this;
                // Unity runs Awake and OnEnable on a behaviour as it is added. Here the behaviour
                // is only constructed and listed in Live.
                if (c is MonoBehaviour b) MonoBehaviour.Live.Add(b);
            }
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;

        public void SetParent(Transform newParent, bool worldPositionStays) => parent = newParent;
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are independent fields here. In Unity offsetMin, offsetMax, anchoredPosition and
        /// sizeDelta are linked, so setting one changes the others.
        /// </summary>
        public Vector2 pivot, anchorMin, anchorMax, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Sprite : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct RaycastHit { }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    }

    /// <summary>One generator for the whole engine; the host seeds it.</summary>
    public static class Random
    {
        private static System.Random _rng = new();

        public static void InitState(int seed) => _rng = new System.Random(seed);

        public static float value => (float)_rng.NextDouble();

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Time
    {
        /// <summary>
        /// Unity advances these values by itself, and realtimeSinceStartup follows the real clock.
        /// Here they change only when the host calls Advance.
        /// </summary>
        public static float unscaledDeltaTime;
        public static float unscaledTime;
        public static float realtimeSinceStartup;

        /// <summary>The host's frame step.</summary>
        public static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public enum KeyCode { None, UpArrow, DownArrow, RightArrow, LeftArrow, F7, F8, F9 }

    public static class Input
    {
        /// <summary>The keys the host pressed in this frame.</summary>
        public static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}
