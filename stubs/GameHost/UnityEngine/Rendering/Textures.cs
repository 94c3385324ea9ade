// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture, Cubemap) and Sprite: pixels are kept on the CPU; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        private protected int _width, _height;

        public int width => _width;
        public int height => _height;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
        public virtual bool isDataSRGB => false;
        public virtual int mipmapCount => 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        // Number of levels of a full mip chain down to 1x1.
        private protected static int FullMipCount(int w, int h)
        {
            int levels = 1, size = Math.Max(w, h);
            while (size > 1) { size >>= 1; levels++; }
            return levels;
        }

        // Stores a colour as the format would hold it: 8-bit channels are rounded, half floats lose precision,
        // formats without alpha read back as opaque.
        internal static Color Quantize(Color c, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGB24:
                    return Byte(new Color(c.r, c.g, c.b, 1f));
                case TextureFormat.RGBAHalf:
                    return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                case TextureFormat.RGBAFloat:
                    return c;
                default:
                    return Byte(c);
            }
        }

        static Color Byte(Color c) =>
            new Color(To8(c.r) / 255f, To8(c.g) / 255f, To8(c.b) / 255f, To8(c.a) / 255f);

        internal static byte To8(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// Only mip level 0 is stored here, even when mipmapCount reports a full chain; Unity keeps
        /// pixels for every mip level.
        /// </summary>
        Color[] _pixels;
        readonly bool _mipChain, _linear;
        bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("texture size must not be negative");
            _width = width;
            _height = height;
            format = textureFormat;
            _mipChain = mipChain;
            _linear = linear;
            _pixels = new Color[width * height];
            // A new texture starts out zeroed; one without an alpha channel reads opaque.
            if (format == TextureFormat.RGB24) Array.Fill(_pixels, new Color(0f, 0f, 0f, 1f));
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => _readable;
        public override int mipmapCount => _mipChain ? FullMipCount(_width, _height) : 1;
        public override bool isDataSRGB => !_linear && format != TextureFormat.RGBAHalf && format != TextureFormat.RGBAFloat;

        // Made once, and again after the host drops every object.
        static Texture2D _white, _black, _gray, _normal;
        public static Texture2D whiteTexture => _white ? _white : _white = Solid("white", new Color(1f, 1f, 1f, 1f));
        public static Texture2D blackTexture => _black ? _black : _black = Solid("black", new Color(0f, 0f, 0f, 1f));
        public static Texture2D grayTexture => _gray ? _gray : _gray = Solid("gray", new Color(.5f, .5f, .5f, 1f));
        // A flat tangent-space normal: (0, 0, 1) packed into 0..1.
        public static Texture2D normalTexture => _normal ? _normal : _normal = Solid("normal", new Color(.5f, .5f, 1f, 1f));

        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t._pixels, Quantize(c, TextureFormat.RGBA32));
            return t;
        }

        void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var c = _pixels[i];
                result[i] = new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
            }
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, _width, _height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > _width || y + blockHeight > _height)
                throw new ArgumentException("block is outside the texture");
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("SetPixels needs " + blockWidth * blockHeight + " colours");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    _pixels[(y + row) * _width + x + col] = Quantize(colors[row * blockWidth + col], format);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < _pixels.Length)
                throw new ArgumentException("SetPixels32 needs " + _pixels.Length + " colours");
            for (int i = 0; i < _pixels.Length; i++)
            {
                var c = colors[i];
                _pixels[i] = Quantize(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f), format);
            }
        }

        // Copies a block of the active render texture (nothing drawn: what Blit or a clear put there) into this one.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var from = RenderTexture.active;
            // With no active render texture this stub throws, while Unity reads from the screen's
            // back buffer instead.
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
            var src = from.Pixels();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    int fx = sx + col, fy = sy + row, tx = destX + col, ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    if (tx < 0 || ty < 0 || tx >= _width || ty >= _height) continue;
                    _pixels[ty * _width + tx] = Quantize(src[fy * from.width + fx], format);
                }
        }

        // The upload to the GPU; the pixels stay where they are. makeNoLongerReadable drops CPU access as the engine does.
        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }

        // Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette) into this texture, resizing it to the image.
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only PNG data is decoded here, so JPEG bytes make this return false and leave the
            // texture as it was; Unity's LoadImage also accepts JPEG.
            if (!ImageCodecs.TryDecodePng(data, out int w, out int h, out var rgba, out bool hasAlpha)) return false;
            _width = w;
            _height = h;
            // A loaded image keeps four channels when it has alpha, three otherwise.
            format = hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            _pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // PNG rows run top-down; texture rows run bottom-up.
                    int s = ((h - 1 - y) * w + x) * 4;
                    _pixels[y * w + x] = new Color(rgba[s] / 255f, rgba[s + 1] / 255f, rgba[s + 2] / 255f, rgba[s + 3] / 255f);
                }
            _readable = !markNonReadable;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            CheckReadable();
            bool alpha = format != TextureFormat.RGB24;
            return ImageCodecs.EncodePng(_width, _height, TopDownBytes(), alpha);
        }

        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            return ImageCodecs.EncodeJpeg(_width, _height, TopDownBytes(), quality);
        }

        // RGBA bytes, first row at the top, as image files store them.
        byte[] TopDownBytes()
        {
            var bytes = new byte[_width * _height * 4];
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                {
                    var c = _pixels[(_height - 1 - y) * _width + x];
                    int d = (y * _width + x) * 4;
                    bytes[d] = To8(c.r); bytes[d + 1] = To8(c.g); bytes[d + 2] = To8(c.b); bytes[d + 3] = To8(c.a);
                }
            return bytes;
        }

        internal Color[] Pixels() => _pixels;
    }

    public partial class RenderTexture : Texture
    {
        Color[] _pixels;
        readonly RenderTextureReadWrite _readWrite;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _width = width;
            _height = height;
            this.depth = depth;
            this.format = format;
            _readWrite = readWrite;
        }

        static RenderTexture _active;

        // Making a texture active creates it, as the engine does on first use.
        public static RenderTexture active
        {
            get => _active;
            set { _active = value; value?.Pixels(); }
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public override int mipmapCount => useMipMap ? FullMipCount(_width, _height) : 1;
        public override bool isDataSRGB => _readWrite != RenderTextureReadWrite.Linear && format == RenderTextureFormat.ARGB32;

        public bool IsCreated() => _pixels != null;

        public bool Create()
        {
            Pixels();
            return true;
        }

        public void Release() => _pixels = null;

        // The texture's contents, created cleared (transparent black) on first use.
        internal Color[] Pixels() => _pixels ??= new Color[_width * _height];

        // Pooled temporaries: a released one of the same description is handed out again.
        static readonly System.Collections.Generic.List<RenderTexture> _pool = new System.Collections.Generic.List<RenderTexture>();

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var found = _pool.Find(t => t && t._width == width && t._height == height && t.depth == depthBuffer && t.format == format && t._readWrite == readWrite);
            if (found != null)
            {
                _pool.Remove(found);
                return found;
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Pooled textures stay in this list until a matching GetTemporary takes them back;
            // Unity destroys temporaries that go unused for a few frames.
            if (temp != null && !_pool.Contains(temp)) _pool.Add(temp);
        }
    }

    public partial class Cubemap : Texture
    {
        // Pixels per face and mip level.
        readonly Color[][][] _faces = new Color[6][][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            _width = _height = width;
            format = textureFormat;
            int levels = mipChain ? FullMipCount(width, width) : 1;
            for (int face = 0; face < 6; face++)
            {
                _faces[face] = new Color[levels][];
                for (int mip = 0; mip < levels; mip++)
                {
                    int size = Math.Max(1, width >> mip);
                    _faces[face][mip] = new Color[size * size];
                }
            }
        }

        readonly TextureFormat format;
        public override TextureDimension dimension => TextureDimension.Cube;
        public override int mipmapCount => _faces[0].Length;

        /// <summary>
        /// Apply ignores makeNoLongerReadable for cubemaps in this stub, so SetPixels keeps working
        /// after it; in Unity that flag makes the cubemap non-readable.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if ((int)face < 0 || (int)face > 5) throw new ArgumentException("no such cubemap face");
            if (miplevel < 0 || miplevel >= mipmapCount) throw new ArgumentException("no mip level " + miplevel);
            var dst = _faces[(int)face][miplevel];
            if (colors == null || colors.Length < dst.Length) throw new ArgumentException("SetPixels needs " + dst.Length + " colours");
            for (int i = 0; i < dst.Length; i++) dst[i] = Quantize(colors[i], format);
        }

        // The upload to the GPU; the pixels stay where they are.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        // The sprite shows the given rectangle of the texture; only the texture is kept, nothing is drawn.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("the sprite's rectangle lies outside the texture");
            return new Sprite { texture = texture };
        }
    }
}
