/*
 * Builds the target-preview content of this panel for player cities and other non-camp world
 * nodes, and supplies a scrolling column builder for Step 2 layouts. RenderStep1PlayerCityTarget
 * clears _contentVBox and rewrites the shared header labels. It then draws either a prompt to
 * scout or two columns of scouted intel, depending on IsValidRecentCityScoutReport, and ends by
 * setting up the scout and attack buttons from _requestInFlight. The intel column's power figure
 * comes from CalculateEstimatedCityPower, which uses GetScoutedTroopEstimatedCount to turn each
 * troop row into one number. RenderNonCampTarget is a text-only summary that hides the scout
 * button, and CreateStep2ScrollableColumn returns an empty framed column for its caller to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

public partial class CampPreviewPanel : Panel
{
    /// <summary>
    /// Rebuilds the whole Step 1 view for a player city on each call, overwriting _iconLabel,
    /// _titleLabel, _firstClearBadge, _scoutBtn and _attackBtn. report may be null: the intel
    /// sections are drawn only when IsValidRecentCityScoutReport accepts it, and otherwise the
    /// missing-intel prompt is shown.
    /// </summary>
    private void RenderStep1PlayerCityTarget(WorldNodeDto node, PvpScoutReportDto? report)
    {
        // In Godot, QueueFree deletes a node at the end of the frame, so the old children stay in
        // the tree until then and the new sections are appended after them.
        foreach (var child in _contentVBox.GetChildren())
        {
            child.QueueFree();
        }

        // Clamped so a zero or negative level reads as Level 1; this one value feeds the tooltip,
        // the title and the overview fact.
        var level = Math.Max(1, node.Level);
        var lordName = !string.IsNullOrWhiteSpace(node.OwnerName) ? node.OwnerName : "Unknown Lord";
        // Blank names fall back in a chain: with both owner and city name blank, the title becomes
        // "Unknown Lord's City".
        var cityDisplayName = !string.IsNullOrWhiteSpace(node.Name) ? node.Name : $"{lordName}'s City";
        _iconLabel.Text = "🏰";
        // Labels ignore the mouse by default, so their tooltips never appear; Pass lets the label
        // take hover events while still passing them on to the parent.
        _iconLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        _iconLabel.TooltipText = $"{cityDisplayName}: Player City (Level {level}).";
        _titleLabel.Text = $"{cityDisplayName} — Level {level}";
        _titleLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        _titleLabel.TooltipText = $"Lord: {lordName} · City Level {level} · Coordinates ({node.WorldX}, {node.WorldY})";
        // The first-clear badge is always hidden on this city view.
        _firstClearBadge.Visible = false;

        var overviewBox = CreateSectionContainer("📋 TARGET OVERVIEW");
        // CreateSectionContainer returns the inner box to fill, and its parent is the framed
        // wrapper, so the wrapper is what goes into _contentVBox.
        _contentVBox.AddChild(overviewBox.GetParent());

        var infoFlow = new HFlowContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // The flow container moves facts onto a new row when the panel is too narrow, and these
        // separations space them out.
        infoFlow.AddThemeConstantOverride("h_separation", 24);
        infoFlow.AddThemeConstantOverride("v_separation", 6);
        overviewBox.AddChild(infoFlow);

        // Each fact is a non-wrapping label, so a single fact never splits mid-text; the
        // surrounding flow container does all the wrapping.
        void AddOverviewFact(string text, Color color)
        {
            var lbl = new Label
            {
                Text = text,
                AutowrapMode = TextServer.AutowrapMode.Off,
                VerticalAlignment = VerticalAlignment.Center
            };
            lbl.AddThemeFontSizeOverride("font_size", 14);
            lbl.AddThemeColorOverride("font_color", color);
            infoFlow.AddChild(lbl);
        }

        AddOverviewFact($"👑 Player: {lordName}", new Color(1.0f, 0.92f, 0.60f, 1.0f));
        AddOverviewFact($"🏰 City Level: Lv.{level}", new Color(0.86f, 0.93f, 1.00f, 1.0f));
        // The alliance fact appears only for a positive id, so null or 0 shows nothing; it prints
        // the numeric id, not a name.
        if (node.OccupyingAllianceId.HasValue && node.OccupyingAllianceId.Value > 0)
        {
            AddOverviewFact($"🤝 Alliance: #{node.OccupyingAllianceId.Value}", new Color(0.65f, 0.92f, 0.78f, 1.0f));
        }
        AddOverviewFact($"📍 Coordinates: ({node.WorldX}, {node.WorldY})", new Color(0.78f, 0.86f, 0.96f, 1.0f));

        // report is null-checked again below so the compiler's nullable analysis treats it as
        // non-null in the else branch.
        bool hasRecentScoutReport = IsValidRecentCityScoutReport(report);

        if (!hasRecentScoutReport || report == null)
        {
            var scoutSectionBox = CreateSectionContainer("🕵️ SCOUT INTELLIGENCE");
            _contentVBox.AddChild(scoutSectionBox.GetParent());

            var missingIntelPanel = CreateInfoBox(
                "🕵️ No intel. Scout first?\nSend Scouts to reveal defending troops, wall fortifications, posted wall Starwardens, and city resources. Scouting also enables automatic counter-troop selection and power comparison in Step 2.",
                new Color(0.14f, 0.18f, 0.26f, 0.95f),
                new Color(0.95f, 0.88f, 0.65f, 1.0f),
                "No recent successful scout report exists for this city. Click 'Scout (send Scouts)' below to gather intelligence first.",
                14
            );
            scoutSectionBox.AddChild(missingIntelPanel);

            // The failure note needs a stored last attempt that failed. It shows lost and sent
            // Scout counts with thousands separators, for example "120/300".
            if (_lastCityScoutAttempt != null && !_lastCityScoutAttempt.Success)
            {
                var failNote = new Label
                {
                    Text = $"⚠️ Last scout attempt failed ({_lastCityScoutAttempt.ScoutsLost:N0}/{_lastCityScoutAttempt.ScoutsSent:N0} Scouts lost). Try sending more Scouts or upgrading Scout Level.",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                failNote.AddThemeFontSizeOverride("font_size", 13);
                failNote.AddThemeColorOverride("font_color", Colors.Salmon);
                scoutSectionBox.AddChild(failNote);
            }
        }
        else
        {
            // Defense and resource intel sit side by side in one row; both wrappers use ExpandFill
            // with the default stretch ratio, so they split the width evenly.
            var cityIntelRow = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            cityIntelRow.AddThemeConstantOverride("separation", 14);
            _contentVBox.AddChild(cityIntelRow);

            var defenseBox = CreateSectionContainer("⚔️ SCOUTED DEFENSES & GARRISON");
            var resourcesBox = CreateSectionContainer("💰 SCOUTED CITY RESOURCES");

            defenseBox.GetParent<Control>().SizeFlagsHorizontal = SizeFlags.ExpandFill;
            resourcesBox.GetParent<Control>().SizeFlagsHorizontal = SizeFlags.ExpandFill;

            cityIntelRow.AddChild(defenseBox.GetParent<Control>());
            cityIntelRow.AddChild(resourcesBox.GetParent<Control>());

            // The accuracy text depends only on IsExactTroopIntel, while the power number comes
            // from the heuristic in CalculateEstimatedCityPower.
            double estimatedEnemyPower = CalculateEstimatedCityPower(report, node);
            string powerAccuracy = report.IsExactTroopIntel ? "Exact Intel" : "Estimated Ranges (±25%)";

            var powerLabel = new Label
            {
                Text = $"⚔️ Estimated Enemy Power: {estimatedEnemyPower:N0} ({powerAccuracy})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            powerLabel.AddThemeFontSizeOverride("font_size", 15);
            powerLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.86f, 0.62f, 1.0f));
            defenseBox.AddChild(powerLabel);

            var troopsHeader = new Label { Text = "🛡️ Defending Troops:" };
            troopsHeader.AddThemeFontSizeOverride("font_size", 14);
            troopsHeader.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.72f, 1.0f));
            defenseBox.AddChild(troopsHeader);

            // A null troop list counts as empty. Rows are kept only with a positive exact count, a
            // positive max count or some range text, so rows scouted as zero are dropped.
            var troops = (report.Troops ?? new List<PvpScoutTroopIntelDto>())
                .Where(t => (t.ExactCount ?? 0) > 0 || (t.MaxCount) > 0 || !string.IsNullOrEmpty(t.EstimatedRange))
                .ToList();

            if (troops.Count > 0)
            {
                foreach (var troop in troops)
                {
                    var name = !string.IsNullOrEmpty(troop.TroopName) ? troop.TroopName : GameConstants.GetTroopDisplayName(troop.TroopType);
                    // Citadel rows get no counter hint; every other row names the troop type that
                    // GetPrimaryCounterTroop returns, with its icon.
                    var counterTroop = troop.TroopType != TroopType.Citadel
                        ? $"   [Counter: {GetTroopIcon(GetPrimaryCounterTroop(troop.TroopType))} {GameConstants.GetTroopDisplayName(GetPrimaryCounterTroop(troop.TroopType))}]"
                        : "";
                    var lbl = new Label
                    {
                        Text = $"  • {GetTroopIcon(troop.TroopType)} {name}: {troop.DisplayEstimate}{counterTroop}",
                        AutowrapMode = TextServer.AutowrapMode.WordSmart
                    };
                    lbl.AddThemeFontSizeOverride("font_size", 13);
                    lbl.AddThemeColorOverride("font_color", new Color(0.92f, 0.95f, 1.0f, 1.0f));
                    defenseBox.AddChild(lbl);
                }
            }
            else
            {
                var empty = new Label
                {
                    Text = "  • No defending combat troops detected in city.",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                empty.AddThemeFontSizeOverride("font_size", 13);
                empty.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f, 1.0f));
                defenseBox.AddChild(empty);
            }

            var wallsHeader = new Label { Text = "🧱 Wall Fortifications:" };
            wallsHeader.AddThemeFontSizeOverride("font_size", 14);
            wallsHeader.AddThemeColorOverride("font_color", new Color(0.7f, 0.88f, 1.0f, 1.0f));
            defenseBox.AddChild(wallsHeader);

            // Walls are listed by ascending Layer. A layer that is unbuilt or at level 0 or below
            // reads "Not Built". Otherwise it shows the material name, or "Tier N" as a fallback,
            // then HP and a breached marker, and breached lines are coloured salmon.
            if (report.WallLayers != null && report.WallLayers.Count > 0)
            {
                foreach (var wl in report.WallLayers.OrderBy(x => x.Layer))
                {
                    var lName = !string.IsNullOrEmpty(wl.Name) ? wl.Name : $"Layer {wl.Layer} Wall";
                    string statusStr;
                    if (!wl.IsBuilt || wl.Level <= 0)
                    {
                        statusStr = "Not Built";
                    }
                    else
                    {
                        var matName = !string.IsNullOrEmpty(wl.MaterialName) ? wl.MaterialName : $"Tier {wl.Level}";
                        var breachStatus = wl.IsBreached ? " [BREACHED]" : "";
                        statusStr = $"{matName} (Lv.{wl.Level}) — HP: {wl.CurrentHealth:N0} / {wl.MaxHealth:N0}{breachStatus}";
                    }
                    var lbl = new Label
                    {
                        Text = $"  • {lName}: {statusStr}",
                        AutowrapMode = TextServer.AutowrapMode.WordSmart
                    };
                    lbl.AddThemeFontSizeOverride("font_size", 13);
                    lbl.AddThemeColorOverride("font_color", wl.IsBreached ? Colors.Salmon : new Color(0.88f, 0.92f, 0.98f, 1.0f));
                    defenseBox.AddChild(lbl);
                }
            }
            else
            {
                var empty = new Label
                {
                    Text = "  • No wall fortifications built.",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                empty.AddThemeFontSizeOverride("font_size", 13);
                empty.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f, 1.0f));
                defenseBox.AddChild(empty);
            }

            var towersHeader = new Label { Text = "🗼 Wall Towers (Watch Towers):" };
            towersHeader.AddThemeFontSizeOverride("font_size", 14);
            towersHeader.AddThemeColorOverride("font_color", new Color(0.4f, 0.88f, 1.0f, 1.0f));
            defenseBox.AddChild(towersHeader);

            // With one or more towers, the line shows their count, total capacity and how many
            // scouts they blocked; with zero towers, a single "none detected" line is shown.
            var towCount = report.TowersCount;
            var blockedCount = report.ScoutsBlockedByTowers;
            string towerStatus = towCount > 0
                ? $"  • Towers Detected: {towCount} towers (Capacity ~{report.TotalTowerCapacity:N0}) · Blocked: {blockedCount:N0} scouts"
                : "  • No Watch Towers detected on walls.";
            var towerLbl = new Label
            {
                Text = towerStatus,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            towerLbl.AddThemeFontSizeOverride("font_size", 13);
            towerLbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.95f, 1.0f, 1.0f));
            defenseBox.AddChild(towerLbl);

            var sWardensHeader = new Label { Text = "🌟 Wall Starwardens:" };
            sWardensHeader.AddThemeFontSizeOverride("font_size", 14);
            sWardensHeader.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f, 1.0f));
            defenseBox.AddChild(sWardensHeader);

            // Partial intel takes precedence, so any Starwardens in the report are not listed when
            // IsPartialIntel is set; otherwise they are sorted by layer, then slot.
            if (report.IsPartialIntel)
            {
                var partialLbl = new Label
                {
                    Text = "  • [Partial Intel] Starwarden garrison concealed due to scout losses at walls (>50% lost).",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                partialLbl.AddThemeFontSizeOverride("font_size", 13);
                partialLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.75f, 0.4f, 1.0f));
                defenseBox.AddChild(partialLbl);
            }
            else if (report.AssignedWallStarwardens != null && report.AssignedWallStarwardens.Count > 0)
            {
                foreach (var sw in report.AssignedWallStarwardens.OrderBy(x => x.Layer).ThenBy(x => x.SlotIndex))
                {
                    // A blank hero name falls back to the display name that HeroDefinitionLoader
                    // looks up from HeroId.
                    var hName = !string.IsNullOrEmpty(sw.HeroName) ? sw.HeroName : HeroDefinitionLoader.GetHeroDisplayName(sw.HeroId);
                    var lbl = new Label
                    {
                        Text = $"  • [{sw.LayerName}] {hName} — Lv.{sw.Level} ★{sw.Stars}",
                        AutowrapMode = TextServer.AutowrapMode.WordSmart
                    };
                    lbl.AddThemeFontSizeOverride("font_size", 13);
                    lbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.9f, 0.72f, 1.0f));
                    defenseBox.AddChild(lbl);
                }
            }
            else
            {
                var empty = new Label
                {
                    Text = "  • No Starwardens posted on walls.",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                empty.AddThemeFontSizeOverride("font_size", 13);
                empty.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f, 1.0f));
                defenseBox.AddChild(empty);
            }

            // The nested Resources object is preferred; only when it is null does each value fall
            // back to the report's flat field of the same name.
            double food = report.Resources?.Food ?? report.Food;
            double wood = report.Resources?.Wood ?? report.Wood;
            double stone = report.Resources?.Stone ?? report.Stone;
            double iron = report.Resources?.Iron ?? report.Iron;
            double diamonds = report.Resources?.Diamonds ?? report.Diamonds;

            // With two columns, the five cells fill the rows as Food|Wood, Stone|Iron, then
            // Diamonds alone.
            var resGrid = new GridContainer
            {
                Columns = 2,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            resGrid.AddThemeConstantOverride("h_separation", 14);
            resGrid.AddThemeConstantOverride("v_separation", 8);
            resourcesBox.AddChild(resGrid);

            void AddResourceCell(string icon, string label, double val, Color color)
            {
                var lbl = new Label
                {
                    Text = $"{icon} {label}: {val:N0}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                lbl.AddThemeFontSizeOverride("font_size", 13);
                lbl.AddThemeColorOverride("font_color", color);
                resGrid.AddChild(lbl);
            }

            AddResourceCell("🌾", "Food", food, new Color(0.95f, 0.9f, 0.65f, 1.0f));
            AddResourceCell("🪵", "Wood", wood, new Color(0.85f, 0.75f, 0.58f, 1.0f));
            AddResourceCell("🪨", "Stone", stone, new Color(0.82f, 0.86f, 0.92f, 1.0f));
            AddResourceCell("⛏️", "Iron", iron, new Color(0.75f, 0.88f, 0.98f, 1.0f));
            AddResourceCell("💎", "Diamonds", diamonds, new Color(0.68f, 0.95f, 1.0f, 1.0f));

            // The age line is skipped when CreatedAt is unset. Age is rounded to whole minutes and
            // floored at 0 for future timestamps: 0 gives "just now", 45 gives "45m ago" and 135
            // gives "2h 15m ago".
            if (report.CreatedAt != default)
            {
                var ageMins = Math.Max(0, (int)Math.Round((DateTime.UtcNow - report.CreatedAt).TotalMinutes));
                var ageText = ageMins < 1 ? "just now" : ageMins < 60 ? $"{ageMins}m ago" : $"{ageMins / 60}h {ageMins % 60}m ago";
                var eventLbl = new Label
                {
                    Text = $"🕒 Report gathered {ageText} ({report.ScoutsSurvived:N0}/{report.ScoutsSent:N0} Scouts returned)",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                eventLbl.AddThemeFontSizeOverride("font_size", 12);
                eventLbl.AddThemeColorOverride("font_color", new Color(0.68f, 0.78f, 0.88f, 1.0f));
                resourcesBox.AddChild(eventLbl);
            }
        }

        // Both buttons are shown whether or not intel exists, and both are disabled while
        // _requestInFlight is true.
        _scoutBtn.Visible = true;
        _scoutBtn.Text = "🕵️ Scout (send Scouts)";
        _scoutBtn.TooltipText = "Open the Scout picker to choose how many Scouts to send and see your estimated success chance.";
        _scoutBtn.Disabled = _requestInFlight;

        _attackBtn.Visible = true;
        _attackBtn.Text = "⚔️ Prepare Attack →";
        _attackBtn.TooltipText = "Proceed to Step 2 (Army & Starwarden Group selection).";
        _attackBtn.Disabled = _requestInFlight;
    }

    /// <summary>
    /// Sums a heuristic power figure and rounds it to a whole number. Each non-Citadel troop row
    /// adds its estimated count × 12, so 800 troops add 9,600. A wall adds level × 120 scaled by
    /// its health ratio, but only if it is built, unbreached and above level 0.
    /// </summary>
    private double CalculateEstimatedCityPower(PvpScoutReportDto report, WorldNodeDto node)
    {
        double totalPower = 0;

        if (report.Troops != null)
        {
            foreach (var t in report.Troops)
            {
                if (t.TroopType == TroopType.Citadel)
                {
                    continue;
                }
                int count = GetScoutedTroopEstimatedCount(t);
                if (count > 0)
                {
                    totalPower += count * 12.0;
                }
            }
        }

        if (report.AssignedWallStarwardens != null)
        {
            foreach (var sw in report.AssignedWallStarwardens)
            {
                // Level and stars are floored at 1. With no hero definition, the fallback gives
                // level 10 with 3 stars as 1500 + 300 = 1800.
                int level = Math.Max(1, sw.Level);
                int stars = Math.Max(1, sw.Stars);
                // When the definition is found, power comes from HeroStatCalculator using the
                // definition's base stats and rarity at this level and star count.
                var def = GetHeroDef(sw.HeroId);
                if (def != null)
                {
                    var stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, level, stars);
                    totalPower += HeroStatCalculator.CalculatePower(stats, level, stars, def.Rarity);
                }
                else
                {
                    totalPower += (level * 150.0) + (stars * 100.0);
                }
            }
        }

        if (report.WallLayers != null)
        {
            foreach (var wl in report.WallLayers)
            {
                if (wl.IsBuilt && !wl.IsBreached && wl.Level > 0)
                {
                    // The health ratio is clamped to [0.2, 1]. A level 5 wall at 40/100 HP adds
                    // 600 × 0.4 = 240, and at 5/100 HP the floor gives 120. A MaxHealth of 0
                    // counts as full health.
                    double healthRatio = wl.MaxHealth > 0 ? Math.Clamp((double)wl.CurrentHealth / wl.MaxHealth, 0.2, 1.0) : 1.0;
                    totalPower += (wl.Level * 120.0) * healthRatio;
                }
            }
        }

        return Math.Round(totalPower);
    }

    /// <summary>
    /// Picks one count per troop row, trying in order: a flagged exact count, then the min/max
    /// midpoint, then an unflagged exact count, then 0. Negative results are clamped to 0.
    /// </summary>
    private static int GetScoutedTroopEstimatedCount(PvpScoutTroopIntelDto t)
    {
        if (t.IsExact && t.ExactCount.HasValue)
        {
            return Math.Max(0, t.ExactCount.Value);
        }
        if (t.MinCount > 0 || t.MaxCount > 0)
        {
            // Math.Round rounds halves to even by default: a range of 200–300 gives 250, and 0–5
            // gives 2.5, which rounds to 2.
            return Math.Max(0, (int)Math.Round((t.MinCount + t.MaxCount) / 2.0));
        }
        if (t.ExactCount.HasValue)
        {
            return Math.Max(0, t.ExactCount.Value);
        }
        return 0;
    }

    /// <summary>
    /// Simpler summary for non-camp nodes. A PlayerCity gets the castle icon and lord/city text;
    /// other node types get swords plus zone level and defending army count. The scout button is
    /// hidden, and attack is enabled without checking _requestInFlight.
    /// </summary>
    private void RenderNonCampTarget(WorldNodeDto node)
    {
        foreach (var child in _contentVBox.GetChildren())
        {
            child.QueueFree();
        }

        _iconLabel.Text = node.NodeType == WorldNodeType.PlayerCity ? "🏰" : "⚔️";
        // The title uses node.Name as it is, with no fallback, and the level is clamped to at
        // least 1 as in the city view.
        _titleLabel.Text = $"{node.Name} — Level {Math.Max(1, node.Level)}";
        _firstClearBadge.Visible = false;

        var overviewBox = CreateSectionContainer("📋 TARGET OVERVIEW");
        _contentVBox.AddChild(overviewBox.GetParent());

        string desc = node.NodeType == WorldNodeType.PlayerCity
            ? $"Lord: {node.OwnerName}\nCity: {node.Name} (Lv.{node.Level})\nCoordinates: ({node.WorldX}, {node.WorldY})\n\nTarget city is fortified. Prepare your army and Starwarden Group, then dispatch a march or initiate a 30s Alliance Rally."
            : $"Target: {node.Name} (Zone Lv.{node.ZoneLevel})\nCoordinates: ({node.WorldX}, {node.WorldY})\nDefending Forces: {node.DefendingArmyCount:N0} troops.";

        var details = new Label
        {
            Text = desc,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        details.AddThemeFontSizeOverride("font_size", 14);
        overviewBox.AddChild(details);

        _scoutBtn.Visible = false;
        _attackBtn.Disabled = false;
        _attackBtn.Text = "⚔️ Prepare Attack →";
    }

    /// <summary>
    /// Nests PanelContainer → ScrollContainer → MarginContainer → VBoxContainer. It returns the
    /// outer panel for the caller to place and the inner VBox to fill; the header label is always
    /// the VBox's first child.
    /// </summary>
    private static (PanelContainer Panel, VBoxContainer Content) CreateStep2ScrollableColumn(
        string headerTitle,
        float stretchRatio)
    {
        // ClipContents and a zero minimum size let the column shrink to the space its parent gives
        // it instead of growing with its content, and the scroll container absorbs any overflow.
        // The stretch ratio sets its share of width, so ratios of 2 and 1 give two-thirds and
        // one-third.
        var outer = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = stretchRatio,
            CustomMinimumSize = Vector2.Zero
        };

        // The stylebox has zero content margins, so the scroll container fills the whole bordered
        // panel and all padding comes from the MarginContainer inside it.
        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.96f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = new Color(0.28f, 0.42f, 0.62f, 0.85f),
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 0,
            ContentMarginRight = 0,
            ContentMarginTop = 0,
            ContentMarginBottom = 0
        };
        outer.AddThemeStyleboxOverride("panel", panelStyle);

        // With horizontal scrolling off, the content takes the column's width, so word-wrapped
        // labels wrap onto new lines instead of widening the column.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = Vector2.Zero
        };
        outer.AddChild(scroll);

        // The padding sits inside the scroll area, so it scrolls together with the content.
        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        scroll.AddChild(margin);

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        // A minimum height of 22 keeps the header row from collapsing, even when the title is
        // short or empty.
        var header = new Label
        {
            Text = headerTitle,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0f, 22f),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.AddThemeFontSizeOverride("font_size", 14);
        header.AddThemeColorOverride("font_color", new Color(1.0f, 0.9f, 0.5f, 1.0f));
        content.AddChild(header);

        return (outer, content);
    }
}
