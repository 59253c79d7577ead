// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// Unlike Godot, nothing here arranges children, so children of any container keep the rect given
/// by their own anchors and offsets.
/// </summary>
public class Container : Control
{
    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }
}

public class BoxContainer : Container
{
    public enum AlignmentMode : long
    {
        Begin = 0,
        Center = 1,
        End = 2,
    }

    public AlignmentMode Alignment { get; set; }
}

public class HBoxContainer : BoxContainer
{
}

public class VBoxContainer : BoxContainer
{
}

public class FlowContainer : Container
{
    public enum AlignmentMode : long
    {
        Begin = 0,
        Center = 1,
    }

    public AlignmentMode Alignment { get; set; }
}

public class HFlowContainer : FlowContainer
{
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public class MarginContainer : Container
{
}

public class CenterContainer : Container
{
}

public class PanelContainer : Container
{
    public PanelContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }
}

public class Panel : Control
{
}

public class ScrollContainer : Container
{
    public enum ScrollMode : long
    {
        Disabled = 0,
        Auto = 1,
    }

    private readonly VScrollBar _vScrollBar = new();

    public ScrollContainer()
    {
        ClipContents = true;
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    public int ScrollVertical
    {
        get => (int)_vScrollBar.Value;
        set => _vScrollBar.Value = value;
    }

    public VScrollBar GetVScrollBar() => _vScrollBar;
}

public class TabContainer : Container
{
    private readonly Dictionary<int, string> _titles = new();

    public void SetTabTitle(int tabIdx, string title)
    {
        int count = 0;
        for (int i = 0; i < GetChildCount(); i++)
        {
            if (GetChild(i) is Control) count++;
        }
        if (tabIdx < 0 || tabIdx >= count)
        {
            GD.PushError($"TabContainer.SetTabTitle: index {tabIdx} out of range (tabs: {count}).");
            return;
        }
        // Titles are only stored by index and nothing shows or reads them, whereas Godot displays
        // them on the tab bar.
        _titles[tabIdx] = title;
    }
}

public class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
}

public class Separator : Control
{
}

public class HSeparator : Separator
{
}

public class VSeparator : Separator
{
}

public class ColorRect : Control
{
    public Color Color { get; set; } = new Color(1, 1, 1, 1);
}

public class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        KeepSize = 0,
        IgnoreSize = 1,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0,
        KeepAspectCentered = 5,
    }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }

    public TextureRect()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }
}
