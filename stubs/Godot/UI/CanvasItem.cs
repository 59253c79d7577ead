// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Godot;

public class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }

    public new class MethodName : Node.MethodName
    {
    }

    public event Action VisibilityChanged;

    private bool _visible = true;
    private bool _redrawQueued;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(SignalName.VisibilityChanged);
            if (ParentVisibleInTree()) PropagateVisibilityChanged(this);
        }
    }

    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color SelfModulate { get; set; } = new Color(1, 1, 1, 1);
    public int ZIndex { get; set; }
    public Material Material { get; set; }

    public bool IsVisibleInTree() => _visible && ParentVisibleInTree();

    private bool ParentVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        Node n = GetParent();
        for (; n is CanvasItem ci; n = n.GetParent())
        {
            if (!ci._visible) return false;
        }
        for (; n != null; n = n.GetParent())
        {
            if (n is CanvasLayer layer) return layer.Visible;
            if (n is Window window) return window.Visible;
            if (n is Viewport) return true;
        }
        return true;
    }

    internal static void PropagateVisibilityChanged(Node parent)
    {
        for (int i = 0; i < parent.GetChildCount(); i++)
        {
            if (parent.GetChild(i) is CanvasItem child && child._visible)
            {
                child.EmitSignal(SignalName.VisibilityChanged);
                PropagateVisibilityChanged(child);
            }
        }
    }

    public void MoveToFront()
    {
        var parent = GetParent();
        if (parent == null)
        {
            GD.PushError("CanvasItem.MoveToFront: the item has no parent.");
            return;
        }
        parent.MoveChild(this, parent.GetChildCount() - 1);
    }

    public void QueueRedraw()
    {
        if (_redrawQueued) return;
        _redrawQueued = true;
        Callable.From(Redraw).CallDeferred();
    }

    private void Redraw()
    {
        _redrawQueued = false;
        if (IsInstanceValid(this) && IsVisibleInTree()) _Draw();
    }

    public virtual void _Draw()
    {
    }

    internal virtual Transform2D LocalXform() => Transform2D.Identity;

    internal Transform2D ParentXform() => GetParent() is CanvasItem parent ? parent.GlobalXform() : Transform2D.Identity;

    internal Transform2D GlobalXform() => ParentXform() * LocalXform();

    public Transform2D GetCanvasTransform()
    {
        for (Node n = GetParent(); n != null; n = n.GetParent())
        {
            // Items under a CanvasLayer get identity here, while Godot uses the layer's own
            // transform, which this stub's CanvasLayer lacks.
            if (n is CanvasLayer) return Transform2D.Identity;
            if (n is Viewport viewport) return Camera2D.CanvasTransformOf(viewport);
        }
        return Transform2D.Identity;
    }

    public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * GlobalXform();

    public Vector2 GetGlobalMousePosition()
    {
        var viewport = GetViewport();
        if (viewport == null) return Vector2.Zero;
        return GetCanvasTransform().AffineInverse() * viewport.GetMousePosition();
    }

    public Rect2 GetViewportRect()
    {
        var viewport = GetViewport();
        return viewport == null ? new Rect2() : viewport.GetVisibleRect();
    }

    // Drawing has no output headless.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int maxLines = -1, Color? modulate = null,
        TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = new Vector2(1, 1);

    public Vector2 GlobalPosition
    {
        get => GlobalXform().Origin;
        set => Position = ParentXform().AffineInverse() * value;
    }

    /// <summary>
    /// This stub's Node2D has no rotation or skew, so its transform is scale and position only,
    /// unlike Godot's.
    /// </summary>
    internal override Transform2D LocalXform() => new Transform2D(new Vector2(Scale.X, 0), new Vector2(0, Scale.Y), Position);
}

/// <summary>
/// A viewport with no camera made current falls back to the earliest-constructed usable camera
/// here, whereas Godot makes current the first enabled camera to enter the tree, so the two agree
/// only when cameras enter in the order they were created.
/// </summary>
public class Camera2D : Node2D
{
    private static readonly List<WeakReference<Camera2D>> Cameras = new();
    private static readonly ConditionalWeakTable<Viewport, Camera2D> Current = new();

    public Camera2D()
    {
        lock (Cameras) Cameras.Add(new WeakReference<Camera2D>(this));
    }

    public bool Enabled { get; set; } = true;
    public Vector2 Zoom { get; set; } = new Vector2(1, 1);

    public void MakeCurrent()
    {
        if (!Enabled || !IsInsideTree())
        {
            GD.PushError("Camera2D.MakeCurrent: the camera must be enabled and inside the tree.");
            return;
        }
        Current.AddOrUpdate(GetViewport(), this);
    }

    private static bool Usable(Camera2D camera, Viewport viewport) =>
        IsInstanceValid(camera) && camera.Enabled && camera.IsInsideTree() && camera.GetViewport() == viewport;

    // The current camera of a viewport: the one made current, else the first enabled one in it.
    private static Camera2D CurrentOf(Viewport viewport)
    {
        if (Current.TryGetValue(viewport, out var camera) && Usable(camera, viewport)) return camera;
        lock (Cameras)
        {
            Cameras.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in Cameras)
            {
                if (w.TryGetTarget(out var candidate) && Usable(candidate, viewport))
                {
                    Current.AddOrUpdate(viewport, candidate);
                    return candidate;
                }
            }
        }
        return null;
    }

    internal static Transform2D CanvasTransformOf(Viewport viewport)
    {
        var camera = CurrentOf(viewport);
        if (camera == null) return Transform2D.Identity;
        var zoom = camera.Zoom;
        // The view is centred on GlobalPosition scaled by Zoom, with no offset, limits, smoothing
        // or drag margins, which equals Godot only while those stay at Godot's defaults; e.g. a
        // 1000×600 view, zoom 2 and a camera at (100, 50) give origin (500−200, 300−100) = (300,
        // 200).
        var origin = viewport.GetVisibleRect().Size * 0.5f - camera.GlobalPosition * zoom;
        return new Transform2D(new Vector2(zoom.X, 0), new Vector2(0, zoom.Y), origin);
    }
}

public class Line2D : Node2D
{
    public enum LineCapMode : long
    {
        None = 0,
        Round = 2,
    }

    public enum LineJointMode : long
    {
        Sharp = 0,
        Round = 2,
    }

    private readonly List<Vector2> _points = new();

    public float Width { get; set; } = 10;
    public Color DefaultColor { get; set; } = new Color(1, 1, 1, 1);
    public LineCapMode BeginCapMode { get; set; }
    public LineCapMode EndCapMode { get; set; }
    public LineJointMode JointMode { get; set; }

    public void AddPoint(Vector2 position, int index = -1)
    {
        if (index < 0 || index >= _points.Count) _points.Add(position);
        else _points.Insert(index, position);
    }

    public void ClearPoints() => _points.Clear();
}

public class MeshInstance2D : Node2D
{
    public Mesh Mesh { get; set; }
    public Texture2D Texture { get; set; }
}

public class CanvasLayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }

    public event Action VisibilityChanged;

    private bool _visible = true;

    public int Layer { get; set; } = 1;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(SignalName.VisibilityChanged);
            if (IsInsideTree()) CanvasItem.PropagateVisibilityChanged(this);
        }
    }
}
