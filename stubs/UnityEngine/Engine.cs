/*
 * Stand-in for the host (the Unity engine): meshes, renderers, materials, shaders, textures that
 * hold their pixels (PNG through BigGustave), a camera's projection, colliders hit by rays against
 * their mesh triangles, asset bundles read from disk, input fed by HostStandIn.Player, and the
 * log. Nothing is drawn. Nothing here is the engine's own code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private int[] triangleArray = new int[0];
        private bool readable = true;

        public Vector3[] vertices { get { return Read(vertexArray); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return Read(normalArray); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return Read(uvArray); } set { uvArray = (Vector2[])value.Clone(); } }
        public int[] triangles { get { return Read(triangleArray); } set { triangleArray = (int[])value.Clone(); } }
        public bool isReadable { get { return readable; } }

        public Bounds bounds
        {
            get
            {
                if (vertexArray.Length == 0)
                    return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(vertexArray[0], Vector3.zero);
                foreach (Vector3 v in vertexArray)
                    b.Encapsulate(v);
                return b;
            }
        }

        // After this the data lives on the graphics card only and reads fail, as in the engine.
        public void UploadMeshData(bool markNoLongerReadable) { readable = !markNoLongerReadable; }

        private T[] Read<T>(T[] data)
        {
            // Here a read of an unreadable mesh throws, whereas Unity logs an error and gives an
            // empty array.
            if (!readable)
                throw new InvalidOperationException("mesh " + name + " is not readable");
            return (T[])data.Clone();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;

        // The world box around the mesh's corners, as the engine keeps it for culling.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    world.Encapsulate(m.MultiplyPoint3x4(local.center
                        + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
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
        // The nearest enabled, active mesh collider hit within maxDistance: each triangle's plane
        // is crossed, then the crossing is kept when it lies on the inner side of all three edges.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            foreach (GameObject go in GameObject.All.ToArray())
            {
                MeshCollider collider = go.GetComponent<MeshCollider>();
                if (collider == null || !collider.enabled || !go.activeInHierarchy || collider.sharedMesh == null)
                    continue;
                Matrix4x4 m = go.transform.localToWorldMatrix;
                Vector3[] v = collider.sharedMesh.vertices;
                int[] t = collider.sharedMesh.triangles;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m.MultiplyPoint3x4(v[t[i]]), b = m.MultiplyPoint3x4(v[t[i + 1]]), c = m.MultiplyPoint3x4(v[t[i + 2]]);
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    float facing = Vector3.Dot(n, ray.direction);
                    // Both sides of a triangle are hit here; Unity by default does not let
                    // raycasts hit back faces of mesh colliders.
                    if (Mathf.Abs(facing) < 1e-12f)
                        continue;
                    float d = Vector3.Dot(n, a - ray.origin) / facing;
                    if (d < 0f || d > maxDistance || d >= hitInfo.distance)
                        continue;
                    Vector3 p = ray.GetPoint(d);
                    if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) < 0f || Vector3.Dot(Vector3.Cross(c - b, p - b), n) < 0f
                        || Vector3.Dot(Vector3.Cross(a - c, p - c), n) < 0f)
                        continue;
                    hitInfo = new RaycastHit { point = p, normal = n.normalized, distance = d, collider = collider };
                }
            }
            return hitInfo.collider != null;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        /// <summary>
        /// This is always the whole screen here, whereas Unity's pixel rect follows the camera's
        /// viewport rect.
        /// </summary>
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        private float aspect { get { return Screen.width / (float)Screen.height; } }

        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }

        // Camera space looks down its negative z axis, so the transform's forward is flipped.
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
        }

        // Pixels from the lower left, and z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Mathf.Abs(local.z) < 1e-12f ? 1e-12f : local.z;
            return new Vector3((local.x / (depth * tan * aspect) * 0.5f + 0.5f) * Screen.width,
                (local.y / (depth * tan) * 0.5f + 0.5f) * Screen.height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x / Screen.width * 2f - 1f) * tan * aspect,
                (position.y / Screen.height * 2f - 1f) * tan, 1f);
            // The ray starts at the camera's position here, whereas Unity's starts on the near
            // clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader;
        public void SetColor(string property, Color value) { colors[property] = value; }
        public void SetTexture(string property, Texture value) { textures[property] = value; }
        public Texture GetTexture(string property) { Texture t; return textures.TryGetValue(property, out t) ? t : null; }
    }

    public enum TextureFormat { RGBA32, ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        /// <summary>
        /// The format, mip chain and linear arguments are ignored here; Unity keeps the format on
        /// the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public static Texture2D whiteTexture { get { return Filled(Color.white); } }
        public static Texture2D blackTexture { get { return Filled(Color.black); } }

        private static Texture2D Filled(Color color)
        {
            Texture2D t = new Texture2D(4, 4);
            for (int i = 0; i < t.pixels.Length; i++)
                t.pixels[i] = color;
            return t;
        }

        // Row 0 is the bottom row, as in the engine.
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }

        // Uploads to the graphics card in the engine; the pixels here are already where they are read.
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            PngBuilder builder = PngBuilder.Create(tex.width, tex.height, true);
            Color32[] p = tex.GetPixels32();
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = p[(tex.height - 1 - y) * tex.width + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            return builder.Save();
        }

        // False and the texture unchanged when the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Png png;
            try
            {
                // Only PNG data loads here, whereas Unity's LoadImage also reads JPEG.
                png = Png.Open(data);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(png.Width, png.Height);
            Color32[] p = new Color32[png.Width * png.Height];
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel px = png.GetPixel(x, y);
                    p[(png.Height - 1 - y) * png.Width + x] = new Color32(px.R, px.G, px.B, px.A);
                }
            tex.SetPixels32(p);
            return true;
        }
    }

    // A bundle file here is plain text: one shader name per line.
    public class AssetBundle : Object
    {
        private string[] names;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            return new AssetBundle { name = path, names = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray() };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            // Any type but Shader gives an empty array here, whereas Unity returns the bundle's
            // assets of that type.
            if (typeof(T) != typeof(Shader))
                return new T[0];
            return names.Select(n => (T)(Object)new Shader(n.Trim())).ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects) { names = new string[0]; }
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

    public static class Application
    {
        /// <summary>
        /// .NET reports Unix on macOS too, so this stub never gives OSXPlayer, whereas Unity
        /// reports OSXPlayer on a Mac.
        /// </summary>
        public static RuntimePlatform platform = Environment.OSVersion.Platform == PlatformID.Unix
            ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
    }

    public static class Debug
    {
        // Every line logged, for the host to read back.
        public static readonly List<string> Logged = new List<string>();

        public static void Log(object message) { Write("[LOG] " + message); }
        public static void LogWarning(object message) { Write("[WRN] " + message); }

        private static void Write(string line)
        {
            Logged.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed unless set; Unity reports the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when this class is first initialized, not at process start as in Unity.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public enum KeyCode
    {
        None, Alpha1, Alpha2, Alpha3, Alpha4, Escape, Z, LeftShift, RightShift, LeftControl, RightControl
    }

    // Filled by HostStandIn.Player for each frame.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static bool mouseHeld;
        internal static bool mousePressed;

        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
        /// <summary>
        /// Only the left button (0) can be down here; other buttons always give false.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && mouseHeld; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mousePressed; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}
