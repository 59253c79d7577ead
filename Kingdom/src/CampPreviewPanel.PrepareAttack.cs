/*
 * Builds and drives the second "prepare attack" step of the camp preview panel, where the player
 * picks troop counts and a Starwarden group before dispatching or rallying. BuildStep2Hierarchy
 * creates every step-2 control once, hidden, and wires each troop slider, spin box, dropdown and
 * button to handler methods; it needs _rootVBox and _statusLabel to exist already.
 * EnterPrepareAttackStepAsync checks the target, loads the hero roster and groups into _groups,
 * shows step 2, then fills the dropdown, troops and power summary in that order.
 * OpenStackedGroupsEditor saves the current group ids before the Starwardens editor opens over
 * this panel. RefreshGroupsFromStackedModalAsync later compares the reloaded groups with those ids
 * to auto-select a newly created group.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;

[Godot.ScriptPath("res://CampPreviewPanel.cs")]
public partial class CampPreviewPanel : Panel
{
    /// <summary>
    /// Builds the whole step-2 tree once: a hidden two-column container placed above the status
    /// label, then a hidden summary bar and a hidden button row appended to the root VBox. Callers
    /// must have created _rootVBox and _statusLabel first, because both are dereferenced here.
    /// Controls that later code updates are stored in fields or in the troop dictionaries.
    /// Layout-only containers are kept only as locals.
    /// </summary>
    private void BuildStep2Hierarchy()
    {
        // Starts hidden, so step 1 keeps the screen until SetStepVisibility switches steps.
        _step2Container = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        _step2Container.AddThemeConstantOverride("separation", 10);

        // Position Step 2 container in root VBox so that bottom button row stays accessible
        // (below status label or replacing elements before footer)
        int statusIndex = _statusLabel.GetIndex();
        _rootVBox!.AddChild(_step2Container);
        // The index was read before AddChild, so this puts the container at the slot the status
        // label had in its own parent. When that parent is _rootVBox, the label and everything
        // after it shift down one slot.
        _rootVBox.MoveChild(_step2Container, statusIndex);

        // --- Two-column slight-scroll layout (MAIN = Army Troop Setup, secondary = Starwarden Group) ---
        var twoColumnHBox = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        twoColumnHBox.AddThemeConstantOverride("separation", 12);
        // Both columns share this row. Their widths come from the ratios passed to
        // CreateStep2ScrollableColumn, 0.55 and 0.45 here.
        _step2Container.AddChild(twoColumnHBox);

        // Left main column (55%): Army Troop Setup (scrollable)
        var (leftMainCol, troopsCol) = CreateStep2ScrollableColumn("⚔️ ARMY TROOP SETUP", 0.55f);
        twoColumnHBox.AddChild(leftMainCol);

        // 1. Compact auto-fill scout banner (shown only when successful scout data is used)
        _autoFillBannerPanel = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        var bannerStyle = new StyleBoxFlat
        {
            BgColor = new Godot.Color(0.08f, 0.22f, 0.14f, 0.92f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Godot.Color(0.35f, 0.85f, 0.52f, 0.85f),
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 10, ContentMarginRight = 10,
            ContentMarginTop = 6, ContentMarginBottom = 6
        };
        _autoFillBannerPanel.AddThemeStyleboxOverride("panel", bannerStyle);

        // The message is fixed text. Only the panel's visibility needs to change to show or hide
        // it.
        _autoFillBannerLabel = new Label
        {
            Text = "✅ Auto-filled from scout report. Adjust as needed.",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center
        };
        _autoFillBannerLabel.AddThemeFontSizeOverride("font_size", 13);
        _autoFillBannerLabel.AddThemeColorOverride("font_color", new Godot.Color(0.55f, 0.98f, 0.68f, 1f));
        _autoFillBannerPanel.AddChild(_autoFillBannerLabel);

        troopsCol.AddChild(_autoFillBannerPanel);

        // 2. Army size cap controls and quick-action buttons row
        var actionsFlow = new HFlowContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actionsFlow.AddThemeConstantOverride("h_separation", 8);
        actionsFlow.AddThemeConstantOverride("v_separation", 6);

        // Placeholder text. Both numbers are rewritten once troop counts and capacity are known.
        _armyCapacityLabel = new Label
        {
            Text = "Total Army: 0 / 250",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Godot.Vector2(120, 26),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center
        };
        _armyCapacityLabel.AddThemeFontSizeOverride("font_size", 14);
        _armyCapacityLabel.AddThemeColorOverride("font_color", new Godot.Color(0.88f, 0.94f, 1f, 1f));
        actionsFlow.AddChild(_armyCapacityLabel);

        var fillMaxBtn = new Button
        {
            Text = "⚡ Send All / Fill Max",
            CustomMinimumSize = new Godot.Vector2(124, 32),
            TooltipText = "Fill troops up to your maximum march capacity."
        };
        fillMaxBtn.AddThemeFontSizeOverride("font_size", 12);
        // Only wired here. The button keeps no reference, so the handler cannot be detached later
        // from this method.
        fillMaxBtn.Pressed += HandleFillMaxTroops;
        actionsFlow.AddChild(fillMaxBtn);

        var clearBtn = new Button
        {
            Text = "🔄 Clear",
            CustomMinimumSize = new Godot.Vector2(72, 32),
            TooltipText = "Reset all troop counts to 0."
        };
        clearBtn.AddThemeFontSizeOverride("font_size", 12);
        // Clear goes through its own handler rather than setting sliders directly, so any
        // bookkeeping in that handler still runs.
        clearBtn.Pressed += HandleClearTroops;
        actionsFlow.AddChild(clearBtn);

        troopsCol.AddChild(actionsFlow);

        // 3. Per-type rows grid aggregating slider, input box, and available label
        _troopSliders.Clear();
        _troopSpinBoxes.Clear();
        _troopAvailLabels.Clear();

        // Builds one row per troop type, in the order AllTroopTypes yields them. Every control in
        // a row shares the same counter tooltip, computed once per row.
        foreach (var troopType in AllTroopTypes)
        {
            // The slider and spin-box lambdas close over this local, so each row reports its own
            // troop type to OnTroopQuantityChanged.
            var capturedType = troopType;
            string counterTextFull = GetTroopCounterTooltip(troopType);

            var troopRowPanel = new PanelContainer
            {
                ClipContents = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = counterTextFull
            };
            var rowStyle = new StyleBoxFlat
            {
                BgColor = new Godot.Color(0.07f, 0.09f, 0.14f, 0.92f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Godot.Color(0.24f, 0.34f, 0.48f, 0.8f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 10, ContentMarginRight = 10,
                ContentMarginTop = 6, ContentMarginBottom = 6
            };
            troopRowPanel.AddThemeStyleboxOverride("panel", rowStyle);

            var rowVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            rowVBox.AddThemeConstantOverride("separation", 4);
            troopRowPanel.AddChild(rowVBox);

            // Header: Icon, Name, parenthesized counter, Available label
            var headerHBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            headerHBox.AddThemeConstantOverride("separation", 6);

            var nameLabel = new Label
            {
                Text = $"{GetTroopIcon(troopType)} {GameConstants.GetTroopDisplayName(troopType)}",
                AutowrapMode = TextServer.AutowrapMode.Off,
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = counterTextFull
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 14);
            nameLabel.AddThemeColorOverride("font_color", new Godot.Color(0.95f, 0.97f, 1f, 1f));
            headerHBox.AddChild(nameLabel);

            // ExpandFill plus ellipsis trimming lets this label take the spare width and shrink
            // first. The name label and the Avail label keep their full text.
            var counterLabel = new Label
            {
                Text = $"({GetShortCounterText(troopType)})",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.Off,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = counterTextFull
            };
            counterLabel.AddThemeFontSizeOverride("font_size", 12);
            counterLabel.AddThemeColorOverride("font_color", new Godot.Color(0.62f, 0.84f, 0.98f, 1f));
            headerHBox.AddChild(counterLabel);

            // Placeholder count. The label is kept in _troopAvailLabels so other methods can write
            // the real number.
            var availLabel = new Label
            {
                Text = "Avail: 0",
                HorizontalAlignment = HorizontalAlignment.Right,
                AutowrapMode = TextServer.AutowrapMode.Off,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                CustomMinimumSize = new Godot.Vector2(54, 0),
                MouseFilter = MouseFilterEnum.Pass,
                TooltipText = counterTextFull
            };
            availLabel.AddThemeFontSizeOverride("font_size", 12);
            availLabel.AddThemeColorOverride("font_color", new Godot.Color(0.78f, 0.86f, 0.94f, 1f));
            headerHBox.AddChild(availLabel);
            // Keyed by troop type, like the slider and spin-box dictionaries. All three together
            // give the controls for one row.
            _troopAvailLabels[troopType] = availLabel;

            rowVBox.AddChild(headerHBox);

            // Controls: Slider + SpinBox
            var controlsHBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            controlsHBox.AddThemeConstantOverride("separation", 8);

            // The 0–100 range and zero value are only starting values. Step 1 keeps the value a
            // whole number.
            var slider = new HSlider
            {
                MinValue = 0,
                MaxValue = 100,
                Step = 1,
                Value = 0,
                CustomMinimumSize = new Godot.Vector2(48, 24),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = counterTextFull
            };
            // The double value is rounded to an int before it is passed on, for example 37.0
            // becomes 37. fromSlider: true tells the shared handler which control changed.
            slider.ValueChanged += (double val) => OnTroopQuantityChanged(capturedType, (int)Math.Round(val), fromSlider: true);
            controlsHBox.AddChild(slider);
            _troopSliders[troopType] = slider;

            // Uses the same starting range as the slider in this row, so the two controls begin in
            // step.
            var spinBox = new SpinBox
            {
                MinValue = 0,
                MaxValue = 100,
                Step = 1,
                Value = 0,
                CustomMinimumSize = new Godot.Vector2(78, 28),
                TooltipText = counterTextFull
            };
            // Same handler as the slider, but with fromSlider: false. A typed value and a dragged
            // value both land in OnTroopQuantityChanged.
            spinBox.ValueChanged += (double val) => OnTroopQuantityChanged(capturedType, (int)Math.Round(val), fromSlider: false);
            controlsHBox.AddChild(spinBox);
            _troopSpinBoxes[troopType] = spinBox;

            rowVBox.AddChild(controlsHBox);

            troopsCol.AddChild(troopRowPanel);
        }

        // Right secondary column (45%): Starwarden Group Configuration
        var (rightSecondCol, groupCol) = CreateStep2ScrollableColumn("🛡️ STARWARDEN GROUP", 0.45f);
        twoColumnHBox.AddChild(rightSecondCol);

        // 1. Group selection hint
        var slotsInfoLabel = new Label
        {
            Text = "Select a saved Starwarden Group to lead this march:",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Godot.Vector2(0, 22),
            VerticalAlignment = VerticalAlignment.Center
        };
        slotsInfoLabel.AddThemeFontSizeOverride("font_size", 13);
        slotsInfoLabel.AddThemeColorOverride("font_color", new Godot.Color(0.82f, 0.9f, 0.98f, 1f));
        groupCol.AddChild(slotsInfoLabel);

        // 2. Primary Dropdown Selector for custom groups plus View button
        var groupSelectorHBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        groupSelectorHBox.AddThemeConstantOverride("separation", 8);

        // The list starts empty. FitToLongestItem is off and the text is clipped, so long group
        // names cannot widen the column.
        _groupDropdown = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Godot.Vector2(64, 34),
            FitToLongestItem = false,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            TooltipText = "Choose one of your Starwarden Groups. Groups with a Starwarden on another march are disabled."
        };
        _groupDropdown.AddThemeFontSizeOverride("font_size", 13);
        // Selection changes flow through OnGroupDropdownSelected, which is the single entry point
        // for a user-chosen group.
        _groupDropdown.ItemSelected += OnGroupDropdownSelected;
        groupSelectorHBox.AddChild(_groupDropdown);

        // Kept in a field so other code can change the button's state. Pressing it opens
        // OpenGroupViewPopup.
        _viewGroupBtn = new Button
        {
            Text = "👁️ View",
            CustomMinimumSize = new Godot.Vector2(68, 34),
            TooltipText = "Open a read-only popup inspecting each slot's Starwarden name, rarity, class, level, stars, key stats, and Power."
        };
        _viewGroupBtn.AddThemeFontSizeOverride("font_size", 13);
        _viewGroupBtn.Pressed += OpenGroupViewPopup;
        groupSelectorHBox.AddChild(_viewGroupBtn);

        groupCol.AddChild(groupSelectorHBox);

        // 3. Status note when using a disabled or empty fallback group
        _groupStatusNoteLabel = new Label
        {
            Text = "",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false
        };
        _groupStatusNoteLabel.AddThemeFontSizeOverride("font_size", 12);
        _groupStatusNoteLabel.AddThemeColorOverride("font_color", new Godot.Color(1, 0.78f, 0.42f, 1f));
        groupCol.AddChild(_groupStatusNoteLabel);

        // 4. Deep link button opening the Starwardens Groups editor stacked on top
        _createGroupLinkBtn = new Button
        {
            Text = "➕ Create a group in Starwardens to add heroes",
            CustomMinimumSize = new Godot.Vector2(64, 34),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            Visible = true, // always shown
            TooltipText = "Open the Starwardens Groups tab on top of this screen to create or edit a 4-slot hero group."
        };
        _createGroupLinkBtn.AddThemeFontSizeOverride("font_size", 13);
        // Pressing this calls OpenStackedGroupsEditor, which snapshots group ids before opening
        // the editor.
        _createGroupLinkBtn.Pressed += OpenStackedGroupsEditor;
        groupCol.AddChild(_createGroupLinkBtn);

        // 5. Expand-on-select preview box: populated with 4 slot rows when a group is selected
        _groupSlotsPreviewBox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _groupSlotsPreviewBox.AddThemeConstantOverride("separation", 6);
        groupCol.AddChild(_groupSlotsPreviewBox);

        // Bottom Summary Bar: compact live power/verdict/stamina summary
        _bottomSummaryBar = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        var barStyle = new StyleBoxFlat
        {
            BgColor = new Godot.Color(0.08f, 0.12f, 0.18f, 0.98f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Godot.Color(0.38f, 0.58f, 0.82f, 0.95f),
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 12, ContentMarginRight = 12,
            ContentMarginTop = 8, ContentMarginBottom = 8
        };
        _bottomSummaryBar.AddThemeStyleboxOverride("panel", barStyle);

        var summaryFlow = new HFlowContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        summaryFlow.AddThemeConstantOverride("h_separation", 16);
        summaryFlow.AddThemeConstantOverride("v_separation", 4);
        _bottomSummaryBar.AddChild(summaryFlow);

        // Placeholder power text that is replaced when the live power is recalculated.
        _powerComparisonLabel = new Label
        {
            Text = "⚔️ Your Power: 0   vs   🛡️ Recommended: 0",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Godot.Vector2(180, 0),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Pass
        };
        _powerComparisonLabel.AddThemeFontSizeOverride("font_size", 14);
        _powerComparisonLabel.AddThemeColorOverride("font_color", new Godot.Color(0.92f, 0.96f, 1f, 1f));
        summaryFlow.AddChild(_powerComparisonLabel);

        // Starts with the losing verdict text, and no font color is set here, unlike the
        // neighbouring labels.
        _verdictBadgeLabel = new Label
        {
            Text = "Verdict: [Very likely to lose]",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Pass
        };
        _verdictBadgeLabel.AddThemeFontSizeOverride("font_size", 14);
        summaryFlow.AddChild(_verdictBadgeLabel);

        // Placeholder stamina value shown until the summary is refreshed.
        _staminaCostBottomLabel = new Label
        {
            Text = "⚡ Stamina Cost: 10",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Pass
        };
        _staminaCostBottomLabel.AddThemeFontSizeOverride("font_size", 13);
        _staminaCostBottomLabel.AddThemeColorOverride("font_color", new Godot.Color(0.65f, 0.95f, 0.72f, 1f));
        summaryFlow.AddChild(_staminaCostBottomLabel);

        // Mount summary bar directly in root panel vbox (starts hidden)
        _rootVBox!.AddChild(_bottomSummaryBar);

        // =======================================================================
        // STEP 2 SCROLL-FRIENDLY BOTTOM ACTION BUTTONS ROW
        // =======================================================================
        _step2ButtonsRow = new HFlowContainer
        {
            Alignment = FlowContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        _step2ButtonsRow.AddThemeConstantOverride("h_separation", 14);
        _step2ButtonsRow.AddThemeConstantOverride("v_separation", 6);

        _backToStep1Btn = new Button
        {
            Text = "← Back to Target",
            CustomMinimumSize = new Godot.Vector2(140, 38),
            TooltipText = "Return to Step 1 (Target overview and scouting)."
        };
        _backToStep1Btn.AddThemeFontSizeOverride("font_size", 14);
        // The status text is cleared first so a step-2 message does not stay visible after
        // returning to step 1.
        _backToStep1Btn.Pressed += () =>
        {
            _statusLabel!.Text = ""; // Clear status before transitioning
            SetStepVisibility(1);
        };
        _step2ButtonsRow.AddChild(_backToStep1Btn);

        _dispatchMarchBtn = new Button
        {
            Text = "⚔️ Dispatch March",
            CustomMinimumSize = new Godot.Vector2(190, 38),
            TooltipText = "Dispatch your selected Army and Starwarden Group to attack."
        };
        _dispatchMarchBtn.AddThemeFontSizeOverride("font_size", 14);
        // The signal does not wait for the task. Awaiting inside the lambda keeps the dispatch
        // work running after the click handler returns.
        _dispatchMarchBtn.Pressed += async () => await HandleDispatchMarchAsync();
        _step2ButtonsRow.AddChild(_dispatchMarchBtn);

        _rallyBtn = new Button
        {
            Text = "🚩 Rally (30s)",
            CustomMinimumSize = new Godot.Vector2(140, 38),
            TooltipText = "Initiate a 30-second Alliance Rally against this target."
        };
        _rallyBtn.AddThemeFontSizeOverride("font_size", 14);
        // Uses the same async-lambda pattern as the dispatch button, calling
        // HandleRallyPressedAsync.
        _rallyBtn.Pressed += async () => await HandleRallyPressedAsync();
        _step2ButtonsRow.AddChild(_rallyBtn);

        _rootVBox.AddChild(_step2ButtonsRow);
    }

    /// <summary>
    /// Saves the ids of the groups loaded now, marks this panel as stacked, then asks the game loop
    /// to open the Starwardens groups tab on top. If GameLoopManager.Instance is null, the panel is
    /// still marked stacked but no editor opens. RefreshGroupsFromStackedModalAsync later reads the
    /// saved id set to spot new groups.
    /// </summary>
    private void OpenStackedGroupsEditor()
    {
        // Snapshot current group ids so a newly created group can be detected and
        // auto-selected when the Starwardens tab is closed.
        _groupIdsBeforeStackedModal = new HashSet<int>(_groups.Select(g => g.Id));

        // Step 1: Stack the attack modal out of the way rather than closing/reopening
        // it. This preserves troop setups, selected target, and in-flight async
        // state while the player is creating/editing groups.
        SetStackedModalActive(true);

        // Step 2: Bring up the Starwardens Groups overlay on top, in create/edit mode,
        // explicitly marked as opened from the attack modal.
        GameLoopManager.Instance?.OpenStarwardensGroupsTab(openedFromCampModal: true);
    }

    /// <summary>
    /// Called when the player returns from the stacked Starwardens editor.
    /// Reloads groups/roster, then restores/selects a group (newly created
    /// one if present, otherwise the previously selected one) before recomputing
    /// validity and power. Troops, selected target, and any in-flight dispatch state
    /// are intentionally left untouched.
    /// </summary>
    public async Task RefreshGroupsFromStackedModalAsync(int? preferredGroupId = null)
    {
        // Returns without reloading if the panel is hidden or not on step 2, so no dropdown or
        // troop state is touched.
        if (!Visible || _currentStep != 2) return;

        // The selected id is read before the reload because _selectedGroupIndex points into the
        // old list. After reload, the same index may hold a different group.
        int? previouslySelectedGroupId = (_selectedGroupIndex >= 0 && _selectedGroupIndex < _groups.Count)
            ? _groups[_selectedGroupIndex].Id
            : null;

        // If no snapshot was taken, it uses the ids of the list still in memory. That list is also
        // from before the reload, so new groups are still found.
        var priorIds = _groupIdsBeforeStackedModal ?? new HashSet<int>(_groups.Select(g => g.Id));

        // Replaces _groups. If the reload fails, the error is logged inside and the old list stays
        // in place.
        await LoadGroupsAndRosterAsync();

        // Auto-select: prefer a caller-specified id, then a newly created group
        // (present now but not before the editor opened), then fall back to the
        // previously selected group, in that order.
        int? selectTarget = preferredGroupId;
        // A caller-supplied id skips new-group detection entirely, even if new groups exist.
        if (selectTarget == null)
        {
            // If multiple new groups appeared, select the most recently listed one.
            var newGroup = _groups.LastOrDefault(g => !priorIds.Contains(g.Id));
            if (newGroup != null)
            {
                selectTarget = newGroup.Id;
            }
            else
            {
                // This can still be null when nothing was selected before the editor opened.
                selectTarget = previouslySelectedGroupId;
            }
        }

        // Rebuilds the dropdown from the reloaded _groups and asks it to select the chosen id.
        PopulateGroupDropdown(selectTarget);

        // Recompute troop bounds/stamina/recommended power against the (possibly
        // changed) group so the bottom bar reflects the live setup.
        UpdateTroopBoundsForCapacity();
        // Runs after the bounds update, so the summary bar is recomputed from the adjusted troop
        // limits.
        RecalculateLivePowerAndVerdict();
    }

    // ================= STEP 2 LOGIC METHODS =================

    private async Task EnterPrepareAttackStepAsync()
    {
        // Without a world node there is no target, so the method does nothing and the step does
        // not change.
        if (_currentNode == null) return;

        // If this is a camp target, ensure a valid server-side preview was loaded.
        if (IsCampWorldNode(_currentNode) && _currentPreview == null)
        {
            // This early return means SetStepVisibility(2) is never reached, so the player stays
            // on step 1 with the attack button disabled and the error shown.
            _attackBtn!.Disabled = true;
            _statusLabel!.Text = "Cannot prepare attack: live server preview for this camp could not be loaded.";
            _statusLabel.Modulate = Godot.Colors.Salmon;
            return;
        }

        // Lock checks (from preview or node)
        if ((_currentPreview?.IsLocked ?? false) || (_currentNode.IsLocked ?? false))
        {
            // The reason falls back in order: preview reason, then node reason, then a fixed
            // message. A locked preview with no reason can therefore show the node's reason.
            _statusLabel!.Text = _currentPreview?.LockReason ?? _currentNode.LockReason ?? "This camp is locked.";
            _statusLabel.Modulate = Godot.Colors.Salmon;
            return;
        }

        // Shown while the network loads run below. It is cleared whether or not the load
        // succeeded, because load errors are caught inside and never thrown.
        _statusLabel!.Text = "Loading army & Starwarden groups...";
        _statusLabel.Modulate = new Godot.Color(0.75f, 0.85f, 0.95f, 1f);

        // Fetch heroes and Starwarden groups from server
        await LoadGroupsAndRosterAsync();

        _statusLabel.Text = "";
        // The step switches before the dropdown and troops are filled, so the controls are already
        // visible when they get populated.
        SetStepVisibility(2);

        // Null passes no preferred group, unlike the refresh path, which passes an id.
        PopulateGroupDropdown(null);
        // Troops are set up before the power calculation, which reads the troop setup to produce
        // the summary.
        InitializeStep2Troops();
        RecalculateLivePowerAndVerdict();
    }

    private async Task LoadGroupsAndRosterAsync()
    {
        // Without a network client, nothing loads and _groups keeps its current value.
        if (NetworkClient.Instance == null) return;

        // Every network call sits in one try, so a failure at any step skips the rest. For
        // example, a roster failure leaves _groups unchanged.
        try
        {
            // Ensure hero definitions and roster are fresh for dropdown display names/rarities
            if (HeroState.Instance != null)
            {
                // Definitions are fetched only when none are cached. The roster below is fetched
                // on every call.
                if (HeroState.Instance.Definitions.Count == 0)
                {
                    var defs = await NetworkClient.Instance.GetHeroDefinitionsAsync();
                    // Only the first element of the returned tuple is used, with null passed as
                    // the second argument.
                    HeroState.Instance.UpdateDefinitions(defs.Item1, null);
                }
                var roster = await NetworkClient.Instance.GetHeroRosterAsync();
                // A null roster leaves the cached roster as it was instead of clearing it.
                if (roster != null)
                {
                    HeroState.Instance.UpdateRoster(roster);
                }
            }

            var rawDto = await NetworkClient.Instance.GetStarwardenGroupsAsync();
            // A null response or a null Groups list becomes an empty list, so _groups is never set
            // to null here.
            _groups = rawDto?.Groups ?? new List<StarwardenGroupDto>();
        }
        catch (Exception ex)
        {
            // The error is only logged, not rethrown. Callers carry on with whatever _groups held
            // before.
            GD.PrintErr("[CampPreviewPanel] LoadGroupsAndRosterAsync error: " + ex.Message);
        }
    }
}
