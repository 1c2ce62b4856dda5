// Stand-in for the Unity engine (UnityEngine): textures and render textures holding pixels (row 0 at the bottom), Graphics.Blit copying them.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal bool m_Linear;
        internal Color[] m_Pixels = new Color[0];

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public bool isDataSRGB => !m_Linear;

        internal void Allocate(int w, int h, bool linear)
        {
            if (w < 0 || h < 0) throw new ArgumentException($"Texture size {w}x{h} is invalid.");
            m_Width = w; m_Height = h; m_Linear = linear; m_Pixels = new Color[w * h];
        }

        // A coordinate outside the texture is clamped or repeated by the wrap mode.
        internal int Index(int x, int y) => Wrap(y, m_Height) * m_Width + Wrap(x, m_Width);

        private int Wrap(int c, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp || size == 0) return Mathf.Clamp(c, 0, Math.Max(size - 1, 0));
            c %= size;
            return c < 0 ? c + size : c;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height, linear);
        }

        public TextureFormat format { get; }
        public bool isReadable => true;

        public Color GetPixel(int x, int y) => m_Pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = color;
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: array size doesn't match the texture's pixel count.");
            m_Pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels32: array size doesn't match the texture's pixel count.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing here, unlike Unity, where Apply uploads changed pixels to the GPU; in this
        /// stub every read and write uses the one pixel array.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY); no active target reads nothing.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            int x0 = Mathf.RoundToInt(source.x), y0 = Mathf.RoundToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.m_Width || sy >= from.m_Height || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = from.m_Pixels[sy * from.m_Width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.depth = depth;
            this.format = format;
            Allocate(width, height, readWrite == RenderTextureReadWrite.Linear);
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        /// <summary>
        /// Always true, and Release frees nothing; in Unity a released render texture reports
        /// IsCreated false until it is created again.
        /// </summary>
        public bool Create() => true;
        public bool IsCreated() => true;
        public void Release() { }

        /// <summary>
        /// Builds a new texture on every call and ReleaseTemporary drops nothing, unlike Unity,
        /// which pools temporaries and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, nearest sample when the sizes differ; a null dest (the screen) is ignored.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, which draws through a shader and makes dest the active render target,
            // this stub copies raw samples and leaves RenderTexture.active unchanged.
            if (source == null || dest == null || source.m_Width == 0 || source.m_Height == 0) return;
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++)
                    dest.m_Pixels[y * dest.m_Width + x] = source.m_Pixels[(y * source.m_Height / dest.m_Height) * source.m_Width + x * source.m_Width / dest.m_Width];
        }
    }
}
