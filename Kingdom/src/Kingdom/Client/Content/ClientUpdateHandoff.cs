using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// The game's side of the launcher (RichKingdomsLauncher.exe beside the game): hands a client
    /// update over to it, and writes the files it reads from its app data folder
    /// (%LOCALAPPDATA%\RichKingdoms): launcher.json and updates\launch-ok-&lt;build&gt;.json.
    /// </summary>
    public static class ClientUpdateHandoff
    {
        private const int InstalledBuild = Kingdom.Shared.Versioning.VersionInfo.ClientBuild;
        private const string LauncherExeName = "RichKingdomsLauncher.exe";

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>Folder of the running game executable (where the launcher and release files live).</summary>
        public static string GetExecutableDirectory()
        {
            string exePath = OS.GetExecutablePath();
            string dir = string.IsNullOrWhiteSpace(exePath) ? null : System.IO.Path.GetDirectoryName(exePath);
            return string.IsNullOrWhiteSpace(dir)
                ? AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                : dir;
        }

        public static bool LauncherAvailable => File.Exists(LauncherPath);

        /// <summary>
        /// Starts the launcher in update mode (it waits for this process to exit, then updates to
        /// <paramref name="targetBuild"/> from <paramref name="serverUrl"/>) and quits the game.
        /// Returns false, leaving the game running, when the launcher is missing or fails to start.
        /// </summary>
        public static bool HandOffToLauncherAndQuit(SceneTree tree, int targetBuild, string serverUrl)
        {
            string launcher = LauncherPath;
            if (!File.Exists(launcher))
            {
                GD.PrintErr($"[ClientUpdateHandoff] Launcher not found at '{launcher}'.");
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = launcher,
                    WorkingDirectory = GetExecutableDirectory(),
                    UseShellExecute = false,
                };
                psi.ArgumentList.Add("--update");
                psi.ArgumentList.Add("--wait-pid");
                psi.ArgumentList.Add(System.Environment.ProcessId.ToString());
                if (!string.IsNullOrWhiteSpace(serverUrl))
                {
                    psi.ArgumentList.Add("--server");
                    psi.ArgumentList.Add(serverUrl.Trim());
                }
                psi.ArgumentList.Add("--from-build");
                psi.ArgumentList.Add(InstalledBuild.ToString());
                if (targetBuild > 0)
                {
                    psi.ArgumentList.Add("--build");
                    psi.ArgumentList.Add(targetBuild.ToString());
                }

                if (Process.Start(psi) == null)
                {
                    GD.PrintErr("[ClientUpdateHandoff] Launcher did not start.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[ClientUpdateHandoff] Failed to start the launcher: {ex.Message}");
                return false;
            }

            GD.Print($"[ClientUpdateHandoff] Handed off to the launcher for build {targetBuild}; quitting.");
            tree?.Quit();
            return true;
        }

        /// <summary>
        /// Stores the server the player logged in to as the launcher's ServerUrl in launcher.json,
        /// keeping the file's other settings.
        /// </summary>
        public static void SaveLauncherServerUrl(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl)) return;
            string configPath = System.IO.Path.Combine(LauncherLocalRoot, "launcher.json");
            try
            {
                JsonObject config = null;
                if (File.Exists(configPath))
                {
                    try { config = JsonNode.Parse(File.ReadAllText(configPath, Encoding.UTF8)) as JsonObject; }
                    catch (JsonException) { config = null; }
                }
                config ??= new JsonObject();

                // The launcher reads its keys case-insensitively, so any spelling of the key is replaced.
                foreach (var key in config.Select(kv => kv.Key).Where(k => string.Equals(k, "serverUrl", StringComparison.OrdinalIgnoreCase)).ToList())
                    config.Remove(key);
                config["serverUrl"] = serverUrl.Trim().TrimEnd('/');

                Directory.CreateDirectory(LauncherLocalRoot);
                File.WriteAllText(configPath, config.ToJsonString(JsonOpts), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[ClientUpdateHandoff] Could not save the launcher's server ({ex.Message}).");
            }
        }

        /// <summary>
        /// Tells the launcher this build started: its health check takes the marker as proof that
        /// an applied update works, and otherwise offers to restore the previous build.
        /// </summary>
        public static void WriteLaunchOkMarker()
        {
            string updatesDir = System.IO.Path.Combine(LauncherLocalRoot, "updates");
            string markerPath = System.IO.Path.Combine(updatesDir, $"launch-ok-{InstalledBuild}.json");
            try
            {
                Directory.CreateDirectory(updatesDir);
                var marker = new JsonObject
                {
                    ["build"] = InstalledBuild,
                    ["launchedUtc"] = DateTime.UtcNow,
                };
                File.WriteAllText(markerPath, marker.ToJsonString(JsonOpts), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[ClientUpdateHandoff] Could not write the launch-ok marker ({ex.Message}).");
            }
        }

        private static string LauncherPath => System.IO.Path.Combine(GetExecutableDirectory(), LauncherExeName);

        // Same root as the launcher's: local app data (or the temp folder) + RichKingdoms.
        private static string LauncherLocalRoot
        {
            get
            {
                string localData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localData)) localData = System.IO.Path.GetTempPath();
                return System.IO.Path.Combine(localData, "RichKingdoms");
            }
        }
    }
}
