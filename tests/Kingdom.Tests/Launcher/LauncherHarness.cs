using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Kingdom.GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Kingdom.Tests.Launcher;

/// <summary>
/// Launcher tests run the built net48 exe under mono and xvfb-run; X-driven tests share one
/// display allocator, so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LauncherCollection
{
    public const string Name = "Launcher";
}

public sealed record LauncherResult(int ExitCode, string Output, TimeSpan Elapsed);

/// <summary>
/// One launcher sandbox: a temporary HOME (the launcher's LocalApplicationData is
/// HOME/.local/share under mono), an app dir, and helpers to run the exe and act on its window.
/// </summary>
internal sealed class LauncherSandbox : IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string LauncherExe { get; } = typeof(LauncherSandbox).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LauncherExe").Value!;

    private static readonly Lazy<string> GameExe = new(CompileGame);

    public string Root { get; } = Directory.CreateTempSubdirectory("rk-launcher-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string AppDir => Path.Combine(Root, "app");
    public string LocalRoot => Path.Combine(Home, ".local", "share", "RichKingdoms");
    public string UpdatesDir => Path.Combine(LocalRoot, "updates");
    public string LogText => File.Exists(Path.Combine(UpdatesDir, "launcher.log")) ? File.ReadAllText(Path.Combine(UpdatesDir, "launcher.log")) : "";
    public Dictionary<string, string> Env { get; } = new();

    private string DisplayFile => Path.Combine(Root, "display");
    private string AuthFile => Path.Combine(Root, "xauth");
    private string GameRecord => Path.Combine(AppDir, "game-started.txt");

    public LauncherSandbox(bool installGame = true)
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(AppDir);
        if (installGame) File.Copy(GameExe.Value, Path.Combine(AppDir, "RichKingdoms.exe"));
    }

    public static byte[] GameBytes => File.ReadAllBytes(GameExe.Value);

    /// <summary>Writes a file under the sandbox root, creating its folders.</summary>
    public string Write(string path, string text)
    {
        string full = Path.IsPathRooted(path) ? path : Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>Runs a non-window mode under plain mono.</summary>
    public LauncherResult Run(params string[] args) => Start("mono", new[] { LauncherExe }.Concat(args), null);

    /// <summary>Runs the window under xvfb-run; <paramref name="act"/> drives it while it runs.</summary>
    public LauncherResult RunWindow(string[] args, Action<LauncherSandbox>? act = null) =>
        Start("xvfb-run", new[] { "-a", "-f", AuthFile, "-s", "-screen 0 1024x768x24", "sh", "-c",
            "echo \"$DISPLAY\" > \"$0\"; shift; exec mono \"$@\"", DisplayFile, "-", LauncherExe }.Concat(args), act);

    private LauncherResult Start(string file, IEnumerable<string> args, Action<LauncherSandbox>? act)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment.Remove("XDG_DATA_HOME");
        foreach (string proxy in new[] { "http_proxy", "https_proxy", "HTTP_PROXY", "HTTPS_PROXY", "no_proxy", "NO_PROXY" })
            psi.Environment.Remove(proxy);
        foreach (var pair in Env) psi.Environment[pair.Key] = pair.Value;

        var watch = Stopwatch.StartNew();
        using var proc = Process.Start(psi)!;
        Task<string> stdout = proc.StandardOutput.ReadToEndAsync();
        Task<string> stderr = proc.StandardError.ReadToEndAsync();
        try
        {
            act?.Invoke(this);
            if (!proc.WaitForExit(60_000)) throw new TimeoutException("launcher did not exit within 60 s");
        }
        finally
        {
            if (!proc.HasExited) proc.Kill(entireProcessTree: true);
        }
        return new LauncherResult(proc.ExitCode, stdout.Result + stderr.Result, watch.Elapsed);
    }

    /// <summary>Waits for an X window whose name matches <paramref name="nameRegex"/> and clicks it.</summary>
    public void Click(string nameRegex)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            string window = File.Exists(DisplayFile) ? Xdo("search", "--onlyvisible", "--name", nameRegex).Split('\n')[0].Trim() : "";
            if (window.Length > 0)
            {
                Xdo("mousemove", "--window", window, "8", "8", "click", "1");
                return;
            }
            Thread.Sleep(200);
        }
        throw new TimeoutException($"no window named {nameRegex}");
    }

    private string Xdo(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = File.ReadAllText(DisplayFile).Trim();
        psi.Environment["XAUTHORITY"] = AuthFile;
        using var proc = Process.Start(psi)!;
        string output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        return output;
    }

    /// <summary>The arguments the test game was started with, or null if it did not start within 10 s.</summary>
    public string? WaitForGame()
    {
        for (int i = 0; i < 50 && !File.Exists(GameRecord); i++) Thread.Sleep(200);
        return File.Exists(GameRecord) ? File.ReadAllText(GameRecord).Trim() : null;
    }

    public bool GameStarted => File.Exists(GameRecord);

    /// <summary>A small managed RichKingdoms.exe that records the arguments it was started with.</summary>
    private static string CompileGame()
    {
        string dir = Directory.CreateTempSubdirectory("rk-game-").FullName;
        File.WriteAllText(Path.Combine(dir, "Game.cs"),
            "class Game { static void Main(string[] a) { System.IO.File.AppendAllText(System.IO.Path.Combine(" +
            "System.AppDomain.CurrentDomain.BaseDirectory, \"game-started.txt\"), \"args:\" + string.Join(\" \", a) + \"\\n\"); } }");
        var psi = new ProcessStartInfo("mcs", "-out:RichKingdoms.exe Game.cs") { WorkingDirectory = dir, RedirectStandardOutput = true };
        using var proc = Process.Start(psi)!;
        proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        Assert.Equal(0, proc.ExitCode);
        return Path.Combine(dir, "RichKingdoms.exe");
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// The game-server stand-in started in-process on a free loopback port. It records each
/// request with its status; <c>intercept</c> lets a test answer a route itself.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private readonly WebApplication _app;
    public ConcurrentQueue<string> Requests { get; } = new();
    public string Url { get; }

    public StandInServer(Func<HttpContext, Task<bool>>? intercept = null)
    {
        _app = GameServerApp.Start("http://127.0.0.1:0", app => app.Use(async (ctx, next) =>
        {
            if (intercept is null || !await intercept(ctx)) await next();
            Requests.Enqueue($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Response.StatusCode}");
        }));
        Url = _app.Urls.Single();
    }

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
