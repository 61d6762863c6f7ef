// Stand-in for Unity (the engine, not rebuilt here): what PlayerPinSnap calls and a host needs to drive it.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame; the host sets it each frame.</summary>
        public static float unscaledDeltaTime;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var delta = target - current;
            var distance = (float)Math.Sqrt(delta.sqrMagnitude);
            // Zero distance, negative step: NaN here, target in Unity.
            if (distance <= maxDistanceDelta) { return target; }
            var step = maxDistanceDelta / distance;
            return new Vector3(current.x + delta.x * step, current.y + delta.y * step, current.z + delta.z * step);
        }
    }
}
