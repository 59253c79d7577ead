// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }
    public Rect2(float x, float y, Vector2 size) : this(new Vector2(x, y), size) { }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 Position { readonly get => _position; set => _position = value; }
    public Vector2 Size { readonly get => _size; set => _size = value; }
    public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }

    public readonly Vector2 GetCenter() => _position + _size * 0.5f;

    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + by * 2, _size.Y + by * 2);

    public readonly bool HasPoint(Vector2 point)
        => point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(_position.X > b._position.X + b._size.X || _position.X + _size.X < b._position.X
                || _position.Y > b._position.Y + b._size.Y || _position.Y + _size.Y < b._position.Y);
        return !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
            || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);
    }

    public readonly Rect2 Merge(Rect2 b)
    {
        var begin = new Vector2(Math.Min(b._position.X, _position.X), Math.Min(b._position.Y, _position.Y));
        var end = new Vector2(Math.Max(b.End.X, End.X), Math.Max(b.End.Y, End.Y));
        return new Rect2(begin, end - begin);
    }

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"{_position}, {_size}";
}

/// <summary>
/// Unlike Godot's Rect2I, which also has End, HasPoint, Intersects and the == and != operators,
/// this stub keeps only position, size and equality, so two values must be compared with Equals,
/// because == does not compile.
/// </summary>
public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(Vector2I position, Vector2I size) { _position = position; _size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public Vector2I Position { readonly get => _position; set => _position = value; }
    public Vector2I Size { readonly get => _size; set => _size = value; }

    public readonly bool Equals(Rect2I other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"{_position}, {_size}";
}

/// <summary>
/// Godot's Aabb defines == and != operators, but this stub does not, so Aabb values are compared
/// with Equals.
/// </summary>
public struct Aabb : IEquatable<Aabb>
{
    private Vector3 _position;
    private Vector3 _size;

    public Aabb(Vector3 position, Vector3 size) { _position = position; _size = size; }

    public Vector3 Position { readonly get => _position; set => _position = value; }
    public Vector3 Size { readonly get => _size; set => _size = value; }

    public readonly Aabb Expand(Vector3 point)
    {
        var begin = _position;
        var end = _position + _size;
        begin = new Vector3(Math.Min(begin.X, point.X), Math.Min(begin.Y, point.Y), Math.Min(begin.Z, point.Z));
        end = new Vector3(Math.Max(end.X, point.X), Math.Max(end.Y, point.Y), Math.Max(end.Z, point.Z));
        return new Aabb(begin, end - begin);
    }

    // Godot's corner order: bit 2 = +X, bit 1 = +Y, bit 0 = +Z.
    public readonly Vector3 GetEndpoint(int idx)
    {
        if (idx < 0 || idx > 7) throw new ArgumentOutOfRangeException(nameof(idx), $"Index is {idx}, but a value from 0 to 7 is expected.");
        return new Vector3(
            _position.X + ((idx & 4) != 0 ? _size.X : 0),
            _position.Y + ((idx & 2) != 0 ? _size.Y : 0),
            _position.Z + ((idx & 1) != 0 ? _size.Z : 0));
    }

    public readonly bool Equals(Aabb other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Aabb other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"{_position}, {_size}";
}
