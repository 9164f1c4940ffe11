// Stand-in for the Unity engine (outside code): the object model. Not the engine itself; only what
// the project's scripts call, doing the plainest thing that lets them run.
using System;
using System.Collections.Generic;
using System.Linq;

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

        public int GetInstanceID() => instanceId;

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

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            EngineHost.DestroyNow(obj);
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
