// Stand-in for the Unity engine's player loop (UnityEngine): Awake on add, Start before the first
// frame, coroutines, LateUpdate each frame, Destroy at the end of the frame or after a delay, with
// OnDestroy. Engine.Step is the one frame-step call for the example and the tests; it is not part
// of Unity. The life-cycle methods are called by name, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_toStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_toDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static int s_frame;

        /// <summary>The scene's root objects, in the order they were made.</summary>
        public static IList<GameObject> Roots => s_roots.AsReadOnly();

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime)
        {
            s_frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (var b in s_toStart.ToArray())
            {
                if (!b) { s_toStart.Remove(b); continue; }
                if (!b.gameObject.activeInHierarchy || !b.enabled) continue;
                s_toStart.Remove(b);
                Call(b, "Start");
            }

            foreach (var c in s_coroutines.ToArray())
            {
                if (!s_coroutines.Contains(c)) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { s_coroutines.Remove(c); continue; }
                if (c.m_frame >= s_frame || Time.time < c.m_resumeAt) continue;
                Advance(c);
            }

            // Only Start, coroutines, LateUpdate and the scheduled destruction run in a step;
            // unlike Unity, no Update, FixedUpdate or OnEnable is called.
            foreach (var b in s_live.ToArray())
                if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "LateUpdate");

            foreach (var pair in s_toDestroy.ToArray())
            {
                if (Time.time < pair.Value) continue;
                s_toDestroy.Remove(pair);
                DestroyNow(pair.Key);
            }
        }

        /// <summary>Runs frames of <paramref name="deltaTime"/> until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            var end = Time.time + seconds - deltaTime * 0.5f;
            while (Time.time < end) Step(deltaTime);
        }

        internal static void Wake(Component c)
        {
            if (c is ParticleSystem ps) ps.Awake();
            if (!(c is MonoBehaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            s_live.Add(b);
            s_toStart.Add(b);
            Call(b, "Awake");
        }

        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray()) if (c) Wake(c);
            foreach (var child in go.transform.m_children.ToArray()) WakeTree(child.gameObject);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c) => s_coroutines.Remove(c);

        private static void Advance(Coroutine c)
        {
            s_coroutines.Remove(c);
            try
            {
                if (!c.m_routine.MoveNext()) return;
            }
            catch (Exception e)
            {
                Report(e);
                return;
            }
            c.m_frame = s_frame;
            // Any value other than WaitForSeconds resumes the coroutine on the next step; unlike
            // Unity, yielding a Coroutine or another IEnumerator does not wait for it to finish.
            c.m_resumeAt = c.m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
            s_coroutines.Add(c);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!obj) return;
            s_toDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is Component c && !(obj is Transform))
            {
                c.gameObject.m_components.Remove(c);
                Kill(c);
                return;
            }
            var go = obj as GameObject ?? ((Component)obj).gameObject;
            var t = go.transform;
            if (t.m_parent != null) t.m_parent.m_children.Remove(t);
            else s_roots.Remove(go);
            DestroyTree(go);
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.m_components.ToArray()) Kill(c);
            go.m_destroyed = true;
        }

        private static void Kill(Component c)
        {
            if (c is MonoBehaviour b && b.m_awoken && !b.m_destroyed)
            {
                // Unlike Unity, which calls OnDisable before OnDestroy on an enabled, active
                // behaviour, this stub calls only OnDestroy.
                Call(b, "OnDestroy");
                s_live.Remove(b);
            }
            c.m_destroyed = true;
        }

        private static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (var type = b.GetType(); m == null && type != null; type = type.BaseType)
                    m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            try
            {
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException);
            }
        }

        /// <summary>As the engine does, an exception is written to the log and the frame goes on.</summary>
        private static void Report(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}
