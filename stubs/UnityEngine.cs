// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): objects, components and the
// life cycle Unity drives, textures and colliders, as far as the plug-in and the example call
// them. Nothing is drawn: the host steps frames through HostStubs.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        internal bool destroyed;

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) { if (obj != null) Engine.Doomed.Add(obj); }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Engine.Copy(original, null);
            copy.transform.position = position;
            if (copy.activeInHierarchy) Engine.Activate(copy);
            return copy;
        }
    }

    public class UnityException(string message) : Exception(message);

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (activeInHierarchy) Engine.Activate(component);
            return component;
        }

        internal Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Live.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject below in child.gameObject.Tree(includeInactive))
                    yield return below;
        }

        public void SetActive(bool value)
        {
            if (value == _active) return;
            if (!value && activeInHierarchy) Engine.Deactivate(this);
            _active = value;
            if (value && activeInHierarchy) Engine.Activate(this);
        }
    }

    public class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once to its first yield, then one step a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (Engine.MoveNext(routine)) Engine.Routines.Add((this, routine));
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new(1, 1, 1);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float seconds)
        {
            time += seconds;
            unscaledDeltaTime = seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1, 1, 1, 1);
    }

    public enum KeyCode { E = 101, RightShift = 303, LeftShift = 304, RightAlt = 307, LeftAlt = 308 }

    public sealed class Sprite : Object;

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider;

    public sealed class CapsuleCollider : Collider;

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add((collider1, collider2));
            else Ignored.Remove((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));
    }

    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        internal Texture(int width, int height) { this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>RGBA32 pixels, rows bottom first; Apply "uploads" them to what is shown.</summary>
    public sealed class Texture2D : Texture
    {
        internal byte[] data, shown;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) =>
            data = new byte[width * height * 4];

        public void LoadRawTextureData(byte[] bytes)
        {
            if (bytes.Length != data.Length)
                throw new UnityException($"LoadRawTextureData: {bytes.Length} bytes given, {data.Length} expected.");
            data = (byte[])bytes.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => shown = (byte[])data.Clone();

        internal void Load(int newWidth, int newHeight, byte[] pixels)
        {
            width = newWidth;
            height = newHeight;
            data = pixels;
            Apply(false, false);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG into the texture, resizing it; false for data it cannot read.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Load(image.Width, image.Height, FlipRows(image.Data, image.Width * 4));
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            using MemoryStream png = new();
            new ImageWriter().WritePng(FlipRows(tex.data, tex.width * 4), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }

        private static byte[] FlipRows(byte[] pixels, int rowSize)
        {
            byte[] flipped = new byte[pixels.Length];
            int rows = rowSize == 0 ? 0 : pixels.Length / rowSize;
            for (int y = 0; y < rows; y++)
                Buffer.BlockCopy(pixels, y * rowSize, flipped, (rows - 1 - y) * rowSize, rowSize);
            return flipped;
        }
    }

    /// <summary>The player loop: messages found by name, coroutines and deferred destroys.</summary>
    internal static class Engine
    {
        internal static readonly List<Component> Live = new();
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Routines = new();
        internal static readonly List<Object> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }
            // As in Unity, an exception is logged and the frame goes on.
            try { method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.Error.WriteLine($"{type.Name}.{message}: {e}"); }
        }

        internal static bool MoveNext(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Console.Error.WriteLine($"Coroutine: {e}"); return false; }
        }

        internal static void Activate(Component component)
        {
            if (!component.awake)
            {
                component.awake = true;
                Send(component, "Awake");
            }
            if (component is not Behaviour { enabled: false }) Send(component, "OnEnable");
        }

        internal static void Activate(GameObject root)
        {
            foreach (GameObject g in root.Tree(false).ToArray())
                foreach (Component component in g.components.ToArray())
                    Activate(component);
        }

        internal static void Deactivate(GameObject root)
        {
            foreach (GameObject g in root.Tree(false).ToArray())
                foreach (Component component in g.components.ToArray())
                    Deactivate(component);
        }

        private static void Deactivate(Component component)
        {
            if (component.awake && component is not Behaviour { enabled: false }) Send(component, "OnDisable");
        }

        internal static void Step(float seconds)
        {
            Time.Advance(seconds);
            foreach (Component component in Live.ToArray())
            {
                if (component.destroyed || !component.awake || component is Behaviour { enabled: false } || !component.gameObject.activeInHierarchy) continue;
                if (!component.started)
                {
                    component.started = true;
                    Send(component, "Start");
                }
                Send(component, "Update");
            }
            foreach ((MonoBehaviour Owner, IEnumerator Routine) routine in Routines.ToArray())
                if (routine.Owner.destroyed || !routine.Owner.gameObject.activeInHierarchy || !MoveNext(routine.Routine))
                    Routines.Remove(routine);
            while (Doomed.Count > 0)
            {
                Object doomed = Doomed[0];
                Doomed.RemoveAt(0);
                if (!doomed.destroyed) Kill(doomed);
            }
        }

        private static void Kill(Object doomed)
        {
            if (doomed is GameObject root)
            {
                if (root.activeInHierarchy) Deactivate(root);
                foreach (GameObject g in root.Tree(true).ToArray())
                {
                    foreach (Component component in g.components.ToArray()) Remove(component);
                    g.destroyed = true;
                }
                root.transform.SetParent(null, true);
            }
            else if (doomed is Component component)
            {
                if (component.gameObject.activeInHierarchy) Deactivate(component);
                Remove(component);
                component.gameObject.components.Remove(component);
            }
            doomed.destroyed = true;
        }

        private static void Remove(Component component)
        {
            if (component.awake) Send(component, "OnDestroy");
            component.destroyed = true;
            Live.Remove(component);
        }

        /// <summary>
        /// Copies a tree without waking it: each component's fields are copied, and references into
        /// the original tree point at the copies.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new();
            GameObject copy = CopyTree(original, parent, map);
            foreach ((Object from, Object to) in map)
            {
                if (from is not Component component || from is Transform) continue;
                for (Type t = component.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(from);
                        if (value is Object reference && map.TryGetValue(reference, out Object mapped)) value = mapped;
                        field.SetValue(to, value);
                    }
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new(original.name, original.transform is RectTransform ? [typeof(RectTransform)] : []);
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.components.Where(c => c is not Transform))
                map[component] = copy.Attach(component.GetType());
            foreach (Transform child in original.transform.children)
                CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
    }

    public class TextMeshProUGUI : TMP_Text;
}
