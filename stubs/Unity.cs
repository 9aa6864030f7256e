// Stand-in for the Unity engine (not on this machine): a plain object tree with only the members
// that OdinsReclaim and the stand-in game call. Nothing is drawn; the host moves the clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's core as a plain object tree: game objects hold components, transforms form
    /// the hierarchy and add positions without rotation or scale, and engine messages such as Awake
    /// and OnDestroy are found by reflection and run at once rather than at Unity's frame points.
    /// Nothing is drawn, and time moves only when Time.Advance is called.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags;
        internal bool m_destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// Destroys a component, or a game object with its components and children (OnDestroy runs).
        public static void Destroy(Object o)
        {
            if (!o) return;
            // Destruction happens at once, so the object tests false right after the call, whereas
            // Unity delays it to the end of the frame. A Transform only has its flag set here,
            // whereas Unity refuses to destroy a Transform component and logs an error.
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Kill(c);
                go.transform.SetParent(null);
                go.m_destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                Kill(c);
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        static void Kill(Component c)
        {
            // OnDestroy runs for every MonoBehaviour, even one whose object was never active,
            // whereas Unity calls OnDestroy only on objects that have been active.
            if (c is MonoBehaviour) Call(c, "OnDestroy");
            c.m_destroyed = true;
        }

        internal static void Call(object target, string method)
        {
            MethodInfo m = null;
            for (Type t = target.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            m?.Invoke(target, null);
        }

        /// A deep copy of a game object with its components and children; references inside the copied
        /// tree point at the copies, and events start empty.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, whereas Unity appends "(Clone)". All instance
            // fields are copied, private non-serialized ones included, whereas Unity copies only
            // serialized fields.
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, map);
            foreach (Object o in map.Values)
            {
                if (!(o is Component c)) continue;
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object ov && map.TryGetValue(ov, out Object mapped)) f.SetValue(c, mapped);
                        else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    }
            }
            copy.transform.SetParent(parent, false);
            foreach (Object o in map.Values)
                if (o is MonoBehaviour mb) Call(mb, "Awake");
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            var go = Instantiate(original.gameObject, parent);
            return go.GetComponent<T>();
        }

        static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, null) { m_active = original.m_active };
            map[original] = go;
            foreach (Component c in original.m_components)
            {
                var cc = (Component)c.MemberwiseCopy();
                cc.gameObject = go;
                if (cc is Transform t) { t.m_children = new List<Transform>(); t.m_parent = null; go.transform = t; }
                go.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in original.transform.m_children)
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        public Transform transform;
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            if (components == null) return; // a copy being made
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes, whereas Unity would also run OnEnable or OnDisable on the
        /// components.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            // Awake runs even when the game object is inactive, whereas Unity defers it until the
            // object first becomes active.
            if (c is MonoBehaviour) Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// Runs the named method on every component that has it (the host runs Update this way).
        public void SendMessage(string methodName)
        {
            foreach (Component c in m_components.ToArray()) Call(c, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>()
        {
            foreach (Component c in gameObject.m_components)
                if (c is T t && c) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool inactive, List<T> found)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_components)
                if (c is T x && c) found.Add(x);
            foreach (Transform child in t.m_children) Collect(child, inactive, found);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so changing it runs no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;

        internal List<Transform> Children => m_children;
        public Transform parent { get => m_parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        /// A child by name, or a path of names ("a/b").
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.m_children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal virtual Vector3 LocalPosition { get => m_localPosition; set => m_localPosition = value; }

        /// World position: no rotation or scale, so positions just add up.
        public Vector3 position
        {
            get => (m_parent != null ? m_parent.position : Vector3.zero) + LocalPosition;
            set => LocalPosition = value - (m_parent != null ? m_parent.position : Vector3.zero);
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    /// Anchors, pivot and size as in a UI layout; world units are screen pixels.
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        Vector2 ParentSize => ParentRect.size;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(anchorMax - anchorMin, ParentSize) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return new Vector2(pr.x + a.x * pr.width, pr.y + a.y * pr.height);
            }
        }

        internal override Vector3 LocalPosition
        {
            get => AnchorPoint + anchoredPosition;
            set => anchoredPosition = (Vector2)value - AnchorPoint;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = sizeDelta;
            if (i == 0) s.x = size - (anchorMax.x - anchorMin.x) * ParentSize.x;
            else s.y = size - (anchorMax.y - anchorMin.y) * ParentSize.y;
            sizeDelta = s;
        }

        /// Bottom left, top left, top right, bottom right, in world (screen) units.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin);
            corners[1] = p + new Vector3(r.xMin, r.yMax);
            corners[2] = p + new Vector3(r.xMax, r.yMax);
            corners[3] = p + new Vector3(r.xMax, r.yMin);
        }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        /// <summary>
        /// Has no components, so identity is an empty value rather than Unity's (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    /// The clock moves only when the host moves it.
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>
        /// Not part of Unity. Here fixedTime follows time exactly instead of stepping by a fixed
        /// interval, and no time scale applies, so time and unscaledTime always match.
        /// </summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            fixedTime += seconds;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        internal Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            // format and mipChain are ignored.
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing here, whereas Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// Reads a PNG (8-bit grey, RGB or RGBA, not interlaced) into the texture, resizing it.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only this PNG subset is read. Unity's LoadImage also accepts JPG and the other PNG
            // colour types and bit depths, which return false here.
            try
            {
                var idat = new MemoryStream();
                int w = 0, h = 0, type = 0, pos = 8;
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = (data[pos + 8] << 24) | (data[pos + 9] << 16) | (data[pos + 10] << 8) | data[pos + 11];
                        h = (data[pos + 12] << 24) | (data[pos + 13] << 16) | (data[pos + 14] << 8) | data[pos + 15];
                        if (data[pos + 16] != 8 || data[pos + 20] != 0) return false;
                        type = data[pos + 17];
                    }
                    else if (kind == "IDAT") idat.Write(data, pos + 8, len);
                    pos += len + 12;
                }
                int bpp = type == 6 ? 4 : type == 2 ? 3 : type == 0 ? 1 : 0;
                if (w <= 0 || h <= 0 || bpp == 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * bpp;
                var prev = new byte[stride];
                var pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int start = y * (stride + 1) + 1, filter = bytes[start - 1];
                    var line = new byte[stride];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                        line[i] = (byte)(bytes[start + i] + add);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * bpp;
                        pixels[(h - 1 - y) * w + x] = bpp == 1 ? new Color32(line[o], line[o], line[o], 255)
                            : new Color32(line[o], line[o + 1], line[o + 2], bpp == 4 ? line[o + 3] : (byte)255);
                    }
                    prev = line;
                }
                tex.width = w;
                tex.height = h;
                tex.m_pixels = pixels;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            // pivot, pixelsPerUnit, extrude and meshType are ignored, and the sprite takes the
            // texture's name.
            return new Sprite { texture = texture, rect = rect, border = border, name = texture.name };
        }
    }

    public class Material : Object { }

    public class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}
