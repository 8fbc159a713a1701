// Stand-in for Unity (UnityEngine): Texture, Texture2D (pixel store), RenderTexture (blank placeholder) and PNG encoding.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture : Object
    {
        protected Texture(int width, int height) { this.width = width; this.height = height; }
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; private set; }
        /// <summary>
        /// mipChain and linear are ignored here, so no mip levels exist; Unity allocates mip levels
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
            format = textureFormat;
            px = new Color[Math.Max(0, width * height)];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels: array size must be at least width*height");
            Array.Copy(colors, px, px.Length);
        }
        public Color[] GetPixels() => (Color[])px.Clone();
        /// <summary>
        /// Both Apply overloads do nothing; Unity uploads the pixels to the GPU here, while in this
        /// stub GetPixels already sees what SetPixels wrote.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
        public void Apply() { }

        // Reads from RenderTexture.active (or the screen); nothing is ever drawn, so the region becomes clear black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < width && ty < height) px[ty * width + tx] = new Color(0f, 0f, 0f, 0f);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { this.depth = depth; this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
    }

    public static class ImageConversion
    {
        // An RGBA8 PNG (RGB24 textures get opaque alpha); texture row 0 is the bottom of the image.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels();
            bool opaque = tex.format == TextureFormat.RGB24;
            var raw = new byte[h * (1 + 4 * w)];
            for (int y = 0, o = 0; y < h; y++)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = opaque ? (byte)255 : c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x01);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte b in raw) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
            Be(z, (s2 << 16) | s1);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            Be(ihdr, (uint)w); Be(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static uint[] crcTable;
        static void Chunk(Stream s, string type, byte[] data)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            Be(s, (uint)data.Length);
            s.Write(body, 0, body.Length);
            Be(s, crc ^ 0xFFFFFFFFu);
        }
    }
}
