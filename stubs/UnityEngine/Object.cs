// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object with the engine's
// null rules, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, and Instantiate's
// deep clone of a hierarchy. The life cycle that drives the scripts is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    public class Object
    {
        private static int nextId;
        internal readonly int m_InstanceID = ++nextId;
        internal bool m_Destroyed;
        private string m_Name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        // A destroyed object compares equal to null and converts to false, as in the engine.
        // C#'s own ?? and ?. see only a real null.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, false);
        /// <summary>The clone is placed before its scripts wake, as in the engine.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, false, (position, rotation));

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj) Engine.destroyQueue.Add((obj, Time.time + Mathf.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g) Engine.DestroyGameObject(g);
            else if (obj is Component c) Engine.DestroyComponent(c);
            else obj.m_Destroyed = true;
        }

        /// <summary>
        /// Clones an object. A GameObject is cloned with its whole hierarchy: components are new
        /// instances whose public and [SerializeField] fields are copied, with every reference into
        /// the source hierarchy pointed at its clone. asPrefab keeps the clone out of the scene, so
        /// no script on it runs until it is instantiated in turn.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool asPrefab, (Vector3, Quaternion)? place = null)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source)
            {
                // The copy shares its lists, arrays and other reference fields with the original,
                // since MemberwiseClone is shallow. Unity's Instantiate copies an asset's
                // serialised data instead.
                Object copy = (Object)original.MemberwiseClone();
                typeof(Object).GetField(nameof(m_InstanceID), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++nextId);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            root.name = source.name + "(Clone)";
            root.m_IsPrefab = asPrefab;
            if (parent) root.transform.SetParent(parent, worldPositionStays);
            if (place is (Vector3 position, Quaternion rotation)) { root.transform.position = position; root.transform.rotation = rotation; }
            Engine.Refresh(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, false) { layer = source.layer, tag = source.tag };
            clone.m_Active = source.m_Active;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component component in source.m_Components)
                if (!(component is Transform))
                    map[component] = clone.Attach(component.GetType());
            foreach (Transform child in source.transform.m_Children)
                CloneTree(child.gameObject, map).transform.AttachTo(clone.transform);
            return clone;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field))
                        field.SetValue(to, CloneValue(field.GetValue(from), map));
        }

        private static bool Serialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) &&
            SerializableType(field.FieldType);

        private static bool SerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsPointer) return false;
            if (type.IsArray) return type.GetArrayRank() == 1 && SerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(type.GetGenericArguments()[0]);
            // The engine serialises its own and the game's [Serializable] types, not the runtime's collections.
            return type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true;
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field of a [Serializable] class stays null in the clone. Unity's
                // serializer gives such a field a new default instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object clone) ? clone : o;
                case string _: return value;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    IList result = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) result.Add(CloneValue(item, map));
                    return result;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            // Serializable structs and classes are copied by value, with their references remapped.
            object instance = type.IsValueType ? value : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, instance, map);
            return instance;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        [SerializeField] internal bool m_Active = true;
        internal bool m_IsPrefab;
        internal readonly List<Component> m_Components = new List<Component>();
        public int layer;
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag that is not defined in the project
        /// is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool live)
        {
            this.name = name;
            m_Components.Add(new Transform { m_GameObject = this });
            Engine.objects.Add(this);
            if (live) Engine.Refresh(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (!transform.m_Parent || transform.m_Parent.gameObject.activeInHierarchy);
        /// <summary>Not an engine member: true when the object is in the scene rather than part of a prefab or asset.</summary>
        internal bool inScene => !transform.root.gameObject.m_IsPrefab;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            Engine.Refresh(this);
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            return component;
        }

        public Component AddComponent(Type componentType)
        {
            Component component = Attach(componentType);
            Engine.Refresh(this);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
                if (component is T match) return match;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component component in m_Components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component component in m_Components)
                if (component is T match) list.Add(match);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.m_Components)
                if (component is T match) list.Add(match);
            foreach (Transform child in gameObject.transform.m_Children.ToArray())
                Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched here too. Unity's GetComponentInParent returns
            // components only from active GameObjects.
            for (Transform t = transform; t; t = t.m_Parent)
                if (t.gameObject.GetComponent<T>() is T match && match != null) return match;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        internal override string GetName() => m_GameObject ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject) m_GameObject.name = value; }
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal int m_State;          // 0 new, 1 in Awake, 2 awake
        internal bool m_EnabledState;  // OnEnable has run and OnDisable has not
        internal bool m_Started;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Engine.Refresh(gameObject); }
        }
        public bool isActiveAndEnabled => m_EnabledState;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            // The routine starts even when the object is inactive. Unity logs an error and does
            // not start it.
            if (coroutine.Resume()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        /// <summary>Runs the routine to its next yield; false once it has finished.</summary>
        internal bool Resume()
        {
            if (!routine.MoveNext()) return false;
            // Any yield other than WaitForSeconds resumes on the next frame, including a yielded
            // Coroutine. In Unity, yielding a Coroutine waits until that coroutine finishes.
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            return true;
        }
    }
}
