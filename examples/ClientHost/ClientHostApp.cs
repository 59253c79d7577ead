using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Godot;

namespace Kingdom.ClientHost;

/// <summary>
/// Does the engine's part for the client and no more: sets res:// and user://, hands the command
/// line on, registers the scenes the code loads with the class whose script each one holds, adds
/// Boot as the first scene and runs the main loop.
/// </summary>
public static class ClientHostApp
{
    private const double TargetFrameSeconds = 1.0 / 60.0;

    /// <summary>The engine's user:// for this project on Linux.</summary>
    public static string DefaultUserDataRoot =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "Kingdom");

    /// <summary>Creates the SceneTree with Boot as its current scene, on the calling thread.</summary>
    public static SceneTree Start(string[] userArgs, string? userDataRoot = null)
    {
        ProjectSettings.ResourceRoot = typeof(ClientHostApp).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ResourceRoot").Value!;
        ProjectSettings.UserDataRoot = userDataRoot ?? DefaultUserDataRoot;
        Directory.CreateDirectory(ProjectSettings.UserDataRoot);
        OS.SetCmdlineArgs(new[] { "--" }.Concat(userArgs).ToArray());

        ResourceLoader.RegisterScene("res://main.tscn", MainScene);
        Register<RosterPanel>("res://RosterPanel.tscn");
        Register<HeroDetailPanel>("res://HeroDetailPanel.tscn");
        Register<WallDefensePanel>("res://WallDefensePanel.tscn");
        Register<SummonPanel>("res://SummonPanel.tscn");
        Register<CampPreviewPanel>("res://CampPreviewPanel.tscn");
        Register<BattleReportListPanel>("res://BattleReportListPanel.tscn");
        Register<BattleReportDetailPanel>("res://BattleReportDetailPanel.tscn");
        Register<SummonRevealPanel>("res://SummonRevealPanel.tscn");
        Register<OddsPopup>("res://OddsPopup.tscn");
        Register<HistoryPopup>("res://HistoryPopup.tscn");

        var tree = new SceneTree();
        var boot = new Kingdom.Client.Boot { Name = "Boot" };
        tree.Root.AddChild(boot);
        tree.CurrentScene = boot;
        return tree;
    }

    /// <summary>Runs frames with real elapsed time as delta until the client quits.</summary>
    public static int Run(SceneTree tree)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (tree.Iteration(now - last)) return tree.ExitCode;
            last = now;
            double spare = TargetFrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
    }

    /// <summary>main.tscn's root, with the panels the scene holds hidden until the code opens them.</summary>
    private static GameLoopManager MainScene()
    {
        var main = new GameLoopManager { Name = "Main" };
        foreach (var panel in new[] { "UpgradePanel", "MoveConfirmPanel", "CityDefensesPanel", "GameGuidePanel", "BattleReportPanel", "ChatPanel" })
            main.GetNode<Panel>("CanvasLayer/" + panel).Visible = false;
        return main;
    }

    private static void Register<T>(string path) where T : Node, new()
        => ResourceLoader.RegisterScene(path, () => new T { Name = typeof(T).Name });
}
