/*
 * Entry point that sets the process's taskbar identity, parses the command line, and derives the
 * application, data and updates directories plus a logger. Two headless modes, elevated apply and
 * finishing a self-update, run an UpdateEngine without any form and return its exit code.
 * Otherwise it opens LauncherForm, starts the update flow on the thread pool once the window is
 * shown, closes the form when the flow ends, and waits for the flow before returning 0.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RichKingdoms.Launcher;

internal static class Program
{
    /// <summary>
    /// Identity string handed to the shell so taskbar grouping uses it instead of the executable
    /// path.
    /// </summary>
    private const string AppUserModelId = "RenviVel.RichKingdoms";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Set the AppUserModelID early so that Windows recognizes and displays
        // the application as the Rich Kingdoms Launcher in the taskbar.
        TrySetAppUserModelId();

        LauncherOptions options = ParseArgs(args);

        string localData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        // Falls back to the temp folder when the local application data folder cannot be resolved.
        if (string.IsNullOrWhiteSpace(localData))
        {
            localData = Path.GetTempPath();
        }
        string localRoot = Path.Combine(localData, "RichKingdoms");
        string updatesDir = Path.Combine(localRoot, "updates");
        string appDir = !string.IsNullOrWhiteSpace(options.AppDirOverride)
            ? options.AppDirOverride!
            : AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        var logger = new LauncherLogger(updatesDir, options.Verbose);

        // Checked before --finish-self-update, so elevated apply wins when both flags are given.
        if (!string.IsNullOrWhiteSpace(options.ApplyElevatedPlanPath))
        {
            var engine = new UpdateEngine(options, ui: null, logger, appDir, localRoot, updatesDir);
            return engine.RunElevatedApplyMode();
        }

        if (options.FinishSelfUpdate)
        {
            var engine = new UpdateEngine(options, ui: null, logger, appDir, localRoot, updatesDir);
            return engine.RunFinishSelfUpdateMode();
        }

        // Normal mode and direct update mode.
        ApplicationConfiguration.Initialize();
        var form = new LauncherForm(options.UpdateMode);
        try
        {
            var uiEngine = new UpdateEngine(options, form, logger, appDir, localRoot, updatesDir);
            System.Threading.Tasks.Task? flowTask = null;
            // Starting on Shown ensures the window is visible before work begins; Task.Run keeps
            // the flow off the UI thread, so the form's setters must marshal their updates back.
            form.Shown += async (_, _) =>
            {
                try
                {
                    flowTask = System.Threading.Tasks.Task.Run(
                        () => uiEngine.RunNormalOrUpdateFlowAsync(form.CancellationToken));
                    await flowTask;
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the stack trace is dropped.
                    logger.Error($"Unhandled launcher exception: {ex.Message}");
                }
                finally
                {
                    // Runs on success, failure and cancellation alike; posting Close ends
                    // Application.Run once the message loop processes it.
                    if (!form.IsDisposed)
                    {
                        form.BeginInvoke(new Action(form.Close));
                    }
                }
            };
            // Blocks on the message loop until the form closes.
            Application.Run(form);
            // flowTask stays null if Shown never fired, and then nothing is awaited.
            try
            {
                // Let a running update flow finish before the process exits.
                flowTask?.Wait();
            }
            catch (AggregateException)
            {
                // The Shown handler has already logged the failure.
            }
            // The UI path reports 0 whatever the flow's outcome.
            return 0;
        }
        finally
        {
            form.Dispose();
        }
    }

    private static void TrySetAppUserModelId()
    {
        try
        {
            // The shell32 export is called only on Windows; any exception from it is swallowed.
            if (OperatingSystem.IsWindows())
            {
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
        }
        catch
        {
            // Safe to ignore if it fails or is not supported on the platform
        }
    }

    private static LauncherOptions ParseArgs(string[] args)
    {
        var options = new LauncherOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Matching is case-insensitive; unknown arguments are ignored, and a repeated flag
            // keeps its last value.
            switch (args[i].ToLowerInvariant())
            {
                case "--update":
                    options.UpdateMode = true;
                    break;
                case "--verbose":
                    options.Verbose = true;
                    break;
                case "--finish-self-update":
                    options.FinishSelfUpdate = true;
                    break;
                case "--wait-pid":
                    // A value-taking flag consumes the next token even when it fails to parse:
                    // "--wait-pid abc" skips "abc" and leaves WaitPid null.
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int waitPid))
                    {
                        options.WaitPid = waitPid;
                    }
                    break;
                case "--server":
                    // A value flag given as the last argument has nothing to read and is ignored.
                    if (i + 1 < args.Length)
                    {
                        options.ServerOverride = args[++i];
                    }
                    break;
                case "--apply-elevated":
                    if (i + 1 < args.Length)
                    {
                        options.ApplyElevatedPlanPath = args[++i];
                    }
                    break;
                case "--target":
                    if (i + 1 < args.Length)
                    {
                        options.TargetPath = args[++i];
                    }
                    break;
                case "--app-dir":
                    if (i + 1 < args.Length)
                    {
                        options.AppDirOverride = args[++i];
                    }
                    break;
                case "--from-build":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int fromBuild))
                    {
                        options.FromBuild = fromBuild;
                    }
                    break;
                case "--build":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int targetBuild))
                    {
                        options.TargetBuild = targetBuild;
                    }
                    break;
            }
        }
        return options;
    }
}
