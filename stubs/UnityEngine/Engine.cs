// Stand-in for Unity (UnityEngine): Engine - the host's frame loop (not a Unity type). Everything is simulated; no wall clock.
// One frame = one unscaled step of 0.02 s. Scaled dt = 0.02 * Time.timeScale; Time.deltaTime = Time.fixedDeltaTime = that dt
// (as in KSP's physics warp, the physics step grows with the time scale), and each frame does exactly one fixed step of it.
// With timeScale 0 there is no fixed step and scaled time stands still.
// Frame order: [Start*, FixedUpdate, rigidbody integration, FixedStepped, WaitForFixedUpdate coroutines]
//   Start*, Update, coroutines on null / WaitForSeconds (scaled) / WaitForSecondsRealtime (unscaled), LateUpdate, Destroy()s.
// (*Start runs for newly woken behaviours before their first FixedUpdate or Update, whichever comes first.)
// Exceptions thrown by messages, coroutines and events are logged and kept in Exceptions; the loop goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal const float Step = 0.02f;
        internal static readonly List<GameObject> gos = new List<GameObject>();
        internal static readonly List<MonoBehaviour> mbs = new List<MonoBehaviour>();
        internal static readonly List<Rigidbody> rbs = new List<Rigidbody>();
        internal static readonly List<Collider> cols = new List<Collider>();
        internal static readonly List<Coroutine> cos = new List<Coroutine>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<KeyValuePair<double, Object>> timed = new List<KeyValuePair<double, Object>>();
        static bool quit;

        public static event Action Resetting;
        public static event Action FixedStepped;
        public static bool QuitRequested => quit;
        internal static void Quit() => quit = true;
        public static readonly List<Exception> Exceptions = new List<Exception>();
        // True when DontDestroyOnLoad was called on the object's root GameObject (for the host's scene changes).
        public static bool KeptOnLoad(GameObject g)
        {
            var t = g.transform; while (t.par != null) t = t.par;
            return t.go.keep;
        }

        public static List<T> Live<T>() where T : Component
        {
            var r = new List<T>();
            foreach (var g in gos) if (!g.dead) foreach (var c in g.comps) if (!c.dead && c is T x) r.Add(x);
            return r;
        }

        public static void RunFrame()
        {
            Time.frame++;
            float ts = Time.timeScale;
            Time.ut += Step;
            Time.dt = Step * ts;
            Time.t += Time.dt;
            if (ts > 0f)
            {
                Starts();
                Each(FIXED);
                Physics.Integrate(Time.dt);
                Raise(FixedStepped);
                Resume(true);
            }
            Starts();
            Each(UPDATE);
            Resume(false);
            Each(LATE);
            for (int guard = 0; pending.Count > 0 && guard < 100; guard++)
            {
                var a = pending.ToArray(); pending.Clear();
                foreach (var o in a) Kill(o);
            }
            if (timed.Count > 0)
            {
                var due = timed.FindAll(p => p.Key <= Time.t + 1e-6);
                timed.RemoveAll(p => p.Key <= Time.t + 1e-6);
                foreach (var p in due) Kill(p.Value);
            }
            gos.RemoveAll(x => x.dead); mbs.RemoveAll(x => x.dead); rbs.RemoveAll(x => x.dead); cols.RemoveAll(x => x.dead);
            cos.RemoveAll(c => c.done);
        }

        public static void Run(float seconds)
        {
            double end = Time.t + seconds - 1e-6, uend = Time.ut + seconds - 1e-6;
            // While paused (timeScale 0) the same span of unscaled time is run instead.
            while (!quit && Time.t < end && (Time.timeScale > 0f || Time.ut < uend)) RunFrame();
        }

        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            double end = Time.t + maxSeconds - 1e-6, uend = Time.ut + maxSeconds - 1e-6;
            while (!done())
            {
                if (Time.t >= end || (Time.timeScale <= 0f && Time.ut >= uend)) return done();
                RunFrame();
            }
            return true;
        }

        public static void Reset()
        {
            foreach (var g in gos.ToArray()) if (!g.dead && g.transform.par == null) Kill(g);
            foreach (var g in gos.ToArray()) Kill(g);
            gos.Clear(); mbs.Clear(); rbs.Clear(); cols.Clear(); cos.Clear(); pending.Clear(); timed.Clear();
            Physics.ignored.Clear(); Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Time.rtBase += Time.ut; Time.t = Time.ut = 0; Random.InitState(1); Time.dt = Step; Time.frame = 0; Time.timeScale = 1f;
            quit = false; Camera.main = null; AudioListener.volume = 1f;
            Exceptions.Clear();
            Raise(Resetting);
        }

        internal static void Fail(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Exceptions.Add(e);
            Console.WriteLine("[Exception] " + e);
        }
        static void Raise(Action a) { try { a?.Invoke(); } catch (Exception e) { Fail(e); } }

        // ---- components and lifetimes
        internal static void Attach(GameObject g, Component c)
        {
            c.go = g; g.comps.Add(c);
            if (c is MonoBehaviour) mbs.Add((MonoBehaviour)c);
            else if (c is Rigidbody) rbs.Add((Rigidbody)c);
            else if (c is Collider) cols.Add((Collider)c);
        }

        internal static void Awaken(MonoBehaviour b)
        {
            b.awoken = true;
            Call(b, AWAKE);
            if (!b.dead && b.enabled) Call(b, ONENABLE);
        }

        // Runs the pending Awake of every behaviour now active under g (g itself is active in the hierarchy).
        internal static void Wake(GameObject g)
        {
            if (!g.active) return;
            foreach (var c in g.comps.ToArray()) { var b = c as MonoBehaviour; if (b != null && !b.dead && !b.awoken) Awaken(b); }
            foreach (var k in g.transform.kids.ToArray()) Wake(k.go);
        }

        internal static void Kill(Object o)
        {
            if ((object)o == null || o.dead) return;
            var g = o as GameObject;
            if (g != null)
            {
                KillGO(g);
                g.transform.par?.kids.Remove(g.transform);
                g.transform.par = null;
                return;
            }
            var c = o as Component;
            if (c is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (c != null) { KillComp(c); c.go.comps.Remove(c); return; }
            o.dead = true;
        }

        static void KillGO(GameObject g)
        {
            if (g.dead || g.dying) return;
            g.dying = true;   // guards re-entrant destroys; the GameObject stays alive for its components' OnDestroy
            var list = g.comps.ToArray();
            // Joints go before Rigidbodies (a Joint requires its Rigidbody).
            foreach (var c in list) if (c is Joint) KillComp(c);
            foreach (var c in list) if (!(c is Rigidbody) && !(c is Transform)) KillComp(c);
            foreach (var c in list) if (c is Rigidbody) KillComp(c);
            foreach (var k in g.transform.kids.ToArray()) KillGO(k.go);
            g.transform.dead = g.dead = true;
        }

        static void KillComp(Component c)
        {
            if (c.dead) return;
            var b = c as MonoBehaviour;
            // Only OnDestroy runs here, whereas Unity first calls OnDisable on an enabled
            // behaviour that is being destroyed.
            if (b != null && b.awoken) Call(b, ONDESTROY);
            c.dead = true;
        }

        // ---- messages
        const int AWAKE = 0, ONENABLE = 1, START = 2, FIXED = 3, UPDATE = 4, LATE = 5, ONDESTROY = 6;
        static readonly string[] names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> msgCache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] Msgs(Type t)
        {
            MethodInfo[] m;
            if (msgCache.TryGetValue(t, out m)) return m;
            m = new MethodInfo[names.Length];
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (int i = 0; i < names.Length; i++)
                for (var x = t; x != null && x != typeof(MonoBehaviour); x = x.BaseType)
                    if ((m[i] = x.GetMethod(names[i], bf, null, Type.EmptyTypes, null)) != null) break;
            return msgCache[t] = m;
        }

        static object Call(MonoBehaviour b, int msg)
        {
            var mi = Msgs(b.GetType())[msg];
            if (mi == null) return null;
            try { return mi.Invoke(b, null); } catch (Exception e) { Fail(e); return null; }
        }

        static void Starts()
        {
            foreach (var b in mbs.ToArray())
            {
                if (b.dead || !b.awoken || b.started || !b.enabled || !b.go.activeInHierarchy) continue;
                b.started = true;
                var r = Call(b, START) as IEnumerator;
                if (r != null && !b.dead) StartCo(b, r);
            }
        }

        static void Each(int msg)
        {
            foreach (var b in mbs.ToArray())
                if (!b.dead && b.started && b.enabled && Msgs(b.GetType())[msg] != null && b.go.activeInHierarchy) Call(b, msg);
        }

        // ---- coroutines
        internal static Coroutine StartCo(MonoBehaviour b, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!b || !b.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + (b ? b.name : "") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = b };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) cos.Add(co);
            return co;
        }

        // Runs a coroutine up to its next yield; nested IEnumerators run inline.
        static void Advance(Coroutine co)
        {
            while (true)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); } catch (Exception e) { Fail(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator) { co.stack.Push((IEnumerator)y); continue; }
                co.frame = Time.frame;
                // Anything else yielded, such as a Coroutine or WaitForEndOfFrame, resumes after
                // the next frame's Update. Unity would instead wait for that coroutine to finish,
                // or resume at the end of this same frame.
                co.kind = y is WaitForFixedUpdate ? 1 : y is WaitForSeconds ? 2 : y is WaitForSecondsRealtime ? 3 : 0;
                if (co.kind == 2) co.until = Time.t + ((WaitForSeconds)y).seconds;
                if (co.kind == 3) co.until = Time.ut + ((WaitForSecondsRealtime)y).waitTime;
                return;
            }
        }

        static void Resume(bool fixedStep)
        {
            foreach (var co in cos.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                bool go = fixedStep ? co.kind == 1
                    : co.kind != 1 && co.frame < Time.frame
                      && (co.kind == 0 || (co.kind == 2 ? Time.t : Time.ut) >= co.until - 1e-6);
                if (go) Advance(co);
            }
        }

        // ---- Instantiate
        internal static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneTree(src, parent, map, pairs);
            foreach (var p in pairs)
            {
                for (var t = p.Key.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    if (t == typeof(MonoBehaviour)) continue;
                    // Every instance field is copied, private or not, except those declared on
                    // MonoBehaviour itself. Unity's Instantiate copies only serialized fields, so
                    // other fields keep their initial values there.
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(p.Value, Remap(f.GetValue(p.Key), map));
                }
                p.Value.Cloned();
            }
            return root;
        }

        static GameObject CloneTree(GameObject s, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var d = new GameObject(s.name) { layer = s.layer, active = s.active };
            Transform st = s.transform, dt = d.transform;
            map[s] = d; map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            if (parent != null) { dt.par = parent; parent.kids.Add(dt); }
            foreach (var c in s.comps)
            {
                if (c.dead || c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(d, n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var k in st.kids) if (!k.dead) CloneTree(k.go, dt, map, pairs);
            return d;
        }

        // Objects inside the copied hierarchy map to their copies; arrays and List<T>s are copied (elements remapped).
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            var o = v as Object;
            if ((object)o != null) { Object m; return map.TryGetValue(o, out m) ? m : o; }
            var a = v as Array;
            if (a != null)
            {
                a = (Array)a.Clone();
                if (a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                return a;
            }
            var ty = v?.GetType();
            if (ty != null && ty.IsGenericType && ty.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(ty);
                foreach (var x in (IList)v) n.Add(Remap(x, map));
                return n;
            }
            // Other reference values, dictionaries included, are shared with the source rather
            // than copied. Unity does not serialize these, so a Unity clone never shares them.
            return v;
        }
    }
}
