// Stand-in for the Unity engine (UnityEngine), which can't be had here: only the members that the
// plug-in, its own classes and the host example call. Objects, components and their life cycle
// (Awake, Start, Update, OnDestroy), deep-copying Instantiate, colours, materials, textures and
// particle systems work as in Unity; nothing is rendered. Engine.Frame drives one frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_dead;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();
        private static bool Dead(Object o) => o is null || o.m_dead;

        internal virtual void Kill() => m_dead = true;
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>
        /// This stub destroys at once, unlike Unity, which defers Destroy until the end of the
        /// current frame and needs DestroyImmediate for an immediate teardown.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!Dead(obj))
                obj.Kill();
        }

        public static GameObject Instantiate(GameObject original, Transform parent) =>
            Copy(original, parent, original.transform.position);

        /// <summary>
        /// The rotation argument is ignored in this stub, while Unity applies it to the new root.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Copy(original, null, position);

        // A deep copy of the tree; references into the copied tree point at the copies.
        private static GameObject Copy(GameObject original, Transform parent, Vector3 position)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            root.transform.position = position;
            root.transform.parent = parent;
            foreach (Object copy in map.Values)
            {
                for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(copy) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(copy, mapped);
            }
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(false))
                b.Wake();
            return root;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.name) { m_active = src.m_active };
            go.transform.position = src.transform.position;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_components)
            {
                // Every field is copied as it stands, including private ones that are not
                // serialized, whereas Unity's Instantiate carries over only serialized fields.
                Component copy = (Component)c.ShallowCopy();
                copy.gameObject = go;
                if (copy is MonoBehaviour b)
                    b.m_awake = b.m_started = false;
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
                CopyTree(child.gameObject, map).transform.parent = go.transform;
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal bool m_active = true;
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This stub only flips the flag, so a behaviour added while its object was inactive is
        /// never woken by a later activation, unlike Unity, which calls Awake on first activation
        /// and sends OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour b)
                b.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t)
                    return t;
            return default;
        }

        public T[] GetComponents<T>() => m_components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children)
                Collect(child.gameObject, includeInactive, found);
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.Kill();
            foreach (Component c in m_components.ToArray())
                c.Kill();
            transform.parent = null;
            transform.Kill();
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            gameObject.m_components.Remove(this);
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// This stub keeps only a world position, so moving a parent leaves its children where they
        /// are, unlike Unity, where children follow their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;

        internal void Wake()
        {
            if (m_awake)
                return;
            m_awake = true;
            Engine.s_live.Add(this);
            Engine.Send(this, "Awake");
        }

        internal override void Kill()
        {
            if (m_awake)
                Engine.Send(this, "OnDestroy");
            Engine.s_live.Remove(this);
            base.Kill();
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        // One frame: Start for the behaviours that have not started, then Update for all.
        public static void Frame(float seconds)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            MonoBehaviour[] live = s_live.ToArray();
            foreach (MonoBehaviour b in live)
                if (Runs(b) && !b.m_started)
                {
                    b.m_started = true;
                    Send(b, "Start");
                }
            foreach (MonoBehaviour b in live)
                if (Runs(b))
                    Send(b, "Update");
        }

        private static bool Runs(MonoBehaviour b) => !b.m_dead && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(MonoBehaviour b, string message) =>
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    /// <summary>
    /// These are writable fields in this stub, while Unity exposes them as read-only properties
    /// that the engine advances.
    /// </summary>
    public static class Time { public static float deltaTime, unscaledDeltaTime, time; }
    public class Light : Behaviour { public Color color { get; set; } }
    public class Collider : Component { public bool isTrigger { get; set; } }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    /// <summary>
    /// The default here is all zeros, unlike Unity's identity, which has w = 1.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }
    public record struct Rect(float x, float y, float width, float height);
    public static class Mathf { public static int Min(int a, int b) => Math.Min(a, b); }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = c.maxColorComponent, d = max - Math.Min(c.r, Math.Min(c.g, c.b));
            v = max;
            s = max > 0f ? d / max : 0f;
            if (d == 0f)
                h = 0f;
            else
                h = ((max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d) / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float F(float n)
            {
                float k = (n + h * 6f) % 6f;
                return v - v * s * Math.Max(0f, Math.Min(k, Math.Min(4f - k, 1f)));
            }
            return new Color(F(5f), F(3f), F(1f));
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public static implicit operator Color32(Color c) =>
            new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
    }

    public record struct Color32(byte r, byte g, byte b, byte a);

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();

        // The host makes a material with a given set of properties.
        public Material(params string[] properties)
        {
            foreach (string p in properties)
                m_props[p] = null;
        }

        public Material(Material source)
        {
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
        }

        public bool HasProperty(string property) => m_props.ContainsKey(property);
        public Color GetColor(string property) => m_props[property] is Color c ? c : default;
        public void SetColor(string property, Color value) => m_props[property] = value;
        public Texture GetTexture(string property) => m_props[property] as Texture;
        public void SetTexture(string property, Texture value) => m_props[property] = value;
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal Color32[] m_pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private bool m_readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => m_readable ? (Color32[])m_pixels.Clone() : throw new InvalidOperationException($"Texture '{name}' is not readable.");
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        // Reads the active render target from its origin.
        public void ReadPixels(Rect source, int destX, int destY) => Array.Copy(RenderTexture.active.m_pixels, m_pixels, m_pixels.Length);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => m_readable &= !makeNoLongerReadable;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format and read/write mode are ignored here, while Unity honours them, including
        /// the sRGB or linear conversion.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, m_pixels = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) => temp.m_pixels = null;
    }

    /// <summary>
    /// The pixels are copied one to one with no scaling, so a destination larger than the source
    /// throws, unlike Unity, which stretches the source over the destination through a shader.
    /// </summary>
    public static class Graphics { public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.m_pixels, dest.m_pixels, dest.m_pixels.Length); }

    // Set by the host; a dedicated server has no graphics device.
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null; }

    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public record struct GradientColorKey(Color color, float time);
    public record struct GradientAlphaKey(float alpha, float time);

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] m_alphaKeys = new GradientAlphaKey[0];

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys => (GradientColorKey[])m_colorKeys.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])m_alphaKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor, m_lifetimeColor;
        private bool m_lifetimeEnabled;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // The modules write through to their system, as in Unity.
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) => m_system = system;
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) => m_system = system;
            public bool enabled { get => m_system.m_lifetimeEnabled; set => m_system.m_lifetimeEnabled = value; }
            public MinMaxGradient color { get => m_system.m_lifetimeColor; set => m_system.m_lifetimeColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() => this.color = color;
            public MinMaxGradient(Color min, Color max) : this() => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.TwoColors, min, max);
            public MinMaxGradient(Gradient gradient) : this() => (mode, this.gradient) = (ParticleSystemGradientMode.Gradient, gradient);
            public MinMaxGradient(Gradient min, Gradient max) : this() => (mode, gradientMin, gradientMax) = (ParticleSystemGradientMode.TwoGradients, min, max);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17, Null = 4, Vulkan = 21 }
}
