/*
 * Builds the first step of the preview panel for a PvE camp, and keeps a player-city target in
 * step with PvP scout reports. RenderStep1CampTarget rebuilds _contentVBox from a CampPreviewDto:
 * header labels, optional lock and aura boxes, a row with enemy intel and rewards, a stamina
 * readout, and the state of the Scout and Prepare Attack buttons. For cities,
 * RefreshPlayerCityTargetAsync and OnPvpScoutReportArrived both write _lastCityScoutAttempt and
 * _currentCityScoutReport, using MatchesReportForNode to pick reports. Both then re-render step 1,
 * or refresh step 2 when the report arrives during it. Each drops its result once _currentNode
 * points at a different target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;

/// <summary>
/// Unified 2-Step Preview Modal Panel for both PvE Camps and PvP Cities (Rich Kingdoms).
/// In Step 1: Camp Overview (Level, Description, Stamina Cost, Enemy Power, Rewards/Drops) + [🔍 Scout] [⚔️ Prepare Attack].
/// In Step 2: Troop selection sliders & Troop Details + Universal Starwarden Group & Text Quest Bonus + [🏅 Leaderboard] [⚔️ Launch Attack].
/// </summary>
public partial class CampPreviewPanel : Panel
{
    /// <summary>
    /// Populates Step 1: Rich Camp Target Overview
    /// </summary>
    private void RenderStep1CampTarget(CampPreviewDto p)
    {
        // Clear old child nodes
        foreach (Node child in _contentVBox.GetChildren())
        {
            // QueueFree only frees each old child at the end of the frame. Until then the old
            // nodes stay under _contentVBox, next to the new ones added below.
            child.QueueFree();
        }

        // The definition may be null. Every later use goes through ?., and the display name and
        // stamina costs then fall back to DTO values or constants.
        var campTypeDef = CampDefinitionLoader.GetCamp(p.CampTypeId);
        // The name is chosen in this order: the DTO's DisplayName, then the definition's
        // DisplayName, then the literal "PvE Camp".
        string name = string.IsNullOrEmpty(p.DisplayName) ? (campTypeDef?.DisplayName ?? "PvE Camp") : p.DisplayName;

        _iconLabel.Text = GetCampIcon(p.CampTypeId);
        // Godot Labels ignore the mouse by default, so MouseFilter Stop is what lets the tooltip
        // appear. The same setting recurs on the labels below for that reason.
        _iconLabel.MouseFilter = Control.MouseFilterEnum.Stop;
        _iconLabel.TooltipText = $"{name}: Camp type icon.";

        _titleLabel.Text = $"{name} — Level {p.Level}";
        _titleLabel.MouseFilter = Control.MouseFilterEnum.Stop;
        _titleLabel.TooltipText = "Camp Level: Higher-level camps hold stronger defenders and richer rewards.";

        // The badge is set on every render, so a camp without a first-clear bonus hides a badge
        // left over from an earlier target.
        _firstClearBadge.Visible = p.FirstClearAvailable;

        // The lock box needs both a lock and a non-empty reason. A locked camp with no reason
        // shows no box, but its buttons are still disabled further down.
        if (p.IsLocked && !string.IsNullOrEmpty(p.LockReason))
        {
            var lockBox = CreateInfoBox($"🔒 {p.LockReason}", new Color(0.32f, 0.12f, 0.12f, 0.95f), new Color(1.0f, 0.68f, 0.68f, 1f),
                "Event Restriction: This event camp can only be cleared once per player.", 14);
            _contentVBox.AddChild(lockBox);
        }

        // Overview Section
        var overviewSection = CreateSectionContainer("📋 TARGET OVERVIEW");
        // A blank or whitespace-only description is swapped for a generated default built from the
        // camp type and resolved name.
        string desc = !string.IsNullOrWhiteSpace(p.Description) ? p.Description : GetDefaultCampDescription(p.CampTypeId, name);
        var descLabel = new Label
        {
            Text = desc,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = "Camp lore and tactical overview."
        };
        descLabel.AddThemeFontSizeOverride("font_size", 14);
        descLabel.AddThemeColorOverride("font_color", new Color(0.86f, 0.91f, 0.98f, 1f));
        overviewSection.AddChild(descLabel);

        // Void Aura Tier readout
        if (p.VoidAuraLevel > 0)
        {
            string weakenedHeroes = BuildVoidAuraWeakenedHeroesText(p.VoidAuraLevel);
            var voidAuraBox = CreateInfoBox(
                $"🌀 Void Aura Tier {p.VoidAuraLevel}\n{weakenedHeroes}",
                new Color(0.22f, 0.12f, 0.34f, 0.95f), new Color(0.92f, 0.78f, 1.0f, 1f),
                $"Void Aura Tier {p.VoidAuraLevel}: Heroes with Voidbane Rating below {p.VoidAuraLevel} deal 15% less damage and take 10% more damage per missing point.", 13);
            overviewSection.AddChild(voidAuraBox);
        }

        if (!string.IsNullOrWhiteSpace(p.SpecialRulesText))
        {
            var specialBox = CreateInfoBox($"📜 Special Rules: {p.SpecialRulesText}",
                new Color(0.14f, 0.18f, 0.25f, 0.95f), new Color(0.85f, 0.92f, 1.0f, 1f),
                "Special Rules: Modifiers unique to this camp type that affect damage dealt or taken in battle.", 13);
            overviewSection.AddChild(specialBox);
        }

        // Each section is attached through its parent, the node that wraps the container returned
        // by CreateSectionContainer. Content added to the returned node therefore shows up inside
        // that wrapper.
        _contentVBox.AddChild(overviewSection.GetParent());

        // Row: Enemy Power + Rewards List/Drops
        var statsRow = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        statsRow.AddThemeConstantOverride("separation", 14);

        var enemySection = CreateSectionContainer("⚔️ ENEMY INTELLIGENCE & DEFENDERS");
        enemySection.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        PanelContainer? enemyPanel = enemySection.GetParent() as PanelContainer;
        if (enemyPanel != null)
        {
            enemyPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }

        // This one flag drives the power text, its tooltip, whether defenders are listed, and
        // whether the scout button reads Scout or Re-Scout.
        bool hasValidScout = HasValidScout(p);

        string powerText;
        if (hasValidScout)
        {
            powerText = $"⚔️ Enemy Power: {p.EnemyPower:N0} (Scouted Exact)";
        }
        else
        {
            // Each bound falls back on its own when the estimate is zero or below. With EnemyPower
            // 10,000 and no estimate, the range reads about 8,500 – 11,500.
            double lowRange = p.PowerEstimate.min > 0 ? p.PowerEstimate.min : p.EnemyPower * 0.85;
            double highRange = p.PowerEstimate.max > 0 ? p.PowerEstimate.max : p.EnemyPower * 1.15;
            powerText = $"⚔️ Enemy Power: {p.EnemyPower:N0} (Est. Range: ~{lowRange:N0} – {highRange:N0})";
        }

        var powerLabel = new Label
        {
            Text = powerText,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = hasValidScout
                ? "Enemy Power: Exact total combat strength of this camp's defenders from your scout report."
                : "Enemy Power: Total combat strength of this camp's defenders. Scout the camp to reveal exact troop composition."
        };
        powerLabel.AddThemeFontSizeOverride("font_size", 15);
        powerLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.86f, 0.62f, 1f));
        enemySection.AddChild(powerLabel);

        var recPowerLabel = new Label
        {
            Text = $"🛡️ Recommended Power: {p.RecommendedPower:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = "Recommended Power: The march strength we suggest so you can reliably defeat this camp. You can attack camps of any level regardless of your progress."
        };
        recPowerLabel.AddThemeFontSizeOverride("font_size", 14);
        recPowerLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.9f, 1f, 1f));
        enemySection.AddChild(recPowerLabel);

        // Defenders are listed only when the scout is valid and the list is non-empty. A valid
        // scout with an empty or null list shows the unscouted hint instead.
        if (hasValidScout && p.Enemies != null && p.Enemies.Count > 0)
        {
            var defendersHeader = new Label { Text = "🔍 Scouted Defenders:", MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = "Exact enemy troop types and counts revealed by your scout." };
            defendersHeader.AddThemeFontSizeOverride("font_size", 14);
            defendersHeader.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.72f, 1f));
            enemySection.AddChild(defendersHeader);

            foreach (var enemy in p.Enemies)
            {
                string enemyTroopName = GameConstants.GetTroopDisplayName(enemy.TroopType);
                // Each defender line names one counter troop, taken from the defender's troop
                // type.
                TroopType counterType = GetPrimaryCounterTroop(enemy.TroopType);
                string counterTroopName = GameConstants.GetTroopDisplayName(counterType);
                
                var defenderLbl = new Label
                {
                    Text = $"  • {GetTroopIcon(enemy.TroopType)} {enemy.DisplayName} ({enemyTroopName}): {enemy.Count:N0}   [Counter with {GetTroopIcon(counterType)} {counterTroopName}]",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    MouseFilter = Control.MouseFilterEnum.Stop,
                    TooltipText = $"{enemy.DisplayName}: fights as {enemyTroopName} ({enemy.Count:N0} units). Best countered by {counterTroopName}."
                };
                defenderLbl.AddThemeFontSizeOverride("font_size", 13);
                defenderLbl.AddThemeColorOverride("font_color", new Color(0.92f, 0.95f, 1f, 1f));
                enemySection.AddChild(defenderLbl);
            }
        }
        else
        {
            var unscoutedHint = new Label
            {
                Text = "🕵️ Defenders Not Yet Scouted\nScout this camp first to reveal exact defender unit types and counts, and to auto-fill counter troops in Step 2.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            unscoutedHint.AddThemeFontSizeOverride("font_size", 13);
            unscoutedHint.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.88f, 1f));
            enemySection.AddChild(unscoutedHint);
        }

        // When a first clear is available, the header mentions the tripled resources and tome.
        var rewardsSection = CreateSectionContainer(p.FirstClearAvailable ? "🎁 POSSIBLE REWARDS (★ First-Clear 3x Resources + Tome)" : "🎁 POSSIBLE REWARDS");
        rewardsSection.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Both sections get ExpandFill on their wrappers, so the row splits its width between
        // them.
        Control enemyParent = (Control)enemySection.GetParent();
        Control rewardsParent = (Control)rewardsSection.GetParent();
        enemyParent.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        rewardsParent.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // The order of adding sets the layout: enemy intel on the left, rewards on the right.
        statsRow.AddChild(enemyParent);
        statsRow.AddChild(rewardsParent);

        // A null or empty reward list falls back to a single generic line with no tooltip.
        if (p.PossibleRewards != null && p.PossibleRewards.Count > 0)
        {
            var rewardsGrid = new GridContainer
            {
                Columns = 2,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            rewardsGrid.AddThemeConstantOverride("h_separation", 14);
            rewardsGrid.AddThemeConstantOverride("v_separation", 6);

            foreach (var reward in p.PossibleRewards)
            {
                var rewardLbl = new Label
                {
                    Text = $"• {reward.DisplayName} — {reward.ChanceText}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    MouseFilter = Control.MouseFilterEnum.Stop,
                    TooltipText = $"{reward.DisplayName}: Drop likelihood is '{reward.ChanceText}' on victory."
                };
                rewardLbl.AddThemeFontSizeOverride("font_size", 13);
                // The label colour comes from the chance text itself, so each reward's rarity
                // wording sets its colour.
                rewardLbl.AddThemeColorOverride("font_color", GetChanceColor(reward.ChanceText));
                rewardsGrid.AddChild(rewardLbl);
            }
            rewardsSection.AddChild(rewardsGrid);
        }
        else
        {
            var defaultReward = new Label { Text = "• Resources & Starwarden EXP — Common" };
            defaultReward.AddThemeFontSizeOverride("font_size", 13);
            rewardsSection.AddChild(defaultReward);
        }

        _contentVBox.AddChild(statsRow);

        // Resolve Stamina Costs
        int scoutCost = (campTypeDef?.Stamina?.ScoutCost > 0) ? campTypeDef.Stamina.ScoutCost : (p.Stamina?.ScoutCost > 0 ? p.Stamina.ScoutCost : 2);
        int attackCost = (campTypeDef?.Stamina?.AttackCost > 0) ? campTypeDef.Stamina.AttackCost : (p.Stamina?.AttackCost > 0 ? p.Stamina.AttackCost : 10);
        // Current stamina falls back from the DTO to the client's latest stamina, then to 100. Max
        // stamina has no client fallback.
        int currentStam = p.Stamina?.Current ?? NetworkClient.Instance?.LatestStamina?.Current ?? 100;
        int maxStam = p.Stamina?.Max ?? 100;

        // Stamina readout row
        var staminaSection = CreateSectionContainer("⚡ STAMINA");
        _contentVBox.AddChild(staminaSection.GetParent());

        var staminaLbl = new Label
        {
            Text = $"⚡ Current Stamina: {currentStam} / {maxStam}     •     Scout Cost: {scoutCost} Stamina     •     Attack Cost: {attackCost} Stamina",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = $"Stamina: Spent when scouting ({scoutCost}) or attacking ({attackCost}) PvE camps. Regenerates 1 point every {6} minutes up to {maxStam}."
        };
        staminaLbl.AddThemeFontSizeOverride("font_size", 14);
        // The colour is tested against the attack cost, not the scout cost. With 8 stamina and
        // attack cost 10 the readout turns orange, even though a scout costing 2 is still
        // affordable.
        staminaLbl.AddThemeColorOverride("font_color", currentStam >= attackCost ? new Color(0.55f, 0.95f, 0.65f, 1f) : new Color(1.0f, 0.68f, 0.45f, 1f));
        staminaSection.AddChild(staminaLbl);

        // Button states:
        // [🔍 Scout] is available on a valid first scout OR as a manual re-scout.
        // [⚔️ Prepare Attack] is available after scouting OR unscouted (unknown enemy).
        _scoutBtn.Visible = true;
        _scoutBtn.Text = hasValidScout ? $"🔍 Re-Scout ({scoutCost} Stamina)" : $"🔍 Scout ({scoutCost} Stamina)";
        _scoutBtn.TooltipText = $"Spend {scoutCost} Stamina to reveal the exact enemy troop counts and total combat power.";
        // Scouting is blocked while a request is in flight, while the camp is locked, or when
        // current stamina is below the scout cost.
        _scoutBtn.Disabled = _requestInFlight || p.IsLocked || currentStam < scoutCost;

        _attackBtn.Text = "⚔️ Prepare Attack →";
        _attackBtn.TooltipText = !p.IsLocked
            ? $"Proceed to Step 2 (Army & Starwarden Group selection). Launching the attack costs {attackCost} Stamina."
            : (p.LockReason ?? "This event camp has already been cleared.");
        // This button only moves to step 2, so stamina is not checked here. The tooltip states the
        // attack cost instead.
        _attackBtn.Disabled = _requestInFlight || p.IsLocked;
    }

    public bool MatchesTargetCity(PvpScoutReportDto report)
    {
        // Only player-city nodes can match, so PvE camp targets always return false.
        if (report == null || _currentNode == null || _currentNode.NodeType != WorldNodeType.PlayerCity)
        {
            return false;
        }

        return MatchesReportForNode(report, _currentNode);
    }

    /// <summary>
    /// Any one of three checks is enough: the same node id, the defender being the node's owner, or
    /// the city name matching without regard to case. Example: a report with TargetNodeId 0 still
    /// matches when DefenderPlayerId equals the node's owner id.
    /// </summary>
    private static bool MatchesReportForNode(PvpScoutReportDto report, WorldNodeDto node)
    {
        if (report.TargetNodeId > 0 && report.TargetNodeId == node.Id)
        {
            return true;
        }

        if (node.OwnerPlayerId != null && node.OwnerPlayerId.Value > 0 && report.DefenderPlayerId == node.OwnerPlayerId.Value)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(node.Name) && !string.IsNullOrEmpty(report.TargetCityName) &&
            string.Equals(report.TargetCityName, node.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool IsValidRecentCityScoutReport(PvpScoutReportDto report)
    {
        if (report == null || !report.Success)
        {
            return false;
        }

        // A report with no timestamp counts as recent, because age cannot be measured.
        if (report.CreatedAt == default)
        {
            return true;
        }

        // Age is measured against UTC now. A report 23.5 hours old passes; one 24.1 hours old is
        // rejected.
        return (DateTime.UtcNow - report.CreatedAt).TotalHours <= 24;
    }

    public void OnPvpScoutReportArrived(PvpScoutReportDto report)
    {
        // Reports are dropped while the panel is hidden or aimed at another target.
        if (!Visible || _currentNode == null || !MatchesTargetCity(report))
        {
            return;
        }

        // Every matching report becomes the last attempt. Only a success replaces the current
        // intel, so a failed scout leaves earlier successful intel shown.
        _lastCityScoutAttempt = report;

        if (report.Success)
        {
            _currentCityScoutReport = report;
            _statusLabel.Text = "🕵️ Scout report arrived! Enemy city intelligence updated.";
            _statusLabel.Modulate = Colors.LightGreen;
        }
        else
        {
            _statusLabel.Text = $"⚠️ Scout attempt failed ({report.ScoutsLost:N0}/{report.ScoutsSent:N0} Scouts lost).";
            _statusLabel.Modulate = Colors.Salmon;
        }

        if (_currentStep == 1)
        {
            // Step 1 is redrawn from _currentCityScoutReport, which after a failure is still the
            // earlier successful report, or null.
            RenderStep1PlayerCityTarget(_currentNode, _currentCityScoutReport);
        }
        else if (_currentStep == 2)
        {
            if (report.Success)
            {
                // Troop sliders are reinitialized only after a successful scout. Live power and
                // the verdict are recalculated for failures too.
                InitializeStep2Troops();
            }
            
            RecalculateLivePowerAndVerdict();
        }
    }

    /// <summary>
    /// Retrieves the scout reports from the server and picks those for the specific target city.
    /// Only accepts scout reports from the last 24 hours for display — historical/expired scouts
    /// are never shown as current enemy intelligence.
    /// </summary>
    private async Task RefreshPlayerCityTargetAsync(WorldNodeDto node)
    {
        // Without a network client, no fetch is made. The stored report fields are kept and the
        // city is still rendered below.
        if (NetworkClient.Instance != null)
        {
            try
            {
                var reports = await NetworkClient.Instance.GetPvpScoutReportsAsync();
                // A fetch that ends after the panel was retargeted leaves the new target's reports
                // as they are.
                if (_currentNode == null || _currentNode.Id != node.Id) return;
                // client-side filtering to ensure exact match
                var matching = reports.Where(r => MatchesReportForNode(r, node))
                                     .OrderByDescending(r => r.CreatedAt)
                                     .ThenByDescending(r => r.Id)
                                     .ToList();
                // lastAttempt = most recent regardless of age, for "scouting now" context
                _lastCityScoutAttempt = matching.FirstOrDefault();
                // Only the most recent *successful* scout within 24h is shown as current intel
                _currentCityScoutReport = matching.FirstOrDefault(IsValidRecentCityScoutReport);
            }
            catch (Exception ex)
            {
                // On an error the fields keep their previous values, and rendering still goes
                // ahead after the guard.
                GD.PrintErr("[CampPreviewPanel] RefreshPlayerCityTargetAsync error: " + ex.Message);
            }
        }

        // The await may finish after the panel was freed or given a new target. Rendering then
        // would draw stale data onto the wrong node.
        if (!GodotObject.IsInstanceValid(this) || _currentNode == null || _currentNode.Id != node.Id)
        {
            return;
        }

        // The status line is cleared before the city is redrawn.
        _statusLabel.Text = "";
        RenderStep1PlayerCityTarget(node, _currentCityScoutReport);
    }
}
