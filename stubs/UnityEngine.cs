// Stand-in for UnityEngine core: objects, components, transforms, rect layout, math, textures, time and the frame loop.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum KeyCode { RightControl = 305, LeftControl = 306 }

    public partial class Object
    {
        static int s_nextId;
        internal static int NewId() => ++s_nextId;
        internal int m_instanceId = ++s_nextId;
        internal bool m_destroyed;
        internal string m_name = "";
        public string name
        {
            get => this is Component c && c.m_gameObject is not null ? c.m_gameObject.m_name : m_name;
            set { if (this is Component c && c.m_gameObject is not null) c.m_gameObject.m_name = value; else m_name = value; }
        }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => m_instanceId;

        /// <summary>
        /// Destroy takes effect at once here, with OnDisable and OnDestroy sent during the call,
        /// while Unity defers destruction to the end of the current frame. Also, a Transform passed
        /// in destroys its whole GameObject, where Unity refuses to destroy a Transform component
        /// and logs an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: Destroy(t.gameObject); break;
                case Component c: c.m_gameObject.RemoveComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }

        /// <summary>
        /// The sort mode is ignored. Results come in GameObject creation order, each object
        /// followed by its components in order, whereas Unity sorts by instance ID when
        /// FindObjectsSortMode.InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, false, (position, rotation));
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 p, Quaternion r)? place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcGo is null)
            {
                var copy = (Object)Cloner.MemberwiseCloneOf(original);
                copy.m_instanceId = NewId(); copy.m_name = original.m_name + "(Clone)";
                if (copy is Texture tex) tex.m_pixels = (Color[])tex.m_pixels.Clone();
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Cloner.CloneTree(srcGo, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component sc) Cloner.CopyFields(sc, (Component)pair.Value, map);
            root.m_name = srcGo.m_name + "(Clone)";
            var rt = root.transform;
            if (place is { } pl) { if (parent) rt.SetParent(parent, false); rt.position = pl.p; rt.rotation = pl.r; }
            else
            {
                if (!parent || worldPositionStays) { rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; if (parent) rt.localScale = srcGo.transform.lossyScale; }
                if (parent) rt.SetParent(parent, worldPositionStays);
            }
            foreach (var go in Cloner.Tree(root)) go.m_ready = true;
            root.ActivateTree();
            return (T)map[original];
        }
    }

    static class Cloner
    {
        static readonly MethodInfo s_mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        public static object MemberwiseCloneOf(object o) => s_mwc.Invoke(o, null);
        public static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.m_children.ToArray()) foreach (var g in Tree(child.m_gameObject)) yield return g;
        }
        public static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { m_ready = false };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var ct = c.GetType(); var nc = (Component)(ct.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? Activator.CreateInstance(ct, true) : RuntimeHelpers.GetUninitializedObject(ct));
                nc.m_instanceId = Object.NewId(); nc.m_gameObject = go; nc.m_name = "";
                go.m_components.Add(nc); map[c] = nc;
            }
            foreach (var child in src.transform.m_children)
            {
                var cg = CloneTree(child.m_gameObject, map);
                cg.transform.m_parent = go.transform; go.transform.m_children.Add(cg.transform);
            }
            return go;
        }
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
        static readonly HashSet<string> s_engine = new() { "m_parent", "m_children", "m_onEnabled", "m_started" };
        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(Object) && b != typeof(Component); b = b.BaseType)
                foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (b.Namespace != "UnityEngine" || !s_engine.Contains(fi.Name)) list.Add(fi);
            return s_fields[t] = list.ToArray();
        }
        public static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = f.GetValue(src);
                if (v is not null && v is not Object && Keep(v.GetType())) continue;
                f.SetValue(dst, Copy(v, map));
            }
        }
        static bool Keep(Type t) => typeof(Delegate).IsAssignableFrom(t) || !(t.IsValueType || t == typeof(string) || t.IsArray || typeof(IDictionary).IsAssignableFrom(t) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            || (t.Assembly != typeof(object).Assembly && (t.Attributes & TypeAttributes.Serializable) != 0));
        static readonly Dictionary<Type, bool> s_plain = new();
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out var p)) return p;
            s_plain[t] = false;
            return s_plain[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
        }
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || Plain(t)) return v;
            if (v is Delegate) return null;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(t, true);
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t); map[v] = nl;
                foreach (var e in (IList)v) nl.Add(Copy(e, map));
                return nl;
            }
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(t); map[v] = nd;
                foreach (DictionaryEntry e in d) nd[Copy(e.Key, map)] = Copy(e.Value, map);
                return nd;
            }
            if (t.Assembly != typeof(object).Assembly && (t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0))
            {
                var n = MemberwiseCloneOf(v); if (!t.IsValueType) map[v] = n;
                for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                    foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, Copy(f.GetValue(v), map));
                return n;
            }
            return v;
        }
    }

    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new();
        public static MethodInfo Find(Type t, string name)
        {
            if (s_cache.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_cache[(t, name)] = m;
        }
        public static void Send(Component c, string name)
        {
            if (c is not MonoBehaviour || c.m_destroyed) return;
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + c.GetType().Name + "." + name + ": " + e.InnerException); }
        }
    }

    public partial class GameObject
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true, m_ready = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.m_gameObject = this; m_components.Add(t);
            s_all.Add(this);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.m_parent is null || transform.m_parent.m_gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (m_ready && activeInHierarchy) Wake(c);
            return c;
        }
        internal static void Wake(Component c)
        {
            if (!c.m_awake) { c.m_awake = true; Messages.Send(c, "Awake"); }
            if (c is Behaviour b && b.m_enabled && !b.m_onEnabled && !c.m_destroyed && c.m_gameObject.activeInHierarchy) { b.m_onEnabled = true; Messages.Send(c, "OnEnable"); }
        }
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray()) if (!c.m_destroyed) Wake(c);
            foreach (var child in transform.m_children.ToArray()) child.m_gameObject.ActivateTree();
        }
        internal void DeactivateTree()
        {
            foreach (var child in transform.m_children.ToArray()) if (child.m_gameObject.m_activeSelf) child.m_gameObject.DeactivateTree();
            foreach (var c in m_components.ToArray()) if (c is Behaviour b && b.m_onEnabled) { b.m_onEnabled = false; Messages.Send(c, "OnDisable"); }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was && !activeInHierarchy) DeactivateTree();
            else if (!was && activeInHierarchy) ActivateTree();
        }
        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.m_onEnabled) { b.m_onEnabled = false; Messages.Send(c, "OnDisable"); }
            if (c.m_awake) Messages.Send(c, "OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }
        internal void DestroyTree()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            foreach (var child in transform.m_children.ToArray()) child.m_gameObject.DestroyTree();
            foreach (var c in m_components.ToArray()) if (c is not Transform && c.m_awake) Messages.Send(c, "OnDestroy");
            foreach (var c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            transform.m_parent?.m_children.Remove(transform);
            transform.m_parent = null;
            s_all.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (var child in transform.m_children) child.m_gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) { var c = t.m_gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public partial class Component
    {
        internal GameObject m_gameObject;
        internal bool m_awake;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour
    {
        internal bool m_enabled = true, m_onEnabled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject is null || !m_gameObject.m_ready || !m_gameObject.activeInHierarchy) return;
                if (value) GameObject.Wake(this);
                else if (m_onEnabled) { m_onEnabled = false; Messages.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour
    {
        internal bool m_started;
    }

    public partial class Transform
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent is null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = m_gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = m_gameObject.activeInHierarchy;
            if (m_gameObject.m_ready) { if (was && !now) m_gameObject.DeactivateTree(); else if (!was && now) m_gameObject.ActivateTree(); }
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.m_gameObject.m_name == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true; return false; }
        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent is null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = m_parent is null ? p : m_parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(m_localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
    }

    public partial class RectTransform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100), anchoredPosition;
        internal float m_z;
        /// <summary>
        /// The screen is a fixed 1920 by 1080 rectangle at (0, 0), unlike Unity, where the screen
        /// size follows the actual window or display.
        /// </summary>
        public static readonly Rect Screen = new(0, 0, 1920, 1080);
        Rect ParentRect()
        {
            if (m_parent is RectTransform p) return p.rect;
            return Screen;
        }
        bool IsRootCanvas => m_parent is not RectTransform && m_gameObject.GetComponent<Canvas>() is not null;
        void Layout(out Vector2 size, out Vector2 local)
        {
            // A RectTransform with a Canvas and no RectTransform parent is always sized to and
            // centred on the screen, whatever the canvas's render mode. In Unity only screen-space
            // canvases are driven this way, and a world-space canvas keeps its own size and
            // position.
            if (IsRootCanvas) { size = Screen.size; local = Screen.center; return; }
            var pr = ParentRect();
            var aMin = pr.min + Vector2.Scale(anchorMin, pr.size);
            var aMax = pr.min + Vector2.Scale(anchorMax, pr.size);
            size = aMax - aMin + sizeDelta;
            local = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
        }
        public Rect rect { get { Layout(out var size, out _); return new Rect(-Vector2.Scale(pivot, size), size); } }
        public override Vector3 localPosition
        {
            get { Layout(out _, out var l); return new Vector3(l.x, l.y, m_z); }
            set { Layout(out _, out var l); anchoredPosition += new Vector2(value.x - l.x, value.y - l.y); m_z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
        /// <summary>
        /// The camera is ignored and the screen point is taken directly as a world point, which
        /// matches only an overlay canvas. Unity projects through the camera for other render modes
        /// and returns false when the ray misses the rectangle's plane. This always returns true,
        /// so RectangleContainsScreenPoint rests on rect.Contains alone.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            return true;
        }
    }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { Canvas top = this; for (var t = transform.m_parent; t is not null; t = t.m_parent) { var c = t.m_gameObject.GetComponent<Canvas>(); if (c is not null) top = c; } return top; } }
    }
    public partial class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        public void SetColor(Color c) => m_color = c;
        public Color GetColor() => m_color;
        public void SetAlpha(float a) => m_color.a = a;
    }

    public static partial class Application
    {
        /// <summary>
        /// Always false here, whereas Unity reports true when running with the -batchmode
        /// command-line option.
        /// </summary>
        public static bool isBatchMode => false;
    }
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class EngineLoop
    {
        public const float FrameTime = .1f;
        static long s_frames;
        public static void RunFrame(Action beforeUpdate)
        {
            Time.deltaTime = FrameTime;
            Time.time = Time.unscaledTime = (float)(++s_frames * (double)FrameTime);
            beforeUpdate?.Invoke();
            var live = Live();
            foreach (var b in live) if (Alive(b) && !b.m_started) { b.m_started = true; Messages.Send(b, "Start"); }
            foreach (var b in live) if (Alive(b)) Messages.Send(b, "Update");
            foreach (var b in Live()) if (Alive(b) && b.m_started) Messages.Send(b, "LateUpdate");
        }
        static bool Alive(MonoBehaviour b) => b.isActiveAndEnabled && b.m_awake;
        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.s_all.ToArray()) if (go.activeInHierarchy) foreach (var c in go.m_components) if (c is MonoBehaviour m && Alive(m)) list.Add(m);
            return list;
        }
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray()) if (go.transform.m_parent is null) Object.Destroy(go);
            GameObject.s_all.Clear();
            RenderTexture.active = null;
            // The clock runs on across boots in one process, as the plug-in's static timers do.
            Time.deltaTime = 0;
        }
    }

    public static partial class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
        public static float Abs(float v) => Math.Abs(v);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new(0, 0, 0, 0);
        /// <summary>
        /// Compares components exactly, unlike Unity's Vector4 ==, which counts vectors as equal
        /// when the squared length of their difference is below about 1e-10. Equals uses the same
        /// exact test here.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public override bool Equals(object o) => o is Vector4 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2}, {w:F2})");
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        static Quaternion Axis(float deg, float ax, float ay, float az) { float h = deg * Mathf.Deg2Rad / 2, s = MathF.Sin(h); return new(ax * s, ay * s, az * s, MathF.Cos(h)); }
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) { float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return n == 0 ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 0.999999f ? 0 : MathF.Acos(d) * 2 * Mathf.Rad2Deg; }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2 * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public static Color clear => new(0, 0, 0, 0);
        public static Color white => new(1, 1, 1, 1);
        public static Color red => new(1, 0, 0, 1);
        public static Color yellow => new(1, 0.92156863f, 0.015686275f, 1);
        public static Color gray => new(.5f, .5f, .5f, 1);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color c, Color d) => new(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a);
        /// <summary>
        /// Compares components exactly, unlike Unity, whose Color == converts both colours to
        /// Vector4 and compares them approximately. So colours that differ only by float rounding
        /// are unequal here.
        /// </summary>
        public static bool operator ==(Color c, Color d) => c.r == d.r && c.g == d.g && c.b == d.b && c.a == d.a;
        public static bool operator !=(Color c, Color d) => !(c == d);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 size { get => new(width, height); set { width = value.x; height = value.y; } }
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 min => new(xMin, yMin);
        public Vector2 max => new(xMax, yMax);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    public partial class Texture
    {
        internal int m_width, m_height;
        internal Color[] m_pixels = Array.Empty<Color>();
        public int width => m_width;
        public int height => m_height;
        internal void Allocate(int w, int h) { m_width = w; m_height = h; m_pixels = new Color[w * h]; }
    }
    public partial class Texture2D
    {
        /// <summary>
        /// The format, mip chain and linear arguments are ignored. Every texel starts as
        /// Color.clear and is held as a full float Color whatever format was asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Allocate(width, height);
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available.");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                if (x < 0 || y < 0 || x >= rt.m_width || y >= rt.m_height || dx >= m_width || dy >= m_height) continue;
                m_pixels[dy * m_width + dx] = rt.m_pixels[y * rt.m_width + x];
            }
        }
        /// <summary>
        /// Does nothing: pixels written by SetPixels or ReadPixels are visible at once. Passing
        /// makeNoLongerReadable as true does not stop later GetPixels calls, as it does in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
    public partial class RenderTexture
    {
        public static RenderTexture active { get; set; }
        static readonly List<RenderTexture> s_pool = new();
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // A pooled texture is matched on width and height only; depth, format and read/write
            // mode are ignored both when picking and when creating one, whereas Unity also matches
            // on format. Released textures stay in the pool until reused, rather than being freed
            // after going unused for a while.
            var rt = s_pool.FirstOrDefault(t => t.m_width == width && t.m_height == height && t);
            if (rt is not null) s_pool.Remove(rt); else rt = new RenderTexture(width, height, depthBuffer);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            var target = dest ?? throw new ArgumentNullException(nameof(dest));
            for (int y = 0; y < target.m_height; y++) for (int x = 0; x < target.m_width; x++)
            {
                // Point-samples with no filtering by scaling integer coordinates, so a 4-wide
                // source blitted into a 2-wide target reads columns 0 and 2. Unity instead draws
                // through a shader that samples with the source's filter mode. An empty source
                // fills the target with Color.clear.
                int sx = source.m_width == 0 ? 0 : x * source.m_width / target.m_width, sy = source.m_height == 0 ? 0 : y * source.m_height / target.m_height;
                target.m_pixels[y * target.m_width + x] = source.m_pixels.Length == 0 ? default : source.m_pixels[sy * source.m_width + sx];
            }
        }
    }
    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>
        /// The pivot argument is dropped, unlike Unity's Sprite.Create, which stores it as the
        /// sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit, m_name = texture ? texture.m_name : "" };
    }
}
