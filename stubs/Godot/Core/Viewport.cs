// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
    }

    public event Action SizeChanged;

    private ViewportTexture _texture;

    public bool HandleInputLocally { get; set; } = true;
    public bool OwnWorld3D { get; set; }
    public bool TransparentBg { get; set; }

    // Pointer state of the input pushed into this viewport.
    internal Vector2 MousePosition;
    internal Control HoveredControl;
    internal bool InputHandled;

    public Vector2 GetMousePosition() => MousePosition;

    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

    public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);

    internal virtual Vector2 VisibleSize => this is SubViewport sub ? new Vector2(sub.Size.X, sub.Size.Y) : Vector2.Zero;

    public Control GuiGetFocusOwner() => Control.GetFocusOwner(this);

    public Control GuiGetHoveredControl() => IsInstanceValid(HoveredControl) && HoveredControl.IsInsideTree() ? HoveredControl : null;

    public void SetInputAsHandled() => InputHandled = true;

    // Delivers an event as the engine does: _Input on the viewport's nodes (last in tree order first), then
    // _UnhandledInput, stopping once a handler calls SetInputAsHandled. Headless, only a test driver pushes input.
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (@event == null || !IsInsideTree()) return;
        Input.Track(@event);
        InputHandled = false;
        var nodes = new List<Node>();
        CollectInTree(nodes);
        nodes.Reverse();
        if (@event is InputEventMouse mouse)
        {
            MousePosition = mouse.Position;
            HoveredControl = null;
            foreach (var node in nodes)
                if (node is Control c && c.GetViewport() == this && c.MouseFilter != Control.MouseFilterEnum.Ignore
                    && c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(MousePosition))
                {
                    HoveredControl = c;
                    break;
                }
        }
        foreach (var node in nodes)
        {
            if (InputHandled) return;
            if (!node.IsFreed && node.GetViewport() == this) SceneTree.Guard(() => node._Input(@event));
        }
        if (!InputHandled) GuiInput(@event);
        // Godot also calls _ShortcutInput and _UnhandledKeyInput before _UnhandledInput. This stub
        // skips both, so only _Input, the GUI pass and _UnhandledInput see the event.
        foreach (var node in nodes)
        {
            if (InputHandled) return;
            if (!node.IsFreed && node.GetViewport() == this) SceneTree.Guard(() => node._UnhandledInput(@event));
        }
    }

    // Mouse events go to the hovered control, other events to the focused one, then up through the parent
    // controls until one accepts the event or (for mouse events) has MouseFilter Stop.
    private void GuiInput(InputEvent @event)
    {
        bool isMouse = @event is InputEventMouse;
        for (var control = isMouse ? GuiGetHoveredControl() : GuiGetFocusOwner(); control != null; control = control.GetParent() as Control)
        {
            if (control.MouseFilter == Control.MouseFilterEnum.Ignore) continue;
            var local = @event;
            if (@event is InputEventMouse mouse)
            {
                var copy = (InputEventMouse)mouse.Duplicate();
                copy.Position = mouse.Position - control.GetGlobalRect().Position;
                local = copy;
            }
            var target = control;
            target.EmitSignal(Control.SignalName.GuiInput, local);
            SceneTree.Guard(() => target._GuiInput(local));
            if (InputHandled) return;
            if (isMouse && control.MouseFilter == Control.MouseFilterEnum.Stop)
            {
                InputHandled = true;
                return;
            }
        }
    }
}

public partial class Window : Viewport
{
    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName CloseRequested = "close_requested";
    }

    public event Action CloseRequested;

    private Vector2I _size = new(100, 100);

    public bool Exclusive { get; set; }
    public Vector2I MinSize { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public Vector2I Position { get; set; }

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            EmitSignal(Viewport.SignalName.SizeChanged);
        }
    }

    internal override Vector2 VisibleSize => new(_size.X, _size.Y);

    public void PopupCentered(Vector2I? minsize = null)
    {
        if (!IsInsideTree())
        {
            GD.PushError("Condition \"!is_inside_tree()\" is true.");
            return;
        }
        var min = minsize ?? Vector2I.Zero;
        Size = new Vector2I(Math.Max(Math.Max(_size.X, MinSize.X), min.X), Math.Max(Math.Max(_size.Y, MinSize.Y), min.Y));
        var parentSize = GetParent()?.GetViewport()?.VisibleSize ?? VisibleSize;
        Position = new Vector2I((int)((parentSize.X - Size.X) / 2), (int)((parentSize.Y - Size.Y) / 2));
        Visible = true;
    }
}
