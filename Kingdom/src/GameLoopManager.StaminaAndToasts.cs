/*
 * Builds and drives part of GameLoopManager's HUD: a stamina refill dialog, the stamina and threat
 * readouts, and two toasts near the top of the screen for returning camp marches and Dark Realm
 * incursions. Each Setup method creates its controls once under the "CanvasLayer" child node and
 * keeps them in fields. The shown Open and Show methods call Setup lazily, then fill in text and
 * visibility. Refill requests go through NetworkClient.Instance with a request id that is kept
 * across retries until a success clears it, and an in-flight flag blocks overlapping requests. The
 * stamina and threat displays read the latest values cached on NetworkClient.Instance and fall
 * back to defaults when none are present.
 */
using Godot;
using System;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;
using Kingdom.Client.World;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Builds the refill dialog: a header with a close button, an info label, the ration-pack and
    /// gem buttons, a hidden gem confirmation box, and a status label. Nothing is shown until
    /// OpenStaminaRefillModal sets the panel visible.
    /// </summary>
    private void SetupStaminaRefillModal()
    {
        var uiLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        // Without a CanvasLayer there is nowhere to attach the panel. If the panel already exists,
        // a second build would replace the fields with a duplicate dialog, so the method returns
        // instead.
        if (uiLayer == null || _staminaRefillPanel != null) return;

        _staminaRefillPanel = new Panel
        {
            Name = "StaminaRefillPanel",
            Visible = false,
            CustomMinimumSize = new Vector2(420, 260),
            ClipContents = true,
            ZIndex = 30
        };
        // The Center preset with offsets of ±210 and ±130 gives a 420×260 box centred on screen,
        // the same size as CustomMinimumSize.
        _staminaRefillPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        _staminaRefillPanel.OffsetLeft = -210;
        _staminaRefillPanel.OffsetRight = 210;
        _staminaRefillPanel.OffsetTop = -130;
        _staminaRefillPanel.OffsetBottom = 130;

        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.12f, 0.18f, 0.99f),
            BorderColor = new Color(0.35f, 0.85f, 0.55f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10
        };
        _staminaRefillPanel.AddThemeStyleboxOverride("panel", style);

        var content = new VBoxContainer();
        // Fills the panel, inset 16 px at the sides and 12 px at the top and bottom, so the
        // content clears the 2 px border and the rounded corners.
        content.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        content.OffsetLeft = 16;
        content.OffsetRight = -16;
        content.OffsetTop = 12;
        content.OffsetBottom = -12;
        content.AddThemeConstantOverride("separation", 8);
        _staminaRefillPanel.AddChild(content);

        var header = new HBoxContainer();
        var title = new Label
        {
            Text = "⚡ Refill Stamina",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Restore +50 Stamina using a Ration Pack or 50 Gems (up to 3 refills per day)."
        };
        title.AddThemeFontSizeOverride("font_size", 16);
        title.AddThemeColorOverride("font_color", new Color(0.55f, 0.98f, 0.68f));
        header.AddChild(title);

        _closeStaminaRefillBtn = new Button { Text = "✕" };
        _closeStaminaRefillBtn.CustomMinimumSize = new Vector2(30, 26);
        _closeStaminaRefillBtn.TooltipText = "Close Stamina Refill dialog.";
        // Closing only hides the panel. The confirm box, the status text and the request id are
        // reset the next time OpenStaminaRefillModal runs.
        _closeStaminaRefillBtn.Pressed += () => _staminaRefillPanel.Visible = false;
        header.AddChild(_closeStaminaRefillBtn);
        content.AddChild(header);

        _staminaRefillInfoLabel = new Label
        {
            Text = "Stamina is spent to attack (10) and scout (2) camps. You regain 1 every 6 minutes.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Stamina is spent to attack (10) and scout (2) camps. You regain 1 every 6 minutes."
        };
        _staminaRefillInfoLabel.AddThemeFontSizeOverride("font_size", 11);
        _staminaRefillInfoLabel.AddThemeColorOverride("font_color", new Color(0.82f, 0.88f, 0.96f));
        content.AddChild(_staminaRefillInfoLabel);

        var optionsBox = new HBoxContainer();
        optionsBox.Alignment = BoxContainer.AlignmentMode.Center;
        optionsBox.AddThemeConstantOverride("separation", 10);

        _useRationPackBtn = new Button { Text = "🍖 Ration Pack (+50)" };
        _useRationPackBtn.CustomMinimumSize = new Vector2(180, 34);
        _useRationPackBtn.TooltipText = "Use 1 Ration Pack from your inventory to restore +50 Stamina.";
        // The ration pack path sends the request straight away, with no confirmation step.
        _useRationPackBtn.Pressed += async () => await ExecuteStaminaRefillAsync(false);
        optionsBox.AddChild(_useRationPackBtn);

        _askUseGemsBtn = new Button { Text = "💎 50 Gems (+50)" };
        _askUseGemsBtn.CustomMinimumSize = new Vector2(180, 34);
        _askUseGemsBtn.TooltipText = "Spend 50 Gems to restore +50 Stamina (requires confirmation; max 3 refills/day).";
        // This button charges nothing. It only reveals the confirm box and clears the old status
        // text, and the gem request is sent from the Confirm button.
        _askUseGemsBtn.Pressed += () =>
        {
            // _staminaGemConfirmBox and _staminaRefillStatusLabel are assigned further down in
            // this method. The lambda still works because it only runs on a press, after setup has
            // finished.
            _staminaGemConfirmBox.Visible = true;
            _staminaRefillStatusLabel.Text = "";
        };
        optionsBox.AddChild(_askUseGemsBtn);

        content.AddChild(optionsBox);

        _staminaGemConfirmBox = new VBoxContainer { Visible = false };
        _staminaGemConfirmBox.AddThemeConstantOverride("separation", 6);

        var confirmMsg = new Label
        {
            Text = "Confirm spending 50 Gems for +50 Stamina? (Limit: 3 refills per day)",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Confirm Gem expenditure before charging your account."
        };
        confirmMsg.AddThemeFontSizeOverride("font_size", 11);
        confirmMsg.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.4f));
        _staminaGemConfirmBox.AddChild(confirmMsg);

        var confirmBtns = new HBoxContainer();
        confirmBtns.Alignment = BoxContainer.AlignmentMode.Center;
        confirmBtns.AddThemeConstantOverride("separation", 10);

        _confirmUseGemsBtn = new Button { Text = "✅ Confirm 50 Gems" };
        _confirmUseGemsBtn.CustomMinimumSize = new Vector2(150, 30);
        _confirmUseGemsBtn.TooltipText = "Confirm spending 50 Gems to restore +50 Stamina now.";
        // Only this button sends a gem refill (useGems = true).
        _confirmUseGemsBtn.Pressed += async () => await ExecuteStaminaRefillAsync(true);
        confirmBtns.AddChild(_confirmUseGemsBtn);

        _cancelUseGemsBtn = new Button { Text = "Cancel" };
        _cancelUseGemsBtn.CustomMinimumSize = new Vector2(90, 30);
        _cancelUseGemsBtn.TooltipText = "Cancel Gem refill.";
        // Cancel hides the confirmation and leaves the request id and the status text unchanged.
        _cancelUseGemsBtn.Pressed += () => _staminaGemConfirmBox.Visible = false;
        confirmBtns.AddChild(_cancelUseGemsBtn);

        _staminaGemConfirmBox.AddChild(confirmBtns);
        content.AddChild(_staminaGemConfirmBox);

        // Starts empty. ExecuteStaminaRefillAsync sets both its text and its Modulate colour for
        // progress, success and failure.
        _staminaRefillStatusLabel = new Label
        {
            Text = "",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _staminaRefillStatusLabel.AddThemeFontSizeOverride("font_size", 11);
        content.AddChild(_staminaRefillStatusLabel);

        // The panel is attached last, so the whole built tree enters the scene at once.
        uiLayer.AddChild(_staminaRefillPanel);
    }

    /// <summary>
    /// Builds the dialog on first use. The second null check covers a failed build when no
    /// CanvasLayer exists.
    /// </summary>
    private void OpenStaminaRefillModal()
    {
        if (_staminaRefillPanel == null) SetupStaminaRefillModal();
        if (_staminaRefillPanel == null) return;

        // 🆔 Every new dialog session must start from a fresh identity.
        _staminaRefillRequestId = Guid.Empty;
        // Hides any gem prompt left from the previous session, clears the old status, and rereads
        // stamina and gem counts before the panel is shown.
        _staminaGemConfirmBox.Visible = false;
        _staminaRefillStatusLabel.Text = "";
        RefreshStaminaRefillDialogText();

        _staminaRefillPanel.Visible = true;
    }

    /// <summary>
    /// Uses the stamina cached on NetworkClient and shows 100 / 100 when nothing is cached.
    /// Diamonds is formatted with N0, so 12345 becomes "12,345" in an English culture.
    /// </summary>
    private void RefreshStaminaRefillDialogText()
    {
        if (_staminaRefillInfoLabel == null) return;
        var stam = NetworkClient.Instance?.LatestStamina;
        int cur = stam?.Current ?? 100;
        int max = stam?.Max ?? 100;
        _staminaRefillInfoLabel.Text = $"Current Stamina: {cur} / {max}  ·  Your Gems: {Diamonds:N0}\n" +
                                       $"Stamina is spent to attack (10) and scout (2) camps. You regain 1 every 6 minutes.";
    }

    /// <summary>
    /// Sends one refill request at a time. The in-flight flag and the three disabled buttons keep a
    /// second press from starting another request while this one is awaited. With no NetworkClient
    /// the method returns without changing any state.
    /// </summary>
    private async Task ExecuteStaminaRefillAsync(bool useGems)
    {
        if (_staminaRefillInFlight || NetworkClient.Instance == null) return;
        _staminaRefillInFlight = true;

        _useRationPackBtn.Disabled = true;
        _askUseGemsBtn.Disabled = true;
        _confirmUseGemsBtn.Disabled = true;

        // 🆔 Generate a unique ID for this refill action, or reuse the active one for a retry
        if (_staminaRefillRequestId == Guid.Empty)
        {
            _staminaRefillRequestId = Guid.NewGuid();
        }

        // Yellow marks a request in progress, light green a success, and salmon a failure.
        _staminaRefillStatusLabel.Text = "Refilling Stamina...";
        _staminaRefillStatusLabel.Modulate = Colors.Yellow;

        // The id sent here is the one kept from an earlier failed attempt in the same dialog
        // session, if there was one. It is cleared only on success or when the dialog is reopened.
        var result = await NetworkClient.Instance.RefillStaminaAsync(useGems, _staminaRefillRequestId);

        // The flag and the buttons are restored whatever the result. The confirm box is hidden in
        // both cases, so retrying a failed gem refill means pressing the 💎 button and confirming
        // again.
        _staminaRefillInFlight = false;
        _useRationPackBtn.Disabled = false;
        _askUseGemsBtn.Disabled = false;
        _confirmUseGemsBtn.Disabled = false;
        _staminaGemConfirmBox.Visible = false;

        // On success the server's message is shown and the dialog text is redrawn from the
        // currently cached stamina.
        if (result.Success)
        {
            // 🆔 Success! Clear the ID so the next refill generates a fresh one
            _staminaRefillRequestId = Guid.Empty;
            _staminaRefillStatusLabel.Text = result.Message;
            _staminaRefillStatusLabel.Modulate = Colors.LightGreen;
            RefreshStaminaRefillDialogText();

            // 🪄 Refetch state so inventory/stamina/cooldown panels stay in sync instantly
            if (useGems)
            {
                // Only gem refills trigger a full game state fetch. A null state is ignored and
                // the dialog keeps its current values.
                var state = await NetworkClient.Instance.FetchGameStateAsync();
                if (state != null) HandleStateReceived(state);
            }
        }
        else
        {
            // On failure the request id is kept, so the next press in this session sends the same
            // id again.
            _staminaRefillStatusLabel.Text = result.Message;
            _staminaRefillStatusLabel.Modulate = Colors.Salmon;
        }
    }

    /// <summary>
    /// Called with new stamina data. The HUD label is always redrawn, but the dialog text only
    /// while the dialog is visible.
    /// </summary>
    private void HandleStaminaUpdated(Kingdom.Shared.Camps.StaminaDto stam)
    {
        UpdateStaminaHudDisplay();
        if (_staminaRefillPanel != null && _staminaRefillPanel.Visible)
        {
            RefreshStaminaRefillDialogText();
        }
    }

    /// <summary>
    /// Draws the HUD stamina label with an estimate of when stamina will be full. The time sources
    /// are tried in order: FullUtc, then NextPointUtc, then NextRegenAt, and finally a plain
    /// 6-minutes-per-point count.
    /// </summary>
    private void UpdateStaminaHudDisplay()
    {
        if (_staminaLabel == null) return;

        var stam = NetworkClient.Instance?.LatestStamina;
        int cur = stam?.Current ?? 100;
        // A lifted comparison: a null stam or a Max of 0 or less both fall back to 100.
        int max = stam?.Max > 0 ? stam.Max : 100;

        string timeLeft = "Full";
        if (cur < max && NetworkClient.Instance != null)
        {
            DateTime nowUtc = NetworkClient.Instance.GetServerNowUtc();

            DateTime? full = stam?.FullUtc;
            if (!full.HasValue && stam != null && stam.NextPointUtc.HasValue)
            {
                // The point due at NextPointUtc is counted by the timestamp itself, so 1 is
                // subtracted. For example, with cur 40, max 50 and the next point at T, pointsLeft
                // is 9 and full is T plus 9×360 s, which is T + 54 min.
                int pointsLeft = Math.Max(0, max - cur - 1);
                full = stam.NextPointUtc.Value.AddSeconds(pointsLeft * 360);
            }
            // Uses the same formula with NextRegenAt, and only when neither FullUtc nor
            // NextPointUtc gave a time.
            if (!full.HasValue && stam != null && stam.NextRegenAt.HasValue)
            {
                int pointsLeft = Math.Max(0, max - cur - 1);
                full = stam.NextRegenAt.Value.AddSeconds(pointsLeft * 360);
            }

            if (full.HasValue)
            {
                // Local or Unspecified values are relabelled as UTC without conversion, so their
                // clock value is compared directly with the server's UTC now.
                DateTime effectiveFull = full.Value.Kind == DateTimeKind.Utc ? full.Value : DateTime.SpecifyKind(full.Value, DateTimeKind.Utc);
                TimeSpan rem = effectiveFull - nowUtc;
                if (rem.TotalSeconds > 0)
                {
                    // For example, 1 h 5 m 30 s left shows "Full in 1h 05m", and 4 m 7 s left
                    // shows "Full in 4m 07s".
                    timeLeft = rem.TotalHours >= 1
                        ? $"Full in {(int)rem.TotalHours}h {rem.Minutes:D2}m"
                        : $"Full in {Math.Max(0, rem.Minutes)}m {Math.Max(0, rem.Seconds):D2}s";
                }
                else
                {
                    // The estimate has passed but stamina is still below max. The label shows
                    // "Syncing..." and, when authenticated, asks for fresh stamina at most once
                    // every 10 s by the local clock. The returned task is not awaited.
                    timeLeft = "Syncing...";
                    if (NetworkClient.Instance.IsAuthenticated)
                    {
                        if ((DateTime.UtcNow - _lastStaminaRefreshUtc).TotalSeconds > 10)
                        {
                            _lastStaminaRefreshUtc = DateTime.UtcNow;
                            _ = NetworkClient.Instance.GetStaminaAsync();
                        }
                    }
                }
            }
            else
            {
                // Used only when no timestamp is available. For example, cur 40 and max 50 give
                // "Full in 60m".
                int minutesUntilFull = (max - cur) * 6;
                timeLeft = $"Full in {minutesUntilFull}m";
            }
        }

        // For example, "⚡ 40/50 (Full in 54m)" below max and just "⚡ 50/50" at max. The tooltip
        // always shows timeLeft, which is "Full" at max.
        _staminaLabel.Text = cur < max ? $"⚡ {cur}/{max} ({timeLeft})" : $"⚡ {cur}/{max}";
        _staminaLabel.TooltipText = $"Stamina is spent to attack (10) and scout (2) camps. You regain 1 every 6 minutes.\n" +
                                    $"Current: {cur} / {max} ({timeLeft})";
    }

    /// <summary>
    /// The threat button is shown only to King and Marshal ranks, in an alliance with a
    /// positive id, and only when threat data for a positive alliance id exists. In every other
    /// case it is hidden. A missing membership record counts as Squire.
    /// </summary>
    private void UpdateThreatHudDisplay()
    {
        if (_threatHudBtn == null) return;

        var detail = NetworkClient.Instance?.MyAllianceDetail;
        var threat = NetworkClient.Instance?.CurrentAllianceThreat;
        var myRank = detail?.Me?.Rank ?? AllianceRank.Squire;
        bool isAdminRank = myRank == AllianceRank.King || myRank == AllianceRank.Marshal;

        if (detail == null || detail.Summary.Id <= 0 || !isAdminRank || threat == null || threat.AllianceId <= 0)
        {
            _threatHudBtn.Visible = false;
            return;
        }

        // The server-provided display name wins, and the tier enum's standard name is used only
        // when that is blank.
        string tierName = !string.IsNullOrWhiteSpace(threat.ActiveTierDisplayName) 
            ? threat.ActiveTierDisplayName 
            : ThreatRules.GetTierDisplayName(threat.ActiveTier);

        // The comparison ignores case. Any other value, including null, shows the neutral ▶ arrow.
        bool isRising = string.Equals(threat.TrendDirection, "Rising", StringComparison.OrdinalIgnoreCase);
        bool isFalling = string.Equals(threat.TrendDirection, "Falling", StringComparison.OrdinalIgnoreCase);
        string trendArrow = isRising ? "▲" : (isFalling ? "▼" : "▶");
        // For example, a score of 62.4 with a previous score of 58.0 gives a tooltip delta of
        // "+4.4". The format sections print an explicit sign, or "0.0" when there is no change.
        double delta = threat.Score0To100 - threat.PreviousScore0To100;

        _threatHudBtn.Visible = true;
        // The button shows the score rounded to a whole number, and the tooltip shows one decimal
        // place.
        _threatHudBtn.Text = $"👁️ {tierName} ({threat.Score0To100:0} {trendArrow})";
        // The colour override is applied on every update, replacing the previous tier's colour.
        _threatHudBtn.AddThemeColorOverride("font_color", AllianceHubPanel.GetThreatTierColor(threat.ActiveTier));

        _threatHudBtn.TooltipText = $"Dark Realm Attention — {tierName} (Tier {(int)threat.ActiveTier} · Rank #{threat.ServerPowerRank})\n" +
                                    $"Threat Score: {threat.Score0To100:0.0} / 100 (Delta: {delta:+0.0;-0.0;0.0})\n" +
                                    $"{threat.WhatHappensNextText}\n" +
                                    $"{threat.CurrentEffectsText}\n" +
                                    $"Click to open Alliance Hub Overview.";
    }

    /// <summary>
    /// Builds the camp-return toast once, with a message label, a View button and a dismiss button.
    /// The label text set here is only an initial value that ShowCampReturnToast overwrites.
    /// </summary>
    private void SetupCampReturnToast()
    {
        var uiLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (uiLayer == null || _campReturnToastPanel != null) return;

        _campReturnToastPanel = new PanelContainer
        {
            Name = "CampReturnToastPanel",
            Visible = false,
            CustomMinimumSize = new Vector2(460, 44),
            ZIndex = 28
        };
        // Centred horizontally, 460 px wide, and placed 58–104 px below the top edge, above the
        // incursion toast.
        _campReturnToastPanel.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _campReturnToastPanel.OffsetLeft = -230;
        _campReturnToastPanel.OffsetRight = 230;
        _campReturnToastPanel.OffsetTop = 58;
        _campReturnToastPanel.OffsetBottom = 104;

        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.16f, 0.22f, 0.98f),
            BorderColor = new Color(0.95f, 0.80f, 0.32f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        _campReturnToastPanel.AddThemeStyleboxOverride("panel", style);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 10);
        _campReturnToastPanel.AddChild(hbox);

        _campReturnToastLabel = new Label
        {
            Text = "Your march returned from the Wildland Lair with 3 rewards.",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Your returning camp march has arrived at your city and delivered its carried rewards."
        };
        _campReturnToastLabel.AddThemeFontSizeOverride("font_size", 12);
        _campReturnToastLabel.AddThemeColorOverride("font_color", new Color(1f, 0.94f, 0.72f));
        hbox.AddChild(_campReturnToastLabel);

        _campReturnToastViewBtn = new Button { Text = "View" };
        _campReturnToastViewBtn.CustomMinimumSize = new Vector2(64, 28);
        _campReturnToastViewBtn.TooltipText = "View the battle report for this camp march.";
        // The toast is hidden first. If a report was stored by ShowCampReturnToast, its detail is
        // opened; otherwise the method falls back to OpenBattleReportsList(1).
        _campReturnToastViewBtn.Pressed += () =>
        {
            _campReturnToastPanel.Visible = false;
            if (_lastCampBattleReport != null)
            {
                OpenBattleReportDetail(_lastCampBattleReport);
            }
            else
            {
                OpenBattleReportsList(1);
            }
        };
        hbox.AddChild(_campReturnToastViewBtn);

        var closeBtn = new Button { Text = "✕" };
        closeBtn.CustomMinimumSize = new Vector2(28, 28);
        closeBtn.TooltipText = "Dismiss notification.";
        closeBtn.Pressed += () => _campReturnToastPanel.Visible = false;
        hbox.AddChild(closeBtn);

        uiLayer.AddChild(_campReturnToastPanel);
    }

    /// <summary>
    /// Marks the given report as credited and stores it for the View button. A null report leaves
    /// any report stored earlier in place, so View then opens that older one.
    /// </summary>
    private void ShowCampReturnToast(string campName, int rewardCount, ClientBattleReportDetail? report)
    {
        if (_campReturnToastPanel == null)
        {
            SetupCampReturnToast();
        }
        if (_campReturnToastPanel == null) return;

        if (report != null)
        {
            report.RewardsCredited = true;
            _lastCampBattleReport = report;
        }

        // A blank camp name becomes "Wildland Lair". A negative count is clamped to 0, so -2 shows
        // "0 rewards", and only 1 uses the singular "reward".
        string name = !string.IsNullOrWhiteSpace(campName) ? campName : "Wildland Lair";
        int count = Math.Max(0, rewardCount);
        string rewardStr = count == 1 ? "reward" : "rewards";

        _campReturnToastLabel.Text = $"Your march returned from the {name} with {count} {rewardStr}.";
        _campReturnToastPanel.Visible = true;
    }

    /// <summary>
    /// Builds the incursion warning toast once, with a label and Reinforce, Intercept, Shield info
    /// and dismiss buttons. The label text here is only an initial value. At ZIndex 29 it draws
    /// above the camp toast (28) and below the refill dialog (30).
    /// </summary>
    private void SetupDarkIncursionWarningToast()
    {
        var uiLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (uiLayer == null || _incursionToastPanel != null) return;

        _incursionToastPanel = new PanelContainer
        {
            Name = "DarkIncursionWarningToastPanel",
            Visible = false,
            ClipContents = true,
            CustomMinimumSize = new Vector2(640, 56),
            ZIndex = 29
        };
        // Centred horizontally, 640 px wide, and placed 108–166 px below the top edge, just under
        // the camp-return toast's 58–104 px band.
        _incursionToastPanel.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _incursionToastPanel.OffsetLeft = -320;
        _incursionToastPanel.OffsetRight = 320;
        _incursionToastPanel.OffsetTop = 108;
        _incursionToastPanel.OffsetBottom = 166;

        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.14f, 0.08f, 0.22f, 0.98f),
            BorderColor = new Color(0.85f, 0.35f, 1f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        _incursionToastPanel.AddThemeStyleboxOverride("panel", style);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 8);
        _incursionToastPanel.AddChild(hbox);

        _incursionToastLabel = new Label
        {
            Text = "💜 A Voidspawn host approaches your realm, arrives in 15:00",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _incursionToastLabel.AddThemeFontSizeOverride("font_size", 12);
        _incursionToastLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.78f, 1f));
        hbox.AddChild(_incursionToastLabel);

        _incursionToastReinforceBtn = new Button
        {
            Text = "🛡️ Reinforce",
            CustomMinimumSize = new Vector2(88, 28),
            TooltipText = "Pan to the incursion target to reinforce its defense."
        };
        _incursionToastReinforceBtn.AddThemeFontSizeOverride("font_size", 11);
        // Reinforce hides the toast and reads _activeToastIncursion once into a local. If an
        // incursion is set, it opens that target node and position for reinforcement; otherwise it
        // opens the Alliance Hub on its "Overview" tab.
        _incursionToastReinforceBtn.Pressed += () =>
        {
            if (_incursionToastPanel != null) _incursionToastPanel.Visible = false;
            var active = _activeToastIncursion;
            if (active != null)
            {
                OpenBannerNodeForReinforce(active.TargetNodeId, active.TargetWorldX, active.TargetWorldY);
            }
            else
            {
                OpenAllianceHub("Overview");
            }
        };
        hbox.AddChild(_incursionToastReinforceBtn);

        _incursionToastInterceptBtn = new Button
        {
            Text = "⚔️ Intercept",
            CustomMinimumSize = new Vector2(88, 28),
            TooltipText = "Intercept the marching Voidspawn column before it arrives (+150 Dawnmarks + camp rewards)."
        };
        _incursionToastInterceptBtn.AddThemeFontSizeOverride("font_size", 11);
        // The intercept call is not awaited, so the press handler returns straight away. Unlike
        // Reinforce, this handler does not hide the toast.
        _incursionToastInterceptBtn.Pressed += () => OnInterceptActiveIncursionFromToastAsync();
        hbox.AddChild(_incursionToastInterceptBtn);

        _incursionToastShieldInfoBtn = new Button
        {
            Text = "🛡️ Shield info",
            CustomMinimumSize = new Vector2(92, 28),
            TooltipText = "View Dark Realm protection floor & Void Ward Shield rules."
        };
        _incursionToastShieldInfoBtn.AddThemeFontSizeOverride("font_size", 11);
        // Like Intercept, the shield info popup is started without await and the toast stays
        // visible.
        _incursionToastShieldInfoBtn.Pressed += () => ShowProtectionShieldInfoPopupAsync();
        hbox.AddChild(_incursionToastShieldInfoBtn);

        var closeBtn = new Button
        {
            Text = "✕",
            CustomMinimumSize = new Vector2(26, 28),
            TooltipText = "Dismiss warning toast."
        };
        // The null check lets the handler run even after the panel field has been cleared.
        closeBtn.Pressed += () =>
        {
            if (_incursionToastPanel != null) _incursionToastPanel.Visible = false;
        };
        hbox.AddChild(closeBtn);

        // Attached last so that the panel enters the scene with all its buttons already wired.
        uiLayer.AddChild(_incursionToastPanel);
    }
}
