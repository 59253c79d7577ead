// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// These materials, style boxes and themes only keep the values set on them, starting from Godot's
/// defaults, and nothing in this file reads them back to draw.
/// </summary>
public class Material : Resource
{
    public int RenderPriority { get; set; }
}

public class BaseMaterial3D : Material
{
    public enum BillboardModeEnum : long
    {
        Disabled = 0,
        Enabled = 1,
    }

    public enum CullModeEnum : long
    {
        Back = 0,
        Disabled = 2,
    }

    public enum ShadingModeEnum : long
    {
        Unshaded = 0,
        PerPixel = 1,
    }

    public enum TextureFilterEnum : long
    {
        LinearWithMipmaps = 3,
        LinearWithMipmapsAnisotropic = 5,
    }

    public enum TransparencyEnum : long
    {
        Disabled = 0,
        Alpha = 1,
    }

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public CullModeEnum CullMode { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0, 1);
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public Texture2D EmissionTexture { get; set; }
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public bool NoDepthTest { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1;
    public Texture2D NormalTexture { get; set; }
    public float Roughness { get; set; } = 1;
    public Texture2D RoughnessTexture { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool TextureRepeat { get; set; } = true;
    public TransparencyEnum Transparency { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public class StandardMaterial3D : BaseMaterial3D
{
}

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxEmpty : StyleBox
{
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1);
    public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f, 1);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public bool DrawCenter { get; set; } = true;
    public int ShadowSize { get; set; }
}

public class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new Color(0, 0, 0, 1);
    public int Thickness { get; set; } = 1;
}

public class Theme : Resource
{
    private readonly Dictionary<string, object> _items = new();

    public int DefaultFontSize { get; set; } = -1;

    private static string Key(string kind, StringName name, StringName themeType) => $"{kind}/{themeType}/{name}";

    public void SetColor(StringName name, StringName themeType, Color color) => _items[Key("color", name, themeType)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _items[Key("constant", name, themeType)] = constant;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[Key("font_size", name, themeType)] = fontSize;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[Key("stylebox", name, themeType)] = texture;
    public void SetTypeVariation(StringName themeType, StringName baseType) => _items[$"variation/{themeType}"] = baseType;
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();
}

public class Font : Resource
{
    // No glyphs headless: an average advance of 0.6 em and a line height of 1.4 em.
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Godot shapes the text using the alignment, width, justification, direction and
        // orientation, but this stub ignores them and uses only text length and fontSize. For
        // example, 10 characters at size 16 give ceil(96) by ceil(22.4), that is 96 by 23.
        float w = MathF.Ceiling((text ?? "").Length * fontSize * 0.6f);
        return new Vector2(w, MathF.Ceiling(fontSize * 1.4f));
    }
}
