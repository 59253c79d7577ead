// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Globalization;

namespace Godot;

// A boxed value with Godot's type tag; integers are held as long and reals as double, as Godot does.
public readonly struct Variant
{
    public enum Type
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8,
        Vector3 = 9, Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15,
        Aabb = 16, Basis = 17, Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22,
        Rid = 23, Object = 24, Callable = 25, Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29,
        PackedInt32Array = 30, PackedInt64Array = 31, PackedFloat32Array = 32, PackedFloat64Array = 33,
        PackedStringArray = 34, PackedVector2Array = 35, PackedVector3Array = 36, PackedColorArray = 37,
        PackedVector4Array = 38, Max = 39,
    }

    /// <summary>
    /// Holds the managed value itself, whereas GodotSharp's Variant wraps a native engine variant.
    /// </summary>
    private readonly object _obj;
    private readonly Type _type;

    private Variant(object obj, Type type) { _obj = obj; _type = obj == null ? Type.Nil : type; }

    public Type VariantType => _type;
    public object Obj => _obj;

    public static Variant From<T>(in T from) => CreateFrom(from);

    internal static Variant CreateFrom(object value)
    {
        switch (value)
        {
            case null: return default;
            case Variant v: return v;
            case bool b: return new Variant(b, Type.Bool);
            case Enum e: return new Variant(Convert.ToInt64(e, CultureInfo.InvariantCulture), Type.Int);
            case float f: return new Variant((double)f, Type.Float);
            case double d: return new Variant(d, Type.Float);
            case decimal m: return new Variant((double)m, Type.Float);
            case string s: return new Variant(s, Type.String);
            case ulong u: return new Variant(unchecked((long)u), Type.Int);
            case IConvertible c when value.GetType().IsPrimitive && value is not char:
                return new Variant(c.ToInt64(CultureInfo.InvariantCulture), Type.Int);
            case StringName sn: return new Variant(sn, Type.StringName);
            case NodePath np: return new Variant(np, Type.NodePath);
            case GodotObject o: return new Variant(o, Type.Object);
            case Vector2 v2: return new Variant(v2, Type.Vector2);
            case Vector2I v2i: return new Variant(v2i, Type.Vector2I);
            case Vector3 v3: return new Variant(v3, Type.Vector3);
            case Rect2 r: return new Variant(r, Type.Rect2);
            case Rect2I ri: return new Variant(ri, Type.Rect2I);
            case Transform2D t2: return new Variant(t2, Type.Transform2D);
            case Transform3D t3: return new Variant(t3, Type.Transform3D);
            case Basis bs: return new Variant(bs, Type.Basis);
            case Aabb ab: return new Variant(ab, Type.Aabb);
            case Color col: return new Variant(col, Type.Color);
            case Rid rid: return new Variant(rid, Type.Rid);
            case Callable cb: return new Variant(cb, Type.Callable);
            case Collections.Dictionary dict: return new Variant(dict, Type.Dictionary);
            case Collections.Array arr: return new Variant(arr, Type.Array);
            case byte[] pb: return new Variant(pb, Type.PackedByteArray);
            case int[] pi: return new Variant(pi, Type.PackedInt32Array);
            case long[] pl: return new Variant(pl, Type.PackedInt64Array);
            case float[] pf: return new Variant(pf, Type.PackedFloat32Array);
            case double[] pd: return new Variant(pd, Type.PackedFloat64Array);
            case string[] ps: return new Variant(ps, Type.PackedStringArray);
            case Vector2[] pv2: return new Variant(pv2, Type.PackedVector2Array);
            case Vector3[] pv3: return new Variant(pv3, Type.PackedVector3Array);
            case Color[] pc: return new Variant(pc, Type.PackedColorArray);
            default: return new Variant(value, Type.Object);
        }
    }

    public T As<T>() => (T)ConvertTo(this, typeof(T));

    // Conversion used by As<T>, call-by-name and signal dispatch; follows Godot's widening between int, float and bool.
    internal static object ConvertTo(Variant v, System.Type target)
    {
        if (target == typeof(Variant)) return v;
        if (Nullable.GetUnderlyingType(target) is System.Type under)
            return v._obj == null ? null : ConvertTo(v, under);
        object obj = v._obj;
        if (obj == null) return target.IsValueType ? Activator.CreateInstance(target) : null;
        if (target.IsInstanceOfType(obj)) return obj;
        if (target == typeof(string)) return v.AsString();
        if (target == typeof(StringName)) return new StringName(v.AsString());
        if (target == typeof(NodePath)) return new NodePath(v.AsString());
        if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(obj, CultureInfo.InvariantCulture));
        // A String also reaches this branch, so text that is not a number makes Convert throw
        // FormatException. Godot's own conversion of a String to int or float parses the text and
        // gives 0 instead of throwing.
        if (target.IsPrimitive && obj is IConvertible)
        {
            if (target == typeof(bool)) return Convert.ToDouble(obj, CultureInfo.InvariantCulture) != 0;
            if (obj is double d && target != typeof(float) && target != typeof(double))
                obj = Math.Truncate(d);
            return Convert.ChangeType(obj, target, CultureInfo.InvariantCulture);
        }
        if (obj is Collections.Array arr && target.IsArray)
        {
            var result = System.Array.CreateInstance(target.GetElementType(), arr.Count);
            for (int i = 0; i < arr.Count; i++) result.SetValue(ConvertTo(arr[i], target.GetElementType()), i);
            return result;
        }
        // Here an incompatible value, such as a Vector3 read as a Vector2, throws. Godot's Variant
        // conversion gives the target type's default value for such built-in types.
        throw new InvalidCastException($"Cannot convert Variant of type {v._type} to {target.Name}.");
    }

    public bool AsBool() => (bool)ConvertTo(this, typeof(bool));
    public int AsInt32() => (int)ConvertTo(this, typeof(int));
    public long AsInt64() => (long)ConvertTo(this, typeof(long));
    public float AsSingle() => (float)ConvertTo(this, typeof(float));
    public double AsDouble() => (double)ConvertTo(this, typeof(double));

    public string AsString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        double d => GD.FormatReal(d),
        long l => l.ToString(CultureInfo.InvariantCulture),
        string s => s,
        _ => _obj.ToString(),
    };

    public override string ToString() => AsString();

    public static implicit operator Variant(bool from) => new(from, Type.Bool);
    public static implicit operator Variant(int from) => new((long)from, Type.Int);
    public static implicit operator Variant(long from) => new(from, Type.Int);
    public static implicit operator Variant(ulong from) => new(unchecked((long)from), Type.Int);
    public static implicit operator Variant(float from) => new((double)from, Type.Float);
    public static implicit operator Variant(double from) => new(from, Type.Float);
    public static implicit operator Variant(string from) => new(from, Type.String);
    public static implicit operator Variant(StringName from) => new(from, Type.StringName);
    public static implicit operator Variant(NodePath from) => new(from, Type.NodePath);
    public static implicit operator Variant(GodotObject from) => new(from, Type.Object);
    public static implicit operator Variant(Vector2 from) => new(from, Type.Vector2);
    public static implicit operator Variant(Vector2I from) => new(from, Type.Vector2I);
    public static implicit operator Variant(Vector3 from) => new(from, Type.Vector3);
    public static implicit operator Variant(Rect2 from) => new(from, Type.Rect2);
    public static implicit operator Variant(Transform3D from) => new(from, Type.Transform3D);
    public static implicit operator Variant(Color from) => new(from, Type.Color);
    public static implicit operator Variant(Callable from) => new(from, Type.Callable);
    public static implicit operator Variant(byte[] from) => new(from, Type.PackedByteArray);
    public static implicit operator Variant(int[] from) => new(from, Type.PackedInt32Array);
    public static implicit operator Variant(float[] from) => new(from, Type.PackedFloat32Array);
    public static implicit operator Variant(string[] from) => new(from, Type.PackedStringArray);
    public static implicit operator Variant(Vector2[] from) => new(from, Type.PackedVector2Array);
    public static implicit operator Variant(Vector3[] from) => new(from, Type.PackedVector3Array);
    public static implicit operator Variant(Color[] from) => new(from, Type.PackedColorArray);
    public static implicit operator Variant(Collections.Array from) => new(from, Type.Array);
    public static implicit operator Variant(Collections.Dictionary from) => new(from, Type.Dictionary);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
}
