/*
 * Builds the Rallies and Quests views of the alliance hub by appending Godot controls to _bodyVBox
 * from the cached _ralliesData and _questsData plus the alliance detail. Every read of the cache
 * has a fallback, so both views still render, with defaults, when that data is null. Each button
 * calls a NetworkClient async method, shows the response message through SetStatus, and replaces
 * the matching cache when the response carries an Overview. It then awaits
 * RefreshAllAndRebuildAsync, so the view is rebuilt rather than edited in place.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Appends three parts in order: a header card with breach progress and the start-rally
    /// controls, one card per active rally, and up to eight recent rally reports.
    /// </summary>
    private void BuildRalliesView(AllianceDetailDto detail)
    {
        // With no membership record, rank falls back to Squire and roles to None; these feed only
        // the local permission check and the deny-reason tooltip.
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        var data = _ralliesData;
        int breachProgress = data?.BreachProgress ?? 0;
        // The defaults of 3 concurrent rallies and 5 lords per rally are used only while no
        // rallies data has arrived; server values replace them otherwise.
        int maxConcurrent = data?.MaxConcurrentRallies ?? 3;
        int capPerRally = data?.MaxParticipantsPerRally ?? 5;
        // Either source is enough: the server flag or the local permission table can each grant
        // the right to start, so a true from one is never overridden by the other.
        bool canStart = data?.CanStartRally == true || AlliancePermissions.Can(rank, roles, AllianceAction.StartRally);

        // Breach Progress header
        var rallyHeaderCard = CreateStyledRowCard();
        var rallyHeaderVBox = new VBoxContainer();
        rallyHeaderVBox.AddThemeConstantOverride("separation", 6);
        rallyHeaderCard.AddChild(rallyHeaderVBox);

        var breachLabel = new Label
        {
            Text = $"⚔️ Alliance Rallies & Dark Realm Bastions  ·  🌌 Breach Progress: {breachProgress}  ·  👥 Rally Cap: {capPerRally} Lords",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Dark Realm Breach — coming in a future update",
        };
        breachLabel.AddThemeFontSizeOverride("font_size", 14);
        breachLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        rallyHeaderVBox.AddChild(breachLabel);

        var guideLabel = new Label
        {
            Text = "💡 Dark Realm Bastions (Ring 4, Lv.1–5, Void Aura Tier 2, requires Alliance Lv.8) can only be assaulted by an Alliance Rally! Clearing a Bastion grants Aether, Muster Writs, an Alliance Gift Chest, and +10 Breach Progress.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        guideLabel.AddThemeFontSizeOverride("font_size", 11);
        guideLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.95f));
        rallyHeaderVBox.AddChild(guideLabel);

        // Start Rally Selection Row
        var startRow = new HBoxContainer();
        startRow.AddThemeConstantOverride("separation", 8);
        rallyHeaderVBox.AddChild(startRow);

        var targetLbl = new Label { Text = "Target:", VerticalAlignment = VerticalAlignment.Center };
        startRow.AddChild(targetLbl);

        var targetOpt = new OptionButton
        {
            CustomMinimumSize = new Vector2(280, 34),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = "Select an active Monster Camp or Dark Realm Bastion on the world map."
        };
        // Options are added in the same order as this list, so an OptionButton index equals an
        // index into targets, and the Start handler depends on that match.
        var targets = data?.AvailableTargets ?? new List<AllianceRallyTargetOptionDto>();
        foreach (var t in targets)
        {
            string icon = t.IsBastion ? "🌌 [BASTION]" : "⛺";
            // Targets above the alliance level stay listed and selectable; they only get a suffix.
            // For example, a target needing level 8 in a level 6 alliance shows " [Req Alliance
            // Lv.8]".
            string reqSuffix = t.RequiredAllianceLevel > detail.Summary.Level ? $" [Req Alliance Lv.{t.RequiredAllianceLevel}]" : "";
            targetOpt.AddItem($"{icon} Lv.{t.Level} {t.DisplayName} ({t.WorldX},{t.WorldY}) · Rec Power {t.RecommendedPower:N0}{reqSuffix}");
        }
        startRow.AddChild(targetOpt);

        var prepOpt = new OptionButton
        {
            CustomMinimumSize = new Vector2(115, 34),
            TooltipText = "Choose rally preparation window before departure (5, 10, 15, or 30 minutes)."
        };
        // The item order here matches prepOpt's indices; the Start handler maps Selected back to
        // minutes through this array, so both must change together.
        int[] prepValues = { 5, 10, 15, 30 };
        foreach (var p in prepValues) prepOpt.AddItem($"{p}m Prep");
        startRow.AddChild(prepOpt);

        int currentRallies = data?.ActiveRallies?.Count ?? 0;
        // Start is enabled only with permission, at least one target, and a free slot. For
        // example, 3 active rallies with a cap of 3 disables it even for a permitted member.
        bool canStartNow = canStart && targets.Count > 0 && currentRallies < maxConcurrent;
        // Precedence follows the order of the checks: the permission deny reason comes first, then
        // the concurrency cap, then the lack of targets. When none applies, the same field holds
        // the normal help text.
        string disabledTooltip = !canStart
            ? Kingdom.Shared.Alliances.AlliancePermissions.DenyReason(rank, roles, AllianceAction.StartRally)
            : currentRallies >= maxConcurrent
                ? $"Maximum concurrent alliance rallies ({maxConcurrent}) reached."
                : targets.Count == 0
                    ? "No active camps or bastions found on the world map."
                    : "Start an Alliance Rally with your available combat garrison and post a join card to Alliance Chat.";

        var startBtn = new Button
        {
            Text = "⚔️ Start Rally",
            CustomMinimumSize = new Vector2(135, 34),
            Disabled = !canStartNow,
            TooltipText = disabledTooltip
        };
        startBtn.Pressed += async () =>
        {
            // The button is disabled when there are no targets; this guard also keeps the clamp
            // below from getting an upper bound of -1.
            if (targets.Count == 0) return;
            // Selected is -1 when nothing is chosen, so the clamp maps it to the first target
            // instead of indexing out of range; the prep index is clamped the same way.
            var target = targets[Math.Clamp(targetOpt.Selected, 0, targets.Count - 1)];
            int prep = prepValues[Math.Clamp(prepOpt.Selected, 0, prepValues.Length - 1)];
            // The server response decides the outcome; the button state computed at build time is
            // not rechecked here.
            var response = await NetworkClient.Instance.StartAllianceRallyAsync(target.NodeId, prep);
            SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
            // The cache is replaced only when an overview comes back, so a failed call without one
            // keeps the previous data for the rebuild.
            if (response.Overview != null) _ralliesData = response.Overview;
            await RefreshAllAndRebuildAsync();
        };
        startRow.AddChild(startBtn);

        // The header card is added to the body only after all its children exist, which keeps it
        // above the active-rally list that follows.
        _bodyVBox.AddChild(rallyHeaderCard);

        // Active Rallies List
        var activeRallies = data?.ActiveRallies ?? new List<AllianceRallyDto>();
        // The count is shown against the same maxConcurrent that gates the Start button, for
        // example "(2 / 3)".
        var activeLbl = new Label
        {
            Text = $"🔥 Active Alliance Rallies ({activeRallies.Count} / {maxConcurrent})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        activeLbl.AddThemeFontSizeOverride("font_size", 13);
        activeLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        _bodyVBox.AddChild(activeLbl);

        if (activeRallies.Count == 0)
        {
            var emptyLbl = new Label
            {
                Text = "No active rallies right now. Knights, Bannerets, Marshals, and the King can start a rally above!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            emptyLbl.AddThemeFontSizeOverride("font_size", 12);
            emptyLbl.AddThemeColorOverride("font_color", new Color(0.68f, 0.74f, 0.82f));
            _bodyVBox.AddChild(emptyLbl);
        }
        else
        {
            foreach (var r in activeRallies)
            {
                var card = CreateStyledRowCard();
                var vbox = new VBoxContainer();
                vbox.AddThemeConstantOverride("separation", 6);
                card.AddChild(vbox);

                var topRow = new HBoxContainer();
                topRow.AddThemeConstantOverride("separation", 10);
                vbox.AddChild(topRow);

                // Computed from the client clock when the view is built, and floored at zero so a
                // passed launch time shows 0 rather than a negative value; it does not count down
                // until the next rebuild.
                int secsToLaunch = Math.Max(0, (int)(r.LaunchesUtc - DateTime.UtcNow).TotalSeconds);
                var titleLbl = new Label
                {
                    Text = $"⚔️ Rally #{r.Id}: Lv.{r.TargetLevel} {r.TargetName} ({r.TargetType})  ·  Leader: {r.LeaderDisplayName}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                titleLbl.AddThemeFontSizeOverride("font_size", 13);
                titleLbl.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.48f));
                topRow.AddChild(titleLbl);

                // Action buttons
                int capturedRallyId = r.Id;
                // Which of Join, Leave, Launch and Cancel appear depends only on the flags in the
                // rally record; no local permission check is made for these actions.
                if (r.CanJoin)
                {
                    var joinBtn = new Button
                    {
                        Text = "🛡️ Join Rally",
                        CustomMinimumSize = new Vector2(120, 34),
                        TooltipText = "Commit your available combat troops to join this rally."
                    };
                    joinBtn.Pressed += async () =>
                    {
                        var response = await NetworkClient.Instance.JoinAllianceRallyAsync(capturedRallyId);
                        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                        if (response.Overview != null) _ralliesData = response.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    topRow.AddChild(joinBtn);
                }

                if (r.CanLeave)
                {
                    var leaveBtn = new Button
                    {
                        Text = "↩️ Leave",
                        CustomMinimumSize = new Vector2(95, 34),
                        TooltipText = "Withdraw your troops before the rally departs."
                    };
                    leaveBtn.Pressed += async () =>
                    {
                        var response = await NetworkClient.Instance.LeaveAllianceRallyAsync(capturedRallyId);
                        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                        if (response.Overview != null) _ralliesData = response.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    topRow.AddChild(leaveBtn);
                }

                if (r.CanLaunchNow)
                {
                    var launchBtn = new Button
                    {
                        Text = "🚀 Launch Now",
                        CustomMinimumSize = new Vector2(125, 34),
                        TooltipText = "Launch and resolve the rally assault immediately."
                    };
                    launchBtn.Pressed += async () =>
                    {
                        var response = await NetworkClient.Instance.LaunchAllianceRallyNowAsync(capturedRallyId);
                        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                        if (response.Overview != null) _ralliesData = response.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    topRow.AddChild(launchBtn);
                }

                if (r.CanCancel)
                {
                    var cancelBtn = new Button
                    {
                        Text = "✖ Cancel",
                        CustomMinimumSize = new Vector2(95, 34),
                        TooltipText = "Cancel this rally and return all committed troops to participants."
                    };
                    cancelBtn.Pressed += async () =>
                    {
                        var response = await NetworkClient.Instance.CancelAllianceRallyAsync(capturedRallyId);
                        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                        if (response.Overview != null) _ralliesData = response.Overview;
                        await RefreshAllAndRebuildAsync();
                    };
                    topRow.AddChild(cancelBtn);
                }

                var statsLbl = new Label
                {
                    Text = $"Slots: {r.CurrentSlots}/{r.MaxSlots}  ·  Total Troops: {r.TotalTroops:N0}  ·  Combined Power: {r.TotalPower:N0}  ·  Departs in: {FormatSecondsShort(secsToLaunch)}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                statsLbl.AddThemeFontSizeOverride("font_size", 11);
                statsLbl.AddThemeColorOverride("font_color", new Color(0.76f, 0.86f, 0.96f));
                vbox.AddChild(statsLbl);

                // The leader gets a crown and every other member a shield; an empty member list
                // leaves just "Participants: ".
                string participants = string.Join(" · ", r.Members.Select(m => $"{(m.IsLeader ? "👑" : "🛡️")} {m.DisplayName} ({m.TroopCount:N0} troops)"));
                var membersLbl = new Label
                {
                    Text = "Participants: " + participants,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                membersLbl.AddThemeFontSizeOverride("font_size", 11);
                membersLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.92f, 0.84f));
                vbox.AddChild(membersLbl);

                _bodyVBox.AddChild(card);
            }
        }

        // Recent Rally Reports
        var recent = data?.RecentRallies ?? new List<AllianceRallyDto>();
        // The reports heading and cards appear only when at least one recent rally exists;
        // otherwise nothing is added.
        if (recent.Count > 0)
        {
            var histLbl = new Label
            {
                Text = "📜 Recent Rally Reports"
            };
            histLbl.AddThemeFontSizeOverride("font_size", 13);
            histLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f));
            _bodyVBox.AddChild(histLbl);

            // At most the first eight reports are shown, in the order the list provides.
            foreach (var r in recent.Take(8))
            {
                var card = CreateStyledRowCard();
                var lbl = new Label
                {
                    Text = $"[#{r.Id}] Lv.{r.TargetLevel} {r.TargetName} (Led by {r.LeaderDisplayName}, {r.TotalTroops:N0} troops) — {r.ResultSummary ?? r.Status.ToString()}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                lbl.AddThemeFontSizeOverride("font_size", 11);
                // Only won rallies are tinted green; every other status uses the reddish
                // colour.
                lbl.AddThemeColorOverride("font_color", r.Status == AllianceRallyStatus.Won ? new Color(0.75f, 0.96f, 0.78f) : new Color(0.9f, 0.76f, 0.76f));
                card.AddChild(lbl);
                _bodyVBox.AddChild(card);
            }
        }
    }

    /// <summary>
    /// Appends a header with honor and funds, then a daily section and a weekly section, each built
    /// by the local RenderQuestList.
    /// </summary>
    private void BuildQuestsView(AllianceDetailDto detail)
    {
        var quests = _questsData;
        // Honor comes first from the quest data, then from the membership record, then falls back
        // to 0.
        long personalHonor = quests?.MyPersonalHonor ?? detail.Me?.PersonalHonor ?? 0;
        // Funds come from the quest data when it exists; otherwise the value in the alliance
        // detail is used.
        long allianceFunds = quests?.AllianceFunds ?? detail.AllianceFunds;

        var headerCard = CreateStyledRowCard();
        var headerLbl = new Label
        {
            Text = $"📜 Alliance Quests  ·  🎖️ My Personal Honor: {personalHonor:N0}  ·  🏛️ Alliance Funds: {allianceFunds:N0}" +
                   $"\nComplete Daily ({quests?.DayKey ?? "Today"}) and Weekly ({quests?.WeekKey ?? "This Week"}) objectives to earn Personal Honor, Alliance XP, and Alliance Funds!",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        headerLbl.AddThemeFontSizeOverride("font_size", 12);
        headerLbl.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.48f));
        headerCard.AddChild(headerLbl);
        _bodyVBox.AddChild(headerCard);

        // Adds a section heading and then one card per quest to _bodyVBox; an empty list still
        // shows the heading with no cards under it.
        void RenderQuestList(string sectionTitle, List<AllianceQuestItemDto> list)
        {
            var secLbl = new Label { Text = sectionTitle };
            secLbl.AddThemeFontSizeOverride("font_size", 14);
            secLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
            _bodyVBox.AddChild(secLbl);

            foreach (var q in list)
            {
                var card = CreateStyledRowCard();
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 10);
                card.AddChild(row);

                var textCol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                textCol.AddThemeConstantOverride("separation", 3);
                row.AddChild(textCol);

                // The title shows the raw counts without clamping, so overshooting progress such
                // as 12 / 10 appears as it is, even though the bar below is clamped.
                var titleLbl = new Label
                {
                    Text = $"🎯 {q.Title}  ({q.CurrentCount} / {q.TargetCount})",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                titleLbl.AddThemeFontSizeOverride("font_size", 13);
                textCol.AddChild(titleLbl);

                var descLbl = new Label
                {
                    Text = $"{q.Description}  ·  Rewards: +{q.RewardHonor:N0} Honor, +{q.RewardAllianceXp:N0} Alliance XP, +{q.RewardAllianceFunds:N0} Funds",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                descLbl.AddThemeFontSizeOverride("font_size", 11);
                descLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.95f));
                textCol.AddChild(descLbl);

                // MaxValue is at least 1, so a TargetCount of 0 still gives the bar a non-empty
                // range. Value is clamped to that range: 12 of 10 shows a full bar, and a negative
                // count shows an empty one.
                var progBar = new ProgressBar
                {
                    MinValue = 0,
                    MaxValue = Math.Max(1, q.TargetCount),
                    Value = Math.Clamp(q.CurrentCount, 0, Math.Max(1, q.TargetCount)),
                    CustomMinimumSize = new Vector2(200, 14),
                    ShowPercentage = false
                };
                textCol.AddChild(progBar);

                // Each claim handler sends this quest's id, so a button always acts on the card it
                // sits in.
                string capturedQuestId = q.Id;
                // A reward can be claimed only when the server allows it and it has not been
                // claimed yet; an already claimed quest stays disabled even if CanClaim is true.
                bool claimable = q.CanClaim && !q.IsClaimed;
                // The text has three states: already claimed, ready to claim, or showing progress
                // such as "⏳ 7/10".
                string btnText = q.IsClaimed ? "✅ Claimed" : (claimable ? "🎁 Claim Reward" : $"⏳ {q.CurrentCount}/{q.TargetCount}");
                // The pending tooltip gives the remaining count as target minus current. For
                // example, 7 of 10 gives "Complete 3 more".
                string btnTooltip = q.IsClaimed ? $"You have already claimed this quest reward for the current period." : (claimable ? $"Claim +{q.RewardHonor:N0} Honor, +{q.RewardAllianceXp:N0} Alliance XP, and +{q.RewardAllianceFunds:N0} Alliance Funds." : $"Complete {q.TargetCount - q.CurrentCount} more to unlock this reward.");

                var claimBtn = new Button
                {
                    Text = btnText,
                    CustomMinimumSize = new Vector2(140, 36),
                    Disabled = !claimable,
                    TooltipText = btnTooltip
                };
                claimBtn.Pressed += async () =>
                {
                    // The button is disabled before the await, so a second press during the
                    // request cannot send a duplicate claim.
                    claimBtn.Disabled = true;
                    var response = await NetworkClient.Instance.ClaimAllianceQuestAsync(capturedQuestId);
                    SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                    // Only the quest cache is updated from this response; the rallies data is left
                    // unchanged.
                    if (response.Overview != null) _questsData = response.Overview;
                    await RefreshAllAndRebuildAsync();
                };
                row.AddChild(claimBtn);

                _bodyVBox.AddChild(card);
            }
        }

        // Daily quests are rendered before weekly ones, and a null list in either section becomes
        // an empty one, leaving only its heading.
        RenderQuestList($"☀️ Daily Alliance Quests (Resets 00:00 UTC)", quests?.DailyQuests ?? new List<AllianceQuestItemDto>());
        RenderQuestList($"📅 Weekly Alliance Quests (Resets Monday 00:00 UTC)", quests?.WeeklyQuests ?? new List<AllianceQuestItemDto>());
    }
}
