using Godot;
using System;
using System.Text.Json;
using Kingdom.Shared;

// ============================================================================
// GAME LOOP MANAGER (Client State) 
// ============================================================================
public partial class GameLoopManager : Node
{
    /// <summary>
    /// Builds the hidden admin overlay once; ToggleAdminMenu only flips its visibility. Widgets are
    /// kept in fields so later calls can update the selected-building and status labels without
    /// rebuilding the tree.
    /// </summary>
    private void SetupAdminTestingMenuModal()
    {
        // Create centered overlay Panel
        _adminMenuPanel = new Panel
        {
            Name = "AdminTestingPanel",
            Visible = false,
            CustomMinimumSize = new Vector2(660, 560),
            ClipContents = true
        };
        _adminMenuPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Offsets are half the 660x560 minimum size, so with the Center anchor the panel stays
        // centred on screen at any resolution. Change these together with CustomMinimumSize.
        _adminMenuPanel.OffsetLeft = -330;
        _adminMenuPanel.OffsetRight = 330;
        _adminMenuPanel.OffsetTop = -280;
        _adminMenuPanel.OffsetBottom = 280;

        var styleBox = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.10f, 0.15f, 0.98f),
            BorderColor = new Color(1f, 0.85f, 0.25f, 1f), // Gold
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 12,
            CornerRadiusTopRight = 12,
            CornerRadiusBottomLeft = 12,
            CornerRadiusBottomRight = 12
        };
        _adminMenuPanel.AddThemeStyleboxOverride("panel", styleBox);

        var mainVBox = new VBoxContainer();
        // FullRect plus the inset offsets below gives a 20px side and 16px vertical margin inside
        // the rounded border.
        mainVBox.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        mainVBox.OffsetLeft = 20;
        mainVBox.OffsetRight = -20;
        mainVBox.OffsetTop = 16;
        mainVBox.OffsetBottom = -16;
        mainVBox.AddThemeConstantOverride("separation", 10);
        _adminMenuPanel.AddChild(mainVBox);

        // 1. Header with title and close button
        var headerHBox = new HBoxContainer();

        var titleLabel = new Label
        {
            Text = "⚡ ADMIN TESTING CONSOLE",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 18);
        titleLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.25f, 1f));
        headerHBox.AddChild(titleLabel);

        _adminMenuCloseBtn = new Button { Text = "✖ Close", CustomMinimumSize = new Vector2(80, 28) };
        // Closing only hides the panel; it stays in the tree and keeps its toggle state for the
        // next open.
        _adminMenuCloseBtn.Pressed += () => _adminMenuPanel.Visible = false;
        headerHBox.AddChild(_adminMenuCloseBtn);
        mainVBox.AddChild(headerHBox);

        var subtitleLabel = new Label
        {
            Text = "Developer & QA tools for rapid progression, mechanics testing, and state resets.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        subtitleLabel.AddThemeFontSizeOverride("font_size", 12);
        subtitleLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.75f, 0.85f, 1f));
        mainVBox.AddChild(subtitleLabel);

        mainVBox.AddChild(new HSeparator());

        // 2. Content Scroll
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        mainVBox.AddChild(scroll);

        var contentVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        contentVBox.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(contentVBox);

        // Section A: Toggles
        var togglesTitle = new Label { Text = "🔧 INSTANT MECHANICS TOGGLES" };
        togglesTitle.AddThemeFontSizeOverride("font_size", 13);
        togglesTitle.AddThemeColorOverride("font_color", new Color(0.9f, 0.75f, 0.3f, 1f));
        contentVBox.AddChild(togglesTitle);

        // Each checkbox starts from the current flag value, so reopening the menu reflects flags
        // set elsewhere instead of resetting them.
        _instantLevelToggle = new CheckBox
        {
            Text = "⚡ Instant Leveling (Upgrade completes with 0s duration & no wait)",
            ButtonPressed = IsInstantLevelingEnabled,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _instantLevelToggle.Toggled += (bool pressed) =>
        {
            IsInstantLevelingEnabled = pressed;
            SetAdminStatus(pressed ? "Instant Leveling ENABLED" : "Instant Leveling disabled", pressed ? Colors.LightGreen : Colors.White);
            // The side panel is refreshed so costs and timers shown for the selected building pick
            // up the new mode at once.
            RefreshPanel();
        };
        contentVBox.AddChild(_instantLevelToggle);

        _instantTrainToggle = new CheckBox
        {
            Text = "⚔️ Instant Troop Training (Barracks recruits immediately without wait)",
            ButtonPressed = IsInstantTrainingEnabled,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _instantTrainToggle.Toggled += (bool pressed) =>
        {
            IsInstantTrainingEnabled = pressed;
            SetAdminStatus(pressed ? "Instant Training ENABLED" : "Instant Training disabled", pressed ? Colors.LightGreen : Colors.White);
            RefreshPanel();
        };
        contentVBox.AddChild(_instantTrainToggle);

        _infiniteResourcesToggle = new CheckBox
        {
            Text = "♾️ Free / Infinite Resources (Ignore Wood, Food, Stone, Iron costs)",
            ButtonPressed = IsInfiniteResourcesEnabled,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _infiniteResourcesToggle.Toggled += (bool pressed) =>
        {
            IsInfiniteResourcesEnabled = pressed;
            SetAdminStatus(pressed ? "Free Resources Mode ENABLED" : "Free Resources Mode disabled", pressed ? Colors.LightGreen : Colors.White);
            RefreshPanel();
        };
        contentVBox.AddChild(_infiniteResourcesToggle);

        contentVBox.AddChild(new HSeparator());

        // Section B: Selected Building Actions
        var buildingTitle = new Label { Text = "🏛️ SELECTED BUILDING ACTIONS" };
        buildingTitle.AddThemeFontSizeOverride("font_size", 13);
        buildingTitle.AddThemeColorOverride("font_color", new Color(0.9f, 0.75f, 0.3f, 1f));
        contentVBox.AddChild(buildingTitle);

        // This text is rewritten by UpdateAdminMenuDisplay on each open and after every building
        // action; the idle wording there must match this one.
        _adminSelectedBuildingLabel = new Label
        {
            Text = "Selected: None (Click any building on the map)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _adminSelectedBuildingLabel.AddThemeFontSizeOverride("font_size", 13);
        _adminSelectedBuildingLabel.AddThemeColorOverride("font_color", new Color(0.4f, 0.85f, 1f, 1f));
        contentVBox.AddChild(_adminSelectedBuildingLabel);

        var bldHBox = new HBoxContainer();
        bldHBox.AddThemeConstantOverride("separation", 8);

        var btnUpgradeOnce = new Button
        {
            Text = "⚡ Instant Upgrade (+1 Lv)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnUpgradeOnce.Pressed += AdminInstantUpgradeSelectedBuilding;
        bldHBox.AddChild(btnUpgradeOnce);

        var btnSetLvl10 = new Button { Text = "Set Lv 10", CustomMinimumSize = new Vector2(70, 0) };
        // Fixed target levels; the value is passed to the server and then applied locally only if
        // the server accepts it.
        btnSetLvl10.Pressed += () => AdminSetSelectedBuildingLevel(10);
        bldHBox.AddChild(btnSetLvl10);

        var btnSetLvl30 = new Button { Text = "Set Lv 30", CustomMinimumSize = new Vector2(70, 0) };
        btnSetLvl30.Pressed += () => AdminSetSelectedBuildingLevel(30);
        bldHBox.AddChild(btnSetLvl30);

        var btnSetLvl60 = new Button { Text = "Set Lv 60", CustomMinimumSize = new Vector2(70, 0) };
        btnSetLvl60.Pressed += () => AdminSetSelectedBuildingLevel(60);
        bldHBox.AddChild(btnSetLvl60);

        var btnSetLvl1 = new Button { Text = "Set Lv 1", CustomMinimumSize = new Vector2(65, 0) };
        btnSetLvl1.Pressed += () => AdminSetSelectedBuildingLevel(1);
        bldHBox.AddChild(btnSetLvl1);

        contentVBox.AddChild(bldHBox);

        contentVBox.AddChild(new HSeparator());

        // Section C: Realm & Resources Actions
        var globalTitle = new Label { Text = "🌍 REALM & RESOURCE TESTING ACTIONS" };
        globalTitle.AddThemeFontSizeOverride("font_size", 13);
        globalTitle.AddThemeColorOverride("font_color", new Color(0.9f, 0.75f, 0.3f, 1f));
        contentVBox.AddChild(globalTitle);

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 8);

        var btnMaxBuildings = new Button
        {
            Text = "🏰 Max All (Lv. 60)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnMaxBuildings.Pressed += AdminMaxAllBuildings;
        grid.AddChild(btnMaxBuildings);

        var btnMaxDefenses = new Button
        {
            Text = "🛡️ Max Defenses",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnMaxDefenses.Pressed += AdminMaxDefenses;
        grid.AddChild(btnMaxDefenses);

        var btnGiveRes = new Button
        {
            Text = "💰 +1M All Resources",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // The same amount is granted to every resource, including Diamonds.
        btnGiveRes.Pressed += () => AdminGiveResources(1000000);
        grid.AddChild(btnGiveRes);

        var btnGiveTroop = new Button
        {
            Text = "⚔️ +10K Troops",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnGiveTroop.Pressed += () => AdminAddTroops(10000);
        grid.AddChild(btnGiveTroop);

        var btnCompleteMarch = new Button
        {
            Text = "⏩ Complete Marches",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnCompleteMarch.Pressed += AdminCompleteMarches;
        grid.AddChild(btnCompleteMarch);

        var btnReset = new Button
        {
            Text = "⚠️ Reset City (Lv. 1)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnReset.AddThemeColorOverride("font_color", new Color(1f, 0.45f, 0.45f, 1f));
        btnReset.Pressed += AdminResetCity;
        grid.AddChild(btnReset);

        contentVBox.AddChild(grid);

        contentVBox.AddChild(new HSeparator());

        // Section D: Alliance Testing Actions
        var allianceTitle = new Label { Text = "🛡️ ALLIANCE TESTING ACTIONS" };
        allianceTitle.AddThemeFontSizeOverride("font_size", 13);
        allianceTitle.AddThemeColorOverride("font_color", new Color(0.9f, 0.75f, 0.3f, 1f));
        contentVBox.AddChild(allianceTitle);

        var allianceGrid = new GridContainer { Columns = 2 };
        allianceGrid.AddThemeConstantOverride("h_separation", 10);
        allianceGrid.AddThemeConstantOverride("v_separation", 8);

        var btnGiveDonate = new Button { Text = "💰 +100K Funds", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Argument order is funds, four storehouse amounts, XP, honor, then whether to refill
        // charges; zeros leave a value untouched.
        btnGiveDonate.Pressed += () => AdminGiveAllianceResources(100000, 0, 0, 0, 0, 0, 0, false);
        allianceGrid.AddChild(btnGiveDonate);

        var btnGiveStorehouse = new Button { Text = "🏦 +1M Storehouse", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        btnGiveStorehouse.Pressed += () => AdminGiveAllianceResources(0, 1000000, 1000000, 1000000, 1000000, 0, 0, false);
        allianceGrid.AddChild(btnGiveStorehouse);

        var btnGiveCharges = new Button { Text = "⚡ Refill Charges", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        btnGiveCharges.Pressed += () => AdminGiveAllianceResources(0, 0, 0, 0, 0, 0, 0, true);
        allianceGrid.AddChild(btnGiveCharges);

        var btnGiveXP = new Button { Text = "⭐ +10K XP", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        btnGiveXP.Pressed += () => AdminGiveAllianceResources(0, 0, 0, 0, 0, 10000, 0, false);
        allianceGrid.AddChild(btnGiveXP);

        var btnGiveHonor = new Button { Text = "🎖️ +10K Honor", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        btnGiveHonor.Pressed += () => AdminGiveAllianceResources(0, 0, 0, 0, 0, 0, 10000, false);
        allianceGrid.AddChild(btnGiveHonor);

        var btnMaxAll = new Button
        {
            Text = "🚀 Max Test All",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnMaxAll.Pressed += () => AdminGiveAllianceResources(1000000, 5000000, 5000000, 5000000, 5000000, 50000, 50000, true);
        allianceGrid.AddChild(btnMaxAll);

        var btnCastleLv5 = new Button
        {
            Text = "🏰 Capital Castle Lv.5",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // Async lambda handlers run as fire-and-forget; the status label is the only feedback if
        // the request fails.
        btnCastleLv5.Pressed += async () =>
        {
            SetAdminStatus("Setting Capital Castle to Lv. 5...", Colors.Yellow);
            var resp = await NetworkClient.Instance.AdminSetCapitalCastleLevelAsync(5);
            SetAdminStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
            Log($"⚡ [Admin] {resp.Message}");
            // The capital view is only rebuilt when it is the active view, so the new castle level
            // shows without forcing a view change.
            if (IsInCapitalView) await EnterCapitalViewAsync();
        };
        allianceGrid.AddChild(btnCastleLv5);

        var btnCastleLv20 = new Button
        {
            Text = "🏰 Capital Castle Lv.20",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        btnCastleLv20.Pressed += async () =>
        {
            SetAdminStatus("Setting Capital Castle to Lv. 20...", Colors.Yellow);
            var resp = await NetworkClient.Instance.AdminSetCapitalCastleLevelAsync(20);
            SetAdminStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
            Log($"⚡ [Admin] {resp.Message}");
            if (IsInCapitalView) await EnterCapitalViewAsync();
        };
        allianceGrid.AddChild(btnCastleLv20);

        contentVBox.AddChild(allianceGrid);

        // The status label sits on mainVBox below the scroll area, so it stays visible however far
        // the content is scrolled.
        _adminStatusLabel = new Label
        {
            Text = "Ready.",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _adminStatusLabel.AddThemeFontSizeOverride("font_size", 12);
        _adminStatusLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.85f, 0.7f, 1f));
        mainVBox.AddChild(_adminStatusLabel);

        // Add to CanvasLayer for modal overlay popup over the buildings
        var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvasLayer != null)
            canvasLayer.AddChild(_adminMenuPanel);
        else
            AddChild(_adminMenuPanel);
    }
    /// <summary>
    /// Does nothing until SetupAdminTestingMenuModal has built the panel.
    /// </summary>
    private void ToggleAdminMenu()
    {
        if (_adminMenuPanel == null) return;

        // The system dropdown is closed first so the two overlays never show at the same time.
        if (_systemDropdownPanel != null)
            _systemDropdownPanel.Visible = false;

        _adminMenuPanel.Visible = !_adminMenuPanel.Visible;
        if (_adminMenuPanel.Visible)
        {
            // The selected building may have changed while the menu was hidden, so its label is
            // refreshed on every open.
            UpdateAdminMenuDisplay();
            _adminMenuCloseBtn?.GrabFocus();
        }
    }
    private void UpdateAdminMenuDisplay()
    {
        if (_adminSelectedBuildingLabel != null)
        {
            if (_selectedSlot != null && _selectedSlot.BuildingData != null)
            {
                var b = _selectedSlot.BuildingData;
                _adminSelectedBuildingLabel.Text = $"Selected: {b.Type} (Level {b.Level})";
            }
            else
            {
                _adminSelectedBuildingLabel.Text = $"Selected: None (Click any building on the map)";
            }
        }
    }
    /// <summary>
    /// A null color resets the tint to white; the label colour comes from Modulate, which
    /// multiplies over the font colour override.
    /// </summary>
    private void SetAdminStatus(string text, Color? color = null)
    {
        if (_adminStatusLabel != null)
        {
            _adminStatusLabel.Text = text;
            _adminStatusLabel.Modulate = color ?? Colors.White;
        }
    }
    /// <summary>
    /// async void because it is wired straight to a button; exceptions are not observed by any
    /// caller.
    /// </summary>
    private async void AdminInstantUpgradeSelectedBuilding()
    {
        // Needs a slot with building data; an empty slot gets a warning and sends no request.
        if (_selectedSlot == null || _selectedSlot.BuildingData == null)
        {
            SetAdminStatus("⚠️ Please select a building first!", Colors.Orange);
            return;
        }
        // Captured before the await so the upgrade applies to the building selected at press time,
        // even if selection changes while waiting.
        var b = _selectedSlot.BuildingData;
        SetAdminStatus($"Upgrading {b.Type}...", Colors.Yellow);

        var response = await NetworkClient.Instance.AdminInstantUpgradeBuildingAsync(b.Id, b.Type);
        SetAdminStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {response.Message}");

        // Local state is changed only after the server accepts, so a rejected request leaves the
        // display as it was.
        if (response.Success)
        {
            // Applied locally first for immediate feedback; the full fetch below then overwrites
            // it with the server's state.
            b.InstantCompleteUpgrade();
            _selectedSlot.UpdateDisplay();
            RefreshPanel();
            UpdateAdminMenuDisplay();
            // Resync full state
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            // A null fetch result keeps the optimistic local values rather than clearing state.
            if (state != null) HandleStateReceived(state);
        }
    }
    private async void AdminSetSelectedBuildingLevel(int level)
    {
        if (_selectedSlot == null || _selectedSlot.BuildingData == null)
        {
            SetAdminStatus("⚠️ Please select a building first!", Colors.Orange);
            return;
        }
        var b = _selectedSlot.BuildingData;
        SetAdminStatus($"Setting {b.Type} to Level {level}...", Colors.Yellow);

        var response = await NetworkClient.Instance.AdminSetBuildingLevelAsync(b.Id, b.Type, level);
        SetAdminStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {response.Message}");

        if (response.Success)
        {
            // Same ordering as the upgrade: local level, slot visual, panel, label, then a full
            // resync.
            b.InstantSetLevel(level);
            _selectedSlot.UpdateDisplay();
            RefreshPanel();
            UpdateAdminMenuDisplay();
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }
    private async void AdminMaxAllBuildings()
    {
        SetAdminStatus("Maxing all city buildings to Level 60...", Colors.Yellow);
        var response = await NetworkClient.Instance.AdminMaxAllBuildingsAsync();
        SetAdminStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {response.Message}");

        if (response.Success)
        {
            foreach (var slot in _slots)
            {
                // A BuildingId of 0 marks an empty slot and is skipped; BuildingData may still be
                // null on an occupied slot, hence the null-conditional.
                if (slot.BuildingId != 0)
                {
                    // Must match the level 60 the server uses for max-all, or the display flickers
                    // until the resync lands.
                    slot.BuildingData?.InstantSetLevel(GameConstants.MaxLevel);
                    slot.UpdateDisplay();
                }
            }
            RefreshPanel();
            UpdateAdminMenuDisplay();
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }
    private async void AdminMaxDefenses()
    {
        SetAdminStatus("Fortifying defenses to Tier 3 Citadel & 100% HP...", Colors.Yellow);
        var response = await NetworkClient.Instance.AdminMaxDefensesAsync();
        SetAdminStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {response.Message}");

        if (response.Success)
        {
            // Defenses have no local mirror here, so the server state is fetched before the wall
            // modal is redrawn.
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
            RefreshWallModalDisplay();
        }
    }
    private async void AdminGiveResources(long amount)
    {
        SetAdminStatus($"Granting +{amount:N0} to all resources...", Colors.Yellow);
        // The same amount goes to all five server fields, in an order that has to match the five
        // local fields updated below.
        var response = await NetworkClient.Instance.AdminGiveResourcesAsync(amount, amount, amount, amount, amount);
        SetAdminStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        Log($"⚡ [Admin] {response.Message}");
        if (response.Success)
        {
            // Added locally for immediate feedback; HandleStateReceived then replaces these with
            // the server totals. With 1,000,000 per press the long totals have ample headroom.
            Food += amount;
            Wood += amount;
            Stone += amount;
            Iron += amount;
            Diamonds += amount;
            UpdateUI();
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }
    private async void AdminAddTroops(int amount)
    {
        SetAdminStatus($"Enlisting +{amount:N0} troops of each type...", Colors.Yellow);
        // Each troop type is sent as its own awaited request, in sequence. Responses are ignored,
        // so the success message shows even if some of the calls fail.
        await NetworkClient.Instance.AdminAddTroopsAsync(amount, TroopType.Knights);
        await NetworkClient.Instance.AdminAddTroopsAsync(amount, TroopType.Spearmen);
        await NetworkClient.Instance.AdminAddTroopsAsync(amount, TroopType.Cavalry);
        await NetworkClient.Instance.AdminAddTroopsAsync(amount, TroopType.Bowmen);
        await NetworkClient.Instance.AdminAddTroopsAsync(amount, TroopType.Mages);
        SetAdminStatus($"⚡ +{amount:N0} added to all 5 troop types!", Colors.LightGreen);
        Log($"⚡ [Admin] Added +{amount:N0} to Knights, Spearmen, Cavalry, Bowmen, and Mages!");
        // The resync runs on every press, so the troop counts shown come from the server
        // regardless of which calls succeeded.
        var state = await NetworkClient.Instance.FetchGameStateAsync();
        if (state != null) HandleStateReceived(state);
        UpdateUI();
    }
}
