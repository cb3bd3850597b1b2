// Stand-in for Unity's player loop and lifecycle (EngineLoop is the host's frame pump), coroutines, Instantiate,
// and the static engine services: Time, Application, Debug, Resources, SystemInfo, Random, LayerMask, KeyCode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Host API: one call runs one frame of the game.
    public static class EngineLoop
    {
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            var active = Object.Live.Values.OfType<Component>().Where(c => c.onEnabled).ToArray();
            foreach (var c in active)
                if (c.onEnabled && !c.started)
                {
                    c.started = true;
                    if (Lifecycle.Call(c, "Start") is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
            // FixedUpdate is never called here. Unity's loop runs it zero or more times per frame
            // at fixedDeltaTime, but in this stub fixedDeltaTime is only a stored value.
            foreach (var c in active) if (c.onEnabled && c.started) Lifecycle.Call(c, "Update");
            foreach (var c in active) if (c.onEnabled && c.started) Lifecycle.Call(c, "LateUpdate");
            // Coroutines resume after LateUpdate here. Unity resumes coroutines waiting on yield
            // null, or on a wait that has finished, after Update and before LateUpdate. As a
            // result, LateUpdate sees a coroutine's step only in the next frame in this stub.
            Coroutines.Resume();
            Lifecycle.RunPendingDestroys();
        }

        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        private static readonly List<(Object obj, float due)> pending = new();

        // Finds a parameterless magic method (any visibility) on the most derived type declaring it.
        internal static object Call(Object o, string name)
        {
            var type = o.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t is not null && m is null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m is null) return null;
            try { return m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Activate(Component c)
        {
            if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
            if (c.EnabledSelf && !c.destroyed && c.gameObject.activeInHierarchy) Enable(c);
        }
        internal static void Enable(Component c)
        {
            if (c.onEnabled) return;
            c.onEnabled = true;
            Call(c, "OnEnable");
        }
        internal static void Disable(Component c)
        {
            if (!c.onEnabled) return;
            c.onEnabled = false;
            Call(c, "OnDisable");
        }

        // The object's activeInHierarchy changed: run Awake/OnEnable or OnDisable down the active part of the tree.
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!active) { Disable(c); if (c is MonoBehaviour mb) Coroutines.StopAll(mb); }
                else if (go.activeInHierarchy) Activate(c);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.m_activeSelf) Propagate(child.gameObject, active);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (Object.IsAlive(obj)) pending.Add((obj, Time.time + t));
        }

        internal static void RunPendingDestroys()
        {
            for (int i = 0; i < pending.Count;)
            {
                if (pending[i].due > Time.time) { i++; continue; }
                var obj = pending[i].obj;
                pending.RemoveAt(i);
                DestroyImmediate(obj);
            }
        }

        internal static void DestroyImmediate(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go) { DestroyTree(go); go.transform.Detach(); }
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of " + obj.name);
            else if (obj is Component c)
            {
                Retire(c);
                c.gameObject.components.Remove(c);
                c.MarkDestroyed();
            }
            else
            {
                if (obj is ScriptableObject) { Call(obj, "OnDisable"); Call(obj, "OnDestroy"); }
                obj.MarkDestroyed();
            }
        }

        private static void Retire(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c.awoken) Call(c, "OnDestroy");
        }

        // Children first; per object OnDisable for all components, then OnDestroy.
        private static void DestroyTree(GameObject go)
        {
            if (go.dying) return;
            go.dying = true;
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            var comps = go.components.ToArray();
            foreach (var c in comps) Disable(c);
            foreach (var c in comps) Retire(c);
            foreach (var c in comps) c.MarkDestroyed();
            go.MarkDestroyed();
        }
    }

    // Object.Instantiate: copies a GameObject tree with all components and their fields, remapping references
    // that point inside the copied tree; other Objects (Mesh, Material...) get a field copy.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> fields = new();
        private static readonly HashSet<Type> coreTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(RectTransform) };
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? place) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = original.CloneRaw();
                map[original] = copy;
                FixFields(copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Lifecycle.Call(copy, "Awake"); Lifecycle.Call(copy, "OnEnable"); }
                return (T)copy;
            }
            var copies = new List<Component>();
            var root = Shell(source, map, copies);
            foreach (var copy in copies) if (copy is not Transform) FixFields(copy, map);
            Transform s = source.transform, t = root.transform;
            if (parent is null || worldPositionStays)
            {
                t.localPosition = s.position; t.localRotation = s.rotation; t.localScale = s.lossyScale;
            }
            if (parent is not null) t.SetParent(parent, worldPositionStays);
            if (place is { } p) t.SetPositionAndRotation(p.position, p.rotation);
            root.name = source.name + "(Clone)";
            if (root.activeInHierarchy) Lifecycle.Propagate(root, true);
            return (T)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, List<Component> copies)
        {
            var go = new GameObject(true) { name = source.name, layer = source.layer, m_activeSelf = source.m_activeSelf };
            map[source] = go;
            foreach (var c in source.components)
            {
                // MemberwiseClone copies every field, serialized or not. Unity's Instantiate
                // copies only serialized fields and leaves the rest at their constructor and
                // initializer values.
                var copy = (Component)c.CloneRaw();
                copy.awoken = copy.onEnabled = copy.started = false;
                if (copy is Transform t) { t.children = new(); t.m_parent = null; }
                go.Attach(copy);
                map[c] = copy;
                copies.Add(copy);
            }
            foreach (var child in source.transform.children)
                Shell(child.gameObject, map, copies).transform.SetParentRaw(go.transform);
            return go;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (!fields.TryGetValue(type, out var list))
            {
                var all = new List<FieldInfo>();
                for (var t = type; t is not null && !coreTypes.Contains(t) && t != typeof(object); t = t.BaseType)
                    all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum));
                fields[type] = list = all.ToArray();
            }
            return list;
        }

        private static void FixFields(object copy, Dictionary<object, object> map)
        {
            foreach (var f in Fields(copy.GetType()))
            {
                var v = f.GetValue(copy);
                var c = Copy(v, map);
                if (!ReferenceEquals(c, v)) f.SetValue(copy, c);
            }
        }

        // Remaps Objects of the copied tree; copies arrays, lists, dictionaries, sets and [Serializable] classes.
        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            var type = v.GetType();
            if (v is Object || v is string || v is Delegate || v is MemberInfo || type.IsValueType) return v;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                if (a.Rank == 1 && !type.GetElementType().IsValueType)
                    for (int i = 0; i < c.Length; i++) c.SetValue(Copy(a.GetValue(i), map), i);
                return c;
            }
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var l = (IList)Activator.CreateInstance(type);
                    map[v] = l;
                    foreach (var e in (IList)v) l.Add(Copy(e, map));
                    return l;
                }
                if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>))
                {
                    var c = Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(v));
                    map[v] = c;
                    if (c is IDictionary d) foreach (DictionaryEntry e in (IDictionary)v) d[Copy(e.Key, map)] = Copy(e.Value, map);
                    else
                    {
                        var add = type.GetMethod("Add");
                        foreach (var e in (IEnumerable)v) add.Invoke(c, new[] { Copy(e, map) });
                    }
                    return c;
                }
            }
            if (type.IsSerializable && type.Namespace?.StartsWith("System") != true)
            {
                var c = memberwiseClone.Invoke(v, null);
                map[v] = c;
                FixFields(c, map);
                return c;
            }
            return v;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object wait;
        internal bool done;
        internal int lastFrame;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    // Base of UnityWebRequestAsyncOperation (Networking): a coroutine yielding it waits until isDone.
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co) { if (co is not null) co.done = true; }
        internal static void StopAll(MonoBehaviour owner) { foreach (var co in running) if (co.owner == (object)owner) co.done = true; }

        // Runs the coroutine until it yields something to wait on; nested IEnumerators run inline.
        private static void Step(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            co.wait = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                if (top.Current is IEnumerator inner) { co.stack.Push(inner); continue; }
                co.wait = top.Current;
                return;
            }
        }

        internal static void Resume()
        {
            foreach (var co in running.ToArray())
            {
                if (co.done || co.lastFrame == Time.frameCount) continue;
                if (!Object.IsAlive(co.owner) || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.wait is AsyncOperation { isDone: false } || co.wait is Coroutine { done: false }) continue;
                Step(co);
            }
            running.RemoveAll(c => c.done);
        }
    }

    public static class Time
    {
        private static double now;
        public static float time => (float)now;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)now;
        /// <summary>
        /// realtimeSinceStartup follows the simulated clock that Frame advances. In Unity it is
        /// wall-clock time, so WaitForSecondsRealtime here counts summed frame deltas rather than
        /// real seconds.
        /// </summary>
        public static float realtimeSinceStartup => (float)now;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            now += dt;
            frameCount++;
        }
    }

    public static class Application
    {
        // The game quits: every live GameObject is destroyed at once (OnDisable/OnDestroy run).
        public static void Quit()
        {
            // Unity sends OnApplicationQuit and then ends the player. Here no OnApplicationQuit is
            // called and the process keeps running: only root GameObjects are destroyed, and their
            // children are taken down by DestroyImmediate's tree walk.
            foreach (var go in Object.Live.Values.OfType<GameObject>().Where(g => g.transform.parent is null).ToArray())
                Object.DestroyImmediate(go);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();
    }

    public static class SystemInfo
    {
        // Host-settable: Null acts as a headless server.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public static class Random
    {
        private static System.Random rng = new();
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new()
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["effect"] = 8,
            ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12, ["ghost"] = 13, ["character_trigger"] = 14,
            ["static_solid"] = 15, ["piece_nonsolid"] = 16, ["character_net"] = 17, ["character_ghost"] = 18, ["hitbox"] = 19,
            ["character_noenv"] = 20, ["vehicle"] = 21, ["blocker"] = 24, ["pathblocker"] = 25, ["viewblock"] = 26,
            ["WaterVolume"] = 28, ["smoke"] = 29, ["skybox"] = 31,
        };
        /// <summary>
        /// Layer names come from this fixed table rather than from project settings as in Unity. An
        /// unknown name gives -1, as it does there.
        /// </summary>
        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out var l) ? l : -1;
    }

    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
