// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour, ScriptableObject, Resources), so the plugin runs outside Unity.
// Not Unity: only the members the plugin and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, so the Find* calls can search them.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string _name = "";

        public Object() { Live.Add(this); }

        public string name { get => NameOf(); set => SetName(value); }
        public HideFlags hideFlags { get; set; }
        internal virtual string NameOf() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        // A destroyed object compares equal to null and converts to false, as in Unity.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj)
        {
            // Unlike Unity, which destroys the object at the end of the frame, this stub destroys
            // it and all its children and components at once, so it compares equal to null right
            // after this call.
            if (!obj) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Unlike Unity, which can clone any Object, including a lone component or a
            // ScriptableObject, this stub throws for anything but a GameObject.
            GameObject source = original as GameObject ?? throw new ArgumentException("Only GameObjects can be instantiated here.");
            GameObject clone = source.Clone(parent);
            clone.name = source.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.RunAwake();
            return clone as T;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Unlike Unity, which leaves out inactive objects and assets, this stub returns
        /// GameObjects themselves even when they are inactive or prefab assets, because the filter
        /// tests only components.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || (!c.gameObject.isPrefabAsset && c.gameObject.activeInHierarchy)).ToArray();
    }

    public static class Resources
    {
        // Loaded objects of the type, prefab assets and inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool activeSelf = true;
        internal bool isPrefabAsset;
        public Scene scene { get; internal set; } = SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            AttachComponent(rect ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        /// <summary>Stand-in only: a prefab asset, which runs no messages and is found only by Resources.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            GameObject prefab = new GameObject(name) { isPrefabAsset = true };
            foreach (Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        public Transform transform { get; private set; }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, this stub only stores the flag: no OnEnable or OnDisable runs, and Awake
        /// is never run late for an object activated after creation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            AttachComponent(component);
            if (!isPrefabAsset && component is MonoBehaviour behaviour) behaviour.RunMessage("Awake");
            return component;
        }

        void AttachComponent(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Transform t) transform = t;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        internal IEnumerable<Component> Components => components;
        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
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

        /// <summary>Finds an active object by its slash-separated path from a root object.</summary>
        public static GameObject Find(string path)
        {
            // Unlike Unity, where a name without slashes finds an active object anywhere in the
            // hierarchy, this stub always matches the first segment against root objects only.
            string[] parts = path.Trim('/').Split('/');
            foreach (GameObject root in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.isPrefabAsset && g.activeInHierarchy && g.name == parts[0]))
            {
                Transform current = root.transform;
                for (int i = 1; i < parts.Length && current != null; i++)
                    current = current.children.FirstOrDefault(c => c.name == parts[i] && c.gameObject.activeInHierarchy);
                if (current != null) return current.gameObject;
            }
            return null;
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject clone = new GameObject(name);
            clone.components.Clear();
            clone.activeSelf = activeSelf;
            foreach (Component original in components)
            {
                Component copy = original.CopyFor(clone);
                if (copy is Transform t) { t.children = new List<Transform>(); t.parent_ = null; }
                clone.AttachComponent(copy);
            }
            clone.transform.SetParent(parent, true);
            foreach (Transform child in transform.children.ToList()) child.gameObject.Clone(clone.transform);
            return clone;
        }

        internal void RunAwake()
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.RunMessage("Awake");
            foreach (Transform child in transform.children.ToList()) child.gameObject.RunAwake();
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.OnDestroyed();
            foreach (Component component in components.ToList()) component.OnDestroyed();
            transform.SetParent(null, true);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override string NameOf() => gameObject != null ? gameObject.name : base.NameOf();
        internal override void SetName(string value) { if (gameObject != null) gameObject.name = value; else base.SetName(value); }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void OnDestroyed()
        {
            gameObject?.RemoveComponent(this);
            base.OnDestroyed();
        }

        internal Component CopyFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            Live.Add(copy);
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => parent_; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // Unlike Unity, worldPositionStays is ignored and positions are never made local, so
            // moving a parent leaves its children where they were.
            parent_?.children.Remove(this);
            parent_ = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Unlike Unity, where the rect's origin is offset by the pivot and its size follows the
        /// anchors, this stub always places it at 0,0 with sizeDelta as its size.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal float ResumeAt;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            // Runs to its first yield at once, as Unity does.
            EngineLoop.Step(coroutine);
            return coroutine;
        }

        /// <summary>Calls a Unity message (Awake, Update, OnGUI, ...) if this behaviour declares it.</summary>
        internal void RunMessage(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, message)] = method;
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            RunMessage("OnDestroy");
            EngineLoop.Coroutines.RemoveAll(c => c.Owner == this);
            base.OnDestroyed();
        }
    }

    public static class Debug
    {
        /// <summary>Stand-in only: every line logged here, as ManualLogSource.Written.</summary>
        public static event Action<string> Written;
        public static void Log(object message) { Console.WriteLine(message); Written?.Invoke(message?.ToString()); }
        public static void LogException(Exception exception) => Log("[Exception] " + exception);
    }
}
