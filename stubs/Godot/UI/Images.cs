// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.IO;
using System.IO.Compression;

namespace Godot;

/// <summary>
/// Image keeps a size, a format and an RGBA buffer of four bytes per pixel that is only allocated
/// once it is first needed. SetPixel, Fill, GetRegion and FixAlphaEdges edit that buffer, and
/// SavePng encodes it as PNG. The loaders read only a PNG, JPEG or WebP header to get the size and
/// format. The Texture2D subclasses hand out copies of an image they hold or, for atlases and
/// viewports, a cropped or blank image.
/// </summary>
public class Image : Resource
{
    public enum Format : long
    {
        Rgb8 = 4,
        Rgba8 = 5,
    }

    private int _width;
    private int _height;
    private Format _format = Format.Rgba8;
    private bool _mipmaps;
    private byte[] _rgba; // 4 bytes per pixel; null means every pixel is (0, 0, 0, 0) or, for Rgb8, black

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
        {
            GD.PushError($"Image.CreateEmpty: invalid size {width}x{height}.");
            return null;
        }
        return new Image { _width = width, _height = height, _mipmaps = useMipmaps, _format = format };
    }

    public static Image LoadFromFile(string path)
    {
        // Godot picks the loader from the file extension, but this stub ignores the extension and
        // tries the PNG, JPEG and WebP headers in turn, so the file's content decides the format.
        var bytes = FileAccess.GetFileAsBytes(path);
        var image = new Image();
        if (bytes == null || bytes.Length == 0 || image.LoadFromHeader(bytes) != Error.Ok)
        {
            GD.PushError($"Image.LoadFromFile: failed to load image '{path}'.");
            return null;
        }
        return image;
    }

    public Error LoadPngFromBuffer(byte[] buffer) => LoadFromBuffer(buffer, ReadPngHeader);
    public Error LoadJpgFromBuffer(byte[] buffer) => LoadFromBuffer(buffer, ReadJpgHeader);
    public Error LoadWebpFromBuffer(byte[] buffer) => LoadFromBuffer(buffer, ReadWebpHeader);

    private Error LoadFromBuffer(byte[] buffer, Func<byte[], (int W, int H, Format F)?> reader)
    {
        if (buffer == null || buffer.Length == 0) return Error.InvalidParameter;
        var header = reader(buffer);
        if (header == null) return Error.ParseError;
        SetDecoded(header.Value);
        return Error.Ok;
    }

    private Error LoadFromHeader(byte[] bytes)
    {
        var header = ReadPngHeader(bytes) ?? ReadJpgHeader(bytes) ?? ReadWebpHeader(bytes);
        if (header == null) return Error.FileUnrecognized;
        SetDecoded(header.Value);
        return Error.Ok;
    }

    // Only the header is read: the size and format are real, the pixels stay transparent.
    private void SetDecoded((int W, int H, Format F) header)
    {
        (_width, _height, _format) = header;
        _mipmaps = false;
        _rgba = null;
    }

    private static int BigEndian(byte[] b, int at, int count)
    {
        int v = 0;
        for (int i = 0; i < count; i++) v = (v << 8) | b[at + i];
        return v;
    }

    private static (int, int, Format)? ReadPngHeader(byte[] b)
    {
        if (b.Length < 26 || b[0] != 0x89 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G' || b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R') return null;
        int w = BigEndian(b, 16, 4), h = BigEndian(b, 20, 4);
        if (w <= 0 || h <= 0) return null;
        bool alpha = b[25] == 4 || b[25] == 6 || b[25] == 3;
        return (w, h, alpha ? Format.Rgba8 : Format.Rgb8);
    }

    private static (int, int, Format)? ReadJpgHeader(byte[] b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) return null;
            byte marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            int length = BigEndian(b, i + 2, 2);
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                int h = BigEndian(b, i + 5, 2), w = BigEndian(b, i + 7, 2);
                return w > 0 && h > 0 ? (w, h, Format.Rgb8) : null;
            }
            i += 2 + length;
        }
        return null;
    }

    private static (int, int, Format)? ReadWebpHeader(byte[] b)
    {
        if (b.Length < 30 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'E' || b[10] != 'B' || b[11] != 'P') return null;
        string chunk = System.Text.Encoding.ASCII.GetString(b, 12, 4);
        switch (chunk)
        {
            case "VP8 ":
                if (b[23] != 0x9D || b[24] != 0x01 || b[25] != 0x2A) return null;
                return ((b[26] | b[27] << 8) & 0x3FFF, (b[28] | b[29] << 8) & 0x3FFF, Format.Rgb8);
            case "VP8L":
                if (b[20] != 0x2F) return null;
                int bits = b[21] | b[22] << 8 | b[23] << 16 | b[24] << 24;
                return ((bits & 0x3FFF) + 1, ((bits >> 14) & 0x3FFF) + 1, Format.Rgba8);
            case "VP8X":
                bool alpha = (b[20] & 0x10) != 0;
                return ((b[24] | b[25] << 8 | b[26] << 16) + 1, (b[27] | b[28] << 8 | b[29] << 16) + 1, alpha ? Format.Rgba8 : Format.Rgb8);
            default:
                return null;
        }
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public bool IsEmpty() => _width == 0 || _height == 0;
    public bool IsCompressed() => false;

    public Error Decompress() => Error.Unavailable;

    /// <summary>
    /// Godot builds the smaller mipmap levels here, but this stub only sets a flag: the pixel
    /// buffer and size stay as they are, and renormalize is ignored.
    /// </summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        if (IsEmpty()) return Error.Unconfigured;
        _mipmaps = true;
        return Error.Ok;
    }

    private byte[] Pixels()
    {
        if (_rgba == null)
        {
            _rgba = new byte[_width * _height * 4];
            if (_format == Format.Rgb8)
            {
                for (int i = 3; i < _rgba.Length; i += 4) _rgba[i] = 255;
            }
        }
        return _rgba;
    }

    private static byte ToByte(float channel) => (byte)Math.Clamp(channel * 255f, 0f, 255f);

    private bool InRange(int x, int y, string method)
    {
        if (x >= 0 && y >= 0 && x < _width && y < _height) return true;
        GD.PushError($"Image.{method}: ({x}, {y}) is outside the {_width}x{_height} image.");
        return false;
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (!InRange(x, y, nameof(SetPixel))) return;
        var p = Pixels();
        int o = (y * _width + x) * 4;
        p[o] = ToByte(color.R);
        p[o + 1] = ToByte(color.G);
        p[o + 2] = ToByte(color.B);
        p[o + 3] = _format == Format.Rgb8 ? (byte)255 : ToByte(color.A);
    }

    public Color GetPixel(int x, int y)
    {
        if (!InRange(x, y, nameof(GetPixel))) return new Color(0, 0, 0, 0);
        if (_rgba == null) return _format == Format.Rgb8 ? new Color(0, 0, 0, 1) : new Color(0, 0, 0, 0);
        int o = (y * _width + x) * 4;
        return new Color(_rgba[o] / 255f, _rgba[o + 1] / 255f, _rgba[o + 2] / 255f, _rgba[o + 3] / 255f);
    }

    public void Fill(Color color)
    {
        if (IsEmpty()) return;
        var p = Pixels();
        byte r = ToByte(color.R), g = ToByte(color.G), b = ToByte(color.B), a = _format == Format.Rgb8 ? (byte)255 : ToByte(color.A);
        for (int o = 0; o < p.Length; o += 4)
        {
            p[o] = r;
            p[o + 1] = g;
            p[o + 2] = b;
            p[o + 3] = a;
        }
    }

    public Image GetRegion(Rect2I region)
    {
        var result = new Image { _width = Math.Max(0, region.Size.X), _height = Math.Max(0, region.Size.Y), _format = _format, _mipmaps = _mipmaps };
        if (_rgba == null || result.IsEmpty()) return result;
        var dst = result.Pixels();
        for (int y = 0; y < result._height; y++)
        {
            int sy = region.Position.Y + y;
            if (sy < 0 || sy >= _height) continue;
            for (int x = 0; x < result._width; x++)
            {
                int sx = region.Position.X + x;
                if (sx < 0 || sx >= _width) continue;
                Array.Copy(_rgba, (sy * _width + sx) * 4, dst, (y * result._width + x) * 4, 4);
            }
        }
        return result;
    }

    internal Image Copy()
    {
        var copy = new Image { _width = _width, _height = _height, _format = _format, _mipmaps = _mipmaps };
        copy._rgba = (byte[])_rgba?.Clone();
        return copy;
    }

    // Gives nearly transparent pixels the colour of the closest opaque pixel within 4 pixels.
    public void FixAlphaEdges()
    {
        if (_rgba == null || _format != Format.Rgba8) return;
        const int radius = 4, threshold = 20;
        var src = (byte[])_rgba.Clone();
        for (int y = 0; y < _height; y++)
        {
            for (int x = 0; x < _width; x++)
            {
                int o = (y * _width + x) * 4;
                if (src[o + 3] >= threshold) continue;
                int best = int.MaxValue, bestOffset = -1;
                for (int ny = Math.Max(0, y - radius); ny <= Math.Min(_height - 1, y + radius); ny++)
                {
                    for (int nx = Math.Max(0, x - radius); nx <= Math.Min(_width - 1, x + radius); nx++)
                    {
                        int dist = (ny - y) * (ny - y) + (nx - x) * (nx - x);
                        int n = (ny * _width + nx) * 4;
                        if (dist >= best || src[n + 3] < threshold) continue;
                        best = dist;
                        bestOffset = n;
                    }
                }
                if (bestOffset >= 0) Array.Copy(src, bestOffset, _rgba, o, 3);
            }
        }
    }

    public Error SavePng(string path)
    {
        if (IsEmpty()) return Error.InvalidParameter;
        try
        {
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), EncodePng());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            GD.PushError($"Image.SavePng: cannot write '{path}': {e.Message}");
            return Error.FileCantWrite;
        }
    }

    private byte[] EncodePng()
    {
        var pixels = Pixels();
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (int y = 0; y < _height; y++)
            {
                z.WriteByte(0);
                z.Write(pixels, y * _width * 4, _width * 4);
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, _width);
        WriteBigEndian(ihdr, 4, _height);
        ihdr[8] = 8;
        // Colour type 6 is 8-bit RGBA, so an Rgb8 image is written with an opaque alpha channel,
        // where Godot writes plain RGB. Every row uses filter 0 at the fastest zlib level.
        ihdr[9] = 6;
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", raw.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void WriteBigEndian(byte[] b, int at, int value)
    {
        for (int i = 0; i < 4; i++) b[at + i] = (byte)(value >> (24 - 8 * i));
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBigEndian(head, 0, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4)) crc = Crc(crc, b);
        foreach (var b in data) crc = Crc(crc, b);
        var tail = new byte[4];
        WriteBigEndian(tail, 0, (int)~crc);
        s.Write(head);
        s.Write(data);
        s.Write(tail);
    }

    private static uint Crc(uint crc, byte b)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        return crc;
    }
}

