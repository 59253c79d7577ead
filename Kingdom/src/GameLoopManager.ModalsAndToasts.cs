/*
 * Gathers admin actions, number and time formatting, the resource and admin-menu HUD refresh, UI
 * hit-testing, a short-lived action toast and tutorial overlay wiring for the game loop manager.
 * Admin actions call the network client, report the outcome in the admin status line, and on
 * success pull fresh game state through HandleStateReceived. IsModalMenuOpen and IsMouseOverUI are
 * the queries that tell input code whether a click belongs to a panel or to the world. The toast
 * is built lazily on the CanvasLayer, placed below the HUD, and hidden by a token-guarded timer.
 * Tutorial state comes from the player record, drives the overlay, and feeds the input and camera
 * locks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Tutorial;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Fire-and-forget handler: yellow status while the request runs, then green or salmon
    /// depending on the server result. Only a successful call triggers a full state fetch, so
    /// finished marches reach the client without waiting for the next regular update.
    /// </summary>
    private async void AdminCompleteMarches()
    {
        SetAdminStatus("Completing all player marches instantly...", Colors.Yellow);
        var result = await NetworkClient.Instance.AdminCompleteMarchesAsync();
        SetAdminStatus(result.Message, result.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {result.Message}");
        if (result.Success)
        {
            // A null fetch result is ignored and the previous state stays on screen.
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }

    /// <summary>
    /// Same status and logging pattern as the march command, but it also changes the local slots
    /// before the server state arrives.
    /// </summary>
    private async void AdminResetCity()
    {
        SetAdminStatus("Resetting all buildings to Level 1...", Colors.Yellow);
        var result = await NetworkClient.Instance.AdminResetCityAsync();
        SetAdminStatus(result.Message, result.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {result.Message}");
        if (result.Success)
        {
            // Instantly reset client side buildings locally to ensure UI sync
            foreach (var slot in _slots)
            {
                // Empty slots have BuildingId 0 and are skipped. BuildingData may still be null on
                // an occupied slot; then only the display is refreshed.
                if (slot.BuildingId != 0)
                {
                    slot.BuildingData?.InstantSetLevel(1);
                    slot.UpdateDisplay();
                }
            }
            RefreshPanel();
            UpdateAdminMenuDisplay();

            // The fetched server state is applied after the local reset, so it has the last word
            // if the two disagree.
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }

    /// <summary>
    /// Every amount defaults to 0, so callers pass only the resources they want to grant. Unlike
    /// the other admin actions, it fetches no game state afterwards; only the status line and log
    /// show the result.
    /// </summary>
    private async void AdminGiveAllianceResources(long funds = 0, long food = 0, long wood = 0, long stone = 0, long iron = 0, long xp = 0, long honor = 0, bool refillDonations = false)
    {
        SetAdminStatus("Granting Alliance resources...", Colors.Yellow);
        var result = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(funds, food, wood, stone, iron, xp, honor, refillDonations);
        SetAdminStatus(result.Message, result.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {result.Message}");
    }

    /// <summary>
    /// Thresholds are checked from largest down. 2,500,000,000 gives "2.5B" and 1,500,000 gives
    /// "1.5M". 123,456 gives "123.5K", with one decimal only. Anything under 100,000, such as
    /// 45,000, is printed in full with group separators from the current culture.
    /// </summary>
    public static string FormatMetric(double value)
    {
        if (value >= 1000000000d) return $"{value / 1000000000d:0.##}B";
        if (value >= 1000000d) return $"{value / 1000000d:0.##}M";
        // The K tier starts at 100,000 rather than 1,000, so five-digit values keep every digit.
        if (value >= 100000d) return $"{value / 1000d:0.#}K";
        return value.ToString("N0");
    }

    /// <summary>
    /// Shows at most two units, dropping the smaller one when it is zero. For example, 3725 gives
    /// "1h 2m", 7200 gives "2h", 90061 gives "1d 1h", 125 gives "2m 5s". Negative input takes the
    /// first branch and is clamped to "0s".
    /// </summary>
    public static string FormatDuration(int totalSeconds)
    {
        if (totalSeconds < 60) return $"{Math.Max(0, totalSeconds)}s";
        var days = totalSeconds / 86400;
        var hours = (totalSeconds % 86400) / 3600;
        var mins = (totalSeconds % 3600) / 60;
        var secs = totalSeconds % 60;
        if (days > 0) return hours > 0 ? $"{days}d {hours}h" : $"{days}d";
        if (hours > 0) return mins > 0 ? $"{hours}h {mins}m" : $"{hours}h";
        return secs > 0 ? $"{mins}m {secs}s" : $"{mins}m";
    }

    /// <summary>
    /// Returns the highest level of the given building type across both the last server state and
    /// the local slots, whichever is higher. The local slots count because an admin reset or other
    /// local change can update them before the next state arrives. Returns 0 when no building of
    /// that type exists anywhere.
    /// </summary>
    private int GetHighestPlayerBuildingLevel(BuildingType type)
    {
        var highest = 0;
        if (_lastGameState?.Buildings != null)
        {
            foreach (var building in _lastGameState.Buildings)
            {
                if (building.Type == type && building.Level > highest)
                    highest = building.Level;
            }
        }
        foreach (var slot in _slots)
        {
            if (slot == null || slot.BuildingId == 0 || slot.BuildingData == null) continue;
            if (slot.BuildingData.Type == type && slot.BuildingData.Level > highest)
                highest = slot.BuildingData.Level;
        }
        return highest;
    }

    /// <summary>
    /// Every label is optional and is updated only if it exists. The short form comes from
    /// FormatMetric, and the tooltip shows the exact figure. The troops tooltip lists each unit
    /// type and the scout level.
    /// </summary>
    private void UpdateUI()
    {
        if (_foodLabel != null)
        {
            _foodLabel.Text = "🌾 " + FormatMetric(Food);
            _foodLabel.TooltipText = $"Food: {Food:N0}";
        }
        if (_woodLabel != null)
        {
            _woodLabel.Text = "🪵 " + FormatMetric(Wood);
            _woodLabel.TooltipText = $"Wood: {Wood:N0}";
        }
        if (_stoneLabel != null)
        {
            _stoneLabel.Text = "🪨 " + FormatMetric(Stone);
            _stoneLabel.TooltipText = $"Stone: {Stone:N0}";
        }
        if (_ironLabel != null)
        {
            _ironLabel.Text = "⛏️ " + FormatMetric(Iron);
            _ironLabel.TooltipText = $"Iron: {Iron:N0}";
        }
        if (_goldLabel != null)
        {
            _goldLabel.Text = "🪙 " + FormatMetric(Gold);
            _goldLabel.TooltipText = $"Gold: {Gold:N0}";
        }
        if (_diamondLabel != null)
        {
            _diamondLabel.Text = "💎 " + FormatMetric(Diamonds);
            _diamondLabel.TooltipText = $"Diamonds: {Diamonds:N0}";
        }
        if (_troopsLabel != null)
        {
            _troopsLabel.Text = $"⚔️ Troops: {FormatMetric(AvailableTroops)}";
            _troopsLabel.TooltipText = $"Available Troops: {AvailableTroops:N0}\n🏹 Bowmen: {BowmenCount:N0}\n🐎 Cavalry: {CavalryCount:N0}\n🛡️ Knights: {KnightsCount:N0}\n🔱 Spearmen: {SpearmenCount:N0}\n✨ Mages: {MagesCount:N0}\n🕵️ Scouts: {ScoutsCount:N0} (Lv.{ScoutLevel}) — Gathers intel on enemies. Cannot fight.";
        }

        // - If the client isn't authenticated yet, don't pop the Admin Menu.
        // - Only allow admin UI when permissions say so.
        if (_rerollTerrainBtn != null)
            _rerollTerrainBtn.Visible = NetworkClient.Instance.HasPermission("CanRerollTerrain");

        // The menu needs an authenticated session plus either the Admin role (case-insensitive) or
        // an "Admin" or "*" permission. Losing any of these on a later refresh hides the button.
        var canUseAdminMenu = NetworkClient.Instance.IsAuthenticated
            && (string.Equals(NetworkClient.Instance.Role, "Admin", StringComparison.OrdinalIgnoreCase)
                || NetworkClient.Instance.HasPermission("Admin")
                || NetworkClient.Instance.HasPermission("*"));

        if (_adminMenuBtn != null)
            _adminMenuBtn.Visible = canUseAdminMenu;

        // An already open admin panel is closed when access is lost, so it cannot stay usable
        // after the button disappears.
        if (!canUseAdminMenu && _adminMenuPanel != null && _adminMenuPanel.Visible)
            _adminMenuPanel.Visible = false;
    }

    /// <summary>
    /// Public form that counts every modal, including the building selection UI.
    /// </summary>
    public bool IsModalMenuOpen() => IsModalMenuOpen(ignoreBuildingSelectionUi: false);

    /// <summary>
    /// Order matters: a visible wall defense panel always counts as modal, and a visible wall
    /// builder HUD then forces false even if other panels are open. When ignoreBuildingSelectionUi
    /// is true, the upgrade panel, admin menu and capital building modal are not counted, so
    /// building selection can continue while they are shown. The summon panel also counts while
    /// only one of its sub-modals is visible.
    /// </summary>
    private bool IsModalMenuOpen(bool ignoreBuildingSelectionUi)
    {
        if (_wallDefensePanel != null && _wallDefensePanel.Visible) return true;
        if (_wallBuilderHud != null && _wallBuilderHud.Visible) return false;
        return (_gameGuidePanel != null && _gameGuidePanel.Visible) ||
               (_cityDefensesPanel != null && _cityDefensesPanel.Visible) ||
               (!ignoreBuildingSelectionUi && _upgradePanel != null && _upgradePanel.Visible) ||
               (_moveConfirmPanel != null && _moveConfirmPanel.Visible) ||
               (_battleReportPanel != null && _battleReportPanel.Visible) ||
               (_wallModalPanel != null && _wallModalPanel.Visible) ||
               (_loginPanel != null && _loginPanel.Visible) ||
               (_nodeActionPanel != null && _nodeActionPanel.Visible) ||
               (!ignoreBuildingSelectionUi && _adminMenuPanel != null && _adminMenuPanel.Visible) ||
               (_systemDropdownPanel != null && _systemDropdownPanel.Visible) ||
               (_rosterPanel != null && _rosterPanel.Visible) ||
               (_heroDetailPanel != null && _heroDetailPanel.Visible) ||
               (_wallDefensePanel != null && _wallDefensePanel.Visible) ||
               (_summonPanel != null && (_summonPanel.Visible || _summonPanel.IsAnySubModalVisible)) ||
               (_campPreviewPanel != null && _campPreviewPanel.Visible) ||
               (_battleReportListPanel != null && _battleReportListPanel.Visible) ||
               (_battleReportDetailPanel != null && _battleReportDetailPanel.Visible) ||
               (_staminaRefillPanel != null && _staminaRefillPanel.Visible) ||
               (_allianceHubPanel != null && _allianceHubPanel.Visible) ||
               (_questBoardPanel != null && _questBoardPanel.Visible) ||
               (_feedbackPanel != null && _feedbackPanel.Visible) ||
               (_urgentDispatchesPopup != null && _urgentDispatchesPopup.Visible) ||
               (_mapLegendPanel != null && _mapLegendPanel.Visible) ||
               (_buildMenuPanel != null && _buildMenuPanel.Visible) ||
               (!ignoreBuildingSelectionUi && _capitalBuildingModal != null && _capitalBuildingModal.Visible) ||
               (_clientUpdateModal != null && _clientUpdateModal.Visible) ||
               (_updateCheckModal != null && _updateCheckModal.Visible) ||
               (_aboutModalPanel != null && _aboutModalPanel.Visible);
    }

    /// <summary>
    /// Default form that treats the tutorial's blocking areas as UI.
    /// </summary>
    public bool IsMouseOverUI()
        => IsMouseOverUI(includeTutorialBlockers: true);

    /// <summary>
    /// Returns true as soon as the mouse lies inside a visible panel's global rectangle; otherwise
    /// the point is free for world input. With includeTutorialBlockers false, only the tutorial
    /// dialogue or offer area counts, not the rest of its blocking region. Panels that are hidden
    /// or not yet created are skipped.
    /// </summary>
    public bool IsMouseOverUI(bool includeTutorialBlockers)
    {
        var mousePos = GetViewport().GetMousePosition();
        if (_tutorialOverlay != null &&
            (includeTutorialBlockers
                ? _tutorialOverlay.IsPointerBlocked(mousePos)
                : _tutorialOverlay.ContainsDialogueOrOfferPoint(mousePos)))
        {
            return true;
        }

        if (_buildMenuPanel != null && _buildMenuPanel.Visible)
        {
            if (_buildMenuPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }
        if (_urgentDispatchesPopup != null && _urgentDispatchesPopup.Visible)
        {
            if (_urgentDispatchesPopup.GetGlobalRect().HasPoint(mousePos)) return true;
        }
        if (_capitalTopBanner != null && _capitalTopBanner.Visible)
        {
            if (_capitalTopBanner.GetGlobalRect().HasPoint(mousePos)) return true;
        }
        if (_capitalBuildingModal != null && _capitalBuildingModal.Visible)
        {
            if (_capitalBuildingModal.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_chatPanel != null && _chatPanel.Visible)
        {
            if (_chatPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_allianceHubPanel != null && _allianceHubPanel.Visible)
        {
            if (_allianceHubPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_questBoardPanel != null && _questBoardPanel.Visible)
        {
            if (_questBoardPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_feedbackPanel != null && _feedbackPanel.Visible)
        {
            if (_feedbackPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_mapLegendPanel != null && _mapLegendPanel.Visible)
        {
            if (_mapLegendPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_adminMenuPanel != null && _adminMenuPanel.Visible)
        {
            if (_adminMenuPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_systemDropdownPanel != null && _systemDropdownPanel.Visible)
        {
            if (_systemDropdownPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_rosterPanel != null && _rosterPanel.Visible)
        {
            if (_rosterPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_heroDetailPanel != null && _heroDetailPanel.Visible)
        {
            if (_heroDetailPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_wallDefensePanel != null && _wallDefensePanel.Visible)
        {
            if (_wallDefensePanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        // The summon panel does its own hit test, which can take its sub-modals into account as
        // well as its main rectangle.
        if (_summonPanel != null && _summonPanel.ContainsScreenPoint(mousePos))
        {
            return true;
        }

        if (_campPreviewPanel != null && _campPreviewPanel.Visible)
        {
            if (_campPreviewPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_battleReportListPanel != null && _battleReportListPanel.Visible)
        {
            if (_battleReportListPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }
        if (_battleReportDetailPanel != null && _battleReportDetailPanel.Visible)
        {
            if (_battleReportDetailPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_staminaRefillPanel != null && _staminaRefillPanel.Visible)
        {
            if (_staminaRefillPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_campReturnToastPanel != null && _campReturnToastPanel.Visible)
        {
            if (_campReturnToastPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_clientUpdateModal != null && _clientUpdateModal.Visible)
        {
            if (_clientUpdateModal.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_updateCheckModal != null && _updateCheckModal.Visible)
        {
            if (_updateCheckModal.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        if (_wallBuilderHud != null && _wallBuilderHud.Visible)
        {
            if (_wallBuilderHud.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        // The fixed HUD bars are looked up by node path on every call rather than cached, so a
        // missing node simply fails the check.
        var rightActionBar = GetNodeOrNull<Control>("CanvasLayer/RightActionBar");
        if (rightActionBar != null && rightActionBar.Visible)
        {
            if (rightActionBar.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        var hud = GetNodeOrNull<Control>("CanvasLayer/HUD");
        if (hud != null && hud.Visible)
        {
            if (hud.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        var bottomBar = GetNodeOrNull<Control>("CanvasLayer/BottomBar");
        if (bottomBar != null && bottomBar.Visible)
        {
            if (bottomBar.GetGlobalRect().HasPoint(mousePos)) return true;
        }

        return false;
    }

    // Action toast layout in pixels, and how long a toast stays up.
    private const float ActionToastMaxWidth = 520f;
    private const float ActionToastSideMargin = 12f;
    /// <summary>
    /// Top offset used when the HUD is hidden or has no height yet.
    /// </summary>
    private const float ActionToastFallbackTop = 60f;
    private const double ActionToastDurationSeconds = 4.0;

    /// <summary>
    /// Blank or whitespace messages are ignored entirely, including the log. isError defaults to
    /// true, so callers must pass false to get the green style.
    /// </summary>
    public void ShowActionToast(string message, bool isError = true)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Keep a copy so short-lived UI disappearances can still be investigated.
        Log(message);

        EnsureActionToast();
        // EnsureActionToast can fail when no CanvasLayer exists; the message is then only logged.
        if (_actionToastPanel == null || _actionToastLabel == null) return;
        _actionToastPanel.AddThemeStyleboxOverride("panel", isError ? _actionToastErrorStyle : _actionToastSuccessStyle);
        _actionToastLabel.Text = message;
        _actionToastPanel.Visible = true;
        _actionToastPanel.MoveToFront();
        // Positions once at once and again at the end of the frame, so the panel is placed again
        // after the new text has been laid out.
        RepositionActionToast();
        CallDeferred(nameof(RepositionActionToast));

        // Each toast takes a new token. A timer started by an earlier toast sees a different token
        // and does nothing, so a new message always stays for the full four seconds.
        var token = ++_actionToastToken;
        _ = HideActionToastAfterDelayAsync(token);
    }

    /// <summary>
    /// Builds the toast only once, or again if the previous panel has been freed. Both styles share
    /// the same border, corner and margin values and differ only in color. Mouse filter Ignore on
    /// the panel and the label lets clicks pass through to whatever lies beneath the toast.
    /// </summary>
    private void EnsureActionToast()
    {
        if (_actionToastPanel != null && GodotObject.IsInstanceValid(_actionToastPanel)) return;
        var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer == null) return;

        _actionToastErrorStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.26f, 0.08f, 0.08f, 0.94f),
            BorderColor = new Color(0.92f, 0.34f, 0.34f, 0.95f),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 14,
            ContentMarginRight = 14,
            ContentMarginTop = 9,
            ContentMarginBottom = 9
        };

        _actionToastSuccessStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.24f, 0.13f, 0.94f),
            BorderColor = new Color(0.32f, 0.86f, 0.48f, 0.95f),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 14,
            ContentMarginRight = 14,
            ContentMarginTop = 9,
            ContentMarginBottom = 9
        };

        _actionToastPanel = new PanelContainer
        {
            Name = "ActionToastPanel",
            Visible = false,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 100
        };
        _actionToastPanel.AddThemeStyleboxOverride("panel", _actionToastErrorStyle);

        _actionToastLabel = new Label
        {
            Name = "ActionToastLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _actionToastLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.97f, 0.95f));
        _actionToastLabel.AddThemeFontSizeOverride("font_size", 14);

        _actionToastPanel.AddChild(_actionToastLabel);
        canvasLayer.AddChild(_actionToastPanel);

        // The flag keeps viewport resizes from subscribing the repositioning handler twice when
        // the panel is rebuilt.
        if (!_actionToastResizeHooked)
        {
            var viewport = GetViewport();
            if (viewport != null)
            {
                viewport.SizeChanged += RepositionActionToast;
                _actionToastResizeHooked = true;
            }
        }
    }

    /// <summary>
    /// Returns early when the panel is missing, freed or hidden, so resize events while no toast
    /// shows do nothing.
    /// </summary>
    private void RepositionActionToast()
    {
        if (_actionToastPanel == null || !GodotObject.IsInstanceValid(_actionToastPanel)) return;
        if (!_actionToastPanel.Visible) return;

        var viewport = GetViewport();
        if (viewport == null) return;

        var viewportSize = viewport.GetVisibleRect().Size;
        // Width is the viewport width minus 24, capped at 520 and never below 200. At 1920 it is
        // 520. At 400 it is 376, with a minimum width of 320.
        var maxWidth = Mathf.Max(200f, Mathf.Min(ActionToastMaxWidth, viewportSize.X - 24f));
        _actionToastPanel.CustomMinimumSize = new Vector2(Mathf.Min(320f, maxWidth), 0f);
        _actionToastPanel.Size = new Vector2(maxWidth, 0f);
        // ResetSize shrinks the panel to its content's minimum size. The check below caps the
        // width if the content would still be wider than the limit.
        _actionToastPanel.ResetSize();

        var size = _actionToastPanel.Size;
        if (size.X > maxWidth)
        {
            size.X = maxWidth;
            _actionToastPanel.Size = new Vector2(maxWidth, size.Y);
        }

        // The toast sits 8 pixels below the HUD's bottom edge when the HUD is visible and has
        // positive height; otherwise it uses the fixed fallback top.
        var preferredTop = ActionToastFallbackTop;
        var hud = GetNodeOrNull<Control>("CanvasLayer/HUD");
        if (hud != null && hud.IsVisibleInTree())
        {
            var hudBottom = hud.Position.Y + hud.Size.Y;
            if (hudBottom > 0f)
            {
                preferredTop = hudBottom + 8f;
            }
        }

        // Centers horizontally within 12-pixel side margins. With a 1280-wide viewport and a
        // 520-wide toast, x is (1280 − 520) / 2 = 380, inside the range 12 to 748. The Max keeps
        // the upper bound at least as large as the lower bound on narrow screens.
        var posX = Mathf.Clamp((viewportSize.X - size.X) * 0.5f, ActionToastSideMargin, Mathf.Max(ActionToastSideMargin, viewportSize.X - size.X - ActionToastSideMargin));
        var maxTop = Mathf.Max(ActionToastSideMargin, viewportSize.Y - size.Y - ActionToastSideMargin);
        // Keeps the toast's bottom at least 12 pixels above the viewport's lower edge.
        var posY = Mathf.Clamp(preferredTop, ActionToastSideMargin, maxTop);
        _actionToastPanel.Position = new Vector2(posX, posY);
    }

    /// <summary>
    /// Waits on a scene tree timer, then hides the panel only if no newer toast has replaced the
    /// token in the meantime.
    /// </summary>
    private async Task HideActionToastAfterDelayAsync(int token)
    {
        var tree = GetTree();
        if (tree == null) return;

        await ToSignal(tree.CreateTimer(ActionToastDurationSeconds), SceneTreeTimer.SignalName.Timeout);
        if (token != _actionToastToken) return;
        if (_actionToastPanel != null && GodotObject.IsInstanceValid(_actionToastPanel))
            _actionToastPanel.Visible = false;
    }

    /// <summary>
    /// Input is locked while the tutorial offer is shown, or while a step is visible during an
    /// in-progress tutorial. A skipped or completed tutorial never locks input.
    /// </summary>
    public bool IsTutorialInputLocked
        => _tutorialOverlay != null
           && (_tutorialOverlay.IsOfferVisible
               || (_tutorialState == TutorialState.InProgress && _tutorialOverlay.IsStepVisible));

    /// <summary>
    /// The offer always locks the camera. During a step, the step definition decides through
    /// AllowCameraPan. An unknown step id locks the camera.
    /// </summary>
    public bool IsTutorialCameraLocked
    {
        get
        {
            if (!IsTutorialInputLocked) return false;
            if (_tutorialOverlay != null && _tutorialOverlay.IsOfferVisible) return true;
            var def = TutorialSteps.GetById(_tutorialStepId);
            return !(def?.AllowCameraPan ?? false);
        }
    }

    // ── Tutorial: runtime UI ─────────────────────────────────────
    private void SetupTutorial()
    {
        // Calling it again does nothing, so state updates can call it safely. Declining the offer
        // and confirming a skip go to the same handler.
        if (_tutorialOverlay != null) return;
        _tutorialOverlay = new TutorialOverlay { Name = "TutorialOverlay" };
        AddChild(_tutorialOverlay);
        _tutorialOverlay.ResolveTarget = ResolveTutorialTarget;
        _tutorialOverlay.OnProcessTick = TickTutorialGuards;
        _tutorialOverlay.NextPressed += OnTutorialNextPressed;
        _tutorialOverlay.SkipConfirmed += OnTutorialSkipConfirmed;
        _tutorialOverlay.StartPressed += OnTutorialStartPressed;
        _tutorialOverlay.OfferSkipPressed += OnTutorialSkipConfirmed;
    }

    // ── Tutorial: movement guard ─────────────────────────────────
    private void TickTutorialGuards()
    {
        // Runs on each overlay process tick and right after a step is shown. Any building move in
        // progress while input is locked is cancelled.
        if (IsTutorialInputLocked && _movingSlot != null)
        {
            OnMoveCanceled();
            Log("Finish or skip the tutorial to move buildings.");
        }
    }

    // ── Tutorial: state application ──────────────────────────────
    private void ApplyTutorialFromState(PlayerDto? player)
    {
        // Copies the server's tutorial state and step into local fields, then updates the overlay.
        // A null player leaves everything unchanged.
        if (player == null) return;
        _tutorialSessionActive = true;
        _tutorialState = player.TutorialState;
        _tutorialStepId = player.TutorialStep;

        if (_tutorialOverlay == null) SetupTutorial();

        // The offer is scheduled once per manager, and only for the first-login state. The flag is
        // never cleared here, so later state updates do not queue it again.
        if (_firstLoginStateReceived && _tutorialState == TutorialState.NotOffered)
        {
            if (!_tutorialOfferScheduled)
            {
                _tutorialOfferScheduled = true;
                _ = ScheduleTutorialOfferAsync();
            }
        }
        else if (_tutorialState == TutorialState.InProgress)
        {
            ShowCurrentTutorialStep();
        }
        else if (_tutorialState == TutorialState.Completed)
        {
            _displayedTutorialStepId = null;
            _tutorialPhaseKey = null;
            _tutorialOverlay?.HideAll();
        }
        else if (_tutorialState == TutorialState.Skipped && _tutorialOverlay != null
                 && _tutorialOverlay.IsStepVisible)
        {
            _displayedTutorialStepId = null;
            _tutorialPhaseKey = null;
            _tutorialOverlay.HideAll();
        }

        // Runs for every state, after the current frame's work.
        CallDeferred(nameof(TryAutoAdvanceTutorial));
    }

    private async Task ShowTutorialOfferWhenReadyAsync()
    {
        // Wait a frame so HandleFirstLoginCapital (capital view + command center UI)
        // has run before the overlay dims the screen.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _tutorialOverlay?.ShowOffer();
    }

    private void ShowCurrentTutorialStep()
    {
        if (_tutorialOverlay == null) return;
        // An unknown or missing step id falls back to the first step, and the stored id is changed
        // to match.
        var def = TutorialSteps.GetById(_tutorialStepId) ?? TutorialSteps.First;
        _tutorialStepId = def.Id;
        // Returns early when the same step is already visible, so repeated state updates do not
        // reset the phase or camp focus.
        if (_tutorialOverlay.IsStepVisible
            && string.Equals(_displayedTutorialStepId, def.Id, StringComparison.Ordinal)) return;
        var index = TutorialSteps.Index(def.Id);
        // Shows 1-based numbering: an index of 2 displays as step 3 of the total. An id not found
        // in the list shows as step 1.
        var stepNumber = index >= 0 ? index + 1 : 1;
        _displayedTutorialStepId = def.Id;
        _tutorialPhaseKey = null;
        _tutorialCampAutoFocused = false;
        _tutorialOverlay.LockEnabled = true;
        _tutorialOverlay.AllowCameraPan = def.AllowCameraPan;
        _tutorialOverlay.ShowStep(def, stepNumber, TutorialSteps.All.Count);
        TickTutorialGuards();
    }

    // Collapse any lingering blocking UI once we are inside a select sub-phase so the
    // framed building and its Upgrade/Action button are always clearly visible.
    private void UpdateTutorialPhase(string phaseKey, BuildingType? keepPanelType = null)
    {
        // A repeated phase key does nothing, so the overlay is not notified again and panels are
        // not closed on every tick. Only keys ending in ".select" close panels, keeping those of
        // keepPanelType open.
        if (string.Equals(_tutorialPhaseKey, phaseKey, StringComparison.Ordinal)) return;
        _tutorialPhaseKey = phaseKey;
        _tutorialOverlay?.OnTargetPhaseChanged();
        if (phaseKey.EndsWith(".select", StringComparison.Ordinal))
            CloseTutorialBlockingPanels(keepPanelType);
    }
}
