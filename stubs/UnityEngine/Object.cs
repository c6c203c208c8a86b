// Plain stand-in for the Unity engine (UnityEngine.dll): objects, components and one frame loop,
// only as far as the plug-in and the game stand-in use them. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int id = --nextId;
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; } = "";
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which defers it to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) b.Call("OnDisable");
                c.Call("OnDestroy");
                if (c is MonoBehaviour mb) mb.coroutines.Clear();
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>A copy; for a component, a copy of its whole GameObject, and the copy's matching component.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is Component c && !(c is Transform))
            {
                var copy = (GameObject)c.gameObject.CloneObject();
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            return (T)original.CloneObject();
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        /// <summary>A shallow copy that is registered as a new live object.</summary>
        protected virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, --nextId);
            Live.Add(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live) if (o is T t && !(o is Component c && !c.gameObject.activeInHierarchy)) list.Add(t);
            return list.ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Live) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObjectRef = this };
            components.Add(transform);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        /// <summary>Activates or deactivates; a component that never woke gets Awake on its first activation, as in Unity.</summary>
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            var all = GetComponentsInChildren<Component>(true);
            var before = new bool[all.Length];
            for (int i = 0; i < all.Length; i++) before[i] = ActiveAndEnabled(all[i]);
            selfActive = value;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c.gameObject.activeInHierarchy) c.Wake();
                bool after = ActiveAndEnabled(c);
                if (before[i] != after) c.Call(after ? "OnEnable" : "OnDisable");
            }
        }

        private static bool ActiveAndEnabled(Component c) => c is Behaviour b && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Adds a component; a behaviour gets Awake and, while active, OnEnable, as in Unity.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.Wake();
                if (c is Behaviour b && b.enabled) b.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Only this object and its components are copied here; child objects are not, unlike
        /// Unity, where Instantiate copies the whole hierarchy.
        /// </summary>
        protected override Object CloneObject()
        {
            var copy = new GameObject(name) { layer = layer };
            copy.selfActive = selfActive;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.CloneComponent();
                clone.gameObjectRef = copy;
                copy.components.Add(clone);
            }
            foreach (var c in copy.components.ToArray())
            {
                if (!copy.activeInHierarchy) break;
                c.Wake();
                if (c is Behaviour b && b.enabled) b.Call("OnEnable");
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        private bool awoken;
        public GameObject gameObject => gameObjectRef;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }
        public Transform transform => gameObjectRef.transform;

        public T GetComponent<T>() where T : class => gameObjectRef.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        internal Object CloneComponent()
        {
            var copy = (Component)CloneObject();
            copy.awoken = false;
            if (copy is MonoBehaviour b) b.coroutines = new List<KeyValuePair<string, IEnumerator>>();
            return copy;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message method (Awake, Update, ...) the way the engine does, by name.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            // An exception from the message reaches the caller here, wrapped by reflection, unlike
            // Unity, which logs it and goes on.
            method?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (gameObjectRef != null && gameObjectRef.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<KeyValuePair<string, IEnumerator>> coroutines = new List<KeyValuePair<string, IEnumerator>>();

        public Coroutine StartCoroutine(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The coroutine's body does not start here; its first step runs in the next
            // EngineLoop.Step, unlike Unity, which runs it at once up to its first yield.
            var routine = (IEnumerator)method.Invoke(this, null);
            coroutines.Add(new KeyValuePair<string, IEnumerator>(methodName, routine));
            return new Coroutine();
        }

        public void StopCoroutine(string methodName) => coroutines.RemoveAll(c => c.Key == methodName);

        /// <summary>Names of the coroutines this behaviour runs now.</summary>
        public IEnumerable<string> RunningCoroutines { get { foreach (var c in coroutines) yield return c.Key; } }
    }

    public sealed class Coroutine { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentRef;

        /// <summary>
        /// position is a plain value here, independent of the parent, unlike Unity, where it is the
        /// world position and follows the parent's movement.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

        public Transform parent
        {
            get => parentRef;
            set { parentRef?.children.Remove(this); parentRef = value; value?.children.Add(this); }
        }
    }

    /// <summary>
    /// The engine's frame loop: advances Time, then calls Update and LateUpdate on every enabled
    /// behaviour of an active object, then steps each running coroutine once.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = new List<MonoBehaviour>();
            foreach (var o in Object.Live) if (o is MonoBehaviour b) behaviours.Add(b);
            // Start is never called here, unlike Unity, which calls it once before a behaviour's
            // first Update.
            foreach (var b in behaviours) if (Runs(b)) b.Call("Update");
            foreach (var b in behaviours) if (Runs(b)) b.Call("LateUpdate");
            // Coroutines step after LateUpdate and advance once per frame whatever they yield,
            // unlike Unity, which resumes a yield null after Update and before LateUpdate and
            // honours waits such as WaitForSeconds.
            foreach (var b in behaviours)
            {
                if (!Runs(b)) continue;
                foreach (var c in b.coroutines.ToArray())
                    if (!c.Value.MoveNext()) b.coroutines.Remove(c);
            }
        }

        private static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;
    }
}
