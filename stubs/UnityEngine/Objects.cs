// Stand-in for the engine's object model: objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: an Object whose destroyed flag makes it compare equal to
    /// null, game objects that own a component list and a transform tree, and MonoBehaviour
    /// messages found by reflection and cached per type and name. Instantiating a GameObject or
    /// Component first builds an empty copy of the whole hierarchy, recording each original-to-copy
    /// pair in a map. It then copies serialized fields, so references into the hierarchy point at
    /// the copies while outside Objects stay shared. A hierarchy becoming active (through
    /// SetActive, SetParent or Instantiate) wakes its components with Awake then OnEnable.
    /// Deactivation and removal send OnDisable and OnDestroy. Destroy only queues on
    /// Engine.pendingDestroy, and coroutines step a stack of nested enumerators one yield at a
    /// time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>The copy Instantiate makes of an asset; a shallow one unless the asset needs more.</summary>
        protected virtual Object Duplicate() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!worldPositionStays || !(original is GameObject || original is Component)) return (T)Copy(original, parent, false, default, default);
            Transform t = (original as GameObject)?.transform ?? ((Component)(Object)original).gameObject.transform;
            return (T)Copy(original, parent, true, t.position, t.rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(original, parent, true, position, rotation);

        static Object Copy(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.Duplicate();
                asset.destroyed = false;
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.Clone(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (place) { copy.transform.position = position; copy.transform.rotation = rotation; }
            copy.Activate();
            return map[original];
        }

        public static void Destroy(Object obj) { if (obj) Engine.pendingDestroy.Add(obj); }
        /// <summary>
        /// The delay is ignored here, so the object is queued exactly as by Destroy(obj); Unity
        /// destroys it only after that many seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.Remove();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        public static T FindObjectOfType<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);
    }
#pragma warning restore CS0660, CS0661

    /// <summary>Copies a hierarchy as the engine's Instantiate does: a new object per component, serialized
    /// fields copied, references into the copied hierarchy pointing at the copies, assets shared.</summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = Shell(source, null, map, pairs);
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
            return copy;
        }

        static GameObject Shell(GameObject source, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.activeSelfValue = source.activeSelf;
            if (parent != null) go.transform.SetParent(parent, false);
            map[source] = go;
            foreach (Component c in source.components)
            {
                Component target = c is Transform ? go.transform : go.Attach(c.GetType(), false);
                map[c] = target;
                pairs.Add(new KeyValuePair<Component, Component>(c, target));
            }
            foreach (Transform child in source.transform.children) Shell(child.gameObject, go.transform, map, pairs);
            return go;
        }

        static bool Serialized(FieldInfo f, bool engine)
        {
            if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (engine) return true;
            return !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        }

        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (; type != null && type != typeof(object) && type != typeof(Object); type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(Fields))
                    if (Serialized(f, engine) && TryCopy(f.GetValue(from), f.FieldType, map, out object value)) f.SetValue(to, value);
            }
        }

        static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value == null || value is string || declared.IsPrimitive || declared.IsEnum) return true;
            if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) result = mapped; return true; }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) if (TryCopy(array.GetValue(i), element, map, out object item)) copy.SetValue(item, i);
                result = copy; return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(TryCopy(item, element, map, out object c) ? c : null);
                result = list; return true;
            }
            if (type.IsValueType) { object boxed = value; CopyFields(value, boxed = Activator.CreateInstance(type), type, map); result = boxed; return true; }
            if (!type.IsSerializable || type.IsGenericType) return false;
            object instance = type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type, true)
                : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            CopyFields(value, instance, type, map);
            result = instance; return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when a tag that is not
        /// defined in the project is assigned.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = (Transform)Attach(typeof(Transform), false); all.Add(this); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (Type t in types) AddComponent(t); }

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy;
            if (!value && before) Deactivate();
            activeSelfValue = value;
            if (value && activeInHierarchy) Activate();
        }

        internal Component Attach(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.name = name;
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
            if (wake && activeInHierarchy) c.Wake();
            return c;
        }

        /// <summary>Awakes and enables every component of an active hierarchy that has not run yet.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (!c.destroyed) c.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Activate();
        }

        void Deactivate()
        {
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Deactivate();
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb) mb.Sleep();
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + name + "'.");
            if (c is MonoBehaviour mb) mb.Finish();
            components.Remove(c);
            c.destroyed = true;
        }

        internal void Remove()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Remove();
            if (activeInHierarchy) Deactivate();
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb) mb.Finish();
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            return Attach(type, true);
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
        /// <summary>
        /// Only an exact name match is found here, so a path such as "Parent/Child" gives null
        /// unless some object has that literal name; Unity's GameObject.Find treats a name
        /// containing '/' as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        internal virtual void Wake() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponent(string type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && owner != null && owner.activeInHierarchy && mb.awake) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && owner != null && owner.activeInHierarchy;
    }

    public sealed class Transform : Component, IEnumerable
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        Matrix4x4 Local => Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
        public Matrix4x4 localToWorldMatrix => m_Parent == null ? Local : m_Parent.localToWorldMatrix * Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            for (Transform t = parent; t != null; t = t.m_Parent) if (t == this) throw new InvalidOperationException("Cannot parent a transform to its own child");
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool wasActive = owner.activeInHierarchy;
            m_Parent?.children.Remove(this);
            m_Parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            if (!wasActive && owner.activeInHierarchy) owner.Activate();
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }
        /// <summary>Finds a direct child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal readonly int frame = Time.frameCount;
        internal float resumeAt;
        internal Coroutine waitFor;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        /// <summary>Runs the routine to its next yield; false when it has ended.</summary>
        internal bool Step()
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                object yielded = stack.Peek().Current;
                if (yielded is WaitForSecondsRealtime wait) resumeAt = Time.realtimeSinceStartup + wait.waitTime;
                else if (yielded is Coroutine other) waitFor = other;
                else if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            done = true;
            return false;
        }
    }

    public sealed class WaitForSecondsRealtime { public float waitTime; public WaitForSecondsRealtime(float time) { waitTime = time; } }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awake, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal object Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal override void Wake()
        {
            if (awake) return;
            awake = true;
            Send("Awake");
            if (enabled && !destroyed && gameObject.activeInHierarchy) Send("OnEnable");
        }
        internal void Sleep()
        {
            StopAllCoroutines();
            if (awake && enabled) Send("OnDisable");
        }
        internal void Finish()
        {
            if (!awake) return;
            if (gameObject.activeInHierarchy) Sleep();
            Send("OnDestroy");
            awake = false;
        }
        internal void RunStart()
        {
            started = true;
            if (Send("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (Coroutine c in Engine.coroutines) if (c.owner == this) c.done = true; }
    }
}
