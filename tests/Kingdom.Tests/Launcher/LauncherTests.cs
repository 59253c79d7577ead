/*
 * Runs the built launcher end to end against a local HTTP server and a throwaway install tree,
 * judging each job by its exit code, the launcher log, the files left on disk, the request lines
 * the server recorded and whether the game process started. Window runs go through RunWindow,
 * whose optional callback clicks dialog buttons by regex while the launcher waits. Headless jobs
 * such as --apply-elevated and --finish-self-update go through Run. Each test writes its on-disk
 * state first (launcher.json, installed-release.json, journals, markers, backups), because the
 * launcher reads it at start-up. The collection attribute keeps these tests from running in
 * parallel with others in the same collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Kingdom.Shared.Content;
using Kingdom.Shared.Versioning;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Kingdom.Tests.Launcher;

/// <summary>The launcher's jobs run through the built exe under mono.</summary>
[Collection(LauncherCollection.Name)]
public class LauncherTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, the form the plan entries below carry as their
    /// hash.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Builds a plan entry whose hash and size describe the given content. The size is the string's
    /// character count, which equals its byte count for the ASCII contents used here. A staged file
    /// that differs from the content passed in therefore fails the check.
    /// </summary>
    private static ClientReleaseFileDto FileEntry(string path, string content) =>
        new(path, Sha(content), content.Length, path, "full");

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. The listener is stopped again at once, so
    /// the returned port is very likely to have nothing listening, which makes it a dead URL.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// With no installed-release.json present, the manifest query carries build 121. The local
    /// server answers the keyring with 404 and the manifest with 200 but no release, so the
    /// launcher falls back to the installed game, which is started with no arguments.
    /// </summary>
    [Fact]
    public void Window_NoRelease_LaunchesTheInstalledGame()
    {
        using var server = new StandInServer();
        using var box = new LauncherSandbox();

        var run = box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir });

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("args:", box.WaitForGame());
        Assert.Equal(new[]
        {
            "GET /api/content/keyring 404",
            "GET /api/client/manifest?platform=windows&build=121 200",
        }, server.Requests);
        Assert.Contains("No active client release on server; launching installed build.", box.LogText);
    }

    [Fact]
    public void ServerChoice_ServerFlagBeatsLauncherJsonWhichBeatsTheDefault()
    {
        using var server = new StandInServer();
        // The launcher.json URL points at a port with no listener, so any request that used it
        // would fail instead of reaching the recording server.
        string deadUrl = $"http://127.0.0.1:{FreePort()}";

        // --server wins over launcher.json; the installed build comes from installed-release.json.
        using (var box = new LauncherSandbox())
        {
            box.Write(Path.Combine(box.LocalRoot, "launcher.json"), JsonSerializer.Serialize(new { serverUrl = deadUrl }));
            var payload = JsonSerializer.Serialize(new { build = 130 });
            // The envelope's payload holds build 130; the assertion below shows that the launcher
            // took its installed build from this payload instead of from the default 121.
            var envelope = JsonSerializer.Serialize(new ContentEnvelopeDto("k", "Ed25519", payload, null, "s"), LauncherSandbox.Json);
            box.Write(Path.Combine(box.AppDir, "installed-release.json"), JsonSerializer.Serialize(new { envelopeJson = envelope }));

            // The trailing slash on --server still produces a clean /api/client/manifest path, so
            // the launcher joins base URL and route without doubling the slash.
            box.RunWindow(new[] { "--server", server.Url + "/", "--app-dir", box.AppDir });
            Assert.Contains("GET /api/client/manifest?platform=windows&build=130 200", server.Requests);
        }

        // launcher.json in LocalApplicationData wins over the compiled default.
        using (var box = new LauncherSandbox())
        {
            // The key is written as ServerUrl here and as serverUrl above; both are accepted.
            box.Write(Path.Combine(box.LocalRoot, "launcher.json"), JsonSerializer.Serialize(new { ServerUrl = server.Url }));
            box.RunWindow(new[] { "--app-dir", box.AppDir });
            Assert.Contains($"Using server={server.Url},", box.LogText);
            // The server is shared by both blocks, so the count is two: one manifest request from
            // the first run and one from this one.
            Assert.Equal(2, server.Requests.Count(r => r.StartsWith("GET /api/client/manifest")));
        }

        // With neither, the default server is used: a loopback proxy sees the CONNECT, and the
        // unreachable server makes the launcher start the installed game.
        using (var box = new LauncherSandbox())
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // Routes the launcher's HTTPS traffic through the loopback listener, so the default
            // server's CONNECT line can be recorded without any real network access.
            box.Env["https_proxy"] = $"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}";
            var requestLines = new List<string?>();
            // Reads only the first request line of each connection, then disposes the client,
            // which closes the tunnel before it is set up and makes the server unreachable from
            // the launcher's side.
            var refuser = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        using var client = proxy.AcceptTcpClient();
                        requestLines.Add(new StreamReader(client.GetStream()).ReadLine());
                    }
                }
                catch (SocketException) { }
            });

            box.RunWindow(new[] { "--app-dir", box.AppDir });
            // Stopping the listener makes the blocking AcceptTcpClient throw SocketException,
            // which ends the loop. It must come before Wait, or the task would never finish.
            proxy.Stop();
            refuser.Wait();
            Assert.Contains("CONNECT play.game-server.example:443 HTTP/1.1", requestLines);
            Assert.Contains("Server unreachable during manifest check", box.LogText);
            Assert.NotNull(box.WaitForGame());
        }
    }

    /// <summary>
    /// The handler returning false for other paths leaves them to the server's own handling, under
    /// which the keyring route answers 404, as the first assertion confirms.
    /// </summary>
    [Fact]
    public void Keyring404_KeepsOnlyTheCompiledProductionKeys()
    {
        // The keyring route answers 404; a release signed under the dev key id must then be
        // refused, because only the compiled production keys are trusted.
        var envelope = JsonSerializer.Serialize(new ContentEnvelopeDto(ClientReleaseTrust.DevContentKeyId, "Ed25519", "{}", null, "AAAA"));
        using var server = new StandInServer(async ctx =>
        {
            if (ctx.Request.Path != "/api/client/manifest") return false;
            await ctx.Response.WriteAsJsonAsync(new ClientUpdateCheckResponse(true, 122, 0, true, false, envelope));
            return true;
        });
        using var box = new LauncherSandbox();

        box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir });

        Assert.Contains("GET /api/content/keyring 404", server.Requests);
        // Rejection happens at the trust step, before the placeholder signature "AAAA" is checked,
        // because the key id alone is not in the compiled set.
        Assert.Contains($"Client release manifest verification failed: Signing key '{ClientReleaseTrust.DevContentKeyId}' is not trusted.", box.LogText);
        // A manifest that fails verification does not stop the launch; the installed game still
        // starts.
        Assert.Equal("args:", box.WaitForGame());
    }

    [Fact]
    public void Cancel_DuringTheManifestCheck_ClosesWithoutStartingTheGame()
    {
        var manifestAsked = new ManualResetEventSlim();
        // The handler marks that the manifest was requested, then holds the request open until the
        // client aborts it. This keeps the launcher inside the check until Cancel is clicked, and
        // catching the cancellation lets the handler end without an error.
        using var server = new StandInServer(async ctx =>
        {
            if (ctx.Request.Path != "/api/client/manifest") return false;
            manifestAsked.Set();
            try { await Task.Delay(Timeout.Infinite, ctx.RequestAborted); } catch (OperationCanceledException) { }
            return true;
        });
        using var box = new LauncherSandbox();

        var run = box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir }, b =>
        {
            // Clicking before the request arrives could cancel a different stage, so the callback
            // waits up to 30 seconds for the server's signal.
            Assert.True(manifestAsked.Wait(TimeSpan.FromSeconds(30)));
            b.Click("^Cancel$");
        });

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Update check cancelled by user.", box.LogText);
        Assert.False(box.GameStarted);
    }

    [Fact]
    public void ApplyElevated_RefusesAPlanItsSignedManifestDoesNotVouchFor_ExitCode2()
    {
        // A plan whose envelope no trusted key signed is refused before any file is touched; the
        // keyring is asked of the server that launcher.json names.
        using var server = new StandInServer();
        using (var box = new LauncherSandbox())
        {
            box.Write(Path.Combine(box.LocalRoot, "launcher.json"), JsonSerializer.Serialize(new { ServerUrl = server.Url }));
            box.Write(Path.Combine(box.AppDir, "RichKingdoms.pck"), "old pck");
            box.Write(Path.Combine(box.AppDir, "data_RichKingdoms_windows_x86_64", "stale.dat"), "stale");
            box.Write("staged/RichKingdoms.pck", "new pck");
            box.Write("staged/data_RichKingdoms_windows_x86_64/new.dat", "new data");
            // The envelope names key "k" and has no signature, so no trusted key vouches for it
            // even though every file hash matches its staged copy.
            string plan = box.Write("plan.json", JsonSerializer.Serialize(new
            {
                build = 122,
                fromBuild = 121,
                appDir = box.AppDir,
                stagedDir = Path.Combine(box.Root, "staged"),
                envelopeJson = "{\"keyId\":\"k\"}",
                filesToSwap = new[] { FileEntry("RichKingdoms.pck", "new pck"), FileEntry("data_RichKingdoms_windows_x86_64/new.dat", "new data") },
                staleRelativePaths = new[] { "data_RichKingdoms_windows_x86_64/stale.dat" },
            }, LauncherSandbox.Json));

            // Exit code 2 marks a rejected plan. The old pck, the stale file still in place, the
            // absent new file and the missing journal for build 122 together show that nothing was
            // backed up, copied or deleted.
            Assert.Equal(2, box.Run("--apply-elevated", plan).ExitCode);
            Assert.Equal("old pck", File.ReadAllText(Path.Combine(box.AppDir, "RichKingdoms.pck")));
            Assert.False(File.Exists(Path.Combine(box.AppDir, "data_RichKingdoms_windows_x86_64", "new.dat")));
            Assert.True(File.Exists(Path.Combine(box.AppDir, "data_RichKingdoms_windows_x86_64", "stale.dat")));
            Assert.False(File.Exists(Path.Combine(box.UpdatesDir, "122", "journal.json")));
            Assert.Contains("Elevated apply plan rejected", box.LogText);
            // No keyring URL is passed on the command line, so this request proves the server was
            // taken from launcher.json.
            Assert.Contains(server.Requests, r => r.StartsWith("GET /api/content/keyring"));

            // The plan file is missing.
            Assert.Equal(2, box.Run("--apply-elevated", Path.Combine(box.Root, "no-plan.json")).ExitCode);
        }

        // A plan whose staged file was tampered with is refused before the copy.
        using (var box = new LauncherSandbox())
        {
            box.Write(Path.Combine(box.LocalRoot, "launcher.json"), JsonSerializer.Serialize(new { ServerUrl = server.Url }));
            box.Write(Path.Combine(box.AppDir, "RichKingdoms.pck"), "old pck");
            box.Write("staged/RichKingdoms.pck", "new pck");
            box.Write("staged/RichKingdoms.exe", "tampered");
            // This plan has no envelopeJson. The exe entry hashes "genuine" while the staged file
            // holds "tampered", so the hash check fails.
            string plan = box.Write("plan.json", JsonSerializer.Serialize(new
            {
                build = 122,
                fromBuild = 121,
                appDir = box.AppDir,
                stagedDir = Path.Combine(box.Root, "staged"),
                filesToSwap = new[] { FileEntry("RichKingdoms.pck", "new pck"), FileEntry("RichKingdoms.exe", "genuine") },
            }, LauncherSandbox.Json));

            Assert.Equal(2, box.Run("--apply-elevated", plan).ExitCode);
            Assert.Equal("old pck", File.ReadAllText(Path.Combine(box.AppDir, "RichKingdoms.pck")));
            // The pck entry matches its staged file, yet the old pck stays, so validation covers
            // the whole plan before any copy begins.
            Assert.Equal(LauncherSandbox.GameBytes, File.ReadAllBytes(Path.Combine(box.AppDir, "RichKingdoms.exe")));
            Assert.Contains("Elevated apply plan rejected", box.LogText);
        }
    }

    [Fact]
    public void FinishSelfUpdate_WaitsForThePid_ThenReplacesTheTargetWithItselfAndStartsTheGame()
    {
        using var box = new LauncherSandbox();
        string target = box.Write(Path.Combine(box.AppDir, "RichKingdomsLauncher.exe"), "old launcher");
        // The process to wait for is the test's child, not the launcher's.
        using var previous = System.Diagnostics.Process.Start("sleep", "2");

        // The sleep process runs for about two seconds, so an elapsed time of at least 1.5 seconds
        // shows that the launcher waited for that pid to exit.
        var run = box.Run("--finish-self-update", "--target", target, "--wait-pid", previous.Id.ToString(),
            "--app-dir", box.AppDir, "--from-build", "121", "--build", "122");

        Assert.Equal(0, run.ExitCode);
        Assert.True(run.Elapsed >= TimeSpan.FromSeconds(1.5), $"returned after {run.Elapsed}");
        // The target ends up byte-identical to the running launcher exe, while the old target is
        // kept under backup/121, named after --from-build.
        Assert.Equal(File.ReadAllBytes(LauncherSandbox.LauncherExe), File.ReadAllBytes(target));
        Assert.Equal("old launcher", File.ReadAllText(Path.Combine(box.UpdatesDir, "backup", "121", "RichKingdomsLauncher.exe")));
        Assert.Equal("args:", box.WaitForGame());
    }

    [Fact]
    public void UnfinishedJournal_IsRolledBackBeforeTheGameStarts()
    {
        using var server = new StandInServer();
        using var box = new LauncherSandbox();
        // The state mimics an update from 121 to 122 that stopped midway: the pck has been swapped
        // with its original in the backup, a .rknew copy is half written, and added.dat was moved
        // in with no earlier file.
        string backupDir = Path.Combine(box.UpdatesDir, "backup", "121");
        box.Write(Path.Combine(box.AppDir, "RichKingdoms.pck"), "new pck");
        box.Write(Path.Combine(box.AppDir, "RichKingdoms.pck.rknew"), "half copied");
        box.Write(Path.Combine(backupDir, "RichKingdoms.pck"), "old pck");
        box.Write(Path.Combine(box.AppDir, "data_RichKingdoms_windows_x86_64", "added.dat"), "added");
        string journal = box.Write(Path.Combine(box.UpdatesDir, "122", "journal.json"), JsonSerializer.Serialize(new
        {
            build = 122,
            fromBuild = 121,
            appDir = box.AppDir,
            backupDir,
            completed = false,
            steps = new object[]
            {
                new { relativePath = "RichKingdoms.pck", hadExisting = true, backedUp = true, movedIn = true },
                new { relativePath = "data_RichKingdoms_windows_x86_64/added.dat", hadExisting = false, backedUp = false, movedIn = true },
            },
        }));

        box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir });

        // Rollback restores files that were backed up, deletes .rknew leftovers and removes files
        // whose step had hadExisting false. It then rewrites the journal with completed true, and
        // all of this happens before the game starts.
        Assert.Equal("old pck", File.ReadAllText(Path.Combine(box.AppDir, "RichKingdoms.pck")));
        Assert.False(File.Exists(Path.Combine(box.AppDir, "RichKingdoms.pck.rknew")));
        Assert.False(File.Exists(Path.Combine(box.AppDir, "data_RichKingdoms_windows_x86_64", "added.dat")));
        Assert.Contains("\"completed\": true", File.ReadAllText(journal));
        Assert.Equal("args:", box.WaitForGame());
    }

    [Fact]
    public void HealthCheck_SecondFailedStart_OffersAndRestoresThePreviousVersion()
    {
        using var server = new StandInServer();
        // installGame false leaves no game exe, so the only working exe is the one in backup/121,
        // and a game can start only if the restore happens.
        using var box = new LauncherSandbox(installGame: false);
        // Build 123 started fine (launch-ok marker); build 122 failed once already and has a backup.
        box.Write(Path.Combine(box.UpdatesDir, "pending-verify-123.json"), JsonSerializer.Serialize(new { build = 123, fromBuild = 122 }));
        box.Write(Path.Combine(box.UpdatesDir, "launch-ok-123.json"), "{}");
        // failCount 1 with no launch-ok-122 marker means this run counts a second failure
        // (failCount=2), which is what triggers the offer to restore.
        box.Write(Path.Combine(box.UpdatesDir, "pending-verify-122.json"), JsonSerializer.Serialize(new { build = 122, fromBuild = 121, failCount = 1 }));
        box.Write(Path.Combine(box.AppDir, "RichKingdoms.exe"), "broken build");
        Directory.CreateDirectory(Path.Combine(box.UpdatesDir, "backup", "121"));
        File.WriteAllBytes(Path.Combine(box.UpdatesDir, "backup", "121", "RichKingdoms.exe"), LauncherSandbox.GameBytes);

        // Answering Yes to the restore prompt copies backup/121 over the app dir. Afterwards every
        // pending-verify file is gone, both the verified one and the restored one.
        box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir }, b => b.Click("^Yes$"));

        Assert.Contains("Build 123 verified healthy via launch-ok marker.", box.LogText);
        Assert.Contains("Build 122 missing launch-ok marker (failCount=2).", box.LogText);
        Assert.Contains("Restored backup from build 121.", box.LogText);
        Assert.Empty(Directory.GetFiles(box.UpdatesDir, "pending-verify-*.json"));
        Assert.Equal("args:", box.WaitForGame());
    }

    [Fact]
    public void MissingGame_ShowsTheWarningAndExits()
    {
        using var server = new StandInServer();
        using var box = new LauncherSandbox(installGame: false);

        var run = box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir }, b =>
        {
            // The first click targets the missing-game window by its title and the second closes
            // it with OK; the launcher then exits with 0 without starting anything.
            b.Click("^Rich Kingdoms Missing$");
            b.Click("^OK$");
        });

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Game executable not found at '{Path.Combine(box.AppDir, "RichKingdoms.exe")}'.", box.LogText);
    }

    [Fact]
    public void VerboseFlag_AddsVerbLinesToTheLauncherLog()
    {
        using var server = new StandInServer();
        using var box = new LauncherSandbox();

        box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir, "--verbose" });
        // Both runs append to the same log, so the second run's text is whatever follows the first
        // run's length.
        string verbose = box.LogText;
        box.RunWindow(new[] { "--server", server.Url, "--app-dir", box.AppDir });
        string quietRun = box.LogText.Substring(verbose.Length);

        Assert.Contains($"[VERB] GET {server.Url}/api/client/manifest?platform=windows&build=121", verbose);
        Assert.Contains("[INFO] Launcher started", quietRun);
        Assert.DoesNotContain("[VERB]", quietRun);
    }
}
