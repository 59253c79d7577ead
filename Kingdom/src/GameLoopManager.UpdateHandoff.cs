/*
 * Builds and drives the overlay and update UI owned by the game loop node: panels created on first
 * use that toggle open and closed, the login-corner buttons, an offline banner and two update
 * modals. A server demand for a client update enters HandleClientUpdateRequired, which either
 * starts the handoff at once or shows a countdown modal ticked by a one-second timer. When the
 * countdown ends or the player presses Update now, PerformGracefulUpdateHandoffAsync logs out any
 * signed-in session and TriggerClientUpdateHandoff passes control to the launcher, showing an
 * update-required screen if that fails. The _clientUpdateHandoffInProgress flag is shared by these
 * paths and the background re-check timers to block re-entry. SetupContentStreamingUi must run
 * first, since it creates the modals, labels and timers the other methods read.
 */
using Godot;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using Kingdom;
using Kingdom.Client.Content;
using Kingdom.Client.UI;

/// <summary>
/// GameLoopManager handles the client-side web API call, login flow, and transitions to the city scene.
/// </summary>
public partial class GameLoopManager : Node
{
    /// <summary>
    /// Pushes current GameSettings into the menu checkboxes and every map visual that depends on
    /// palette or relation colours, so one settings change repaints all of them.
    /// </summary>
    private void HandleGraphicsSettingsChanged()
    {
        // SetPressedNoSignal changes the box without emitting toggled, so listeners on these
        // checkboxes are not fired by a value that already came from GameSettings; the inequality
        // test skips boxes that already match, and the null test covers a menu that has not been
        // built.
        if (_menuColorblindCheck != null && _menuColorblindCheck.ButtonPressed != GameSettings.ColorblindPalette)
            _menuColorblindCheck.SetPressedNoSignal(GameSettings.ColorblindPalette);
        if (_menuReduceEffectsCheck != null && _menuReduceEffectsCheck.ButtonPressed != GameSettings.ReduceEffects)
            _menuReduceEffectsCheck.SetPressedNoSignal(GameSettings.ReduceEffects);
        if (_menuAutoReinforceOptOutCheck != null && _menuAutoReinforceOptOutCheck.ButtonPressed != GameSettings.AutoReinforceOptOut)
            _menuAutoReinforceOptOutCheck.SetPressedNoSignal(GameSettings.AutoReinforceOptOut);

        // World node buttons cache relation colours, so they must be told to recompute them after
        // a palette change.
        RefreshAllWorldNodeRelationVisuals();

        // Refresh both flag types on all existing castles
        foreach (var slot in _slots)
            slot.RefreshCastleAllianceFlag();

        // The renderer and the 3D terrain may not exist in the current view, so each is touched
        // only through a null-conditional call.
        _worldMapRenderer?.QueueRedraw();
        _worldMapTerrain3D?.RefreshBatchedFlagColors();
        RebuildMapLegendContent();   // keep the tray legend in sync
    }

    private void RefreshAllWorldNodeRelationVisuals()
    {
        // Without a nodes container there are no world node buttons to refresh, so the method does
        // nothing.
        if (_nodesContainer == null) return;
        // GetChildren(false) leaves out internal children; any child that is not a WorldNodeButton
        // is skipped.
        foreach (var node in _nodesContainer.GetChildren(false))
        {
            if (node is WorldNodeButton wnb)
                wnb.RefreshRelationVisuals();
        }
    }

    /// <summary>Ensure the alliance hub panel exists.</summary>
    private void SetupAllianceHubPanel()
    {
        // Needs a child named "CanvasLayer"; if it is missing the panel stays null and the Open
        // method returns silently, and an existing panel is never recreated, so repeated calls are
        // harmless.
        var canvasLayer = GetNodeOrNull<Godot.CanvasLayer>("CanvasLayer");
        if (canvasLayer == null || _allianceHubPanel != null) return;
        _allianceHubPanel = new AllianceHubPanel();
        canvasLayer.AddChild(_allianceHubPanel);
    }

