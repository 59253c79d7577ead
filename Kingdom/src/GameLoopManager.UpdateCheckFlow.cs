/*
 * Handles client update checks (from the login screen and in game), the launch content sync, the
 * version-corner labels, and the wall-layer display and repair actions. Both update-check paths
 * follow the same sequence on ClientUpdateCheck: test CanCheckNow, call MarkStarted, await
 * RunAsync, call MarkCompleted in a finally block, then switch on the outcome to update the UI or
 * start an update handoff. On the login screen, _loginCheckGeneration and
 * _loginAvailableUpdateBuild decide what delayed timers may reset and what the next button press
 * does. UpdateVersionCorner caches the last known server and content versions that the About modal
 * and the sync path rely on. The content sync retries in a loop until content is current, a client
 * update is required, or the player gives up.
 */
using Godot;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using Kingdom.Client.Content;
using Kingdom.Shared;
using Kingdom.Shared.Versioning;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Login-screen button handler with two roles: if an earlier check found an update, the press
    /// starts the handoff; otherwise it runs a new check.
    /// </summary>
    private async void OnLoginCheckUpdatesPressed()
    {
        if (_loginCheckUpdatesBtn == null) return;

        // _loginAvailableUpdateBuild is set only by the Available branch below, so this press acts
        // as "Update now" and passes the remembered build as both the target and the minimum
        // build.
        if (_loginAvailableUpdateBuild.HasValue)
        {
            int targetBuild = _loginAvailableUpdateBuild.Value;
            string server = GetSelectedServerUrl();
            // Without the launcher the handoff cannot run, so the hint explains instead; the
            // remembered build stays set, so the next press lands here again.
            if (!ClientUpdateHandoff.LauncherAvailable)
            {
                if (_loginUpdateHintLabel != null)
                {
                    _loginUpdateHintLabel.Text = "Updater not found. Install the latest version from the download page.";
                    _loginUpdateHintLabel.Visible = true;
                }
                Log("[UpdateCheck] Updater not found. Install the latest version from the download page.");
                GD.Print("[UpdateCheck] Updater not found. Install the latest version from the download page.");
                return;
            }
            TriggerClientUpdateHandoff(targetBuild, targetBuild, server);
            return;
        }

        // Throttled press: only the button text changes, and the generation is not bumped, so
        // timers from the previous check still apply.
        if (!ClientUpdateCheck.CanCheckNow)
        {
            _loginCheckUpdatesBtn.Text = "Checked just now";
            return;
        }

        // The login screen's chosen server is pushed to NetworkClient before checking. A
        // transport-security rejection shows its player-facing message and returns before any
        // check state, generation or button state is touched.
        var serverUrl = GetSelectedServerUrl();
        try
        {
            NetworkClient.Instance.SetServerUrl(serverUrl);
        }
        catch (ContentTransportSecurityException ex)
        {
            if (_loginUpdateHintLabel != null)
            {
                _loginUpdateHintLabel.Text = ex.PlayerFacingMessage;
                _loginUpdateHintLabel.Visible = true;
            }
            return;
        }

        // Each check takes a new generation number, and the timers below act only if it is still
        // current. Example: check 1 sets gen=1 and schedules a 10s reset; if check 2 starts 5s
        // later, gen becomes 2 and check 1's timer does nothing.
        int gen = ++_loginCheckGeneration;
        // MarkStarted and the MarkCompleted in finally stay paired even if RunAsync throws; an
        // exception then leaves this method before any of the UI updates below.
        ClientUpdateCheck.MarkStarted();

        _loginCheckUpdatesBtn.Disabled = true;
        _loginCheckUpdatesBtn.Text = "Checking…";

        ClientUpdateCheck.Result result;
        try
        {
            result = await ClientUpdateCheck.RunAsync();
        }
        finally
        {
            ClientUpdateCheck.MarkCompleted();
        }

        // NoRelease is treated exactly like UpToDate.
        switch (result.Outcome)
        {
            case ClientUpdateCheck.Outcome.UpToDate:
            case ClientUpdateCheck.Outcome.NoRelease:
                if (_loginUpdateHintLabel != null)
                {
                    _loginUpdateHintLabel.Text = "✅ You're up to date (build 121)";
                    _loginUpdateHintLabel.Visible = true;
                }
                break;

            case ClientUpdateCheck.Outcome.Available:
            {
                // Optional suffixes: the version goes in parentheses only when non-blank, and the
                // size appears only when EstimatedDownloadBytes has a positive value. Example:
                // LatestBuild 130, Version "1.3", no size gives "⬆️ Update 130 (1.3) available".
                string ver = string.IsNullOrWhiteSpace(result.Version)
                    ? ""
                    : " (" + result.Version + ")";
                string size = result.EstimatedDownloadBytes is > 0
                    ? " · about " + ClientReleaseRules.FormatBytes(result.EstimatedDownloadBytes.Value)
                    : "";
                if (_loginUpdateHintLabel != null)
                {
                    _loginUpdateHintLabel.Text = $"⬆️ Update {result.LatestBuild}{ver} available{size}";
                    _loginUpdateHintLabel.Visible = true;
                }

                // Storing the build switches the button into its "Update now" role handled at the
                // top of this method; the return below skips the shared "Checked just now" tail,
                // so the offer text stays.
                _loginAvailableUpdateBuild = result.LatestBuild;
                _loginCheckUpdatesBtn.Text = $"⬆️ Update now ({result.LatestBuild})";
                _loginCheckUpdatesBtn.Disabled = false;

                // After 30 seconds, if no newer check has started, the offer expires: the
                // remembered build is cleared and the button goes back to a plain check.
                GetTree().CreateTimer(30.0).Timeout += () =>
                {
                    if (_loginCheckGeneration == gen && _loginCheckUpdatesBtn != null)
                    {
                        _loginAvailableUpdateBuild = null;
                        _loginCheckUpdatesBtn.Text = "🔄 Check for updates";
                        _loginCheckUpdatesBtn.Disabled = false;
                    }
                };
                return;
            }

            case ClientUpdateCheck.Outcome.Required:
            {
                // Prefers LatestBuild when it is positive and otherwise falls back to MinBuild,
                // e.g. LatestBuild 0 and MinBuild 125 give 125; the in-game path below prefers
                // MinBuild instead.
                int targetBuild = result.LatestBuild > 0 ? result.LatestBuild : result.MinBuild;
                TriggerClientUpdateHandoff(targetBuild, result.MinBuild, serverUrl);
                return;
            }

            case ClientUpdateCheck.Outcome.Failed:
            default:
            {
                // A blank or whitespace FailureReason is shown and logged as UNKNOWN.
                string reason = string.IsNullOrWhiteSpace(result.FailureReason)
                    ? "UNKNOWN"
                    : result.FailureReason;
                if (_loginUpdateHintLabel != null)
                {
                    _loginUpdateHintLabel.Text = "⚠️ Couldn't check for updates (" + reason + ")";
                    _loginUpdateHintLabel.Visible = true;
                }
                Log("[UpdateCheck] Couldn't check for updates from login screen (" + reason + ").");
                GD.Print("[UpdateCheck] Couldn't check for updates from login screen (" + reason + ").");
                break;
            }
        }

        // Shared tail for the up-to-date and failure cases: the button stays disabled, and 10
        // seconds later it is re-enabled only if no newer check started and no update offer is
        // pending.
        _loginCheckUpdatesBtn.Text = "Checked just now";
        GetTree().CreateTimer(10.0).Timeout += () =>
        {
            if (_loginCheckGeneration == gen
                && _loginCheckUpdatesBtn != null
                && !_loginAvailableUpdateBuild.HasValue)
            {
                _loginCheckUpdatesBtn.Text = "🔄 Check for updates";
                _loginCheckUpdatesBtn.Disabled = false;
            }
        };
    }

    /// <summary>Runs update check from the in-game modal or a background timer after local login.</summary>
    private async Task RunInGameUpdateCheckAsync(bool manual)
    {
        // A throttled background run returns silently; a manual run tells the player to wait and
        // offers only an OK button that closes the modal.
        if (!ClientUpdateCheck.CanCheckNow)
        {
            if (manual)
            {
                ShowUpdateCheckModalState(
                    "🔄 Check for Updates",
                    "Checked just now. Please wait a few seconds before checking again.",
                    "OK",
                    () => {
                        if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                    });
            }
            return;
        }

        // There is no generation counter here, so each state shown replaces the modal's content in
        // place. The "Checking" state passes null button text and a null action.
        ClientUpdateCheck.MarkStarted();
        if (manual)
        {
            ShowUpdateCheckModalState(
                "🔄 Check for Updates",
                "Checking for updates…",
                null,
                null);
        }

        ClientUpdateCheck.Result result;
        try
        {
            result = await ClientUpdateCheck.RunAsync();
        }
        finally
        {
            ClientUpdateCheck.MarkCompleted();
        }

        switch (result.Outcome)
        {
            case ClientUpdateCheck.Outcome.UpToDate:
            case ClientUpdateCheck.Outcome.NoRelease:
                // The badge is updated for both background and manual runs; only manual runs show
                // a result modal.
                SetUpdateBadge(null);
                if (manual)
                {
                    ShowUpdateCheckModalState(
                        "🔄 Check for Updates",
                        "✅ You're up to date (build 121)",
                        "OK",
                        () => {
                            if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                        });
                }
                break;

            case ClientUpdateCheck.Outcome.Available:
            {
                // The badge carries LatestBuild even when the run is a silent background one.
                SetUpdateBadge(result.LatestBuild);
                if (manual)
                {
                    string ver = string.IsNullOrWhiteSpace(result.Version)
                        ? ""
                        : " (" + result.Version + ")";
                    string size = result.EstimatedDownloadBytes is > 0
                        ? " · about " + ClientReleaseRules.FormatBytes(result.EstimatedDownloadBytes.Value)
                        : "";
                    ShowUpdateCheckModalState(
                        "⬆️ Update available",
                        $"Build {result.LatestBuild}{ver} is ready{size}. " +
                        "Rich Kingdoms will secure your city (log off) and restart to install it.",
                        "Update now",
                        () => {
                            // The launcher is checked when "Update now" is clicked, not when the
                            // check finishes; if it is missing, the modal switches to an
                            // explanation instead of closing.
                            if (!ClientUpdateHandoff.LauncherAvailable)
                            {
                                Log("[UpdateCheck] Updater not found. Install the latest version from the download page.");
                                GD.Print("[UpdateCheck] Updater not found. Install the latest version from the download page.");
                                ShowUpdateCheckModalState(
                                    "⬆️ Update available",
                                    "Updater not found. Install the latest version from the download page.",
                                    "OK",
                                    () => {
                                        if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                                    });
                                return;
                            }
                            // The modal closes before the handoff starts; the returned task is
                            // discarded, so this click handler does not wait for the logoff and
                            // restart.
                            if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                            // Graceful handoff: secured logoff, then restart through the launcher.
                            _ = PerformGracefulUpdateHandoffAsync(result.LatestBuild);
                        },
                        "Later",
                        () => {
                            if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                        });
                }
                break;
            }

            case ClientUpdateCheck.Outcome.Required:
            {
                // A required update hides any open modal whether or not the run was manual, and
                // then hands over to HandleClientUpdateRequired with 300 as its second argument.
                if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                // Prefers MinBuild when it is positive and falls back to LatestBuild, e.g.
                // MinBuild 0 and LatestBuild 130 give 130.
                int targetBuild = result.MinBuild > 0 ? result.MinBuild : result.LatestBuild;
                HandleClientUpdateRequired(targetBuild, 300);
                break;
            }

            case ClientUpdateCheck.Outcome.Failed:
            default:
            {
                string reason = string.IsNullOrWhiteSpace(result.FailureReason)
                    ? "UNKNOWN"
                    : result.FailureReason;
                Log("[UpdateCheck] Couldn't check for updates (" + reason + ").");
                GD.Print("[UpdateCheck] Couldn't check for updates (" + reason + ").");
                if (manual)
                {
                    // Only these four codes get the restart/contact-support wording; every other
                    // reason, including UNKNOWN, gets the check-your-connection wording.
                    // Background failures are only logged.
                    bool securityRejected =
                        reason == "SIG_INVALID"
                        || reason == "KEY_UNTRUSTED"
                        || reason == "KEY_REVOKED"
                        || reason == "MANIFEST_INVALID";
                    string msg = securityRejected
                        ? "The update server sent a release this client couldn't verify ("
                          + reason + "). Please restart the game; if it persists, contact support."
                        : "Couldn't check for updates (" + reason + "). Check your connection and try again.";
                    ShowUpdateCheckModalState(
                        "⚠️ Couldn't check for updates",
                        msg,
                        "OK",
                        () => {
                            if (_updateCheckModal != null) _updateCheckModal.Visible = false;
                        });
                }
                break;
            }
        }
    }

    /// <summary>
    /// Anchors the version button and the update-check button to the bottom-right corner, with
    /// margins that keep them inside the display safe area.
    /// </summary>
    private void PositionLoginVersionCorner()
    {
        if (_loginVersionBtn == null) return;

        // -420px width so long version strings stay fully visible on screen.
        Vector2 vp = GetViewport().GetVisibleRect().Size;
        Rect2I safe = DisplayServer.GetDisplaySafeArea();
        // The bottom margin is the larger of ActionToastSideMargin and the strip below the safe
        // area plus 8px. The right margin is computed the same way with a 16px floor. Example:
        // viewport width 1920 and a safe area spanning 0..1880 give a right margin of 1920-1880+8
        // = 48.
        float bottomMargin = Mathf.Max(ActionToastSideMargin, vp.Y - (safe.Position.Y + safe.Size.Y) + 8.0f);
        float rightMargin = Mathf.Max(16.0f, vp.X - (safe.Position.X + safe.Size.X) + 8.0f);

        _loginVersionBtn.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _loginVersionBtn.OffsetLeft = -420.0f;
        _loginVersionBtn.OffsetRight = -rightMargin;
        // The version button is 34px tall and sits directly on the bottom margin.
        _loginVersionBtn.OffsetTop = -(bottomMargin + 34.0f);
        _loginVersionBtn.OffsetBottom = -bottomMargin;

        if (_loginCheckUpdatesBtn != null)
        {
            _loginCheckUpdatesBtn.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
            // The check button is 200px wide and 28px tall. Example: with bottomMargin 20, the
            // version button spans offsets -54..-20 and the check button spans -84..-56.
            _loginCheckUpdatesBtn.OffsetLeft = -(rightMargin + 200);
            _loginCheckUpdatesBtn.OffsetRight = -rightMargin;
            // Positioned above _loginVersionBtn with a 2px gap
            _loginCheckUpdatesBtn.OffsetTop = -(bottomMargin + 34.0f + 30.0f);
            _loginCheckUpdatesBtn.OffsetBottom = -(bottomMargin + 34.0f + 2.0f);
        }
    }

    /// <summary>
    /// Only the version button's visibility is set here; the check button's visibility is not
    /// changed by this method.
    /// </summary>
    private void UpdateLoginVersionCornerVisibility()
    {
        // The version corner is only shown while the login panel is visible.
        if (_loginVersionBtn != null)
        {
            // A missing login panel counts as hidden.
            _loginVersionBtn.Visible = _loginPanel != null && _loginPanel.Visible;
        }
    }

    /// <summary>
    /// Opens the About modal centered in the viewport, refreshing its
    /// version strings first.
    /// </summary>
    public void ShowAboutModal()
    {
        // Refresh the version strings on every open so the player never
        // sees a stale tag if version discovery hadn't yet completed when
        // the modal was constructed.
        UpdateVersionCorner(
            _lastKnownServerVersion,
            _lastKnownContentVersion);
        // If the About panel does not exist, opening is skipped, but the label refresh above has
        // still run.
        _aboutModalPanel?.OpenCentered(GetViewport().GetVisibleRect().Size);
    }

    /// <summary>
    /// Merges new values into the cache before rebuilding the labels. A blank server version, or a
    /// null or negative content version, keeps the previous value. Example: (null, 42) keeps the
    /// server version and sets content to 42, which is how the sync path calls it.
    /// </summary>
    public void UpdateVersionCorner(string serverVersion, int? contentManifestVersion)
    {
        if (!string.IsNullOrWhiteSpace(serverVersion)) _lastKnownServerVersion = serverVersion;
        if (contentManifestVersion.HasValue && contentManifestVersion.Value >= 0)
            _lastKnownContentVersion = contentManifestVersion.Value;

        // If nothing has been cached yet, the server part falls back to the literal string and the
        // content part falls back to 0.
        string finalServerVer = !string.IsNullOrWhiteSpace(_lastKnownServerVersion) ? _lastKnownServerVersion : "1.2.9";
        int finalContentVer = _lastKnownContentVersion ?? 0;
        // When a dev content override is active, a tag is appended to the corner label and the
        // flag is passed to the About modal.
        bool hasOverride = ContentPathResolver.HasDevOverrideActive();

        string cornerLabel = $"Client v1.2.9 · Server v{finalServerVer} · Content {finalContentVer}";
        if (hasOverride)
        {
            cornerLabel += " [DEV CONTENT OVERRIDE]";
        }
        if (_loginVersionBtn != null)
        {
            _loginVersionBtn.Text = cornerLabel;
        }

        // Push the latest values into the open (or yet-to-be-opened) About
        // modal so its version pills update live without requiring the
        // player to close and reopen it.
        _aboutModalPanel?.UpdateVersions(
            finalServerVer,
            finalContentVer,
            VersionInfo.ClientBuild,
            hasOverride);
    }

    /// <summary>
    /// Keeps the offline banner on the login panel hidden.
    /// </summary>
    public void ShowOfflineBanner(string bannerText)
    {
        // If the banner node is missing, this call does nothing.
        if (_offlineBanner != null)
        {
            _offlineBanner.Visible = false;
        }
    }


    // --- CONTENT SELF-UPDATE HELPERS ---

    /// <summary>
    /// Runs the in-game content sync session against the selected/configured server,
    /// updates UI progress, handles large-download prompts, and reports up-to-date
    /// or error state. Returns true when content is current.
    /// </summary>
    private async Task<bool> RunLaunchContentSyncAsync()
    {
        // Each pass is one sync attempt. The loop exits by returning true on success, or false
        // when a client update is required, when the player declines a retry, or on a cancellation
        // that is not a retry.
        while (true)
        {
            try
            {
                var server = GetSelectedServerUrl();
                // A blank selection keeps whatever URL NetworkClient already holds; the sync below
                // reads NetworkClient.Instance.ServerUrl, not this local value.
                if (!string.IsNullOrWhiteSpace(server))
                {
                    NetworkClient.Instance.SetServerUrl(server);
                }

                // Background fetch: update version labels while content sync runs.
                _ = Task.Run(async () =>
                {
                    // Runs on the thread pool without being awaited and is started again on every
                    // retry; CallDeferred moves the label update back to the main thread, where
                    // Godot nodes must be changed.
                    var health = await NetworkClient.Instance.GetHealthVersionAsync();
                    if (health != null)
                    {
                        Callable.From(() =>
                        {
                            UpdateVersionCorner(health.ServerVersion, health.ContentManifestVersion);
                        }).CallDeferred();
                    }
                });

                // Each attempt gets a fresh CancellationTokenSource, which is shared with the
                // update screen so its controls can cancel the running sync.
                _launchSyncCts = new CancellationTokenSource();
                _contentUpdateScreen.StartSyncSession(_launchSyncCts);

                var result = await ContentStreamingService.RunLaunchSyncAsync(
                    NetworkClient.Instance.ServerUrl,
                    confirmLargeDownloadAsync: _contentUpdateScreen.PromptLargeDownloadConfirmAsync,
                    cancellationToken: _launchSyncCts.Token);

                // The update-required case is checked before Succeeded; on this return the update
                // screen stays visible rather than being hidden.
                if (result.UpdateRequired)
                {
                    // Fail closed on a required binary client update: the client
                    // stays blocked until an updated binary is installed.
                    _contentUpdateScreen.ShowUpdateRequiredScreen(
                        result.RequiredClientBuild,
                        VersionInfo.ClientBuild,
                        result.BinaryUpdateLinks);
                    return false;
                }

                if (result.Succeeded)
                {
                    _contentUpdateScreen.NotifySyncCompleted(
                        result.InstalledPackIds, result.FailedSoftPackIds);

                    // Art-pack reload: invalidate cached art-pack textures and
                    // force every slot to re-apply art. Only fire when packs
                    // actually changed so idle launches don't cause visible flicker.
                    if (result.InstalledPackIds.Count > 0 ||
                        result.DeactivatedStalePackIds.Count > 0)
                    {
                        // Cached textures are invalidated before the slots reload, so the reload
                        // does not reuse cached art-pack textures; null slots are skipped.
                        ArtTextureResolver.InvalidateAll();
                        foreach (var slot in _slots)
                        {
                            slot?.ForceArtReload();
                        }
                    }

                    // Passing null keeps the cached server version and updates only the content
                    // manifest version.
                    UpdateVersionCorner(null, result.ManifestVersion);

                    // Hide screen on success
                    _contentUpdateScreen.Visible = false;
                    return true;
                }

                // Let the player decide whether to retry; never auto-exit the app.
                if (await _contentUpdateScreen.PromptErrorActionAsync(
                        result.ErrorCode ?? Kingdom.Shared.Content.ContentSecurityCode.TRANSPORT_ERROR,
                        result.ErrorMessage ?? "Content update could not be completed."))
                {
                    continue; // Re-try live.
                }

                // The player declined the retry. The prompt above falls back to TRANSPORT_ERROR
                // and a generic message when the result carries neither an error code nor a
                // message.
                _contentUpdateScreen.Visible = false;
                return false;
            }
            catch (OperationCanceledException)
            {
                // Retry pressed while the sync ran cancels it and keeps the screen up: run it again.
                if (_launchSyncCts.IsCancellationRequested && _contentUpdateScreen.Visible) continue;
                // Any other cancellation, for example one that fires after the screen was hidden,
                // ends the sync as not current.
                GD.Print("[GameLoopManager] Content launch sync cancelled by user.");
                _contentUpdateScreen.Visible = false;
                return false;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and that same raw message is shown to
                // the player as the error text in the retry prompt.
                GD.PrintErr($"[GameLoopManager] Unexpected error during launch content sync: {ex.Message}");
                // Show the error panel for unexpected exceptions too, so the player
                // has the same retry option as for a transport error.
                if (await _contentUpdateScreen.PromptErrorActionAsync(
                        Kingdom.Shared.Content.ContentSecurityCode.TRANSPORT_ERROR,
                        ex.Message))
                {
                    continue;
                }
                _contentUpdateScreen.Visible = false;
                return false;
            }
        }
    }



    /// <summary>
    /// Layer 0 is named "Castle Wall" and every other layer "Wall Layer N". The server's message is
    /// logged whether or not the repair succeeded.
    /// </summary>
    private async void RepairWall(int layer)
    {
        string layerName = layer == 0 ? "Castle Wall" : $"Wall Layer {layer}";
        Log($"🔨 Dispatching masons to repair {layerName}...");

        var response = await NetworkClient.Instance.RepairWallAsync(layer);
        Log(response.Message);

        if (response.Success)
        {
            // After a successful repair, the full game state is fetched again and applied, so the
            // HP labels refresh; a null state is ignored.
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }

    /// <summary>
    /// Returns early if the label is null; the button is optional and is only relabelled when
    /// present.
    /// </summary>
    private void UpdateWallLayerDisplay(Label label, Button btn, WallLayerDto layer, string layerTitle)
    {
        if (label == null) return;

        // An unbuilt layer shows a fixed 0 / 0 HP text, and its button offers to design the
        // perimeter instead of repairing it.
        if (!layer.IsBuilt)
        {
            label.Text = $"🛡️ Layer {layer.Layer} ({layerTitle}): 0 / 0 HP [❌ Not Built]\n• Status: Perimeter not constructed (Excluded from combat)\n• Click below to design this perimeter in the Wall Designer.";
            if (btn != null) btn.Text = "✏️ Design " + layerTitle;
        }
        else
        {
            // Duplicate building types are grouped and shown by display name, e.g. two of one type
            // and one of another give "A ×2, B"; an empty list gives "None".
            string builtNames = layer.Buildings.Count > 0
                ? string.Join(", ", layer.Buildings.GroupBy(t => t).Select(g => g.Count() > 1 ? $"{GameConstants.GetBuildingDisplayName(g.Key)} ×{g.Count()}" : GameConstants.GetBuildingDisplayName(g.Key)))
                : "None";
            string statusMark = layer.IsBreached ? "💥 BREACHED!" : "🛡️ Intact";
            // P0 renders the fraction as a whole percent, e.g. 0.25 becomes 25 percent; zero or a
            // negative penalty shows full efficiency.
            string penaltyMark = layer.PenaltyPercent > 0f ? $"-{layer.PenaltyPercent:P0} Delay (scales to 0% at 100% HP)" : "0% (Full Efficiency)";

            label.Text = $"🛡️ Layer {layer.Layer} ({layerTitle} - {layer.MaterialName} Lv. {layer.Level}): {layer.CurrentHealth:N0} / {layer.MaxHealth:N0} HP [{statusMark}]\n• 🚪 Gate Position: {layer.GatePosition}\n• Enclosed: {builtNames}\n• Active Delay Penalty: {penaltyMark}";

            if (btn != null)
            {
                // Any missing HP at all switches the button to the repair label; only a layer at
                // full HP offers management.
                if (layer.CurrentHealth < layer.MaxHealth)
                {
                    btn.Text = "🔨 Repair " + layerTitle + " (+2,000 HP)";
                }
                else
                {
                    btn.Text = $"⚙️ Manage Wall & Gate (Lv. {layer.Level})";
                }
            }
        }
    }

    /// <summary>
    /// Routes a wall button press: an unbuilt or unknown layer opens the designer, a layer at full
    /// HP opens the gate dialog, and a damaged layer sends a repair request.
    /// </summary>
    private void OnWallDefensesButtonClicked(int layer)
    {
        // If there are no defenses, no wall-layer list, or no matching layer, layerDto is null and
        // the designer branch runs.
        var layerDto = CurrentDefenses?.WallLayers?.Find(w => w.Layer == layer);
        if (layerDto == null || !layerDto.IsBuilt)
        {
            // Layer not built yet: hide the defenses panel and force-open the visual Wall Designer
            if (_cityDefensesPanel != null) _cityDefensesPanel.Visible = false;
            // The selected layer is set before entering build mode, so the designer receives the
            // layer that was clicked.
            if (_wallsManager != null) _wallsManager.SelectedLayer = layer;
            EnterWallBuildMode();
        }
        else if (layerDto.CurrentHealth >= layerDto.MaxHealth)
        {
            // Wall at 100% HP and already built: open the visual wall gate management dialog directly
            OpenWallManagementDialog(layer);
        }
        else
        {
            // Wall damaged: dispatch repair
            RepairWall(layer);
        }
    }
}
