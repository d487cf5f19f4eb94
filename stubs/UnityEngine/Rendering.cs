// Stand-in for the Unity engine's rendering objects, which keep the state they are given: Camera, Shader, Material, Texture2D, Mesh, renderers, command buffers; also Animator and NavMeshAgent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LineTextureMode { Stretch }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        internal override void Attached() => all.Add(this);
        internal override void Removed() => all.Remove(this);
        /// <summary>
        /// Unlike Unity, which gives null when no active camera is tagged MainCamera, this stub
        /// falls back to the first active and enabled camera of any tag.
        /// </summary>
        public static Camera main =>
            all.FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")) ?? all.FirstOrDefault(c => c.isActiveAndEnabled);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        float? aspectSet;
        public float aspect { get => aspectSet ?? (float)Screen.width / Screen.height; set => aspectSet = value; }
        Matrix4x4? view;
        // Camera space looks down -z, so the view is the transform's inverse with z mirrored, until set by hand.
        public Matrix4x4 worldToCameraMatrix
        {
            get => view ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => view = value;
        }
        public void ResetWorldToCameraMatrix() => view = null;
        readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.evt == evt).Select(b => b.buffer).ToArray();
    }

    public sealed class Shader : Object
    {
        // Every shader name is known to the stand-in; a found shader stays loaded.
        public static Shader Find(string name) =>
            Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; queue = source.queue; props = new Dictionary<string, object>(source.props); name = source.name; }
        internal override Object CloneAsset() => new Material(this);
        // -1 means the shader's own queue, taken here as the geometry queue.
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetInt(string n, int i) => props[n] = (float)i;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_scale", Vector2.one); set => props["_MainTex_scale"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_offset", Vector2.zero); set => props["_MainTex_offset"] = value; }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here, and every texture keeps one plain
        /// Color per pixel, while Unity allocates the texture in the given format and with mipmaps
        /// if asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        /// <summary>
        /// Empty in this stub, whereas Unity uploads the changed pixels to the GPU here; pixels set
        /// before this call are already readable.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG's IHDR; the pixels are not decoded (they stay clear).
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here, so a JPG, which Unity's LoadImage also decodes,
            // gives false and leaves the texture's size unchanged.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[13] != (byte)'H') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        // Setting the vertices recomputes the bounds, as the engine does.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored, so every call replaces the single triangle list, unlike
        /// Unity, which keeps separate triangle lists per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// UVs for any channel other than 0 are dropped in this stub, while Unity stores them in
        /// that channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { var m = sharedMaterials.Length > 0 ? (Material[])sharedMaterials.Clone() : new Material[1]; m[0] = value; sharedMaterials = m; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer
    {
        public float maxParticleSize { get; set; } = 0.5f;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public LineTextureMode textureMode { get; set; }
    }

    public class Animator : Behaviour { }
}

namespace UnityEngine.AI
{
    // The stand-in has no navigation mesh to walk: the agent is only switched on and off.
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off, Back = 2 }
    public enum CompareFunction { Disabled, LessEqual = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum CameraEvent { AfterForwardAlpha = 17 }

    // Records the draws it is given; a host can read them from draws.
    public class CommandBuffer
    {
        public string name { get; set; }
        public readonly List<(Renderer renderer, Material material, int submesh)> draws = new List<(Renderer, Material, int)>();
        public void Clear() => draws.Clear();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0) => draws.Add((renderer, material, submeshIndex));
    }
}
