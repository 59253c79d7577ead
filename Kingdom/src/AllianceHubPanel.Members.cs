/*
 * Builds the Members tab of the alliance hub panel. It adds a row of sub-tab buttons, then adds
 * one body chosen by _membersSubTab: the rank-grouped roster, applications, the invite browser,
 * logs or succession. Buttons that switch sub-tab, page, query or sort only write the shared
 * fields (_membersSubTab, _invitePage, _inviteQuery, _inviteSort) and then await
 * RefreshAllAndRebuildAsync, and these build methods read those fields on the next pass. Member
 * and application actions call NetworkClient, pass the returned message to SetStatus (green on
 * success, salmon on failure) and refresh the same way. Buttons are enabled with
 * AlliancePermissions.Can, and a disabled button's tooltip comes from DenyReason for the same
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    private void BuildMembersView(AllianceDetailDto detail)
    {
        var summary = detail.Summary;

        var subTabs = new HBoxContainer();
        subTabs.AddThemeConstantOverride("separation", 8);
        _bodyVBox.AddChild(subTabs);

        // If there is no Me entry, the checks run as a Squire with no roles. Every button below is
        // then enabled or disabled on that basis.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;

        // The label shows the count and cap from the summary passed in. The roster rows below come
        // from _members, so the two can differ.
        var rosterBtn = new Button { Text = $"👥 Member Roster ({summary.MemberCount}/{summary.MemberCap})" };
        rosterBtn.CustomMinimumSize = new Vector2(180, 36);
        rosterBtn.Pressed += async () =>
        {
            // Each tab button only stores the sub-tab name and refreshes. The dispatch further
            // down picks the body on the next build.
            _membersSubTab = "Roster";
            await RefreshAllAndRebuildAsync();
        };
        subTabs.AddChild(rosterBtn);

        // The Applications tab is gated on AcceptApplication, as the view's invite browser is, and
        // the tooltip shows the deny reason for that same action.
        bool canSeeApps = AlliancePermissions.Can(myRank, myRoles, AllianceAction.AcceptApplication);
        var appsBtn = new Button { Text = "📝 Applications & Invites" };
        appsBtn.CustomMinimumSize = new Vector2(180, 36);
        appsBtn.Disabled = !canSeeApps;
        appsBtn.TooltipText = canSeeApps
            ? "Review pending player applications and send invitations."
            : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.AcceptApplication);
        appsBtn.Pressed += async () =>
        {
            _membersSubTab = "Applications";
            await RefreshAllAndRebuildAsync();
        };
        subTabs.AddChild(appsBtn);

        var logsBtn = new Button { Text = "📜 Activity Logs" };
        logsBtn.CustomMinimumSize = new Vector2(140, 36);
        logsBtn.TooltipText = "View alliance membership, rank, notice, and moderation logs.";
        logsBtn.Pressed += async () =>
        {
            _membersSubTab = "Logs";
            await RefreshAllAndRebuildAsync();
        };
        subTabs.AddChild(logsBtn);

        var successionBtn = new Button { Text = "👑 Succession & 30d Activity" };
        successionBtn.CustomMinimumSize = new Vector2(195, 36);
        successionBtn.TooltipText = "View King offline status, Marshal succession voting (7d+ offline), 14d inactive Squire auto-kick, and 30-day activity chart.";
        successionBtn.Pressed += async () =>
        {
            _membersSubTab = "Succession";
            await RefreshAllAndRebuildAsync();
        };
        subTabs.AddChild(successionBtn);

        // The sub-tab buttons are added before this dispatch, so they head every sub-view. Each
        // matched sub-tab returns early, so the roster is built only when _membersSubTab matches
        // none of these names, for example "Roster". "InviteMembers" has no tab button of its own
        // and is reached only from the invite button in the Applications sub-view.
        if (_membersSubTab == "Applications")
        {
            BuildApplicationsAndInviteSubView(myRank, myRoles);
            return;
        }
        if (_membersSubTab == "InviteMembers")
        {
            BuildInviteMembersSubView();
            return;
        }
        if (_membersSubTab == "Logs")
        {
            BuildAllianceLogsSubView();
            return;
        }
        if (_membersSubTab == "Succession")
        {
            BuildSuccessionAndActivitySubView(detail);
            return;
        }

        // ---- Member Roster List ----
        var ranks = new[]
        {
            AllianceRank.King,
            AllianceRank.Marshal,
            AllianceRank.Banneret,
            AllianceRank.Sworn,
            AllianceRank.Squire
        };

        // Groups are drawn in the array's order, King first. Inside each group, members are sorted
        // by Power from highest to lowest.
        for (int i = 0; i < ranks.Length; i++)
        {
            var rankGroup = ranks[i];
            var groupMembers = _members.Where(m => m.Rank == rankGroup).OrderByDescending(m => m.Power).ToList();
            // A rank with no members gets no header at all, rather than a header over an empty
            // list.
            if (groupMembers.Count == 0) continue;

            string rankName = AllianceDisplayNames.GetRankName(rankGroup);
            var groupLabel = new Label
            {
                Text = $"🎖️ {rankName}s ({groupMembers.Count}) — {AllianceDisplayNames.GetRankDescription(rankGroup)}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            groupLabel.AddThemeFontSizeOverride("font_size", 13);
            groupLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.84f, 0.40f));
            _bodyVBox.AddChild(groupLabel);

            foreach (var mem in groupMembers)
            {
                var memPanel = CreateStyledRowCard();
                var memHBox = new HBoxContainer();
                memHBox.AddThemeConstantOverride("separation", 10);
                memPanel.AddChild(memHBox);

                // The role and title suffixes are empty strings when the member has no roles or
                // only a blank title. The row then reads as just name and stats.
                string rolesStr = mem.Roles != AllianceRole.None ? $" [{FormatRolesList(mem.Roles)}]" : "";
                string customTitle = !string.IsNullOrWhiteSpace(mem.CustomTitle) ? $" «{mem.CustomTitle}»" : "";
                string activity = mem.ActivityBucket.ToString();
                var nameLbl = new Label
                {
                    Text = $"{mem.DisplayName}{customTitle}{rolesStr}  ·  🏰 Lv.{mem.CastleLevel}  ·  ⚡ {GameLoopManager.FormatMetric(mem.Power)}  ·  🎖️ Weekly: {mem.WeeklyContribution:N0}  ·  🟢 {activity}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    TooltipText = AllianceDisplayNames.GetRankDescription(mem.Rank)
                };
                nameLbl.AddThemeFontSizeOverride("font_size", 12);
                memHBox.AddChild(nameLbl);

                // The row for the local player gets no action buttons, so no one can promote,
                // demote, kick or assign roles to themselves from this list.
                if (mem.PlayerId != NetworkClient.Instance.PlayerId)
                {
                    BuildMemberActionButtons(memHBox, myRank, myRoles, mem);
                }

                _bodyVBox.AddChild(memPanel);
            }
        }
    }

    /// <summary>
    /// Adds the per-member action buttons to one roster row. Promote, demote, roles and kick are
    /// always gated by AlliancePermissions against the target's current rank. Promote and demote
    /// appear only for ranks that have a rank above or below within their range, and Crown appears
    /// only for a King looking at a Marshal. A disabled button stays visible, and its tooltip shows
    /// why.
    /// </summary>
    private void BuildMemberActionButtons(HBoxContainer hbox, AllianceRank myRank, AllianceRole myRoles, MemberDto target)
    {
        // Promote Button
        if (target.Rank < AllianceRank.Marshal)
        {
            // This assumes AllianceRank values are consecutive integers rising from Squire to
            // King, so +1 is the next rank up. The guard above caps the target at Banneret, so the
            // highest result is Marshal (Banneret + 1 = Marshal).
            var nextRank = (AllianceRank)((int)target.Rank + 1);
            // Besides the permission check, the new rank must be strictly below the caller's own
            // rank. A Marshal can raise a Sworn to Banneret, but nobody can raise another member
            // to their own rank or above.
            bool canPromote = AlliancePermissions.Can(myRank, myRoles, AllianceAction.PromoteMember, targetRank: target.Rank)
                              && nextRank < myRank;

            // When promotion is refused only by the own-rank limit, this tooltip still shows the
            // PromoteMember deny reason for the target's current rank.
            string promoteReason = canPromote
                ? $"Promote {target.DisplayName} to {AllianceDisplayNames.GetRankName(nextRank)}."
                : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.PromoteMember, targetRank: target.Rank);

            var promoteBtn = new Button { Text = $"⬆️ {AllianceDisplayNames.GetRankName(nextRank)}" };
            promoteBtn.CustomMinimumSize = new Vector2(96, 34);
            promoteBtn.Disabled = !canPromote;
            promoteBtn.TooltipText = promoteReason;
            // The lambda keeps the player ID and next rank read while the row was built. A later
            // press sends those values even if the roster has changed since.
            int capturedId = target.PlayerId;
            promoteBtn.Pressed += async () =>
            {
                // The panel refreshes after the call whether it succeeded or failed, so the row
                // shows whatever rank the server now reports.
                var res = await NetworkClient.Instance.ChangeMemberRankAsync(capturedId, nextRank);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            hbox.AddChild(promoteBtn);
        }

        // Demote Button
        if (target.Rank > AllianceRank.Squire && target.Rank < AllianceRank.King)
        {
            // Squire is left out because there is no rank below it, and King because the King is
            // never demoted from here. For example, a Banneret target gives prevRank Sworn.
            var prevRank = (AllianceRank)((int)target.Rank - 1);
            bool canDemote = AlliancePermissions.Can(myRank, myRoles, AllianceAction.DemoteMember, targetRank: target.Rank);

            string demoteReason = canDemote
                ? $"Demote {target.DisplayName} to {AllianceDisplayNames.GetRankName(prevRank)}."
                : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.DemoteMember, targetRank: target.Rank);

            var demoteBtn = new Button { Text = "⬇️ Demote" };
            demoteBtn.CustomMinimumSize = new Vector2(84, 34);
            demoteBtn.Disabled = !canDemote;
            demoteBtn.TooltipText = demoteReason;
            int capturedId = target.PlayerId;
            demoteBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.ChangeMemberRankAsync(capturedId, prevRank);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            hbox.AddChild(demoteBtn);
        }

        // Grant Special Roles
        bool canAssignRoles = AlliancePermissions.Can(myRank, myRoles, AllianceAction.AssignRole, targetRank: target.Rank);
        var rolesBtn = new Button { Text = "🎭 Roles" };
        rolesBtn.CustomMinimumSize = new Vector2(76, 34);
        rolesBtn.Disabled = !canAssignRoles;
        rolesBtn.TooltipText = canAssignRoles
            ? $"Assign special roles (Herald, Quartermaster, Recruiter, Loremaster) to {target.DisplayName}."
            : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.AssignRole, targetRank: target.Rank);
        // Roles are not changed directly here. The button opens a sub-modal for the target, and
        // any changes happen there.
        rolesBtn.Pressed += () => OpenAssignRolesSubModal(target);
        hbox.AddChild(rolesBtn);

        // Transfer Crown
        if (myRank == AllianceRank.King && target.Rank == AllianceRank.Marshal)
        {
            var crownBtn = new Button { Text = "👑 Crown" };
            crownBtn.CustomMinimumSize = new Vector2(82, 34);
            crownBtn.TooltipText = $"Offer the Alliance Crown to Marshal {target.DisplayName}.";
            int capturedId = target.PlayerId;
            crownBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.OfferCrownTransferAsync(capturedId);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            hbox.AddChild(crownBtn);
        }

        // Kick Member
        bool canKick = AlliancePermissions.Can(myRank, myRoles, AllianceAction.KickMember, targetRank: target.Rank);
        var kickBtn = new Button { Text = "🥾 Kick" };
        kickBtn.CustomMinimumSize = new Vector2(74, 34);
        kickBtn.Disabled = !canKick;
        kickBtn.TooltipText = canKick
            ? $"Remove {target.DisplayName} from the alliance."
            : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.KickMember, targetRank: target.Rank);
        // The ID and name are copied into locals for the confirm sub-modal. Kicking goes through a
        // confirmation step instead of a direct network call.
        int kickTargetId = target.PlayerId;
        string kickTargetName = target.DisplayName;
        kickBtn.Pressed += () => OpenKickConfirmSubModal(kickTargetId, kickTargetName);
        hbox.AddChild(kickBtn);
    }

    // ==================================================================
    //  Sub-View: Applications & Invites
    // ==================================================================
    private void BuildApplicationsAndInviteSubView(AllianceRank myRank, AllianceRole myRoles)
    {
        // The invite browser is gated on AcceptApplication, while Accept and Reject below carry
        // no client-side check, so the server decides.
        bool canReview = AlliancePermissions.Can(myRank, myRoles, AllianceAction.AcceptApplication);

        // When the invite browser opens, it always resets to page 1, an empty query and power
        // sort, so settings from earlier browsing are not carried over.
        var inviteBtn = new Button { Text = "➕ Invite Members" };
        inviteBtn.ThemeTypeVariation = "PrimaryButton";
        inviteBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        inviteBtn.CustomMinimumSize = new Vector2(0, 48);
        inviteBtn.Disabled = !canReview;
        inviteBtn.TooltipText = canReview
            ? "Browse and invite lords who have no alliance."
            : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.AcceptApplication);
        inviteBtn.Pressed += async () =>
        {
            _membersSubTab = "InviteMembers";
            _invitePage = 1;
            _inviteQuery = "";
            _inviteSort = "power";
            await RefreshAllAndRebuildAsync();
        };
        _bodyVBox.AddChild(inviteBtn);

        var appsHeader = new Label { Text = $"📝 Pending Applications ({_applications.Count})" };
        appsHeader.AddThemeFontSizeOverride("font_size", 14);
        appsHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f));
        _bodyVBox.AddChild(appsHeader);

        // With no applications, the section shows only a placeholder line. The invite button above
        // stays available.
        if (_applications.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No pending applications." });
            return;
        }

        foreach (var app in _applications)
        {
            var appPanel = CreateStyledRowCard();
            var appHBox = new HBoxContainer();
            appHBox.AddThemeConstantOverride("separation", 10);
            appPanel.AddChild(appHBox);

            var namelbl = new Label
            {
                Text = $"{app.PlayerDisplayName} (🏰 Lv.{app.PlayerCastleLevel} · ⚡ {app.PlayerPower:N0})\n" +
                       $"Note: \"{(string.IsNullOrWhiteSpace(app.Message) ? "No note" : app.Message)}\"",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            appHBox.AddChild(namelbl);

            // Accept and Reject share the captured application ID and differ only in the bool
            // sent: true means accept, false means reject.
            int capturedAppId = app.Id;
            var acceptBtn = new Button { Text = "✅ Accept" };
            acceptBtn.CustomMinimumSize = new Vector2(92, 36);
            acceptBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.ReviewApplicationAsync(capturedAppId, true);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            appHBox.AddChild(acceptBtn);

            var rejectBtn = new Button { Text = "✖ Reject" };
            rejectBtn.CustomMinimumSize = new Vector2(92, 36);
            rejectBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.ReviewApplicationAsync(capturedAppId, false);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            appHBox.AddChild(rejectBtn);

            _bodyVBox.AddChild(appPanel);
        }
    }

    // ==================================================================
    //  Sub-View: Invite Members (lords without an alliance)
    // ==================================================================
    private void BuildInviteMembersSubView()
    {
        // Both fields are cleared at the start of every build so they never point at nodes from an
        // earlier pass. _inviteSentLabel is always set again below. _inviteListHost stays null
        // when the load failed, because that branch returns before the host is created.
        _inviteListHost = null!;
        _inviteSentLabel = null!;

        // Back + title + Sent counter
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 10);
        _bodyVBox.AddChild(header);

        var back = new Button { Text = "← Back" };
        back.CustomMinimumSize = new Vector2(0, 48);
        back.Pressed += async () =>
        {
            _membersSubTab = "Applications";
            await RefreshAllAndRebuildAsync();
        };
        header.AddChild(back);

        var title = new Label
        {
            Text = "Invite Members",
            ThemeTypeVariation = "TitleLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        header.AddChild(title);

        // Shows pending invites against the cap, such as "Sent 3/10", when data is loaded.
        // Otherwise it shows an empty string.
        _inviteSentLabel = new Label
        {
            Text = _inviteData != null ? $"Sent {_inviteData.PendingInvites}/{_inviteData.MaxPendingInvites}" : "",
            ThemeTypeVariation = "MutedLabel",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.AddChild(_inviteSentLabel);

        // Search row: LineEdit + icon-only Search button
        var searchRow = new HBoxContainer();
        searchRow.AddThemeConstantOverride("separation", 10);
        _bodyVBox.AddChild(searchRow);

        var searchInput = new LineEdit
        {
            PlaceholderText = "Search name",
            Text = _inviteQuery,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 48)
        };
        // Pressing Enter in the field does the same as the search button: it trims the text,
        // stores it as the query and goes back to page 1, since the result set changes.
        searchInput.TextSubmitted += async (text) =>
        {
            _inviteQuery = (text ?? string.Empty).Trim();
            _invitePage = 1;
            await RefreshAllAndRebuildAsync();
        };
        searchRow.AddChild(searchInput);

        var searchBtn = new Button { Text = "🔍" };
        searchBtn.ThemeTypeVariation = "IconButton";
        searchBtn.CustomMinimumSize = new Vector2(48, 48);
        searchBtn.TooltipText = "Search";
        searchBtn.Pressed += async () =>
        {
            // The button reads the LineEdit's current text when pressed. A typed query therefore
            // takes effect without Enter.
            _inviteQuery = (searchInput.Text ?? string.Empty).Trim();
            _invitePage = 1;
            await RefreshAllAndRebuildAsync();
        };
        searchRow.AddChild(searchBtn);

        // Sort row: two buttons, the active one marked as the current tab
        var sortRow = new HBoxContainer();
        sortRow.AddThemeConstantOverride("separation", 10);
        _bodyVBox.AddChild(sortRow);

        var powerBtn = new Button { Text = "⚡ Power" };
        powerBtn.CustomMinimumSize = new Vector2(120, 48);
        // Power shows as active for any sort value except "active", so an unexpected value still
        // leaves one tab highlighted. The "Recent" button maps to the "active" sort key.
        UiStyle.SetTabActive(powerBtn, _inviteSort != "active");
        powerBtn.Pressed += async () =>
        {
            // Pressing the sort that is already active returns without resetting the page or
            // reloading.
            if (_inviteSort == "power") return;
            _inviteSort = "power";
            _invitePage = 1;
            await RefreshAllAndRebuildAsync();
        };
        sortRow.AddChild(powerBtn);

        var recentBtn = new Button { Text = "🕒 Recent" };
        recentBtn.CustomMinimumSize = new Vector2(120, 48);
        UiStyle.SetTabActive(recentBtn, _inviteSort == "active");
        recentBtn.Pressed += async () =>
        {
            if (_inviteSort == "active") return;
            _inviteSort = "active";
            _invitePage = 1;
            await RefreshAllAndRebuildAsync();
        };
        sortRow.AddChild(recentBtn);

        // With no invite data, the view shows only the message and a Retry button. It returns
        // before the list host and the pager are created.
        if (_inviteData == null)
        {
            var loadFailBox = new VBoxContainer();
            loadFailBox.AddThemeConstantOverride("separation", 10);
            _bodyVBox.AddChild(loadFailBox);

            loadFailBox.AddChild(new Label
            {
                Text = "Couldn't load lords.",
                ThemeTypeVariation = "MutedLabel",
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var retryBtn = new Button { Text = "Retry" };
            retryBtn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            retryBtn.CustomMinimumSize = new Vector2(120, 48);
            retryBtn.Pressed += async () => { await RefreshAllAndRebuildAsync(); };
            loadFailBox.AddChild(retryBtn);
            return;
        }

        // Host for the candidate rows, kept separate from the pager
        _inviteListHost = new VBoxContainer();
        _inviteListHost.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _inviteListHost.AddThemeConstantOverride("separation", 10);
        _bodyVBox.AddChild(_inviteListHost);
        // The host is created and added to the body before PopulateInviteCandidateRows is called.
        // The pager is added after it, so the pager sits below the rows.
        PopulateInviteCandidateRows();

        int totalCount = _inviteData.TotalCount;
        // The page size is floored at 1 to avoid dividing by zero. totalPages is floored at 1 so
        // an empty result still reads "Page 1 of 1". For example, 45 lords at 20 per page gives
        // Ceiling(2.25) = 3 pages.
        int pageSize = Math.Max(1, _inviteData.PageSize);
        int totalPages = Math.Max(1, (int)Math.Ceiling((double)totalCount / pageSize));

        var pager = new HBoxContainer();
        pager.Alignment = BoxContainer.AlignmentMode.Center;
        pager.AddThemeConstantOverride("separation", 10);
        _bodyVBox.AddChild(pager);

        var prevBtn = new Button { Text = "◀" };
        prevBtn.CustomMinimumSize = new Vector2(48, 48);
        // The previous button is disabled on page 1. The Max in its handler also keeps the page
        // from dropping below 1.
        prevBtn.Disabled = _invitePage <= 1;
        prevBtn.Pressed += async () =>
        {
            _invitePage = Math.Max(1, _invitePage - 1);
            await RefreshAllAndRebuildAsync();
        };
        pager.AddChild(prevBtn);

        pager.AddChild(new Label
        {
            Text = $"Page {_invitePage} of {totalPages}",
            ThemeTypeVariation = "MutedLabel",
            VerticalAlignment = VerticalAlignment.Center
        });

        var nextBtn = new Button { Text = "▶" };
        nextBtn.CustomMinimumSize = new Vector2(48, 48);
        // The next button is disabled on the last page. Its handler clamps to the totalPages
        // computed in this build, so a stale count cannot move past that page.
        nextBtn.Disabled = _invitePage >= totalPages;
        nextBtn.Pressed += async () =>
        {
            _invitePage = Math.Min(totalPages, _invitePage + 1);
            await RefreshAllAndRebuildAsync();
        };
        pager.AddChild(nextBtn);
    }
}
