/*
 * Builds two views of the sidebar alliance hub, the pending-invitations inbox and the alliance
 * overview tab, and maps threat tiers to colors. Both builders append Godot controls to the shared
 * _bodyVBox and read data already cached in fields such as _myInvites, _diplomacyData,
 * _ralliesData and _notices; they make no network calls while building. Some buttons call
 * NetworkClient and report the result through SetStatus, while others only change _activeTab.
 * Every button handler ends by awaiting RefreshAllAndRebuildAsync. GetThreatTierColor is static
 * and uses no panel state, so it can be called from anywhere.
 */
using System;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

/// <summary>
/// Sidebar Alliance Hub.
/// </summary>
public partial class AllianceHubPanel : PanelContainer
{
    // ── Invites & Applications Inbox Manager ──
    private void BuildMyInvitesAndAppsView()
    {
        // The header is added before the empty check, so it appears even when there are no
        // invitations.
        var header = new Label
        {
            Text = "✉️ Pending Alliance Invitations",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        header.AddThemeFontSizeOverride("font_size", 14);
        header.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1));
        // The null-forgiving operator only silences the compiler, so _bodyVBox must already be
        // assigned or this throws a NullReferenceException.
        _bodyVBox!.AddChild(header);

        // With no invitations, a single placeholder line is shown and the method returns without
        // building any cards.
        if (_myInvites.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "You have no pending alliance invitations." });
            return;
        }

        foreach (var inv in _myInvites!)
        {
            var card = CreateStyledRowCard();
            var hBox = new HBoxContainer();
            hBox.AddThemeConstantOverride("separation", 10);
            card.AddChild(hBox);

            // The expiry is converted from UTC to the player's local time and formatted as month,
            // day, hour and minute, for example "Mar 04 18:30".
            var info = new Label
            {
                Text = $"[{inv.AllianceTag}] {inv.AllianceName} — Invited by {inv.InviterDisplayName} · Expires {inv.ExpiresUtc.ToLocalTime():MMM dd HH:mm}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            hBox.AddChild(info);

            // The handlers capture only the invitation id, so each pair of buttons acts on its own
            // row's invitation.
            int capturedId = inv.Id;

            var accBtn = new Button { Text = "✅ Accept" };
            accBtn.CustomMinimumSize = new Vector2(96, 38);
            accBtn.TooltipText = $"Accept invitation and join [{inv.AllianceTag}] {inv.AllianceName}.";
            accBtn.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.RespondInviteAsync(capturedId, true);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                // Only a successful accept moves the player to the Overview tab, so they land on
                // the alliance they just joined. A failed accept leaves the current tab unchanged.
                if (res.Success) _activeTab = "Overview";
                // The refresh runs on both success and failure, so a failed or expired invitation
                // still causes the list to be rebuilt.
                await RefreshAllAndRebuildAsync();
            };
            hBox.AddChild(accBtn);

            var decBtn = new Button { Text = "✖ Decline" };
            decBtn.CustomMinimumSize = new Vector2(96, 38);
            decBtn.TooltipText = "Decline this invitation.";
            decBtn.Pressed += async () =>
            {
                // Declining never changes the tab, so the player stays on the inbox and sees the
                // shortened list.
                var res = await NetworkClient.Instance.RespondInviteAsync(capturedId, false);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            hBox.AddChild(decBtn);

            _bodyVBox.AddChild(card);
        }
    }

    // ── Alliance Overview Tab View ──
    private void BuildOverviewView(AllianceDetailDto detail)
    {
        // Name, tag, level, member counts, power and emblem come from the summary, while XP,
        // funds, membership and perks come from the detail object itself.
        var a = detail.Summary;

        // Ensure high contrast colors are calculated for overview banner badge
        ParseEmblemJson(a.EmblemJson);

        // Active war banner
        if (_diplomacyData?.ActiveWar != null)
        {
            // The war card is shown only when diplomacy data has been loaded and contains an
            // active war. A null _diplomacyData skips it without error.
            var war = _diplomacyData.ActiveWar;
            var warCard = CreateStyledRowCard();
            var warH = new HBoxContainer();
            warH.AddThemeConstantOverride("separation", 10);
            warCard.AddChild(warH);

            // Only the Preparing status gets the prep label, and every other status is shown as an
            // active war. Both labels use the same seconds-remaining value.
            string phaseStr = war.Status == AllianceWarStatus.Preparing
                ? $"⏳ Prep Phase ({FormatSecondsShort(war.SecondsRemainingInPhase)} left)"
                : $"🔥 ACTIVE WAR ({FormatSecondsShort(war.SecondsRemainingInPhase)} left)";

            var warLbl = new Label
            {
                Text = $"⚔️ ALLIANCE WAR: [{war.AttackerTag}] {war.AttackerScore:N0} pts  vs  [{war.DefenderTag}] {war.DefenderScore:N0} pts  ·  {phaseStr}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            warLbl.AddThemeFontSizeOverride("font_size", 13);
            warLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.58f, 0.42f, 1));
            warH.AddChild(warLbl);

            var warBtn = new Button { Text = "🕊️ War Board" };
            warBtn.CustomMinimumSize = new Vector2(115, 32);
            warBtn.TooltipText = "Open Diplomacy & War to view war scores or propose a ceasefire.";
            // This button makes no network call. It only switches to the Diplomacy tab and
            // rebuilds.
            warBtn.Pressed += async () =>
            {
                _activeTab = "Diplomacy";
                await RefreshAllAndRebuildAsync();
            };
            warH.AddChild(warBtn);

            _bodyVBox!.AddChild(warCard);
        }

        // Premium stat banner card
        var bannerCard = CreateStyledRowCard();
        var hBox = new HBoxContainer();
        hBox.AddThemeConstantOverride("separation", 14);
        bannerCard.AddChild(hBox);

        // NATIVE EMBLEM BADGE SHIELD (Banner Left)
        hBox.AddChild(CreateEmblemBadgeFromJson(a.EmblemJson, size: 64));

        var textVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        textVBox.AddThemeConstantOverride("separation", 4);
        hBox.AddChild(textVBox);

        // Line 1: Size minimal (16px), Gold color, Tag first
        var nameLbl = new Label
        {
            Text = $"[{a.Tag}] {a.Name}  —  Level {a.Level} Alliance",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        nameLbl.AddThemeFontSizeOverride("font_size", 16);
        nameLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.90f, 0.45f, 1.0f));
        textVBox.AddChild(nameLbl);

        // With no membership record the rank falls back to Squire and the roles to None, so the
        // stats line still renders.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;
        string myRankName = AllianceDisplayNames.GetRankName(myRank);
        // When the player has no roles, the roles segment is an empty string and nothing is
        // appended after the rank name.
        string rolesStr = myRoles != AllianceRole.None ? $" · Roles: {FormatRolesList(myRoles)}" : "";

        // If rally data has not been loaded, breach progress is shown as 0.
        int breachProgressVal = _ralliesData?.BreachProgress ?? 0;

        var statsLbl = new Label
        {
            Text = $"👑 King: {a.KingDisplayName}  ·  👥 Members: {a.MemberCount}/{a.MemberCap}  ·  ⚡ Total Power: {GameLoopManager.FormatMetric(a.TotalPower)}\n" +
                   $"✨ XP: {detail.CurrentXp:N0} / {detail.NextLevelXp:N0}  ·  🏛️ Funds: {detail.AllianceFunds:N0}  ·  🌌 Breach Progress: {breachProgressVal}  ·  🎖️ Your Rank: {myRankName}{rolesStr} (Honor: {detail.Me?.PersonalHonor ?? 0:N0})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        // Godot labels ignore the mouse by default, so the tooltip would never appear. Pass lets
        // the label receive hover events and still hand them on to its parents.
        statsLbl.MouseFilter = Control.MouseFilterEnum.Pass;
        statsLbl.TooltipText = "Dark Realm Breach — coming in a future update";
        statsLbl.AddThemeFontSizeOverride("font_size", 12);
        textVBox.AddChild(statsLbl);

        // Description / Slogan
        if (!string.IsNullOrWhiteSpace(a.Description))
        {
            var slogLbl = new Label
            {
                Text = $"📜 \"{a.Description}\"",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            slogLbl.AddThemeFontSizeOverride("font_size", 12);
            slogLbl.AddThemeColorOverride("font_color", new Color(0.80f, 0.88f, 0.96f, 1));
            textVBox.AddChild(slogLbl);
        }

        // Progress to next level + actions
        var nextSpec = a.Level < AllianceLevelTable.MaxLevel ? AllianceLevelTable.GetLevel(a.Level + 1) : AllianceLevelTable.GetLevel(AllianceLevelTable.MaxLevel);
        string perkTooltip = a.Level < AllianceLevelTable.MaxLevel
            ? $"Next Perk (Level {nextSpec.Level} — {nextSpec.PerkTitle} at {nextSpec.CumulativeXpRequired:N0} XP):\n{nextSpec.PerkDescription}"
            : $"Maximum Alliance Level (10) reached! {nextSpec.PerkTitle}: {nextSpec.PerkDescription}";

        var progHBox = new HBoxContainer();
        progHBox.AddThemeConstantOverride("separation", 10);
        textVBox.AddChild(progHBox);

        var xpBar = new ProgressBar();
        xpBar.MinValue = 0;
        // Raising the maximum to at least 1 keeps the bar's range valid when NextLevelXp is 0 or
        // negative. The value is clamped into that range, so 1500 XP against a 1000 target shows a
        // full bar, and negative XP shows an empty one.
        xpBar.MaxValue = Math.Max(1, detail.NextLevelXp);
        xpBar.Value = Math.Clamp(detail.CurrentXp, 0, Math.Max(1, detail.NextLevelXp));
        xpBar.CustomMinimumSize = new Vector2(240, 22);
        xpBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        xpBar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        xpBar.TooltipText = perkTooltip;
        progHBox.AddChild(xpBar);

        // Quick Actions inside banner
        var donHonorBtn = new Button { Text = "💎 Donate (XP & Honor)" };
        donHonorBtn.CustomMinimumSize = new Vector2(150, 32);
        donHonorBtn.TooltipText = "Donate resources or Gems to earn Personal Honor, Alliance XP, and Alliance Funds.";
        // Donating is not handled in this view; the button only opens the Treasury tab.
        donHonorBtn.Pressed += async () =>
        {
            _activeTab = "Treasury";
            await RefreshAllAndRebuildAsync();
        };
        progHBox.AddChild(donHonorBtn);

        var storehouseBtn = new Button { Text = "🏦 Storehouse" };
        storehouseBtn.CustomMinimumSize = new Vector2(115, 32);
        // The tooltip depends on whether the alliance is at level 3 or higher, but the click
        // always opens Treasury whatever the level.
        storehouseBtn.TooltipText = a.Level >= 3
            ? "Open the Alliance Storehouse to deposit or distribute resources."
            : "Alliance Storehouse unlocks at Alliance Level 3 (click to view Treasury & Donations).";
        storehouseBtn.Pressed += async () =>
        {
            _activeTab = "Treasury";
            await RefreshAllAndRebuildAsync();
        };
        progHBox.AddChild(storehouseBtn);

        int pendingHelps = detail.Me?.PendingHelpsCount ?? 0;
        // The pending count is added to the label only when it is above zero; otherwise the plain
        // label is used.
        var helpBtn = new Button { Text = pendingHelps > 0 ? $"🤝 Help ({pendingHelps})" : "🤝 Help" };
        helpBtn.CustomMinimumSize = new Vector2(110, 32);
        helpBtn.TooltipText = "Speed up your allies' building, training, research, and repair timers (+10 Honor per help, up to 300/day).";
        helpBtn.Pressed += async () =>
        {
            _activeTab = "Help";
            await RefreshAllAndRebuildAsync();
        };
        progHBox.AddChild(helpBtn);

        // The banner is added after the war card, so an active war always appears above the
        // alliance stats.
        _bodyVBox!.AddChild(bannerCard);

        // Dark Realm Threat meter preview
        BuildDarkRealmThreatMeterCard(detail);

        // Pending Crown Transfer Card
        if (detail.PendingCrownTargetPlayerId != null && detail.PendingCrownTargetPlayerId > 0)
        {
            // The crown card is built only when the detail names a positive target player id.
            var crCard = CreateStyledRowCard();
            var crH = new HBoxContainer();
            crH.AddThemeConstantOverride("separation", 10);
            crCard.AddChild(crH);

            // Only the targeted player gets Accept and Decline buttons. Everyone else sees an
            // informational line with the member id and the expiry. If the expiry is null, that
            // part interpolates as empty text.
            bool amTarget = detail.PendingCrownTargetPlayerId == NetworkClient.Instance.PlayerId;
            var crLbl = new Label
            {
                Text = amTarget
                    ? "👑 The King has offered to transfer the Alliance Crown to you! Accept within 24h to become King."
                    : $"👑 Crown transfer offered to Member #{detail.PendingCrownTargetPlayerId} (Expires {detail.PendingCrownExpiresUtc?.ToLocalTime():MMM dd HH:mm}).",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            crLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.35f, 1));
            crH.AddChild(crLbl);

            if (amTarget)
            {
                var accBtn = new Button { Text = "👑 Accept Crown" };
                accBtn.CustomMinimumSize = new Vector2(130, 38);
                accBtn.Pressed += async () =>
                {
                    // The call passes only the accept or decline flag and no transfer id, so it
                    // answers whatever transfer the server has pending for this player.
                    var res = await NetworkClient.Instance.RespondCrownTransferAsync(true);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                crH.AddChild(accBtn);

                var decBtn = new Button { Text = "Decline" };
                decBtn.CustomMinimumSize = new Vector2(90, 38);
                decBtn.Pressed += async () =>
                {
                    var res = await NetworkClient.Instance.RespondCrownTransferAsync(false);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                crH.AddChild(decBtn);
            }
            // The card is appended in both cases, but it has buttons only for the target.
            _bodyVBox.AddChild(crCard);
        }

        // Pinned Notices snapshot (Top 3)
        var pinned = detail.PinnedNotices != null && detail.PinnedNotices.Count > 0
            ? detail.PinnedNotices
            : _notices.Where(n => n.IsPinned).Take(3).ToList();

        // Server-supplied pinned notices take precedence. Only when the detail has none does the
        // list fall back to the first three pinned notices in the cached _notices. The header
        // shows the resulting count against three.
        var pinnedHeader = new Label
        {
            Text = $"📌 Pinned Notices ({pinned.Count}/3)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        pinnedHeader.AddThemeFontSizeOverride("font_size", 14);
        pinnedHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1));
        _bodyVBox.AddChild(pinnedHeader);

        if (pinned.Count == 0)
        {
            var placeholder = new Label { Text = "No pinned notices right now. Visit the Notice Board tab to post or view announcements." };
            placeholder.AddThemeFontSizeOverride("font_size", 12);
            placeholder.AddThemeColorOverride("font_color", new Color(0.70f, 0.76f, 0.84f, 1));
            _bodyVBox.AddChild(placeholder);
        }
        else
        {
            foreach (var notice in pinned)
            {
                // The detail is passed along with each notice, so the card builder can use the
                // alliance's state.
                _bodyVBox.AddChild(BuildNoticeCard(notice, detail));
            }
        }

        // Alliance Level Perks list
        if (detail.Perks != null && detail.Perks.Count > 0)
        {
            var perksHeader = new Label { Text = "🌟 Alliance Level Perks" };
            perksHeader.AddThemeFontSizeOverride("font_size", 14);
            perksHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1));
            _bodyVBox.AddChild(perksHeader);

            // With two columns, perk labels fill left to right and then wrap to a new row. An odd
            // number of perks leaves the last row half empty.
            var grid = new GridContainer { Columns = 2 };
            grid.AddThemeConstantOverride("h_separation", 10);
            grid.AddThemeConstantOverride("v_separation", 6);
            _bodyVBox.AddChild(grid);

            foreach (var perk in detail.Perks)
            {
                var pLbl = new Label
                {
                    Text = $"{(perk.IsUnlocked ? "✅" : "🔒")} Lv.{perk.Level} {perk.Title}: {perk.Description}",
                    CustomMinimumSize = new Vector2(380, 26),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                pLbl.AddThemeFontSizeOverride("font_size", 11);
                // Unlocked perks are drawn in green and locked ones in muted grey, matching the
                // check or lock marker in the text.
                pLbl.AddThemeColorOverride("font_color", perk.IsUnlocked ? new Color(0.75f, 0.95f, 0.78f, 1) : new Color(0.58f, 0.62f, 0.68f, 1));
                grid.AddChild(pLbl);
            }
        }
    }

    // ── Threat Tier Color mapper ──
    public static Color GetThreatTierColor(ThreatTier tier)
    {
        // Each named tier has its own color, from grey-blue for Unnoticed through to red for
        // GazeOfTheBlackStar. Any other value falls back to the same muted grey-blue used for
        // placeholder text.
        return tier switch
        {
            ThreatTier.Unnoticed => new Color(0.60f, 0.68f, 0.78f, 1.0f),
            ThreatTier.Watched => new Color(0.35f, 0.78f, 0.96f, 1.0f),
            ThreatTier.Stirring => new Color(0.96f, 0.78f, 0.25f, 1.0f),
            ThreatTier.Hunted => new Color(0.98f, 0.50f, 0.22f, 1.0f),
            ThreatTier.GazeOfTheBlackStar => new Color(0.96f, 0.28f, 0.32f, 1.0f),
            _ => new Color(0.70f, 0.76f, 0.84f, 1.0f)
        };
    }
}
