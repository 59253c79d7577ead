// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Globalization;
using System.Reflection;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1.0f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1.0f) { R = c.R; G = c.G; B = c.B; A = a; }

    public Color(string code)
    {
        this = HtmlIsValid(code) ? FromHtml(code) : Named(code);
    }

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (rgba.Length == 0) return new Color(0, 0, 0, 1);
        if (rgba[0] == '#') rgba = rgba.Slice(1);
        bool shorthand = rgba.Length < 5;
        bool alpha = rgba.Length switch
        {
            8 or 4 => true,
            6 or 3 => false,
            _ => throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code. Length is {rgba.Length}, but a length of 6 or 8 is expected: {rgba.ToString()}"),
        };
        int digits = shorthand ? 1 : 2;
        float max = shorthand ? 15f : 255f;
        var c = new Color(0, 0, 0, 1);
        c.R = ParseHex(rgba.Slice(0, digits)) / max;
        c.G = ParseHex(rgba.Slice(digits, digits)) / max;
        c.B = ParseHex(rgba.Slice(2 * digits, digits)) / max;
        if (alpha) c.A = ParseHex(rgba.Slice(3 * digits, digits)) / max;
        if (c.R < 0 || c.G < 0 || c.B < 0 || c.A < 0)
            throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code. A part is not valid hexadecimal: {rgba.ToString()}");
        return c;
    }

    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.Length == 0) return false;
        if (color[0] == '#') color = color.Slice(1);
        if (color.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (char ch in color)
            if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    // Named colours: the names Colors defines, matched as Godot does (case-insensitive, without spaces or underscores).
    private static Color Named(string name)
    {
        string key = (name ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty);
        var property = typeof(Colors).GetProperty(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
        if (property == null) throw new ArgumentOutOfRangeException(nameof(name), $"Invalid Color Name: {name}");
        return (Color)property.GetValue(null);
    }

    private static int ParseHex(ReadOnlySpan<char> digits)
        => int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value) ? value : -1;

    public readonly string ToHtml(bool includeAlpha = true)
    {
        string Hex(float v) => ((byte)Math.Round(Math.Clamp(v * 255f, 0f, 255f))).ToString("x2", CultureInfo.InvariantCulture);
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : string.Empty);
    }

    public readonly Color Lerp(Color to, float weight)
        => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);

    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({GD.FormatReal(R)}, {GD.FormatReal(G)}, {GD.FormatReal(B)}, {GD.FormatReal(A)})";
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color Cyan => new(0, 1, 1);
    public static Color Gold => FromBytes(255, 215, 0);
    public static Color LightGray => FromBytes(211, 211, 211);
    public static Color LightGreen => FromBytes(144, 238, 144);
    public static Color LightSkyBlue => FromBytes(135, 206, 250);
    public static Color LimeGreen => FromBytes(50, 205, 50);
    public static Color Orange => FromBytes(255, 165, 0);
    public static Color Red => new(1, 0, 0);
    public static Color Salmon => FromBytes(250, 128, 114);
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1);
    public static Color Yellow => new(1, 1, 0);

    private static Color FromBytes(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);
}
