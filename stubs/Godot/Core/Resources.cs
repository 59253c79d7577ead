// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Concurrent;

namespace Godot;

// No files are imported headless: a path loads only when the host registered a scene factory for it.
public static class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    private static readonly ConcurrentDictionary<string, Func<Node>> Scenes = new();
    private static readonly ConcurrentDictionary<string, PackedScene> Cache = new();
    private static readonly ConcurrentDictionary<string, bool> Reported = new();

    // Host hook: the node tree that ChangeSceneToFile / PackedScene.Instantiate build for a .tscn path.
    public static void RegisterScene(string path, Func<Node> factory)
    {
        Scenes[path] = factory;
        Cache.TryRemove(path, out _);
    }

    public static bool Exists(string path, string typeHint = "") => path != null && Scenes.ContainsKey(path);

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (path != null && Scenes.TryGetValue(path, out var factory))
        {
            var scene = cacheMode == CacheMode.Reuse
                ? Cache.GetOrAdd(path, p => new PackedScene(factory))
                : new PackedScene(factory);
            return scene as T;
        }
        // Godot reports each failed load; once per path keeps per-frame retries from flooding the log.
        if (path != null && Reported.TryAdd(path, true))
            GD.PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
        return null;
    }
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    private readonly Func<Node> _factory;

    public PackedScene() { }

    internal PackedScene(Func<Node> factory) { _factory = factory; }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        if (_factory == null)
        {
            GD.PushError("Condition \"!can_instantiate()\" is true. Returning: nullptr");
            return null;
        }
        return _factory();
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
}
