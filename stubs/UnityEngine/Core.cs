// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        // Every live object in creation order (instance ids grow), for FindObjectsOfType and Quit.
        internal static readonly SortedDictionary<int, Object> Live = new();
        private int id;
        private string m_name = "";
        internal bool destroyed;

        public Object() { Register(); }

        internal void Register() { id = ++nextId; Live[id] = this; }

        public string name
        {
            get => Named.m_name;
            set => Named.m_name = value;
        }
        private Object Named => this is Component { gameObject: not null } c ? c.gameObject : this;
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool IsAlive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object exists) => IsAlive(exists);
        public static bool operator ==(Object x, Object y) => IsAlive(x) || IsAlive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !IsAlive(this);
        public override int GetHashCode() => id;

        internal void MarkDestroyed() { destroyed = true; Live.Remove(id); }
        internal Object CloneRaw() { var c = (Object)MemberwiseClone(); c.destroyed = false; c.Register(); return c; }

        public static void Destroy(Object obj, float t = 0f) => Lifecycle.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyImmediate(obj);

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Instantiate(original, null, true, (position, rotation));

        // Live objects of a type in active GameObjects (Components) or any live non-component objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Values.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool m_activeSelf = true;
        internal bool dying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }
        internal GameObject(bool shell) { }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) { transform = t; components.Insert(0, t); }
            else components.Add(c);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Lifecycle.Propagate(this, !was);
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.Descendants(includeInactive)) yield return go;
        }
        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c is not null);
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Ancestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c is not null);
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    }

    public class Component : Object
    {
        // Lifecycle state: Awake ran, OnEnable is in effect, Start ran.
        internal bool awoken, onEnabled, started;
        internal virtual bool EnabledSelf => true;

        /// <summary>
        /// After this component is destroyed, this still returns its old GameObject. Unity instead
        /// throws MissingReferenceException when a destroyed component is used this way.
        /// </summary>
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal override bool EnabledSelf => m_enabled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (destroyed || !awoken) return;
                if (value && gameObject.activeInHierarchy) Lifecycle.Enable(this);
                else if (!value) Lifecycle.Disable(this);
            }
        }
        public bool isActiveAndEnabled => onEnabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }
}
