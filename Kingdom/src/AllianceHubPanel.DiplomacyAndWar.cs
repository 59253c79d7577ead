/*
 * Renders the alliance diplomacy and war screen into _bodyVBox from the viewer's membership in
 * detail and the cached _diplomacyData overview. It builds three sections in order: the current
 * war card, a bar for picking a target alliance to propose a relation to or declare war on, and
 * one card per existing relation. Each button awaits a NetworkClient call, shows its message
 * through SetStatus, and swaps in the returned overview when one comes back. It then awaits
 * RefreshAllAndRebuildAsync, so the view is rebuilt from fresh data after every action rather than
 * patched in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Appends controls to _bodyVBox without clearing it, so the caller must empty the body first.
    /// detail.Summary and _searchResults are dereferenced unconditionally and must not be null.
    /// </summary>
    void BuildDiplomacyAndWarView(AllianceDetailDto detail)
    {
        // When detail.Me is null the local permission checks run as Squire with no roles rather
        // than failing.
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        var dip = _diplomacyData;
        // Each permission flag is true if either the server overview grants it or the local
        // AlliancePermissions check does. When _diplomacyData is null, only the local check
        // decides.
        bool canProposeRelation = dip?.CanProposeDiplomacy == true || AlliancePermissions.Can(rank, roles, AllianceAction.ProposeDiplomacy);
        bool canConfirmRelation = dip?.CanConfirmDiplomacy == true || AlliancePermissions.Can(rank, roles, AllianceAction.ConfirmDiplomacy);
        bool canDeclareWar = dip?.CanDeclareWar == true || AlliancePermissions.Can(rank, roles, AllianceAction.DeclareWar);
        bool canProposeCeasefire = dip?.CanProposeCeasefire == true || AlliancePermissions.Can(rank, roles, AllianceAction.ProposeCeasefire);

        // ─────────────────────────────────────────────────────────────────────────
        // 1. ACTIVE WAR BANNER
        // ─────────────────────────────────────────────────────────────────────────
        var warHeader = new Label { Text = "⚔️ Active & Preparing Alliance War" };
        warHeader.AddThemeFontSizeOverride("font_size", 14);
        warHeader.AddThemeColorOverride("font_color", new Color(1.0f, 0.65f, 0.42f, 1));
        _bodyVBox.AddChild(warHeader);

        // A null overview also leaves activeWar null, so a missing overview shows the peace
        // message.
        var activeWar = dip?.ActiveWar;
        if (activeWar == null)
        {
            _bodyVBox.AddChild(new Label { Text = "Your alliance is currently at peace (no active or preparing wars)." });
        }
        else
        {
            var warCard = CreateStyledRowCard();
            var warVBox = new VBoxContainer();
            warVBox.AddThemeConstantOverride("separation", 6);
            warCard.AddChild(warVBox);

            var warRow = new HBoxContainer();
            warRow.AddThemeConstantOverride("separation", 10);
            warVBox.AddChild(warRow);

            // The proposer's tag is picked by comparing ids with the attacker. Any non-null
            // proposer id that is not the attacker's is shown with the defender's tag.
            string ceasefireStr = activeWar.CeasefireProposedByAllianceId == null ? "None" :
                $"Proposed by [{(activeWar.CeasefireProposedByAllianceId == activeWar.AttackerAllianceId ? activeWar.AttackerTag : activeWar.DefenderTag)}]";

            var warDesc = new Label
            {
                Text = $"⚔️ War #{activeWar.Id}: [{activeWar.AttackerTag}] {activeWar.AttackerName} ({activeWar.AttackerScore:N0} pts)  vs  [{activeWar.DefenderTag}] {activeWar.DefenderName} ({activeWar.DefenderScore:N0} pts)\n" +
                       $"Phase: {activeWar.StatusName} ({FormatSecondsShort(activeWar.SecondsRemainingInPhase)} remaining)  ·  Ceasefire: {ceasefireStr}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            warDesc.AddThemeFontSizeOverride("font_size", 13);
            warDesc.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f, 1));
            warRow.AddChild(warDesc);

            // Mutual Ceasefire Button
            bool canCeasefire = canProposeCeasefire && (activeWar.CanProposeCeasefire || activeWar.CanAcceptCeasefire);
            // The button needs both the member permission and a war that currently allows
            // proposing or accepting. Its label switches to Accept when CanAcceptCeasefire is set.
            // A permitted member on a war that allows neither sees the 24-hour tooltip, while an
            // unpermitted member sees the deny reason.
            var btnCeasefire = new Button
            {
                Text = activeWar.CanAcceptCeasefire ? "🕊️ Accept Ceasefire" : "🕊️ Propose Ceasefire",
                CustomMinimumSize = new Vector2(155, 36),
                Disabled = !canCeasefire,
                TooltipText = canProposeCeasefire
                    ? (canCeasefire ? "Propose or accept a mutual Ceasefire with the opposing King." : "Mutual Ceasefire is available after 24 hours of Active War.")
                    : AlliancePermissions.DenyReason(rank, roles, AllianceAction.ProposeCeasefire)
            };
            // The war id is copied into a local so the handler sends the id of the war that was
            // shown when the view was built.
            int capturedWarId = activeWar.Id;
            btnCeasefire.Pressed += async () =>
            {
                // The returned overview is stored before the refresh so the rebuild uses it. If
                // Overview is null, the previous cache stays in place until
                // RefreshAllAndRebuildAsync replaces it.
                var res = await NetworkClient.Instance.ProposeOrAcceptCeasefireAsync(capturedWarId);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                if (res.Overview != null) _diplomacyData = res.Overview;
                await RefreshAllAndRebuildAsync();
            };
            warRow.AddChild(btnCeasefire);

            // War Score Contribution Breakdown footer
            if (activeWar.RecentScores != null && activeWar.RecentScores.Count > 0)
            {
                // Only the first four entries, in the order the list holds them, are shown. For
                // example, six scores yield four "Name (+points)" items joined by "  ·  ".
                var scoreStr = string.Join("  ·  ", activeWar.RecentScores.Take(4).Select(s => $"{s.DisplayName} (+{s.Points})"));
                var scoreLabel = new Label
                {
                    Text = $"🏅 Recent War Points: {scoreStr}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                scoreLabel.AddThemeFontSizeOverride("font_size", 11);
                scoreLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.96f, 1));
                warVBox.AddChild(scoreLabel);
            }

            _bodyVBox.AddChild(warCard);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // 2. DECLARE ALLIANCE WAR & PROPOSE RELATION BAR
        // ─────────────────────────────────────────────────────────────────────────
        var actionCard = CreateStyledRowCard();
        var actionVBox = new VBoxContainer();
        actionVBox.AddThemeConstantOverride("separation", 6);
        actionCard.AddChild(actionVBox);

        // With no overview the header reads "Allies: 0 / 3" from the fallbacks.
        var actionHeader = new Label
        {
            Text = $"📜 Diplomatic Relations & War Declaration  (Allies: {dip?.CurrentAllies ?? 0} / {dip?.MaxAllies ?? 3})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        actionHeader.AddThemeFontSizeOverride("font_size", 14);
        actionHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1));
        actionVBox.AddChild(actionHeader);

        // The viewer's own alliance is removed from the candidates. If nothing remains, both the
        // propose button and the war button are disabled through targetIds.Count.
        var allianceCandidates = _searchResults.Where(a => a.Id != detail.Summary.Id).ToList();
        var toolbarFlow = new HFlowContainer();
        toolbarFlow.AddThemeConstantOverride("h_separation", 8);
        toolbarFlow.AddThemeConstantOverride("v_separation", 6);
        actionVBox.AddChild(toolbarFlow);

        var targetOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 34) };
        // targetIds is kept parallel to targetOpt's items, so dropdown index i maps to
        // targetIds[i]. This mapping only holds because both are filled in the same loop.
        var targetIds = new List<int>();
        foreach (var a in allianceCandidates)
        {
            targetOpt.AddItem($"[{a.Tag}] {a.Name} (Lv.{a.Level})");
            targetIds.Add(a.Id);
        }
        toolbarFlow.AddChild(targetOpt);

        var statusOpt = new OptionButton { CustomMinimumSize = new Vector2(170, 34) };
        // Each item id is the DiplomacyStatus value cast to int, so GetItemId recovers the enum no
        // matter the item order.
        statusOpt.AddItem("🤝 Ally (Max 3)", (int)DiplomacyStatus.Ally);
        statusOpt.AddItem("🕊️ Non-Aggression Pact", (int)DiplomacyStatus.NonAggressionPact);
        statusOpt.AddItem("⚔️ Rivalry / Enemy", (int)DiplomacyStatus.Enemy);
        toolbarFlow.AddChild(statusOpt);

        var btnPropose = new Button
        {
            Text = "📜 Propose / Set",
            CustomMinimumSize = new Vector2(130, 34),
            Disabled = !canProposeRelation || targetIds.Count == 0,
            TooltipText = canProposeRelation ? "Propose an Ally/NAP treaty (requires both Kings) or declare a Rivalry." : AlliancePermissions.DenyReason(rank, roles, AllianceAction.ProposeDiplomacy)
        };
        btnPropose.Pressed += async () =>
        {
            // Selected is -1 when no item is chosen. The range check keeps that, or a stale index,
            // from reaching targetIds.
            if (targetOpt.Selected < 0 || targetOpt.Selected >= targetIds.Count) return;
            var targetId = targetIds[targetOpt.Selected];
            // The selected index is turned into an item id and then into the enum, instead of
            // treating the index itself as the status.
            var selStatus = (DiplomacyStatus)statusOpt.GetItemId(statusOpt.Selected);
            var res = await NetworkClient.Instance.ProposeDiplomacyAsync(targetId, selStatus);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            if (res.Overview != null) _diplomacyData = res.Overview;
            await RefreshAllAndRebuildAsync();
        };
        toolbarFlow.AddChild(btnPropose);

        // The funds cost and phase lengths appear only in the label and tooltip text. Nothing in
        // this view checks funds or timing before sending the declaration.
        var btnWar = new Button
        {
            Text = "🔥 Declare War (5,000 Funds)",
            CustomMinimumSize = new Vector2(195, 34),
            Disabled = !canDeclareWar || targetIds.Count == 0,
            TooltipText = canDeclareWar ? "Declare an Alliance War (Costs 5,000 Alliance Funds; 24h Prep Phase -> 48h Active War -> 7d Cooldown)." : AlliancePermissions.DenyReason(rank, roles, AllianceAction.DeclareWar)
        };
        btnWar.Pressed += async () =>
        {
            if (targetOpt.Selected < 0 || targetOpt.Selected >= targetIds.Count) return;
            var targetId = targetIds[targetOpt.Selected];
            // Only the target id is sent. The choice in statusOpt plays no part in a war
            // declaration.
            var res = await NetworkClient.Instance.DeclareAllianceWarAsync(targetId);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            if (res.Overview != null) _diplomacyData = res.Overview;
            await RefreshAllAndRebuildAsync();
        };
        toolbarFlow.AddChild(btnWar);

        _bodyVBox.AddChild(actionCard);

        // ─────────────────────────────────────────────────────────────────────────
        // 3. RELATIONS LIST
        // ─────────────────────────────────────────────────────────────────────────
        var containerHeader = new Label { Text = "🕊️ Treaties, Proposals & Rivalries" };
        containerHeader.AddThemeFontSizeOverride("font_size", 14);
        containerHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1));
        _bodyVBox.AddChild(containerHeader);

        // A null relations list is treated as empty, which shows the placeholder line.
        var relations = dip?.Relations ?? new List<AllianceDiplomacyRelationDto>();
        if (relations.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No active treaties, pending proposals, or rivalries." });
        }
        else
        {
            foreach (var r in relations)
            {
                var rCard = CreateStyledRowCard();
                var rRow = new HBoxContainer();
                rRow.AddThemeConstantOverride("separation", 10);
                rCard.AddChild(rRow);

                // When the proposer's tag is null, the other alliance's tag is shown as the source
                // of the proposal.
                string pendingStr = r.ProposedStatus.HasValue ? $"  ·  Pending Proposal: {r.ProposedStatusName} (from [{r.ProposedByAllianceTag ?? r.OtherAllianceTag}])" : "";
                // The notice appears only while its deadline is still ahead. Two separate UtcNow
                // reads are used, so the remaining seconds are clamped at 0 before the cast
                // truncates them. For example, 90.7 seconds left shows as 90.
                string breakStr = r.BreakNoticeUntilUtc.HasValue && r.BreakNoticeUntilUtc.Value > DateTime.UtcNow ? $"  ·  ⚠️ NAP Break Notice ({FormatSecondsShort((int)Math.Max(0, (r.BreakNoticeUntilUtc.Value - DateTime.UtcNow).TotalSeconds))} left)" : "";

                var rDesc = new Label
                {
                    Text = $"[{r.OtherAllianceTag}] {r.OtherAllianceName} (Lv.{r.OtherAllianceLevel})  —  Status: {r.StatusName}{pendingStr}{breakStr}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                rDesc.AddThemeFontSizeOverride("font_size", 12);
                rRow.AddChild(rDesc);

                // The ids are copied for the handlers below. Confirm and Decline send the
                // relation's own id, while the end button sends the other alliance's id.
                long capturedDipId = r.Id;
                int capturedOtherAllianceId = r.OtherAllianceId;

                // Confirm and Decline appear only for a pending proposal that the viewer's
                // alliance did not make. A proposal with a null proposer id also gets them,
                // because null never equals the summary id.
                if (r.ProposedStatus.HasValue && r.ProposedByAllianceId != detail.Summary.Id)
                {
                    // Both response buttons depend on canConfirmRelation, not on the propose
                    // permission.
                    var btnConf = new Button
                    {
                        Text = "✅ Confirm",
                        CustomMinimumSize = new Vector2(100, 34),
                        Disabled = !canConfirmRelation,
                        TooltipText = canConfirmRelation ? $"Confirm {r.ProposedStatusName} treaty with [{r.OtherAllianceTag}]." : AlliancePermissions.DenyReason(rank, roles, AllianceAction.ConfirmDiplomacy)
                    };
                    btnConf.Pressed += async () =>
                    {
                        // Confirming and declining use the same call, differing only in the
                        // boolean: true accepts and false declines.
                        var res = await NetworkClient.Instance.ConfirmDiplomacyAsync(capturedDipId, true);
                        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                        if (res.Overview != null) _diplomacyData = res.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    rRow.AddChild(btnConf);

                    var btnDecl = new Button
                    {
                        Text = "✖ Decline",
                        CustomMinimumSize = new Vector2(95, 34),
                        Disabled = !canConfirmRelation,
                        TooltipText = canConfirmRelation ? "Decline this diplomatic proposal." : AlliancePermissions.DenyReason(rank, roles, AllianceAction.ConfirmDiplomacy)
                    };
                    btnDecl.Pressed += async () =>
                    {
                        var res = await NetworkClient.Instance.ConfirmDiplomacyAsync(capturedDipId, false);
                        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                        if (res.Overview != null) _diplomacyData = res.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    rRow.AddChild(btnDecl);
                }

                // Every non-Neutral relation gets an end button. A Non-Aggression Pact is labelled
                // as a 12-hour break notice, and every other status as End Treaty. It is gated by
                // the confirm permission.
                if (r.Status != DiplomacyStatus.Neutral)
                {
                    var btnEnd = new Button
                    {
                        Text = r.Status == DiplomacyStatus.NonAggressionPact ? "⚠️ Give 12h Break Notice" : "✖ End Treaty",
                        CustomMinimumSize = new Vector2(165, 34),
                        Disabled = !canConfirmRelation,
                        TooltipText = canConfirmRelation ? (r.Status == DiplomacyStatus.NonAggressionPact ? "Give 12-hour notice to end this Non-Aggression Pact." : $"End {r.StatusName} with [{r.OtherAllianceTag}].") : AlliancePermissions.DenyReason(rank, roles, AllianceAction.ConfirmDiplomacy)
                    };
                    btnEnd.Pressed += async () =>
                    {
                        // The break request names the other alliance rather than the relation
                        // record, unlike the confirm call above.
                        var res = await NetworkClient.Instance.BreakDiplomacyAsync(capturedOtherAllianceId);
                        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                        if (res.Overview != null) _diplomacyData = res.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    rRow.AddChild(btnEnd);
                }

                // Cards are appended in the order the relations list holds them.
                _bodyVBox.AddChild(rCard);
            }
        }
    }
}
