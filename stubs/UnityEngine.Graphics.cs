// Stand-in for Unity's rendering, mesh, light, audio and asset bundle types (UnityEngine, UnityEngine.Audio),
// which can't be had here. Nothing is drawn or played: these hold the values the code sets and reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class TransformPlaceholderExtensions
    {
        public static Vector3 TransformPoint(this Transform t, Vector3 p)
        {
            for (; t != null; t = t.parent)
                p = t.localRotation * new Vector3(p.x * t.localScale.x, p.y * t.localScale.y, p.z * t.localScale.z) + t.localPosition;
            return p;
        }
        public static Vector3 InverseTransformPoint(this Transform t, Vector3 p)
        {
            if (t == null) return p;
            p = Quaternion.Inverse(t.localRotation) * (InverseTransformPoint(t.parent, p) - t.localPosition);
            return new Vector3(p.x / t.localScale.x, p.y / t.localScale.y, p.z / t.localScale.z);
        }
        public static void SetAsLastSibling(this Transform t)
        {
            Transform parent = t.parent;
            if (parent == null) return;
            parent.Children.Remove(t);
            parent.Children.Add(t);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            MonoBehaviour.Live.Select(m => m.gameObject).Where(g => g != null).Distinct().SelectMany(g => g.GetComponents<T>()).Distinct().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Material : Object { }
    public class Mesh : Object { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Light : Behaviour { }
    public class AudioClip : Object { }
    public class AssetBundle : Object { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { }
}
