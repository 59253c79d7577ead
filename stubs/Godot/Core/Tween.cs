// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Godot;

// Steps run one after another (tweeners joined with Parallel() share a step). Headless, a property
// tweener does not interpolate: it sets the final value once its duration has passed.
public partial class Tween : RefCounted
{
    public enum EaseType { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    public enum TransitionType
    {
        Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8,
        Bounce = 9, Back = 10, Spring = 11,
    }

    private readonly List<List<Tweener>> _steps = new();
    private readonly Node _bound;
    private bool _parallelNext;
    private bool _started;
    private int _current;

    internal Tween(Node bound) { _bound = bound; }

    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        => Append(new PropertyTweener(@object, property, finalVal, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    // Returns false once the tween has finished or its bound node is gone.
    internal bool Step(double delta)
    {
        if (_bound != null)
        {
            if (!IsInstanceValid(_bound)) return false;
            if (!_bound.IsInsideTree()) return true;
        }
        if (!_started)
        {
            if (_steps.Count == 0)
            {
                GD.PushError("Tween without commands, aborting.");
                return false;
            }
            _started = true;
        }
        double remaining = delta;
        while (_current < _steps.Count)
        {
            double left = remaining;
            bool stepDone = true;
            foreach (var tweener in _steps[_current])
            {
                if (tweener.Done) continue;
                double rest = tweener.Advance(remaining);
                if (tweener.Done) left = Math.Min(left, rest);
                else stepDone = false;
            }
            if (!stepDone) return true;
            remaining = left;
            _current++;
        }
        return false;
    }
}

public abstract partial class Tweener : RefCounted
{
    private double _elapsed;

    protected Tweener(double duration) { Duration = Math.Max(duration, 0); }

    internal double Duration { get; }
    internal bool Done { get; private set; }

    // Returns the part of delta left over after this tweener finished.
    internal double Advance(double delta)
    {
        _elapsed += delta;
        if (_elapsed < Duration) return 0;
        Done = true;
        SceneTree.Guard(Finish);
        return _elapsed - Duration;
    }

    protected abstract void Finish();
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;

    internal PropertyTweener(GodotObject target, NodePath property, Variant finalVal, double duration) : base(duration)
    {
        _target = target;
        _property = property?.ToString() ?? string.Empty;
        _final = finalVal;
    }

    private bool _relative;

    /// <summary>
    /// Ease and Trans are only stored in this stub, and with no interpolation they change nothing,
    /// whereas in Godot they shape how the value moves over the duration.
    /// </summary>
    public Tween.EaseType Ease { get; private set; }
    public Tween.TransitionType Trans { get; private set; }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        Ease = ease;
        return this;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    // The final value is added to the property's value (the Vector2 properties the client tweens so).
    public PropertyTweener AsRelative()
    {
        _relative = true;
        return this;
    }

    // Godot property names are snake_case ("modulate", "position"); they map to the C# properties.
    protected override void Finish()
    {
        if (!GodotObject.IsInstanceValid(_target)) return;
        var info = _target.GetType().GetProperty(GodotObject.ToPascalCase(_property), BindingFlags.Instance | BindingFlags.Public);
        if (info == null || !info.CanWrite)
        {
            GD.PushError($"The tweened property \"{_property}\" does not exist in object \"{_target}\".");
            return;
        }
        object value = Variant.ConvertTo(_final, info.PropertyType);
        // Only a Vector2 is added to the current value in this stub; any other type is set as
        // given, unlike Godot, where a relative tweener adds to the start value of any type it can
        // add.
        if (_relative && value is Vector2 offset) value = (Vector2)info.GetValue(_target) + offset;
        info.SetValue(_target, value);
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) : base(0) { _callback = callback; }

    protected override void Finish() => _callback.Call();
}

public partial class IntervalTweener : Tweener
{
    internal IntervalTweener(double time) : base(time) { }

    protected override void Finish() { }
}
