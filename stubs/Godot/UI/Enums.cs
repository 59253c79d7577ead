// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
namespace Godot;

public enum Key : long
{
    None = 0,
    Minus = 45,
    Equal = 61,
    A = 65,
    D = 68,
    S = 83,
    W = 87,
    Escape = 4194305,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Shift = 4194325,
    F3 = 4194334,
    KpSubtract = 4194435,
    KpAdd = 4194437,
}

public enum MouseButton : long
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3,
    WheelUp = 4,
    WheelDown = 5,
}

[System.Flags]
public enum MouseButtonMask : long
{
    Left = 1,
    Right = 2,
    Middle = 4,
}

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum VerticalAlignment : long
{
    Top = 0,
    Center = 1,
}

public class TextServer : RefCounted
{
    public enum AutowrapMode : long
    {
        Off = 0,
        WordSmart = 3,
    }

    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimEllipsis = 3,
    }

    [System.Flags]
    public enum JustificationFlag : long
    {
        None = 0,
        Kashida = 1,
        WordBound = 2,
    }

    [System.Flags]
    public enum LineBreakFlag : long
    {
        None = 0,
        Mandatory = 1,
        WordBound = 2,
    }

    public enum Direction : long
    {
        Auto = 0,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
    }
}
