/*
 * Builds the top HUD bar, the ☰ Kingdom Menu dropdown, the relation legend modal and the right
 * action column as Godot nodes made in code, attached under CanvasLayer when it exists.
 * SetupTopHud is the entry point: it restyles scene labels, adds the stamina cluster, spacers and
 * menu button, and pins the HUD children into a fixed order. It then fills the right column,
 * builds the dropdown, measures its width, builds the legend and applies the current view context.
 * The dropdown is sized and placed from the menu button's rect each time it opens and on every
 * viewport resize while open. Each settings checkbox writes its GameSettings value and saves at
 * once; the legend's two checkboxes follow OnSettingsChanged.
 */
using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class GameLoopManager : Node
{
    // ── Top HUD: resources, stamina, system menu ──────────────────────────
    private void SetupTopHud()
    {
        // Without the HUD container the method returns before anything is built, so the dropdown,
        // legend, right column and viewport hook are all left unset; the toggles below check for
        // those null fields or build lazily.
        var hud = GetNodeOrNull<HBoxContainer>("CanvasLayer/HUD");
        if (hud == null) return;

        hud.AddThemeConstantOverride("separation", 8);

        // Hide legacy flat HUD buttons
        if (_guideBtn != null) _guideBtn.Visible = false;
        if (_buildWallsBtn != null) _buildWallsBtn.Visible = false;
        if (_logoffBtn != null) _logoffBtn.Visible = false;
        // Unlike the three hidden above, these are forced visible here, so a scene that hid them
        // still shows them.
        if (_defensesBtn != null) _defensesBtn.Visible = true;
        if (_starwardensBtn != null) _starwardensBtn.Visible = true;
        if (_summonBtn != null) _summonBtn.Visible = true;

        if (_playerInfoLabel != null)
        {
            // ShrinkCenter keeps the label at its own width, so the two ExpandFill spacers added
            // below take the leftover space instead.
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
        // The "--" placeholder stays until stamina is written elsewhere. Labels ignore the mouse
        // by default in Godot, so MouseFilter Stop is what lets the tooltip appear.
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
        // Only opens the refill modal; the refill itself is handled elsewhere.
        _staminaRefillBtn.Pressed += OpenStaminaRefillModal;
        _staminaHudBox.AddChild(_staminaRefillBtn);

        // Starts hidden with placeholder text; UpdateThreatHudDisplay, called once the HUD order
        // is set, is what refreshes it.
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
        // Jumps straight to the Overview tab of the Alliance Hub rather than its default tab.
        _threatHudBtn.Pressed += () => OpenAllianceHub("Overview");
        _staminaHudBox.AddChild(_threatHudBtn);

        hud.AddChild(_staminaHudBox);

        // The two ExpandFill spacers split the free width equally, so the middle group (player
        // info, troops, stamina) stays centred between the resources and the menu button.
        // MouseFilter Ignore keeps them from catching clicks.
        _hudLeftSpacer = new Control { Name = "HudLeftSpacer", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.AddChild(_hudLeftSpacer);
        _hudRightSpacer = new Control { Name = "HudRightSpacer", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.AddChild(_hudRightSpacer);

        _systemMenuBtn = new Button { Name = "SystemMenuButton", Text = "☰", CustomMinimumSize = new Vector2(48, 40) };
        _systemMenuBtn.AddThemeColorOverride("font_color", new Color(0.9f, 0.95f, 1f));
        _systemMenuBtn.Pressed += ToggleSystemDropdown;
        hud.AddChild(_systemMenuBtn);

        // A GoldLabel already in the scene is reused as it is; only when absent is one made with
        // its own framed style, and either way it joins the ordering below.
        _goldLabel = hud.GetNodeOrNull<Label>("GoldLabel");
        if (_goldLabel == null)
        {
            // The label shows the compact FormatMetric text while the tooltip shows the full
            // number with group separators, so 1234567 appears in the tooltip as 1,234,567 in a
            // culture that uses commas.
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

        // Pins the HUD left to right: six resource labels, left spacer, player info, troops,
        // stamina cluster, right spacer, menu button. The moves run in ascending index, so when
        // every listed node exists each lands after the ones placed before it and any other HUD
        // child is pushed past index 11.
        if (_foodLabel != null) hud.MoveChild(_foodLabel, 0);
        if (_woodLabel != null) hud.MoveChild(_woodLabel, 1);
        if (_stoneLabel != null) hud.MoveChild(_stoneLabel, 2);
        if (_ironLabel != null) hud.MoveChild(_ironLabel, 3);
        if (_goldLabel != null) hud.MoveChild(_goldLabel, 4);
        if (_diamondLabel != null) hud.MoveChild(_diamondLabel, 5);
        hud.MoveChild(_hudLeftSpacer, 6);
        if (_playerInfoLabel != null) hud.MoveChild(_playerInfoLabel, 7);
        if (_troopsLabel != null) hud.MoveChild(_troopsLabel, 8);
        hud.MoveChild(_staminaHudBox, 9);
        hud.MoveChild(_hudRightSpacer, 10);
        hud.MoveChild(_systemMenuBtn, 11);
        // Runs after the reorder, once the threat button sits in its final slot.
        UpdateThreatHudDisplay();

        SetupRightActionColumn();

        // ── System dropdown panel ──
        var dropdownStyle = UiStyle.PanelBox();
        // Starts hidden. ClipContents keeps the list inside the height PositionSystemDropdown
        // gives it, and ZIndex 25 keeps it under the legend's 30.
        _systemDropdownPanel = new PanelContainer
        {
            Name = "SystemDropdownPanel",
            Visible = false,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = 25
        };
        _systemDropdownPanel.AddThemeStyleboxOverride("panel", dropdownStyle);
        // Layout: title on top, then the scroll list, which ExpandFill lets take whatever height
        // the panel has, then the separator and Log Off below it.
        var dropVbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        dropVbox.AddThemeConstantOverride("separation", 10);
        _systemDropdownPanel.AddChild(dropVbox);

        _systemDropdownTitle = new Label { Text = "Kingdom Menu", ThemeTypeVariation = "TitleLabel", HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        dropVbox.AddChild(_systemDropdownTitle);

        // Horizontal scrolling is off, so the panel's width has to come from
        // ComputeSystemDropdownMinWidth for entries not to be cut.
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
        // The admin button is lifted out of its current parent because Godot refuses AddChild for
        // a node that already has one; it is then restyled to match MakeMenuButton entries.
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

        // Each entry's action hides the dropdown first, so the menu never stays open over the
        // panel it opens.
        _systemDropdownScrollVBox.AddChild(MakeMenuButton("📖 Game Guide", () =>
        {
            _systemDropdownPanel.Visible = false;
            // The guide opens only if its panel exists, always at the first tab, with focus on its
            // close button.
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

        // Starts hidden; UpdateSystemDropdownContext shows it only on the world map. The press
        // handler toggles view only while the map is visible, so a press from any other view just
        // closes the menu.
        _menuEnterCityBtn = MakeMenuButton("🏰 Enter City", () =>
        {
            _systemDropdownPanel.Visible = false;
            if (_worldMapView != null && _worldMapView.Visible)
                ToggleView();
        });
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
            // The returned task is discarded, so the menu closes at once and the check runs on
            // without being awaited.
            _ = RunInGameUpdateCheckAsync(true);
        });
        _systemDropdownScrollVBox.AddChild(_menuCheckUpdatesBtn);

        // SETTINGS section
        _systemDropdownScrollVBox.AddChild(MakeSectionHeader("SETTINGS"));
        // Each checkbox starts from the saved GameSettings value rather than a default.
        _menuColorblindCheck = new CheckBox {
            Text = "🎨 Colorblind Palette",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ButtonPressed = GameSettings.ColorblindPalette,
            ClipText = false,
            AutowrapMode = TextServer.AutowrapMode.Off,
            TooltipText = "Use high-contrast Okabe-Ito colorblind-safe relation colors with distinct pips"
        };
        // Every toggle writes the setting and saves at once; there is no separate apply step.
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
            // Besides the local save, the choice is handed to NetworkClient's async update when an
            // instance exists, without awaiting it; with no instance only the local setting
            // changes.
            NetworkClient.Instance?.UpdatePlayerAutoReinforceOptOutAsync(pressed);
        };
        _systemDropdownScrollVBox.AddChild(_menuAutoReinforceOptOutCheck);

        // The separator and Log Off go into dropVbox, outside the scroll list, so Log Off stays in
        // view however far the list scrolls.
        _systemDropdownSeparator = new HSeparator();
        dropVbox.AddChild(_systemDropdownSeparator);

        _systemDropdownLogoffBtn = MakeMenuButton("🚪 Log Off", () =>
        {
            _systemDropdownPanel.Visible = false;
            OnLogoffClicked();
        });
        _systemDropdownLogoffBtn.ThemeTypeVariation = "DangerButton";
        dropVbox.AddChild(_systemDropdownLogoffBtn);

        // Measured only after every entry is added, since ComputeSystemDropdownMinWidth reads the
        // children; the field's current value acts as the floor.
        _systemDropdownMinWidth = ComputeSystemDropdownMinWidth(dropdownStyle);
        _systemDropdownPanel.CustomMinimumSize = new Vector2(_systemDropdownMinWidth, 0);

        // Attached under CanvasLayer so it draws in the same layer as the HUD; only without one
        // does it hang off this node.
        var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer != null) canvasLayer.AddChild(_systemDropdownPanel);
        else AddChild(_systemDropdownPanel);

        // The flag stops a second SetupTopHud call from subscribing the resize handler twice.
        if (!_viewportSizeHooked)
        {
            GetViewport().SizeChanged += OnViewportSizeChanged;
            _viewportSizeHooked = true;
        }

        // The legend is built eagerly here; SetupMapLegendModal returns early if it already
        // exists, so a later toggle reuses this panel.
        SetupMapLegendModal();
        // Applies the view context once now; ToggleSystemDropdown repeats this each time the menu
        // opens.
        UpdateSystemDropdownContext();
    }

    private void SetupMapLegendModal()
    {
        // Guards against building a second legend panel when called again from
        // ToggleMapLegendModal.
        if (_mapLegendPanel != null) return;
        // Fixed size 540×460 at (370, 130), not recentred on resize. ZIndex 30 puts it above the
        // Kingdom Menu's 25.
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

        // A plain Panel does not lay out its children, so the margin container is given the
        // panel's full size by hand.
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
        // Close only hides the panel; it is kept for reuse by the next toggle.
        closeBtn.Pressed += () => { _mapLegendPanel.Visible = false; };
        titleRow.AddChild(closeBtn);

        var subtitle = new Label { Text = "Every city, capital, banner, and territory border displays both a color and a distinct icon pip so relations are clear at a glance.", AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        subtitle.AddThemeFontSizeOverride("font_size", 12);
        subtitle.AddThemeColorOverride("font_color", new Color(0.78f, 0.84f, 0.92f, 1f));
        vbox.AddChild(subtitle);

        var settingsRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        settingsRow.AddThemeConstantOverride("separation", 16);
        vbox.AddChild(settingsRow);

        // A second pair of checkboxes bound to the same GameSettings values as the Kingdom Menu's,
        // saving the same way.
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

        // SetPressedNoSignal updates the boxes without firing Toggled, so a change does not
        // trigger another Save. IsInstanceValid skips boxes that have already been freed, since
        // this handler can outlive them.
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

        // Filled once here; later calls to RebuildMapLegendContent clear the rows and fill them
        // again.
        RebuildMapLegendContent();

        var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer != null) canvasLayer.AddChild(_mapLegendPanel);
        else AddChild(_mapLegendPanel);
    }

    /// <summary>
    /// One row per relation, in the order RelationColors gives, drawn in the palette the settings
    /// choose: a swatch in the relation's fill with its edge as border, the pip and the name, and
    /// what the relation means.
    /// </summary>
    private void RebuildMapLegendContent()
    {
        // Nothing to fill until SetupMapLegendModal has made the content box.
        if (_mapLegendContentVBox == null) return;
        // QueueFree deletes the old rows at the end of the frame, so for that frame they sit
        // before the new rows appended below.
        foreach (var child in _mapLegendContentVBox.GetChildren()) child.QueueFree();

        foreach (var style in Kingdom.Shared.Territory.RelationColors.GetAllLegendEntries(GameSettings.ColorblindPalette))
        {
            var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 10);

            var swatch = new Panel { CustomMinimumSize = new Vector2(34f, 34f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            // The swatch fill is the relation's primary colour and its 3 px border the edge
            // colour, both parsed from hex strings by Color.FromHtml.
            swatch.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = Color.FromHtml(style.PrimaryHex),
                BorderColor = Color.FromHtml(style.EdgeHex),
                BorderWidthLeft = 3, BorderWidthRight = 3, BorderWidthTop = 3, BorderWidthBottom = 3,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6
            });
            row.AddChild(swatch);

            var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            // The pulse note follows the map: with Reduce Effects on, at-war borders stay still.
            string pulse = style.PulsesRed && !GameSettings.ReduceEffects ? "  · pulsing border" : "";
            // Trim drops the leading space when the pip symbol is empty, so an empty pip with a
            // name "Name" gives "Name" instead of " Name".
            var name = new Label { Text = $"{style.PipSymbol} {style.DisplayName}{pulse}".Trim(), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            name.AddThemeFontSizeOverride("font_size", 14);
            name.AddThemeColorOverride("font_color", new Color(0.96f, 0.92f, 0.8f, 1f));
            text.AddChild(name);
            var desc = new Label { Text = style.LegendDescription, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            desc.AddThemeFontSizeOverride("font_size", 12);
            desc.AddThemeColorOverride("font_color", new Color(0.78f, 0.84f, 0.92f, 1f));
            text.AddChild(desc);
            row.AddChild(text);

            _mapLegendContentVBox.AddChild(row);
        }
    }

    /// <summary>Opens or closes the relation legend; it is built on first use.</summary>
    private void ToggleMapLegendModal()
    {
        // Built on first use when SetupTopHud did not reach SetupMapLegendModal.
        if (_mapLegendPanel == null) SetupMapLegendModal();
        _mapLegendPanel.Visible = !_mapLegendPanel.Visible;
        // MoveToFront makes it the last child of its parent, drawing above siblings added after
        // it.
        if (_mapLegendPanel.Visible) _mapLegendPanel.MoveToFront();
    }

    /// <summary>Opens or closes the ☰ Kingdom Menu below its HUD button.</summary>
    private void ToggleSystemDropdown()
    {
        if (_systemDropdownPanel == null) return;
        // The new state is worked out before any change, so the steps that prepare the menu run
        // only on opening.
        bool open = !_systemDropdownPanel.Visible;
        if (open)
        {
            // The admin menu and the dropdown never show together (ToggleAdminMenu closes this
            // one the same way).
            if (_adminMenuPanel != null) _adminMenuPanel.Visible = false;
            // Refreshes which entries show before the panel appears, so the items fit the current
            // view.
            UpdateSystemDropdownContext();
        }
        _systemDropdownPanel.Visible = open;
        if (open)
        {
            // Placed after Visible is set, and on every open, so a size or button move since last
            // time is picked up.
            PositionSystemDropdown();
            _systemDropdownPanel.MoveToFront();
        }
    }

    /// <summary>
    /// Puts the dropdown under the menu button, right edges aligned, kept inside the viewport; it
    /// is as tall as its items, or as the space below the button when that is less (the item list
    /// then scrolls).
    /// </summary>
    private void PositionSystemDropdown()
    {
        if (_systemDropdownPanel == null) return;
        const float Margin = 8f;
        var viewportSize = GetViewport().GetVisibleRect().Size;
        // Width never exceeds the viewport less 8 px each side; a 300 px menu in a 280 px viewport
        // gets 264 px.
        float width = Mathf.Min(_systemDropdownMinWidth, viewportSize.X - 2f * Margin);
        float right = viewportSize.X - Margin;
        // Without a laid-out menu button the dropdown sits just under the top HUD.
        float top = 56f;
        if (_systemMenuBtn != null && _systemMenuBtn.IsVisibleInTree())
        {
            var btnRect = _systemMenuBtn.GetGlobalRect();
            // The right edge follows the button's right edge, but never goes past 8 px inside the
            // viewport.
            right = Mathf.Min(btnRect.End.X, right);
            top = btnRect.End.Y + 4f;
        }
        // With right = 272 and width = 300, left would be −28 and is clamped to 8, so the panel
        // stays inside the left margin.
        float left = Mathf.Max(Margin, right - width);

        // The scroll area reports no height of its own, so the full height is the panel's fixed
        // part plus the item list.
        float wanted = _systemDropdownPanel.GetCombinedMinimumSize().Y
            + (_systemDropdownScrollVBox?.GetCombinedMinimumSize().Y ?? 0f);
        // Height is the wanted size, capped by the space below the button but at least 120. With a
        // viewport 600 tall and top 60 the cap is 532, so a wanted 700 gets 532; with a viewport
        // 150 tall the cap becomes 120.
        float height = Mathf.Min(wanted, Mathf.Max(120f, viewportSize.Y - top - Margin));

        _systemDropdownPanel.Position = new Vector2(left, top);
        _systemDropdownPanel.Size = new Vector2(width, height);
    }

    private void OnViewportSizeChanged()
    {
        // Only an open dropdown is moved; a closed one is placed anew by ToggleSystemDropdown when
        // it opens.
        if (_systemDropdownPanel != null && _systemDropdownPanel.Visible)
            PositionSystemDropdown();
    }

    /// <summary>
    /// Shows the menu items that fit the current view: Enter City only on the world map, Wall
    /// Builder only in the player's own city. It also puts back the update notice that
    /// SetUpdateBadge stored before the menu existed.
    /// </summary>
    private void UpdateSystemDropdownContext()
    {
        // Wall Builder hides both on the world map and in capital view; Enter City shows only on
        // the world map.
        bool onWorldMap = IsWorldMapView;
        if (_menuEnterCityBtn != null) _menuEnterCityBtn.Visible = onWorldMap;
        if (_menuWallsBtn != null) _menuWallsBtn.Visible = !onWorldMap && !IsInCapitalView;
        // Repositions the dropdown too when it is open.
        SetUpdateBadge(_pendingOptionalUpdateBuild);
    }

    /// <summary>A Kingdom Menu entry: full width, left-aligned, never clipped; tooltip optional.</summary>
    private Button MakeMenuButton(string text, Action onPressed, string tooltip = null)
    {
        var btn = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Alignment = HorizontalAlignment.Left,
            ClipText = false,
            AutowrapMode = TextServer.AutowrapMode.Off
        };
        // The tooltip is set only when given and non-empty, so other entries keep no tooltip.
        if (!string.IsNullOrEmpty(tooltip)) btn.TooltipText = tooltip;
        btn.Pressed += onPressed;
        return btn;
    }

    /// <summary>A small caption that heads a group of Kingdom Menu entries.</summary>
    private Label MakeSectionHeader(string title)
    {
        var header = new Label { Text = title, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        header.AddThemeFontSizeOverride("font_size", UiStyle.FontSmall);
        header.AddThemeColorOverride("font_color", UiStyle.Accent);
        return header;
    }

    /// <summary>
    /// Width that shows the widest entry of the Kingdom Menu unclipped, with the panel's content
    /// margins and room for the scroll bar; never less than the default width.
    /// </summary>
    private float ComputeSystemDropdownMinWidth(StyleBoxFlat panelStyle)
    {
        const float ScrollBarRoom = 12f;
        float widest = 0f;
        if (_systemDropdownScrollVBox != null)
        {
            foreach (var child in _systemDropdownScrollVBox.GetChildren())
            {
                // Only Control children are measured; any other node is skipped.
                if (child is Control c) widest = Mathf.Max(widest, c.GetCombinedMinimumSize().X);
            }
        }
        if (_systemDropdownTitle != null) widest = Mathf.Max(widest, _systemDropdownTitle.GetCombinedMinimumSize().X);
        if (_systemDropdownLogoffBtn != null) widest = Mathf.Max(widest, _systemDropdownLogoffBtn.GetCombinedMinimumSize().X);
        float margins = panelStyle != null ? panelStyle.ContentMarginLeft + panelStyle.ContentMarginRight : 0f;
        // With widest 220, margins 24 and 12 for the scroll bar the result is 256; if the field
        // already holds 280, 280 is kept.
        return Mathf.Max(_systemDropdownMinWidth, widest + margins + ScrollBarRoom);
    }

    /// <summary>
    /// Completes the right action column (the scene's Defenses, Starwardens and Summon buttons)
    /// with the Alliance Hub, General Mailbox and Battle Reports buttons and their unread badges.
    /// Buttons the scene already binds are kept; only missing ones are made.
    /// </summary>
    private void SetupRightActionColumn()
    {
        var column = GetNodeOrNull<Control>("CanvasLayer/RightActionBar");
        if (column == null) return;

        // ??= keeps a button the scene already bound and makes one only when the field is null.
        _allianceHudBtn ??= AddRightActionButton(column, "AllianceHudButton", "🛡️ Alliance", "Alliance Hub");
        _allianceHudBtn.Pressed += () => OpenAllianceHub();
        _allianceUnreadBadge ??= AddUnreadBadge(_allianceHudBtn);

        // Shown only while the player is in an alliance (UpdateDispatchesHudBadge).
        _dispatchesHudBtn ??= AddRightActionButton(column, "DispatchesHudButton", "📯 General Mailbox", "Alliance dispatches and contracts");
        // Visible only with an alliance id above zero; no id, or 0, hides it.
        _dispatchesHudBtn.Visible = _myAllianceId.HasValue && _myAllianceId.Value > 0;
        _dispatchesHudBtn.Pressed += () => OpenAllianceHub("Dispatches");
        _dispatchesUnreadBadge ??= AddUnreadBadge(_dispatchesHudBtn);

        _battleReportsBtn ??= AddRightActionButton(column, "BattleReportsButton", "⚔️ Reports", "Battle reports");
        _battleReportsBtn.Pressed += () => OpenBattleReportsList();
        _battleReportsUnreadBadge ??= AddUnreadBadge(_battleReportsBtn);
    }

    private static Button AddRightActionButton(Control column, string name, string text, string tooltip)
    {
        // New buttons go to the end of the column, after whatever it already holds.
        var btn = new Button { Name = name, Text = text, TooltipText = tooltip, CustomMinimumSize = new Vector2(0, 40) };
        column.AddChild(btn);
        return btn;
    }

    /// <summary>
    /// A hidden red count badge pinned to the top-right corner of a button, styled like the
    /// battle report tab badges; callers set its text and show it.
    /// </summary>
    private static Label AddUnreadBadge(Control host)
    {
        var badge = BattleReportListPanel.CreateTabUnreadBadge();
        badge.Name = "UnreadBadge";
        // Ignore lets clicks on the badge fall through to the host button.
        badge.MouseFilter = Control.MouseFilterEnum.Ignore;

        // Anchored to the host's top-right corner, overhanging it a little.
        badge.AnchorLeft = 1f;
        badge.AnchorRight = 1f;
        badge.AnchorTop = 0f;
        badge.AnchorBottom = 0f;
        // The offsets give a 22×20 box that runs from 16 px left of the host's right edge to 6 px
        // past it, and from 6 px above the top to 14 px below it.
        badge.OffsetLeft = -16f;
        badge.OffsetRight = 6f;
        badge.OffsetTop = -6f;
        badge.OffsetBottom = 14f;
        host.AddChild(badge);
        return badge;
    }
}
