/*
 * Tests the client's session from boot to quit against an in-process server. Each test builds a
 * ClientSession, sometimes with middleware that answers, counts or rewrites requests. It then
 * starts the client and checks visible panels, the server's store and the OS calls and pack loads
 * the client recorded. The update tests turn on the client's own build, 121, versus the server's
 * minimum or pushed build. InstallFolder supplies the folder beside the executable where patches,
 * an installed release or a launcher may be written. The release envelope here is signed with a
 * key the client does not trust, so every path that sees it must carry on without installing. The
 * dev check modes instead run the host as a separate process through RunCheck and read its exit
 * code and output.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using Kingdom.Client.Content;
using Kingdom.Client.Security;
using Kingdom.ClientHost;
using Kingdom.GameServer;
using Kingdom.Shared.Content;
using Kingdom.Shared.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// Boot, the update gate and checks, the server-forced update, content sync and telemetry,
/// versions, transport security, web register, connection loss, anti-cheat, the server clock and
/// the dev check modes, through the real client.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class SessionTests
{
    /// <summary>The patch pack the unsigned release lists, with its true size and hash.</summary>
    private static readonly byte[] PatchPack = new byte[64];

    /// <summary>
    /// A release envelope the stand-in could publish without a signing key: its key is not one
    /// the client trusts, so no signature check passes it.
    /// </summary>
    private static readonly string UnsignedReleaseEnvelope = JsonSerializer.Serialize(
        new ContentEnvelopeDto("unsigned-stand-in", "Ed25519", JsonSerializer.Serialize(new
        {
            build = 130,
            minBuild = 130,
            patchPacks = new[] { new { path = "patches/rk_patch.pck", sizeBytes = PatchPack.Length, sha256 = Convert.ToHexString(SHA256.HashData(PatchPack)) } },
        }), null, ""),
        JsonSerializerOptions.Web);

    /// <summary>The server answers the client manifest with a required release it cannot sign.</summary>
    private static void PublishUnsignedRequiredRelease(WebApplication app) => app.Use(async (ctx, next) =>
    {
        // Only the manifest path is answered here; every other request goes on to the real server
        // routes.
        if (ctx.Request.Path == "/api/client/manifest")
        {
            // Both builds in the answer are 130, matching the envelope and above the client's 121,
            // and the envelope is the one with the untrusted key.
            await ctx.Response.WriteAsJsonAsync(new ClientUpdateCheckResponse(true, 130, 130, true, true, UnsignedReleaseEnvelope));
            // Returning without next stops the real route from writing a second response.
            return;
        }
        await next();
    });

    /// <summary>The game's install folder for one test: the executable stands there, the launcher only if written.</summary>
    private sealed class InstallFolder : IDisposable
    {
        /// <summary>
        /// Each instance makes a fresh temporary folder, so no test sees another's launcher,
        /// patches or installed release.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("kingdom-install-").FullName;

        /// <summary>
        /// Points the client's executable path into the folder, which is where the tests put the
        /// patches, the installed release and the launcher.
        /// </summary>
        public InstallFolder() => OS.SetExecutablePath(System.IO.Path.Combine(Path, "RichKingdoms.exe"));

        public void Dispose()
        {
            // The path is reset before the folder is deleted, so later tests do not keep a path
            // into a folder that no longer exists.
            OS.SetExecutablePath(null);
            Directory.Delete(Path, recursive: true);
        }
    }

    /// <summary>
    /// Single fails when the named node is missing or duplicated.
    /// </summary>
    private static T Named<T>(ClientSession s, string name) where T : Node => s.All<T>().Single(n => n.Name == name);
    private static Control UpdateCheckModal(ClientSession s) => Named<Control>(s, "UpdateCheckModal");
    private static Control ContentScreen(ClientSession s) => Named<Control>(s, "ContentUpdateScreen");
    private static Label LoginHint(ClientSession s) => Named<Label>(s, "LoginUpdateHintLabel");

    /// <summary>Starts the client with other user arguments than the session's server and waits for its login panel.</summary>
    private static void StartAtLoginPanel(ClientSession s, params string[] userArgs)
    {
        s.StartHost(userArgs);
        // Both conditions are needed: the main scene must be loaded and its login panel shown.
        s.RunUntil(() => s.Tree!.CurrentScene is GameLoopManager && s.LoginPanel.IsVisibleInTree(), "the login panel");
    }

    /// <summary>
    /// While CanCheckNow is false a manual check is held back, so tests wait for it before
    /// pressing. The longer limit covers a pause that an earlier check may have left.
    /// </summary>
    private static void WaitForUpdateCheckGate(ClientSession s) => s.RunUntil(() => ClientUpdateCheck.CanCheckNow, "the update check's pause between checks", 15);

    // ---- Boot ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Boot_loads_no_patch_pack_without_a_verified_installed_release_and_the_main_scene_starts(bool unverifiableReleasePresent)
    {
        // patches.json names a pack whose size and hash match what the unsigned envelope lists, so
        // only the envelope's signature can keep the pack from loading. The theory runs with no
        // installed release and with one holding that envelope.
        using var install = new InstallFolder();
        Directory.CreateDirectory(Path.Combine(install.Path, "patches"));
        File.WriteAllText(Path.Combine(install.Path, "patches", "patches.json"), "{\"activePatch\":\"patches/rk_patch.pck\"}");
        File.WriteAllBytes(Path.Combine(install.Path, "patches", "rk_patch.pck"), PatchPack);
        // Here the hash matches but the key is untrusted, so the pack must still be skipped.
        if (unverifiableReleasePresent)
            File.WriteAllText(Path.Combine(install.Path, "installed-release.json"), JsonSerializer.Serialize(new { envelopeJson = UnsignedReleaseEnvelope }));
        using var s = new ClientSession();

        s.StartClient();

        // ResourcePacksAsked records every pack load the client asked for; none may come from the
        // install folder.
        Assert.DoesNotContain(ProjectSettings.ResourcePacksAsked, p => p.StartsWith(install.Path, StringComparison.Ordinal));
        s.LogInToGame("boot1");
        s.AssertNoCallbackErrors();
    }

    // ---- Version gate at login ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Login_goes_on_when_the_server_has_no_release_or_one_the_client_cannot_verify(bool unsignedRelease)
    {
        // With null there is no middleware and the server lists no release.
        using var s = new ClientSession(unsignedRelease ? PublishUnsignedRequiredRelease : null);
        s.StartClient();

        // Login must reach the game even though the unverifiable release asks for build 130, above
        // the client's 121.
        s.LogInToGame("gate1");

        s.RunUntil(() => !ContentScreen(s).Visible, "the content sync's end");
        // An account stored for this name shows login went through; the blocked case below leaves
        // none.
        Assert.NotNull(s.Store.Find("gate1"));
        s.AssertNoCallbackErrors();
    }

    [Theory]
    [InlineData(121)]
    [InlineData(122)]
    public void A_login_below_the_servers_minimum_build_shows_the_update_required_screen_when_no_launcher_is_beside_the_client(int minBuild)
    {
        // The client is build 121, so a minimum of 121 passes and 122 blocks. The install folder
        // has no launcher, so the blocked case ends at the update-required screen.
        using var install = new InstallFolder();
        using var s = new ClientSession();
        s.Store.MinClientBuild = minBuild;
        s.StartClient();

        s.LogIn("gate2", "pw1");

        // 121 equals the client's own build and is allowed.
        if (minBuild <= 121)
        {
            s.RunUntil(() => !s.LoginPanel.Visible && !ContentScreen(s).Visible, "the game at the client's own build");
            return;
        }
        s.RunUntil(() => s.ShowsText($"Required Client Build: {minBuild}", ContentScreen(s)), "the update-required screen");
        // The blocked login never reached the account store.
        Assert.Null(s.Store.Find("gate2"));
        Assert.False(s.FindButton("Download Client Update", ContentScreen(s))!.Disabled);
        s.PressButton("Download Client Update", ContentScreen(s));
        // The press is recorded as a shell open of the download page.
        Assert.Equal("https://game-downloads.example/download", OS.ShellOpened.Last());
        s.AssertNoCallbackErrors();
    }

    // ---- Check for updates ----

    [Fact]
    public void Check_for_updates_from_the_login_corner_says_up_to_date_and_a_second_check_at_once_waits()
    {
        using var s = new ClientSession();
        s.StartClient();
        WaitForUpdateCheckGate(s);

        s.PressButton("🔄 Check for updates");
        // The hint names the client's build, and the corner button's label changes to show a check
        // just ran.
        s.RunUntil(() => LoginHint(s).Text == "✅ You're up to date (build 121)" && s.FindButton("Checked just now") != null, "up to date at the login corner");

        // A finished check closes the gate at once, so a second press now would have to wait.
        Assert.False(ClientUpdateCheck.CanCheckNow);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Check_for_updates_from_the_menu_says_up_to_date_and_the_background_check_runs_while_logged_in()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("check1");
        // The background check's timer is the one with an 1800-second wait, and it is running once
        // the player is logged in.
        var backgroundTimer = s.All<Godot.Timer>().Single(t => t.WaitTime == 1800.0);
        Assert.True(backgroundTimer.TimeLeft > 0);
        WaitForUpdateCheckGate(s);

        s.PressButton("☰");
        s.PressButton("🔄 Check for Updates");

        s.RunUntil(() => s.ShowsText("✅ You're up to date (build 121)", UpdateCheckModal(s)), "up to date in the update-check modal");
        s.PressButton("OK", UpdateCheckModal(s));
        Assert.False(UpdateCheckModal(s).Visible);
        s.LogOff();
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        // Logging off stops the timer, so TimeLeft drops to zero.
        Assert.Equal(0, backgroundTimer.TimeLeft);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Check_for_updates_reports_a_release_the_client_cannot_verify()
    {
        using var s = new ClientSession(PublishUnsignedRequiredRelease);
        s.StartClient();
        WaitForUpdateCheckGate(s);

        s.PressButton("🔄 Check for updates");

        // The hint carries KEY_UNTRUSTED from the envelope's key check, and no content screen
        // opens for the refused release.
        s.RunUntil(() => LoginHint(s).Text == "⚠️ Couldn't check for updates (KEY_UNTRUSTED)", "the refused release");
        Assert.False(ContentScreen(s).Visible);
        s.AssertNoCallbackErrors();
    }

    // ---- Server-forced update ----

    [Fact]
    public void A_ClientUpdateRequired_push_counts_down_and_Update_now_logs_out_to_the_update_required_screen()
    {
        // There is no launcher in the folder, so Update now ends at the update-required screen.
        using var install = new InstallFolder();
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("forced1");
        // The token is kept to check afterwards that Update now ended the session on the server.
        string token = NetworkClient.Instance.AuthToken;

        // The call is repeated until it reports a socket that received it. With 300 the modal
        // counts down from 05:00, and the check catches it once it has ticked into 04:5x.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Store.RequireClientUpdateAsync(s.Hub, 122, 300)) > 0, "the client's WebSocket");

        var modal = Named<Control>(s, "ClientUpdateRequiredModal");
        s.RunUntil(() => modal.Visible && s.ShowsText("restart to update in 04:5", modal), "the countdown");
        s.PressButton("Update now", modal);
        s.RunUntil(() => s.LoginPanel.Visible && s.ShowsText("Required Client Build: 122", ContentScreen(s)), "the update-required screen");
        // The server no longer knows the token, so the session was logged out.
        Assert.Null(s.Store.FromToken(token));
        Assert.Contains("Restarting to install required update", s.AuthStatus.Text);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_socket_closed_with_UPDATE_REQUIRED_hands_the_update_to_the_launcher_beside_the_client_and_quits()
    {
        using var install = new InstallFolder();
        string argsFile = Path.Combine(install.Path, "launcher-args.txt");
        string launcher = Path.Combine(install.Path, "RichKingdomsLauncher.exe");
        // The script writes each argument on its own line to argsFile, so the test can read how
        // the client started it.
        File.WriteAllText(launcher, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}'\n");
        // The executable bits let the client start the script directly.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("forced2");

        // Unlike the 300 of the countdown test, 0 here is expected to make the client quit at once
        // without a countdown modal.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Store.RequireClientUpdateAsync(s.Hub, 130, 0)) > 0, "the client's WebSocket");

        // The test checks the tree's QuitRequested flag.
        s.RunUntil(() => s.Tree!.QuitRequested, "the client to quit for the launcher");
        // The script runs on its own, so the file is polled until it names the target build.
        s.RunUntil(() => File.Exists(argsFile) && File.ReadAllText(argsFile).Contains("130"), "the launcher's arguments");
        // The order is fixed: update, wait for this process id, the session's server, then the
        // current build 121 and the target 130.
        Assert.Equal(
            new[] { "--update", "--wait-pid", Environment.ProcessId.ToString(), "--server", s.ServerUrl, "--from-build", "121", "--build", "130" },
            File.ReadAllLines(argsFile));
        Assert.True(s.LoginPanel.Visible);
        s.AssertNoCallbackErrors();
    }

    // ---- Content sync at login ----

    [Fact]
    public void Login_syncs_content_against_a_missing_manifest_and_play_goes_on_with_base_content()
    {
        // The middleware runs on server threads while the test reads on its own thread, hence a
        // concurrent queue.
        var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var s = new ClientSession(app => app.Use(async (ctx, next) => { asked.Enqueue(ctx.Request.Path); await next(); }));
        s.StartClient();

        s.LogInToGame("content1");

        // The state read comes after the sync, so once it is seen the manifest request must
        // already be in the queue.
        s.RunUntil(() => asked.Contains("/api/game/state"), "the state read after the sync");
        Assert.Contains("/api/content/manifest", asked);
        Assert.False(ContentScreen(s).Visible);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_content_sync_that_cannot_reach_the_manifest_offers_retry_and_cancel_back_to_the_login_panel()
    {
        int manifestReads = 0;
        using var s = new ClientSession(app => app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path == "/api/content/manifest")
            {
                // The counter is written on server threads and read by the test, so it is
                // incremented atomically.
                Interlocked.Increment(ref manifestReads);
                // A 503 with no body, returned before next, so the real manifest route never runs.
                ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            await next();
        }));
        s.StartClient();
        s.LogIn("content2", "pw1");
        bool ShowsTheError() => s.ShowsText("An active server connection is required to play.", ContentScreen(s));

        // Each attempt asks for the manifest exactly once: 1 after the first error and 2 after
        // Retry.
        s.RunUntil(() => manifestReads == 1 && ShowsTheError(), "the first attempt's error");
        s.PressButton("🔄 Retry", ContentScreen(s));
        s.RunUntil(() => manifestReads == 2 && ShowsTheError(), "the second attempt's error");
        s.PressButton("Cancel", ContentScreen(s));

        // Cancel goes back to login with the message that offline play is refused.
        s.RunUntil(() => s.LoginPanel.Visible && s.AuthStatus.Text == "Connection to server required. Offline play is not permitted.", "the login panel");
        s.AssertNoCallbackErrors();
    }

    // ---- Content telemetry ----

    [Fact]
    public void A_queued_content_security_event_reaches_the_servers_telemetry_after_the_next_login()
    {
        using var s = new ClientSession();
        // A plain-http server that is not loopback makes the login fail with
        // TLS_PLAINTEXT_REFUSED, and the client queues that event.
        StartAtLoginPanel(s, "--server", "http://kingdom.example.test:5080");
        s.LogIn("telemetry1", "pw1");
        s.RunUntil(() => s.AuthStatus.Text == ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.TLS_PLAINTEXT_REFUSED), "the refusal");

        // Restarting on the session's own server must keep the queued event, which the next login
        // sends with the refused host in its summary.
        s.StartClient();
        s.LogInToGame("telemetry1");

        s.RunUntil(() => s.Store.ContentTelemetry.Any(e => e.SecurityCode == ContentSecurityCode.TLS_PLAINTEXT_REFUSED
            && e.DiagnosticSummary!.Contains("kingdom.example.test")), "the refusal in the server's telemetry");
        s.AssertNoCallbackErrors();
    }

    // ---- Versions / About ----

    [Fact]
    public void About_shows_the_servers_version_from_the_menu_and_the_login_corner()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("about1");
        var about = s.All<AboutModalPanel>().Single();

        s.PressButton("☰");
        s.PressButton("ℹ\uFE0F About");

        // The version comes from the server's StateRoutes.ServerVersion, while the build shown is
        // the client's own, 121.
        s.RunUntil(() => about.Visible && s.ShowsText("v" + StateRoutes.ServerVersion, about), "the server's version in About");
        Assert.True(s.ShowsText("Build 121", about));
        s.PressButton("Close", about);
        s.LogOff();
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        // After logout the login corner's button is labelled with the server version it learned,
        // and it opens the same About modal.
        s.PressButton($"Server v{StateRoutes.ServerVersion}");
        Assert.True(about.Visible);
        s.AssertNoCallbackErrors();
    }

    // ---- Transport security ----

    [Fact]
    public void Plain_http_to_another_host_than_loopback_is_refused_at_login_with_the_clients_message()
    {
        using var s = new ClientSession();
        // Same scheme and port, but the host is no longer loopback.
        StartAtLoginPanel(s, "--server", s.ServerUrl.Replace("127.0.0.1", "kingdom.example.test"));

        s.LogIn("tls1", "pw1");

        // Checked right after LogIn without waiting, so the refusal happens before any request is
        // sent.
        Assert.Equal(ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.TLS_PLAINTEXT_REFUSED), s.AuthStatus.Text);
        Assert.True(s.LoginPanel.Visible);
        s.AssertNoCallbackErrors();
    }

    // ---- Register ----

    [Fact]
    public void Web_register_opens_the_selected_servers_portal()
    {
        using var s = new ClientSession();
        s.StartClient();
        var servers = s.Main.GetNode<OptionButton>("CanvasLayer/LoginPanel/VBox/ServerInput");
        // Setting Selected does not emit ItemSelected in Godot, so the signal is emitted by hand
        // for the client to switch servers.
        servers.Selected = 1;
        servers.EmitSignal(OptionButton.SignalName.ItemSelected, 1);

        s.PressButton("🌐 Web Register");

        // The portal opened is that of server entry 1.
        Assert.Equal("https://dev-portal.game.example", OS.ShellOpened.Last());
        Assert.StartsWith("Opening secure registration portal", s.AuthStatus.Text);
        s.AssertNoCallbackErrors();
    }

    // ---- Connection loss ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Losing_the_connection_returns_to_the_login_panel(bool sessionExpired)
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("lost1");
        // Waiting for the sync to end makes sure the loss happens in the game, not during login.
        s.RunUntil(() => !ContentScreen(s).Visible, "the content sync's end");
        var player = s.Store.Find("lost1")!;

        if (sessionExpired)
        {
            // With the token revoked, the next state read the push triggers is answered with 401.
            s.Store.RevokeToken(NetworkClient.Instance.AuthToken);
            // A march coming home makes the client read its state, which now answers 401.
            s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.SendAsync(player.Id, "MarchReturned", "{\"marchId\":1,\"totalTroops\":5}")) > 0, "the client's WebSocket");
        }
        else
        {
            // The server closes the socket with a reason that is not UPDATE_REQUIRED.
            s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.CloseAsync(player.Id, "Server shutting down")) > 0, "the client's WebSocket");
        }

        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        // The expired session and the closed socket end at the same message.
        Assert.Equal("Connection to server lost. An active server connection is required to play.", s.AuthStatus.Text);
        s.AssertNoCallbackErrors();
    }

    [Theory]
    [InlineData("UPDATE_REQUIRED", 122)]
    [InlineData("update_required: 131", 131)]
    [InlineData("UPDATE_REQUIRED:next", 122)]
    public void A_close_reason_of_UPDATE_REQUIRED_names_the_build_to_update_to(string reason, int build)
    {
        // The reason is matched in any letter case. A number after the colon becomes the build,
        // while a bare reason or a non-numeric suffix yields 122.
        using var install = new InstallFolder();
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("forced3");
        s.RunUntil(() => !ContentScreen(s).Visible, "the content sync's end");

        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.CloseAsync(s.Store.Find("forced3")!.Id, reason)) > 0, "the client's WebSocket");

        s.RunUntil(() => s.ShowsText($"Required Client Build: {build}", ContentScreen(s)), "the update-required screen");
        s.AssertNoCallbackErrors();
    }

    // ---- Anti-cheat ----

    [Fact]
    public void A_memory_tamper_is_reported_to_the_server_and_the_security_popup_quits_the_client()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("cheat1");

        // A memory editor changes a protected value behind its checksum.
        object gold = new SecureInt(500);
        // Held as object so the reflection write and the later read reach the same instance even
        // if SecureInt is a value type. The write changes the masked field without updating its
        // checksum.
        typeof(SecureInt).GetField("_maskedValue", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(gold, 99999);
        // Reading Value runs the check that finds the mismatch.
        _ = ((SecureInt)gold).Value;

        s.RunUntil(() => s.Store.SecurityLog.Any(r => r.ViolationType == "MEMORY_CORRUPTION" && r.PlayerName == "cheat1"), "the server's security log");
        var watchdog = AntiCheatManager.Instance;
        AcceptDialog? popup = null;
        // The popup is searched for among the watchdog's child nodes.
        s.RunUntil(() => (popup = s.All<AcceptDialog>(watchdog).FirstOrDefault()) != null, "the security popup");
        Assert.Contains("[MEMORY_CORRUPTION]", popup!.DialogText);
        // Confirming the popup asks the tree to quit.
        popup.EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.True(watchdog.GetTree().QuitRequested);
        s.AssertNoCallbackErrors();
    }

    // ---- Server clock ----

    [Fact]
    public void The_server_clock_follows_the_Date_header_and_the_push_timestamps()
    {
        // The server's Date header runs an hour ahead; its push timestamps keep the true time.
        using var s = new ClientSession(app => app.Use(async (ctx, next) =>
        {
            // OnStarting runs just before the headers are sent, so this Date overrides whatever
            // the server set. "R" is the RFC 1123 format used by HTTP.
            ctx.Response.OnStarting(() =>
            {
                ctx.Response.Headers.Date = DateTime.UtcNow.AddHours(1).ToString("R");
                return Task.CompletedTask;
            });
            await next();
        }));
        s.StartClient();
        s.LogInToGame("clock1");
        double OffsetMinutes() => (NetworkClient.Instance.GetServerNowUtc() - DateTime.UtcNow).TotalMinutes;

        // Within 0.1 minutes, that is six seconds, of the hour.
        s.RunUntil(() => Math.Abs(OffsetMinutes() - 60) < 0.1, "the clock an hour ahead");
        // The first send proves the socket is open; the alliance.rally push only needs to carry
        // the server's timestamp.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.SendAsync(s.Store.Find("clock1")!.Id, "alliance.rally", "{}")) > 0, "the client's WebSocket");

        // Every HTTP answer moves the clock ahead again, so the pushes keep coming until one is seen.
        s.RunUntil(() => Math.Abs(OffsetMinutes()) < 0.1
            || ClientSession.OffLoop(() => s.Hub.SendAsync(s.Store.Find("clock1")!.Id, "alliance.rally", "{}")) < 0, "the clock back on the push's time");
        s.AssertNoCallbackErrors();
    }

    // ---- Dev check modes ----

    [Theory]
    [InlineData(0, "--verify-ghost-placement")]
    [InlineData(2, "--verify-ghost-placement")]
    [InlineData(0, "--verify-3d-worldmap --verify-suffix=ci")]
    public void A_dev_check_mode_runs_from_the_hosts_command_line_and_exits_with_the_codes_exit_code(int exitCode, string modeArgs)
    {
        string[] mode = modeArgs.Split(' ');
        using var s = new ClientSession();
        // With a minimum of 122, above the client's 121, the check's login is refused and the
        // expected exit code is 2.
        if (exitCode == 2) s.Store.MinClientBuild = 122;
        string work = Directory.CreateTempSubdirectory("kingdom-check-").FullName;
        try
        {
            var (code, output, _) = RunCheck(s, work, "qa1", mode);
            Assert.Equal(exitCode, code);
            if (mode[0] == "--verify-ghost-placement")
            {
                // The test account exists only when the check logged in successfully.
                Assert.Equal(exitCode == 0, s.Store.Find("qa1") != null);
                var shots = Directory.GetFiles(work, "capital_ghost_*.png", SearchOption.AllDirectories);
                // A successful ghost check leaves three capital_ghost screenshots and a failed one
                // none.
                Assert.Equal(exitCode == 0 ? 3 : 0, shots.Length);
            }
            else
            {
                // The 3D map mode prints its benchmark line to standard output.
                Assert.Contains("[Verify3D] Zoomed River/Bridge/Forest Benchmark", output);
            }
        }
        finally
        {
            // The work folder is removed even when an assertion fails.
            Directory.Delete(work, recursive: true);
        }
    }

    [Fact]
    public void The_ghost_placement_check_of_an_admin_test_account_has_its_alliance_prepared_to_found_a_capital()
    {
        // qa2 is an admin account, and it leads an alliance made before the check starts.
        using var s = new ClientSession(admins: "qa2");
        var alliance = s.Store.CreateAlliance(s.Store.GetOrCreate("qa2", "pw1"), "Prep Guard", "PREP");
        string work = Directory.CreateTempSubdirectory("kingdom-check-").FullName;
        try
        {
            var (code, _, errors) = RunCheck(s, work, "qa2", "--verify-ghost-placement");
            Assert.Equal(0, code);
            // The prep step must not have logged its failure.
            Assert.DoesNotContain("DevPrepCapitalFoundingAsync failed", errors);
            // The prep raises the alliance exactly to the level and funds that CapitalRules
            // require for founding a capital.
            Assert.Equal((Kingdom.Shared.Capital.CapitalRules.RequiredAllianceLevel, Kingdom.Shared.Capital.CapitalRules.FoundingCostAllianceFunds),
                alliance.Read(a => (a.Level, a.Funds)));
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }
    }

    /// <summary>Runs the host example as its own process in a dev check mode, its test account <paramref name="user"/>; its exit code and what it printed.</summary>
    private static (int ExitCode, string Output, string Errors) RunCheck(ClientSession s, string work, string user, params string[] mode)
    {
        string hostDll = typeof(ClientHostApp).Assembly.Location;
        // Dropping the .dll extension names the executable beside the host's assembly. Both
        // streams are redirected so the test can read them.
        var psi = new ProcessStartInfo(Path.ChangeExtension(hostDll, null)) { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("--server");
        psi.ArgumentList.Add(s.ServerUrl);
        foreach (var arg in mode) psi.ArgumentList.Add(arg);
        // The host's user data, including the screenshots, goes into the work folder, which is
        // deleted afterwards.
        psi.Environment["XDG_DATA_HOME"] = work;
        // The check mode reads its account name and password from these environment variables.
        psi.Environment["KINGDOM_TEST_USER"] = user;
        psi.Environment["KINGDOM_TEST_PASS"] = "pw1";
        using var host = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting, so a full pipe cannot block the
        // child while the test waits for it to exit.
        var output = host.StandardOutput.ReadToEndAsync();
        var errors = host.StandardError.ReadToEndAsync();
        // Allows the process 60 seconds to quit; after that the test fails.
        Assert.True(host.WaitForExit(60_000), "the check mode did not quit");
        return (host.ExitCode, output.Result, errors.Result);
    }
}
