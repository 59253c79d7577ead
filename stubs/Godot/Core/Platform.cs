// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot;

public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6,
    FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12,
    FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18,
    CantOpen = 19, CantCreate = 20, QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25,
    CantResolve = 26, ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
    AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35, CompilationFailed = 36,
    MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40, InvalidDeclaration = 41, DuplicateSymbol = 42,
    ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47, PrinterOnFire = 48,
}

public static class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void Print(params object[] what) => Console.Out.WriteLine(Concat(what));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(Concat(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

    private static string Concat(object[] what)
        => what == null ? "null" : string.Concat(what.Select(o => o switch { null => "null", bool b => b ? "true" : "false", _ => Convert.ToString(o, CultureInfo.InvariantCulture) }));

    internal static string FormatReal(float value) => value.ToString(CultureInfo.InvariantCulture);
    internal static string FormatReal(double value) => value.ToString(CultureInfo.InvariantCulture);
}

public static class OS
{
    private static string[] _cmdlineArgs = System.Array.Empty<string>();
    private static string[] _cmdlineUserArgs = System.Array.Empty<string>();

    // Host hook: the engine's command line; arguments after "--" (or "++") are the user arguments, as in Godot.
    public static void SetCmdlineArgs(string[] args)
    {
        args ??= System.Array.Empty<string>();
        int split = System.Array.FindIndex(args, a => a == "--" || a == "++");
        _cmdlineArgs = split < 0 ? (string[])args.Clone() : args.Take(split).ToArray();
        _cmdlineUserArgs = split < 0 ? System.Array.Empty<string>() : args.Skip(split + 1).ToArray();
    }

    public static string[] GetCmdlineArgs() => (string[])_cmdlineArgs.Clone();
    public static string[] GetCmdlineUserArgs() => (string[])_cmdlineUserArgs.Clone();

    public static string GetName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)) return "FreeBSD";
        return "Linux";
    }

    public static bool HasFeature(string tagName)
    {
        string os = GetName().ToLowerInvariant();
        string arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x86_64",
            Architecture.X86 => "x86_32",
            Architecture.Arm64 => "arm64",
            _ => "arm32",
        };
        return tagName == os || tagName == arch || tagName == "pc" || tagName == "template"
            || tagName == (System.Environment.Is64BitProcess ? "64" : "32")
            || tagName == (IsDebugBuild() ? "debug" : "release")
            || (tagName == "linuxbsd" && os is "linux" or "freebsd");
    }

    // A debug build is one whose game assembly (the first scene's script's, else the entry
    // assembly) was compiled without optimisation (the Debug configuration).
    public static bool IsDebugBuild()
        => (SceneTree.Current?.GameAssembly ?? Assembly.GetEntryAssembly())?.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled ?? false;

    public static string GetUserDataDir()
    {
        Directory.CreateDirectory(ProjectSettings.UserDataRoot);
        return ProjectSettings.UserDataRoot.Replace('\\', '/');
    }

    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _shellOpened = new();
    private static string _executablePath;

    // Headless: nothing to open a browser in, so the request is logged and kept in ShellOpened.
    public static Error ShellOpen(string uri)
    {
        GD.Print($"[OS] shell_open (headless, not opened): {uri}");
        _shellOpened.Enqueue(uri);
        return Error.Ok;
    }

    // Host side: every URI the client asked the shell to open, in order.
    public static System.Collections.Generic.IReadOnlyList<string> ShellOpened => _shellOpened.ToArray();

    // Host hook: where the game's executable stands (its install folder); the host process by default.
    public static void SetExecutablePath(string path) => _executablePath = path;

    public static string GetExecutablePath() => _executablePath ?? System.Environment.ProcessPath ?? string.Empty;
}

public static class Time
{
    // Milliseconds since the process (the engine) started, on a monotonic clock.
    private static readonly long StartOffset = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Math.Max(0, StartOffset + Clock.ElapsedMilliseconds);
}

public static class Engine
{
    private static double _framesPerSecond;
    private static double _window;
    private static int _frames;

    public static int MaxFps { get; set; }

    public static double GetFramesPerSecond() => _framesPerSecond;

    // Called by SceneTree.Iteration; the rate is measured over about one second, as Godot does.
    internal static void RecordFrame(double delta)
    {
        _window += delta;
        _frames++;
        if (_window < 1.0) return;
        _framesPerSecond = _frames / _window;
        _window = 0;
        _frames = 0;
    }
}

// The headless display server: it has no window features; what the client sets is only kept.
public static class DisplayServer
{
    public enum Feature { Icon = 13, NativeIcon = 14 }

    public enum VSyncMode { Disabled = 0, Enabled = 1, Adaptive = 2, Mailbox = 3 }

    internal static Image Icon { get; private set; }
    internal static string NativeIcon { get; private set; }

    public static bool HasFeature(Feature feature) => false;

    public static Rect2I GetDisplaySafeArea()
    {
        var size = SceneTree.Current?.Root.Size ?? new Vector2I(1280, 720);
        return new Rect2I(0, 0, size.X, size.Y);
    }

    public static void SetIcon(Image image) => Icon = image;
    public static void SetNativeIcon(string fileName) => NativeIcon = fileName;

    private static VSyncMode _vsyncMode = VSyncMode.Enabled;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsyncMode = vsyncMode;
}

public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public static RenderingServerInstance Singleton { get; } = new();

    // Headless Godot runs the dummy renderer.
    public static string GetCurrentRenderingMethod() => "dummy";
}

// Emits frame_post_draw at the end of every SceneTree.Iteration.
public partial class RenderingServerInstance : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public event Action FramePostDraw;
}
