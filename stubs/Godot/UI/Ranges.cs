// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public class Range : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler ValueChanged;

    private double _min;
    private double _max = 100;
    private double _step = 1;
    private double _value;

    public double MinValue
    {
        get => _min;
        set
        {
            if (_min == value) return;
            _min = value;
            _max = Math.Max(_max, _min);
            Value = _value;
        }
    }

    public double MaxValue
    {
        get => _max;
        set
        {
            double max = Math.Max(value, _min);
            if (_max == max) return;
            _max = max;
            Value = _value;
        }
    }

    public double Step
    {
        get => _step;
        set => _step = value;
    }

    public double Value
    {
        get => _value;
        set
        {
            if (!double.IsFinite(value)) return;
            double previous = _value;
            if (_step > 0) value = Math.Round((value - _min) / _step, MidpointRounding.AwayFromZero) * _step + _min;
            if (value > _max) value = _max;
            if (value < _min) value = _min;
            _value = value;
            if (_value != previous) EmitSignal(SignalName.ValueChanged, _value);
        }
    }
}

public class Slider : Range
{
    public bool Editable { get; set; } = true;

    public Slider()
    {
        FocusMode = FocusModeEnum.All;
    }
}

public class HSlider : Slider
{
}

public class SpinBox : Range
{
    public bool Editable { get; set; } = true;
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;

    public ProgressBar()
    {
        Step = 0.01;
    }
}

public class ScrollBar : Range
{
    public ScrollBar()
    {
        Step = 0;
    }
}

public class VScrollBar : ScrollBar
{
}
