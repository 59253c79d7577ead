/*
 * Builds two views of the alliance hub panel: timer help, and rewards (gifts, plus sub-tabs for
 * rankings and titles). Each view reads cached data (_helpOverview, _giftsData, _members) and the
 * player's rank and roles from the detail DTO, then appends styled cards to _bodyVBox. Each action
 * button is wired to a NetworkClient call. The handler disables its button, awaits the call, shows
 * the response message through SetStatus (light green on success, salmon on failure), and then
 * awaits RefreshAllAndRebuildAsync. The help handlers also store a returned overview in
 * _helpOverview before that refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    private void BuildHelpView(AllianceDetailDto detail)
    {
        // With no membership info (Me is null), permissions are checked as a Squire with no roles
        // instead of failing.
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        // This single RequestHelp check gates both Help All and every per-request button, and its
        // deny reason becomes their tooltip.
        bool canHelp = AlliancePermissions.Can(rank, roles, AllianceAction.RequestHelp);

        // The field is read once, so every figure in this build comes from the same overview
        // object, even if a handler later replaces the field.
        var helpOverview = _helpOverview;
        // With no overview loaded, the header falls back to 0 earned, a 300 cap and a 30-second
        // flat bonus.
        long earned = helpOverview?.HonorEarnedToday ?? 0;
        long cap = helpOverview?.DailyHonorCap ?? 300;
        int baseFlat = helpOverview?.FlatBonusSeconds ?? 30;

        // Null lists become empty lists, so the counts, headers and loops below need no null
        // checks.
        var openRequests = helpOverview?.OpenRequestsFromAllies ?? new List<AllianceHelpItemDto>();
        var myRequests = helpOverview?.MyActiveRequests ?? new List<AllianceHelpItemDto>();
        // Only requests the server flags as helpable by this player are counted. This number
        // labels the Help All button and decides whether it is enabled.
        int eligibleCount = openRequests.Count(x => x.EligibleToHelpByMe);

        var topCard = CreateStyledRowCard();
        var tVbox = new VBoxContainer();
        tVbox.AddThemeConstantOverride("separation", 6);
        topCard.AddChild(tVbox);

        var tHBox = new HBoxContainer();
        tHBox.AddThemeConstantOverride("separation", 12);
        tVbox.AddChild(tHBox);

        var tInfo = new Label
        {
            Text = $"🤝 Alliance Help  ·  🎖️ Honor Earned Today: {earned:N0} / {cap:N0}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TooltipText = $"Each help speeds up an ally's timer by 1% of its original duration + {baseFlat}s (30s base + Many Hands tech).\nYou earn +10 Personal Honor per help up to {cap:N0} Honor/day.\nHelp cap per timer = 8 + (Castle Level / 5).\nNote: Members who joined less than 1 hour ago can still help timers, but earn 0 Honor."
        };
        tInfo.AddThemeFontSizeOverride("font_size", 14);
        tInfo.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f));
        tHBox.AddChild(tInfo);

        // The tooltip reports the permission denial first; only if permission is granted does it
        // describe the eligible count or its absence.
        bool canHelpAll = canHelp && eligibleCount > 0;
        string helpAllReason = !canHelp ? AlliancePermissions.DenyReason(rank, roles, AllianceAction.RequestHelp) :
                               (eligibleCount > 0 ? $"Send help to all {eligibleCount} eligible ally timer request(s) at once!" : "No eligible ally help requests right now.");

        var helpAllBtn = new Button
        {
            Text = $"🤝 Help All ({eligibleCount})",
            CustomMinimumSize = new Vector2(150, 38),
            Disabled = !canHelpAll,
            TooltipText = helpAllReason
        };
        // Disabling first blocks repeat presses while the request is in flight.
        helpAllBtn.Pressed += async () =>
        {
            helpAllBtn.Disabled = true;
            var res = await NetworkClient.Instance.HelpAllAllianceRequestsAsync();
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            if (res.HelpOverview != null)
            {
                // Storing the returned overview before the refresh lets the rebuild show the
                // post-help honor and request figures.
                _helpOverview = res.HelpOverview;
            }
            await RefreshAllAndRebuildAsync();
        };
        tHBox.AddChild(helpAllBtn);

        var note = new Label
        {
            Text = $"💡 Each help reduces an ally's timer by 1% of original duration + {baseFlat}s (30s base + Many Hands tech) and grants +10 Honor (max {cap:N0}/day) + 5 Alliance XP.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        note.AddThemeFontSizeOverride("font_size", 11);
        note.AddThemeColorOverride("font_color", new Color(0.75f, 0.84f, 0.94f));
        tVbox.AddChild(note);

        _bodyVBox.AddChild(topCard);

        var reqHeader = new Label
        {
            Text = $"🛡️ Open Requests from Allies ({openRequests.Count})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        reqHeader.AddThemeFontSizeOverride("font_size", 13);
        reqHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f));
        _bodyVBox.AddChild(reqHeader);

        // An empty open-request list shows a single hint label instead of cards.
        if (openRequests.Count == 0)
        {
            var empty = new Label
            {
                Text = "No allies currently need timer help. Check back soon!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            empty.AddThemeFontSizeOverride("font_size", 12);
            empty.AddThemeColorOverride("font_color", new Color(0.68f, 0.74f, 0.82f));
            _bodyVBox.AddChild(empty);
        }
        else
        {
            foreach (var item in openRequests)
            {
                var itemCard = CreateStyledRowCard();
                var rowHBox = new HBoxContainer();
                rowHBox.AddThemeConstantOverride("separation", 10);
                itemCard.AddChild(rowHBox);

                var infoVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                infoVBox.AddThemeConstantOverride("separation", 3);
                rowHBox.AddChild(infoVBox);

                string reqRankName = AllianceDisplayNames.GetRankName(item.RequesterRank);
                var rLabel = new Label
                {
                    Text = $"👤 {item.RequesterDisplayName} ({reqRankName})  —  🔨 {item.TimerDescription}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                rLabel.AddThemeFontSizeOverride("font_size", 13);
                infoVBox.AddChild(rLabel);

                // Estimates one help as 1% of the original duration, rounded, with a floor of 1
                // second, plus the flat bonus. For example, 3,600s gives 36 + 30 = 66s. For 40s,
                // round(0.4) = 0 is raised to 1, giving 31s. Math.Round rounds halves to even, so
                // 50s also yields 0 → 1.
                int estimatedEachHelpSec = Math.Max(1, (int)Math.Round(item.OriginalDurationSeconds * 0.01)) + baseFlat;

                var progLabel = new Label
                {
                    Text = $"Helps: {item.CurrentHelps} / {item.MaxHelps}  ·  Saved so far: -{FormatSecondsShort(item.TotalSecondsReduced)}  ·  Your help reduces: -{FormatSecondsShort(estimatedEachHelpSec)}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                progLabel.AddThemeFontSizeOverride("font_size", 11);
                progLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.95f));
                infoVBox.AddChild(progLabel);

                // MaxValue is at least 1 so a zero MaxHelps still gives a valid range, and Value
                // is clamped into it. For example, MaxHelps 0 with CurrentHelps 2 shows a full bar
                // of 1/1.
                var pBar = new ProgressBar
                {
                    MinValue = 0,
                    MaxValue = Math.Max(1, item.MaxHelps),
                    Value = Math.Clamp(item.CurrentHelps, 0, Math.Max(1, item.MaxHelps)),
                    CustomMinimumSize = new Vector2(180, 16),
                    ShowPercentage = false,
                    TooltipText = $"{item.CurrentHelps} of {item.MaxHelps} helps received."
                };
                infoVBox.AddChild(pBar);

                // Enabling depends only on the permission and the server's eligibility flag; the
                // already-helped flag affects only the text and tooltip.
                bool isEligible = canHelp && item.EligibleToHelpByMe;
                // The label checks "already helped" before eligibility, so a helped request shows
                // ✅ even when it is also flagged ineligible.
                string btnText = item.AlreadyHelpedByMe ? "✅ Helped" : (!item.EligibleToHelpByMe ? "🔒 Joined After" : "🤝 Help");
                // Tooltip precedence: permission denial, then already helped, then joined-after
                // ineligibility, otherwise the estimated reduction from above.
                string reasonText = !canHelp ? AlliancePermissions.DenyReason(rank, roles, AllianceAction.RequestHelp) :
                                   (item.AlreadyHelpedByMe ? "You have already helped this timer." :
                                   (!item.EligibleToHelpByMe ? "You can only help requests that were created after you joined the alliance." :
                                   $"Reduce {item.RequesterDisplayName}'s timer by {FormatSecondsShort(estimatedEachHelpSec)} and earn +10 Honor."));

                // The handler captures this per-request id rather than the loop item.
                var capturedReqId = item.Id;
                var helpOneBtn = new Button
                {
                    Text = btnText,
                    CustomMinimumSize = new Vector2(115, 38),
                    Disabled = !isEligible,
                    TooltipText = reasonText
                };
                // Same flow as Help All, but targets the single request id.
                helpOneBtn.Pressed += async () =>
                {
                    helpOneBtn.Disabled = true;
                    var res = await NetworkClient.Instance.HelpOneAllianceRequestAsync(capturedReqId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    if (res.HelpOverview != null)
                    {
                        _helpOverview = res.HelpOverview;
                    }
                    await RefreshAllAndRebuildAsync();
                };
                rowHBox.AddChild(helpOneBtn);

                _bodyVBox.AddChild(itemCard);
            }
        }

        var myHeader = new Label
        {
            Text = $"⏳ Your Active Help Requests ({myRequests.Count})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        myHeader.AddThemeFontSizeOverride("font_size", 13);
        myHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f));
        _bodyVBox.AddChild(myHeader);

        // The player's own requests are display-only: an empty hint or cards with no buttons.
        if (myRequests.Count == 0)
        {
            var empty = new Label
            {
                Text = "You have no active help requests. Start a building upgrade, troop training, or scout research in your city and click '🤝 Ask for Alliance Help'!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            empty.AddThemeFontSizeOverride("font_size", 12);
            empty.AddThemeColorOverride("font_color", new Color(0.68f, 0.74f, 0.82f));
            _bodyVBox.AddChild(empty);
        }
        else
        {
            foreach (var item in myRequests)
            {
                var itemCard = CreateStyledRowCard();
                var colVBox = new VBoxContainer();
                colVBox.AddThemeConstantOverride("separation", 4);
                itemCard.AddChild(colVBox);

                var tLabel = new Label
                {
                    Text = $"🔨 {item.TimerDescription}  —  Helps Received: {item.CurrentHelps} / {item.MaxHelps}  (Total Time Saved: -{FormatSecondsShort(item.TotalSecondsReduced)})",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                tLabel.AddThemeFontSizeOverride("font_size", 12);
                tLabel.AddThemeColorOverride("font_color", new Color(0.82f, 0.96f, 0.84f));
                colVBox.AddChild(tLabel);

                // Uses the same at-least-1 maximum and clamping as the ally request bars.
                var pBar = new ProgressBar
                {
                    MinValue = 0,
                    MaxValue = Math.Max(1, item.MaxHelps),
                    Value = Math.Clamp(item.CurrentHelps, 0, Math.Max(1, item.MaxHelps)),
                    CustomMinimumSize = new Vector2(220, 16),
                    TooltipText = $"{item.CurrentHelps} / {item.MaxHelps} alliance helps received."
                };
                colVBox.AddChild(pBar);

                _bodyVBox.AddChild(itemCard);
            }
        }
    }

    /// <summary>
    /// Always draws the sub-navigation row first. The "Rankings" and "Titles" sub-tabs delegate to
    /// their own builders and return early; any other _rewardsSubTab value falls through to the
    /// gifts view.
    /// </summary>
    private void BuildRewardsView(AllianceDetailDto detail)
    {
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;

        var subNavRow = new HBoxContainer();
        subNavRow.AddThemeConstantOverride("separation", 8);
        _bodyVBox.AddChild(subNavRow);

        // The second arguments "Rankings" and "Titles" are the same strings compared with
        // _rewardsSubTab below.
        AddRewardsSubNavButton(subNavRow, "🎁 Alliance Gifts", "Gifts", "Claim alliance chests, purchase/bastion gifts, and send the King's Gift.", 140);
        AddRewardsSubNavButton(subNavRow, "🏆 Rankings & Hall", "Rankings", "View Weekly, Monthly, and All-Time contributor leaderboards and Monthly Hall of Fame.", 140);
        AddRewardsSubNavButton(subNavRow, "👑 Custom Titles", "Titles", "View automatic and custom alliance titles.", 140);

        if (_rewardsSubTab == "Rankings")
        {
            BuildRankingsSubView(detail);
            return;
        }
        if (_rewardsSubTab == "Titles")
        {
            BuildTitlesSubView(detail);
            return;
        }

        var giftsData = _giftsData;
        var gifts = giftsData?.ActiveGifts ?? new List<AllianceGiftDto>();
        // Counts gifts the player may claim and has not claimed. Expiry is not part of this count,
        // while the per-gift buttons further down also check it.
        int claimableCount = gifts.Count(g => g.CanClaimByMe && !g.IsClaimedByMe);

        var topCard = CreateStyledRowCard();
        var tVbox = new VBoxContainer();
        tVbox.AddThemeConstantOverride("separation", 8);
        topCard.AddChild(tVbox);

        var tHBox = new HBoxContainer();
        tHBox.AddThemeConstantOverride("separation", 10);
        tVbox.AddChild(tHBox);

        var tTitle = new Label
        {
            Text = $"🎁 Claimable Alliance Gifts: {claimableCount}  (Unclaimed gifts expire after 24h)",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        tTitle.AddThemeFontSizeOverride("font_size", 14);
        tTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        tHBox.AddChild(tTitle);

        var claimAllBtn = new Button
        {
            Text = $"🎁 Claim All ({claimableCount})",
            CustomMinimumSize = new Vector2(150, 36),
            Disabled = claimableCount <= 0,
            TooltipText = claimableCount > 0 ? $"Claim all {claimableCount} eligible alliance gifts at once." : "No unclaimed gifts you are eligible for right now."
        };
        // Claim All uses the named OnClaimAll handler rather than an inline lambda like the other
        // buttons.
        claimAllBtn.Pressed += OnClaimAll;
        tHBox.AddChild(claimAllBtn);

        bool canSendGift = AlliancePermissions.Can(rank, roles, AllianceAction.SendKingsGift);
        // Requires both the server's CanSendKingsGift flag and a positive remaining count; a null
        // giftsData yields false.
        bool hasKingsGiftLeft = (giftsData?.CanSendKingsGift == true && (giftsData?.KingsGiftsRemainingToday ?? 0) > 0);

        var kHBox = new HBoxContainer();
        kHBox.AddThemeConstantOverride("separation", 8);
        tVbox.AddChild(kHBox);

        // Without gift data the label shows 0 left out of a fallback cap of 5.
        var kLabel = new Label
        {
            Text = $"👑 King's Gift ({giftsData?.KingsGiftsRemainingToday ?? 0}/{giftsData?.KingsGiftsDailyCap ?? 5} left · Target ≥3d):",
            VerticalAlignment = VerticalAlignment.Center
        };
        kLabel.AddThemeFontSizeOverride("font_size", 12);
        kHBox.AddChild(kLabel);

        var targetSelect = new OptionButton
        {
            CustomMinimumSize = new Vector2(180, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = "Select an alliance member (joined at least 3 days ago) to receive the King's Gift."
        };
        // memberIds is kept parallel to the dropdown: item N in targetSelect belongs to
        // memberIds[N], which the send handler relies on.
        var memberIds = new List<int>();
        foreach (var m in _members)
        {
            // Compares days since joining with MinMemberDaysForDistribution. Ineligible members
            // are only tagged with " [<3d]" in their label, not left out of the list.
            bool eligible = (DateTime.UtcNow - m.JoinedUtc).TotalDays >= Kingdom.Shared.Capital.DistributionRules.MinMemberDaysForDistribution;
            // Passing -1 as the id lets the OptionButton use the item's index as its id.
            targetSelect.AddItem($"{m.DisplayName} ({AllianceDisplayNames.GetRankName(m.Rank)})" + (eligible ? "" : " [<3d]"), -1);
            memberIds.Add(m.PlayerId);
        }
        kHBox.AddChild(targetSelect);

        var noteEdit = new LineEdit
        {
            PlaceholderText = "Commendation note...",
            MaxLength = 120,
            CustomMinimumSize = new Vector2(160, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        kHBox.AddChild(noteEdit);

        // Also requires at least one member, so memberIds has an entry for the dropdown selection
        // to index into.
        bool canSendKings = canSendGift && hasKingsGiftLeft && memberIds.Count > 0;
        // Tooltip precedence: permission denial, then the exhausted daily cap or funds, otherwise
        // a description of the gift.
        string sendReason = !canSendGift ? AlliancePermissions.DenyReason(rank, roles, AllianceAction.SendKingsGift) : 
                            (!hasKingsGiftLeft ? "Daily King's Gift cap reached or insufficient Alliance Funds." : "Send a King's Gift (+500 Honor from Alliance Funds) to the selected member.");

        var sendGiftBtn = new Button
        {
            Text = "👑 Send Gift",
            CustomMinimumSize = new Vector2(120, 34),
            Disabled = !canSendKings,
            TooltipText = sendReason
        };
        sendGiftBtn.Pressed += async () =>
        {
            sendGiftBtn.Disabled = true;
            // Maps the dropdown's selected index back to a player id through the parallel
            // memberIds list.
            int targetPlayerId = memberIds[targetSelect.Selected];
            // Surrounding whitespace is trimmed before sending; the LineEdit already limits input
            // to 120 characters.
            string note = noteEdit.Text.Trim();
            var res = await NetworkClient.Instance.SendAllianceGiftAsync(targetPlayerId, note);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        kHBox.AddChild(sendGiftBtn);

        _bodyVBox.AddChild(topCard);

        // With no gifts, the top card stays visible but one label replaces the list and the method
        // stops.
        if (gifts.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No active alliance gifts in the last 24 hours." });
            return;
        }

        foreach (var gift in gifts)
        {
            var itemCard = CreateStyledRowCard();
            var rowHBox = new HBoxContainer();
            rowHBox.AddThemeConstantOverride("separation", 10);
            itemCard.AddChild(rowHBox);

            var colVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            colVBox.AddThemeConstantOverride("separation", 3);
            rowHBox.AddChild(colVBox);

            var lblTitle = new Label
            {
                Text = $"🎁 [{gift.GiftSource}] {gift.Title}  —  From: {gift.SenderName}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lblTitle.AddThemeFontSizeOverride("font_size", 13);
            lblTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.48f));
            colVBox.AddChild(lblTitle);

            // Only non-zero amounts are listed, and an item only when it has a non-blank id and a
            // positive quantity. For example, Honor 500 with item "x" ×2 gives "+500 Honor, 2x x";
            // if nothing qualifies, the rewards text is empty.
            var rewards = new List<string>();
            if (gift.HonorAmount > 0) rewards.Add($"+{gift.HonorAmount:N0} Honor");
            if (gift.FoodAmount > 0) rewards.Add($"+{gift.FoodAmount:N0} Food");
            if (gift.WoodAmount > 0) rewards.Add($"+{gift.WoodAmount:N0} Wood");
            if (gift.StoneAmount > 0) rewards.Add($"+{gift.StoneAmount:N0} Stone");
            if (gift.IronAmount > 0) rewards.Add($"+{gift.IronAmount:N0} Iron");
            if (!string.IsNullOrWhiteSpace(gift.ItemId) && gift.ItemQty > 0)
            {
                rewards.Add($"{gift.ItemQty}x {gift.ItemId}");
            }

            var lblRewards = new Label
            {
                Text = $"Rewards: {string.Join(", ", rewards)}  ·  Expires: {gift.ExpiresUtc.ToLocalTime():MMM dd HH:mm}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lblRewards.AddThemeFontSizeOverride("font_size", 11);
            lblRewards.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.95f));
            colVBox.AddChild(lblRewards);

            // Expiry is judged against the clock at build time, so a gift that expires while the
            // view is open keeps its state until the next rebuild.
            bool isExpired = gift.ExpiresUtc <= DateTime.UtcNow;
            bool canClaim = gift.CanClaimByMe && !gift.IsClaimedByMe && !isExpired;
            // Button text precedence: claimed, then expired, then not eligible, otherwise Claim.
            string btnText = gift.IsClaimedByMe ? "✅ Claimed" : (isExpired ? "⌛ Expired" : (!gift.CanClaimByMe ? "🔒 Not Eligible" : "🎁 Claim"));
            string reason = gift.IsClaimedByMe ? "You have already claimed this gift." : (!gift.CanClaimByMe ? "Only members who were already in the alliance (or targeted by the King's Gift) when it was created can claim it." : "Claim this alliance gift.");

            var capturedId = gift.Id;
            var claimBtn = new Button
            {
                Text = btnText,
                CustomMinimumSize = new Vector2(120, 36),
                Disabled = !canClaim,
                TooltipText = reason
            };
            // The handler only sends the claim; the refreshed data updates the gift's state.
            claimBtn.Pressed += async () =>
            {
                claimBtn.Disabled = true;
                var res = await NetworkClient.Instance.ClaimOneAllianceGiftAsync(capturedId);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            rowHBox.AddChild(claimBtn);

            _bodyVBox.AddChild(itemCard);
        }
    }
}
