/*
 * Builds the alliance tech tree tab inside _bodyVBox from the alliance detail and the cached
 * _techData overview. It works out the viewer's research and recommend permissions from their rank
 * and roles, then adds a status card with funds, queue and donation charges, the branch tab
 * buttons, and one card per tech node in the branch held in _techBranchFilter. Branch tabs only
 * change that filter and call RebuildUI. The recommend, donate and research buttons call
 * NetworkClient, report the reply through SetStatus, take any returned Overview into _techData,
 * and then await RefreshAllAndRebuildAsync so the view is redrawn from fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    // ════════════════════════════════════════════════════════════════════════
    //  ALLIANCE TECH TREE VIEW
    // ════════════════════════════════════════════════════════════════════════
    private void BuildTechTreeView(AllianceDetailDto detail)
    {
        // With no member record for the viewer, the permission checks below are made as for a
        // Squire with no roles.
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        // Both permission flags are computed once here and reused for every node card and its
        // tooltips.
        var canResearch = AlliancePermissions.Can(rank, roles, AllianceAction.StartResearch);
        var canRecommend = AlliancePermissions.Can(rank, roles, AllianceAction.SetRecommendedResearch);

        var data = _techData;
        // When _techData is null, funds are estimated as alliance level times 1000, so level 4
        // shows 4,000. The 1000L literal makes the product a long. Slots then default to 1, and
        // queue and nodes become empty collections.
        long funds = data?.AllianceFunds ?? detail.Summary.Level * 1000L;
        int maxSlots = data?.MaxResearchSlots ?? 1;
        var queue = data?.ActiveQueue ?? [];
        var nodes = data?.Nodes ?? [];

        var donationStatus = data?.DonationStatus;
        // Without donation status, remaining charges are 0, which disables every donate button
        // further down; the maximum shown defaults to 5.
        int remainingCharges = donationStatus?.RemainingDonations ?? 0;
        int maxCharges = donationStatus?.MaxDonations ?? 5;

        // 1. Funds & Recommendation card
        var statusPanel = CreateStyledRowCard();
        var statusVb = new VBoxContainer();
        statusVb.AddThemeConstantOverride("separation", 6);
        statusPanel.AddChild(statusVb);

        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", 12);
        statusVb.AddChild(topRow);

        var fundsLbl = new Label
        {
            Text = $"🔬 Alliance Tech Tree  ·  💰 Funds: {funds:N0}  ·  🧪 Queue: {queue.Count}/{maxSlots}  ·  ⚡ Donations: {remainingCharges}/{maxCharges}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        fundsLbl.AddThemeFontSizeOverride("font_size", 13);
        fundsLbl.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f));
        topRow.AddChild(fundsLbl);

        // Only the first node flagged IsRecommended is named here, even if more than one carries
        // the flag.
        var recommendedNode = nodes.FirstOrDefault(n => n.IsRecommended);
        var recLbl = new Label
        {
            Text = recommendedNode != null
                ? $"⭐ Recommended Tech: {recommendedNode.Name} ({recommendedNode.Branch}) — Donating to this node grants +20% bonus Personal Honor & Contribution Points!"
                : "💡 Tip: King, Marshal, or Loremaster can mark 1 Recommended Tech so members earn +20% bonus Honor when donating to it.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        recLbl.AddThemeFontSizeOverride("font_size", 11);
        recLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.88f, 0.98f));
        statusVb.AddChild(recLbl);

        // Active Queue Display
        if (queue.Count > 0)
        {
            // Remaining time is measured against the server's clock when the donation status
            // supplies it, and falls back to the local UTC time otherwise.
            var serverNow = donationStatus?.ServerNowUtc ?? DateTime.UtcNow;
            foreach (var q in queue)
            {
                // A completion time already in the past clamps to 0 rather than going negative.
                // The int cast truncates, so 89.7 seconds left shows as 89.
                var rem = Math.Max(0, (int)(q.CompletesUtc - serverNow).TotalSeconds);
                var qLbl = new Label
                {
                    Text = $"⏳ Researching: {q.TechName} → Lv.{q.TargetLevel} (Started by {q.StartedByDisplayName} · {FormatSecondsShort(rem)} left)",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                qLbl.AddThemeFontSizeOverride("font_size", 12);
                qLbl.AddThemeColorOverride("font_color", Colors.LightGreen);
                statusVb.AddChild(qLbl);
            }
        }

        _bodyVBox.AddChild(statusPanel);

        // 2. Branch Tabs
        var branchRow = new HFlowContainer();
        branchRow.AddThemeConstantOverride("h_separation", 8);
        branchRow.AddThemeConstantOverride("v_separation", 6);
        _bodyVBox.AddChild(branchRow);

        // Each tuple pairs the branch key matched against node.Branch (case-insensitively, below)
        // with the emoji label shown on the tab.
        var branches = new[] { ("Stewardship", "🏛️ Stewardship"), ("Defensive", "⚔️ Defensive"), ("Economy", "🌾 Economy"), ("Social", "🤝 Social") };
        foreach (var (branchName, branchLabel) in branches)
        {
            // The Pressed lambda captures this per-iteration copy of the branch key.
            var capturedBranch = branchName;
            var tabBtn = new Button { Text = branchLabel, CustomMinimumSize = new Vector2(145, 34) };
            // The tab whose key equals the current filter is tinted gold, and the rest stay white.
            tabBtn.Modulate = _techBranchFilter == capturedBranch ? new Color(1.0f, 0.92f, 0.55f) : Colors.White;
            // Switching branch is purely local: it stores the filter and rebuilds the UI without
            // any network call.
            tabBtn.Pressed += () => { _techBranchFilter = capturedBranch; RebuildUI(); };
            branchRow.AddChild(tabBtn);
        }

        // 3. Tech Nodes in Selected Branch
        var filteredNodes = nodes
            .Where(n => string.Equals(n.Branch, _techBranchFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.Tier)
            .ThenBy(n => n.Name)
            .ToList();

        // If the current filter matches no node, for example a branch with no data yet, only this
        // label is added and the method returns before any node card is built.
        if (filteredNodes.Count == 0)
        {
            var emptyLbl = new Label { Text = "No tech nodes in this branch.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            _bodyVBox.AddChild(emptyLbl);
            return;
        }

        foreach (var node in filteredNodes)
        {
            var nodePanel = CreateStyledRowCard();
            var nodeVb = new VBoxContainer();
            nodeVb.AddThemeConstantOverride("separation", 5);
            nodePanel.AddChild(nodeVb);

            // Header Row: Name, Level, Recommend Toggle
            var hdrRow = new HBoxContainer();
            hdrRow.AddThemeConstantOverride("separation", 10);
            nodeVb.AddChild(hdrRow);

            string recPrefix = node.IsRecommended ? "⭐ [RECOMMENDED +20% HONOR] " : "";
            // A node being researched shows the researching tag even if it is also at max level,
            // because that check comes first.
            string statusSuffix = node.IsResearching ? " [⏳ RESEARCHING]" : node.CurrentLevel >= node.MaxLevel ? " [✅ MAX LEVEL]" : "";
            var titleLbl = new Label
            {
                Text = $"{recPrefix}[Tier {node.Tier}] {node.Name}  (Lv.{node.CurrentLevel}/{node.MaxLevel}){statusSuffix}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            titleLbl.AddThemeFontSizeOverride("font_size", 13);
            titleLbl.AddThemeColorOverride("font_color", node.IsRecommended ? new Color(1.0f, 0.9f, 0.45f) : Colors.White);
            hdrRow.AddChild(titleLbl);

            // The node id is copied so each button handler sends the id of its own card.
            var capturedTechId = node.Id;
            // The button is disabled both when the viewer lacks permission and when the node is
            // already recommended. The tooltip gives the permission deny reason first, then the
            // already-recommended note.
            var setRecBtn = new Button
            {
                Text = node.IsRecommended ? "⭐ Recommended" : "⭐ Recommend",
                CustomMinimumSize = new Vector2(120, 30),
                Disabled = !canRecommend || node.IsRecommended,
                TooltipText = !canRecommend
                    ? AlliancePermissions.DenyReason(rank, roles, AllianceAction.SetRecommendedResearch)
                    : node.IsRecommended ? "Already marked as Recommended Tech." : "Mark as Recommended Tech (+20% Honor on member donations)."
            };
            // The reply's Overview, when present, replaces _techData before the refresh, so the
            // rebuild can show the new recommendation even if the refresh does not replace it.
            setRecBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.SetRecommendedTechAsync(capturedTechId);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                if (res.Overview != null) _techData = res.Overview;
                await RefreshAllAndRebuildAsync();
            };
            hdrRow.AddChild(setRecBtn);

            // Description & Effect
            var descLbl = new Label
            {
                Text = $"{node.Description}  ·  Current Bonus: +{node.CurrentEffectTotal:0.##} ({node.EffectPerLevel:0.##}/lv)",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            descLbl.AddThemeFontSizeOverride("font_size", 11);
            descLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.84f, 0.94f));
            nodeVb.AddChild(descLbl);

            // The lock line needs both an unmet prerequisite and a non-blank prerequisite id; an
            // unmet prerequisite with a blank id shows no line here.
            if (!node.IsPrerequisiteMet && !string.IsNullOrWhiteSpace(node.PrerequisiteTechId))
            {
                var lockLbl = new Label
                {
                    Text = $"🔒 Prerequisite: Requires '{node.PrerequisiteTechId}' Lv.{node.PrerequisiteLevel}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                lockLbl.AddThemeFontSizeOverride("font_size", 11);
                lockLbl.AddThemeColorOverride("font_color", Colors.Salmon);
                nodeVb.AddChild(lockLbl);
            }

            // Progress to next level & Buttons (ONLY IF NOT MAX LEVEL)
            if (node.CurrentLevel < node.MaxLevel)
            {
                // Nodes at or above MaxLevel skip this whole block, so maxed nodes have no
                // progress bar, donate buttons or research button.
                var progRow = new HBoxContainer();
                progRow.AddThemeConstantOverride("separation", 8);
                nodeVb.AddChild(progRow);

                // MaxValue is at least 1 to avoid a zero-width range, and Value is clamped into
                // 0..MaxValue. For example, 0 required and 5 current points gives max 1 and value
                // 1, a full bar.
                var bar = new ProgressBar
                {
                    MinValue = 0,
                    MaxValue = Math.Max(1, node.RequiredPointsForNextLevel),
                    Value = Math.Clamp(node.CurrentPoints, 0, Math.Max(1, node.RequiredPointsForNextLevel)),
                    CustomMinimumSize = new Vector2(200, 18),
                    ShowPercentage = false
                };
                progRow.AddChild(bar);

                var progLbl = new Label
                {
                    Text = $"Points: {node.CurrentPoints:N0}/{node.RequiredPointsForNextLevel:N0}  ·  Research Cost: {node.FundsCostForNextLevel:N0} Funds  ·  Time: {FormatSecondsShort(node.DurationSecondsForNextLevel)}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                progLbl.AddThemeFontSizeOverride("font_size", 11);
                progRow.AddChild(progLbl);

                // DONATE BUTTONS
                var donateRow = new HFlowContainer();
                donateRow.AddThemeConstantOverride("h_separation", 8);
                donateRow.AddThemeConstantOverride("v_separation", 6);
                nodeVb.AddChild(donateRow);

                // Donating checks only the prerequisite and remaining charges, not rank or roles,
                // unlike researching.
                bool canDonateNow = node.IsPrerequisiteMet && remainingCharges > 0;
                // The prerequisite reason outranks the charge reason. The empty string is only
                // reached when donating is allowed, and then the tooltip uses the other text.
                string donateDenyReason = !node.IsPrerequisiteMet ? $"Prerequisite not met (requires {node.PrerequisiteTechId} Lv.{node.PrerequisiteLevel})." : remainingCharges <= 0 ? "No donation charges remaining (refills 1 every 4h)." : "";

                // The honor figures in the label and tooltip are fixed here (100 or 120 for food);
                // the request below sends only the resource name, the target kind and the tech id.
                var donateFoodBtn = new Button
                {
                    Text = $"🌾 Donate 10K Food (+{ (node.IsRecommended ? 120 : 100) }🎖️)",
                    CustomMinimumSize = new Vector2(180, 32),
                    Disabled = !canDonateNow,
                    TooltipText = canDonateNow ? $"Donate 10,000 Food to {node.Name} for +{(node.IsRecommended ? 120 : 100)} Honor & Tech Points and +100 Alliance Funds." : donateDenyReason
                };
                donateFoodBtn.Pressed += async () =>
                {
                    // Unlike the recommend and research handlers, this one does not touch
                    // _techData and relies solely on the refresh for the new points and charges.
                    var res = await NetworkClient.Instance.DonateToAllianceAsync("Food", "tech", capturedTechId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                donateRow.AddChild(donateFoodBtn);

                // The gem donation shows 250 honor, or 300 on the recommended node, and otherwise
                // follows the same checks and flow as the food button.
                var donateGemsBtn = new Button
                {
                    Text = $"💎 Donate 20 Gems (+{(node.IsRecommended ? 300 : 250)}🎖️)",
                    CustomMinimumSize = new Vector2(180, 32),
                    Disabled = !canDonateNow,
                    TooltipText = canDonateNow ? $"Donate 20 Gems to {node.Name} for +{(node.IsRecommended ? 300 : 250)} Honor & Tech Points and +300 Alliance Funds." : donateDenyReason
                };
                donateGemsBtn.Pressed += async () =>
                {
                    var res = await NetworkClient.Instance.DonateToAllianceAsync("Gems", "tech", capturedTechId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                donateRow.AddChild(donateGemsBtn);

                // RESEARCH BUTTON
                bool hasEnoughPoints = node.CurrentPoints >= node.RequiredPointsForNextLevel;
                // The funds compared here may be the level-based estimate from above when no
                // overview is loaded.
                bool hasEnoughFunds = funds >= node.FundsCostForNextLevel;
                bool hasEmptySlot = queue.Count < maxSlots;

                // Every condition must hold. An already-researching node stays disabled even with
                // points, funds and a free slot.
                bool canResearchNode = canResearch && node.IsPrerequisiteMet && hasEnoughPoints && hasEnoughFunds && hasEmptySlot && !node.IsResearching;
                string denyReason;
                // The chain checks in a fixed order and shows only the first failing reason. When
                // nothing fails, the tooltip instead describes the spend, e.g. cost 5,000 at level
                // 2 reads "Spend 5,000 … Lv.3".
                if (!canResearch) denyReason = AlliancePermissions.DenyReason(rank, roles, AllianceAction.StartResearch);
                else if (node.IsResearching) denyReason = "This tech node is already being researched.";
                else if (!node.IsPrerequisiteMet) denyReason = $"Prerequisite not met ({node.PrerequisiteTechId} Lv.{node.PrerequisiteLevel}).";
                else if (!hasEnoughPoints) denyReason = $"Requires {node.RequiredPointsForNextLevel:N0} donated Tech Points first (currently {node.CurrentPoints:N0}).";
                else if (!hasEnoughFunds) denyReason = $"Requires {node.FundsCostForNextLevel:N0} Alliance Funds (currently {funds:N0}).";
                else if (!hasEmptySlot) denyReason = $"Research queue is full ({queue.Count}/{maxSlots}).";
                else denyReason = $"Spend {node.FundsCostForNextLevel:N0} Alliance Funds to start researching {node.Name} Lv.{node.CurrentLevel+1}!";

                // The research button is placed in the same flow row as the donate buttons, after
                // them.
                var researchBtn = new Button
                {
                    Text = node.IsResearching ? "⏳ Researching..." : $"🔬 Research Lv.{node.CurrentLevel + 1} ({node.FundsCostForNextLevel:N0} Funds)",
                    CustomMinimumSize = new Vector2(210, 32),
                    Disabled = !canResearchNode,
                    TooltipText = denyReason
                };
                // As with recommending, a returned Overview is applied to _techData before the
                // full refresh and rebuild.
                researchBtn.Pressed += async () =>
                {
                    var res = await NetworkClient.Instance.StartAllianceResearchAsync(capturedTechId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    if (res.Overview != null) _techData = res.Overview;
                    await RefreshAllAndRebuildAsync();
                };
                donateRow.AddChild(researchBtn);
            }

            // Each node card is appended after the branch tabs in sorted order: by tier, then by
            // name.
            _bodyVBox.AddChild(nodePanel);
        }
    }
}
