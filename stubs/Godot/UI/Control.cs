// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Godot;

public class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
    }

    public new class MethodName : CanvasItem.MethodName
    {
    }

    public enum CursorShape : long
    {
        Arrow = 0,
        PointingHand = 2,
    }

    public enum FocusModeEnum : long
    {
        None = 0,
        All = 2,
    }

    public enum GrowDirection : long
    {
        Begin = 0,
        End = 1,
        Both = 2,
    }

    public enum LayoutPreset : long
    {
        TopLeft = 0,
        BottomRight = 3,
        CenterTop = 5,
        Center = 8,
        TopWide = 10,
        FullRect = 15,
    }

    public enum MouseFilterEnum : long
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    [Flags]
    public enum SizeFlags : long
    {
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8,
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler GuiInput;
    public event Action MouseEntered;
    public event Action MouseExited;

    // Anchors of each preset, in Godot's order left, top, right, bottom.
    private static readonly float[,] PresetAnchors =
    {
        { 0, 0, 0, 0 }, { 1, 0, 1, 0 }, { 0, 1, 0, 1 }, { 1, 1, 1, 1 }, { 0, 0.5f, 0, 0.5f }, { 0.5f, 0, 0.5f, 0 }, { 1, 0.5f, 1, 0.5f }, { 0.5f, 1, 0.5f, 1 },
        { 0.5f, 0.5f, 0.5f, 0.5f }, { 0, 0, 0, 1 }, { 0, 0, 1, 0 }, { 1, 0, 1, 1 }, { 0, 1, 1, 1 }, { 0.5f, 0, 0.5f, 1 }, { 0, 0.5f, 1, 0.5f }, { 0, 0, 1, 1 },
    };

    private static readonly ConditionalWeakTable<Viewport, Control> FocusOwners = new();

    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private readonly Dictionary<string, object> _themeOverrides = new();

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1;
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = new Vector2(1, 1);
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(0, value, true); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(1, value, true); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(2, value, true); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(3, value, true); }

    public float OffsetLeft { get => _offset[0]; set => _offset[0] = value; }
    public float OffsetTop { get => _offset[1]; set => _offset[1] = value; }
    public float OffsetRight { get => _offset[2]; set => _offset[2] = value; }
    public float OffsetBottom { get => _offset[3]; set => _offset[3] = value; }

    public Vector2 Position
    {
        get => LayoutRect().Position;
        set => ComputeOffsets(new Rect2(value, LayoutRect().Size));
    }

    public Vector2 Size
    {
        get => LayoutRect().Size;
        set
        {
            var min = GetCombinedMinimumSize();
            ComputeOffsets(new Rect2(LayoutRect().Position, new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y))));
        }
    }

    public Vector2 GlobalPosition
    {
        get => GlobalXform().Origin;
        set => Position = ParentXform().AffineInverse() * value;
    }

    /// <summary>
    /// Godot combines CustomMinimumSize with the control's own content and theme minimum, but here
    /// it is CustomMinimumSize alone, so text or icons never enlarge a control.
    /// </summary>
    public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;

    public void ResetSize() => Size = Vector2.Zero;

    public Rect2 GetGlobalRect()
    {
        var xform = GlobalXform();
        return new Rect2(xform.Origin, xform.Scale * Size);
    }

    /// <summary>
    /// There is no pivot offset, so this matches Godot only with its PivotOffset at zero, where
    /// rotation and scale turn about the top-left corner.
    /// </summary>
    internal override Transform2D LocalXform()
    {
        float c = MathF.Cos(Rotation), s = MathF.Sin(Rotation);
        return new Transform2D(new Vector2(c * Scale.X, s * Scale.X), new Vector2(-s * Scale.Y, c * Scale.Y), Position);
    }

    // Size of the rect the anchors refer to: the parent control, or the viewport for a top control.
    private Vector2 ParentAnchorSize()
    {
        if (!IsInsideTree()) return Vector2.Zero;
        var parent = GetParent();
        if (parent is Control control) return control.Size;
        if (parent is CanvasItem) return Vector2.Zero;
        var viewport = GetViewport();
        return viewport == null ? Vector2.Zero : viewport.GetVisibleRect().Size;
    }

    private Rect2 LayoutRect()
    {
        var area = ParentAnchorSize();
        var pos = new Vector2(_offset[0] + _anchor[0] * area.X, _offset[1] + _anchor[1] * area.Y);
        var size = new Vector2(_offset[2] + _anchor[2] * area.X, _offset[3] + _anchor[3] * area.Y) - pos;
        var min = GetCombinedMinimumSize();
        if (min.X > size.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (GrowHorizontal == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        // Vertical growth always keeps the top edge fixed, as Godot does with its default
        // GrowVertical of End; this stub has no GrowVertical.
        if (min.Y > size.Y) size.Y = min.Y;
        return new Rect2(pos, size);
    }

    private void ComputeOffsets(Rect2 rect)
    {
        var area = ParentAnchorSize();
        _offset[0] = rect.Position.X - _anchor[0] * area.X;
        _offset[1] = rect.Position.Y - _anchor[1] * area.Y;
        _offset[2] = rect.Position.X + rect.Size.X - _anchor[2] * area.X;
        _offset[3] = rect.Position.Y + rect.Size.Y - _anchor[3] * area.Y;
    }

    private void SetAnchor(int side, float anchor, bool keepOffset)
    {
        var area = ParentAnchorSize();
        float range = side % 2 == 0 ? area.X : area.Y;
        int opposite = (side + 2) % 4;
        float previousPos = _offset[side] + _anchor[side] * range;
        float previousOppositePos = _offset[opposite] + _anchor[opposite] * range;
        _anchor[side] = anchor;
        if ((side < 2 && anchor > _anchor[opposite]) || (side >= 2 && anchor < _anchor[opposite])) _anchor[opposite] = anchor;
        if (!keepOffset)
        {
            _offset[side] = previousPos - _anchor[side] * range;
            _offset[opposite] = previousOppositePos - _anchor[opposite] * range;
        }
    }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        int p = (int)preset;
        if (p < 0 || p > 15)
        {
            GD.PushError($"Control.SetAnchorsPreset: invalid preset {p}.");
            return;
        }
        for (int side = 0; side < 4; side++) SetAnchor(side, PresetAnchors[p, side], keepOffsets);
    }

    /// <summary>
    /// Overrides are only stored under prefixed keys and nothing in this class reads them, while in
    /// Godot they change how the control is drawn.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
    public void RemoveThemeColorOverride(StringName name) => _themeOverrides.Remove("color/" + name);
    public void RemoveThemeStyleboxOverride(StringName name) => _themeOverrides.Remove("stylebox/" + name);

    public void GrabFocus()
    {
        if (!IsInsideTree())
        {
            GD.PushError("Control.GrabFocus: the control is not inside the tree.");
            return;
        }
        if (FocusMode == FocusModeEnum.None)
        {
            GD.PushWarning("This control can't grab focus. Use FocusMode to allow a control to get focus.");
            return;
        }
        FocusOwners.AddOrUpdate(GetViewport(), this);
    }

    internal static Control GetFocusOwner(Viewport viewport)
    {
        if (viewport != null && FocusOwners.TryGetValue(viewport, out var owner)
            && IsInstanceValid(owner) && owner.IsVisibleInTree() && owner.GetViewport() == viewport)
        {
            return owner;
        }
        return null;
    }

    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    public virtual void _GuiInput(InputEvent @event)
    {
    }
}
