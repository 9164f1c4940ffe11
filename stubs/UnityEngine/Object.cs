// Stand-in for the Unity engine (outside code): the object model. Not the engine itself; only what
// the project's scripts call, doing the plainest thing that lets them run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. Compares equal to null once destroyed, as the engine's does.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = string.Empty;

        internal bool IsDestroyed { get; set; }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => objectName;

        internal virtual void SetObjectName(string value) => objectName = value;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override int GetHashCode() => instanceId;

        private static bool IsAlive(Object o) => o is not null && !o.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            var aliveA = IsAlive(a);
            var aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj)) return;
            EngineHost.QueueDestroy(obj);
        }

        /// <summary>
        /// A copy of the object with its components and children, placed at the pose and woken, as
        /// a loaded object is, once it is whole. The engine's components keep all their state; a
        /// script keeps its serialized fields. A reference to an object or component inside the
        /// original, alone or in an array or list, points at its copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(original, null, copies);
            foreach (var (from, to) in copies)
            {
                if (from is Component component && from is not Transform) CopyFields(component, (Component)to, copies);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>The object, its components and its children, held inactive until their fields are copied.</summary>
        private static GameObject CopyHierarchy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            copy.SetActive(false);
            copy.tag = original.tag;
            copy.layer = original.layer;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (var component in original.LiveComponents().Where(c => c is not Transform).ToList())
            {
                copies[component] = copy.AddComponent(component.GetType());
            }
            foreach (var child in original.transform.Children)
            {
                CopyHierarchy(child.gameObject, copy.transform, copies).SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> copies)
        {
            if (from is Behaviour behaviour) ((Behaviour)to).enabled = behaviour.enabled;
            var engine = from.GetType().Assembly == typeof(Object).Assembly;
            for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var serialized = field.IsPublic ? !field.IsDefined(typeof(NonSerializedAttribute)) : field.IsDefined(typeof(SerializeField));
                    if (engine || serialized) field.SetValue(to, Remap(field.GetValue(from), copies));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            switch (value)
            {
                case Object o:
                    return copies.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (var i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(newArray.GetValue(i), copies), i);
                    return newArray;
                case IList list when list.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) newList.Add(Remap(item, copies));
                    return newList;
                default:
                    return value;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        /// <summary>Every live component of the type (on active objects unless includeInactive).</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in EngineHost.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                found.AddRange(go.LiveComponents().OfType<T>());
            }
            return found.ToArray();
        }
    }

    /// <summary>A data asset.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
