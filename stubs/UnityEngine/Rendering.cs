// Stand-in for the Unity engine's rendering data (UnityEngine, UnityEngine.Rendering): nothing is drawn. Meshes,
// materials, textures, renderers and lights only keep the state scripts give them, so a host can inspect what a
// plug-in built.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Rendering state is stored and returned, never drawn: shaders come from a short fixed table,
    /// materials keep values by name, and loading an image reads only its size.
    /// </summary>
    public sealed class Shader : Object
    {
        // The built-in shaders this stand-in knows and their properties; every other name is not found.
        static readonly Dictionary<string, (int queue, string[] properties)> BuiltIn = new Dictionary<string, (int, string[])>
        {
            ["Standard"] = (2000, new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" }),
            ["Unlit/Texture"] = (2000, new[] { "_MainTex" }),
            ["Unlit/Transparent"] = (3000, new[] { "_MainTex" }),
            ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color" }),
        };
        internal string[] properties;
        public bool isSupported => true;
        public int renderQueue { get; private set; }
        public static Shader Find(string name) =>
            name != null && BuiltIn.TryGetValue(name, out var entry) ? new Shader { name = name, renderQueue = entry.queue, properties = entry.properties } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        // -1 means "use the shader's queue".
        public int renderQueue { get => queue >= 0 ? queue : shader.renderQueue; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        SphericalHarmonicsL2[] probes = Array.Empty<SphericalHarmonicsL2>();
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes) => probes = lightProbes.ToArray();
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;
        /// <summary>
        /// The format and mip chain arguments are ignored, and the texture keeps only its size and
        /// a color per pixel; Unity's texture takes this format and builds mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }

        // Takes the size from a PNG's IHDR chunk or a JPEG's frame header; anything else is unreadable. No pixels
        // are decoded, since nothing is drawn.
        internal bool Load(byte[] data)
        {
            int Big(int at, int bytes) { int v = 0; for (int i = 0; i < bytes; i++) v = v << 8 | data[at + i]; return v; }
            if (data.Length >= 24 && data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) { Resize(Big(16, 4), Big(20, 4)); return true; }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int at = 2; at + 9 < data.Length && data[at] == 0xFF; at += 2 + Big(at + 2, 2))
                if (data[at + 1] >= 0xC0 && data[at + 1] <= 0xC3) { Resize(Big(at + 7, 2), Big(at + 5, 2)); return true; }
            return false;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable; Unity makes it no longer
        /// readable when the flag is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) => tex.Load(data);
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        /// <summary>
        /// Normals and uv read as null until set here, where Unity's mesh returns an empty array.
        /// </summary>
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: an index is out of bounds.");
            submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// The block is discarded; Unity keeps it on the renderer and uses its values over those of
        /// the materials.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshRenderer : Renderer { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class RenderSettings
    {
        static RenderSettings() => Engine.Resetting += () => { skybox = null; sun = null; };
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public static class GraphicsSettings
    {
        // No render pipeline asset: the built-in pipeline.
        public static Object currentRenderPipeline => null;
    }

    public struct SphericalHarmonicsL2
    {
        float r, g, b;
        // Ambient light goes into the constant coefficient.
        public void AddAmbientLight(Color color) { r += color.r; g += color.g; b += color.b; }
    }
}
