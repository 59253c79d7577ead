using System.Diagnostics;
using System.Reflection;
using Godot;
using Kingdom.ClientHost;
using Kingdom.GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>The client runs on the engine stand-in's process-wide state: one test at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ClientCollection
{
    public const string Name = "Client";
}

/// <summary>
/// The server stand-in in-process on a free loopback port, and the client started the way the
/// host example starts it, with its own user:// folder.
/// </summary>
internal sealed class ClientSession : IDisposable
{
    public WebApplication Server { get; }
    public string ServerUrl => Server.Urls.Single();
    public PlayerStore Store => Server.Services.GetRequiredService<PlayerStore>();
    public WsHub Hub => Server.Services.GetRequiredService<WsHub>();
    public string UserDir { get; } = Directory.CreateTempSubdirectory("kingdom-user-").FullName;
    public SceneTree? Tree { get; private set; }
    private readonly int _callbackErrorsBefore = SceneTree.CaughtExceptions;

    /// <param name="configureServer">Adds middleware to the server before it starts (see <see cref="GameServerApp.Start"/>).</param>
    /// <param name="admins">The admin accounts named at the server's start, as --admins names them.</param>
    public ClientSession(Action<WebApplication>? configureServer = null, string? admins = null)
    {
        Server = GameServerApp.Start("http://127.0.0.1:0", configureServer, admins);
    }

    /// <summary>The client threw nothing that the loop had to catch and log.</summary>
    public void AssertNoCallbackErrors() => Assert.Equal(_callbackErrorsBefore, SceneTree.CaughtExceptions);

    /// <summary>Starts the client and runs frames until its login panel is up.</summary>
    public SceneTree StartClient()
    {
        StartHost("--server", ServerUrl);
        RunUntil(() => Tree.CurrentScene is GameLoopManager && LoginPanel.IsVisibleInTree(), "the login panel");
        return Tree;
    }

    /// <summary>Starts the client with these user arguments, as the host example's command line would, and returns at once.</summary>
    public SceneTree StartHost(params string[] userArgs) => Tree = ClientHostApp.Start(userArgs, UserDir);

    public GameLoopManager Main => (GameLoopManager)Tree!.CurrentScene;
    public Control LoginPanel => Main.GetNode<Control>("CanvasLayer/LoginPanel");
    public Label AuthStatus => Main.GetNode<Label>("CanvasLayer/LoginPanel/VBox/StatusLabel");
    public LineEdit UsernameInput => Main.GetNode<LineEdit>("CanvasLayer/LoginPanel/VBox/UsernameInput");
    public Label FoodLabel => Main.GetNode<Label>("CanvasLayer/HUD/FoodLabel");

    /// <summary>Types the credentials and presses Log In, as a user would.</summary>
    public void LogIn(string user, string password)
    {
        Type(UsernameInput, user);
        Type(Main.GetNode<LineEdit>("CanvasLayer/LoginPanel/VBox/PasswordInput"), password);
        Press(Main.GetNode<Button>("CanvasLayer/LoginPanel/VBox/HBox/LoginBtn"));
    }

    /// <summary>Logs in and runs frames until the login panel has given way to the game.</summary>
    public void LogInToGame(string user, string password = "pw1")
    {
        LogIn(user, password);
        RunUntil(() => !LoginPanel.Visible, $"the game view for {user}");
    }

    public void LogOff() => Press(Main.GetNode<Button>("CanvasLayer/HUD/LogOffButton"));

    public static void Type(LineEdit field, string text)
    {
        field.Text = text;
        field.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    public static void Press(BaseButton button) => button.EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>Every node of type T below <paramref name="root"/> (the current scene by default), depth first.</summary>
    public IEnumerable<T> All<T>(Node? root = null) where T : Node
    {
        foreach (var child in (root ?? Main).GetChildren())
        {
            if (child is T match) yield return match;
            foreach (var below in All<T>(child)) yield return below;
        }
    }

    /// <summary>The first button shown on screen whose text contains <paramref name="text"/>, or null.</summary>
    public Button? FindButton(string text, Node? root = null) =>
        All<Button>(root).FirstOrDefault(b => b.Text.Contains(text, StringComparison.Ordinal) && b.IsVisibleInTree());

    /// <summary>Runs frames until a button with this text shows, then presses it.</summary>
    public void PressButton(string text, Node? root = null)
    {
        Button? button = null;
        RunUntil(() => (button = FindButton(text, root)) != null, $"a button '{text}'");
        Press(button!);
    }

    /// <summary>True when a label shown on screen contains <paramref name="text"/>.</summary>
    public bool ShowsText(string text, Node? root = null) =>
        All<Label>(root).Any(l => l.Text.Contains(text, StringComparison.Ordinal) && l.IsVisibleInTree())
        || All<RichTextLabel>(root).Any(l => l.GetParsedText().Contains(text, StringComparison.Ordinal) && l.IsVisibleInTree());

    /// <summary>Runs frames with real elapsed time until the condition holds.</summary>
    public void RunUntil(Func<bool> done, string what, double timeoutSeconds = 30)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > timeoutSeconds)
                throw new TimeoutException($"Timed out waiting for {what}; status: '{AuthStatusOrEmpty()}'");
            double now = clock.Elapsed.TotalSeconds;
            Tree!.Iteration(now - last);
            last = now;
            Thread.Sleep(5);
        }
    }

    private string AuthStatusOrEmpty()
    {
        try { return AuthStatus.Text; } catch { return ""; }
    }

    /// <summary>
    /// Runs server-side work off the test thread: that thread carries the client loop's
    /// SynchronizationContext, which only runs continuations while frames run.
    /// </summary>
    public static T OffLoop<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    /// <summary>
    /// Stops the server and runs the client on until it has seen the server gone (half a second
    /// for what its socket's end queues; a connected client's login panel back), then clears the
    /// singletons that the main scene creates only when none exists, as a new process would start
    /// without them: the next session's client makes its own instead of reusing this one's, and
    /// this client handles nothing the next one receives.
    /// </summary>
    public void Dispose()
    {
        bool connected = NetworkClient.Instance?.IsServerConnected == true;
        OffLoop(async () => { await Server.StopAsync(); await Server.DisposeAsync(); return 0; });
        if (Tree == null) return;
        var clock = Stopwatch.StartNew();
        RunUntil(() => clock.Elapsed.TotalSeconds > 0.5 && (!connected || Tree.CurrentScene is not GameLoopManager
            || (!NetworkClient.Instance.IsServerConnected && LoginPanel.Visible)), "the client to see the server gone");
        foreach (var singleton in new[] { typeof(NetworkClient), typeof(HeroState), typeof(AntiCheatManager) })
            singleton.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, null);
    }
}
