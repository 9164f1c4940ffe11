// Stand-in for the Unity engine (outside code): physics. Nothing is simulated: colliders are boxes
// (rotation ignored) that rays are cast against, and a rigidbody keeps the velocity it is given.
namespace UnityEngine
{
    /// <summary>A shape on an object that rays hit; its bounds are an axis-aligned box.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The world box the collider takes up.</summary>
        public Bounds bounds => GetBounds();

        /// <summary>A shape without a size of its own: a point at the transform.</summary>
        internal virtual Bounds GetBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The point of the bounds nearest to the position: the position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>
        /// Casts the ray against this collider's bounds. As with the engine, a ray that starts
        /// inside the collider does not hit it.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var box = bounds;
            if (box.Contains(ray.origin) || !box.IntersectRay(ray, out var distance) || distance > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit(distance, this);
            return true;
        }
    }

    /// <summary>A box collider: size scaled by the transform, centred at the transformed center.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds GetBounds()
        {
            var scaled = Vector3.Scale(size, transform.lossyScale);
            return new Bounds(transform.TransformPoint(center), new Vector3(Mathf.Abs(scaled.x), Mathf.Abs(scaled.y), Mathf.Abs(scaled.z)));
        }
    }

    /// <summary>A mesh collider; without mesh data its bounds are a unit box scaled by the transform.</summary>
    public class MeshCollider : Collider
    {
        internal override Bounds GetBounds()
        {
            var scale = transform.lossyScale;
            return new Bounds(transform.position, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }
    }

    /// <summary>How AddForce applies its force.</summary>
    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    /// <summary>A capsule that moves a character; only its enabled state is used.</summary>
    public class CharacterController : Collider { }

    /// <summary>A physics body with mass 1: it keeps the velocities it is given; nothing moves it.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; } = Vector3.zero;

        public Vector3 angularVelocity { get; set; } = Vector3.zero;

        /// <summary>
        /// Impulse and VelocityChange change the velocity at once; Force and Acceleration act for
        /// the current frame's time.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            var instant = mode == ForceMode.Impulse || mode == ForceMode.VelocityChange;
            velocity += instant ? force : force * Time.deltaTime;
        }
    }

    /// <summary>Where a ray hit a collider.</summary>
    public struct RaycastHit
    {
        internal RaycastHit(float distance, Collider collider)
        {
            this.distance = distance;
            this.collider = collider;
        }

        public float distance { get; }

        public Collider collider { get; }
    }

    /// <summary>Scene queries over every enabled collider on an active object.</summary>
    public static class Physics
    {
        /// <summary>The nearest collider the ray hits within maxDistance; triggers count.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var found = false;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || !collider.Raycast(ray, out var hit, maxDistance))
                {
                    continue;
                }
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance);

        /// <summary>Transforms are read directly when a ray is cast, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
    }

    /// <summary>The layers; only the engine's built-in ones are known, since the project's settings are not here.</summary>
    public struct LayerMask
    {
        /// <summary>Default 0, TransparentFX 1, Ignore Raycast 2, Water 4, UI 5; any other name -1.</summary>
        public static int NameToLayer(string layerName) => layerName switch
        {
            "Default" => 0,
            "TransparentFX" => 1,
            "Ignore Raycast" => 2,
            "Water" => 4,
            "UI" => 5,
            _ => -1,
        };
    }
}
