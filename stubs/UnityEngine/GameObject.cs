// Stand-in for the Unity engine (outside code): game objects and their components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>An object in the scene holding components, with a transform always first.</summary>
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        private bool activeSelfValue = true;

        /// <summary>Whether Awake/OnEnable have run for the current activation.</summary>
        internal bool ActivatedNow { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            EngineHost.Register(this);
            ActivatedNow = true;
            foreach (var type in componentTypes) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is stored here, while Unity only accepts layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            RefreshActivation();
        }

        /// <summary>Runs Awake/OnEnable or OnDisable down the hierarchy where the active state changed.</summary>
        internal void RefreshActivation()
        {
            if (IsDestroyed) return;
            var nowActive = activeInHierarchy;
            if (nowActive != ActivatedNow)
            {
                ActivatedNow = nowActive;
                foreach (var c in LiveComponents().OfType<Behaviour>().ToList())
                {
                    if (nowActive) c.Activate();
                    else c.Deactivate();
                }
            }
            foreach (var child in transform.Children.ToList()) child.gameObject.RefreshActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Attributes on the added type, such as RequireComponent and
            // DisallowMultipleComponent, are not looked at here, while Unity adds the required
            // components and refuses a second copy where one is disallowed.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                if (component is MonoBehaviour mb) EngineHost.RegisterBehaviour(mb);
                if (ActivatedNow) behaviour.Activate();
            }
            return component;
        }

        internal IEnumerable<Component> LiveComponents() => components.Where(c => !c.IsDestroyed);

        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponent<T>() => LiveComponents().OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => LiveComponents().FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => LiveComponents().OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.LiveComponents().OfType<T>());
            foreach (var child in go.transform.Children) CollectInChildren(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Inactive game objects on the way up are searched here too, while Unity's
        /// GetComponentInParent without includeInactive passes over them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        internal override string GetObjectName() => gameObject.name;

        internal override void SetObjectName(string value) => gameObject.name = value;

        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        private bool enabledValue = true;
        private bool awoken;
        private bool enabledNow;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!gameObject.ActivatedNow || IsDestroyed) return;
                if (value) Activate();
                else Deactivate();
            }
        }

        public bool isActiveAndEnabled => enabledNow && !IsDestroyed;

        internal bool Awoken => awoken;

        /// <summary>Awake once, then OnEnable when enabled.</summary>
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                EngineHost.SendMessage(this, "Awake");
            }
            if (enabledValue && !enabledNow && !IsDestroyed)
            {
                enabledNow = true;
                EngineHost.SendMessage(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!enabledNow) return;
            enabledNow = false;
            OnDeactivated();
            EngineHost.SendMessage(this, "OnDisable");
        }

        internal virtual void OnDeactivated() { }
    }
}
