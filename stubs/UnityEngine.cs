// Stand-in for the Unity engine (UnityEngine.dll): the objects, components, maths, GUI and audio that the
// plug-in and the example use, with the least logic that lets them run and be seen. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Unity destroys at the end of the frame; here it happens at once.
        public static void Destroy(Object obj)
        {
            var component = obj as Component;
            // A GameObject passed here is left in place in this stub, unlike Unity, which destroys
            // it with its children.
            if (component == null) return;
            component.gameObject.Components.Remove(component);
            component.Call("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable straight after Awake on an active
            // object, which this stub leaves to the host's OnEnable message.
            component.Call("Awake");
            return component;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++) found = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
            return found;
        }

        // The host's game loop calls OnEnable, LateUpdate and OnGUI through these.
        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped silently here, while Unity's SendMessage
            // by default logs an error when nothing receives it.
            foreach (Component component in Components.ToArray()) component.Call(methodName);
        }

        public void BroadcastMessage(string methodName)
        {
            SendMessage(methodName);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.BroadcastMessage(methodName);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // The sphere's mesh here has no vertices or triangles, unlike Unity's built-in sphere.
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<SphereCollider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine, and any routine it yields, to its end at once.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) StartCoroutine(inner);
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Parent scale is left out here, unlike Unity, whose world position also applies each
        /// parent's localScale.
        /// </summary>
        public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        public Vector3 forward => rotation * Vector3.forward;

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local values are kept, which Unity does only
            // when it is false.
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f), one = new Vector3(1f, 1f, 1f);
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f), forward = new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components here; Unity returns the zero vector instead.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * Mathf.Deg2Rad / 2f;
            Vector3 n = axis.normalized * Mathf.Sin(half);
            return new Quaternion(n.x, n.y, n.z, Mathf.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static readonly Color black = new Color(0f, 0f, 0f), white = new Color(1f, 1f, 1f);
        public override string ToString() => FormattableString.Invariant($"RGB({r:F2}, {g:F2}, {b:F2})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum PrimitiveType { Sphere }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum AudioType { MPEG }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum FontStyle { Bold }
    public enum TextAnchor { MiddleCenter }
    public enum TextClipping { Overflow }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        private byte[] _pixels;
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
        /// <summary>
        /// Pixels exist here only after LoadImage, unlike Unity, which allocates them at once;
        /// reading an unloaded texture here throws.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height; _pixels = image.Data;
                return true;
            }
            catch (Exception) { return false; }
        }

        public Color GetPixelBilinear(float u, float v)
        {
            // Texel centres sit at (i + 0.5) / size, and the edges clamp.
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            Color bottom = Lerp(Texel(x, y), Texel(x + 1, y), fx - x), top = Lerp(Texel(x, y + 1), Texel(x + 1, y + 1), fx - x);
            return Lerp(bottom, top, fy - y);
        }

        private Color Texel(int x, int y)
        {
            // The PNG's first row is its top; a texture's v = 0 is its bottom.
            x = Math.Max(0, Math.Min(width - 1, x)); y = Math.Max(0, Math.Min(height - 1, y));
            int i = ((height - 1 - y) * width + x) * 4;
            return new Color(_pixels[i] / 255f, _pixels[i + 1] / 255f, _pixels[i + 2] / 255f, _pixels[i + 3] / 255f);
        }

        private static Color Lerp(Color p, Color q, float t) => new Color(p.r + (q.r - p.r) * t, p.g + (q.g - p.g) * t, p.b + (q.b - p.b) * t, p.a + (q.a - p.a) * t);
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { name = texture.name };
    }

    public sealed class Shader : Object
    {
        public bool isSupported;
        /// <summary>
        /// Every name gives a supported shader here; Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name, isSupported = true };
    }

    public sealed class Material : Object
    {
        internal static readonly List<Material> Made = new List<Material>();
        public Shader shader;
        public int renderQueue;

        public Material(Shader shader) { this.shader = shader; Made.Add(this); }
        /// <summary>
        /// Always true here; Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string property) => true;
        // Nothing is rendered, so the shader's properties and keywords are not kept.
        public void SetTexture(string property, Texture value) { }
        public void SetColor(string property, Color value) { }
        public void SetFloat(string property, float value) { }
        public void SetInt(string property, int value) { }
        public void SetOverrideTag(string tag, string value) { }
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
    }

    public static class Resources
    {
        /// <summary>
        /// Only materials made through the constructor are found here, whatever T is; Unity returns
        /// all loaded objects of the type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Material.Made.OfType<T>().ToArray();
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial;
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Behaviour { }

    public sealed class SphereCollider : Collider { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size;
        public bool isTrigger;
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float intensity, range;
        public LightShadows shadows;
    }

    public sealed class Camera : Behaviour
    {
        // The host decides which camera is the main one.
        public static Camera main;
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake, loop;
        public float spatialBlend;
        // The clip and volume last played, for the host to see.
        public AudioClip clip;
        public float volume;

        public void Stop() { }
        /// <summary>
        /// Unity's PlayOneShot leaves clip and volume as they were; this stub overwrites them.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { this.clip = clip; volume = volumeScale; }
    }

    public static class Time
    {
        /// <summary>
        /// A settable field here; in Unity it is read-only and advances by itself.
        /// </summary>
        public static float unscaledTime;
    }

    public static class SystemInfo
    {
        // The host sets Null where there is no graphics device, as on a dedicated server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the real screen or window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        // Every label drawn, until the host clears the list.
        public static readonly List<(string text, Rect rect, Color color)> Labels = new List<(string, Rect, Color)>();
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add((text, position, color));
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore, Null }
}
