// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
    /// <summary>
    /// Holds a plain managed string, whereas GodotSharp's StringName wraps a native, interned
    /// engine name.
    /// </summary>
    private readonly string _value;

    public StringName() { _value = string.Empty; }
    public StringName(string name) { _value = name ?? string.Empty; }

    public bool IsEmpty => _value.Length == 0;

    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?._value;

    public static bool operator ==(StringName left, StringName right)
        => ReferenceEquals(left, right) || (left is not null && right is not null && left._value == right._value);
    public static bool operator !=(StringName left, StringName right) => !(left == right);

    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public sealed class NodePath : IEquatable<NodePath>
{
    /// <summary>
    /// The path is stored unparsed, whereas Godot splits a NodePath into names and subnames.
    /// </summary>
    private readonly string _path;

    public NodePath() { _path = string.Empty; }
    public NodePath(string path) { _path = path ?? string.Empty; }

    public bool IsEmpty => _path.Length == 0;

    public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
    public static implicit operator string(NodePath from) => from?._path;

    public bool Equals(NodePath other) => other is not null && other._path == _path;
    public override bool Equals(object obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}
