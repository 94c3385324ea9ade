// Stand-in helper for UnityEngine's image conversion: a small PNG decoder/encoder and a baseline JPEG encoder working on RGBA bytes.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class ImageCodecs
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Decodes a non-interlaced PNG of any colour type (bit depths 1-16) to top-down RGBA bytes.
        internal static bool TryDecodePng(byte[] data, out int width, out int height, out byte[] rgba, out bool hasAlpha)
        {
            width = height = 0; rgba = null; hasAlpha = false;
            // Only PNG data passes this check: JPEG bytes give false here, unlike Unity's
            // ImageConversion.LoadImage, which also reads JPEG.
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            int pos = 8;
            try
            {
                while (pos + 8 <= data.Length)
                {
                    int length = ReadInt(data, pos);
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (length < 0 || body + length + 4 > data.Length) return false;
                    if (type == "IHDR")
                    {
                        width = ReadInt(data, body);
                        height = ReadInt(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                    }
                    else if (type == "PLTE") palette = data.AsSpan(body, length).ToArray();
                    else if (type == "tRNS") transparency = data.AsSpan(body, length).ToArray();
                    else if (type == "IDAT") idat.Write(data, body, length);
                    else if (type == "IEND") break;
                    pos = body + length + 4;
                }
                if (width <= 0 || height <= 0 || interlace != 0) return false;
                int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (channels == 0 || (colorType == 3 && palette == null)) return false;
                int bitsPerPixel = channels * bitDepth;
                int stride = (width * bitsPerPixel + 7) / 8;
                int bpp = Math.Max(1, bitsPerPixel / 8);
                var raw = new byte[height * stride];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    var filterByte = new byte[1];
                    var prior = new byte[stride];
                    for (int y = 0; y < height; y++)
                    {
                        if (z.ReadAtLeast(filterByte, 1, false) < 1) return false;
                        var line = raw.AsSpan(y * stride, stride);
                        if (z.ReadAtLeast(line, stride, false) < stride) return false;
                        Unfilter(filterByte[0], line, prior, bpp);
                        line.CopyTo(prior);
                    }
                }
                rgba = new byte[width * height * 4];
                hasAlpha = colorType == 4 || colorType == 6 || transparency != null;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int line = y * stride, o = (y * width + x) * 4;
                        byte r, g, b, a = 255;
                        if (colorType == 3)
                        {
                            int index = Sample(raw, line, x, 0, 1, bitDepth, false);
                            if (index * 3 + 2 >= palette.Length) return false;
                            r = palette[index * 3]; g = palette[index * 3 + 1]; b = palette[index * 3 + 2];
                            if (transparency != null && index < transparency.Length) a = transparency[index];
                        }
                        else
                        {
                            int full(int c) => Sample(raw, line, x, c, channels, bitDepth, false);
                            int scaled(int c) => Sample(raw, line, x, c, channels, bitDepth, true);
                            if (colorType == 0 || colorType == 4)
                            {
                                r = g = b = (byte)scaled(0);
                                if (colorType == 4) a = (byte)scaled(1);
                                else if (transparency != null && transparency.Length >= 2 && full(0) == ((transparency[0] << 8) | transparency[1])) a = 0;
                            }
                            else
                            {
                                r = (byte)scaled(0); g = (byte)scaled(1); b = (byte)scaled(2);
                                if (colorType == 6) a = (byte)scaled(3);
                                else if (transparency != null && transparency.Length >= 6
                                    && full(0) == ((transparency[0] << 8) | transparency[1])
                                    && full(1) == ((transparency[2] << 8) | transparency[3])
                                    && full(2) == ((transparency[4] << 8) | transparency[5])) a = 0;
                            }
                        }
                        rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = a;
                    }
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        static int ReadInt(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

        // One channel of pixel x of the row starting at raw[line]; scaled=true brings it to 0..255.
        static int Sample(byte[] raw, int line, int x, int channel, int channels, int bitDepth, bool scaled)
        {
            int value;
            if (bitDepth == 8) value = raw[line + x * channels + channel];
            else if (bitDepth == 16)
            {
                int p = (x * channels + channel) * 2;
                value = (raw[line + p] << 8) | raw[line + p + 1];
                return scaled ? value >> 8 : value;
            }
            else
            {
                int bit = (x * channels + channel) * bitDepth;
                value = (raw[line + (bit >> 3)] >> (8 - bitDepth - (bit & 7))) & ((1 << bitDepth) - 1);
                return scaled ? value * 255 / ((1 << bitDepth) - 1) : value;
            }
            return value;
        }

        static void Unfilter(byte filter, Span<byte> line, byte[] prior, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = prior[i], upLeft = i >= bpp ? prior[i - bpp] : 0;
                int add = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) >> 1,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException("unknown PNG filter " + filter)
                };
                line[i] = (byte)(line[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Encodes top-down RGBA bytes as an 8-bit RGBA (or RGB) PNG; each row uses the Paeth filter.
        internal static byte[] EncodePng(int width, int height, byte[] rgba, bool alpha)
        {
            int channels = alpha ? 4 : 3, stride = width * channels;
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                var prior = new byte[stride];
                var line = new byte[stride];
                var filtered = new byte[stride + 1];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                        for (int c = 0; c < channels; c++) line[x * channels + c] = rgba[(y * width + x) * 4 + c];
                    filtered[0] = 4;
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i >= channels ? line[i - channels] : 0, upLeft = i >= channels ? prior[i - channels] : 0;
                        filtered[i + 1] = (byte)(line[i] - Paeth(left, prior[i], upLeft));
                    }
                    z.Write(filtered, 0, filtered.Length);
                    (prior, line) = (line, prior);
                }
            }
            var png = new MemoryStream();
            png.Write(PngSignature);
            var header = new byte[13];
            WriteInt(header, 0, width); WriteInt(header, 4, height);
            header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteInt(byte[] d, int p, int v)
        {
            d[p] = (byte)(v >> 24); d[p + 1] = (byte)(v >> 16); d[p + 2] = (byte)(v >> 8); d[p + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteInt(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(body);
            uint crc = Crc32(Crc32(0xFFFFFFFFu, head.AsSpan(4, 4)), body) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteInt(tail, 0, (int)crc);
            s.Write(tail);
        }

        static uint[] _crcTable;

        static uint Crc32(uint crc, ReadOnlySpan<byte> bytes)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _crcTable = table;
            }
            foreach (byte b in bytes) crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        // ---- Baseline JPEG (JFIF, YCbCr 4:4:4, the example tables of the JPEG standard's Annex K) ----

        static readonly byte[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        static readonly byte[] LumaQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        static readonly byte[] ChromaQuant =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        // Huffman specifications: code counts per length 1..16, then the symbols.
        static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] DcLumaVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] DcChromaVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] AcLumaVals =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };
        static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] AcChromaVals =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };

        sealed class Huffman
        {
            internal readonly int[] Code = new int[256], Length = new int[256];

            internal Huffman(byte[] bits, byte[] vals)
            {
                int code = 0, k = 0;
                for (int len = 1; len <= 16; len++)
                {
                    for (int i = 0; i < bits[len - 1]; i++, k++)
                    {
                        Code[vals[k]] = code++;
                        Length[vals[k]] = len;
                    }
                    code <<= 1;
                }
            }
        }

        sealed class BitWriter
        {
            readonly Stream _out;
            int _buffer, _count;

            internal BitWriter(Stream output) { _out = output; }

            internal void Write(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    _buffer = (_buffer << 1) | ((code >> i) & 1);
                    if (++_count == 8) Flush();
                }
            }

            void Flush()
            {
                _out.WriteByte((byte)_buffer);
                if (_buffer == 0xFF) _out.WriteByte(0); // byte stuffing
                _buffer = _count = 0;
            }

            internal void Pad()
            {
                while (_count != 0) Write(1, 1);
            }
        }

        // Encodes top-down RGBA bytes (alpha dropped) as a baseline JPEG; quality 1..100 scales the quantisation tables.
        internal static byte[] EncodeJpeg(int width, int height, byte[] rgba, int quality)
        {
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qLuma = ScaleTable(LumaQuant, scale);
            var qChroma = ScaleTable(ChromaQuant, scale);
            var s = new MemoryStream();
            s.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            WriteQuant(s, 0, qLuma);
            WriteQuant(s, 1, qChroma);
            s.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            WriteHuffman(s, 0x00, DcLumaBits, DcLumaVals);
            WriteHuffman(s, 0x10, AcLumaBits, AcLumaVals);
            WriteHuffman(s, 0x01, DcChromaBits, DcChromaVals);
            WriteHuffman(s, 0x11, AcChromaBits, AcChromaVals);
            s.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });
            var dcL = new Huffman(DcLumaBits, DcLumaVals); var acL = new Huffman(AcLumaBits, AcLumaVals);
            var dcC = new Huffman(DcChromaBits, DcChromaVals); var acC = new Huffman(AcChromaBits, AcChromaVals);
            var bits = new BitWriter(s);
            int prevY = 0, prevCb = 0, prevCr = 0;
            var by = new float[64]; var bcb = new float[64]; var bcr = new float[64];
            for (int my = 0; my < height; my += 8)
                for (int mx = 0; mx < width; mx += 8)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        int x = Math.Min(mx + (i & 7), width - 1), y = Math.Min(my + (i >> 3), height - 1);
                        int p = (y * width + x) * 4;
                        float r = rgba[p], g = rgba[p + 1], b = rgba[p + 2];
                        by[i] = 0.299f * r + 0.587f * g + 0.114f * b - 128f;
                        bcb[i] = -0.168736f * r - 0.331264f * g + 0.5f * b;
                        bcr[i] = 0.5f * r - 0.418688f * g - 0.081312f * b;
                    }
                    prevY = EncodeBlock(bits, by, qLuma, prevY, dcL, acL);
                    prevCb = EncodeBlock(bits, bcb, qChroma, prevCb, dcC, acC);
                    prevCr = EncodeBlock(bits, bcr, qChroma, prevCr, dcC, acC);
                }
            bits.Pad();
            s.Write(new byte[] { 0xFF, 0xD9 });
            return s.ToArray();
        }

        static byte[] ScaleTable(byte[] table, int scale)
        {
            var result = new byte[64];
            for (int i = 0; i < 64; i++) result[i] = (byte)Math.Clamp((table[i] * scale + 50) / 100, 1, 255);
            return result;
        }

        static void WriteQuant(Stream s, int id, byte[] table)
        {
            s.Write(new byte[] { 0xFF, 0xDB, 0, 67, (byte)id });
            for (int i = 0; i < 64; i++) s.WriteByte(table[ZigZag[i]]);
        }

        static void WriteHuffman(Stream s, int classAndId, byte[] bits, byte[] vals)
        {
            int length = 2 + 1 + 16 + vals.Length;
            s.Write(new byte[] { 0xFF, 0xC4, (byte)(length >> 8), (byte)length, (byte)classAndId });
            s.Write(bits);
            s.Write(vals);
        }

        // cos((2x + 1) u pi / 16) at [x * 8 + u].
        static readonly double[] Cosines = MakeCosines();

        static double[] MakeCosines()
        {
            var table = new double[64];
            for (int x = 0; x < 8; x++)
                for (int u = 0; u < 8; u++) table[x * 8 + u] = Math.Cos((2 * x + 1) * u * Math.PI / 16);
            return table;
        }

        static int EncodeBlock(BitWriter bits, float[] block, byte[] quant, int previousDc, Huffman dc, Huffman ac)
        {
            // Separable 2-D DCT: rows first, then columns.
            var rows = new double[64];
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int x = 0; x < 8; x++) sum += block[y * 8 + x] * Cosines[x * 8 + u];
                    rows[y * 8 + u] = sum;
                }
            var coefficients = new int[64];
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++) sum += rows[y * 8 + u] * Cosines[y * 8 + v];
                    double cu = u == 0 ? 1 / Math.Sqrt(2) : 1, cv = v == 0 ? 1 / Math.Sqrt(2) : 1;
                    coefficients[v * 8 + u] = (int)Math.Round(0.25 * cu * cv * sum / quant[v * 8 + u]);
                }
            int diff = coefficients[0] - previousDc;
            WriteValue(bits, dc, 0, diff);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int value = coefficients[ZigZag[k]];
                if (value == 0) { run++; continue; }
                while (run > 15) { bits.Write(ac.Code[0xF0], ac.Length[0xF0]); run -= 16; }
                WriteValue(bits, ac, run, value);
                run = 0;
            }
            if (run > 0) bits.Write(ac.Code[0x00], ac.Length[0x00]);
            return coefficients[0];
        }

        // The symbol (run, size) followed by size bits of the value (negative values in one's complement).
        static void WriteValue(BitWriter bits, Huffman table, int run, int value)
        {
            int magnitude = Math.Abs(value), size = 0;
            while (magnitude >> size != 0) size++;
            int symbol = (run << 4) | size;
            bits.Write(table.Code[symbol], table.Length[symbol]);
            if (size > 0) bits.Write(value < 0 ? value + (1 << size) - 1 : value, size);
        }
    }
}
