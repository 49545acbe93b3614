// Stand-in for Unity's managed API, written for this project: Shader, Material (a real property
// sheet), Texture, Texture2D and RenderTexture (both hold real pixels), Graphics.Blit and
// ImageConversion.EncodeToPNG (a real PNG file). There is no renderer: the screen reads as blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    // ---- Shader and Material ----

    public sealed class Shader : Object
    {
        internal struct Property
        {
            public Vector4 Default;
        }

        // Render queues as Unity numbers them.
        private const int GeometryQueue = 2000;
        private const int TransparentQueue = 3000;

        private static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();

        private readonly Dictionary<string, Property> m_Properties = new Dictionary<string, Property>();
        private readonly int m_RenderQueue;

        private Shader(string shaderName)
        {
            name = shaderName;
            // Unity's built-in sprite shader is transparent; any other is taken to be an ordinary
            // opaque one. Each has a main texture and a tint, with their defaults: the pair that
            // most shaders (and Material.color/mainTexture) use.
            m_RenderQueue = shaderName == "Sprites/Default" ? TransparentQueue : GeometryQueue;
            Declare("_MainTex", Vector4.zero);
            Declare("_Color", Vector4.one);
        }

        private void Declare(string property, Vector4 defaultValue)
        {
            m_Properties[property] = new Property { Default = defaultValue };
        }

        /// <summary>The shader of that name; the same object each time it is asked for.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!s_Loaded.TryGetValue(name, out var shader) || shader == null)
            {
                shader = new Shader(name);
                s_Loaded[name] = shader;
            }
            return shader;
        }

        public int renderQueue => m_RenderQueue;

        internal bool TryGetProperty(string property, out Property info)
            => m_Properties.TryGetValue(property ?? "", out info);
    }

    public class Material : Object
    {
        private const string ColorProperty = "_Color";
        private const string MainTexProperty = "_MainTex";
        // Unity keeps a texture's tiling and offset as one vector named after it: (scale.x, scale.y, offset.x, offset.y).
        private const string ScaleOffsetSuffix = "_ST";

        private Shader m_Shader;
        // -1 means "the shader's queue", as in Unity.
        private int m_RenderQueue = -1;
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null))
            {
                throw new ArgumentNullException(nameof(shader));
            }
            m_Shader = shader;
        }

        public Shader shader
        {
            get { return m_Shader; }
        }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 || m_Shader == null ? m_RenderQueue : m_Shader.renderQueue; }
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return GetColor(ColorProperty); }
            set { SetColor(ColorProperty, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexProperty); }
            set { SetTexture(MainTexProperty, value); }
        }

        public Vector2 mainTextureScale
        {
            get
            {
                var st = ScaleOffset(MainTexProperty);
                return new Vector2(st.x, st.y);
            }
            set
            {
                var st = ScaleOffset(MainTexProperty);
                m_Vectors[MainTexProperty + ScaleOffsetSuffix] = new Vector4(value.x, value.y, st.z, st.w);
            }
        }

        public Vector2 mainTextureOffset
        {
            get
            {
                var st = ScaleOffset(MainTexProperty);
                return new Vector2(st.z, st.w);
            }
            set
            {
                var st = ScaleOffset(MainTexProperty);
                m_Vectors[MainTexProperty + ScaleOffsetSuffix] = new Vector4(st.x, st.y, value.x, value.y);
            }
        }

        private Vector4 ScaleOffset(string texture)
            => m_Vectors.TryGetValue(texture + ScaleOffsetSuffix, out var st) ? st : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>Whether the material's shader declares the property.</summary>
        public bool HasProperty(string name) => m_Shader != null && m_Shader.TryGetProperty(name, out _);

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        /// <summary>The value set, else the shader's default, else black (Unity also logs that the property is missing).</summary>
        public Color GetColor(string name)
        {
            if (m_Colors.TryGetValue(name, out var c))
            {
                return c;
            }
            if (m_Shader != null && m_Shader.TryGetProperty(name, out var p))
            {
                return p.Default;
            }
            Console.Error.WriteLine("Material '" + this.name + "' with Shader '" + m_Shader?.name + "' doesn't have a color property '" + name + "'");
            return new Color(0f, 0f, 0f, 0f);
        }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        /// <summary>The texture set, or null: a shader's default texture is not a texture object.</summary>
        public Texture GetTexture(string name)
        {
            return m_Textures.TryGetValue(name, out var t) ? t : null;
        }
    }

    // ---- Textures ----

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        protected Texture()
        {
        }

        public virtual int width => m_Width;
        public virtual int height => m_Height;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public virtual bool isReadable => false;

        /// <summary>
        /// The pixels as the GPU would hold them, bottom row first, whether or not scripts may read
        /// them; null for a texture without pixel data.
        /// </summary>
        internal virtual Color32[] GpuPixels => null;

        /// <summary>
        /// The pixel at integer coordinates inside the texture. The wrap mode would only matter
        /// outside it, which Blit (with scale one and offset zero) never reads.
        /// </summary>
        internal Color32 Sample(int x, int y)
        {
            var pixels = GpuPixels;
            if (pixels == null || m_Width <= 0 || m_Height <= 0)
            {
                return new Color32(0, 0, 0, 0);
            }
            return pixels[y * m_Width + x];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_White;

        private readonly TextureFormat m_Format;
        // Bottom row first, as Unity's GetPixels orders them.
        private Color32[] m_Pixels;
        private bool m_Readable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new UnityException("Failed to create texture because of invalid parameters.");
            }
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Pixels = new Color32[width * height];
            if (m_Format == TextureFormat.RGB24)
            {
                // A format without alpha reads back as opaque.
                for (int i = 0; i < m_Pixels.Length; i++)
                {
                    m_Pixels[i].a = 255;
                }
            }
        }

        public TextureFormat format => m_Format;

        public override bool isReadable => m_Readable;

        internal override Color32[] GpuPixels => m_Pixels;

        /// <summary>Unity's small all-white texture (4 x 4), shared.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32(255, 255, 255, 255);
                    for (int i = 0; i < s_White.m_Pixels.Length; i++)
                    {
                        s_White.m_Pixels[i] = white;
                    }
                }
                return s_White;
            }
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        /// <summary>Sets one pixel; coordinates outside the texture are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
            {
                return;
            }
            m_Pixels[y * m_Width + x] = Store(color);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckSize(colors?.Length ?? 0);
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = Store(colors[i]);
            }
        }

        /// <summary>
        /// Uploads to the GPU, which here only matters for makeNoLongerReadable: the pixels stay
        /// for Blit, but scripts can no longer read or write them.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                m_Readable = false;
            }
        }

        /// <summary>
        /// Copies the <paramref name="source"/> rectangle (pixels, origin bottom left) of the active
        /// RenderTexture, or of the screen when none is active, to (destX, destY) in this texture.
        /// The screen has no renderer behind it, so it reads as opaque black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var from = RenderTexture.active;
            int srcW = from != null ? from.width : Screen.width;
            int srcH = from != null ? from.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y;
            int w = (int)source.width, h = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + w > srcW || y0 + h > srcH)
            {
                Console.Error.WriteLine("Trying to read pixel out of bounds");
            }
            var screen = new Color32(0, 0, 0, 255);
            for (int j = 0; j < h; j++)
            {
                int sy = y0 + j, dy = destY + j;
                if (sy < 0 || sy >= srcH || dy < 0 || dy >= m_Height)
                {
                    continue;
                }
                for (int i = 0; i < w; i++)
                {
                    int sx = x0 + i, dx = destX + i;
                    if (sx < 0 || sx >= srcW || dx < 0 || dx >= m_Width)
                    {
                        continue;
                    }
                    var c = from != null ? from.PixelAt(sx, sy) : screen;
                    m_Pixels[dy * m_Width + dx] = Store(c);
                }
            }
        }

        // What the texture's format keeps of a colour: without an alpha channel it is opaque.
        private Color32 Store(Color32 c)
        {
            if (m_Format == TextureFormat.RGB24)
            {
                c.a = 255;
            }
            return c;
        }

        private void CheckSize(int length)
        {
            if (length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
        }

        internal void CheckReadable()
        {
            if (!m_Readable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;

        // Created on first use, cleared to transparent black, bottom row first.
        private Color32[] m_Pixels;

        // The depth buffer and format make no difference without a GPU.
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
        }

        /// <summary>The render target that ReadPixels reads; null is the screen.</summary>
        public static RenderTexture active
        {
            get { return s_Active; }
            set { s_Active = value; }
        }

        internal override Color32[] GpuPixels => Pixels;

        internal Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null)
                {
                    m_Pixels = new Color32[Math.Max(0, m_Width * m_Height)];
                }
                return m_Pixels;
            }
        }

        internal Color32 PixelAt(int x, int y) => Pixels[y * m_Width + x];

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                temp.Release();
            }
        }

        /// <summary>Frees the pixels; the texture is created again, blank, when next used.</summary>
        public void Release()
        {
            m_Pixels = null;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws <paramref name="source"/> over all of <paramref name="dest"/>: each destination pixel
        /// takes the source texel nearest to uv * scale + offset (uv of the pixel centre). Every
        /// caller passes scale one and offset zero, so that texel is inside the source. A null
        /// destination is the screen, which keeps nothing.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null)
            {
                return;
            }
            var target = dest.Pixels;
            int dw = dest.width, dh = dest.height;
            int sw = source != null ? source.width : 0, sh = source != null ? source.height : 0;
            for (int y = 0; y < dh; y++)
            {
                float v = (y + 0.5f) / dh * scale.y + offset.y;
                int sy = (int)Math.Floor(v * sh);
                for (int x = 0; x < dw; x++)
                {
                    float u = (x + 0.5f) / dw * scale.x + offset.x;
                    int sx = (int)Math.Floor(u * sw);
                    target[y * dw + x] = source != null ? source.Sample(sx, sy) : new Color32(0, 0, 0, 0);
                }
            }
        }
    }

    // ---- PNG ----

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] s_CrcTable;

        /// <summary>
        /// The texture as a PNG file: 8 bits per channel, RGB for RGB24 and RGBA otherwise, rows
        /// top first (the texture keeps them bottom first), no filtering, zlib-deflated.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            tex.CheckReadable();
            var pixels = tex.GpuPixels;
            int w = tex.width, h = tex.height;
            bool alpha = tex.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;

            var raw = new byte[h * (1 + w * channels)];
            int at = 0;
            for (int row = h - 1; row >= 0; row--)
            {
                raw[at++] = 0; // filter type None
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[row * w + x];
                    raw[at++] = c.r;
                    raw[at++] = c.g;
                    raw[at++] = c.b;
                    if (alpha)
                    {
                        raw[at++] = c.a;
                    }
                }
            }

            var ihdr = new byte[13];
            WriteBigEndian(ihdr, 0, (uint)w);
            WriteBigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8;                          // bit depth
            ihdr[9] = (byte)(alpha ? 6 : 2);      // colour type: truecolour, with or without alpha
            ihdr[10] = 0;                         // deflate
            ihdr[11] = 0;                         // adaptive filtering
            ihdr[12] = 0;                         // no interlace

            using (var png = new MemoryStream())
            {
                png.Write(Signature, 0, Signature.Length);
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", Zlib(raw));
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        /// <summary>A zlib stream (RFC 1950): header, raw deflate data, Adler-32 of the input.</summary>
        private static byte[] Zlib(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // CMF 0x78: deflate with a 32 KB window; FLG 0x9C: default level, check bits so
                // that CMF * 256 + FLG is a multiple of 31.
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                var adler = new byte[4];
                WriteBigEndian(adler, 0, Adler32(data));
                output.Write(adler, 0, 4);
                return output.ToArray();
            }
        }

        private static uint Adler32(byte[] data)
        {
            const uint Mod = 65521;
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % Mod;
                b = (b + a) % Mod;
            }
            return (b << 16) | a;
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var header = new byte[8];
            WriteBigEndian(header, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, header, 4);
            stream.Write(header, 0, 8);
            stream.Write(data, 0, data.Length);
            // The CRC covers the chunk type and data, not the length.
            uint crc = Crc32(header, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            stream.Write(tail, 0, 4);
        }

        private static uint Crc32(byte[] data, int offset, int count, uint crc)
        {
            if (s_CrcTable == null)
            {
                // The reflected CRC-32 polynomial PNG uses (0xEDB88320).
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            for (int i = offset; i < offset + count; i++)
            {
                crc = s_CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }
}
