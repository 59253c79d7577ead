// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;

namespace Godot;

public class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    private bool _pressed;
    private bool _toggleMode;
    private ButtonGroup _buttonGroup;

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool Disabled { get; set; }

    public bool ToggleMode
    {
        get => _toggleMode;
        set
        {
            if (!value) ButtonPressed = false;
            _toggleMode = value;
        }
    }

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            bool previous = _pressed;
            SetPressedNoSignal(value);
            if (_pressed == previous) return;
            if (value) UnpressGroup();
            EmitSignal(SignalName.Toggled, _pressed);
        }
    }

    public ButtonGroup ButtonGroup
    {
        get => _buttonGroup;
        set
        {
            _buttonGroup?.Buttons.Remove(this);
            _buttonGroup = value;
            _buttonGroup?.Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!_toggleMode) return;
        _pressed = pressed;
    }

    private void UnpressGroup()
    {
        if (_buttonGroup == null) return;
        foreach (var other in _buttonGroup.Buttons.ToArray())
        {
            if (other != this && IsInstanceValid(other)) other.ButtonPressed = false;
        }
    }
}

public class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();
}

public class Button : BaseButton
{
    public new class SignalName : BaseButton.SignalName
    {
    }

    public string Text { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool ClipText { get; set; }
    public bool Flat { get; set; }
    public Texture2D Icon { get; set; }
    public bool ExpandIcon { get; set; }
    public HorizontalAlignment IconAlignment { get; set; }
    public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;
}

public class CheckBox : Button
{
    public CheckBox()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }
}

public class CheckButton : Button
{
    public CheckButton()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }
}

public class TextureButton : BaseButton
{
}

public class OptionButton : Button
{
    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }

    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler ItemSelected;

    private sealed class Item
    {
        public string Text = "";
        public int Id;
        public bool Disabled;
    }

    private readonly List<Item> _items = new();
    private int _selected = -1;

    public bool FitToLongestItem { get; set; } = true;

    public OptionButton()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }

    public int ItemCount => _items.Count;

    public int Selected
    {
        get => _selected;
        set
        {
            if (value < -1 || value >= _items.Count) return;
            Select(value);
        }
    }

    private void Select(int index)
    {
        if (index == _selected && index != -1) return;
        _selected = index;
        Text = index == -1 ? "" : _items[index].Text;
    }

    public void AddItem(string label, int id = -1)
    {
        bool firstSelectable = !_items.Exists(i => !i.Disabled);
        _items.Add(new Item { Text = label, Id = id == -1 ? _items.Count : id });
        if (firstSelectable) Select(_items.Count - 1);
    }

    public void Clear()
    {
        _items.Clear();
        Text = "";
        _selected = -1;
    }

    public int GetItemId(int idx)
    {
        if (idx < 0 || idx >= _items.Count)
        {
            GD.PushError($"OptionButton.GetItemId: index {idx} out of range.");
            return 0;
        }
        return _items[idx].Id;
    }

    public string GetItemText(int idx)
    {
        if (idx < 0 || idx >= _items.Count)
        {
            GD.PushError($"OptionButton.GetItemText: index {idx} out of range.");
            return "";
        }
        return _items[idx].Text;
    }

    public void SetItemDisabled(int idx, bool disabled)
    {
        if (idx < 0 || idx >= _items.Count)
        {
            GD.PushError($"OptionButton.SetItemDisabled: index {idx} out of range.");
            return;
        }
        _items[idx].Disabled = disabled;
    }
}
