// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Graphics.Blit and ImageConversion (Unity is not here): a
// Texture2D keeps its pixels as a Color32 array (row 0 at the bottom, as Unity); nothing is drawn but a Blit of a texture
// into a render texture (sampled to its size), so ReadPixels reads what was blitted, else transparent black.
// PNG encode/decode is real (8-bit, non-interlaced; grey, RGB, palette, grey+alpha, RGBA). EncodeToJPG writes PNG bytes
// (no JPEG encoder here); LoadImage reads PNG only and returns false for any other data.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps CPU-side pixels that GetPixel, SetPixel and SetPixels read and write
    /// directly. Graphics.Blit samples a Texture2D into a RenderTexture's own pixel array, and
    /// ReadPixels copies from whichever RenderTexture the caller has set as RenderTexture.active
    /// into a Texture2D. EncodeToPNG and LoadImage pass a texture's pixel array to and from the Png
    /// helper, and LoadImage replaces the texture's size and format along with its pixels.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7,
    }

    public class Texture : Object
    {
        protected int m_Width, m_Height;

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;
        TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D: negative size");
            m_Width = width; m_Height = height; m_Format = textureFormat;
            m_Pixels = new Color32[width * height];
            name = "";
        }

        public TextureFormat format { get { return m_Format; } }

        // Out-of-range coordinates repeat (Unity's default wrap mode).
        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return new Color(0f, 0f, 0f, 0f);
            x = ((x % m_Width) + m_Width) % m_Width;
            y = ((y % m_Height) + m_Height) % m_Height;
            return m_Pixels[y * m_Width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range writes are dropped in this stub, unlike Unity, which clamps or repeats
            // the coordinates according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) {
                Debug.LogError("SetPixels: array size does not match texture size");
                return;
            }
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, where it uploads the pixels to the GPU.
        /// So here a Blit or ReadPixels sees SetPixel changes even without a call to Apply, where
        /// Unity would use the last applied pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Changes the size; the pixel contents are undefined afterwards (here: transparent black).
        public bool Resize(int width, int height)
        {
            if (width < 0 || height < 0) return false;
            m_Width = width; m_Height = height;
            m_Pixels = new Color32[width * height];
            return true;
        }

        // Reads from the active render target: what was blitted into it, else transparent black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture target = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    SetPixel(destX + x, destY + y, target != null && target.pixels != null
                        ? target.GetPixel((int)source.x + x, (int)source.y + y) : new Color(0f, 0f, 0f, 0f));
        }

        internal Color32[] rawPixels { get { return m_Pixels; } }

        internal void SetFromImage(int w, int h, Color32[] pixels, TextureFormat fmt)
        {
            m_Width = w; m_Height = h; m_Pixels = pixels; m_Format = fmt;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height;
            this.depth = depth; this.format = format;
            name = "";
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create() { return true; }
        public void Release() { pixels = null; }

        /// <summary>
        /// Each call here makes a new render texture, unlike Unity, which hands out textures from a
        /// pool it reuses. Depth and format always take their defaults.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }

        internal Color32[] pixels;

        internal Color GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return new Color(0f, 0f, 0f, 0f);
            return pixels[y * m_Width + x];
        }
    }

    public static class Graphics
    {
        // Copies a texture into a render texture, sampled (nearest pixel) to the destination's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            var pixels = new Color32[dest.width * dest.height];
            var tex = source as Texture2D;
            // Only a Texture2D source is sampled here. Any other source, such as a RenderTexture,
            // leaves the destination transparent black, unlike Unity, which copies its contents.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    if (tex != null)
                        pixels[y * dest.width + x] = tex.GetPixel(x * source.width / dest.width, y * source.height / dest.height);
            // RenderTexture.active is left as it was in this stub, unlike Unity, where Blit
            // changes it. A caller must set it to dest before ReadPixels.
            dest.pixels = pixels;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException("tex");
            return Png.Encode(tex.width, tex.height, tex.rawPixels);
        }

        // No JPEG encoder here: the bytes are PNG (LoadImage reads them back).
        public static byte[] EncodeToJPG(this Texture2D tex) { return EncodeToPNG(tex); }
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) { return EncodeToPNG(tex); }

        // Replaces the texture's size and pixels with the image's. Only PNG is read; other data returns false.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException("tex");
            int w, h; bool alpha;
            Color32[] px = Png.Decode(data, out w, out h, out alpha);
            if (px == null) return false;
            tex.SetFromImage(w, h, px, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            return true;
        }
    }

    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_Crc;

        static uint Crc(byte[] type, byte[] data)
        {
            if (s_Crc == null) {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_Crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in type) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint ReadBE(byte[] d, int i) { return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        // 8-bit RGBA, filter 0 on every row; PNG rows run top to bottom, Unity's from the bottom.
        public static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--) {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) {
                    Color32 c = px[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var ms = new MemoryStream();
            ms.Write(Signature, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.WriteByte(8); ihdr.WriteByte(6); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(ms, "IHDR", ihdr.ToArray());
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        public static Color32[] Decode(byte[] d, out int w, out int h, out bool hasAlpha)
        {
            w = h = 0; hasAlpha = false;
            if (d == null || d.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return null;
            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            try {
                while (p + 8 <= d.Length) {
                    int len = (int)ReadBE(d, p);
                    string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                    int data = p + 8;
                    if (len < 0 || data + len > d.Length) return null;
                    if (type == "IHDR") {
                        w = (int)ReadBE(d, data); h = (int)ReadBE(d, data + 4);
                        depth = d[data + 8]; colorType = d[data + 9]; interlace = d[data + 12];
                    } else if (type == "PLTE") {
                        palette = new byte[len]; Array.Copy(d, data, palette, 0, len);
                    } else if (type == "tRNS") {
                        trns = new byte[len]; Array.Copy(d, data, trns, 0, len);
                    } else if (type == "IDAT") {
                        idat.Write(d, data, len);
                    } else if (type == "IEND") break;
                    p = data + len + 4;
                }
                if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return null;
                int channels;
                switch (colorType) {
                    case 0: channels = 1; break;
                    case 2: channels = 3; break;
                    case 3: channels = 1; if (palette == null) return null; break;
                    case 4: channels = 2; break;
                    case 6: channels = 4; break;
                    default: return null;
                }
                int stride = w * channels;
                var raw = new MemoryStream();
                idat.Position = 0;
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] r = raw.ToArray();
                if (r.Length < (stride + 1) * h) return null;
                byte[] prev = new byte[stride], cur = new byte[stride];
                var px = new Color32[w * h];
                hasAlpha = colorType == 4 || colorType == 6 || trns != null;
                for (int y = 0; y < h; y++) {
                    int f = r[y * (stride + 1)];
                    Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++) {
                        int a = i >= channels ? cur[i - channels] : 0;
                        int b = prev[i];
                        int c = i >= channels ? prev[i - channels] : 0;
                        int add;
                        switch (f) {
                            case 0: add = 0; break;
                            case 1: add = a; break;
                            case 2: add = b; break;
                            case 3: add = (a + b) >> 1; break;
                            case 4: {
                                int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                                add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                                break;
                            }
                            default: return null;
                        }
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = h - 1 - y;
                    for (int x = 0; x < w; x++) {
                        Color32 col;
                        int o = x * channels;
                        switch (colorType) {
                            case 0: {
                                byte g = cur[o];
                                byte al = trns != null && trns.Length >= 2 && trns[1] == g && trns[0] == 0 ? (byte)0 : (byte)255;
                                col = new Color32(g, g, g, al); break;
                            }
                            case 2: {
                                byte al = 255;
                                if (trns != null && trns.Length >= 6 && trns[1] == cur[o] && trns[3] == cur[o + 1] && trns[5] == cur[o + 2]
                                    && trns[0] == 0 && trns[2] == 0 && trns[4] == 0) al = 0;
                                col = new Color32(cur[o], cur[o + 1], cur[o + 2], al); break;
                            }
                            case 3: {
                                int idx = cur[o];
                                if (idx * 3 + 2 >= palette.Length) return null;
                                byte al = trns != null && idx < trns.Length ? trns[idx] : (byte)255;
                                col = new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], al); break;
                            }
                            case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        px[row * w + x] = col;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return px;
            } catch (InvalidDataException) {
                return null;
            } catch (IndexOutOfRangeException) {
                return null;
            }
        }
    }
}