    /// <param name="initialTab">
    /// Optional section to land on when opening. Without an argument an open hub is toggled off.
    /// </param>
    public void OpenAllianceHub(string initialTab = null)
    {
        // Creates the hub on first use; the second null test covers a scene with no canvas layer,
        // where creation failed.
        if (_allianceHubPanel == null) SetupAllianceHubPanel();
        if (_allianceHubPanel == null) return;
        // Only a call with no tab toggles the hub off; passing a tab name while it is open keeps
        // it open and moves it to that tab through Open.
        if (_allianceHubPanel.Visible && string.IsNullOrEmpty(initialTab))
        {
            _allianceHubPanel.Visible = false;
            return;
        }
        _allianceHubPanel.Open(initialTab);
    }

    /// <summary>Ensure the quest board panel exists.</summary>
    private void SetupQuestBoardPanel()
    {
        var canvasLayer = GetNodeOrNull<Godot.CanvasLayer>("CanvasLayer");
        if (canvasLayer == null || _questBoardPanel != null) return;
        _questBoardPanel = new QuestBoardPanel();
        canvasLayer.AddChild(_questBoardPanel);
    }

    /// <summary>Opens (or toggles off) the on-demand quest board / objectives tracker.</summary>
    public void OpenQuestBoard()
    {
        // Same lazy creation as the alliance hub, but this panel has no tab argument, so a second
        // call always hides an open board.
        if (_questBoardPanel == null) SetupQuestBoardPanel();
        if (_questBoardPanel == null) return;
        if (_questBoardPanel.Visible)
        {
            _questBoardPanel.Visible = false;
            return;
        }
        _questBoardPanel.Open();
    }

    /// <summary>Beta feedback / bug report panel. Auto-attaches a context provider so reports submitted from
    /// inside the game bake in the current view, coords and city without the player typing them.</summary>
    private void SetupFeedbackPanel()
    {
        var canvasLayer = GetNodeOrNull<Godot.CanvasLayer>("CanvasLayer");
        if (canvasLayer == null || _feedbackPanel != null) return;
        // The context provider is a lambda, so it reads the view and camera each time it is
        // invoked rather than when the panel is built.
        _feedbackPanel = new FeedbackPanel
        {
            ContextProvider = () =>
            {
                // The capital check comes first, so a capital view is reported as "capital" even
                // if the world-map flag is also set.
                var view = IsInCapitalView ? "capital" : IsWorldMapView ? "world" : "city";
                // Map coordinates are reported only in the world view outside the capital and with
                // a camera present; otherwise both are null. A camera at (1234.6, -20.4) gives
                // mapX 1235 and mapY -20.
                int? mapX = !IsInCapitalView && IsWorldMapView && Camera2D != null ? Mathf.RoundToInt(Camera2D.GlobalPosition.X) : (int?)null;
                int? mapY = !IsInCapitalView && IsWorldMapView && Camera2D != null ? Mathf.RoundToInt(Camera2D.GlobalPosition.Y) : (int?)null;
                // The player's city coordinate is always included, rounded to whole numbers the
                // same way.
                int cityX = Mathf.RoundToInt(PlayerCityCoord.X), cityY = Mathf.RoundToInt(PlayerCityCoord.Y);
                return new FeedbackContext(view, mapX, mapY, cityX, cityY);
            },
            Toast = ShowActionToast,
        };
        canvasLayer.AddChild(_feedbackPanel);
    }

    /// <summary>Toggles the beta feedback panel.</summary>
    public void OpenFeedback()
    {
        if (_feedbackPanel == null) SetupFeedbackPanel();
        if (_feedbackPanel == null) return;
        if (_feedbackPanel.Visible) { _feedbackPanel.Visible = false; return; }
        // The panel receives the visible viewport size at open time so it can fit the current
        // window.
        _feedbackPanel.Open(GetViewport().GetVisibleRect().Size);
    }

