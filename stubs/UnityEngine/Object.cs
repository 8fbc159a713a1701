// Stand-in for Unity (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour (lifetimes, components, lookups).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string nm = "";
        internal bool dead, keep;

        public string name
        {
            get { return Owner.nm; }
            set { Owner.nm = value; }
        }
        Object Owner => (this as Component)?.go ?? this;   // a component's name is its GameObject's
        public int GetInstanceID() => id;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool na = (object)a == null || a.dead, nb = (object)b == null || b.dead;
            return na || nb ? na && nb : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.dead;

        public static void Destroy(Object obj) { if (obj) Engine.pending.Add(obj); }
        public static void Destroy(Object obj, float t) { if (obj) Engine.timed.Add(new KeyValuePair<double, Object>(Time.t + t, obj)); }
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        public static void DontDestroyOnLoad(Object obj) { if (obj) ((obj as Component)?.go ?? obj).keep = true; }

        // Deep copy of a GameObject hierarchy (or a component's GameObject); the copy keeps the local pose under `parent`.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.go;
            if (go == null) throw new NotSupportedException("Instantiate supports GameObjects and Components only");
            var map = new Dictionary<Object, Object>();
            var copy = Engine.Clone(go, parent, map);
            copy.name = go.name + "(Clone)";
            if (copy.activeInHierarchy) Engine.Wake(copy);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool active = true, dying;
        /// <summary>
        /// A plain field with no range check. Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Engine.Attach(this, transform);
            Engine.gos.Add(this);
        }
        public GameObject() : this("New Game Object") { }

        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get { for (var t = transform; t != null; t = t.par) if (!t.go.active) return false; return true; }
        }
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Engine.Attach(this, c);
            // Only ParticleSystem pulls in a required component here. Unity adds every component
            // named by a type's RequireComponent attributes.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            var mb = c as MonoBehaviour;
            if (mb != null && activeInHierarchy) Engine.Awaken(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (!c.dead && c is T x) return x;
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (includeInactive || activeInHierarchy) Collect(result, includeInactive);
        }
        void Collect<T>(List<T> into, bool inactive)
        {
            if (!inactive && !active) return;
            foreach (var c in comps) if (!c.dead && c is T x) into.Add(x);
            foreach (var k in transform.kids) k.go.Collect(into, inactive);
        }
        internal T FirstActive<T>()
        {
            if (!active) return default(T);
            var c = GetComponent<T>();
            if (c != null) return c;
            foreach (var k in transform.kids) { c = k.go.FirstActive<T>(); if (c != null) return c; }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.activeInHierarchy ? go.FirstActive<T>() : default(T);
        public T GetComponentInParent<T>()
        {
            for (var t = go.transform; t != null; t = t.par)
                if (t.go.activeInHierarchy) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);

        // Called on a fresh copy made by Instantiate after its fields were copied (deep-copy what must not be shared).
        internal virtual void Cloned() { }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so setting it calls nothing. Unity's enabled is a property that calls
        /// OnEnable or OnDisable on a MonoBehaviour.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCo(this, routine);
    }
}
