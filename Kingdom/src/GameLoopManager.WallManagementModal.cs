/*
 * Builds and runs a centered modal for one city wall layer. SetupWallManagementModal creates the
 * widget tree once, keeps its labels and buttons in fields, and places the panel under the
 * CanvasLayer node. OpenWallManagementDialog and OpenWallInfo both go through
 * OpenWallManagementDialogCore, which stores the chosen layer, calls RefreshWallModalDisplay and
 * then shows the panel. The refresh reads CurrentDefenses and rewrites those fields, then rebuilds
 * one row per watch-tower slot. Tower buttons call the server through NetworkClient and, on
 * success, pass freshly fetched game state to HandleStateReceived.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Must run before any Open or Refresh call, because the refresh writes to the labels and
    /// buttons created here without checking each one for null; it only checks the panel.
    /// </summary>
    private void SetupWallManagementModal()
    {
        _wallModalPanel = new Panel { Name = "WallManagementPanel", Visible = false, ClipContents = true };
        _wallModalPanel.CustomMinimumSize = new Vector2(540f, 600f);
        
        // The Center preset puts all anchors at the parent's midpoint, so offsets of ±270 and ±300
        // give a 540×600 rectangle centered on screen, the same size as CustomMinimumSize.
        _wallModalPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        _wallModalPanel.OffsetLeft = -270; _wallModalPanel.OffsetRight = 270;
        _wallModalPanel.OffsetTop = -300; _wallModalPanel.OffsetBottom = 300;
        
        // Flat dark background with a 2 px border and 12 px rounded corners, applied through the
        // "panel" style override so it replaces the theme's panel box.
        var style = new StyleBoxFlat { BgColor = new Color(0.1f, 0.13f, 0.18f, 0.98f), BorderColor = new Color(0.35f, 0.55f, 0.75f, 1f), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12, CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12 };
        _wallModalPanel.AddThemeStyleboxOverride("panel", style);

        var vbox = new VBoxContainer();
        vbox.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Insets the column 18 px from the sides and 16 px from the top and bottom, so content
        // stays clear of the 2 px border and the rounded corners.
        vbox.OffsetLeft = 18; vbox.OffsetRight = -18; vbox.OffsetTop = 16; vbox.OffsetBottom = -16;
        vbox.AddThemeConstantOverride("separation", 8);
        _wallModalPanel.AddChild(vbox);

        // These starting texts are placeholders that RefreshWallModalDisplay replaces; they stay
        // on screen only when the refresh returns early for lack of wall layer data.
        _wallModalTitle = new Label { Text = "🛡️ Outer Wall (Layer 1)", HorizontalAlignment = HorizontalAlignment.Center };
        _wallModalTitle.AddThemeFontSizeOverride("font_size", 18);
        vbox.AddChild(_wallModalTitle);

        // Scrollable container for content
        var scrollContainer = new ScrollContainer 
        { 
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        // ExpandFill makes the scroll area take all height left between the title and the Close
        // button, so Close stays visible however long the content grows; with horizontal scrolling
        // off, wrapped labels fit the width.
        vbox.AddChild(scrollContainer);

        var contentVBox = new VBoxContainer 
        { 
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill 
        };
        contentVBox.AddThemeConstantOverride("separation", 10);
        // The inner column is set to ExpandFill horizontally so autowrapped labels use the full
        // scroll width instead of collapsing to their minimum width.
        scrollContainer.AddChild(contentVBox);

        _wallModalMaterial = new Label { Text = "🪵 Material: Wood Palisade (Lv. 1)", HorizontalAlignment = HorizontalAlignment.Center };
        _wallModalMaterial.AddThemeFontSizeOverride("font_size", 14);
        contentVBox.AddChild(_wallModalMaterial);

        _wallModalHP = new Label { Text = "❤️ Health: 5,000 / 5,000 HP [🛡️ Intact]", HorizontalAlignment = HorizontalAlignment.Center };
        contentVBox.AddChild(_wallModalHP);

        _wallModalBuildings = new Label { Text = "• Enclosed: Farm, Lumber Mill, Quarry, Iron Mine", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        contentVBox.AddChild(_wallModalBuildings);

        _wallModalPenalty = new Label { Text = "• Active Delay Penalty: 0%", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        contentVBox.AddChild(_wallModalPenalty);

        // Hidden until a specific segment is selected through OpenWallInfo; the refresh shows or
        // hides it based on _selectedWallSegment.
        _wallModalSegment = new Label
        {
            Text = "",
            Visible = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _wallModalSegment.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1f, 1f));
        contentVBox.AddChild(_wallModalSegment);

        contentVBox.AddChild(new HSeparator());

        // Scout Defense Summary
        _wallScoutDefenseSummaryLabel = new Label
        {
            Text = "🗼 Scout Defense: 0 Capacity | Your Scouts: 0",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TooltipText = "Scout Defense Formula:\nStep 1 (Watch Towers): Towers block min(sent scouts, Total Tower Capacity × Level Factor). Blocked scouts are killed.\nStep 2 (Defender Scouts): Remaining surviving scouts roll against your garrison scouts using combat level & numbers.\nIf towers block all incoming scouts, the enemy learns only that their scouts were stopped at the walls."
        };
        _wallScoutDefenseSummaryLabel.AddThemeColorOverride("font_color", new Color(0.4f, 0.9f, 1f, 1f));
        contentVBox.AddChild(_wallScoutDefenseSummaryLabel);

        var towersTitle = new Label { Text = "🗼 WATCH TOWERS ON THIS WALL LAYER", HorizontalAlignment = HorizontalAlignment.Center };
        towersTitle.AddThemeFontSizeOverride("font_size", 13);
        towersTitle.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f, 1f));
        contentVBox.AddChild(towersTitle);

        // Holds one row per tower slot. The refresh empties it and fills it again every time, so
        // it has no fixed children of its own.
        _wallTowersVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _wallTowersVBox.AddThemeConstantOverride("separation", 6);
        contentVBox.AddChild(_wallTowersVBox);

        contentVBox.AddChild(new HSeparator());

        var gatesTitle = new Label { Text = "🚪 GATE PLACEMENT ALONG WALL PERIMETER", HorizontalAlignment = HorizontalAlignment.Center };
        gatesTitle.AddThemeFontSizeOverride("font_size", 13);
        contentVBox.AddChild(gatesTitle);

        var gatesHBox = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        gatesHBox.AddThemeConstantOverride("separation", 10);
        contentVBox.AddChild(gatesHBox);

        _gateNorthBtn = new Button { Text = "⬆️ North", CustomMinimumSize = new Vector2(90f, 36f) };
        _gateSouthBtn = new Button { Text = "⬇️ South", CustomMinimumSize = new Vector2(90f, 36f) };
        _gateWestBtn = new Button { Text = "⬅️ West", CustomMinimumSize = new Vector2(90f, 36f) };
        _gateEastBtn = new Button { Text = "➡️ East", CustomMinimumSize = new Vector2(90f, 36f) };

        // The direction strings passed here are the same literals the refresh compares against
        // GatePosition to decide which button is highlighted, so the two must stay in step.
        _gateNorthBtn.Pressed += () => SetGatePosition("North");
        _gateSouthBtn.Pressed += () => SetGatePosition("South");
        _gateWestBtn.Pressed += () => SetGatePosition("West");
        _gateEastBtn.Pressed += () => SetGatePosition("East");

        gatesHBox.AddChild(_gateNorthBtn);
        gatesHBox.AddChild(_gateSouthBtn);
        gatesHBox.AddChild(_gateWestBtn);
        gatesHBox.AddChild(_gateEastBtn);

        contentVBox.AddChild(new HSeparator());

        _wallBuildUpgradeBtn = new Button { Text = "🪨 Upgrade to Fortified Stone Wall", CustomMinimumSize = new Vector2(0f, 42f) };
        // The lambdas read _selectedWallLayer when pressed, not when created, so these buttons act
        // on whichever layer the dialog was last opened for.
        _wallBuildUpgradeBtn.Pressed += () => UpgradeWall(_selectedWallLayer);
        contentVBox.AddChild(_wallBuildUpgradeBtn);

        _wallRepairBtn = new Button { Text = "🔨 Repair Wall (+2,000 HP)", CustomMinimumSize = new Vector2(0f, 38f) };
        _wallRepairBtn.Pressed += () => RepairWall(_selectedWallLayer);
        contentVBox.AddChild(_wallRepairBtn);

        var defenseBtn = new Button { Text = "⭐ Post Starwardens on Wall (Defense)", CustomMinimumSize = new Vector2(0f, 36f) };
        defenseBtn.Pressed += () => OpenWallDefensePanel(_selectedWallLayer);
        contentVBox.AddChild(defenseBtn);

        var drawBtn = new Button { Text = "🧱 Drag-to-Build Custom Walls", CustomMinimumSize = new Vector2(0f, 38f) };
        drawBtn.Pressed += EnterWallBuildMode;
        contentVBox.AddChild(drawBtn);

        _wallModalCloseBtn = new Button { Text = "Close", CustomMinimumSize = new Vector2(0f, 36f) };
        // Close only hides the panel; the panel and its children stay in the tree and are reused
        // the next time the dialog opens.
        _wallModalCloseBtn.Pressed += () => _wallModalPanel.Visible = false;
        vbox.AddChild(_wallModalCloseBtn);

        // Requires a child node of this GameLoopManager at the path "CanvasLayer"; the modal is
        // parented there so it draws above the game view.
        var canvasLayer = GetNode<CanvasLayer>("CanvasLayer");
        canvasLayer.AddChild(_wallModalPanel);
    }

    /// <summary>
    /// Clears any earlier segment selection so the segment line is hidden and only layer-wide data
    /// is shown.
    /// </summary>
    public void OpenWallManagementDialog(int layer)
    {
        _selectedWallSegment = null;
        OpenWallManagementDialogCore(layer);
    }

    /// <summary>
    /// A null segment is ignored. The layer is clamped to 1–3, so a segment reporting layer 0 opens
    /// layer 1 and one reporting 5 opens layer 3. The walls manager's selected layer is kept in
    /// sync with it.
    /// </summary>
    public void OpenWallInfo(WallSegmentDto seg)
    {
        if (seg == null) return;
        int layer = Math.Clamp(seg.Layer, 1, 3);
        if (_wallsManager != null) _wallsManager.SelectedLayer = layer;
        _selectedWallSegment = seg;
        OpenWallManagementDialogCore(layer);
    }

    /// <summary>
    /// The order matters: the layer must be stored before the refresh reads it, and the refresh
    /// runs before the panel becomes visible, so stale text from an earlier layer is not shown.
    /// Focus goes to Close for keyboard users.
    /// </summary>
    private void OpenWallManagementDialogCore(int layer)
    {
        _selectedWallLayer = layer;
        RefreshWallModalDisplay();
        if (_wallModalPanel != null)
        {
            _wallModalPanel.Visible = true;
            _wallModalCloseBtn?.GrabFocus();
        }
    }

    private void RefreshWallModalDisplay()
    {
        // Returns without touching any label when there is no panel or no wall layer data;
        // OpenWallManagementDialogCore still makes the panel visible afterwards.
        if (_wallModalPanel == null || CurrentDefenses?.WallLayers == null) return;

        if (_wallModalSegment != null)
        {
            if (_selectedWallSegment != null)
            {
                // Looks up the segment again by Id in the walls manager's current list to pick up
                // live health and breach state. It falls back to the stored copy when the manager,
                // its list or a matching Id is missing, and then keeps the result so later
                // refreshes start from the newest copy.
                var liveSeg = _wallsManager?.Segments?.FirstOrDefault(s => s.Id == _selectedWallSegment.Id)
                              ?? _selectedWallSegment;
                _selectedWallSegment = liveSeg;

                // Only tiers 2 and 3 have their own names; every other value, including 0 or 1, is
                // shown as Wood Palisade.
                string tierName = liveSeg.Tier switch
                {
                    2 => "Fortified Stone",
                    3 => "Iron Citadel",
                    _ => "Wood Palisade",
                };
                float lengthPx = new Vector2(liveSeg.EndX - liveSeg.StartX, liveSeg.EndY - liveSeg.StartY).Length();
                // The tile count is the segment's pixel length divided by WallRules.WallTileStep,
                // rounded, and never below 1. For example, a segment from (0,0) to (30,40) is 50
                // px long and gives round(50 / step) tiles, while a very short segment still
                // counts as 1.
                int tiles = Math.Max(1, (int)MathF.Round(lengthPx / WallRules.WallTileStep));
                string destroyed = liveSeg.IsBreached ? " · 💥 Breached" : "";
                string gateLine = liveSeg.HasGate ? $" · 🚪 {liveSeg.GateType} gate" : "";
                _wallModalSegment.Text = $"🧱 Segment #{liveSeg.Id} · {tierName} · {FormatMetric(tiles)} tiles · ❤️ {FormatMetric(liveSeg.CurrentHealth)}/{FormatMetric(liveSeg.MaxHealth)}{destroyed}{gateLine}";
                _wallModalSegment.Visible = true;
            }
            else
            {
                _wallModalSegment.Visible = false;
            }
        }

        // If no layer entry matches the selected layer, the rest of the modal keeps its previous
        // text; only the segment line above has been updated.
        var layerDto = CurrentDefenses.WallLayers.Find(l => l.Layer == _selectedWallLayer);
        if (layerDto == null) return;

        // An unbuilt layer gets zeroed labels, unhighlighted and disabled gate buttons and a
        // disabled repair button. The upgrade button stays enabled with designer text, and its
        // Pressed handler is still UpgradeWall for the selected layer.
        if (!layerDto.IsBuilt)
        {
            _wallModalTitle.Text = $"🛡️ {layerDto.Name} (Layer {_selectedWallLayer})";
            _wallModalMaterial.Text = $"Material: None (Not Built)";
            _wallModalHP.Text = $"❤️ Health: 0 / 0 HP [❌ Not Constructed]";
            _wallModalBuildings.Text = "• Enclosed Buildings: None";
            _wallModalPenalty.Text = "• Active Delay Penalty: 0%";
            
            HighlightSelectedButton(_gateNorthBtn, false);
            HighlightSelectedButton(_gateSouthBtn, false);
            HighlightSelectedButton(_gateWestBtn, false);
            HighlightSelectedButton(_gateEastBtn, false);
            _gateNorthBtn.Disabled = true; _gateSouthBtn.Disabled = true; _gateWestBtn.Disabled = true; _gateEastBtn.Disabled = true;
            
            _wallRepairBtn.Disabled = true;
            _wallRepairBtn.Text = "❌ No Wall Constructed";
            _wallBuildUpgradeBtn.Disabled = false;
            _wallBuildUpgradeBtn.Text = $"✏️ Open Wall Designer to Draw Perimeter";
            return;
        }

        // 1. Labels & Status
        _wallModalTitle.Text = $"🛡️ {layerDto.Name} (Layer {_selectedWallLayer})";
        _wallModalMaterial.Text = $"Lv. {layerDto.Level}/{30} · {layerDto.MaterialName}";
        
        string status = layerDto.IsBreached ? "💥 BREACHED!" : "🛡️ Intact";
        _wallModalHP.Text = $"❤️ Health: {layerDto.CurrentHealth:N0} / {layerDto.MaxHealth:N0} HP [{status}]";
        
        // Groups duplicate building entries so repeats show a count: a list of Farm, Farm, Quarry
        // becomes "Farm ×2, Quarry" after display-name lookup, with groups in the order they first
        // appear.
        var groups = layerDto.Buildings.GroupBy(t => t);
        string bDesc = layerDto.Buildings.Count > 0 ? string.Join(", ", groups.Select(g => g.Count() > 1 ? $"{GameConstants.GetBuildingDisplayName(g.Key)} ×{g.Count()}" : GameConstants.GetBuildingDisplayName(g.Key))) : "None";
        _wallModalBuildings.Text = "• Enclosed Buildings: " + bDesc;

        // The "P0" format treats PenaltyPercent as a fraction and multiplies it by 100, so 0.25 is
        // shown as roughly "-25%" (the exact spacing depends on culture). Zero or negative values
        // fall to the full-efficiency text.
        string penaltyDesc = layerDto.PenaltyPercent > 0 ? $"-{layerDto.PenaltyPercent:P0} Delay (scales to 0% at 100% HP)" : "0% (Full Efficiency)";
        _wallModalPenalty.Text = "• Active Delay Penalty: " + penaltyDesc;

        // 2. Gates State Highlight
        string currentGate = string.IsNullOrEmpty(layerDto.GatePosition) ? "South" : layerDto.GatePosition;
        // An empty or null GatePosition is treated as South, so South is highlighted when the
        // server has not stored a gate.
        HighlightSelectedButton(_gateNorthBtn, currentGate == "North");
        HighlightSelectedButton(_gateSouthBtn, currentGate == "South");
        HighlightSelectedButton(_gateWestBtn, currentGate == "West");
        HighlightSelectedButton(_gateEastBtn, currentGate == "East");
        
        // Re-enables the gate buttons, because the unbuilt-layer branch may have disabled them on
        // an earlier refresh of another layer.
        _gateNorthBtn.Disabled = false; _gateSouthBtn.Disabled = false; _gateWestBtn.Disabled = false; _gateEastBtn.Disabled = false;

        // 3. Repair & Upgrade
        _wallRepairBtn.Disabled = layerDto.CurrentHealth >= layerDto.MaxHealth;
        // Repair is turned off at or above max health. The cost shown here is fixed text and is
        // not read from the layer data.
        _wallRepairBtn.Text = layerDto.CurrentHealth >= layerDto.MaxHealth ? "🛡️ Wall at Full 100% HP" : $"🔨 Repair Wall (+2,000 HP) - 80 Wood, 80 Stone";

        // At or above WallRules.MaxWallLevel the upgrade button is disabled with a fixed message;
        // below it, the button shows the next level and its cost.
        if (layerDto.Level >= WallRules.MaxWallLevel)
        {
            _wallBuildUpgradeBtn.Disabled = true;
            _wallBuildUpgradeBtn.Text = "✨ Maximum Fortification Reached (Lv. 30 Iron Citadel)";
        }
        else
        {
            // Levels 11 and 21 are where the material changes in the button text. A layer at level
            // 10 reads "Upgrade to Fortified Stone", at 20 "Upgrade to Iron Citadel", and at 15
            // "Upgrade to Lv. 16". Only non-zero costs are listed, so if every cost is zero the
            // parentheses are empty.
            int nextLevel = layerDto.Level + 1;
            var costParts = new List<string>();
            if (layerDto.CostWood > 0) costParts.Add($"🪵 {FormatMetric(layerDto.CostWood)}");
            if (layerDto.CostStone > 0) costParts.Add($"🪨 {FormatMetric(layerDto.CostStone)}");
            if (layerDto.CostIron > 0) costParts.Add($"⛏️ {FormatMetric(layerDto.CostIron)}");
            string costDesc = string.Join(" · ", costParts);

            _wallBuildUpgradeBtn.Disabled = false;
            if (nextLevel == 11)
                _wallBuildUpgradeBtn.Text = $"🪨 Upgrade to Fortified Stone ({costDesc})";
            else if (nextLevel == 21)
                _wallBuildUpgradeBtn.Text = $"⛓️ Upgrade to Iron Citadel ({costDesc})";
            else
                _wallBuildUpgradeBtn.Text = $"⬆️ Upgrade to Lv. {nextLevel} ({costDesc})";
        }

        // 4. Scout Defense & Tower Details
        int cityScouts = ScoutsCount;
        // When there is no defenses data, tower capacity is shown as 0.
        int towerCap = CurrentDefenses?.TotalTowerCapacity ?? 0;

        if (_wallScoutDefenseSummaryLabel != null)
        {
            _wallScoutDefenseSummaryLabel.Text = $"🗼 Scout Defense: {towerCap:N0} Tower Capacity | 🕵️ Your Garrison Scouts: {cityScouts:N0}";
        }

        if (_wallTowersVBox != null)
        {
            // QueueFree removes the old rows only at the end of the frame. GetChildren is read
            // before any new row is added, so only the previous rows are freed and the new ones
            // survive.
            foreach (Node child in _wallTowersVBox.GetChildren()) child.QueueFree();

            // The number of slots depends on the layer's wall level. Towers from the other layers
            // are skipped, and if two towers report the same slot, the last one in the list is
            // kept.
            int slots = WatchTowerConfig.GetSlotsForWallLevel(layerDto.Level);
            var towers = CurrentDefenses?.WallTowers ?? new List<CityWallTowerDto>();
            var towerBySlot = new Dictionary<int, CityWallTowerDto>();
            foreach (var t in towers)
            {
                if (t.WallLayer == _selectedWallLayer)
                    towerBySlot[t.Slot] = t;
            }

            // Slots are 0-based in the data and shown 1-based, so slot 0 appears as "Slot 1".
            for (int s = 0; s < slots; s++)
            {
                var slotRow = new HBoxContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                };
                slotRow.AddThemeConstantOverride("separation", 8);

                // A slot with no tower counts as level 0, capacity 0 and not upgrading, which
                // shows the "Empty" text and a "Build Lv. 1" button.
                towerBySlot.TryGetValue(s, out var tower);
                int currentTowerLevel = tower?.Level ?? 0;
                int capacity = tower?.Capacity ?? 0;
                bool isUpgrading = tower != null && tower.IsUpgrading;

                string statusDesc = currentTowerLevel != 0 
                    ? $"Slot {s + 1}: Lv. {currentTowerLevel} (Cap: {capacity} scouts){(isUpgrading ? " ⚡ Upgrading..." : "")}"
                    : $"Slot {s + 1}: [Empty - Build Tower]";
                
                var statusLabel = new Label
                {
                    Text = statusDesc,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                };
                statusLabel.AddThemeFontSizeOverride("font_size", 12);
                slotRow.AddChild(statusLabel);

                // WatchTowerConfig.MaxTowerLevel is the tower level cap used here. An upgrading
                // tower shows "In Progress" instead of a button, which keeps a second upgrade from
                // being requested for the same slot.
                if (currentTowerLevel < WatchTowerConfig.MaxTowerLevel && !isUpgrading)
                {
                    int nextLevel = currentTowerLevel + 1;
                    // GetUpgradeCost takes the current level and prices the next one.
                    var upgradeCost = WatchTowerConfig.GetUpgradeCost(currentTowerLevel);
                    // Costs are labelled S for stone and W for wood; the level-0 case uses "Build"
                    // wording for the same next-level price.
                    var btn = new Button
                    {
                        Text = currentTowerLevel == 0 
                            ? $"Build Lv. 1 ({upgradeCost.Stone}S, {upgradeCost.Wood}W)" 
                            : $"Lv. {nextLevel} ({upgradeCost.Stone}S, {upgradeCost.Wood}W)",
                        CustomMinimumSize = new Vector2(140f, 28f)
                    };
                    btn.AddThemeFontSizeOverride("font_size", 11);
                    // The for loop's s is one variable shared by every iteration, so a lambda
                    // capturing s directly would see its final value; copying it gives each button
                    // its own slot. The layer, by contrast, is read when the button is pressed.
                    int capturedSlot = s;
                    btn.Pressed += () => UpgradeCityTowerClicked(_selectedWallLayer, capturedSlot);
                    slotRow.AddChild(btn);
                }
                else if (isUpgrading)
                {
                    var label = new Label
                    {
                        Text = "In Progress",
                        CustomMinimumSize = new Vector2(100f, 28f),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    label.AddThemeFontSizeOverride("font_size", 11);
                    label.AddThemeColorOverride("font_color", new Color(1f, 0.8f, 0.3f, 1f));
                    slotRow.AddChild(label);
                }
                else
                {
                    var label = new Label
                    {
                        Text = "⭐ Max Lv",
                        CustomMinimumSize = new Vector2(100f, 28f),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    label.AddThemeFontSizeOverride("font_size", 11);
                    label.AddThemeColorOverride("font_color", new Color(0.5f, 1f, 0.5f, 1f));
                    slotRow.AddChild(label);
                }

                _wallTowersVBox.AddChild(slotRow);
            }
        }
    }

    /// <summary>
    /// Returns without doing anything when there is no network client. The server's message is
    /// logged whether or not the call succeeded. Only on success is the full game state fetched
    /// again, and a null state is ignored, so a failed upgrade leaves the modal as it was.
    /// </summary>
    private async void UpgradeCityTowerClicked(int layer, int slot)
    {
        if (NetworkClient.Instance == null) return;
        var response = await NetworkClient.Instance.UpgradeCityTowerAsync(layer, slot);
        Log(response.Message);
        if (response.Success)
        {
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) HandleStateReceived(state);
        }
    }
}