    /// <summary>
    /// Creates the login-time and update UI on the shared canvas layer, layered by ZIndex: corner
    /// buttons and banner at 35, content update screen at 40, about modal at 45, update modals at
    /// 55.
    /// </summary>
    private void SetupContentStreamingUi()
    {
        var canvasLayer = GetNodeOrNull<Godot.CanvasLayer>("CanvasLayer");
        if (canvasLayer == null) return;

        _aboutModalPanel = new AboutModalPanel();
        canvasLayer.AddChild(_aboutModalPanel);
        _aboutModalPanel.ZIndex = 45;

        _contentUpdateScreen = new ContentUpdateScreen();
        canvasLayer.AddChild(_contentUpdateScreen);
        _contentUpdateScreen.ZIndex = 40;
        _contentUpdateScreen.Visible = false;
        // Play now only hides the screen; the login flow behind it is not blocked by this handler.
        _contentUpdateScreen.OnPlayNowRequested += () =>
        {
            // Content is ready — hide the screen and let the normal login flow proceed.
            _contentUpdateScreen.Visible = false;
        };
        // Cancel restores the login panel, backdrop and check-updates button, then recomputes
        // whether the version corner should show.
        _contentUpdateScreen.OnCancelRequested += () =>
        {
            _contentUpdateScreen.Visible = false;
            if (_loginPanel != null) _loginPanel.Visible = true;
            if (_loginBackdrop != null) _loginBackdrop.Visible = true;
            if (_loginCheckUpdatesBtn != null) _loginCheckUpdatesBtn.Visible = true;
            UpdateLoginVersionCornerVisibility();
        };

        // The version text is a fixed initial string; pressing the button opens the about modal.
        _loginVersionBtn = new Button
        {
            Name = "LoginVersionCornerButton",
            Text = "Client v1.2.9 · Server v1.2.9 · Content 0",
            TooltipText = "Content is the data/art pack set; it updates at launch without reinstalling the app.",
            Flat = true,
            ZIndex = 35,
        };
        // Styled identically to the check-updates button so the two read as one corner group.
        _loginVersionBtn.AddThemeFontSizeOverride("font_size", 12);
        _loginVersionBtn.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.9f, 0.85f));
        _loginVersionBtn.AddThemeColorOverride("font_hover_color", new Color(1f, 0.9f, 0.5f, 1f));
        _loginVersionBtn.Pressed += ShowAboutModal;
        canvasLayer.AddChild(_loginVersionBtn);

        _loginCheckUpdatesBtn = new Button
        {
            Name = "LoginCheckUpdatesButton",
            Text = "🔄 Check for updates",
            Flat = true,
            Alignment = HorizontalAlignment.Right,
            ZIndex = 35,
        };
        _loginCheckUpdatesBtn.AddThemeFontSizeOverride("font_size", 12);
        _loginCheckUpdatesBtn.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.9f, 0.85f));
        _loginCheckUpdatesBtn.AddThemeColorOverride("font_hover_color", new Color(1f, 0.9f, 0.5f, 1f));
        _loginCheckUpdatesBtn.Pressed += OnLoginCheckUpdatesPressed;
        canvasLayer.AddChild(_loginCheckUpdatesBtn);

        // Pin version / check-updates to their corner.
        PositionLoginVersionCorner();
        UpdateLoginVersionCornerVisibility();

        // Connection lost banner.
        _offlineBanner = new PanelContainer
        {
            Name = "OfflineBanner",
            Visible = false,
            ZIndex = 35,
            CustomMinimumSize = new Vector2(360, 36),
        };
        var bannerBg = new StyleBoxFlat
        {
            BgColor = new Color(0.18f, 0.12f, 0.06f, 0.95f),
            BorderColor = new Color(0.9f, 0.65f, 0.2f, 1f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
        };
        // The left margin reuses ActionToastSideMargin so banner text lines up with action toasts.
        bannerBg.ContentMarginLeft = ActionToastSideMargin;
        bannerBg.ContentMarginRight = 8;
        bannerBg.ContentMarginTop = 4;
        bannerBg.ContentMarginBottom = 4;
        _offlineBanner.AddThemeStyleboxOverride("panel", bannerBg);
        var bannerRow = new HBoxContainer();
        bannerRow.AddThemeConstantOverride("separation", 8);
        _offlineBannerLabel = new Label
        {
            Text = "",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = "",
        };
        _offlineBannerLabel.AddThemeFontSizeOverride("font_size", 12);
        _offlineBannerLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.4f, 1f));
        bannerRow.AddChild(_offlineBannerLabel);
        // The dismiss button only hides the banner; the label text is left as it was.
        var dismissBtn = new Button { Text = "✕", Flat = true };
        dismissBtn.CustomMinimumSize = new Vector2(24, 24);
        dismissBtn.Pressed += () => _offlineBanner.Visible = false;
        bannerRow.AddChild(dismissBtn);
        _offlineBanner.AddChild(bannerRow);
        // TopWide anchors plus 380-pixel insets on both sides keep the banner centred at any
        // width; a 1920-wide viewport gives a 1160-pixel banner, 36 pixels tall from y 10 to 46,
        // matching its minimum height.
        _offlineBanner.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        _offlineBanner.OffsetLeft = 380;
        _offlineBanner.OffsetRight = -380;
        _offlineBanner.OffsetTop = 10;
        _offlineBanner.OffsetBottom = 46;
        canvasLayer.AddChild(_offlineBanner);

        // Both update modals share this canvas layer at ZIndex 55, above every other control
        // created here.
        SetupClientUpdateModal(canvasLayer);
        SetupUpdateCheckModal(canvasLayer);
    }

    /// <summary>Reads an option's value from the command line / user-args ("--name value" or "--name=value").</summary>
    private static string ExtractCmdlineOption(string optionName)
    {
        // Engine arguments come before user arguments (those after "--"), so on a duplicate the
        // engine argument is found first.
        var all = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(OS.GetCmdlineArgs(), OS.GetCmdlineUserArgs()));
        for (int i = 0; i < all.Length; i++)
        {
            var a = all[i];
            // Handles "--name value": the name must match case-insensitively and have a following
            // argument; a name in the last slot is not matched here and scanning continues.
            if (string.Equals(a, optionName, StringComparison.OrdinalIgnoreCase) && i + 1 < all.Length)
                return all[i + 1];
            // Handles "--name=value": the name and "=" are removed and surrounding double quotes
            // trimmed, so --opt="abc" yields abc.
            if (a.StartsWith(optionName + "=", StringComparison.OrdinalIgnoreCase))
                return a.Substring(optionName.Length + 1).Trim('"');
        }
        // A null result means the option appeared in neither form.
        return null;
    }

    private void SetupClientUpdateModal(CanvasLayer canvas)
    {
        // Server-forced update modal; it starts hidden and is shown and centred by
        // HandleClientUpdateRequired.
        _clientUpdateModal = new PanelContainer
        {
            Name = "ClientUpdateRequiredModal",
            Visible = false,
            ClipContents = true,
            ZIndex = 55,
            CustomMinimumSize = new Vector2(460, 175),
        };
        var modalBg = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.10f, 0.16f, 0.98f),
            BorderColor = new Color(0.95f, 0.72f, 0.25f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
        };
        modalBg.ContentMarginLeft = 20;
        modalBg.ContentMarginRight = 20;
        modalBg.ContentMarginTop = 18;
        modalBg.ContentMarginBottom = 18;
        _clientUpdateModal.AddThemeStyleboxOverride("panel", modalBg);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);

        var title = new Label
        {
            Text = "🛡\uFE0F Required Client Update",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        title.AddThemeFontSizeOverride("font_size", 18);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.4f, 1f));
        box.AddChild(title);

        // This placeholder text is replaced by UpdateClientUpdateCountdownLabel before the modal
        // is first shown.
        _clientUpdateCountdownLabel = new Label
        {
            Text = "A required update is available. Rich Kingdoms will restart to update in 05:00.",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _clientUpdateCountdownLabel.AddThemeFontSizeOverride("font_size", 14);
        _clientUpdateCountdownLabel.AddThemeColorOverride("font_color", new Color(0.92f, 0.94f, 0.98f, 1f));
        box.AddChild(_clientUpdateCountdownLabel);

        _clientUpdateNowBtn = new Button
        {
            Text = "Update now",
            CustomMinimumSize = new Vector2(180, 38),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        // The handoff task is started and discarded; errors from its logout step are caught inside
        // it, and its flag stops a double start if the countdown also ends.
        _clientUpdateNowBtn.Pressed += () =>
        {
            _ = PerformGracefulUpdateHandoffAsync(_clientUpdateTargetBuild);
        };
        box.AddChild(_clientUpdateNowBtn);

        _clientUpdateModal.AddChild(box);
        canvas.AddChild(_clientUpdateModal);

        // A repeating one-second tick for the countdown, added under this node rather than the
        // canvas; it is started only by HandleClientUpdateRequired.
        _clientUpdateTimer = new Godot.Timer
        {
            WaitTime = 1.0,
            OneShot = false,
        };
        _clientUpdateTimer.Timeout += OnClientUpdateCountdownTick;
        AddChild(_clientUpdateTimer);
    }

    /// <summary>Position the countdown modal centered on the viewport.</summary>
    private void CenterClientUpdateModal()
    {
        if (_clientUpdateModal == null) return;
        var viewportSize = GetViewport().GetVisibleRect().Size;
        // Width is the viewport minus 48 pixels, held between 320 and 500. An 800-wide viewport
        // gives 500 and x = 150; a 300-wide one still gets 320.
        float modalW = Math.Min(500f, Math.Max(320f, viewportSize.X - 48f));
        float modalH = 185f;
        // Anchors are reset to top-left so the explicit Position and Size below are not
        // reinterpreted by earlier anchoring.
        _clientUpdateModal.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
        _clientUpdateModal.Position = new Vector2((viewportSize.X - modalW) * 0.5f, (viewportSize.Y - modalH) * 0.5f);
        _clientUpdateModal.Size = new Vector2(modalW, modalH);
    }

    /// <summary>Hand off to the launcher and quit the running game.</summary>
    private void TriggerClientUpdateHandoff(int targetBuild, int minBuild, string serverUrl)
    {
        // A positive targetBuild wins; otherwise minBuild is used, so targetBuild 0 and minBuild
        // 130 give 130.
        int updateTarget = targetBuild > 0 ? targetBuild : minBuild;

        if (_contentUpdateScreen != null)
        {
            // The handoff status is shown before the attempt, since a successful handoff quits the
            // game.
            _contentUpdateScreen.ShowLauncherHandoffStatus(updateTarget);
        }

        // HandOffToLauncherAndQuit returns false when the handoff cannot happen; only then is the
        // update-required screen shown.
        if (!ClientUpdateHandoff.HandOffToLauncherAndQuit(GetTree(), updateTarget, serverUrl))
        {
            // Could not hand off to the launcher: show the update-required screen instead.
            if (_contentUpdateScreen != null)
            {
                _contentUpdateScreen.Visible = true;
                // That screen prefers a positive minBuild and otherwise uses the handoff target.
                _contentUpdateScreen.ShowUpdateRequiredScreen(minBuild > 0 ? minBuild : updateTarget, 121, null);
            }
        }
    }

    /// <summary>Called when server sends client update required message.</summary>
    private void HandleClientUpdateRequired(int minBuild, int graceSeconds)
    {
        // Once a handoff has begun, further update demands from the server are ignored.
        if (_clientUpdateHandoffInProgress) return;
        // A non-positive minBuild falls back to a fixed build number.
        _clientUpdateTargetBuild = minBuild > 0 ? minBuild : 122;

        // A zero or negative grace period skips the countdown and hands off immediately.
        if (graceSeconds <= 0)
        {
            _ = PerformGracefulUpdateHandoffAsync(_clientUpdateTargetBuild);
            return;
        }

        // The label is filled before the modal is shown so the placeholder never appears; a repeat
        // demand during a countdown resets the remaining time.
        _clientUpdateRemainingSeconds = graceSeconds;
        UpdateClientUpdateCountdownLabel();
        if (_clientUpdateModal != null)
        {
            _clientUpdateModal.Visible = true;
            CenterClientUpdateModal();
        }
        // Start(-1.0) uses the timer's one-second WaitTime and restarts a timer that is already
        // running.
        _clientUpdateTimer?.Start(-1.0);
    }

    /// <summary>Timer tick to decrement local countdown.</summary>
    private void OnClientUpdateCountdownTick()
    {
        // Decrements before testing, so a grace of 3 shows 00:03, then 00:02 and 00:01, and the
        // third tick hands off.
        _clientUpdateRemainingSeconds--;
        if (_clientUpdateRemainingSeconds <= 0)
        {
            _clientUpdateTimer?.Stop();
            _ = PerformGracefulUpdateHandoffAsync(_clientUpdateTargetBuild);
            return;
        }
        UpdateClientUpdateCountdownLabel();
    }

    private void UpdateClientUpdateCountdownLabel()
    {
        if (_clientUpdateCountdownLabel == null) return;
        // Negative values are clamped to zero; 125 seconds renders as 02:05.
        int s = Math.Max(0, _clientUpdateRemainingSeconds);
        int m = s / 60;
        int sec = s % 60;
        _clientUpdateCountdownLabel.Text = $"A required update is available. Rich Kingdoms will restart to update in {m:D2}:{sec:D2}.";
    }

    /// <summary>Gracefully secure fortifications, log out, then hand off to the launcher.</summary>
    private async Task PerformGracefulUpdateHandoffAsync(int targetBuild)
    {
        // The flag is set before the first await, so a second caller such as the button and a
        // final tick together returns at once; nothing here clears it.
        if (_clientUpdateHandoffInProgress) return;
        _clientUpdateHandoffInProgress = true;

        // Stopping the timer and hiding the modal keep the countdown from firing again during
        // logout.
        _clientUpdateTimer?.Stop();
        if (_clientUpdateModal != null) _clientUpdateModal.Visible = false;

        // The server URL is captured before logout and disconnect, falling back to the selected
        // server when there is no client or its URL is null.
        string serverUrl = NetworkClient.Instance?.ServerUrl ?? GetSelectedServerUrl();

        try
        {
            // Only a signed-in session is logged out; otherwise the method goes straight to the
            // launcher handoff.
            if (NetworkClient.Instance != null && NetworkClient.Instance.IsAuthenticated)
            {
                Log($"Required update active: securing city gates (2x defense) before restarting to update...");
                // Logout is awaited before the disconnect so the session is closed before the
                // login screen is shown.
                await NetworkClient.Instance.LogoutAsync();
                DisconnectToLoginScreen("🛡\uFE0F Gates secured! Restarting to install required update...");

                if (_playerInfoLabel != null)
                {
                    _playerInfoLabel.Text = $"👑 Updating...";
                }
            }
        }
        catch (Exception ex)
        {
            // A failed logout is only logged; the handoff below still runs.
            GD.PrintErr($"[GameLoopManager] Error during graceful logout before update: {ex.Message}");
        }

        // The same build is passed as both target and minimum, so the fallback screen shows this
        // build too.
        TriggerClientUpdateHandoff(targetBuild, targetBuild, serverUrl);
    }

    /// <summary>
    /// Build the update-check modal and the background re-check timer. The server-forced modal is separate.
    /// </summary>
    private void SetupUpdateCheckModal(CanvasLayer canvas)
    {
        // Player-initiated update check modal, separate from the forced one but styled and layered
        // the same.
        _updateCheckModal = new PanelContainer
        {
            Name = "UpdateCheckModal",
            Visible = false,
            ClipContents = true,
            ZIndex = 55,
            CustomMinimumSize = new Vector2(460, 175),
        };
        var modalBg = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.10f, 0.16f, 0.98f),
            BorderColor = new Color(0.95f, 0.72f, 0.25f, 1f),
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
        };
        modalBg.ContentMarginLeft = 20; modalBg.ContentMarginRight = 20;
        modalBg.ContentMarginTop = 18; modalBg.ContentMarginBottom = 18;
        _updateCheckModal.AddThemeStyleboxOverride("panel", modalBg);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);

        _updateCheckTitle = new Label
        {
            Text = "🔄 Check for Updates",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _updateCheckTitle.AddThemeFontSizeOverride("font_size", 18);
        _updateCheckTitle.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.4f, 1f));
        box.AddChild(_updateCheckTitle);

        _updateCheckMessage = new Label
        {
            Text = "Checking for updates…",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _updateCheckMessage.AddThemeFontSizeOverride("font_size", 14);
        _updateCheckMessage.AddThemeColorOverride("font_color", new Color(0.92f, 0.94f, 0.98f, 1f));
        box.AddChild(_updateCheckMessage);

        var buttonRow = new Godot.HBoxContainer
        {
            Alignment = Godot.BoxContainer.AlignmentMode.Center,
        };
        buttonRow.AddThemeConstantOverride("separation", 12);

        _updateCheckPrimaryBtn = new Button
        {
            Text = "OK",
            CustomMinimumSize = new Vector2(150, 38),
            Visible = false,
        };
        // The buttons call whichever actions ShowUpdateCheckModalState stored last; a null action
        // makes the press do nothing.
        _updateCheckPrimaryBtn.Pressed += () => _updateCheckPrimaryAction?.Invoke();
        buttonRow.AddChild(_updateCheckPrimaryBtn);

        _updateCheckSecondaryBtn = new Button
        {
            Text = "Later",
            CustomMinimumSize = new Vector2(150, 38),
            Visible = false,
        };
        _updateCheckSecondaryBtn.Pressed += () => _updateCheckSecondaryAction?.Invoke();
        buttonRow.AddChild(_updateCheckSecondaryBtn);

        box.AddChild(buttonRow);
        _updateCheckModal.AddChild(box);
        canvas.AddChild(_updateCheckModal);

        // Background re-check every ~30 min while signed in, so the ☰ update notice stays fresh.
        _updateBackgroundTimer = new Godot.Timer
        {
            WaitTime = 1800.0,
            OneShot = false,
        };
        _updateBackgroundTimer.Timeout += () =>
        {
            // Each tick checks only while signed in and no handoff has begun, passing false to
            // RunInGameUpdateCheckAsync.
            if (NetworkClient.Instance?.IsAuthenticated == true && !_clientUpdateHandoffInProgress)
                _ = RunInGameUpdateCheckAsync(false);
        };
        AddChild(_updateBackgroundTimer);
    }

    /// <summary>Position the update modal centered on the viewport (like the forced client-update modal).</summary>
    private void CenterUpdateCheckModal()
    {
        if (_updateCheckModal == null) return;
        var viewportSize = GetViewport().GetVisibleRect().Size;
        float modalW = Math.Min(500f, Math.Max(320f, viewportSize.X - 48f));
        // Unlike the forced modal, height grows to the content's minimum size, never below 185
        // pixels, so long messages fit.
        float modalH = Math.Max(185f, _updateCheckModal.GetCombinedMinimumSize().Y);
        _updateCheckModal.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
        _updateCheckModal.Position = new Vector2(
            (viewportSize.X - modalW) * 0.5f,
            (viewportSize.Y - modalH) * 0.5f);
        _updateCheckModal.Size = new Vector2(modalW, modalH);
    }

    /// <summary>
    /// Set the modal content/buttons and show it.
    /// A null or empty button text hides that button.
    /// </summary>
    private void ShowUpdateCheckModalState(
        string title,
        string message,
        string primaryText = null,
        Action onPrimary = null,
        string secondaryText = null,
        Action onSecondary = null)
    {
        // Does nothing until SetupUpdateCheckModal has built the modal.
        if (_updateCheckModal == null) return;

        if (_updateCheckTitle != null) _updateCheckTitle.Text = title;
        if (_updateCheckMessage != null) _updateCheckMessage.Text = message;

        // Actions are replaced on every call, even when their button stays hidden, so passing null
        // clears a callback left from an earlier state.
        _updateCheckPrimaryAction = onPrimary;
        if (_updateCheckPrimaryBtn != null)
        {
            // The button shows only with non-empty text; ("Title", "Msg", "OK", close) shows just
            // the primary button.
            bool showPrimary = !string.IsNullOrEmpty(primaryText);
            _updateCheckPrimaryBtn.Visible = showPrimary;
            if (showPrimary) _updateCheckPrimaryBtn.Text = primaryText;
        }

        _updateCheckSecondaryAction = onSecondary;
        if (_updateCheckSecondaryBtn != null)
        {
            bool showSecondary = !string.IsNullOrEmpty(secondaryText);
            _updateCheckSecondaryBtn.Visible = showSecondary;
            if (showSecondary) _updateCheckSecondaryBtn.Text = secondaryText;
        }

        // Centring runs after the content is set so the height reflects the new message.
        _updateCheckModal.Visible = true;
        CenterUpdateCheckModal();
    }

    /// <summary>Reflect a pending optional update (or none) in the ☰ button and its menu label.</summary>
    private void SetUpdateBadge(int? build)
    {
        // Null means no pending optional update; the stored value is kept for other code to read.
        _pendingOptionalUpdateBuild = build;
        if (_systemMenuBtn != null)
        {
            // A small marker separates an update notice from a plain menu affordance.
            _systemMenuBtn.Text = build.HasValue ? "☰•" : "☰";
            // Gold text marks a pending update; the pale colour is the normal menu state.
            _systemMenuBtn.AddThemeColorOverride("font_color", build.HasValue
                ? new Color(1f, 0.85f, 0.4f, 1f)
                : new Color(0.9f, 0.95f, 1f, 1f));
            _systemMenuBtn.TooltipText = build.HasValue
                ? $"Update {build.Value} available"
                : "Menu";
        }

        if (_menuCheckUpdatesBtn != null)
        {
            _menuCheckUpdatesBtn.Text = build.HasValue
                ? $"⬆\uFE0F Update {build.Value} available"
                : "🔄 Check for Updates";
        }

        // If the dropdown is open, reposition it.
        if (_systemDropdownPanel != null && _systemDropdownPanel.Visible)
            PositionSystemDropdown();
    }

    private void StartBackgroundUpdateChecks()
    {
        // Start(-1.0) runs the 1800-second repeating timer and restarts it if it is already
        // running.
        _updateBackgroundTimer?.Start(-1.0);
        // First re-check soon after login.
        GetTree().CreateTimer(60.0).Timeout += () =>
        {
            if (NetworkClient.Instance?.IsAuthenticated == true && !_clientUpdateHandoffInProgress)
                _ = RunInGameUpdateCheckAsync(false);
        };
    }
}
