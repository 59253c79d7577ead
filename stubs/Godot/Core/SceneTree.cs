// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Godot;

public class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
    public new class MethodName : GodotObject.MethodName { }
}

// The main loop. A host creates it on its loop thread (the constructor installs the loop's
// SynchronizationContext there), adds the first scene under Root, sets CurrentScene and then calls
// Iteration(realElapsedSeconds) once per frame until it returns true (Quit was called; see ExitCode).
public partial class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    public new class MethodName : MainLoop.MethodName
    {
        public static readonly StringName ChangeSceneToFile = "change_scene_to_file";
    }

    public event Action ProcessFrame;

    private static readonly ConcurrentQueue<Action> Deferred = new();
    private static readonly List<Node> DeleteQueue = new();
    private static int _caughtExceptions;

    private readonly GodotSynchronizationContext _syncContext = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly List<Node> _processList = new();
    private Node _pendingScene;
    private Node _previousScene;
    private Node _currentScene;

    public SceneTree()
    {
        Current = this;
        _syncContext.LoopThreadId = System.Environment.CurrentManagedThreadId;
        SynchronizationContext.SetSynchronizationContext(_syncContext);
        Root = new Window { Name = "root", Size = new Vector2I(1280, 720) };
        Root.EnterAsRoot(this);
    }

    internal static SceneTree Current { get; private set; }

    public Window Root { get; }
    public Node CurrentScene
    {
        get => _currentScene;
        set
        {
            _currentScene = value;
            GameAssembly ??= value?.GetType().Assembly;
        }
    }

    // The game's own C# assembly, the one the engine loads the project's scripts from: that of the
    // first scene's script (see OS.IsDebugBuild).
    internal System.Reflection.Assembly GameAssembly { get; private set; }

    // Host side: set by Quit(); the loop ends when QuitRequested is true and the process exits with ExitCode.
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }

    // Exceptions thrown by callbacks (signals, deferred calls, _Ready, _Process, continuations) that were logged and swallowed.
    public static int CaughtExceptions => Volatile.Read(ref _caughtExceptions);

    public void Quit(int exitCode = 0)
    {
        if (exitCode >= 0) ExitCode = exitCode;
        QuitRequested = true;
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    // As in Godot 4.4: the current scene leaves the tree now, the new one is added at the end of the frame.
    public Error ChangeSceneToFile(string path)
    {
        var scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null) return Error.CantOpen;
        var node = scene.Instantiate();
        if (node == null) return Error.CantCreate;
        _pendingScene?.QueueFree();
        if (CurrentScene != null)
        {
            _previousScene = CurrentScene;
            CurrentScene.GetParent()?.RemoveChild(CurrentScene);
            CurrentScene = null;
        }
        _pendingScene = node;
        return Error.Ok;
    }

    // One frame, in the order of Godot's SceneTree::process; delta is the real time since the last frame.
    public bool Iteration(double delta)
    {
        Engine.RecordFrame(delta);
        _syncContext.ExecutePendingContinuations();
        EmitSignal(SignalName.ProcessFrame);
        FlushDeferred();
        ProcessNodes(delta);
        FlushDeferred();
        FlushDeleteQueue();
        FlushSceneChange();
        ProcessTimers(delta);
        ProcessTweens(delta);
        RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
        return QuitRequested;
    }

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _caughtExceptions);
            GD.PrintErr($"ERROR: Unhandled exception in a callback: {ex}");
        }
    }

    internal static void EnqueueDeferred(Action action) => Deferred.Enqueue(action);

    internal static void EnqueueFree(Node node)
    {
        lock (DeleteQueue) DeleteQueue.Add(node);
    }

    internal Tween AddTween(Tween tween)
    {
        _tweens.Add(tween);
        return tween;
    }

    internal void NodeRemoved(Node node)
    {
        if (CurrentScene == node) CurrentScene = null;
    }

    private static void FlushDeferred()
    {
        while (Deferred.TryDequeue(out var action))
            Guard(action);
    }

    private void ProcessNodes(double delta)
    {
        _processList.Clear();
        Root.CollectInTree(_processList);
        foreach (var node in _processList)
        {
            if (node.IsFreed || node.GetTree() != this) continue;
            if (node is Timer timer) timer.Tick(delta);
            if (node.OverridesProcess) Guard(() => node._Process(delta));
        }
        _processList.Clear();
    }

    private static void FlushDeleteQueue()
    {
        Node[] nodes;
        lock (DeleteQueue)
        {
            nodes = DeleteQueue.ToArray();
            DeleteQueue.Clear();
        }
        foreach (var node in nodes)
            if (IsInstanceValid(node)) Guard(node.Free);
    }

    private void FlushSceneChange()
    {
        if (_previousScene != null)
        {
            var previous = _previousScene;
            _previousScene = null;
            if (IsInstanceValid(previous)) Guard(previous.Free);
        }
        if (_pendingScene != null)
        {
            var scene = _pendingScene;
            _pendingScene = null;
            CurrentScene = scene;
            Root.AddChild(scene);
        }
    }

    private void ProcessTimers(double delta)
    {
        foreach (var timer in _timers.ToArray())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
        }
    }

    private void ProcessTweens(double delta)
    {
        foreach (var tween in _tweens.ToArray())
            if (!tween.Step(delta)) _tweens.Remove(tween);
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action Timeout;

    public double TimeLeft { get; set; }
}

public partial class Timer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action Timeout;

    private double _timeLeft = -1;

    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public double TimeLeft => Math.Max(_timeLeft, 0);

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        if (!IsInsideTree())
        {
            GD.PushError("Unable to start the timer because it's not inside the scene tree. Either add it or set autostart to true.");
            return;
        }
        _timeLeft = WaitTime;
    }

    public void Stop() => _timeLeft = -1;

    // Called by the main loop while the timer is in the tree.
    internal void Tick(double delta)
    {
        if (_timeLeft <= 0) return;
        _timeLeft -= delta;
        if (_timeLeft > 0) return;
        if (OneShot) _timeLeft = -1;
        else _timeLeft = Math.Max(_timeLeft + WaitTime, 1e-6);
        EmitSignal(SignalName.Timeout);
    }
}

// Continuations of awaits on the loop thread are queued here and run once per frame by SceneTree.Iteration.
public sealed class GodotSynchronizationContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

    internal int LoopThreadId;

    public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (System.Environment.CurrentManagedThreadId == LoopThreadId)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Post(s => { try { d(s); } finally { done.Set(); } }, state);
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    public void ExecutePendingContinuations()
    {
        for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            SceneTree.Guard(() => item.Callback(item.State));
    }
}
