// Stand-in for Unity's UnityEngine: objects, game objects, components and the messages Unity sends them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly HashSet<Object> s_all = new HashSet<Object>();
        private string _name = "";
        internal bool _destroyed;
        public HideFlags hideFlags;

        public Object() { s_all.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object counts as null, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name;

        // Destroy waits for the end of the frame; DestroyImmediate does not.
        public static void Destroy(Object o) { if (o) Engine.s_doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) Engine.Kill(o); }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, t => t.SetPositionAndRotation(position, rotation));

        private static Object Copy(Object original, Transform parent, Action<Transform> place)
        {
            if (original is not GameObject source)
            {
                // A component or other non-GameObject is copied alone and shallowly, whereas
                // Unity's Instantiate of a component clones its whole game object.
                Object clone = (Object)original.MemberwiseClone();
                s_all.Add(clone);
                return clone;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyTree(source, map, pairs);
            // Fields are copied once the whole tree exists, so references into it point at the copies.
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, typeof(Component), map);
            copy.name = source.name + "(Clone)";
            // Placed before it wakes, so Awake sees where it is.
            copy.transform.Link(parent);
            place?.Invoke(copy.transform);
            Engine.Wake(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags, _active = source._active };
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component component in source._components.Where(c => c is not Transform))
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                map[component] = made;
                pairs.Add((component, made));
            }
            foreach (Transform child in from._children)
            {
                CopyTree(child.gameObject, map, pairs).transform.Link(to);
            }
            return copy;
        }

        // What Unity serialises: public fields and [SerializeField] ones.
        private static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != stop && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized)
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
            }
            Type type = value.GetType();
            // A value of a type not marked serialisable is shared with the original here. Unity
            // instead leaves the copy's field at its initial value.
            if (type.IsPrimitive || type.IsEnum || !type.IsSerializable || value is string) return value;
            // Only public and [SerializeField] fields are carried over, so a List comes out empty
            // in the copy. Unity copies a list's items.
            object made = type.IsValueType ? RuntimeHelpers.GetUninitializedObject(type) : Activator.CreateInstance(type, true);
            CopyFields(value, made, typeof(object), map);
            return made;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Engine.Wake(this);
        }

        internal void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.s_behaviours.Add(behaviour);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // A particle system brings its renderer, as in Unity.
            if (component is ParticleSystem) Attach(new ParticleSystemRenderer());
            Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go._components.OfType<T>());
            foreach (Transform child in go.transform._children) Collect(child.gameObject, found, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; Engine.Wake(gameObject); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _enabledSent;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().ToArray();
    }

    // Not Unity's API: the engine's loop, which the game stand-in, the example and the tests drive.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> s_doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: time moves on, Update, LateUpdate, then the deferred destroys.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Only Update and LateUpdate are sent. Start and FixedUpdate never run here, unlike in
            // Unity.
            Send("Update");
            Send("LateUpdate");
            Object[] doomed = s_doomed.ToArray();
            s_doomed.Clear();
            foreach (Object o in doomed)
                if (o) Kill(o);
        }

        // Everything goes, without a message, as when the program ends.
        public static void Reset()
        {
            foreach (Object o in Object.s_all) o._destroyed = true;
            Object.s_all.Clear();
            s_behaviours.Clear();
            s_doomed.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
                if (behaviour && behaviour._awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Call(behaviour, message);
        }

        // Awake the first time a behaviour is active in the hierarchy, OnEnable each time it becomes active and enabled.
        internal static void Wake(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (Component component in go._components.ToArray())
            {
                if (component is not MonoBehaviour behaviour || behaviour._destroyed) continue;
                if (active && !behaviour._awoken)
                {
                    behaviour._awoken = true;
                    Call(behaviour, "Awake");
                }
                bool on = active && behaviour.enabled;
                // No OnDisable is ever sent here. Deactivating, disabling or destroying only
                // clears the flag, whereas Unity sends OnDisable in each of these cases.
                if (on && !behaviour._enabledSent) Call(behaviour, "OnEnable");
                behaviour._enabledSent = on;
            }
            foreach (Transform child in go.transform._children.ToArray()) Wake(child.gameObject);
        }

        internal static void Kill(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) Kill(child.gameObject);
                foreach (Component component in go._components.ToArray())
                    if (component is not Transform) Kill(component);
                go.transform.Link(null);
                go.transform._destroyed = true;
                Object.s_all.Remove(go.transform);
            }
            else if (o is Component component)
            {
                if (component is Transform) return;
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour._awoken) Call(behaviour, "OnDestroy");
                    s_behaviours.Remove(behaviour);
                }
                component.gameObject._components.Remove(component);
            }
            o._destroyed = true;
            Object.s_all.Remove(o);
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            // An exception in one behaviour is logged and the frame goes on, as in Unity.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {type.Name}.{message}: {e.InnerException}"); }
        }
    }
}
