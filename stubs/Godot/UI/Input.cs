// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// The input event classes only hold the fields set on them, and Input's key and button state
/// changes only when events are passed to Track.
/// </summary>
public class InputEvent : Resource
{
}

public class InputEventFromWindow : InputEvent
{
}

public class InputEventWithModifiers : InputEventFromWindow
{
}

public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public bool Echo { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public class InputEventScreenTouch : InputEventFromWindow
{
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventScreenDrag : InputEventFromWindow
{
    public Vector2 Position { get; set; }
}

// Key and button state of the events fed through Track (none arrive headless otherwise).
public static class Input
{
    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<MouseButton> Buttons = new();

    public static bool IsKeyPressed(Key keycode)
    {
        lock (Keys) return Keys.Contains(keycode);
    }

    public static bool IsMouseButtonPressed(MouseButton button)
    {
        lock (Buttons) return Buttons.Contains(button);
    }

    internal static void Track(InputEvent @event)
    {
        if (@event is InputEventKey key)
        {
            lock (Keys)
            {
                if (key.Pressed) Keys.Add(key.Keycode);
                else Keys.Remove(key.Keycode);
            }
        }
        else if (@event is InputEventMouseButton mb && mb.ButtonIndex != MouseButton.WheelUp && mb.ButtonIndex != MouseButton.WheelDown)
        {
            lock (Buttons)
            {
                if (mb.Pressed) Buttons.Add(mb.ButtonIndex);
                else Buttons.Remove(mb.ButtonIndex);
            }
        }
    }
}
