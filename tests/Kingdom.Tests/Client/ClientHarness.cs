using System.Diagnostics;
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
    public WebApplication Server { get; } = GameServerApp.Start("http://127.0.0.1:0");
    public string ServerUrl => Server.Urls.Single();
    public PlayerStore Store => Server.Services.GetRequiredService<PlayerStore>();
    public WsHub Hub => Server.Services.GetRequiredService<WsHub>();
    public string UserDir { get; } = Directory.CreateTempSubdirectory("kingdom-user-").FullName;
    public SceneTree? Tree { get; private set; }
    private readonly int _callbackErrorsBefore = SceneTree.CaughtExceptions;

    /// <summary>The client threw nothing that the loop had to catch and log.</summary>
    public void AssertNoCallbackErrors() => Assert.Equal(_callbackErrorsBefore, SceneTree.CaughtExceptions);

    /// <summary>Starts the client and runs frames until its login panel is up.</summary>
    public SceneTree StartClient()
    {
        Tree = ClientHostApp.Start(new[] { "--server", ServerUrl }, UserDir);
        RunUntil(() => Tree.CurrentScene is GameLoopManager && LoginPanel.IsVisibleInTree(), "the login panel");
        return Tree;
    }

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

    public void Dispose()
    {
        OffLoop(async () => { await Server.StopAsync(); await Server.DisposeAsync(); return 0; });
    }
}
