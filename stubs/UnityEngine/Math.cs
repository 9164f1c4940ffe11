// Stand-in for the Unity engine (outside code): the math types, as the project's scripts call them.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>Drops z, as the engine does when a Vector3 is given where a Vector2 is wanted.</summary>
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>This vector with length 1, or zero when it is too short to scale.</summary>
        public Vector3 normalized
        {
            get
            {
                var length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>
        /// Equals uses the approximate == here, so vectors within 1e-5 of each other are equal,
        /// while Unity's Equals compares each component exactly.
        /// </summary>
        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        /// <summary>The rotation that turns forward to the direction, keeping up as near up as it can.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = MathF.Atan2(forward.x, forward.z) * 180f / MathF.PI;
            float pitch = -MathF.Atan2(forward.y, MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) * 180f / MathF.PI;
            return AngleAxis(yaw, Vector3.up) * AngleAxis(pitch, Vector3.right);
        }

        /// <summary>A rotation of the given degrees about the axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var half = angle * MathF.PI / 360f;
            var n = axis / axis.magnitude;
            var s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new(0f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Infinity = float.PositiveInfinity;

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        /// <summary>Between a and b by t, with t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        /// <summary>Whether two floats are equal within a small relative margin.</summary>
        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    /// <summary>A half-line from an origin along a unit direction.</summary>
    public struct Ray
    {
        /// <summary>The direction given is normalized.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        /// <summary>
        /// Origin and direction are read-only here, while Unity's Ray lets both be set and
        /// normalizes a new direction.
        /// </summary>
        public Vector3 origin { get; }

        public Vector3 direction { get; }

        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    /// <summary>An infinite plane: a unit normal and its signed distance from the world origin.</summary>
    public struct Plane
    {
        /// <summary>
        /// The normal and distance are private here, while Unity exposes them as settable
        /// properties.
        /// </summary>
        private readonly Vector3 normal;
        private readonly float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        /// <summary>Positive on the side the normal points to, negative behind it.</summary>
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;

        public Vector3 ClosestPointOnPlane(Vector3 point) => point - normal * GetDistanceToPoint(point);
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        /// <summary>
        /// Center and size are read-only here, while Unity's Bounds lets center, size, extents, min
        /// and max be set.
        /// </summary>
        public Vector3 center { get; }

        public Vector3 size { get; }

        public Vector3 extents => size * 0.5f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        /// <summary>Whether the point lies inside the box or on its faces.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 low = min, high = max;
            return point.x >= low.x && point.x <= high.x
                && point.y >= low.y && point.y <= high.y
                && point.z >= low.z && point.z <= high.z;
        }

        /// <summary>The point clamped into the box: the point itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        /// <summary>
        /// Whether the ray meets the box; distance is along the ray to where it enters, or 0 when
        /// the origin is inside.
        /// </summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float enter = 0f, exit = float.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                float origin = Axis(ray.origin, axis), direction = Axis(ray.direction, axis);
                float low = Axis(min, axis), high = Axis(max, axis);
                if (Math.Abs(direction) < 1e-8f)
                {
                    if (origin < low || origin > high)
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                var t1 = (low - origin) / direction;
                var t2 = (high - origin) / direction;
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            return enter <= exit;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    /// <summary>A 2D rectangle from its lower-left corner.</summary>
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    /// <summary>A position and a rotation.</summary>
    [Serializable]
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    /// <summary>Random numbers.</summary>
    public static class Random
    {
        private static readonly System.Random random = new();

        /// <summary>A whole number from min up to, not including, max.</summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }
}
