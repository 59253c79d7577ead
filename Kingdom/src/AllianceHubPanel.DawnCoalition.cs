/*
 * Builds the Dawn Coalition tab of the alliance hub from the cached coalition overview, diplomacy
 * and rally data, appending cards to _bodyVBox in display order. BuildDawnCoalitionView draws the
 * header and any pending invitations. It then hands off to BuildActiveCoalitionSection when an
 * active coalition exists, or otherwise draws the founding form. Every action button disables
 * itself, sends one NetworkClient request, shows the response message through SetStatus, then
 * awaits RefreshAllAndRebuildAsync. The founding draft is kept in _coalitionDraftName and
 * _coalitionDraftAllyIds rather than in the controls, so a rebuilt form starts from what the user
 * last entered.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Works out the viewer's permission once, then appends cards in a fixed order: header,
    /// invitations, then either the active-coalition section or the founding form, never both.
    /// </summary>
    private void BuildDawnCoalitionView(AllianceDetailDto detail)
    {
        // A null Me (viewer not resolved as a member) is checked as Squire with no roles instead
        // of throwing.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;
        // canManage gates accept/decline here and is passed down so leave and invite use the same
        // decision; tooltips on disabled buttons show DenyReason for the same rank, roles and
        // action.
        bool canManage = AlliancePermissions.Can(myRank, myRoles, AllianceAction.ManageDawnCoalition);
        // The overview may be null; every read below uses ?. with a fallback, so a null overview
        // yields no invitations, no active coalition and a disabled founding button.
        var overview = _coalitionOverviewData;

        // Header card
        var headerCard = CreateStyledRowCard();
        var headerVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        headerVBox.AddThemeConstantOverride("separation", 6);
        headerCard.AddChild(headerVBox);

        var headerTitle = new Label
        {
            Text = "🌅 DAWN COALITIONS — SHARED BREACH PROGRESS & JOINT RALLIES",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        headerTitle.AddThemeFontSizeOverride("font_size", 15);
        headerTitle.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.45f));
        headerVBox.AddChild(headerTitle);

        var headerInfo = new Label
        {
            Text = "Up to 2–4 mutual Ally alliances with Capital Embassies (Lv.1+: 2 alliances · Lv.7+: 3 · Lv.14+: 4) can unite into a Dawn Coalition once every King accepts. Active members pool Breach Progress from Bastion clears, Corruption Heart kills, and Void Herald defeats, unlock 25% / 50% / 75% / 100% Milestone Chests for contributors, and can join each other's Coalition Rallies. Coalitions where all active members are Threat Tier 0–1 earn a +15% Underdog Breach Progress bonus!",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        headerInfo.AddThemeFontSizeOverride("font_size", 12);
        headerInfo.AddThemeColorOverride("font_color", new Color(0.8f, 0.88f, 0.96f));
        headerVBox.AddChild(headerInfo);
        _bodyVBox.AddChild(headerCard);

        // Pending invitations
        var pendingInvites = overview?.PendingInvites ?? new List<DawnCoalitionDto>();
        // PendingInvites falls back to an empty list, so with none (or no overview) the whole
        // invitations block, title included, is skipped.
        if (pendingInvites.Count > 0)
        {
            var invitesTitle = new Label
            {
                Text = $"✉\uFE0F Pending Dawn Coalition Invitations ({pendingInvites.Count})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            invitesTitle.AddThemeFontSizeOverride("font_size", 14);
            invitesTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.85f, 0.42f));
            _bodyVBox.AddChild(invitesTitle);

            foreach (var invite in pendingInvites)
            {
                var inviteCard = CreateStyledRowCard();
                var inviteRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                inviteRow.AddThemeConstantOverride("separation", 10);
                inviteCard.AddChild(inviteRow);

                // Lists each member as tag and status, e.g. two members give "[T1] (S1), [T2]
                // (S2)"; an invite with no members gives an empty string after "Members:".
                string memberSummary = string.Join(", ", invite.Members.Select(m => $"[{m.AllianceTag}] ({m.Status})"));
                var inviteLabel = new Label
                {
                    Text = $"🌅 {invite.Name} (#{invite.CoalitionId})  ·  Members: {memberSummary}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                inviteLabel.AddThemeFontSizeOverride("font_size", 12);
                inviteRow.AddChild(inviteLabel);

                // Copied into a local so each Accept/Decline handler sends the id of its own
                // invite, not whatever the loop last saw.
                int capturedCoalitionId = invite.CoalitionId;

                // Accept and Decline share the permission check; a viewer without it still sees
                // the invite but both buttons are disabled with the denial reason as tooltip.
                var acceptBtn = new Button
                {
                    Text = "✅ Accept",
                    CustomMinimumSize = new Vector2(104, 34),
                    Disabled = !canManage,
                    TooltipText = canManage
                        ? "Accept invitation to join Dawn Coalition '" + invite.Name + "'."
                        : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.ManageDawnCoalition)
                };
                acceptBtn.Pressed += async () =>
                {
                    // Disabled before the await so a second press cannot send a duplicate response
                    // while the request is in flight; the handler never re-enables it.
                    acceptBtn.Disabled = true;
                    // true means accept; the Decline handler below makes the same call with false.
                    var response = await NetworkClient.Instance.RespondDawnCoalitionInviteAsync(capturedCoalitionId, true);
                    SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                    // Refresh runs after success and failure alike, so a rejected response also
                    // redraws the tab from current data.
                    await RefreshAllAndRebuildAsync();
                };
                inviteRow.AddChild(acceptBtn);

                var declineBtn = new Button
                {
                    Text = "✖ Decline",
                    CustomMinimumSize = new Vector2(104, 34),
                    Disabled = !canManage,
                    TooltipText = canManage
                        ? "Decline invitation to Dawn Coalition '" + invite.Name + "'."
                        : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.ManageDawnCoalition)
                };
                declineBtn.Pressed += async () =>
                {
                    // Same pattern as Accept: block repeat presses, respond with false, report,
                    // refresh.
                    declineBtn.Disabled = true;
                    var response = await NetworkClient.Instance.RespondDawnCoalitionInviteAsync(capturedCoalitionId, false);
                    SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                inviteRow.AddChild(declineBtn);

                _bodyVBox.AddChild(inviteCard);
            }
        }

        var coalition = overview?.ActiveCoalition;
        // With an active (or pending) coalition the founding form is not built at all; the return
        // keeps the two sections mutually exclusive.
        if (coalition != null)
        {
            BuildActiveCoalitionSection(coalition, canManage, myRank, myRoles);
            return;
        }

        // Found a new coalition
        var createCard = CreateStyledRowCard();
        var createVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        createVBox.AddThemeConstantOverride("separation", 8);
        createCard.AddChild(createVBox);

        var createTitle = new Label
        {
            Text = "👑 Found a New Dawn Coalition (2–4 Mutual Ally Alliances)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        createTitle.AddThemeFontSizeOverride("font_size", 14);
        createTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        createVBox.AddChild(createTitle);

        var nameRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        nameRow.AddThemeConstantOverride("separation", 8);
        createVBox.AddChild(nameRow);
        nameRow.AddChild(new Label { Text = "Coalition Name:" });

        // MaxLength caps the name at 60 characters in the editor; the 3-character minimum is only
        // checked when Found is pressed.
        var nameEdit = new LineEdit
        {
            Text = _coalitionDraftName,
            PlaceholderText = "e.g. Northern Dawn Pact (3–60 chars)",
            MaxLength = 60,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(220, 34)
        };
        // Every keystroke is stored in the draft field, so the text survives the rebuild triggered
        // by any other button on the panel.
        nameEdit.TextChanged += txt => _coalitionDraftName = txt;
        nameRow.AddChild(nameEdit);

        // Only relations whose status is Ally are offered; null diplomacy data becomes an empty
        // list and shows the warning below instead of checkboxes.
        var allies = (_diplomacyData?.Relations ?? new List<AllianceDiplomacyRelationDto>())
            .Where(r => r.Status == DiplomacyStatus.Ally)
            .ToList();

        var selectLabel = new Label
        {
            Text = $"Select 1 to 3 Mutual Ally Alliances to Invite ({allies.Count} active Ally treaty/treaties):",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        selectLabel.AddThemeFontSizeOverride("font_size", 12);
        createVBox.AddChild(selectLabel);

        if (allies.Count == 0)
        {
            var noAlliesLabel = new Label
            {
                Text = "⚠\uFE0F You have no active mutual Ally treaties. Establish an Ally treaty in the 🕊\uFE0F Diplomacy tab first.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            noAlliesLabel.AddThemeFontSizeOverride("font_size", 12);
            noAlliesLabel.AddThemeColorOverride("font_color", Colors.Salmon);
            createVBox.AddChild(noAlliesLabel);
        }
        else
        {
            foreach (var ally in allies)
            {
                // Captured per ally so each checkbox toggles its own alliance id in the shared
                // draft collection.
                int capturedAllianceId = ally.OtherAllianceId;
                var allyCheck = new CheckBox
                {
                    Text = $"[{ally.OtherAllianceTag}] {ally.OtherAllianceName} (Lv.{ally.OtherAllianceLevel})",
                    ButtonPressed = _coalitionDraftAllyIds.Contains(capturedAllianceId),
                    TooltipText = "Include [" + ally.OtherAllianceTag + "] in the Dawn Coalition founding invitation."
                };
                // Checking adds the id and unchecking removes it; the draft is only read when
                // Found is pressed.
                allyCheck.Toggled += pressed =>
                {
                    if (pressed)
                    {
                        _coalitionDraftAllyIds.Add(capturedAllianceId);
                    }
                    else
                    {
                        _coalitionDraftAllyIds.Remove(capturedAllianceId);
                    }
                };
                createVBox.AddChild(allyCheck);
            }
        }

        // Whether founding is allowed comes from the server-built overview; a null overview means
        // false.
        bool canCreate = overview?.CanCreateCoalition ?? false;
        // The server's deny reason wins when non-empty; otherwise the generic description is used,
        // so createTooltip is never empty.
        string createTooltip = !string.IsNullOrEmpty(overview?.CreateDenyReason)
            ? overview.CreateDenyReason
            : "Found a Dawn Coalition with the selected mutual Ally alliances.";

        var createBtn = new Button
        {
            Text = "🌅 Found Dawn Coalition",
            CustomMinimumSize = new Vector2(210, 38),
            Disabled = !canCreate,
            TooltipText = createTooltip
        };
        // Client-side checks run before any request, and a failed check returns without disabling
        // the button so the user can correct and retry.
        createBtn.Pressed += async () =>
        {
            // Trimmed first, so "  ab  " counts as 2 characters and is rejected, and the trimmed
            // name is what gets sent.
            string name = _coalitionDraftName.Trim();
            if (name.Length < 3)
            {
                SetStatus("Coalition name must be at least 3 characters.", Colors.Salmon);
                return;
            }
            // 1–3 invitees plus the founding alliance gives 2–4 members, e.g. two checked allies
            // propose a 3-alliance coalition; 0 or 4 selected stops here.
            if (_coalitionDraftAllyIds.Count < 1 || _coalitionDraftAllyIds.Count > 3)
            {
                SetStatus("Select 1 to 3 mutual Ally alliances to invite (2–4 total coalition members).", Colors.Salmon);
                return;
            }

            createBtn.Disabled = true;
            // ToList passes a snapshot of the selected ids, so later toggles do not change the
            // request.
            var response = await NetworkClient.Instance.CreateDawnCoalitionAsync(name, _coalitionDraftAllyIds.ToList());
            SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
            // The draft is cleared only on success; after a failure the name and selections remain
            // for another attempt.
            if (response.Success)
            {
                _coalitionDraftName = "";
                _coalitionDraftAllyIds.Clear();
            }
            await RefreshAllAndRebuildAsync();
        };
        createVBox.AddChild(createBtn);

        // Because createTooltip always has text, this lock line appears whenever founding is
        // disabled, showing the server's reason when one was given or the generic text otherwise.
        if (!canCreate && !string.IsNullOrEmpty(createTooltip))
        {
            var lockedLabel = new Label
            {
                Text = "🔒 " + createTooltip,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lockedLabel.AddThemeFontSizeOverride("font_size", 11);
            lockedLabel.AddThemeColorOverride("font_color", new Color(1f, 0.72f, 0.65f));
            createVBox.AddChild(lockedLabel);
        }

        _bodyVBox.AddChild(createCard);
    }

    /// <summary>
    /// Appends two cards to _bodyVBox: the coalition card (title and leave, progress, milestone
    /// chests, members, invite controls), then a rallies card.
    /// </summary>
    private void BuildActiveCoalitionSection(DawnCoalitionDto coalition, bool canManage, AllianceRank myRank, AllianceRole myRoles)
    {
        var coalitionCard = CreateStyledRowCard();
        var coalitionVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        coalitionVBox.AddThemeConstantOverride("separation", 8);
        coalitionCard.AddChild(coalitionVBox);

        var titleRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        titleRow.AddThemeConstantOverride("separation", 10);
        coalitionVBox.AddChild(titleRow);

        // Any status other than Active is shown as waiting for King confirmations.
        string statusText = coalition.Status == DawnCoalitionStatus.Active ? "🟢 ACTIVE" : "⏳ PENDING KING CONFIRMATIONS";
        // The bonus percent is formatted with no decimals, e.g. 15 shows "+15%"; the non-bonus
        // text states the 15% rate as fixed text.
        string bonusText = coalition.IsUnderdogBonusActive
            ? $"  ·  🔥 Underdog Bonus Active (+{coalition.UnderdogBonusPercent:0}% Breach Progress — all members Tier 0–1)"
            : "  ·  Standard Progress Rate (Underdog +15% requires all active members at Threat Tier 0–1)";
        var coalitionTitle = new Label
        {
            Text = $"🌅 {coalition.Name}  [{statusText}]{bonusText}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        coalitionTitle.AddThemeFontSizeOverride("font_size", 14);
        coalitionTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        titleRow.AddChild(coalitionTitle);

        // One captured id serves the leave, claim and invite handlers of this section.
        int capturedActiveCoalId = coalition.CoalitionId;

        // Leave is gated by the same permission as the other management actions.
        var leaveBtn = new Button
        {
            Text = "🚪 Leave Coalition",
            CustomMinimumSize = new Vector2(148, 34),
            Disabled = !canManage,
            TooltipText = canManage
                ? "Withdraw your alliance from this Dawn Coalition (dissolves the coalition if fewer than 2 alliances remain)."
                : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.ManageDawnCoalition)
        };
        leaveBtn.Pressed += async () =>
        {
            // Disabled before the request to block repeat leave requests; the refresh that follows
            // redraws the tab.
            leaveBtn.Disabled = true;
            var response = await NetworkClient.Instance.LeaveDawnCoalitionAsync(capturedActiveCoalId);
            SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        titleRow.AddChild(leaveBtn);

        // Shared Breach Progress
        var progressLabel = new Label
        {
            Text = $"⚡ Shared Breach Progress: {coalition.TotalBreachProgress:0.#} / {coalition.TargetBreachProgress:0.#} ({coalition.BreachProgressPercent:0.#}%)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        progressLabel.AddThemeFontSizeOverride("font_size", 13);
        progressLabel.AddThemeColorOverride("font_color", new Color(0.68f, 0.94f, 0.82f));
        coalitionVBox.AddChild(progressLabel);

        // Max is kept at least 1 so a zero or negative target does not give the bar an empty
        // range; the value is clamped into [0, max], e.g. target 0 and total 5 give max 1, value
        // 1, a full bar.
        double progressMax = System.Math.Max(1d, coalition.TargetBreachProgress);
        // The bar's own percentage is computed from Value/MaxValue, so after clamping it can
        // differ from the label, e.g. it tops out at 100% while the label shows more.
        var progressBar = new ProgressBar
        {
            MinValue = 0d,
            MaxValue = progressMax,
            Value = System.Math.Clamp(coalition.TotalBreachProgress, 0d, progressMax),
            CustomMinimumSize = new Vector2(0, 20),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ShowPercentage = true,
            TooltipText = $"Shared Coalition Breach Progress: {coalition.TotalBreachProgress:0.##} / {coalition.TargetBreachProgress:0.##} ({coalition.BreachProgressPercent:0.#}%)"
        };
        coalitionVBox.AddChild(progressBar);

        // Milestone chests
        var milestonesTitle = new Label
        {
            Text = "🎁 Coalition Milestone Chests (25% / 50% / 75% / 100% — Contributors Only)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        milestonesTitle.AddThemeFontSizeOverride("font_size", 13);
        milestonesTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f));
        coalitionVBox.AddChild(milestonesTitle);

        // Two columns, so each milestone card takes one cell; four thresholds form two rows of
        // two.
        var milestonesGrid = new GridContainer
        {
            Columns = 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        milestonesGrid.AddThemeConstantOverride("h_separation", 10);
        milestonesGrid.AddThemeConstantOverride("v_separation", 8);
        coalitionVBox.AddChild(milestonesGrid);

        foreach (var milestone in coalition.Milestones)
        {
            var milestoneCard = CreateStyledRowCard();
            var milestoneRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            milestoneRow.AddThemeConstantOverride("separation", 8);
            milestoneCard.AddChild(milestoneRow);

            var milestoneLabel = new Label
            {
                Text = $"🎯 {milestone.ThresholdPercent}% Milestone\n{milestone.RewardSummary}",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            milestoneLabel.AddThemeFontSizeOverride("font_size", 11);
            milestoneRow.AddChild(milestoneLabel);

            // Captured so each claim button sends its own threshold along with the coalition id.
            int capturedThreshold = milestone.ThresholdPercent;
            // States are checked in priority order: already claimed, claimable, reached but not
            // claimable (shown as needing contribution), not yet reached; e.g. IsReached true with
            // CanClaim false gives "🔒 Contribute".
            string claimText = milestone.IsClaimedByPlayer ? "✅ Claimed"
                : milestone.CanClaim ? "🎁 Claim"
                : milestone.IsReached ? "🔒 Contribute"
                : $"⏳ {milestone.ThresholdPercent}%";
            // Tooltip follows the same order; only the not-reached case shows the current progress
            // percent next to the threshold.
            string claimTooltip = milestone.IsClaimedByPlayer
                ? $"You have already claimed the {milestone.ThresholdPercent}% Coalition Milestone Chest."
                : milestone.CanClaim
                    ? $"Claim the {milestone.ThresholdPercent}% Coalition Milestone Chest ({milestone.RewardSummary})."
                    : !milestone.IsReached
                        ? $"Locked until Coalition Breach Progress reaches {milestone.ThresholdPercent}% (currently {coalition.BreachProgressPercent:0.#}%)."
                        : "Locked: You must contribute Breach Progress (Bastion clear, Corruption Heart kill, or Void Herald defeat) to claim coalition milestones.";

            var claimBtn = new Button
            {
                Text = claimText,
                CustomMinimumSize = new Vector2(110, 34),
                Disabled = !milestone.CanClaim || milestone.IsClaimedByPlayer,
                TooltipText = claimTooltip
            };
            claimBtn.Pressed += async () =>
            {
                // Disabled first so one press sends at most one claim; the refresh then reflects
                // the new claimed state.
                claimBtn.Disabled = true;
                var response = await NetworkClient.Instance.ClaimCoalitionMilestoneAsync(capturedActiveCoalId, capturedThreshold);
                SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            milestoneRow.AddChild(claimBtn);
            milestonesGrid.AddChild(milestoneCard);
        }

        // Member alliances
        var membersTitle = new Label
        {
            Text = $"🛡\uFE0F Member Alliances ({coalition.Members.Count} / 4)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        membersTitle.AddThemeFontSizeOverride("font_size", 13);
        membersTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f));
        coalitionVBox.AddChild(membersTitle);

        // One row per member alliance, including members whose status is not yet active.
        foreach (var member in coalition.Members)
        {
            var memberRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            memberRow.AddThemeConstantOverride("separation", 8);
            // Threat tier is shown through ThreatRules.GetTierDisplayName; contributed points use
            // the same one-decimal format as the shared total.
            var memberLabel = new Label
            {
                Text = $"• [{member.AllianceTag}] {member.AllianceName}  ·  Embassy Lv.{member.EmbassyLevel}  ·  Threat: {ThreatRules.GetTierDisplayName(member.CurrentThreatTier)}  ·  Status: {member.Status}  ·  Contributed: {member.ContributedBreachProgress:0.#} pts",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            memberLabel.AddThemeFontSizeOverride("font_size", 12);
            memberRow.AddChild(memberLabel);
            coalitionVBox.AddChild(memberRow);
        }

        // Every listed member counts as existing, so alliances already in the coalition in any
        // status are excluded from the invite list.
        var existingMemberIds = coalition.Members.Select(m => m.AllianceId).ToHashSet();
        var eligibleAlliesToInvite = (_diplomacyData?.Relations ?? new List<AllianceDiplomacyRelationDto>())
            .Where(r => r.Status == DiplomacyStatus.Ally && !existingMemberIds.Contains(r.OtherAllianceId))
            .ToList();

        // Invite controls appear only below four members; at four the section has no invite row at
        // all.
        if (coalition.Members.Count < 4)
        {
            var inviteFlow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            inviteFlow.AddThemeConstantOverride("h_separation", 8);
            inviteFlow.AddThemeConstantOverride("v_separation", 6);
            coalitionVBox.AddChild(inviteFlow);

            // Each item's id is the alliance id, so the handler reads the target straight from the
            // selected item.
            var allyOpt = new OptionButton
            {
                CustomMinimumSize = new Vector2(220, 34),
                TooltipText = "Select an active mutual Ally alliance to invite to this Dawn Coalition."
            };
            foreach (var ally in eligibleAlliesToInvite)
            {
                allyOpt.AddItem("[" + ally.OtherAllianceTag + "] " + ally.OtherAllianceName, ally.OtherAllianceId);
            }
            // With no eligible ally a placeholder with id 0 is added; the handler rejects ids of 0
            // or below, so it can never be sent.
            if (eligibleAlliesToInvite.Count == 0)
            {
                allyOpt.AddItem("No uninvited mutual Allies", 0);
            }
            inviteFlow.AddChild(allyOpt);

            // Both conditions are needed: permission, and at least one real ally in the list.
            bool canInvite = canManage && eligibleAlliesToInvite.Count > 0;
            var invBtn = new Button
            {
                Text = "➕ Invite Mutual Ally",
                CustomMinimumSize = new Vector2(160, 34),
                Disabled = !canInvite,
                TooltipText = !canManage
                    ? AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.ManageDawnCoalition)
                    : eligibleAlliesToInvite.Count == 0
                        ? "All of your mutual Ally alliances are already in or invited to this Dawn Coalition."
                        : "Invite the selected mutual Ally alliance (requires mutual Ally treaties with all members and Embassy capacity)."
            };
            invBtn.Pressed += async () =>
            {
                // Selected is -1 when nothing is chosen; either guard returns silently without
                // touching the button.
                if (allyOpt.Selected < 0 || eligibleAlliesToInvite.Count == 0)
                {
                    return;
                }
                int targetAllianceId = allyOpt.GetItemId(allyOpt.Selected);
                if (targetAllianceId <= 0)
                {
                    return;
                }

                // Disabled only after the target is validated, so a rejected selection leaves the
                // button usable.
                invBtn.Disabled = true;
                var response = await NetworkClient.Instance.InviteToDawnCoalitionAsync(capturedActiveCoalId, targetAllianceId);
                SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            inviteFlow.AddChild(invBtn);
        }

        // The coalition card is appended before the rallies card is built, fixing their order in
        // the tab.
        _bodyVBox.AddChild(coalitionCard);

        // Active rallies
        var ralliesCard = CreateStyledRowCard();
        var ralliesVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        ralliesVBox.AddThemeConstantOverride("separation", 6);
        ralliesCard.AddChild(ralliesVBox);

        var ralliesHeader = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        ralliesHeader.AddThemeConstantOverride("separation", 10);
        ralliesVBox.AddChild(ralliesHeader);

        // Rallies come from _ralliesData and are listed as given, without filtering by coalition;
        // null data shows the empty-state text.
        var activeRallies = _ralliesData?.ActiveRallies ?? new List<AllianceRallyDto>();
        var ralliesTitle = new Label
        {
            Text = $"⚔\uFE0F Active Coalition & Alliance Rallies ({activeRallies.Count})",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        ralliesTitle.AddThemeFontSizeOverride("font_size", 13);
        ralliesTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.86f, 0.45f));
        ralliesHeader.AddChild(ralliesTitle);

        var openRalliesBtn = new Button
        {
            Text = "⚔\uFE0F Open Rallies Tab",
            CustomMinimumSize = new Vector2(150, 34),
            TooltipText = "Switch to the Rallies tab to start or join a Coalition Rally against a Dark Realm Bastion."
        };
        // Only the tab field changes here; the visible switch to Rallies relies on the rebuild
        // that follows.
        openRalliesBtn.Pressed += async () =>
        {
            _activeTab = "Rallies";
            await RefreshAllAndRebuildAsync();
        };
        ralliesHeader.AddChild(openRalliesBtn);

        if (activeRallies.Count == 0)
        {
            var noRalliesLabel = new Label
            {
                Text = "No active Coalition Rallies right now. Start a Bastion rally in the ⚔\uFE0F Rallies tab — any active Dawn Coalition member can march into it!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            noRalliesLabel.AddThemeFontSizeOverride("font_size", 12);
            noRalliesLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f));
            ralliesVBox.AddChild(noRalliesLabel);
        }
        else
        {
            // One line per rally; troops use "N0", giving digit grouping for the current culture,
            // e.g. 12500 as "12,500" in English.
            foreach (var rally in activeRallies)
            {
                var rallyLabel = new Label
                {
                    Text = $"• Rally #{rally.Id} vs Lv.{rally.TargetLevel} {rally.TargetName} — Led by {rally.LeaderDisplayName} ({rally.CurrentSlots}/{rally.MaxSlots} marches, {rally.TotalTroops:N0} troops)",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                rallyLabel.AddThemeFontSizeOverride("font_size", 12);
                ralliesVBox.AddChild(rallyLabel);
            }
        }

        _bodyVBox.AddChild(ralliesCard);
    }
}
