/*
 * Builds a hidden modal panel for acting on a map node and keeps its troop controls within march
 * capacity. SetupNodeActionModal creates every control once and stores it in fields, which the
 * slider and button handlers then read, so it must run before any of them. The mixed-army sliders
 * live in two dictionaries keyed by troop type, and every handler derives the cap the same way:
 * castle-level march capacity plus the hero picker's bonus. CenterNodeActionModal shrinks the
 * panel to its content and centers it on the visible viewport.
 */
using Godot;
using Kingdom.Shared;
using System;
using System.Linq;
using System.Text.Json;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Builds the panel tree top to bottom: title, a scrolling details area holding the troop, hero
    /// and scout sections, then the error label, the action buttons and Close. The panel is created
    /// invisible and attached to the CanvasLayer child at the end.
    /// </summary>
    private void SetupNodeActionModal()
    {
        _nodeActionPanel = new PanelContainer();
        _nodeActionPanel.ClipContents = true;
        // A height of 0 leaves the height to the content. The scroll area's width of 424 is this
        // 460 minus the 18-pixel left and right content margins set below.
        _nodeActionPanel.CustomMinimumSize = new Vector2(460f, 0f);
        _nodeActionPanel.Visible = false;

        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.1f, 0.13f, 0.18f, 1f),
            BorderColor = new Color(0.35f, 0.55f, 0.75f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            ContentMarginLeft = 18f,
            ContentMarginRight = 18f,
            ContentMarginTop = 16f,
            ContentMarginBottom = 16f,
            ShadowSize = 0
        };
        // PanelContainer draws its background from the "panel" style, so overriding it restyles
        // the whole modal.
        _nodeActionPanel.AddThemeStyleboxOverride("panel", panelStyle);

        var vBox = new VBoxContainer();
        vBox.AddThemeConstantOverride("separation", 8);
        _nodeActionPanel.AddChild(vBox);

        _nodeTitleLabel = new Label
        {
            Text = "Node Title",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _nodeTitleLabel.AddThemeFontSizeOverride("font_size", 16);
        vBox.AddChild(_nodeTitleLabel);

        // ScrollContainer to prevent resizing from messing up UI spacing
        var detailsScroll = new ScrollContainer();
        detailsScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        detailsScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        // With a fixed 250-pixel minimum height and vertical scrolling, long details text scrolls
        // instead of stretching the modal.
        detailsScroll.CustomMinimumSize = new Vector2(424f, 250f);
        detailsScroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        vBox.AddChild(detailsScroll);

        var innerContent = new VBoxContainer();
        innerContent.AddThemeConstantOverride("separation", 10);
        // Horizontal scrolling is off, so ExpandFill makes the inner content take the scroll
        // width, which the word-wrapping details label needs in order to wrap.
        innerContent.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        detailsScroll.AddChild(innerContent);

        _nodeDetailsLabel = new Label
        {
            Text = "Details...",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _nodeDetailsLabel.AddThemeFontSizeOverride("font_size", 13);
        innerContent.AddChild(_nodeDetailsLabel);

        // Troop Type Option Selector
        var troopTypeContainer = new HBoxContainer();
        troopTypeContainer.Alignment = BoxContainer.AlignmentMode.Center;
        troopTypeContainer.AddThemeConstantOverride("separation", 8);
        
        var troopLabel = new Label { Text = "Army Setup:" };
        troopLabel.AddThemeFontSizeOverride("font_size", 12);
        troopTypeContainer.AddChild(troopLabel);

        _nodeTroopTypeOption = new OptionButton();
        _nodeTroopTypeOption.CustomMinimumSize = new Vector2(230f, 32f);
        // Item id 99 marks the mixed-army choice. The single-slider handler compares the selected
        // id against 99 to tell it apart from a single troop type.
        _nodeTroopTypeOption.AddItem("⚔\uFE0F All Troops (Mixed Army)", 99);
        _nodeTroopTypeOption.AddItem("🛡\uFE0F Knights", (int)TroopType.Knights);
        _nodeTroopTypeOption.AddItem("🔱 Spearmen", (int)TroopType.Spearmen);
        _nodeTroopTypeOption.AddItem("🐎 Cavalry", (int)TroopType.Cavalry);
        _nodeTroopTypeOption.AddItem("🏹 Bowmen", (int)TroopType.Bowmen);
        _nodeTroopTypeOption.AddItem("✨ Mages", (int)TroopType.Mages);
        // Index 0 is the mixed-army item, so the modal opens in mixed mode.
        _nodeTroopTypeOption.Selected = 0;
        // The selected index is ignored. Each change just re-runs the shared display refresh,
        // which reads the selection itself.
        _nodeTroopTypeOption.ItemSelected += _ => UpdateActiveNodeModalDisplay();
        troopTypeContainer.AddChild(_nodeTroopTypeOption);
        innerContent.AddChild(troopTypeContainer);

        // Single Troop Slider Container
        _singleTroopContainer = new VBoxContainer();
        _singleTroopContainer.AddThemeConstantOverride("separation", 6);

        _nodeTroopCountLabel = new Label
        {
            Text = "Deploy Army: 150 Troops",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _nodeTroopCountLabel.AddThemeFontSizeOverride("font_size", 12);
        _singleTroopContainer.AddChild(_nodeTroopCountLabel);

        // The label above shows 150 to match this initial Value until the first ValueChanged
        // rewrites it.
        _nodeTroopSlider = new HSlider
        {
            MinValue = 20,
            MaxValue = 500,
            Value = 150,
            Step = 5
        };
        
        // Reads the current selection on every change. In mixed mode (id 99) the label is left as
        // it is.
        _nodeTroopSlider.ValueChanged += (double val) => {
            int selId = _nodeTroopTypeOption != null ? _nodeTroopTypeOption.GetItemId(_nodeTroopTypeOption.Selected) : 0;
            if (selId != 99)
            {
                TroopType type = (TroopType)selId;
                string tName = GameConstants.GetTroopDisplayName(type);
                int avail = GetAvailableTroopCount(type);
                
                // Castle level is the level of the first Castle slot, or 1 when there is none.
                // The same lookup is repeated in every cap calculation below, so they must change
                // together.
                int castleLevel = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
                int heroBonus = _marchHeroPicker?.GetCapacityBonus() ?? 0;
                // For example, with a hero bonus of 50, the cap is the castle-level capacity plus
                // 50, and the label appends " (+50)".
                int cap = GameConstants.GetMaxMarchCapacity(castleLevel) + heroBonus;
                
                string capLabelStr = heroBonus > 0 ? $" (+{heroBonus:N0})" : "";
                _nodeTroopCountLabel.Text = $"Deploy {tName}: {(int)val:N0} / {avail:N0} Ready (Castle Lv.{castleLevel} Cap: {cap:N0}{capLabelStr})";
            }
        };
        _singleTroopContainer.AddChild(_nodeTroopSlider);
        innerContent.AddChild(_singleTroopContainer);

        // Multi-Troop Mixed Deployment Container
        _multiTroopContainer = new VBoxContainer();
        _multiTroopContainer.AddThemeConstantOverride("separation", 6);

        _multiTroopTotalLabel = new Label
        {
            Text = "Total Army: 0 / 250 (Castle Lv.1 Cap)",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _multiTroopTotalLabel.AddThemeFontSizeOverride("font_size", 13);
        _multiTroopContainer.AddChild(_multiTroopTotalLabel);

        var fillRow = new HBoxContainer();
        fillRow.Alignment = BoxContainer.AlignmentMode.Center;
        fillRow.AddThemeConstantOverride("separation", 10);

        _fillAllTroopsBtn = new Button { Text = "⚡ Send All / Fill Max" };
        _fillAllTroopsBtn.CustomMinimumSize = new Vector2(170f, 32f);
        _fillAllTroopsBtn.Pressed += OnFillAllTroopsClicked;
        fillRow.AddChild(_fillAllTroopsBtn);

        _clearAllTroopsBtn = new Button { Text = "🔄 Clear (0)" };
        _clearAllTroopsBtn.CustomMinimumSize = new Vector2(100f, 32f);
        _clearAllTroopsBtn.Pressed += OnClearAllTroopsClicked;
        fillRow.AddChild(_clearAllTroopsBtn);
        _multiTroopContainer.AddChild(fillRow);

        // Troop Breakdown Sliders
        TroopType[] breakdownTypes = { TroopType.Knights, TroopType.Spearmen, TroopType.Cavalry, TroopType.Bowmen, TroopType.Mages };
        // Emptied first so that both dictionaries hold only the controls built in this call.
        _troopBreakdownSliders.Clear();
        _troopBreakdownLabels.Clear();

        foreach (TroopType tt in breakdownTypes)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);

            // The same emoji mapping appears in UpdateMultiTroopLabels, so the two must change
            // together.
            string emoji = tt switch {
                TroopType.Knights => "🛡\uFE0F",
                TroopType.Spearmen => "🔱",
                TroopType.Cavalry => "🐎",
                TroopType.Bowmen => "🏹",
                TroopType.Mages => "✨",
                _ => "⚔\uFE0F"
            };
            string name = GameConstants.GetTroopDisplayName(tt);

            var nameLbl = new Label
            {
                Text = $"{emoji} {name}: 0 / 0",
                CustomMinimumSize = new Vector2(150f, 24f)
            };
            nameLbl.AddThemeFontSizeOverride("font_size", 11);
            row.AddChild(nameLbl);
            _troopBreakdownLabels[tt] = nameLbl;

            // With MaxValue 100, Godot's Range clamps any written Value to 0..100, including
            // values written by the fill button.
            var slider = new HSlider
            {
                MinValue = 0,
                MaxValue = 100,
                Value = 0,
                Step = 1,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            
            // The lambda captures this copy, so each slider reports its own troop type to
            // OnTroopSliderChanged.
            TroopType currentTT = tt;
            slider.ValueChanged += newVal => OnTroopSliderChanged(currentTT, (int)newVal);
            row.AddChild(slider);
            _troopBreakdownSliders[tt] = slider;

            _multiTroopContainer.AddChild(row);
        }
        innerContent.AddChild(_multiTroopContainer);

        // Hero Picker Section
        _marchHeroPicker = new MarchHeroPicker();
        // A hero change can alter the capacity bonus, so the display is refreshed, but only while
        // the modal is showing.
        _marchHeroPicker.OnSelectionChanged += () =>
        {
            if (_nodeActionPanel != null && _nodeActionPanel.Visible)
            {
                UpdateActiveNodeModalDisplay();
            }
        };
        innerContent.AddChild(_marchHeroPicker);

        // PvP Scout Section
        _pvpScoutContainer = new VBoxContainer { Visible = false };
        
        _pvpScoutContainer.AddThemeConstantOverride("separation", 4);
        _pvpScoutContainer.AddChild(new HSeparator());

        _pvpScoutCountLabel = new Label
        {
            Text = "🕵\uFE0F Scouts to Send: 1 / 10 (Lv.1 · 1.00x)",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TooltipText = "Gathers intel on enemies. Cannot fight."
        };
        _pvpScoutCountLabel.AddThemeFontSizeOverride("font_size", 12);
        _pvpScoutContainer.AddChild(_pvpScoutCountLabel);

        _pvpScoutSlider = new HSlider
        {
            MinValue = 1,
            MaxValue = 10,
            Value = 5,
            Step = 1,
            TooltipText = "Gathers intel on enemies. Cannot fight."
        };
        
        // Strength is the scout count times the level multiplier. For example, 4 scouts at 1.25x
        // give Str 5, and "0.#" shows at most one decimal. ScoutsCount is shown as the denominator
        // while the slider's own range stays 1..10.
        _pvpScoutSlider.ValueChanged += (double val) => {
            double mult = GameConstants.GetScoutLevelMultiplier(ScoutLevel);
            double str = (int)val * mult;
            _pvpScoutCountLabel.Text = $"🕵\uFE0F Scouts to Send: {(int)val:N0} / {ScoutsCount:N0} (Lv.{ScoutLevel} · {mult:0.00}x · Str {str:0.#})";
        };
        _pvpScoutContainer.AddChild(_pvpScoutSlider);
        innerContent.AddChild(_pvpScoutContainer);

        // Error label
        _nodeActionErrorLabel = new Label
        {
            Text = "",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false
        };
        _nodeActionErrorLabel.AddThemeFontSizeOverride("font_size", 11);
        // The label stays empty and hidden until other code fills it.
        _nodeActionErrorLabel.AddThemeColorOverride("font_color", Colors.Salmon);
        vBox.AddChild(_nodeActionErrorLabel);

        // Action Row
        var actionRow = new HBoxContainer();
        actionRow.Alignment = BoxContainer.AlignmentMode.Center;
        actionRow.AddThemeConstantOverride("separation", 10);

        _nodeGatherBtn = new Button { Text = "🌾 Farm Node" };
        _nodeGatherBtn.CustomMinimumSize = new Vector2(140f, 38f);
        _nodeGatherBtn.Pressed += OnNodeGatherClicked;
        actionRow.AddChild(_nodeGatherBtn);

        _nodeAttackBtn = new Button { Text = "⚔\uFE0F Attack" };
        _nodeAttackBtn.CustomMinimumSize = new Vector2(110f, 38f);
        _nodeAttackBtn.Pressed += OnNodeAttackClicked;
        actionRow.AddChild(_nodeAttackBtn);

        _nodeRallyBtn = new Button { Text = "🚩 Rally (30s)" };
        _nodeRallyBtn.CustomMinimumSize = new Vector2(110f, 38f);
        _nodeRallyBtn.Pressed += OnNodeRallyClicked;
        actionRow.AddChild(_nodeRallyBtn);

        _nodeScoutBtn = new Button { Text = "🕵\uFE0F Scout City" };
        _nodeScoutBtn.CustomMinimumSize = new Vector2(115f, 38f);
        _nodeScoutBtn.TooltipText = "Gathers intel on enemies. Cannot fight.";
        _nodeScoutBtn.Visible = false;
        _nodeScoutBtn.Pressed += OnNodeScoutCityClicked;
        actionRow.AddChild(_nodeScoutBtn);

        vBox.AddChild(actionRow);

        _nodeCloseBtn = new Button { Text = "Close" };
        _nodeCloseBtn.CustomMinimumSize = new Vector2(120f, 34f);
        _nodeCloseBtn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        // Close only hides the panel. Slider values and selections stay as they were for the next
        // opening.
        _nodeCloseBtn.Pressed += () => _nodeActionPanel.Visible = false;
        vBox.AddChild(_nodeCloseBtn);

        // The panel goes under the CanvasLayer child, so it draws on that layer rather than in the
        // world.
        GetNode<CanvasLayer>("CanvasLayer").AddChild(_nodeActionPanel);
    }


    /// <summary>
    /// Keeps the sum of all mixed sliders at or below globalCap. For example, with a cap of 250,
    /// others summing to 200 and newVal 80: allowedMax is 50, so the slider is set to 50. That
    /// write raises ValueChanged again with 50, which passes the check and updates the labels,
    /// which is why this pass returns early.
    /// </summary>
    private void OnTroopSliderChanged(TroopType changedType, int newVal)
    {
        int castleLevel = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        int heroBonus = _marchHeroPicker?.GetCapacityBonus() ?? 0;
        int globalCap = GameConstants.GetMaxMarchCapacity(castleLevel) + heroBonus;

        int sumOthers = 0;
        foreach (var kvp in _troopBreakdownSliders)
        {
            TroopType t = kvp.Key;
            HSlider s = kvp.Value;
            if (t != changedType)
            {
                sumOthers += (int)s.Value;
            }
        }

        // Math.Max stops a negative limit when the other sliders already exceed the cap, for
        // example after a hero bonus drops. The changed slider is then forced to 0.
        int allowedMax = Math.Max(0, globalCap - sumOthers);
        int clampedVal = Math.Clamp(newVal, 0, allowedMax);

        if (clampedVal != newVal)
        {
            _troopBreakdownSliders[changedType].Value = clampedVal;
            return;
        }

        UpdateMultiTroopLabels();
    }

    /// <summary>
    /// Fills greedily in the fixed order Knights, Spearmen, Cavalry, Bowmen, Mages. For example,
    /// with a cap of 250, 80 Knights and 300 Spearmen available: Knights get 80 (170 left), and
    /// Spearmen are offered 170 but their slider holds at most 100 (70 left), and so on.
    /// </summary>
    private void OnFillAllTroopsClicked()
    {
        int castleLevel = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        int heroBonus = _marchHeroPicker?.GetCapacityBonus() ?? 0;
        int remainingCap = GameConstants.GetMaxMarchCapacity(castleLevel) + heroBonus;

        TroopType[] allTypes = { TroopType.Knights, TroopType.Spearmen, TroopType.Cavalry, TroopType.Bowmen, TroopType.Mages };

        // Writing Value raises each slider's ValueChanged, which clamps against the other sliders'
        // current values, so all sliders are cleared first to keep old amounts from lowering what
        // a type is given here.
        OnClearAllTroopsClicked();
        foreach (var tt in allTypes)
        {
            // Each write stays within cap minus the earlier sliders' sum, so OnTroopSliderChanged
            // never needs to clamp it.
            int avail = GetAvailableTroopCount(tt);
            int canDeploy = Math.Min(avail, remainingCap);
            // This reads back the slider's stored Value rather than canDeploy, because the slider
            // may have clamped the write to its range, and only what it kept should use up
            // capacity.
            _troopBreakdownSliders[tt].Value = canDeploy;
            // remainingCap never goes below zero because the slider's value is at most canDeploy,
            // which is at most remainingCap.
            remainingCap -= (int)_troopBreakdownSliders[tt].Value;
        }

        // Refreshes the labels once after all the writes.
        UpdateMultiTroopLabels();
    }

    /// <summary>
    /// Writing 0 is never clamped. A slider already at 0 raises no ValueChanged, so the final call
    /// guarantees the labels refresh even when nothing moved.
    /// </summary>
    private void OnClearAllTroopsClicked()
    {
        foreach (var kvp in _troopBreakdownSliders)
        {
            kvp.Value.Value = 0;
        }
        UpdateMultiTroopLabels();
    }

    /// <summary>
    /// Recomputes the total from the sliders' current values on each call instead of keeping a
    /// running sum, so it is correct after any sequence of writes.
    /// </summary>
    private void UpdateMultiTroopLabels()
    {
        int castleLevel = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        int heroBonus = _marchHeroPicker?.GetCapacityBonus() ?? 0;
        int globalCap = GameConstants.GetMaxMarchCapacity(castleLevel) + heroBonus;

        int currentSum = 0;

        foreach (var kvp in _troopBreakdownSliders)
        {
            TroopType tt = kvp.Key;
            HSlider slider = kvp.Value;
            int val = (int)slider.Value;
            currentSum += val;

            string emoji = tt switch {
                TroopType.Knights => "🛡\uFE0F",
                TroopType.Spearmen => "🔱",
                TroopType.Cavalry => "🐎",
                TroopType.Bowmen => "🏹",
                TroopType.Mages => "✨",
                _ => "⚔\uFE0F"
            };
            string typeName = GameConstants.GetTroopDisplayName(tt);
            int avail = GetAvailableTroopCount(tt);

            // Each row shows the amount chosen over the troops currently available of that type.
            _troopBreakdownLabels[tt].Text = $"{emoji} {typeName}: {val:N0} / {avail:N0}";
        }

        string heroInd = heroBonus > 0 ? $" +{heroBonus:N0} Heroes" : "";
        // The hero part is shown only when the bonus is positive, for example "(Castle Lv.3 +50
        // Heroes)".
        _multiTroopTotalLabel.Text = $"Total Army: {currentSum:N0} / {globalCap:N0} (Castle Lv.{castleLevel}{heroInd})";
    }

    /// <summary>
    /// Call after the content changes. Without ResetSize, a panel that grew for earlier content
    /// would keep its larger size.
    /// </summary>
    private void CenterNodeActionModal()
    {
        if (_nodeActionPanel == null) return;

        // Resize panel content dynamically
        _nodeActionPanel.ResetSize();
        
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        // The combined minimum size is the size ResetSize just shrank the panel to, so it is the
        // size being centered.
        Vector2 panelSize = _nodeActionPanel.GetCombinedMinimumSize();

        float x = (viewportSize.X - panelSize.X) / 2f;
        float y = (viewportSize.Y - panelSize.Y) / 2f;

        // The margins of 20 on the left and 40 on the top keep an oversized panel from going
        // off-screen. For example, a 1280x720 viewport and a 460x600 panel give (410, 60), while a
        // 400-pixel-wide viewport gives x = -30, which becomes 20.
        _nodeActionPanel.Position = new Vector2(Math.Max(20f, x), Math.Max(40f, y));
    }
}
