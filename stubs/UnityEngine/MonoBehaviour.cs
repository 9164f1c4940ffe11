// Stand-in for the Unity engine (outside code): scripts and the transform hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A script; the host sends it the engine's messages by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Imitates Unity's script base and transform hierarchy; world pose is recomputed up the
        /// parent chain on each read.
        /// </summary>
        internal bool Started { get; set; }

        /// <summary>Runs the routine up to its first yield now, then steps it once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return new Coroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        /// <summary>Calls the method by name after the given game time.</summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeAfter(methodName, time));

        /// <summary>
        /// Invoke runs as a coroutine here, so StopAllCoroutines also drops a pending call; in
        /// Unity only CancelInvoke does.
        /// </summary>
        private IEnumerator InvokeAfter(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            EngineHost.SendMessage(this, methodName);
        }

        public void StopAllCoroutines() => Coroutine.StopAll(this);

        /// <summary>Coroutines end when their object is deactivated; disabling the script alone keeps them.</summary>
        internal override void OnDeactivated()
        {
            if (!gameObject.activeInHierarchy || IsDestroyed) StopAllCoroutines();
        }
    }

    /// <summary>Position, rotation and scale in a parent/child hierarchy.</summary>
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; } = Vector3.zero;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        internal void RemoveChild(Transform child) => children.Remove(child);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public int GetSiblingIndex() =>
            parentTransform != null ? parentTransform.children.IndexOf(this) : EngineHost.RootIndex(gameObject);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            EngineHost.Reroot(gameObject);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            gameObject.RefreshActivation();
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Scales by lossyScale along this transform's own axes, unlike Unity: parent scale
        /// (2,1,1), child turned 90° about z, local (1,0,0) gives (0,2,0) here, (0,1,0) in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
    }
}
