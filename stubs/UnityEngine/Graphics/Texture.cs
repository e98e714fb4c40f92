// Stand-in for Unity's rendering types (engine not available here): textures hold their pixels; EncodeToPNG writes a real PNG.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        // Rows from the bottom, as Unity keeps them.
        internal Color[] pixels = Array.Empty<Color>();
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        internal void Allocate(int w, int h, Color fill)
        {
            width = w; height = h;
            pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D black;
        public TextureFormat format;

        public static Texture2D blackTexture => black ? black : (black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" });

        /// <summary>
        /// mipChain and linear are ignored, so no mipmaps exist here, unlike Unity, which builds a
        /// mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            format = textureFormat;
            Allocate(width, height, default);
        }

        /// <summary>
        /// Coordinates outside the texture are not clamped or repeated by wrapMode as in Unity;
        /// here they throw or land in another row.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) { colors.CopyTo(pixels, 0); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        /// <summary>
        /// Empty here: SetPixel and SetPixels change the pixels at once, while in Unity the changes
        /// reach the GPU only after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active RenderTexture nothing is copied, whereas Unity reads from the screen.
            if (!from) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) { Allocate(width, height, Color.black); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class Graphics
    {
        // Copies the source's pixels, scaled to the destination's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.pixels.Length == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        // Only the size is read from the PNG header; the pixels are left white.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Allocate(BigEndian(data, 16), BigEndian(data, 20), Color.white);
            return true;
        }

        static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, channels = tex.format == TextureFormat.RGB24 ? 3 : 4;
            var raw = new byte[(w * channels + 1) * h];
            for (int row = 0, i = 0; row < h; row++)
            {
                raw[i++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[(h - 1 - row) * w + x];
                    raw[i++] = c.r; raw[i++] = c.g; raw[i++] = c.b;
                    if (channels == 4) raw[i++] = c.a;
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteBigEndian(zlib, b << 16 | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteBigEndian(header, (uint)w); WriteBigEndian(header, (uint)h);
            header.Write(new byte[] { 8, (byte)(channels == 4 ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteBigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            WriteBigEndian(s, (uint)data.Length);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { typeBytes, data })
                foreach (byte v in part)
                {
                    crc ^= v;
                    for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
                }
            WriteBigEndian(s, ~crc);
        }
    }
}
