// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ChildEnteredTree = "child_entered_tree";
        public static readonly StringName TreeExiting = "tree_exiting";
    }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
    }

    public delegate void ChildEnteredTreeEventHandler(Node node);
    public event ChildEnteredTreeEventHandler ChildEnteredTree;
    public event Action TreeExiting;

    private static readonly ConcurrentDictionary<System.Type, bool> ProcessOverrides = new();
    private static int _autoNameCounter;

    private StringName _name = new();
    private Node _parent;
    private readonly List<Node> _children = new();
    private SceneTree _tree;
    private bool _readyFirst = true;
    private bool _readyNotified;
    private bool _queuedForDeletion;
    // Set on the stand-in nodes GetNode<T> creates for missing path steps (see GetNode<T>).
    internal bool IsPlaceholder;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = ValidateName(value?.ToString() ?? string.Empty);
            if (_parent != null) _parent.MakeChildNameUnique(this, true);
        }
    }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public override bool IsQueuedForDeletion() => _queuedForDeletion;

    public bool IsInsideTree() => _tree != null;
    public SceneTree GetTree() => _tree;

    public Viewport GetViewport()
    {
        if (_tree == null) return null;
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null;
    }

    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;

    /// <summary>
    /// Both child queries ignore includeInternal and count every child, because AddChild in this
    /// stub never marks a child as internal. In Godot, internal children are left out unless
    /// includeInternal is true.
    /// </summary>
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        if (idx < 0 || idx >= _children.Count)
        {
            GD.PushError($"Index p_index = {idx} is out of bounds (children count = {_children.Count}).");
            return null;
        }
        return _children[idx];
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("Parameter \"p_child\" is null."); return; }
        if (IsFreed || node.IsFreed) { GD.PushError("Can't add a freed node."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        for (var p = this; p != null; p = p._parent)
            if (p == node) { GD.PushError($"Can't add child '{node.Name}' to '{Name}' as it would result in a cyclic dependency."); return; }
        MakeChildNameUnique(node, forceReadableName);
        _children.Add(node);
        node._parent = this;
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this)
        {
            GD.PushError($"Cannot remove child node '{node?.Name}' as it is not a child of this node.");
            return;
        }
        if (_tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode == null || childNode._parent != this)
        {
            GD.PushError("Child is not a child of this node.");
            return;
        }
        if (toIndex < 0) toIndex += _children.Count;
        if (toIndex < 0 || toIndex > _children.Count)
        {
            GD.PushError($"Invalid new child index: {toIndex}.");
            return;
        }
        if (toIndex == _children.Count) toIndex--;
        _children.Remove(childNode);
        _children.Insert(toIndex, childNode);
    }

    public void QueueFree()
    {
        if (IsFreed || _queuedForDeletion) return;
        _queuedForDeletion = true;
        SceneTree.EnqueueFree(this);
    }

    internal override void OnFree()
    {
        _parent?.RemoveChild(this);
        while (_children.Count > 0) _children[^1].Free();
    }

    public Tween CreateTween()
    {
        var tree = _tree ?? SceneTree.Current;
        if (tree == null) { GD.PushError("No available SceneTree to create the Tween."); return null; }
        return tree.AddTween(new Tween(this));
    }

    // GetNode<T> stands in for the scene the engine would have loaded: a missing path is created (a T at the
    // end, a placeholder Node for each missing step), and a node made this way that is later asked for as a
    // more derived T is replaced by a T.
    public T GetNode<T>(NodePath path) where T : class
    {
        var node = Lookup(path, typeof(T), true);
        if (node == null)
        {
            GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
            return null;
        }
        return (T)(object)node;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => Lookup(path, typeof(T), false) as T;

    public Node GetNodeOrNull(NodePath path) => Lookup(path, null, false);

    private Node Lookup(NodePath path, System.Type type, bool create)
    {
        string text = path?.ToString() ?? string.Empty;
        int colon = text.IndexOf(':');
        if (colon >= 0) text = text.Substring(0, colon);
        if (text.Length == 0) return null;
        Node current = this;
        var parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int start = 0;
        if (text[0] == '/')
        {
            if (_tree == null || parts.Length == 0 || parts[0] != _tree.Root.Name) return null;
            current = _tree.Root;
            start = 1;
        }
        for (int i = start; i < parts.Length; i++)
        {
            string part = parts[i];
            bool last = i == parts.Length - 1;
            if (part == ".") continue;
            if (part == "..")
            {
                current = current._parent;
                if (current == null) return null;
                continue;
            }
            // Each step is compared literally with a child's name, so a "%Name" step never
            // matches. Godot would look that name up as a scene-unique node instead. Also,
            // ValidateName turns '%' into '_', so no child name here can contain '%'.
            var next = current._children.FirstOrDefault(c => c._name.ToString() == part);
            if (next == null)
            {
                if (!create) return null;
                next = CreateStandIn(last ? type : typeof(Node), part);
                if (next == null) return null;
                current.AddChild(next);
            }
            current = next;
        }
        // A node the stand-in made is replaced when it is asked for as a more derived type: the
        // scene would have held that type.
        if (type != null && current.IsPlaceholder && !type.IsInstanceOfType(current) && current.GetType().IsAssignableFrom(type))
            current = ReplacePlaceholder(current, type) ?? current;
        return current;
    }

    private static Node CreateStandIn(System.Type type, string name)
    {
        if (type == null) type = typeof(Node);
        if (!typeof(Node).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(System.Type.EmptyTypes) == null)
            return null;
        var node = (Node)Activator.CreateInstance(type);
        node.Name = name;
        node.IsPlaceholder = true;
        return node;
    }

    private static Node ReplacePlaceholder(Node placeholder, System.Type type)
    {
        var replacement = CreateStandIn(type, placeholder.Name);
        if (replacement == null) return null;
        var parent = placeholder._parent;
        int index = placeholder.GetIndex();
        parent?.RemoveChild(placeholder);
        foreach (var child in placeholder._children.ToList())
        {
            placeholder.RemoveChild(child);
            replacement.AddChild(child);
        }
        if (parent != null)
        {
            parent.AddChild(replacement);
            parent.MoveChild(replacement, index);
        }
        placeholder.Free();
        return replacement;
    }

    private static string ValidateName(string name)
    {
        foreach (char c in ".:/\"%")
            name = name.Replace(c, '_');
        return name;
    }

    // Godot's rule: an empty or taken name becomes "@Name@N" (or "NameN" when a readable name is asked for).
    private void MakeChildNameUnique(Node child, bool readable)
    {
        string name = child._name.ToString();
        bool Taken(string n) => _children.Any(c => c != child && c._name.ToString() == n);
        if (name.Length > 0 && !Taken(name)) return;
        if (readable)
        {
            string baseName = name.Length > 0 ? name.TrimEnd("0123456789".ToCharArray()) : child.GetType().Name;
            if (!Taken(baseName)) { child._name = baseName; return; }
            int n = 2;
            while (Taken(baseName + n)) n++;
            child._name = baseName + n;
            return;
        }
        string prefix = name.Length > 0 ? name : child.GetType().Name;
        string generated;
        do generated = $"@{prefix}@{Interlocked.Increment(ref _autoNameCounter)}"; while (Taken(generated));
        child._name = generated;
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        SceneTree.Guard(_EnterTree);
        _parent?.EmitSignal(SignalName.ChildEnteredTree, this);
        foreach (var child in _children.ToArray())
            if (child._parent == this && child._tree == null) child.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToArray())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyFirst && _tree != null)
        {
            _readyFirst = false;
            // The virtual _Ready is the only thing called here; no ready signal is emitted. In
            // Godot, the node also emits "ready" right after _ready runs.
            SceneTree.Guard(_Ready);
        }
    }

    private void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree != null) _children[i].PropagateExitTree();
        SceneTree.Guard(_ExitTree);
        // Leaving the tree only calls _ExitTree and emits TreeExiting. In Godot, the parent also
        // emits child_exiting_tree, and the node emits tree_exited once it is out of the tree;
        // neither happens in this stub.
        EmitSignal(SignalName.TreeExiting);
        _tree?.NodeRemoved(this);
        _readyNotified = false;
        _tree = null;
    }

    internal void EnterAsRoot(SceneTree tree)
    {
        PropagateEnterTree(tree);
        PropagateReady();
    }

    // Pre-order walk of the subtree, used by the main loop to process nodes in tree order.
    internal void CollectInTree(List<Node> into)
    {
        into.Add(this);
        foreach (var child in _children)
            child.CollectInTree(into);
    }

    internal bool OverridesProcess => ProcessOverrides.GetOrAdd(GetType(),
        t => t.GetMethod(nameof(_Process), new[] { typeof(double) })?.DeclaringType != typeof(Node));

    public override string ToString() => $"{Name}:<{GetType().Name}#{GetInstanceId()}>";
}
