// Stand-in for UnityEngine's renderers, materials, textures, camera, light and audio (not Unity's code): written from NorsaVel's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public class Shader : Object
    {
        /// <summary>
        /// Gives a new shader for any name, unlike Unity, which returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color> { ["_Color"] = Color.white, ["_EmissionColor"] = Color.black };
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures); keywords = new HashSet<string>(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] bool instanced;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] materials
        {
            get
            {
                if (!instanced) { mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = true; }
        }
        public Material material
        {
            get { if (mats.Length == 0) { mats = new[] { new Material(Shader.Find("Standard")) }; instanced = true; } return materials[0]; }
            set { sharedMaterial = value; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Texture : Object
    {
        internal Color[] px = new Color[0];
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        internal void Init(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); px = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { Init(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, while Unity clamps
        /// or repeats them by the texture's wrap mode, which is Repeat by default.
        /// </summary>
        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? default : px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public Color[] GetPixels() => (Color[])px.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, px, px.Length); }
        /// <summary>
        /// Does nothing, since SetPixel and SetPixels write straight into the array that GetPixel
        /// and Blit read; Unity needs Apply to upload changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < rt.w && sy < rt.h) SetPixel(destX + x, destY + y, rt.px[sy * rt.w + sx]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { Init(width, height); this.depth = depth; }
        /// <summary>
        /// Always makes a new texture and ignores format and readWrite, unlike Unity, which reuses
        /// pooled temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.destroyed = true; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Only a Texture2D source is copied, by nearest-pixel scaling; any other source leaves
        /// dest unchanged, unlike Unity, which renders any texture into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is not Texture2D src || dest == null || src.w == 0 || src.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = src.px[(y * src.h / dest.h) * src.w + x * src.w / dest.w];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public static Camera main => EngineLoop.Find<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
