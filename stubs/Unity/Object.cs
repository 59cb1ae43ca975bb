// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Transform and RectTransform. Written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj) => World.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => World.Destroy(obj, t);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)World.Instantiate(original, parent);

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var c in World.AllComponents())
                if (c is T t && c.gameObject.activeInHierarchy) return t;
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool persistent;
        private readonly RectTransform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object gets a RectTransform in this stub, while Unity gives a plain Transform
            // unless a RectTransform is among the components.
            _transform = new RectTransform();
            Attach(_transform);
            World.Register(this);
            foreach (var t in components) AddComponentNoRefresh(t);
            World.Refresh(this);
        }

        public Transform transform => _transform;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            World.Refresh(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        private Component AddComponentNoRefresh(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return _transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            World.RegisterComponent(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = AddComponentNoRefresh(type);
            World.Refresh(this);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name)
        {
            foreach (var go in World.AllObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        // The object called on is always searched; its children only while active, unless asked.
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            foreach (var c in t.gameObject.components)
                if (!c.destroyed && c is T tc) list.Add(tc);
            foreach (var child in t.children)
                if (includeInactive || child.gameObject.activeSelf)
                    Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, while Unity's GetComponentInParent skips inactive
            // objects by default.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                World.Refresh(gameObject);
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledFlag && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;

        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => World.StopCoroutine(routine);
        public void StopAllCoroutines() => World.StopCoroutines(this);
        public void Invoke(string methodName, float time) => World.Invoke(this, methodName, time);
        public void CancelInvoke(string methodName) => World.CancelInvoke(this, methodName);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] internal Vector3 localPos;
        [SerializeField] internal Vector3 localScl = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            // Only the world position is kept, while Unity also keeps world rotation and scale
            // when worldPositionStays is true.
            if (worldPositionStays) position = world;
            World.Refresh(gameObject);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetAsLastSibling()
        {
            // A root object keeps its place here, while in Unity a root still moves among the
            // scene's root objects.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        /// <summary>Finds a child by name or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == other) return true;
            return false;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

        /// <summary>Position in world space, which for an overlay canvas is screen space.</summary>
        public Vector3 position
        {
            get
            {
                if (parentTransform == null) return RootOrigin() + localPos;
                return parentTransform.position + Vector3.Scale(parentTransform.lossyScale, localPos);
            }
            set
            {
                if (parentTransform == null) { localPos = value - RootOrigin(); return; }
                var s = parentTransform.lossyScale;
                var d = value - parentTransform.position;
                localPos = new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
            }
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-6f ? a : a / b;

        // A root overlay canvas covers the screen, its centre at the screen's centre.
        private Vector3 RootOrigin() =>
            gameObject.GetComponent<Canvas>() != null ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : Vector3.zero;

        internal bool IsScreenCanvas => parentTransform == null && gameObject.GetComponent<Canvas>() != null;

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>
    /// Every object's transform is a RectTransform with its anchors and pivot at the centre: the
    /// anchored position is the offset from the parent's centre and sizeDelta is the size.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] internal Vector2 size = new Vector2(100, 100);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPos.x, localPos.y);
            set => localPos = new Vector3(value.x, value.y, localPos.z);
        }

        public Vector2 sizeDelta
        {
            get => IsScreenCanvas ? new Vector2(Screen.width, Screen.height) : size;
            set => size = value;
        }


        public Rect rect
        {
            get
            {
                var s = sizeDelta;
                return new Rect(-s.x / 2f, -s.y / 2f, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            if (axis == Axis.Horizontal) size.x = value; else size.y = value;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var c = position;
            var s = sizeDelta;
            var l = lossyScale;
            float hx = s.x * l.x / 2f, hy = s.y * l.y / 2f;
            corners[0] = new Vector3(c.x - hx, c.y - hy, c.z);
            corners[1] = new Vector3(c.x - hx, c.y + hy, c.z);
            corners[2] = new Vector3(c.x + hx, c.y + hy, c.z);
            corners[3] = new Vector3(c.x + hx, c.y - hy, c.z);
        }

        internal bool ContainsScreenPoint(Vector2 p)
        {
            var corners = new Vector3[4];
            GetWorldCorners(corners);
            return p.x >= Mathf.Min(corners[0].x, corners[2].x) && p.x <= Mathf.Max(corners[0].x, corners[2].x)
                && p.y >= Mathf.Min(corners[0].y, corners[2].y) && p.y <= Mathf.Max(corners[0].y, corners[2].y);
        }
    }
}
