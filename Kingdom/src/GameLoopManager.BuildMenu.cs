/*
 * Builds and refreshes the city build menu, starts placement of a new building, and fills the
 * guide panel. RebuildBuildMenuContent sizes the panel to the viewport, shows castle level and
 * builder usage, and rebuilds one card per building type, grouped as CityBuildingRules lists them.
 * Each card ends in one of three states: max built, locked by castle level, or priced with a Build
 * button that busy builders or missing resources can disable. Pressing an enabled Build button
 * hides the menu and calls StartPlacingNewBuilding, which adds a translucent ghost BuildingSlot to
 * the city view and sets the shared placement fields (_movingSlot, _isPlacingNew, _placingType and
 * others) that move mode also uses. ShowGuideTab picks a title and BBCode body by tab index.
 */
using Godot;
using Kingdom.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Rebuilds the whole menu from scratch on every call, reading _slots for castle level and
    /// builder usage, _lastGameState for copies built, and the current resource totals for
    /// affordability.
    /// </summary>
    private void RebuildBuildMenuContent()
    {
        // Returns silently until the panel and its content box both exist, so calling this before
        // the UI is built does nothing.
        if (_buildMenuPanel == null || _buildMenuContentVBox == null) return;
        var vp = GetViewport().GetVisibleRect().Size;
        // Falls back to 1280x720 when the viewport reports a zero or negative size, as it can
        // before the first layout.
        if (vp.X <= 0 || vp.Y <= 0) vp = new Vector2(1280, 720);

        // The panel is capped at 860x560 and otherwise leaves 40 px of width and 120 px of height
        // free. With a 1280x720 viewport it is 860x560 and centred at (210, 80).
        float panelW = Mathf.Min(860f, vp.X - 40f);
        float panelH = Mathf.Min(560f, vp.Y - 120f);
        _buildMenuPanel.Size = new Vector2(panelW, panelH);
        _buildMenuPanel.Position = new Vector2((vp.X - panelW) / 2f, (vp.Y - panelH) / 2f);
        if (_buildMenuMargin != null)
            _buildMenuMargin.Size = new Vector2(panelW, panelH);

        // Castle level comes from the first slot holding a Castle building. It defaults to 1 when
        // no such slot exists or its data is null.
        var castleSlotLv = _slots.Find(s =>
            s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        // Busy builders are occupied slots whose building is upgrading. The Build buttons compare
        // this count with the queue size that the castle level allows.
        var upgradingCount = _slots.Count(s => s.BuildingId != 0 && s.BuildingData != null && s.BuildingData.IsUpgrading);
        var builderMax = CityBuildingRules.GetBuilderQueueCount(castleSlotLv);
        if (_buildMenuTitleLabel != null)
            _buildMenuTitleLabel.Text = $"🔨 Build — Castle Lv. {castleSlotLv} · Builders {upgradingCount}/{builderMax}";

        // QueueFree only frees the old cards at the end of the frame. The new groups are appended
        // after them, so the old nodes stay in the box until then.
        foreach (Node child in _buildMenuContentVBox.GetChildren())
            child.QueueFree();

        // Two columns once the panel is at least 760 px wide, which means a viewport wider than
        // 800 px. Anything narrower gets one column.
        int columns = panelW >= 760f ? 2 : 1;

        // A single stylebox instance is shared by every card created in this rebuild.
        var cardStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.11f, 0.15f, 0.22f, 0.96f),
            BorderColor = new Color(0.28f, 0.36f, 0.48f, 0.85f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
        };
        cardStyle.ContentMarginLeft = 10;
        cardStyle.ContentMarginRight = 10;
        cardStyle.ContentMarginTop = 8;
        cardStyle.ContentMarginBottom = 8;

        var groups = CityBuildingRules.BuildMenuGroups;
        // Each group adds an upper-cased header label and then its own grid, so cards appear in
        // group order, and within each group in the order of its Types.
        foreach (var group in groups)
        {
            string groupName = group.Name;
            var buildingTypes = group.Types;

            var groupLabel = new Label { Text = groupName.ToUpperInvariant() };
            groupLabel.AddThemeFontSizeOverride("font_size", 13);
            groupLabel.AddThemeColorOverride("font_color", new Color(0.65f, 0.82f, 1f, 1f));
            _buildMenuContentVBox.AddChild(groupLabel);

            var grid = new GridContainer
            {
                Columns = columns,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            grid.AddThemeConstantOverride("h_separation", 10);
            grid.AddThemeConstantOverride("v_separation", 8);
            _buildMenuContentVBox.AddChild(grid);

            foreach (BuildingType bType in buildingTypes)
            {
                // Copies built are counted from the last game state, not from _slots. The count is
                // 0 when no state or building list has arrived yet.
                int built = _lastGameState?.Buildings?.Count(b => b.Type == bType) ?? 0;
                int maxAllowed = CityBuildingRules.GetMaxCopies(bType);
                // The unlock level is asked for with the current copy count, so each further copy
                // can require a higher castle level than the first.
                int unlock = CityBuildingRules.GetUnlockCastleLevel(bType, built);

                string displayName = GameConstants.GetBuildingDisplayName(bType);
                // Types without a role hint get an empty role line instead of a missing label,
                // which keeps the card layout the same.
                string role = BuildMenuRoleHints.TryGetValue(bType, out var hint) ? hint : "";

                // Minimum height is 96 px, and ClipContents keeps wrapped text from spilling
                // outside the card.
                var card = new PanelContainer
                {
                    CustomMinimumSize = new Vector2(0, 96),
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    ClipContents = true
                };
                card.AddThemeStyleboxOverride("panel", cardStyle);

                var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                col.AddThemeConstantOverride("separation", 4);
                card.AddChild(col);

                var headerRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                var nameLabel = new Label
                {
                    Text = displayName,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                nameLabel.AddThemeFontSizeOverride("font_size", 13);
                nameLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.96f, 0.99f, 1f));
                headerRow.AddChild(nameLabel);

                var countLabel = new Label { Text = $"Built {built}/{maxAllowed}" };
                countLabel.AddThemeFontSizeOverride("font_size", 12);
                countLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.88f, 1f));
                headerRow.AddChild(countLabel);
                col.AddChild(headerRow);

                var roleLabel = new Label
                {
                    Text = role,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                roleLabel.AddThemeFontSizeOverride("font_size", 11);
                roleLabel.AddThemeColorOverride("font_color", new Color(0.68f, 0.74f, 0.82f, 1f));
                col.AddChild(roleLabel);

                var actionRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                actionRow.AddThemeConstantOverride("separation", 8);
                col.AddChild(actionRow);

                var actionText = new Label
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    VerticalAlignment = VerticalAlignment.Center,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                actionText.AddThemeFontSizeOverride("font_size", 11);
                actionRow.AddChild(actionText);

                var buildBtn = new Button
                {
                    Text = "Build",
                    CustomMinimumSize = new Vector2(76, 28),
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
                };
                actionRow.AddChild(buildBtn);

                // States are checked in order: max built, then locked, then priced. A type at its
                // cap shows the max message even if its next unlock level is above the castle.
                if (built >= maxAllowed)
                {
                    actionText.Text = $"✅ Max built ({built}/{maxAllowed})";
                    actionText.AddThemeColorOverride("font_color", new Color(0.55f, 0.9f, 0.6f, 1f));
                    buildBtn.Visible = false;
                    grid.AddChild(card);
                    continue;
                }

                // Locked example: with 1 of 3 built, unlock level 10 and castle level 7, the text
                // reads "Copy #2 requires Castle Lv. 10 (1/3)". The card is dimmed to 55% alpha
                // and the button is disabled.
                if (castleSlotLv < unlock)
                {
                    actionText.Text = built > 0
                        ? $"🔒 Copy #{built + 1} requires Castle Lv. {unlock} ({built}/{maxAllowed})"
                        : $"🔒 Requires Castle Lv. {unlock}";
                    actionText.AddThemeColorOverride("font_color", new Color(0.95f, 0.72f, 0.45f, 1f));
                    card.Modulate = new Color(1f, 1f, 1f, 0.55f);
                    buildBtn.Disabled = true;
                    grid.AddChild(card);
                    continue;
                }

                // Food, wood and stone always appear in the cost line. Iron and gold are added
                // only when their cost is positive, and the build duration goes at the end.
                var (food, wood, stone, iron, gold, dur) = GameConstants.GetConstructionCost(bType);
                var costParts = new List<string>
                {
                    $"🌾 {FormatMetric(food)}",
                    $"🪵 {FormatMetric(wood)}",
                    $"🪨 {FormatMetric(stone)}"
                };
                if (iron > 0) costParts.Add($"⛏️ {FormatMetric(iron)}");
                if (gold > 0) costParts.Add($"🪙 {FormatMetric(gold)}");
                actionText.Text = $"{string.Join(" ", costParts)} · ⏱ {FormatDuration(dur)}";
                actionText.AddThemeColorOverride("font_color", new Color(0.92f, 0.94f, 0.98f, 1f));

                var missing = new List<string>();
                // With infinite resources on, the missing list stays empty, so only builder
                // availability can disable the button.
                if (!IsInfiniteResourcesEnabled)
                {
                    if (Food < food) missing.Add($"Food ({FormatMetric(food)})");
                    if (Wood < wood) missing.Add($"Wood ({FormatMetric(wood)})");
                    if (Stone < stone) missing.Add($"Stone ({FormatMetric(stone)})");
                    if (iron > 0 && Iron < iron) missing.Add($"Iron ({FormatMetric(iron)})");
                    if (gold > 0 && Gold < gold) missing.Add($"Gold ({FormatMetric(gold)})");
                }

                // The builder check comes before the resource check, so the tooltip says builders
                // are busy even when resources are also short.
                if (upgradingCount >= builderMax)
                {
                    buildBtn.Disabled = true;
                    buildBtn.TooltipText = "All builders busy";
                }
                else if (missing.Count > 0)
                {
                    buildBtn.Disabled = true;
                    buildBtn.TooltipText = $"Not enough: {string.Join(", ", missing)}";
                }
                else
                {
                    // Capture type for closure
                    BuildingType capturedType = bType;
                    // The press handler is attached only in the enabled case. A copy of the loop
                    // variable is captured so each button starts placement for its own type.
                    buildBtn.Pressed += () => StartPlacingNewBuilding(capturedType);
                }

                // Priced cards reach the grid here, while max-built and locked cards are added in
                // their own branches before continue.
                grid.AddChild(card);
            }
        }
    }

    /// <summary>
    /// Turns a menu choice into a ghost building that follows the placement flow. Confirming or
    /// cancelling the placement is left to input handling that reads the fields set at the end.
    /// </summary>
    private void StartPlacingNewBuilding(BuildingType type)
    {
        // Hide build menu
        if (_buildMenuPanel != null) _buildMenuPanel.Visible = false;

        // Cancel any existing move
        if (_movingSlot != null) EndMoveMode();

        // Without a city view the menu is still hidden and any move already ended, but no ghost is
        // created and no placement state is set.
        if (_cityView == null) return;

        // Create a temporary ghost slot
        var ghost = new BuildingSlot
        {
            Name = $"Ghost_{type}",
            Type = type,
            Size = CityMapCoords.GetFootprintSize(type),
            BuildingData = new Building(type),
            Modulate = new Color(1f, 1f, 1f, 0.6f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            IsBeingMoved = true
        };

        // The ghost ignores the mouse so clicks reach the map beneath it. It is flagged
        // IsBeingMoved and carries a fresh Building of the chosen type.
        _cityView.AddChild(ghost);

        // Position it at cursor
        var mousePos = GetViewport().GetMousePosition();
        // The ghost is positioned only when the cursor maps onto the city map. Otherwise it keeps
        // its default map position until moved.
        if (CityMapCoords.TryScreenToMap(mousePos, out var mapPos))
        {
            var proposed = CityMapCoords.BuildingTopLeftFromCursor(mousePos, type);
            // The out-of-bounds flag uses the unclamped position while the ghost is drawn clamped.
            // A cursor left of the buildable area sets the flag true but draws the ghost at
            // BuildableMin.X.
            _movingSlotOutsideBounds = proposed.X < CityMapCoords.BuildableMin.X || proposed.X > CityMapCoords.BuildableMax.X ||
                                       proposed.Y < CityMapCoords.BuildableMin.Y || proposed.Y > CityMapCoords.BuildableMax.Y;
            ghost.MapWorldPos = new Vector2(
                Mathf.Clamp(proposed.X, CityMapCoords.BuildableMin.X, CityMapCoords.BuildableMax.X),
                Mathf.Clamp(proposed.Y, CityMapCoords.BuildableMin.Y, CityMapCoords.BuildableMax.Y));
        }

        ghost.SetVisualTint(new Color(1, 1, 1, 0.6f));
        ghost.UpdateDisplay();

        // The shared placement state is set only after the ghost is ready. _isPlacingNew marks
        // this as a new building rather than a move of an existing slot.
        _movingSlot = ghost;
        _isPlacingNew = true;
        _placingType = type;
        // The ghost's own Position is recorded as the original position, and any pending move
        // confirmation is cleared.
        _originalSlotPosition = ghost.Position;
        _awaitingMoveConfirmation = false;

        Log($"Place {GameConstants.GetBuildingDisplayName(type)}: Left-click to confirm, Right-click or Esc to cancel.");
    }

    /// <summary>
    /// Fills the guide panel with fixed text for tabs 0 to 4. Any other index leaves title and body
    /// empty, and only the header markup is written.
    /// </summary>
    private void ShowGuideTab(int tabIndex)
    {
        if (_guideContent == null) return;
        string title = "";
        string body = "";
        switch (tabIndex)
        {
            case 0:
                title = "🏰 CASTLE EVOLUTION (LEVELS 1 - 60)";
                body = @"[b]Castle Evolution & Progression:[/b]
Your Castle is the sovereign heart of your kingdom. As your Castle levels up, its visuals dramatically evolve across 5 grandeur tiers on both the City View and the World Map:

• [b]Tier 1 (Lv. 1 - 10): Frontier Fort[/b]
  Rustic timber palisade, earthen motte, thatched watchtower, and wooden gatehouse.
• [b]Tier 2 (Lv. 11 - 20): Stone Keep[/b]
  Cobblestone masonry, crenelated square battlements, slate-roof corner towers, iron portcullis.
• [b]Tier 3 (Lv. 21 - 30): Royal Citadel[/b]
  Granite curtain walls, stone moat with working drawbridge, soaring palace keep with lancet windows.
• [b]Tier 4 (Lv. 31 - 40): Imperial Bastion[/b]
  White marble & steel bastions, gothic spires with gold filigree, glowing blue mana crystals.
• [b]Tier 5 (Lv. 41 - 60): Sovereign Mythic Citadel[/b]
  Levitating golden celestial halo rings, glowing crystal spires, dragon gargoyles, radiant star-stone."; 
                break;
            case 1:
                title = "🛡️ 3-LAYER CONCENTRIC WALLS & GATE PLACEMENT";
                body = @"[b]Concentric Defensive Perimeter:[/b]
Walls are NOT given automatically! You must construct each perimeter using resources. Each wall layer can be upgraded up to Level 30 across 3 formidable material tiers:

• [b]Tier 1 (Lv. 1 - 10): Wood Palisade[/b]
  Heavy sharpened timber ramparts with watch-lofts and wooden spikes.
  Cost: Wood & Stone.
• [b]Tier 2 (Lv. 11 - 20): Fortified Stone Wall[/b]
  Dressed stone masonry with crenellated battlements, guard towers, and torches.
  Cost: Wood, Stone & Iron.
• [b]Tier 3 (Lv. 21 - 30): Iron Citadel Wall[/b]
  Impenetrable dark stone reinforced with heavy iron plating, spiked steel crests, and glowing runic braziers.
  Cost: Stone & Iron.

[b]Placeable City Gates:[/b]
Each wall layer features an authentic defensive gatehouse that you can place along the perimeter:
• [b]Positions:[/b] ⬆️ North, ⬇️ South, ⬅️ West, or ➡️ East.
• [b]Evolution:[/b] Your gate automatically evolves with your wall tier—from a reinforced timber gate to a massive stone portcullis, up to a grand iron citadel gatehouse!
• [b]Interactive:[/b] Click on any wall segment or gate in your city to upgrade or reposition your gate!

[b]Strategic Building Assignment & Vulnerability:[/b]
• [b]Unbuilt Walls:[/b] If a layer is unbuilt (Level 0), enemy forces bypass it instantly, plundering enclosed buildings without spending siege power!
• [b]Resources:[/b] Placed in breached/unbuilt layers get plundered based on enemy troop capacity.
• [b]Barracks:[/b] If breached, 35% of training recruits are lost, and training duration takes a penalty until repaired.
• [b]Citadel Services:[/b] Upgrades take time penalties that scale down as walls are repaired to 100%!"; 
                break;
            case 2:
                title = "⚔️ SIEGE WARFARE & SEQUENTIAL BREACHING";
                body = @"[b]Sequential Wall Breaching Rules:[/b]
When an enemy army invades your city, combat proceeds layer by layer:

1. [b]Garrison & Fortification Clash:[/b]
   Invaders engage your city garrison and active defenses (Magic Shield, Wall Archers, Boiling Oil, Moat).
2. [b]Outer Wall Assault (Layer 1):[/b]
   Surviving invaders concentrate siege force on the Outer Wall.
   • If breached: Outer Wall collapses (0 HP). Buildings inside Layer 1 suffer plunder, troop slaughter, or task delays.
   • Any excess siege power carries over into Layer 2!
3. [b]Middle Wall Assault (Layer 2):[/b]
   If Outer Wall fell, invaders attack Layer 2. If breached, Layer 2 buildings suffer casualties and penalties.
4. [b]Inner Wall Assault (Layer 3):[/b]
   If Middle Wall fell, invaders strike Layer 3.
5. [b]Castle Wall Final Stand:[/b]
   If all 3 walls fall, invaders assault the Castle Wall. If reduced to 0 HP, the player's realm enters Ruin State!"; 
                break;
            case 3:
                title = "🔧 REPAIRS, DYNAMIC PENALTIES & ALLIANCE AID";
                body = @"[b]Dynamic Repair Penalty Scaling:[/b]
Building task delays and training time penalties scale proportionally to current wall health:

[i]Penalty = Base Penalty * (1.0 - (Current HP / Max HP))[/i]

• At 0 HP (Fresh Breach): Maximum 50% penalty delay.
• At 50% HP (Halfway Repaired): Penalty is cut in half (25%).
• At 100% HP (Fully Repaired): 0% penalty; all buildings run at 100% peak efficiency!

[b]Repairing Your Walls:[/b]
Click 'Repair Wall' in the City Defenses modal. Each repair consumes 80 Wood & 80 Stone to restore 2,000 HP.

[b]Castle Ruin & Alliance Aid:[/b]
If your Castle Wall falls to 0 HP:
• Your city is NOT wiped or relocated—it stays on the world map in a Ruined state.
• Outgoing attacks are disabled while in ruin.
• Reconstruction takes 1 hour.
• [b]Alliance Aid:[/b] Click 'Request Alliance Aid'. Each ally who assists restores 2,000 Castle HP and cuts 10 minutes off repair time (up to 5 helps)!"; 
                break;
            case 4:
                title = "🗺️ WORLD REALM, CAMPS & HARVESTING";
                body = @"[b]World Realm & Concentric Territory Bands:[/b]
The realm spans a grand 48,000 x 27,000 widescreen continent across 74 distinct territories:
• [b]Outer Territories (Emerald Sanctuary & Coasts):[/b] Safe havens for developing lords (Lv. 1 - 10).
• [b]Midland Provinces & Highlands:[/b] Progressively richer resource nodes and fiercer monster camps (Lv. 11 - 50).
• [b]Forbidden Gatehouses & Outer Rim:[/b] Guarding the Sacred Moat (Lv. 51 - 54).
• [b]The Dark Citadel:[/b] Centered at coordinates (24,000, 13,500) housing the ultimate boss citadel (Lv. 55)!

[b]Resource Harvesting & Reinforcement:[/b]
• Send armies to harvest Farms, Lumber Groves, Granite Quarries, and Iron Deposits.
• Reserves tick down dynamically as troops harvest.
• If you already have troops harvesting, click 'Send More Troops' to reinforce and accelerate extraction!"; 
                break;
        }
        // The title is wrapped in bold, gold BBCode tags and followed by a blank line, and the
        // body supplies its own [b] and [i] tags.
        _guideContent.Text = "[b][color=#ffcc00]" + title + "[/color][/b]\n\n" + body;
    }
}
