// Stand-in for Unity's rendering, mesh, light, audio, animator and asset bundle types (UnityEngine,
// UnityEngine.Rendering, UnityEngine.Audio), which can't be had here. There is no graphics device and nothing
// is drawn or played: these hold the values the code sets and reads, meshes combine their vertices, textures
// copy their pixels, and an asset bundle hands out the assets that a host registered under its name.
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
            // A root transform stays where it is here, but in Unity it moves to the end of its
            // scene's root objects.
            if (parent == null) return;
            parent.Children.Remove(t);
            parent.Children.Add(t);
        }

        extension(Transform t)
        {
            public Matrix4x4 localToWorldMatrix =>
                (t.parent == null ? Matrix4x4.identity : t.parent.localToWorldMatrix) * Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
            public Matrix4x4 worldToLocalMatrix =>
                Matrix4x4.Scale(new Vector3(1f / t.localScale.x, 1f / t.localScale.y, 1f / t.localScale.z)) *
                Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(t.localRotation), Vector3.one) *
                Matrix4x4.TRS(-t.localPosition, Quaternion.identity, Vector3.one) *
                (t.parent == null ? Matrix4x4.identity : t.parent.worldToLocalMatrix);
        }
    }

    public struct Matrix4x4
    {
        private float[] _m;
        /// <summary>
        /// A default-made matrix reads as identity here, because the array is filled in lazily on
        /// first read. In Unity, new Matrix4x4() is all zeros and only identity gives the unit
        /// matrix.
        /// </summary>
        private float[] M => _m ??= new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        /// <summary>
        /// This indexer is read-only here, but Unity's indexer can also be set.
        /// </summary>
        public float this[int row, int column] => M[row * 4 + column];
        public static Matrix4x4 identity => new Matrix4x4();
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = new Matrix4x4 { _m = new float[16] };
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r._m[i * 4 + j] += a[i, k] * b[k, j];
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
        public static Matrix4x4 Scale(Vector3 s) => TRS(Vector3.zero, Quaternion.identity, s);
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3[] axes = { rotation * Vector3.right * scale.x, rotation * Vector3.up * scale.y, rotation * Vector3.forward * scale.z };
            Matrix4x4 r = new Matrix4x4 { _m = new float[16] };
            for (int column = 0; column < 3; column++)
            {
                r._m[column] = axes[column].x; r._m[4 + column] = axes[column].y; r._m[8 + column] = axes[column].z;
            }
            r._m[3] = position.x; r._m[7] = position.y; r._m[11] = position.z; r._m[15] = 1f;
            return r;
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = min, high = max;
            low = new Vector3(Math.Min(low.x, point.x), Math.Min(low.y, point.y), Math.Min(low.z, point.z));
            high = new Vector3(Math.Max(high.x, point.x), Math.Max(high.y, point.y), Math.Max(high.z, point.z));
            size = high - low;
            center = low + size * 0.5f;
        }
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
    }

    public static class Resources
    {
        /// <summary>
        /// Only components on objects that carry a live MonoBehaviour are found here. Unity's
        /// search also returns loaded assets and objects that have no MonoBehaviour.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            MonoBehaviour.Live.Select(m => m.gameObject).Where(g => g != null).Distinct().SelectMany(g => g.GetComponents<T>()).Distinct().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Shader : Object
    {
        public bool isSupported { get; set; } = true;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; renderQueue = source.renderQueue; _properties = new Dictionary<string, object>(source._properties); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// This is true only for a property already set on this material. In Unity it tells whether
        /// the shader has the property.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public Color GetColor(string name) => _properties.TryGetValue(name, out object value) && value is Color color ? color : default;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object value) ? value as Texture : null;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        public void SetTexture(string name, Texture value) => Textures[name] = value;
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public bool isReadable { get; private set; } = true;
        public Vector3[] vertices { get => isReadable ? (Vector3[])_vertices.Clone() : new Vector3[0]; set => _vertices = (Vector3[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always Triangles here, whatever the submesh, while Unity gives each submesh's
        /// real topology.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        // Each instance brings all its mesh's vertices, moved by its matrix; one submesh per instance, or one in all.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Only vertices are combined here. Triangles and other vertex data are not, and
            // subMeshIndex is ignored.
            _vertices = combine.SelectMany(c => c.mesh._vertices.Select(v => useMatrices ? c.transform.MultiplyPoint3x4(v) : v)).ToArray();
            subMeshCount = mergeSubMeshes ? 1 : combine.Length;
            RecalculateBounds();
        }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is always false here, while in Unity it is true while any camera renders the
        /// renderer.
        /// </summary>
        public bool isVisible => false;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length > 0) { sharedMaterials = (Material[])sharedMaterials.Clone(); sharedMaterials[0] = value; } else sharedMaterials = new[] { value }; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        internal MaterialPropertyBlock PropertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => PropertyBlock = properties;
        protected virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // The drawn mesh's bounds in world space, or a point at the renderer's position.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 world = transform.localToWorldMatrix;
                Bounds local = mesh.bounds, result = new Bounds(world.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(world.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh DrawnMesh => sharedMesh;
        // The bind pose is the pose here: the shared mesh's vertices, scaled by the renderer's scale when asked.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Vector3 scale = useScale ? transform.localScale : Vector3.one;
            mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            mesh.subMeshCount = sharedMesh.subMeshCount;
            mesh.RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // No renderer here: the target keeps what was in it.
        public void Render() { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class RenderTexture : Texture
    {
        internal Color32[] Pixels;
        public static RenderTexture active { get; set; }
        private RenderTexture(int width, int height) { this.width = width; this.height = height; Pixels = new Color32[width * height]; }
        /// <summary>
        /// Each call makes a new texture here and ignores the depth, format and read-write
        /// arguments, while Unity may hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        /// <summary>
        /// This destroys the texture, while Unity keeps it in its pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, scaled to its size by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Color32[] from = source is Texture2D texture ? texture.GetPixels32() : ((RenderTexture)source).Pixels;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = from[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) Array.Fill(RenderTexture.active.Pixels, (Color32)backgroundColor);
        }
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>
        /// This is fixed at Linear here, while Unity reports the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        // None, as in batch mode, unless a host that stands in for a client with a screen sets one.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = string.Empty;
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        // The controller's parameters; a host that gives a creature a controller sets them.
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public void SetBool(string name, bool value) => _bools[name] = value;
        /// <summary>
        /// Any name is stored and read back here, whether or not parameters lists it, and an unset
        /// name gives false. Unity only keeps the controller's own parameters.
        /// </summary>
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
    }

    public class AudioClip : Object { }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, Dictionary<string, Object>> Registry = new Dictionary<string, Dictionary<string, Object>>();
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private Dictionary<string, Object> _assets;

        // For a host: what the bundle of this name holds, in place of the built art.
        public static void Register(string bundleName, string assetName, Object asset)
        {
            if (!Registry.TryGetValue(bundleName, out Dictionary<string, Object> assets)) Registry[bundleName] = assets = new Dictionary<string, Object>();
            assets[assetName] = asset;
        }

        // The bytes name the bundle; an unknown name loads nothing.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string bundleName = System.Text.Encoding.UTF8.GetString(binary).Trim();
            if (!Registry.TryGetValue(bundleName, out Dictionary<string, Object> assets)) return null;
            AssetBundle bundle = new AssetBundle { name = bundleName, _assets = assets };
            Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();
        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out Object asset) ? asset as T : null;
        /// <summary>
        /// The argument is ignored here. In Unity, passing true also destroys the objects loaded
        /// from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { Loaded.Remove(this); Destroy(this); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // The mixer's groups; a host that has a mixer fills them.
        public readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.Where(g => g.name.Contains(subPath)).ToArray();
    }
    public class AudioMixerGroup : Object { }
}
