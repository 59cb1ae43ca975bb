// Stand-in for the Unity engine's player loop: the one world of objects, messages sent by name,
// the frame loop, coroutines, Invoke, Instantiate, deferred Destroy and the main-thread
// SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal float waitUntil;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    internal sealed class EngineSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == World.mainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            int n = _queue.Count;
            while (n-- > 0 && _queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Clear() { while (_queue.TryDequeue(out _)) { } }
    }

    internal static class World
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<Func<bool>> pollers = new List<Func<bool>>();
        internal static readonly EngineSynchronizationContext context = new EngineSynchronizationContext();
        internal static Thread mainThread;
        internal static int buildDepth;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void RegisterComponent(Component c) => components.Add(c);
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed).ToArray();
        internal static IEnumerable<Component> AllComponents() => components.Where(c => !c.destroyed).ToArray();
        private static MonoBehaviour[] Behaviours() => components.OfType<MonoBehaviour>().Where(c => !c.destroyed).ToArray();

        // ───────── messages ─────────

        internal static void Send(MonoBehaviour mb, string message, params object[] args)
        {
            var method = FindMethod(mb.GetType(), message, args.Length);
            if (method == null) return;
            try { method.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methodCache.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount);
            methodCache[key] = found;
            return found;
        }

        internal static void SendToAll(string message, params object[] args)
        {
            foreach (var mb in Behaviours())
                if (mb.isActiveAndEnabled) Send(mb, message, args);
        }

        /// <summary>Delivers Awake/OnEnable/OnDisable to whatever changed state under go.</summary>
        internal static void Refresh(GameObject go)
        {
            if (buildDepth > 0 || go == null) return;
            RefreshTree(go.transform);
        }

        internal static void RefreshAll()
        {
            foreach (var go in AllObjects())
                if (go.transform.parent == null) RefreshTree(go.transform);
        }

        private static void RefreshTree(Transform t)
        {
            var go = t.gameObject;
            if (go.destroyed) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (go.activeInHierarchy)
                {
                    if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                    if (mb.enabledFlag && !mb.onEnabled && !mb.destroyed && go.activeInHierarchy)
                    {
                        mb.onEnabled = true;
                        Send(mb, "OnEnable");
                    }
                    else if (!mb.enabledFlag && mb.onEnabled)
                    {
                        mb.onEnabled = false;
                        Send(mb, "OnDisable");
                    }
                }
                else
                {
                    if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
                    StopCoroutines(mb);
                }
            }
            foreach (var child in t.children.ToArray())
                RefreshTree(child);
        }

        // ───────── frame loop ─────────

        internal static void RunFrame()
        {
            // This loop delivers only the Start and Update messages; unlike Unity's player loop,
            // no FixedUpdate or LateUpdate is sent to behaviours.
            Time.frames++;
            foreach (var mb in Behaviours())
                if (mb.awoken && !mb.started && mb.isActiveAndEnabled) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");

            foreach (var poll in pollers.ToArray())
                if (poll()) pollers.Remove(poll);
            context.Drain();

            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co)) Step(co);
            coroutines.RemoveAll(c => c.done);

            foreach (var inv in invokes.Where(i => i.time <= Time.time).ToArray())
            {
                invokes.Remove(inv);
                if (!inv.owner.destroyed) Send(inv.owner, inv.method);
            }

            DG.Tweening.DOTween.Tick(Time.deltaTime);
            SceneManagement.SceneManager.ProcessPending();

            foreach (var d in pendingDestroy.Where(p => p.time <= Time.time).ToArray())
            {
                pendingDestroy.Remove(d);
                DestroyNow(d.obj);
            }
            objects.RemoveAll(o => o.destroyed);
            components.RemoveAll(c => c.destroyed);
            Input.EndFrame();
        }

        // ───────── coroutines and Invoke ─────────

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; break; }
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = current;
                co.waitFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                break;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; return false; }
            if (Time.frameCount <= co.waitFrame) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.time >= co.waitUntil - 1e-4f;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines)
                if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) => invokes.Add((owner, method, Time.time + time));

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        // ───────── destroy ─────────

        internal static void Destroy(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            pendingDestroy.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                // In this stub, passing a Transform destroys its whole GameObject; Unity refuses
                // to destroy a Transform component and logs an error instead.
                case Transform t: DestroyGameObject(t.gameObject); break;
                case Component c:
                    if (c is MonoBehaviour mb) DestroyBehaviour(mb);
                    c.destroyed = true;
                    c.go.components.Remove(c);
                    break;
                default: obj.destroyed = true; break;
            }
        }

        private static void DestroyBehaviour(MonoBehaviour mb)
        {
            if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
            if (mb.awoken) Send(mb, "OnDestroy");
            StopCoroutines(mb);
            CancelInvoke(mb, null);
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            var tree = new List<GameObject>();
            Collect(go.transform, tree);
            foreach (var g in tree)
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                    if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
            foreach (var g in tree)
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                    if (mb.awoken && !mb.destroyed) { DestroyBehaviour(mb); mb.destroyed = true; }
            foreach (var g in tree)
            {
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
            }
            go.transform.parentTransform?.children.Remove(go.transform);
            go.transform.parentTransform = null;
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (var c in t.children) Collect(c, list);
        }

        /// <summary>Destroys every object, including those kept across scene loads.</summary>
        internal static void Clear()
        {
            foreach (var go in AllObjects())
                if (go.transform.parent == null) DestroyGameObject(go);
            objects.Clear();
            components.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            invokes.Clear();
            pollers.Clear();
            context.Clear();
            buildDepth = 0;
        }

        /// <summary>Destroys the root objects of the current scene, keeping DontDestroyOnLoad ones.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in AllObjects())
                if (go.transform.parent == null && !go.persistent) DestroyGameObject(go);
            objects.RemoveAll(o => o.destroyed);
            components.RemoveAll(c => c.destroyed);
        }

        // ───────── instantiate ─────────

        internal static Object Instantiate(Object original, Transform parent)
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (srcGo == null)
            {
                var copy = (Object)New(original.GetType());
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var pairs = new List<(object, object)>();
            GameObject clone;
            buildDepth++;
            try
            {
                clone = CloneTree(srcGo, map, pairs);
                foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
                clone.name = srcGo.name + "(Clone)";
                clone.transform.SetParent(parent, false);
            }
            finally { buildDepth--; }
            Refresh(clone);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(object, object)> pairs)
        {
            var dst = new GameObject(src.name) { activeSelfFlag = src.activeSelfFlag };
            map[src] = dst;
            map[src.transform] = dst.transform;
            pairs.Add((src.transform, dst.transform));
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(copy);
                RegisterComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.children)
            {
                var cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.parentTransform = dst.transform;
                dst.transform.children.Add(cc.transform);
            }
            return dst;
        }

        /// <summary>A field that the engine serializes: public or [SerializeField], not static, readonly or a delegate.</summary>
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        /// <summary>A new instance as the engine's deserializer makes it, with or without a parameterless constructor.</summary>
        internal static object New(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CloneValue(f.GetValue(src), map));
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Events.UnityEventBase _: return Activator.CreateInstance(value.GetType());
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CloneValue(item, map));
                    return newList;
            }
            var type = value.GetType();
            // An instance of a class without [Serializable] is handed to the clone as the same
            // reference; Unity does not serialize such a field, so a Unity clone keeps whatever
            // its own construction gives that field.
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = New(type);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
