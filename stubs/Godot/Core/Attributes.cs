// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public enum PropertyHint { None = 0 }

// Editor and scene-loader metadata: nothing reads it headless.
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { Hint = hint; HintString = hintString; }
    public PropertyHint Hint { get; }
    public string HintString { get; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportGroupAttribute : Attribute
{
    public ExportGroupAttribute(string name, string prefix = "") { Name = name; Prefix = prefix; }
    public string Name { get; }
    public string Prefix { get; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportCategoryAttribute : Attribute
{
    public ExportCategoryAttribute(string name) { Name = name; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { Path = path; }
    public string Path { get; }
}
