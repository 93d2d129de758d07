// Stand-in for the Unity engine's core types (UnityEngine), which can't be had here.
// Plain working versions: a GameObject holds its components, a Transform holds a position.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        public string name { get; set; } = string.Empty;
        public int GetInstanceID() => _id;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
        /// <summary>
        /// Takes effect at once, so the object compares equal to null right after the call, whereas
        /// Unity delays the destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c && c.gameObject is GameObject owner) { MonoBehaviour.OnRemoved(c); owner.RemoveComponent(c); }
            obj.destroyed = true;
        }
        // Destroyed at the end of the first frame that ends after the delay.
        public static void Destroy(Object obj, float delay)
        {
            if (delay <= 0f) Destroy(obj);
            else Doomed.Add((obj, Time.timeAsDouble + delay));
        }
        private static readonly List<(Object obj, double at)> Doomed = new List<(Object, double)>();
        internal static void DestroyDue()
        {
            foreach ((Object obj, double at) due in Doomed.Where(d => d.at <= Time.timeAsDouble).ToArray()) { Doomed.Remove(due); Destroy(due.obj); }
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// Does nothing here, whereas Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, null, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, null, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, (position, rotation), null, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, (position, rotation), parent, true);

        // A copy of the object, or of the component's whole object tree, as the engine makes it: fields are copied
        // deeply, references inside the tree point at the copies, and the copy's scripts wake when it is active.
        private static T Clone<T>(T original, (Vector3 position, Quaternion rotation)? pose, Transform parent, bool worldPositionStays) where T : Object
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!(original is Component) && !(original is GameObject))
            {
                Object copy = (Object)CopyFields(original, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original is Component component ? component.gameObject : (GameObject)(Object)original;
            GameObject root = GameObject.CloneTree(source, map);
            root.name = source.name + "(Clone)";
            if (pose == null && parent == null) { root.transform.localPosition = source.transform.position; root.transform.localRotation = source.transform.rotation; }
            if (parent != null) root.transform.SetParent(parent, false);
            if (pose != null) root.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            else if (parent != null && worldPositionStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            foreach (KeyValuePair<object, object> pair in map.ToArray())
                if (pair.Value is Component made && !(made is Transform)) CopyInto(pair.Key, made, map);
            foreach (MonoBehaviour script in root.GetComponentsInChildren<MonoBehaviour>(true)) MonoBehaviour.OnAdded(script);
            return (T)map[original];
        }

        private static object CopyFields(object source, Dictionary<object, object> map)
        {
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(source.GetType());
            if (copy is Object made) made._id = System.Threading.Interlocked.Increment(ref _nextId);
            map[source] = copy;
            CopyInto(source, copy, map);
            return copy;
        }

        /// <summary>
        /// Copies every instance field below Component, private unserialized ones too, while
        /// Unity's Instantiate copies only serialized fields and leaves the rest as the constructor
        /// sets them.
        /// </summary>
        private static void CopyInto(object source, object copy, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (field.DeclaringType != typeof(MonoBehaviour)) field.SetValue(copy, CopyValue(field.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Other framework objects are shared; the game's and the mod's own data is copied.
            return value.GetType().Namespace?.StartsWith("System") == true ? value : CopyFields(value, map);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public new string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            lock (Existing) Existing.Add(this);
            // A RectTransform takes the Transform's place, as in the engine.
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public void SetActive(bool value)
        {
            _active = value;
            // Scripts added while the object was inactive wake when it becomes active.
            if (value) foreach (MonoBehaviour script in GetComponentsInChildren<MonoBehaviour>()) script.Wake();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            MonoBehaviour.OnAdded(component);
            return component;
        }
        internal void RemoveComponent(Component component) => _components.Remove(component);
        internal void DestroyAll()
        {
            foreach (Component c in _components.ToArray()) { MonoBehaviour.OnRemoved(c); c.destroyed = true; }
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            lock (Existing) Existing.Remove(this);
        }
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(type.IsInstanceOfType).ToArray();
        internal static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, _active = source._active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source._components.Skip(1))
            {
                Component made = (Component)Activator.CreateInstance(component.GetType(), true);
                made.gameObject = copy;
                copy._components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.Children) CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go._components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        /// <summary>
        /// Checks active and inactive objects alike, whereas Unity's GetComponentInParent without
        /// arguments returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        private static readonly HashSet<GameObject> Existing = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);
        // The first active object of the name.
        public static GameObject Find(string name)
        {
            // Compares whole names only, whereas Unity's GameObject.Find also takes a path split
            // by '/'.
            lock (Existing) return Existing.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        /// <summary>
        /// Leaves parent scale out of the position, unlike Unity, where a parent scaled by 2
        /// doubles a child's offset.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform root => _parent == null ? this : _parent.root;
        public bool IsChildOf(Transform parent) => this == parent || _parent != null && _parent.IsChildOf(parent);
        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>
        /// Keeps only the world position when worldPositionStays is true, whereas Unity keeps world
        /// rotation and scale as well.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
        // A child by name, or a descendant by a path of names split by '/'.
        public Transform Find(string name) => name.Split('/').Aggregate(this, (t, part) => t?.Children.FirstOrDefault(c => c.gameObject.name == part));
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal readonly List<IEnumerator> Routines = new List<IEnumerator>();
        internal readonly List<(string Method, double Next, float Rate)> Repeats = new List<(string, double, float)>();
        internal bool Awoken, Started;
        internal static void OnAdded(Component c) { if (c is MonoBehaviour m) { Live.Add(m); m.Wake(); } }
        /// <summary>
        /// Calls only Awake, whereas Unity follows it with OnEnable, which nothing in this file
        /// invokes.
        /// </summary>
        internal void Wake()
        {
            if (Awoken || destroyed || !gameObject.activeInHierarchy) return;
            Awoken = true;
            Invoke("Awake");
        }
        internal static void OnRemoved(Component c) { if (c is MonoBehaviour m && Live.Remove(m) && m.Awoken) m.Invoke("OnDestroy"); }
        internal void Invoke(string method)
        {
            // As the engine does, a base class's private message method runs when no subclass declares one.
            System.Reflection.MethodInfo info = null;
            for (Type type = GetType(); info == null && type != null; type = type.BaseType)
                info = type.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { info?.Invoke(this, null); }
            catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
        // Runs to the first yield now, as the engine does; the host's frames run the rest.
        public Coroutine StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) Routines.Add(routine); return new Coroutine(routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Routines.Remove(routine.Routine); }
        public void StopAllCoroutines() => Routines.Clear();
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Repeats.Add((methodName, Time.timeAsDouble + time, repeatRate));
        public void CancelInvoke() => Repeats.Clear();
        public void CancelInvoke(string methodName) => Repeats.RemoveAll(r => r.Method == methodName);
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal Coroutine(IEnumerator routine) { Routine = routine; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Runs only the constructor, whereas Unity's CreateInstance also calls Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Rect textureRect => rect;
        /// <summary>
        /// Pivot and pixelsPerUnit are dropped here, whereas Unity keeps them for how the sprite is
        /// placed and sized.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { this.format = format; }
        public TextureFormat format { get; } = TextureFormat.RGBA32;
        public bool isReadable => true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        // Copies the region of the active render texture to the given corner of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    _pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
        /// <summary>
        /// Reads four bytes per pixel whatever the format, where Unity's RGB24 uses three.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public byte[] GetRawTextureData() => _pixels.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();
        public void Apply() { }
    }

    public enum TextureFormat { RGBA32, ARGB32, RGB24 }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
