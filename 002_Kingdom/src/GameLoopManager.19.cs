using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class GameLoopManager : Node
{
    // ── Top HUD: resources, stamina, system menu ──────────────────────────
    private void SetupTopHud()
    {
        // Without the HUD container nothing is built, and the dropdown, the map legend and the
        // viewport size hook are all skipped too.
        var hud = GetNodeOrNull<HBoxContainer>("CanvasLayer/HUD");
        if (hud == null) return;

        hud.AddThemeConstantOverride("separation", 8);

        // Hide legacy flat HUD buttons
        if (_guideBtn != null) _guideBtn.Visible = false;
        if (_buildWallsBtn != null) _buildWallsBtn.Visible = false;
        if (_logoffBtn != null) _logoffBtn.Visible = false;
        // Defenses, Starwardens and Summon are forced visible here, while guide, walls and log-off
        // are hidden because the dropdown now offers them.
        if (_defensesBtn != null) _defensesBtn.Visible = true;
        if (_starwardensBtn != null) _starwardensBtn.Visible = true;
        if (_summonBtn != null) _summonBtn.Visible = true;

        if (_playerInfoLabel != null)
        {
            _playerInfoLabel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            _playerInfoLabel.HorizontalAlignment = HorizontalAlignment.Center;
            _playerInfoLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
        }
        if (_troopsLabel != null)
        {
            _troopsLabel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            _troopsLabel.HorizontalAlignment = HorizontalAlignment.Center;
            _troopsLabel.AddThemeColorOverride("font_color", new Color(1f, 0.75f, 0.5f));
        }

        // Stamina cluster ("⚡ N/100" + "+" refill button) — bracketed with stable spacers
        _staminaHudBox = new HBoxContainer { Name = "StaminaHudBox", SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        _staminaHudBox.AddThemeConstantOverride("separation", 4);
        _staminaLabel = new Label
        {
            Name = "StaminaLabel",
            Text = "⚡ --/100",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = "Stamina is spent to attack (10) and scout (2) camps. You regain 1 every 6 minutes."
        };
        _staminaLabel.AddThemeColorOverride("font_color", new Color(0.55f, 0.92f, 1f));
        _staminaHudBox.AddChild(_staminaLabel);

        _staminaRefillBtn = new Button
        {
            Name = "StaminaRefillBtn",
            Text = "+",
            CustomMinimumSize = new Vector2(24, 24),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = "Refill Stamina (use a Ration Pack or Gems)"
        };
        _staminaRefillBtn.AddThemeFontSizeOverride("font_size", 12);
        _staminaRefillBtn.AddThemeColorOverride("font_color", new Color(0.45f, 1f, 0.55f));
        _staminaRefillBtn.Pressed += OpenStaminaRefillModal;
        _staminaHudBox.AddChild(_staminaRefillBtn);

        // The threat button starts hidden and reads "Dormant (0)"; UpdateThreatHudDisplay, called
        // after the child reordering, decides its visibility and text.
        _threatHudBtn = new Button
        {
            Name = "ThreatHudBtn",
            Text = "👁\uFE0F Dormant (0)",
            Visible = false,
            CustomMinimumSize = new Vector2(0, 24),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = "Dark Realm Attention (click to view full Threat Breakdown in Alliance Hub)"
        };
        _threatHudBtn.AddThemeFontSizeOverride("font_size", 11);
        _threatHudBtn.Pressed += () => OpenAllianceHub("Overview");
        _staminaHudBox.AddChild(_threatHudBtn);

        hud.AddChild(_staminaHudBox);

        _hudLeftSpacer = new Control { Name = "HudLeftSpacer", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.AddChild(_hudLeftSpacer);
        _hudRightSpacer = new Control { Name = "HudRightSpacer", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.AddChild(_hudRightSpacer);

        _systemMenuBtn = new Button { Name = "SystemMenuButton", Text = "☰", CustomMinimumSize = new Vector2(48, 40) };
        _systemMenuBtn.AddThemeColorOverride("font_color", new Color(0.9f, 0.95f, 1f));
        _systemMenuBtn.Pressed += ToggleSystemDropdown;
        hud.AddChild(_systemMenuBtn);

        // The gold label is reused if the scene already has one, so a second one is never added;
        // only a new label gets the bordered box style.
        _goldLabel = hud.GetNodeOrNull<Label>("GoldLabel");
        if (_goldLabel == null)
        {
            _goldLabel = new Label
            {
                Name = "GoldLabel",
                Text = "🪙 " + FormatMetric(Gold),
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = $"Gold: {Gold:N0}"
            };
            _goldLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
            var goldStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.12f, 0.14f, 0.2f, 0.85f),
                BorderColor = new Color(0.85f, 0.7f, 0.25f, 0.7f),
                BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 2, ContentMarginBottom = 2
            };
            _goldLabel.AddThemeStyleboxOverride("normal", goldStyle);
            hud.AddChild(_goldLabel);
        }

        // Fixed child order left to right: resources 0-5, left spacer, player info and troops,
        // stamina cluster, right spacer, menu button last. Each index assumes every earlier node
        // is present; a missing resource label shifts later indices onto different neighbours.
        if (_foodLabel != null) hud.MoveChild(_foodLabel, 0);
        if (_woodLabel != null) hud.MoveChild(_woodLabel, 1);
        if (_stoneLabel != null) hud.MoveChild(_stoneLabel, 2);
        if (_ironLabel != null) hud.MoveChild(_ironLabel, 3);
        if (_goldLabel != null) hud.MoveChild(_goldLabel, 4);
        if (_diamondLabel != null) hud.MoveChild(_diamondLabel, 5);
        // The two ExpandFill spacers split the spare width, so the player/troops/stamina group
        // stays centred between the resource strip and the menu button.
        hud.MoveChild(_hudLeftSpacer, 6);
        if (_playerInfoLabel != null) hud.MoveChild(_playerInfoLabel, 7);
        if (_troopsLabel != null) hud.MoveChild(_troopsLabel, 8);
        hud.MoveChild(_staminaHudBox, 9);
        hud.MoveChild(_hudRightSpacer, 10);
        hud.MoveChild(_systemMenuBtn, 11);
        // Called after the reorder so the threat button already sits at its final place in the
        // HUD.
        UpdateThreatHudDisplay();

        SetupRightActionColumn();

        // ── System dropdown panel ──
        var dropboxStyle = UiStyle.PanelBox();
        _systemDropdownPanel = new PanelContainer
        {
            Name = "SystemDropdownPanel",
            Visible = false,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 25
        };
        _systemDropdownPanel.AddThemeStyleboxOverride("panel", dropboxStyle);
        var dropVbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        dropVbox.AddThemeConstantOverride("separation", 10);
        _systemDropdownPanel.AddChild(dropVbox);

        _systemDropdownTitle = new Label { Text = "Kingdom Menu", ThemeTypeVariation = "TitleLabel", HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        dropVbox.AddChild(_systemDropdownTitle);

        _systemDropdownScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        dropVbox.AddChild(_systemDropdownScroll);

        _systemDropdownScrollVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _systemDropdownScrollVBox.AddThemeConstantOverride("separation", 10);
        _systemDropdownScroll.AddChild(_systemDropdownScrollVBox);

        // PLAYER section
        _systemDropdownScrollVBox.AddChild(MakeSectionHeader("PLAYER"));
        // The admin button is detached from its current parent first, since a Godot node cannot be
        // added while it still has another parent.
        if (_adminMenuBtn != null)
        {
            if (_adminMenuBtn.GetParent() != null) _adminMenuBtn.GetParent().RemoveChild(_adminMenuBtn);
            _adminMenuBtn.CustomMinimumSize = new Vector2(0, 48);
            _adminMenuBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _adminMenuBtn.Alignment = HorizontalAlignment.Left;
            _adminMenuBtn.ClipText = false;
            _adminMenuBtn.AutowrapMode = TextServer.AutowrapMode.Off;
            _systemDropdownScrollVBox.AddChild(_adminMenuBtn);
        }

        _systemDropdownScrollVBox.AddChild(MakeMenuButton("📖 Game Guide", () =>
        {
            // Every menu action hides the dropdown before running, so the panel never stays open
            // above the window it opens.
            _systemDropdownPanel.Visible = false;
            if (_gameGuidePanel != null)
            {
                _gameGuidePanel.Visible = true;
                ShowGuideTab(0);
                _closeGuideBtn?.GrabFocus();
            }
        }));
        _systemDropdownScrollVBox.AddChild(MakeMenuButton("📜 Quests", () =>
        {
            _systemDropdownPanel.Visible = false;
            OpenQuestBoard();
        }));
        _systemDropdownScrollVBox.AddChild(MakeMenuButton("🎓 Restart Tutorial", () =>
        {
            _systemDropdownPanel.Visible = false;
            OnRestartTutorialClicked();
        }));
        _menuWallsBtn = MakeMenuButton("🧱 Wall Builder", () =>
        {
            _systemDropdownPanel.Visible = false;
            EnterWallBuildMode();
        });
        _systemDropdownScrollVBox.AddChild(_menuWallsBtn);

        _menuEnterCityBtn = MakeMenuButton("🏰 Enter City", () =>
        {
            _systemDropdownPanel.Visible = false;
            // Only switches view when the world map is showing; from the city view the button does
            // nothing beyond closing the menu.
            if (_worldMapView != null && _worldMapView.Visible)
                ToggleView();
        });
        // Hidden by default; UpdateSystemDropdownContext, called at the end, decides when Enter
        // City and the other context items appear.
        _menuEnterCityBtn.Visible = false;
        _systemDropdownScrollVBox.AddChild(_menuEnterCityBtn);

        _systemDropdownScrollVBox.AddChild(MakeMenuButton("🗺\uFE0F Map Legend", () =>
        {
            _systemDropdownPanel.Visible = false;
            ToggleMapLegendModal();
        }));
        _systemDropdownScrollVBox.AddChild(MakeMenuButton("ℹ\uFE0F About", () =>
        {
            _systemDropdownPanel.Visible = false;
            ShowAboutModal();
        }, "About RichKingdoms"));
        _systemDropdownScrollVBox.AddChild(MakeMenuButton("💬 Feedback", () =>
        {
            _systemDropdownPanel.Visible = false;
            OpenFeedback();
        }, "Report a bug or share an idea"));
        _menuCheckUpdatesBtn = MakeMenuButton("🔄 Check for Updates", () =>
        {
            _systemDropdownPanel.Visible = false;
            // Fire-and-forget: the task is discarded, so the handler does not wait for the update
            // check and its exceptions are not observed here.
            _ = RunInGameUpdateCheckAsync(true);
        });
        _systemDropdownScrollVBox.AddChild(_menuCheckUpdatesBtn);

        // SETTINGS section
        _systemDropdownScrollVBox.AddChild(MakeSectionHeader("SETTINGS"));
        // Each checkbox starts from the saved setting, and each toggle writes the setting and
        // saves at once.
        _menuColorblindCheck = new CheckBox {
            Text = "🎨 Colorblind Palette",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ButtonPressed = GameSettings.ColorblindPalette,
            ClipText = false,
            AutowrapMode = TextServer.AutowrapMode.Off,
            TooltipText = "Use high-contrast Okabe-Ito colorblind-safe relation colors with distinct pips"
        };
        _menuColorblindCheck.Toggled += (pressed) => {
            GameSettings.ColorblindPalette = pressed;
            GameSettings.Save();
        };
        _systemDropdownScrollVBox.AddChild(_menuColorblindCheck);

        _menuReduceEffectsCheck = new CheckBox {
            Text = "✨ Reduce Effects",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ButtonPressed = GameSettings.ReduceEffects,
            ClipText = false,
            AutowrapMode = TextServer.AutowrapMode.Off,
            TooltipText = "Replace animated cloth shaders with static sprites to save battery and GPU"
        };
        _menuReduceEffectsCheck.Toggled += (pressed) => {
            GameSettings.ReduceEffects = pressed;
            GameSettings.Save();
        };
        _systemDropdownScrollVBox.AddChild(_menuReduceEffectsCheck);

        _menuAutoReinforceOptOutCheck = new CheckBox {
            Text = "🚫 Skip Auto-Reinforce",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ButtonPressed = GameSettings.AutoReinforceOptOut,
            ClipText = false,
            AutowrapMode = TextServer.AutowrapMode.Off,
            TooltipText = "Opt out of Alliance Capital Waystone auto-reinforce when your city is attacked while offline"
        };
        _menuAutoReinforceOptOutCheck.Toggled += (pressed) => {
            GameSettings.AutoReinforceOptOut = pressed;
            GameSettings.Save();
            // Auto-reinforce opt-out is also sent to the server, without awaiting; the
            // null-conditional skips the call when no NetworkClient instance exists, leaving only
            // the local save.
            NetworkClient.Instance?.UpdatePlayerAutoReinforceOptOutAsync(pressed);
        };
        _systemDropdownScrollVBox.AddChild(_menuAutoReinforceOptOutCheck);

        // The separator and Log Off go in the outer VBox, not the scroll list, so Log Off stays
        // visible however long the menu gets.
        _systemDropdownSeparator = new HSeparator();
        dropVbox.AddChild(_systemDropdownSeparator);

        _systemDropdownLogoffBtn = MakeMenuButton("🚪 Log Off", () =>
        {
            _systemDropdownPanel.Visible = false;
            OnLogoffClicked();
        });
        _systemDropdownLogoffBtn.ThemeTypeVariation = "DangerButton";
        dropVbox.AddChild(_systemDropdownLogoffBtn);

        // The minimum width is computed after every item is added, since it depends on the full
        // item set and the panel style's margins.
        _systemDropdownMinWidth = ComputeSystemDropdownMinWidth(dropboxStyle);
        _systemDropdownPanel.CustomMinimumSize = new Vector2(_systemDropdownMinWidth, 0);

        // Dropdown and legend go under the CanvasLayer when present, so they draw with the HUD
        // rather than in world space.
        var canvasLayer2 = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer2 != null) canvasLayer2.AddChild(_systemDropdownPanel);
        else AddChild(_systemDropdownPanel);

        // The flag stops a second SizeChanged subscription if setup runs again, which would
        // otherwise fire the handler twice per resize.
        if (!_viewportSizeHooked)
        {
            GetViewport().SizeChanged += OnViewportSizeChanged;
            _viewportSizeHooked = true;
        }

        SetupMapLegendModal();
        UpdateSystemDropdownContext();
    }

    /// <summary>
    /// Built once; later calls return early, so its OnSettingsChanged subscription is also added
    /// only once.
    /// </summary>
    private void SetupMapLegendModal()
    {
        if (_mapLegendPanel != null) return;
        _mapLegendPanel = new Panel
        {
            Name = "MapLegendPanel",
            Visible = false,
            ClipContents = true,
            CustomMinimumSize = new Vector2(540f, 460f),
            Size = new Vector2(540f, 460f),
            Position = new Vector2(370f, 130f),
            ZIndex = 30
        };
        var panelStyle = new StyleBoxFlat { BgColor = new Color(0.08f, 0.11f, 0.16f, 0.98f), BorderColor = new Color(0.75f, 0.62f, 0.28f, 1f), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10 };
        _mapLegendPanel.AddThemeStyleboxOverride("panel", panelStyle);

        // The MarginContainer is sized by hand to the panel's 540x460, because a plain Panel does
        // not lay out its children.
        var margin = new MarginContainer { Position = Vector2.Zero, Size = new Vector2(540f, 460f) };
        margin.AddThemeConstantOverride("margin_left", 16);
        margin.AddThemeConstantOverride("margin_right", 16);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        _mapLegendPanel.AddChild(margin);

        var vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 10);
        margin.AddChild(vbox);

        var titleRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        vbox.AddChild(titleRow);
        var title = new Label { Text = "🗺\uFE0F WORLD MAP — ALLIANCE RELATION LEGEND", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        title.AddThemeFontSizeOverride("font_size", 15);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.45f, 1f));
        titleRow.AddChild(title);
        var closeBtn = new Button { Text = "✕ Close", CustomMinimumSize = new Vector2(76, 30) };
        closeBtn.Pressed += () => { _mapLegendPanel.Visible = false; };
        titleRow.AddChild(closeBtn);

        var subtitle = new Label { Text = "Every city, capital, banner, and territory border displays both a color and a distinct icon pip so relations are clear at a glance.", AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        subtitle.AddThemeFontSizeOverride("font_size", 12);
        subtitle.AddThemeColorOverride("font_color", new Color(0.78f, 0.84f, 0.92f, 1f));
        vbox.AddChild(subtitle);

        var settingsRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        settingsRow.AddThemeConstantOverride("separation", 16);
        vbox.AddChild(settingsRow);

        // These legend checkboxes repeat the dropdown's colorblind and reduce-effects toggles and
        // write the same GameSettings fields.
        var legendCbCheck = new CheckBox { Text = "🎨 Colorblind Palette", ButtonPressed = GameSettings.ColorblindPalette, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        legendCbCheck.Toggled += (pressed) => {
            GameSettings.ColorblindPalette = pressed;
            GameSettings.Save();
        };
        settingsRow.AddChild(legendCbCheck);

        var legendReduceCheck = new CheckBox { Text = "✨ Reduce Effects (Static Flags)", ButtonPressed = GameSettings.ReduceEffects, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        legendReduceCheck.Toggled += (pressed) => {
            GameSettings.ReduceEffects = pressed;
            GameSettings.Save();
        };
        settingsRow.AddChild(legendReduceCheck);

        // Keeps the legend checkboxes matching settings changed elsewhere. SetPressedNoSignal
        // avoids firing Toggled, which would save again and could loop. IsInstanceValid guards
        // against a freed checkbox, since this handler is never unsubscribed.
        GameSettings.OnSettingsChanged += () => {
            if (GodotObject.IsInstanceValid(legendCbCheck)) legendCbCheck.SetPressedNoSignal(GameSettings.ColorblindPalette);
            if (GodotObject.IsInstanceValid(legendReduceCheck)) legendReduceCheck.SetPressedNoSignal(GameSettings.ReduceEffects);
        };

        vbox.AddChild(new HSeparator());

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        vbox.AddChild(scroll);

        _mapLegendContentVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _mapLegendContentVBox.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_mapLegendContentVBox);

        // Content is filled only after the scroll VBox exists; RebuildMapLegendContent writes into
        // _mapLegendContentVBox.
        RebuildMapLegendContent();

        var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer != null) canvasLayer.AddChild(_mapLegendPanel);
        else AddChild(_mapLegendPanel);
    }
}
