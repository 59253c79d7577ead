/*
 * Builds two sub-views of the alliance hub panel by appending Godot controls to _bodyVBox: a
 * contributor rankings view drawn from the cached _rankingsData, and a custom-titles view drawn
 * from _titlesData and _members. Both builders only append, so whatever clears _bodyVBox has to
 * run before them. The titles view wires a save button that calls the network client, keeps any
 * titles overview returned in _titlesData, and then refreshes and rebuilds the whole panel.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    private void BuildRankingsSubView(AllianceDetailDto detail)
    {
        var rankings = _rankingsData;
        // A null rankings object shows only a loading line and returns, so none of the sections
        // below appear until the data arrives.
        if (rankings == null)
        {
            _bodyVBox.AddChild(new Label { Text = "Loading contributor rankings..." });
            return;
        }

        // The flag comes with the rankings data; this code only shows a notice and does not itself
        // stop any kick.
        if (rankings.IsLast24HoursOfMonth)
        {
            var protLabel = new Label
            {
                Text = "🔒 Month-End Fair-Play Protection is ACTIVE (Last 24h of UTC month): Marshals cannot kick members before monthly contributor rewards pay out!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            protLabel.AddThemeColorOverride("font_color", new Color(1f, 0.86f, 0.38f, 1f));
            _bodyVBox.AddChild(protLabel);
        }

        var descLabel = new Label
        {
            Text = "🏆 Monthly Top Contributor Payouts (Automatic at 00:00 UTC on the 1st): "
                + "Rank 1: +5,000 Honor & Grand Benefactor · "
                + "Rank 2–3: +2,500 Honor & Realm Benefactor · "
                + "Rank 4–10: +1,000 Honor",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        descLabel.AddThemeFontSizeOverride("font_size", 12);
        descLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.96f, 1f));
        _bodyVBox.AddChild(descLabel);

        var curHeader = new Label { Text = $"📅 Current Month Top Contributors ({rankings.CurrentMonthKey})" };
        curHeader.AddThemeFontSizeOverride("font_size", 14);
        curHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        _bodyVBox.AddChild(curHeader);

        // At most 15 entries are shown, in the order supplied. The printed rank comes from
        // RankPosition and not from the loop index, so ties or gaps appear exactly as sent. Score
        // uses N0 grouping, so 12345 prints as "12,345" under an English culture.
        var curTop = rankings.MonthlyContributionTop.Take(15);
        foreach (var entry in curTop)
        {
            var card = CreateStyledRowCard();
            // A null, empty or whitespace-only title adds nothing, which avoids empty brackets.
            string titleSuffix = !string.IsNullOrWhiteSpace(entry.Title) ? $" [{entry.Title}]" : "";
            var lbl = new Label
            {
                Text = $"#{entry.RankPosition}  {entry.DisplayName}{titleSuffix} ({AllianceDisplayNames.GetRankName(entry.Rank)})  —  Monthly Points: {entry.Score:N0}  ·  Warnings (30d): {entry.WarningsCount}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lbl.AddThemeFontSizeOverride("font_size", 12);
            card.AddChild(lbl);
            _bodyVBox.AddChild(card);
        }

        var hallHeader = new Label { Text = "🏛\uFE0F Hall of Fame (Past Monthly Winners)" };
        hallHeader.AddThemeFontSizeOverride("font_size", 14);
        hallHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        _bodyVBox.AddChild(hallHeader);

        // The Hall of Fame is the last section, so returning early here skips nothing else.
        if (rankings.LastMonthHallOfFame.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No monthly snapshots recorded yet." });
            return;
        }

        // At most 20 rows are shown, and they can span several months, so each one is tagged with
        // its own MonthKey.
        var hallTop = rankings.LastMonthHallOfFame.Take(20);
        foreach (var winner in hallTop)
        {
            var card = CreateStyledRowCard();
            string titleSuffix = !string.IsNullOrWhiteSpace(winner.RewardTitle) ? $" · Title: {winner.RewardTitle}" : "";
            var lbl = new Label
            {
                Text = $"[{winner.MonthKey}] #{winner.RankPosition} {winner.DisplayName} — {winner.MonthlyContribution:N0} pts (+{winner.RewardHonor:N0} Honor{titleSuffix})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lbl.AddThemeFontSizeOverride("font_size", 12);
            card.AddChild(lbl);
            _bodyVBox.AddChild(card);
        }
    }

    private void BuildTitlesSubView(AllianceDetailDto detail)
    {
        // Without member info the rank falls back to Squire with no roles.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRole = detail.Me?.Roles ?? AllianceRole.None;
        // Either source is enough. The server's CanGrantCustomTitle flag or the local
        // rank-and-role permission check can each enable granting.
        bool canGrantTitle = (_titlesData?.CanGrantCustomTitle ?? false) ||
                             AlliancePermissions.Can(myRank, myRole, AllianceAction.GrantCustomTitle);

        var titles = _titlesData?.Titles ?? new List<AllianceTitleDto>();

        // 1. Grant/Update Interface
        var grantCard = CreateStyledRowCard();
        var grantVb = new VBoxContainer();
        grantVb.AddThemeConstantOverride("separation", 6);
        grantCard.AddChild(grantVb);

        var grantHeader = new Label { Text = "👑 Custom Alliance Titles (Custom_1 to Custom_3): The King can bestow up to 3 custom titles (+2% gathering speed) on deserving members.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        grantHeader.AddThemeFontSizeOverride("font_size", 12);
        grantVb.AddChild(grantHeader);

        var grantRow = new HBoxContainer();
        grantRow.AddThemeConstantOverride("separation", 6);
        grantVb.AddChild(grantRow);

        var slotOpt = new OptionButton { CustomMinimumSize = new Vector2(110, 34) };
        // The dropdown item at index i stands for slotKeys[i], so the label "Slot 2" sends
        // "Custom_2".
        string[] slotKeys = { "Custom_1", "Custom_2", "Custom_3" };
        for (int i = 0; i < slotKeys.Length; i++)
        {
            slotOpt.AddItem($"Slot {i + 1}", i);
        }
        grantRow.AddChild(slotOpt);

        var titleEdit = new LineEdit
        {
            PlaceholderText = "Title name (e.g. Warden of the North)",
            MaxLength = 24,
            CustomMinimumSize = new Vector2(180, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        grantRow.AddChild(titleEdit);

        var holderOpt = new OptionButton
        {
            CustomMinimumSize = new Vector2(170, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // holderIds runs parallel to the holderOpt items. The selected index reads the player id
        // from this list, and the item id -1 is never used.
        var holderIds = new List<int>();
        foreach (var m in _members)
        {
            holderOpt.AddItem($"{m.DisplayName} ({AllianceDisplayNames.GetRankName(m.Rank)})", -1);
            holderIds.Add(m.PlayerId);
        }
        grantRow.AddChild(holderOpt);

        // Disabled when the player lacks permission or there are no members to pick. The tooltip
        // then shows the permission denial reason, even when the only cause is an empty member
        // list.
        var grantBtn = new Button
        {
            Text = "👑 Save Title",
            CustomMinimumSize = new Vector2(115, 34),
            Disabled = !canGrantTitle || holderIds.Count == 0,
            TooltipText = canGrantTitle
                ? "Assign or update the selected custom alliance title slot."
                : AlliancePermissions.DenyReason(myRank, myRole, AllianceAction.GrantCustomTitle)
        };
        grantBtn.Pressed += async () =>
        {
            // Selected is -1 when nothing is chosen, so this guard stops an out-of-range read of
            // holderIds.
            if (holderOpt.Selected < 0 || holderOpt.Selected >= holderIds.Count) return;
            // Clamping maps any stray index to a valid key. For example, -1 becomes Custom_1 and 5
            // becomes Custom_3.
            string selectedSlot = slotKeys[Math.Clamp(slotOpt.Selected, 0, slotKeys.Length - 1)];
            int pid = holderIds[holderOpt.Selected];
            // The text is trimmed before sending. MaxLength 24 limits only what can be typed, so
            // the trimmed name can be shorter.
            var res = await NetworkClient.Instance.GrantAllianceCustomTitleAsync(selectedSlot, titleEdit.Text.Trim(), pid);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            // The cached titles are replaced only when the response carries an overview. The panel
            // is rebuilt on success and on failure alike.
            if (res.TitlesOverview != null) _titlesData = res.TitlesOverview;
            await RefreshAllAndRebuildAsync();
        };
        grantRow.AddChild(grantBtn);

        _bodyVBox.AddChild(grantCard);

        // 2. Titles List
        foreach (var title in titles)
        {
            var card = CreateStyledRowCard();
            string prefix = title.IsAuto ? "🏆 [Auto]" : "👑 [Custom]";
            var lbl = new Label
            {
                Text = $"{prefix} {title.TitleName} ({title.TitleKey})  —  Holder: {(title.HolderPlayerId.HasValue ? title.HolderDisplayName : "Unassigned")}  ({title.BuffDescription})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lbl.AddThemeFontSizeOverride("font_size", 13);
            card.AddChild(lbl);
            _bodyVBox.AddChild(card);
        }
    }
}
