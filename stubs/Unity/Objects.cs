// Stand-in for the Unity engine's object model (UnityEngine): objects and their bool and == tests,
// GameObject, Component, Behaviour, MonoBehaviour and Transform with a real hierarchy,
// Instantiate copying a hierarchy as the engine's serialisation does, and Destroy. Not Unity's
// code; written from what the plug-in calls. The frame loop is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontUnloadUnusedAsset = 32,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public HideFlags hideFlags;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        public int GetInstanceID() => m_instanceId;

        /// <summary>A destroyed object tests false, as a missing one does.</summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a, bGone = !b;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => m_instanceId;
        /// <summary>
        /// Unity's Object.ToString puts the type in parentheses after the name; this stub returns
        /// the name alone.
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            Cloner.Clone(original, parent, instantiateInWorldSpace);

        /// <summary>Destroys at the end of the frame, or once <paramref name="t"/> seconds have passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.ScheduleDestroy(obj, t);

        /// <summary>One scene only, so there is no load to survive.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_building;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            Engine.s_roots.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy =>
            m_activeSelf && !m_building && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (activeInHierarchy) Engine.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_gameObject.m_components)
                if (c is T t && c) return t;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found, bool below)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.m_components)
                if (c is T typed && c) found.Add(typed);
            foreach (var child in t.m_children.ToArray()) Collect(child, includeInactive, found, true);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        /// <summary>
        /// Unity calls OnEnable or OnDisable when this flag changes on an active object; here the
        /// setter only stores the value.
        /// </summary>
        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal int m_frame;
        internal float m_resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent => m_parent;

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            var wasActive = gameObject.activeInHierarchy;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else Engine.s_roots.Remove(gameObject);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            else Engine.s_roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!wasActive && gameObject.activeInHierarchy) Engine.WakeTree(gameObject);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.m_children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    /// <summary>
    /// Instantiate: copies a hierarchy, each component with its public and [SerializeField]
    /// fields; private state starts fresh and references inside the copy point into the copy.
    /// </summary>
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldSpace) where T : Object
        {
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            // Unity's Instantiate also copies other kinds of object, such as meshes; this stub
            // throws for anything that is neither a GameObject nor a component.
            if (sourceGo == null) throw new ArgumentException("Instantiate: only GameObjects and components are copied here.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(sourceGo, map);
            copy.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);

            var t = copy.transform;
            if (parent != null)
            {
                Engine.s_roots.Remove(copy);
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (worldSpace)
                {
                    t.position = sourceGo.transform.position;
                    t.rotation = sourceGo.transform.rotation;
                }
            }
            else
            {
                t.localPosition = sourceGo.transform.position;
                t.localRotation = sourceGo.transform.rotation;
            }
            Unbuild(copy);
            if (copy.activeInHierarchy) Engine.WakeTree(copy);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.m_building = true;
            copy.hideFlags = source.hideFlags & ~HideFlags.HideInHierarchy;
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            var st = source.transform;
            var ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            foreach (var c in source.m_components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in st.m_children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                Engine.s_roots.Remove(childCopy);
                childCopy.transform.m_parent = ct;
                ct.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void Unbuild(GameObject go)
        {
            go.m_building = false;
            foreach (var child in go.transform.m_children) Unbuild(child.gameObject);
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                // Unity copies fields of a [Serializable] class type by value and does not copy
                // other class types. Here any such value, including dictionaries and plain
                // objects, is handed over as the same instance, so the source and the copy share
                // it.
                default:
                    return value;
            }
        }
    }
}
