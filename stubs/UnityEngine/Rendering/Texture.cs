// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture), Sprite, ImageConversion and Sprites.DataUtility: sizes and pixels kept in memory.
using System;
using System.Buffers.Binary;

namespace UnityEngine {
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None = 0, Any = 15 }

    /// <summary>A texture: its size, sampling settings and its pixels (row by row from the bottom).</summary>
    public class Texture : Object {
        internal int m_Width, m_Height;
        internal Color32[] m_Pixels = new Color32[0];

        protected Texture() { }

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }

        /// <summary>Changes the size; the pixels become transparent.</summary>
        internal void Resize(int w, int h) {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color32[m_Width * m_Height];
        }

        internal void Fill(Color32 color) { for (var i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = color; }

        /// <summary>The nearest pixel to a uv coordinate, clamped to the edges.</summary>
        internal Color32 Sample(float u, float v) {
            if (m_Pixels.Length == 0) return default;
            var x = Mathf.Clamp(Mathf.FloorToInt(u * m_Width), 0, m_Width - 1);
            var y = Mathf.Clamp(Mathf.FloorToInt(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        internal override Object CopyAsset() {
            var copy = (Texture)base.CopyAsset();
            copy.m_Pixels = (Color32[])m_Pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture {
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture {
            get {
                if (s_White == null) { s_White = new Texture2D(4, 4) { name = "UnityWhite" }; s_White.Fill(new Color32(255, 255, 255, 255)); }
                return s_White;
            }
        }

        /// <summary>
        /// Always clamps out-of-range coordinates to the edge pixel, whatever wrapMode says; Unity
        /// clamps or repeats them by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];

        public void SetPixel(int x, int y, Color color) {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors) {
            if (colors.Length != m_Pixels.Length)
                throw new ArgumentException($"Texture {name}: {colors.Length} pixels given for a {m_Width}x{m_Height} texture.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>
        /// Empty body, so nothing is uploaded or changed; in Unity, Apply uploads the pixels set on
        /// the CPU to the GPU copy of the texture.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// Both arguments are ignored in this stub, so the texture stays readable; in Unity,
        /// passing true for makeNoLongerReadable frees the CPU copy, and later pixel reads then
        /// fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies a region of the active RenderTexture (pixels, origin bottom-left) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
            var from = RenderTexture.active;
            if (from == null) return;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++) {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.m_Width || fy >= from.m_Height) continue;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height) continue;
                    m_Pixels[ty * m_Width + tx] = from.m_Pixels[fy * from.m_Width + fx];
                }
        }
    }

    public static class ImageConversion {
        /// <summary>Sizes the texture from the PNG header (IHDR width and height); the pixels become transparent.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            // Only a PNG header is accepted and markNonReadable is ignored, so JPG data returns
            // false here, while Unity decodes both PNG and JPG into real pixels.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G'
                || data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            var width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            return true;
        }
    }

    public class RenderTexture : Texture {
        RenderTexture(int width, int height) => Resize(width, height);

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Builds a new texture on every call and ignores the depth and format arguments; Unity
        /// keeps a pool and may hand back a released texture of the same description.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) {
            if (temp is null) return;
            if (ReferenceEquals(active, temp)) active = null;
            DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top, in pixels.</summary>
        public Vector4 border { get; private set; }
        /// <summary>
        /// Fixed at false, even for sprites whose texture is an atlas; Unity reports true for
        /// sprites packed into an atlas.
        /// </summary>
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border
            };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero);
    }
}

namespace UnityEngine.Sprites {
    public static class DataUtility {
        /// <summary>The sprite's rect in its texture, as uv: xMin, yMin, xMax, yMax.</summary>
        public static Vector4 GetOuterUV(Sprite sprite) => UV(sprite, Vector4.zero);

        /// <summary>The sprite's rect less its border, as uv.</summary>
        public static Vector4 GetInnerUV(Sprite sprite) => UV(sprite, sprite == null ? Vector4.zero : sprite.border);

        /// <summary>The sprite's rect less a border (left, bottom, right, top pixels), as uv; the whole texture without a sprite or texture.</summary>
        static Vector4 UV(Sprite sprite, Vector4 border) {
            if (sprite == null || sprite.texture == null || sprite.texture.width == 0 || sprite.texture.height == 0) return new Vector4(0f, 0f, 1f, 1f);
            var r = sprite.textureRect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4((r.xMin + border.x) / w, (r.yMin + border.y) / h, (r.xMax - border.z) / w, (r.yMax - border.w) / h);
        }
    }
}
