// Stand-in for the Unity engine: only the members that the plugin and the game's stand-ins use.
// Left-handed like Unity: LookRotation turns +z onto forward. System.Numerics does the math.
using N = System.Numerics;

namespace UnityEngine
{
    public class Component
    {
        /// <summary>
        /// Each component gets its own Transform here, while in Unity the components of one
        /// GameObject share its Transform.
        /// </summary>
        public Transform transform { get; } = new Transform();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = new Quaternion { q = N.Quaternion.Identity };

        public Vector3 forward => new Vector3(N.Vector3.Transform(N.Vector3.UnitZ, rotation.q));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal N.Vector3 N => new N.Vector3(x, y, z);

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => sqrMagnitude > 1e-10f ? this * (1f / (float)System.Math.Sqrt(sqrMagnitude)) : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        /// <summary>A zero forward gives no rotation, as in Unity.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude == 0f) return new Quaternion { q = N.Quaternion.Identity };
            N.Vector3 f = N.Vector3.Normalize(forward.N);
            // When forward is parallel to upwards this cross product is zero and normalizing it
            // gives NaN components, where Unity still returns a usable rotation.
            N.Vector3 r = N.Vector3.Normalize(N.Vector3.Cross(upwards.N, f));
            N.Vector3 u = N.Vector3.Cross(f, r);
            var m = new N.Matrix4x4(r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion { q = N.Quaternion.CreateFromRotationMatrix(m) };
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new Quaternion { q = N.Quaternion.Slerp(a.q, b.q, Mathf.Clamp01(t)) };
    }

    public static class Time
    {
        /// <summary>Set by the host before each frame.</summary>
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float MoveTowards(float current, float target, float maxDelta) =>
            System.Math.Abs(target - current) <= maxDelta ? target : current + System.Math.Sign(target - current) * maxDelta;
    }
}
