// Stand-in for the engine's graphics objects: shaders (and the shader globals), materials, textures,
// render textures and the blit, PNG encoding and decoding, sprites and HTML colour strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's graphics types in memory. Materials declare each property on their shader
    /// when they first set it. Each texture keeps a script-side pixel array, and Apply copies it
    /// into the array that Blit and ReadPixels use.
    /// </summary>
    public enum MaterialPropertyType { Float, Int, Vector, Texture }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();
        static readonly Dictionary<string, Vector4> globalVectors = new Dictionary<string, Vector4>();
        readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        Shader() { }

        // Every name finds a shader here: the first Find of a name makes it. A shader learns its
        // properties from what its materials set.
        public static Shader Find(string name)
        {
            // Unity returns null from Shader.Find for a name that matches no shader, so code that
            // handles that null never takes that path here.
            if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public int FindPropertyIndex(string name) => properties.FindIndex(p => p.name == name);

        internal void Declare(string name, ShaderPropertyType type)
        {
            if (FindPropertyIndex(name) < 0) properties.Add((name, type));
        }

        internal IEnumerable<string> Names(Func<ShaderPropertyType, bool> which)
            => properties.Where(p => which(p.type)).Select(p => p.name);

        public static void SetGlobalFloat(string name, float value) => globalFloats[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globalVectors[name] = value;
        public static float GetGlobalFloat(string name) => globalFloats.TryGetValue(name, out var v) ? v : 0f;
        public static Vector4 GetGlobalVector(string name) => globalVectors.TryGetValue(name, out var v) ? v : default;

        internal static void ResetGlobals()
        {
            globalFloats.Clear();
            globalVectors.Clear();
        }

        // For a host to print: every global float and vector (colours included) set so far.
    }

    public class Material : Object
    {
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        // Colours and vectors share one table, as the engine keeps them.
        Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        // Scale in x and y, offset in z and w.
        Dictionary<string, Vector4> tiling = new Dictionary<string, Vector4>();
        HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            tiling = new Dictionary<string, Vector4>(source.tiling);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true only once some material using this shader has set the name, while Unity
        /// answers from the properties the shader source declares.
        /// </summary>
        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;

        void Set<T>(Dictionary<string, T> table, string name, T value, ShaderPropertyType type)
        {
            shader?.Declare(name, type);
            table[name] = value;
        }

        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => Set(textures, name, value, ShaderPropertyType.Texture);
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => Set(floats, name, value, ShaderPropertyType.Float);
        public Color GetColor(string name) => vectors.TryGetValue(name, out var v) ? v : default(Color);
        public void SetColor(string name, Color value) => Set(vectors, name, value, ShaderPropertyType.Color);

        Vector4 Tiling(string name) => tiling.TryGetValue(name, out var st) ? st : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(string name, Vector2 value)
        {
            var st = Tiling(name);
            tiling[name] = new Vector4(value.x, value.y, st.z, st.w);
        }
        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = Tiling(name);
            tiling[name] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        static MaterialPropertyType Kind(ShaderPropertyType t) => t switch
        {
            ShaderPropertyType.Color or ShaderPropertyType.Vector => MaterialPropertyType.Vector,
            ShaderPropertyType.Float or ShaderPropertyType.Range => MaterialPropertyType.Float,
            ShaderPropertyType.Int => MaterialPropertyType.Int,
            _ => MaterialPropertyType.Texture,
        };

        public string[] GetPropertyNames(MaterialPropertyType type)
            => shader == null ? Array.Empty<string>() : shader.Names(t => Kind(t) == type).ToArray();
        public string[] GetTexturePropertyNames() => GetPropertyNames(MaterialPropertyType.Texture);
    }

    public class Texture : Object
    {
        // What drawing and blitting see (the GPU copy); rows bottom first, as the engine stores them.
        internal Color32[] pixels = Array.Empty<Color32>();
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal virtual void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black, gray;
        // The script-side copy: Set/GetPixels work on it, Apply uploads it to what blits read.
        Color32[] cpu = Array.Empty<Color32>();

        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture holds RGBA32 pixels with
        /// no mip levels, unlike Unity, which builds a mip chain when it is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Allocate(width, height);

        internal override void Allocate(int w, int h)
        {
            base.Allocate(w, h);
            cpu = new Color32[w * h];
            isReadable = true;
        }

        public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black ? black : black = Solid("UnityBlack", new Color32(0, 0, 0, 0));
        public static Texture2D grayTexture => gray ? gray : gray = Solid("UnityGrey", new Color32(128, 128, 128, 128));

        static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t.cpu, c);
            t.Apply();
            return t;
        }

        internal Color32[] Readable() => isReadable ? cpu
            : throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");

        void CheckSize(int count)
        {
            if (count < width * height) throw new ArgumentException($"Texture '{name}': {count} pixels given for {width}x{height}.");
        }

        public void SetPixels32(Color32[] colors)
        {
            var p = Readable();
            CheckSize(colors.Length);
            Array.Copy(colors, p, p.Length);
        }

        public void SetPixels(Color[] colors)
        {
            var p = Readable();
            CheckSize(colors.Length);
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        // Copies a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture the stub throws, while Unity reads from the screen.
            if (!rt) throw new InvalidOperationException("ReadPixels: no active RenderTexture.");
            var p = Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = (int)source.x + x, fy = (int)source.y + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    p[ty * width + tx] = rt.pixels[fy * rt.width + fx];
                }
        }

        // Uploads the script-side pixels; makeNoLongerReadable drops the script-side copy.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            pixels = (Color32[])Readable().Clone();
            if (!makeNoLongerReadable) return;
            cpu = Array.Empty<Color32>();
            isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int width, int height) => Allocate(width, height);

        /// <summary>
        /// The depth, format and read/write arguments are ignored, and every call makes a new
        /// texture, while Unity pools temporaries and can hand back one that was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height) { name = "TempBuffer" };

        /// <summary>
        /// Unity returns the texture to its pool, while here it is destroyed outright.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        // Copies the source into dest, sampling the nearest pixel when the sizes differ; dest
        // becomes the active render texture.
        public static void Blit(Texture source, RenderTexture dest)
        {
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            if (sw > 0 && sh > 0)
                for (int y = 0; y < dh; y++)
                    for (int x = 0; x < dw; x++)
                        dest.pixels[y * dw + x] = source.pixels[(2 * y + 1) * sh / (2 * dh) * sw + (2 * x + 1) * sw / (2 * dw)];
            RenderTexture.active = dest;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var p = tex.Readable();
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = p[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        // Resizes the texture to the image and uploads it; false when the data is not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            int w = img.Width, h = img.Height;
            tex.Allocate(w, h);
            var p = tex.Readable();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    p[y * w + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            tex.Apply();
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's lower left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3(rect.width / 2f - pivot.x, rect.height / 2f - pivot.y) / pixelsPerUnit,
            new Vector3(rect.width, rect.height) / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        // '#' and 3, 4, 6 or 8 hex digits: RGB, RGBA, RRGGBB or RRGGBBAA.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Colour names such as red, without '#', are rejected here, while Unity accepts them.
            if (htmlString == null || !htmlString.StartsWith('#')) return false;
            var hex = htmlString.Substring(1);
            if (!(hex.Length is 3 or 4 or 6 or 8) || !hex.All(Uri.IsHexDigit)) return false;
            if (hex.Length <= 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length == 6) hex += "FF";
            byte B(int i) => Convert.ToByte(hex.Substring(i * 2, 2), 16);
            color = new Color32(B(0), B(1), B(2), B(3));
            return true;
        }
    }
}
