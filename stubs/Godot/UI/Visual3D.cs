// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
namespace Godot;

public class VisualInstance3D : Node3D
{
    public Aabb GetAabb() => LocalBounds();

    internal virtual Aabb LocalBounds() => new Aabb(Vector3.Zero, Vector3.Zero);
}

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long
    {
        Off = 0,
        On = 1,
    }

    public enum VisibilityRangeFadeModeEnum : long
    {
        Disabled = 0,
    }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public VisibilityRangeFadeModeEnum VisibilityRangeFadeMode { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }

    internal override Aabb LocalBounds() => Mesh?.Bounds ?? base.LocalBounds();
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public class SpriteBase3D : GeometryInstance3D
{
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool DoubleSided { get; set; } = true;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Vector2 Offset { get; set; }
    public float PixelSize { get; set; } = 0.01f;
    public bool Transparent { get; set; } = true;
}

public class Sprite3D : SpriteBase3D
{
    public Texture2D Texture { get; set; }

    /// <summary>
    /// Always centres the box on Offset in the XY plane; Godot's Sprite3D also weighs Centered, the
    /// flip flags, Axis and its region or frames.
    /// </summary>
    internal override Aabb LocalBounds()
    {
        if (Texture == null) return base.LocalBounds();
        var size = Texture.GetSize() * PixelSize;
        var offset = Offset * PixelSize;
        return new Aabb(new Vector3(offset.X - size.X * 0.5f, offset.Y - size.Y * 0.5f, 0), new Vector3(size.X, size.Y, 0));
    }
}

/// <summary>
/// With no LocalBounds override, GetAabb gives the empty box at the origin for any text; Godot's
/// Label3D returns the box of its drawn text.
/// </summary>
public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 32;
    public float PixelSize { get; set; } = 0.005f;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color OutlineModulate { get; set; } = new Color(0, 0, 0, 1);
    public int OutlineSize { get; set; } = 12;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool NoDepthTest { get; set; }
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D
{
}

public class CollisionObject3D : Node3D
{
    public new class SignalName : Node3D.SignalName
    {
        public static readonly StringName InputEvent = "input_event";
    }

    public delegate void InputEventEventHandler(Node camera, InputEvent @event, Vector3 eventPosition, Vector3 normal, long shapeIdx);

    public event InputEventEventHandler InputEvent;
}

public class Area3D : CollisionObject3D
{
}

public class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; }
}

public class Shape3D : Resource
{
}

public class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
}

public class SubViewport : Viewport
{
    public Vector2I Size { get; set; } = new Vector2I(512, 512);
}
