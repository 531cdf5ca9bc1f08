// Stand-in for the Unity engine (core object model): Object with Unity's destroyed-object null,
// GameObject, Component, Transform, RectTransform, Behaviour, MonoBehaviour and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type form exists here; Unity also has constructors taking two or three
        /// types, filling m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        static int s_NextId;
        internal readonly int m_Id = ++s_NextId;
        internal bool m_Destroyed;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_Id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => EngineHost.DestroyObject(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go))
            {
                return;
            }
            var t = go.transform;
            while (t.m_Parent != null)
            {
                t = t.m_Parent;
            }
            t.gameObject.m_DontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true);

        public static T FindObjectOfType<T>() where T : Object
            => EngineHost.s_Objects.ToArray().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_DontDestroy, m_Dying;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            EngineHost.s_Objects.Add(this);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            m_ActiveSelf = value;
            EngineHost.Refresh(this);
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(type.IsInstanceOfType);

        // The object itself is always searched; below it, only children that are active themselves.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            // Unity returns a component only from an active GameObject, so an inactive object's
            // own component is not found without includeInactive; here it always is.
            var found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.m_Children.Count; i++)
            {
                var child = transform.m_Children[i].gameObject;
                if (includeInactive || child.m_ActiveSelf)
                {
                    found = child.GetComponentInChildren<T>(includeInactive);
                }
            }
            return found;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (t.gameObject.GetComponent<T>() is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform))
                {
                    EnsureRectTransform();
                }
                return transform;
            }
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(need.m_Type0) == null)
                {
                    AddComponent(need.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b)
            {
                EngineHost.Refresh(b);
            }
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineHost.Track(c);
        }

        // A component that requires a RectTransform turns the plain Transform into one.
        void EnsureRectTransform()
        {
            var old = transform;
            if (old is RectTransform)
            {
                return;
            }
            var rt = new RectTransform { m_GameObject = this, m_Parent = old.m_Parent, localPosition = old.localPosition, localRotation = old.localRotation, localEulerAngles = old.localEulerAngles };
            rt.m_Children.AddRange(old.m_Children);
            rt.m_Children.ForEach(c => c.m_Parent = rt);
            if (old.m_Parent != null)
            {
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            }
            m_Components[0] = rt;
            old.m_Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    // Positions only: the world position is the parent's position plus the local one.
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Kept apart from localRotation, so setting one leaves the other unchanged; in Unity both
        /// describe the same rotation.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }
        public Vector3 position
        {
            // Parent rotation and scale never affect the world position here, while Unity applies
            // both.
            get => m_Parent == null ? localPosition : m_Parent.position + localPosition;
            set => localPosition = m_Parent == null ? value : value - m_Parent.position;
        }
        public Transform parent { get => m_Parent; set => SetParent(value); }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent))
            {
                return;
            }
            var world = position;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            EngineHost.Refresh(gameObject);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                t = t.m_Children.Find(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Maps straight onto localPosition; in Unity the anchored position is measured from the
        /// anchors and pivot, so the two differ once those are set.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal bool m_Awoken, m_OnEnabled, m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    EngineHost.Refresh(this);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_Done = true;
            }
        }
        public void StopAllCoroutines() => EngineHost.StopCoroutines(this);
    }

    // Instantiate: new component instances (field initialisers run), serialized fields copied,
    // references into the cloned hierarchy pointed at the clones.
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool withParent)
        {
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (Object.IsNull(src))
            {
                throw new ArgumentException("The Object you want to instantiate is null or not a GameObject or Component.");
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = CloneTree(src, map, pairs);
            root.name = src.name + "(Clone)";
            if (withParent && parent != null)
            {
                root.transform.m_Parent = parent;
                parent.m_Children.Add(root.transform);
            }
            else
            {
                root.transform.localPosition = src.transform.position;
            }
            foreach (var (from, to) in pairs)
            {
                for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    CopyFields(t, from, to, map, 0);
                }
            }
            EngineHost.Refresh(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var st = src.transform;
            var go = new GameObject(src.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = src.layer, m_ActiveSelf = src.m_ActiveSelf };
            var gt = go.transform;
            gt.localPosition = st.localPosition;
            gt.localRotation = st.localRotation;
            gt.localEulerAngles = st.localEulerAngles;
            if (st is RectTransform sr)
            {
                ((RectTransform)gt).sizeDelta = sr.sizeDelta;
            }
            map[src] = go;
            map[st] = gt;
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                var c = src.m_Components[i];
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.m_Children.ToArray())
            {
                var cg = CloneTree(child.gameObject, map, pairs);
                cg.transform.m_Parent = gt;
                gt.m_Children.Add(cg.transform);
            }
            return go;
        }

        static void CopyFields(Type t, object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in t.GetFields(Fields))
            {
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                    && TryCopy(f.GetValue(from), f.FieldType, map, depth, out var value))
                {
                    f.SetValue(to, value);
                }
            }
        }

        static bool TryCopy(object v, Type ft, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (typeof(Object).IsAssignableFrom(ft))
            {
                if (v is Object o && map.TryGetValue(o, out var clone))
                {
                    result = clone;
                }
                return true;
            }
            // Structs are copied whole: a struct holding a reference into the cloned hierarchy
            // keeps pointing at the original, and fields Unity would skip come along, whereas
            // Unity serializes a struct field by field.
            if (ft.IsValueType || ft == typeof(string))
            {
                return true;
            }
            if (!Copyable(ft) || depth > 10)
            {
                return false;
            }
            if (v == null)
            {
                // A null custom class stays null in the clone; Unity's serializer, without
                // SerializeReference, gives such a field a new empty instance.
                return true;
            }
            if (v is IList list && (ft.IsArray || ft.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = ft.IsArray ? ft.GetElementType() : ft.GetGenericArguments()[0];
                var copy = ft.IsArray ? Array.CreateInstance(et, list.Count) : (IList)Activator.CreateInstance(ft);
                for (int i = 0; i < list.Count; i++)
                {
                    TryCopy(list[i], et, map, depth + 1, out var item);
                    if (ft.IsArray)
                    {
                        copy[i] = item;
                    }
                    else
                    {
                        copy.Add(item);
                    }
                }
                result = copy;
                return true;
            }
            // Copies the value's runtime type, so a derived class survives; Unity's serializer,
            // without SerializeReference, rebuilds the field's declared type and drops the derived
            // data.
            var obj = Activator.CreateInstance(v.GetType(), true);
            for (var t = v.GetType(); t != typeof(object); t = t.BaseType)
            {
                CopyFields(t, v, obj, map, depth + 1);
            }
            result = obj;
            return true;
        }

        // Unity serializes objects, plain values, arrays and lists of those, and [Serializable] classes
        // of the game (not dictionaries, delegates or other library types).
        static bool Copyable(Type t)
        {
            if (typeof(Object).IsAssignableFrom(t) || t.IsValueType || t == typeof(string))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && Copyable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Copyable(t.GetGenericArguments()[0]);
            }
            var asm = t.Assembly.GetName().Name;
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
                && !asm.StartsWith("System") && !asm.StartsWith("Microsoft") && !asm.StartsWith("Newtonsoft") && asm != "mscorlib" && asm != "netstandard";
        }
    }
}