public class Texture : Resource
{
}

public class Texture2D : Texture
{
    public int GetWidth() => TextureSize.X;
    public int GetHeight() => TextureSize.Y;
    public Vector2 GetSize() => new Vector2(TextureSize.X, TextureSize.Y);
    public Image GetImage() => TextureImage();

    internal virtual Vector2I TextureSize => new Vector2I(0, 0);
    internal virtual Image TextureImage() => null;
}

public class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image)
    {
        if (image == null || image.IsEmpty())
        {
            GD.PushError("ImageTexture.CreateFromImage: invalid image.");
            return null;
        }
        return new ImageTexture { _image = image.Copy() };
    }

    internal override Vector2I TextureSize => _image == null ? new Vector2I(0, 0) : new Vector2I(_image.GetWidth(), _image.GetHeight());
    internal override Image TextureImage() => _image?.Copy();
}

public class CompressedTexture2D : Texture2D
{
    private readonly Image _image;

    public CompressedTexture2D()
    {
    }

    internal CompressedTexture2D(Image image)
    {
        _image = image;
    }

    internal override Vector2I TextureSize => _image == null ? new Vector2I(0, 0) : new Vector2I(_image.GetWidth(), _image.GetHeight());
    internal override Image TextureImage() => _image?.Copy();
}

public class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }

    private Rect2I PixelRegion()
    {
        var r = Region;
        int w = r.Size.X > 0 ? (int)r.Size.X : Atlas?.GetWidth() ?? 1;
        int h = r.Size.Y > 0 ? (int)r.Size.Y : Atlas?.GetHeight() ?? 1;
        return new Rect2I((int)r.Position.X, (int)r.Position.Y, w, h);
    }

    internal override Vector2I TextureSize => PixelRegion().Size;
    internal override Image TextureImage() => Atlas?.GetImage()?.GetRegion(PixelRegion());
}

public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    public ViewportTexture()
    {
    }

    internal ViewportTexture(Viewport viewport)
    {
        _viewport = viewport;
    }

    internal override Vector2I TextureSize
    {
        get
        {
            var size = _viewport?.GetVisibleRect().Size ?? Vector2.Zero;
            return new Vector2I((int)size.X, (int)size.Y);
        }
    }

    // Nothing is rendered headless: the frame is an empty (transparent) image of the viewport's size.
    internal override Image TextureImage()
    {
        var size = TextureSize;
        return size.X > 0 && size.Y > 0 ? Image.CreateEmpty(size.X, size.Y, false, Image.Format.Rgba8) : new Image();
    }
}
