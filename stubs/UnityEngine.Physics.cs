// Stand-in for Unity's clock, input, physics queries, colliders, bodies and audio sources (UnityEngine),
// which can't be had here. Time runs on a stopwatch that a host may step; a raycast tests the box colliders
// in the scene; nothing is simulated or heard.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _offset;
        public static float deltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds + _offset;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        /// <summary>
        /// Reads the running clock, so it changes within a frame, unlike Unity's Time.time, which
        /// holds the scaled time at the frame's start.
        /// </summary>
        public static float time => realtimeSinceStartup;
        public static double timeAsDouble => realtimeSinceStartupAsDouble;
        public static float unscaledTime => realtimeSinceStartup;

        // For a host: ends one frame that took the given seconds, moving the clock on by them.
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            _offset += seconds;
            frameCount++;
            Object.DestroyDue();
        }
    }

    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < _until;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => ZInput.GetKey(key, false);
        public static bool GetKeyDown(KeyCode key) => ZInput.GetKeyDown(key, false);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added as a new layer and given its index, unlike Unity, which returns
        /// -1.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (!Names.Contains(name)) Names.Add(name);
            return Names.IndexOf(name);
        }
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, name) => mask | 1 << NameToLayer(name));
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // The nearest enabled box collider on a masked layer that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            // Only box colliders are tested, as axis-aligned bounds. Unity also hits capsules and
            // spheres and tests a rotated box's true shape. It reports no hit for a collider the
            // ray starts inside, where this stub gives a hit at distance 0.
            foreach (BoxCollider box in Collider.All.OfType<BoxCollider>().ToArray())
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                if (box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (!Enter(box.bounds, origin, dir, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                if (found && distance >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = box };
                found = true;
            }
            return found;
        }

        private static bool Enter(Bounds bounds, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.MaxValue;
            normal = Vector3.up;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] min = { bounds.min.x, bounds.min.y, bounds.min.z }, max = { bounds.max.x, bounds.max.y, bounds.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    // The face entered looks back against the ray on this axis.
                    normal = new Vector3(axis == 0 ? -Math.Sign(d[0]) : 0f, axis == 1 ? -Math.Sign(d[1]) : 0f, axis == 2 ? -Math.Sign(d[2]) : 0f);
                }
                far = Math.Min(far, t2);
            }
            distance = near;
            return near <= far;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        protected virtual Vector3 LocalSize => Vector3.zero;
        protected virtual Vector3 LocalCenter => Vector3.zero;
        /// <summary>
        /// Multiplies scales down the parents and ignores rotation, so a rotated collider's box is
        /// not its world extent as it is in Unity.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Vector3 scale = transform.localScale;
                for (Transform t = transform.parent; t != null; t = t.parent) scale = new Vector3(scale.x * t.localScale.x, scale.y * t.localScale.y, scale.z * t.localScale.z);
                Vector3 size = LocalSize;
                return new Bounds(transform.TransformPoint(LocalCenter), new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)));
            }
        }
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalSize => size;
        protected override Vector3 LocalCenter => center;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        protected override Vector3 LocalSize => new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
        protected override Vector3 LocalCenter => center;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Vector3 LocalSize => Vector3.one * (radius * 2f);
        protected override Vector3 LocalCenter => center;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    /// <summary>
    /// Only stored: AddComponent in this stub never reads it, unlike Unity, which adds the required
    /// components.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true once set, unlike Unity, where it turns false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }
}
