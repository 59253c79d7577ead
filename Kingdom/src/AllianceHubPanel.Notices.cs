/*
 * Builds the notice-board view of the alliance hub: a toolbar of category filters and a post
 * button, then one card per dispatch, with pinned dispatches first. The chosen category is kept in
 * the shared _noticeCategoryFilter field. Pressing a filter button writes that field and calls
 * RebuildUI, so the highlight and the list follow the new value on the next build. Each card's
 * network buttons await RefreshAllAndRebuildAsync afterwards, so changes show by redrawing from
 * refreshed data rather than by editing the card in place. Every permission check passes the
 * caller's rank, roles and flags to AlliancePermissions.
 */
using Godot;
using System;
using System.Linq;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel
{
    /// <summary>
    /// Appends the toolbar and the dispatch cards to _bodyVBox, reading the cached _notices list
    /// and the current filter.
    /// </summary>
    private void BuildNoticeBoardView(AllianceDetailDto detail)
    {
        // When the caller has no membership entry, it is treated as a Squire with no roles and,
        // further down, no permission flags.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;

        var toolbar = new HBoxContainer();
        toolbar.AddThemeConstantOverride("separation", 6);
        _bodyVBox.AddChild(toolbar);

        // Category filters
        var cats = new string[] { "All", "General", "War", "Event", "Rules", "Recruitment" };
        foreach (var cat in cats)
        {
            // Each button's lambda keeps its own category, so pressing "War" always sets the
            // filter to "War".
            var capturedCat = cat;
            var btn = new Button { Text = cat };
            btn.CustomMinimumSize = new Vector2(88, 34);
            // The button whose text equals the current filter is tinted gold; the match here is
            // exact and case-sensitive.
            btn.Modulate = _noticeCategoryFilter == cat ? new Color(1f, 0.9f, 0.45f) : Colors.White;
            btn.Pressed += () =>
            {
                _noticeCategoryFilter = capturedCat;
                RebuildUI();
            };
            toolbar.AddChild(btn);
        }

        // This spacer expands to take the free width, which pushes the post button to the far
        // right of the toolbar.
        toolbar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        // With no membership entry, the flags are 0, matching the Squire and no-role fallback
        // above.
        int myFlags = detail.Me?.PermissionFlags ?? 0;
        bool canPost = AlliancePermissions.Can(myRank, myRoles, AllianceAction.CreateNotice, permissionFlags: myFlags);
        var postBtn = new Button { Text = "➕ Post Dispatch" };
        postBtn.CustomMinimumSize = new Vector2(150, 36);
        postBtn.Disabled = !canPost;
        // A disabled button shows AlliancePermissions' reason in its tooltip instead of the usual
        // help text.
        postBtn.TooltipText = canPost ? "Post a new alliance dispatch or battle order." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.CreateNotice, permissionFlags: myFlags);
        // Passing null opens the sub-modal for a new dispatch; the cards pass an existing notice
        // to edit it.
        postBtn.Pressed += () => OpenCreateOrEditNoticeSubModal(null);
        toolbar.AddChild(postBtn);

        // Filter dispatches
        var filtered = _noticeCategoryFilter == "All" ? _notices : _notices.Where(n => string.Equals(n.Category, _noticeCategoryFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        // An empty result shows one message and returns before any header or card is added.
        if (filtered.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No dispatches found in this category." });
            return;
        }

        // Split pinned / unpinned
        var pinned = filtered.Where(n => n.IsPinned).ToList();
        var normal = filtered.Where(n => !n.IsPinned).ToList();

        if (pinned.Count > 0)
        {
            // The "/5" is fixed text; with 3 pinned dispatches the header reads "(3/5)".
            var pinHeader = new Label { Text = $"📌 PINNED DISPATCHES ({pinned.Count}/5)" };
            pinHeader.AddThemeFontSizeOverride("font_size", 14);
            pinHeader.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.4f));
            _bodyVBox.AddChild(pinHeader);

            foreach (var n in pinned)
            {
                _bodyVBox.AddChild(BuildNoticeCard(n, detail));
            }

            // The second header appears only when both groups have entries; with nothing pinned,
            // the normal cards follow the toolbar with no header.
            if (normal.Count > 0)
            {
                var normHeader = new Label { Text = "📯 ALL DISPATCHES" };
                normHeader.AddThemeFontSizeOverride("font_size", 14);
                normHeader.AddThemeColorOverride("font_color", new Color(0.85f, 0.88f, 0.95f));
                _bodyVBox.AddChild(normHeader);
            }
        }

        foreach (var n in normal)
        {
            _bodyVBox.AddChild(BuildNoticeCard(n, detail));
        }
    }

    /// <summary>
    /// Builds one dispatch card inside CreateStyledRowCard's container and returns it. It derives
    /// rank, roles and flags from detail the same way BuildNoticeBoardView does, using the same
    /// fallbacks.
    /// </summary>
    private Control BuildNoticeCard(NoticeDto n, AllianceDetailDto detail)
    {
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;
        int myFlags = detail.Me?.PermissionFlags ?? 0;

        var card = CreateStyledRowCard();
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        card.AddChild(box);

        // Header row: Title + Priority + Category
        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", 8);
        box.AddChild(topRow);

        // The red dot shows for an unread notice, and also for one that was read but still needs
        // an acknowledgement.
        string redDot = !n.IsReadByMe || (n.MustAcknowledge && !n.IsAcknowledgedByMe) ? "🔴 " : "";
        string pinBadge = n.IsPinned ? "📌 [PINNED] " : "";
        // The acknowledgement badge appears for every battle order and for any notice flagged
        // MustAcknowledge.
        string ackBadge = n.Type == DispatchType.BattleOrder || n.MustAcknowledge ?
                         (n.IsAcknowledgedByMe ? " ✅ [Acknowledged]" : " ⚠️ [Must Acknowledge]") : "";

        // Any dispatch type not listed here gets the loudspeaker icon.
        var icon = n.Type switch
        {
            DispatchType.BattleOrder => "⚔️",
            DispatchType.Event => "📅",
            DispatchType.Rules => "📜",
            DispatchType.Recruitment => "🤝",
            _ => "📢"
        };

        // Only Urgent and Important priorities add a tag; any other priority adds nothing.
        string priTag = n.Priority switch
        {
            DispatchPriority.Urgent => "🔥 [URGENT] ",
            DispatchPriority.Important => "⭐ [IMPORTANT] ",
            _ => ""
        };

        var titleLbl = new Label
        {
            Text = $"{redDot}{pinBadge}{priTag}[{icon} {n.Type}] {n.Title}{ackBadge}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        titleLbl.AddThemeFontSizeOverride("font_size", 14);
        // Colours are chosen in order: Urgent is red, otherwise a pinned notice is gold, otherwise
        // Important is amber, otherwise white.
        titleLbl.AddThemeColorOverride("font_color", n.Priority == DispatchPriority.Urgent ? new Color(1f, 0.35f, 0.35f) : (n.IsPinned ? new Color(1f, 0.9f, 0.45f) : (n.Priority == DispatchPriority.Important ? new Color(1f, 0.85f, 0.35f) : Colors.White)));
        topRow.AddChild(titleLbl);

        // Receipt stats
        int memberCount = Math.Max(1, n.TotalMemberCount > 0 ? n.TotalMemberCount : detail.Summary.MemberCount);
        var authorRankName = AllianceDisplayNames.GetRankName(n.AuthorRank);
        var timeAgo = FormatTimeAgo(n.CreatedUtc);
        var statsLbl = new Label
        {
            Text = $"By {n.AuthorDisplayName} ({authorRankName}) · {timeAgo} · Read: {n.ReadCount}/{memberCount} · Ack: {n.AcknowledgedCount}/{memberCount}"
        };
        statsLbl.AddThemeFontSizeOverride("font_size", 11);
        statsLbl.AddThemeColorOverride("font_color", new Color(0.72f, 0.8f, 0.88f));
        topRow.AddChild(statsLbl);

        // Rally Location / Event Timeline strip
        if (n.RallyTargetX != null && n.RallyTargetY != null || n.EventTimeUtc != null)
        {
            var strip = new HBoxContainer();
            strip.AddThemeConstantOverride("separation", 12);
            box.AddChild(strip);

            if (n.RallyTargetX != null && n.RallyTargetY != null)
            {
                var locLbl = new Label { Text = $"📍 Map Target: ({n.RallyTargetX.Value}, {n.RallyTargetY.Value})" };
                locLbl.AddThemeFontSizeOverride("font_size", 11);
                locLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.75f, 0.35f));
                strip.AddChild(locLbl);
            }

            if (n.EventTimeUtc != null)
            {
                // Hours come from truncating the total and minutes from the remainder component,
                // so 26.5 hours ahead reads "Starts in 26h 30m". A time at or before now reads
                // "Event Concluded".
                var timeDiff = n.EventTimeUtc.Value - DateTime.UtcNow;
                var timeStr = timeDiff.TotalSeconds > 0
                    ? $"Starts in {(int)timeDiff.TotalHours}h {timeDiff.Minutes}m"
                    : "Event Concluded";
                // The countdown uses UTC, while the displayed date is converted to the player's
                // local time.
                var evtLbl = new Label { Text = $"⏳ Event: {n.EventTimeUtc.Value.ToLocalTime():MMM dd HH:mm} ({timeStr})" };
                evtLbl.AddThemeFontSizeOverride("font_size", 11);
                evtLbl.AddThemeColorOverride("font_color", new Color(0.55f, 0.85f, 1f));
                strip.AddChild(evtLbl);
            }
        }

        // Dispatch Content Body
        var bodyLbl = new Label
        {
            Text = n.Content,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        bodyLbl.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(bodyLbl);

        // Interaction Action Buttons Row
        var actionsRow = new HBoxContainer();
        actionsRow.AddThemeConstantOverride("separation", 8);
        box.AddChild(actionsRow);

        // The id is copied into an int so that every button handler below captures only that
        // number.
        int capturedNoticeId = n.Id;

        // 1) Mark Read
        if (!n.IsReadByMe)
        {
            var readBtn = new Button { Text = "👁️ Mark Read" };
            readBtn.CustomMinimumSize = new Vector2(104, 32);
            // The result of the read call is not inspected; the board is refreshed either way.
            readBtn.Pressed += async () =>
            {
                await NetworkClient.Instance.MarkNoticeReadAsync(capturedNoticeId);
                await RefreshAllAndRebuildAsync();
            };
            actionsRow.AddChild(readBtn);
        }

        // 2) Acknowledge (Battle Orders / Policies / explicit ack)
        if (n.MustAcknowledge && !n.IsAcknowledgedByMe)
        {
            if (n.Type == DispatchType.BattleOrder || n.MustAcknowledge)
            {
                if (!n.IsAcknowledgedByMe)
                {
                    var ackBtn = new Button { Text = "✅ Acknowledge" };
                    ackBtn.CustomMinimumSize = new Vector2(130, 32);
                    ackBtn.TooltipText = "Confirm that you have read and understood this order/notice.";
                    ackBtn.Pressed += async () =>
                    {
                        // The server's message is shown green on success and salmon on failure,
                        // and the refresh runs in both cases.
                        var res = await NetworkClient.Instance.AcknowledgeNoticeAsync(capturedNoticeId);
                        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                        await RefreshAllAndRebuildAsync();
                    };
                    actionsRow.AddChild(ackBtn);
                }
            }
        }

        // 3) Go To Rally Location
        if (n.RallyTargetX != null && n.RallyTargetY != null)
        {
            var goBtn = new Button { Text = $"🗺️ Go to ({n.RallyTargetX.Value},{n.RallyTargetY.Value})" };
            goBtn.CustomMinimumSize = new Vector2(130, 32);
            goBtn.TooltipText = "Center the World Map on these coordinates.";
            // The values are unwrapped here, after the null check, so the handler captures plain
            // ints.
            int rx = n.RallyTargetX.Value;
            int ry = n.RallyTargetY.Value;
            goBtn.Pressed += () =>
            {
                GameLoopManager.Instance.CenterOnMapCoordinates(rx, ry);
                // The hub is hidden after centering the map.
                Visible = false; // Close alliance hub so map is clear
            };
            actionsRow.AddChild(goBtn);
        }

        // 4) Reply in Alliance Chat (quotes the dispatch title)
        var replyBtn = new Button { Text = "💬 Reply in Chat" };
        replyBtn.CustomMinimumSize = new Vector2(120, 32);
        replyBtn.TooltipText = "Open Alliance Chat quoting this dispatch.";
        // The title is captured when the card is built, so the quote uses that text until the
        // board is rebuilt.
        string replyTitle = n.Title;
        replyBtn.Pressed += () =>
        {
            GameLoopManager.Instance.OpenAllianceChatWithQuote(replyTitle);
            Visible = false;
        };
        actionsRow.AddChild(replyBtn);

        // 5) Reply by Mail (in-game mail to author)
        var mailReplyBtn = new Button { Text = "✉️ Reply by Mail" };
        mailReplyBtn.CustomMinimumSize = new Vector2(120, 32);
        mailReplyBtn.TooltipText = "Compose an in-game mail to the author.";
        int authorId = n.AuthorPlayerId;
        string authorName = n.AuthorDisplayName;
        // For a dispatch titled "Rally at dawn", the subject becomes "Re: Rally at dawn".
        string mailSubj = "Re: " + n.Title;
        mailReplyBtn.Pressed += () =>
            OpenComposeMailSubModal(authorId, authorName, mailSubj);
        actionsRow.AddChild(mailReplyBtn);

        // 6) Managing Receipt Matrix & Pin / Delete
        bool canManage = AlliancePermissions.Can(myRank, myRoles, AllianceAction.EditNotice, permissionFlags: myFlags);
        bool canPin = AlliancePermissions.Can(myRank, myRoles, AllianceAction.PinNotice, permissionFlags: myFlags);

        if (canManage)
        {
            // View Receipts
            var recBtn = new Button { Text = $"📋 Receipts ({n.ReadCount}/{memberCount})" };
            recBtn.CustomMinimumSize = new Vector2(135, 32);
            recBtn.TooltipText = "View who has read or acknowledged this dispatch and send reminders.";
            recBtn.Pressed += () => OpenNoticeReceiptsSubModalAsync(capturedNoticeId);
            actionsRow.AddChild(recBtn);

            // Edit
            var editBtn = new Button { Text = "✏️ Edit" };
            editBtn.CustomMinimumSize = new Vector2(76, 32);
            var capturedNotice = n;
            editBtn.Pressed += () => OpenCreateOrEditNoticeSubModal(capturedNotice);
            actionsRow.AddChild(editBtn);

            // Delete
            var delBtn = new Button { Text = "🗑️ Delete" };
            delBtn.CustomMinimumSize = new Vector2(86, 32);
            delBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.DeleteNoticeAsync(capturedNoticeId);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            actionsRow.AddChild(delBtn);
        }

        if (canPin)
        {
            // The requested state is fixed at build time as the opposite of the current one.
            // Whether a pin beyond the limit is refused is up to the server, whose message is
            // shown.
            bool nextPin = !n.IsPinned;
            var pinBtn = new Button { Text = n.IsPinned ? "📌 Unpin" : "📌 Pin" };
            pinBtn.CustomMinimumSize = new Vector2(84, 32);
            pinBtn.TooltipText = "Pin or unpin this dispatch (up to 5 pinned).";
            pinBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.PinNoticeAsync(capturedNoticeId, nextPin);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            actionsRow.AddChild(pinBtn);
        }

        return card;
    }

    /// <summary>
    /// Turns a UTC time into a short age label by checking thresholds in order. For example, 90
    /// minutes gives "1h ago" and 3.5 days gives "3d ago". From 7 days on, it gives the local date
    /// and time. A time in the future has a negative difference, so it reads "Just now".
    /// </summary>
    private static string FormatTimeAgo(DateTime utcTime)
    {
        var diff = DateTime.UtcNow - utcTime;
        if (diff.TotalMinutes < 1) return "Just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
        return utcTime.ToLocalTime().ToString("MMM dd HH:mm");
    }
}
