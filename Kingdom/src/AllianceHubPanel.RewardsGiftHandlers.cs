/*
 * Event handlers for the alliance hub panel's rewards, gifts, tech and help views. Each server
 * action awaits one NetworkClient call, then shows the reply message through SetStatus (light
 * green on success, salmon otherwise). It keeps any overview the reply carries in the matching
 * cached field (_giftsData, _techData or _helpOverview), then awaits RefreshAllAndRebuildAsync so
 * the rebuilt panel shows the new state. The sub-nav buttons and the tech branch picker only
 * change panel state (_rewardsSubTab, _techBranchFilter) before redrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Same as the width overload below, but with a fixed width of 150.
    /// </summary>
    private void AddRewardsSubNavButton(HBoxContainer subNavRow, string label, string key, string tooltip)
    {
        var btn = new Button
        {
            Text = label,
            CustomMinimumSize = new Vector2(150, 34),
            TooltipText = tooltip,
            Modulate = (_rewardsSubTab == key) ? new Color(1f, 0.92f, 0.5f) : Colors.White,
        };
        btn.Pressed += async () =>
        {
            // The key is stored before the refresh so the rebuild draws the chosen sub-tab and
            // tints its button.
            _rewardsSubTab = key;
            await RefreshAllAndRebuildAsync();
        };
        subNavRow.AddChild(btn);
    }

    /// <summary>
    /// A rewards sub-nav button of the given width, as AddRewardsSubNavButton builds them: the
    /// open sub-tab is tinted gold, and pressing one opens that sub-tab and reloads its data.
    /// </summary>
    private void AddRewardsSubNavButton(HBoxContainer row, string label, string subTabKey, string tooltip, int width)
    {
        var btn = new Button
        {
            Text = label,
            CustomMinimumSize = new Vector2(width, 34),
            TooltipText = tooltip,
            Modulate = (_rewardsSubTab == subTabKey) ? new Color(1f, 0.92f, 0.5f) : Colors.White,
        };
        btn.Pressed += async () =>
        {
            _rewardsSubTab = subTabKey;
            await RefreshAllAndRebuildAsync();
        };
        row.AddChild(btn);
    }

    /// <summary>
    /// "Claim All" of the gifts view: claims every gift the server counts as claimable for this
    /// member. The rebuild afterwards replaces the button, with the new claimable count.
    /// </summary>
    private async void OnClaimAll()
    {
        var res = await NetworkClient.Instance.ClaimAllAllianceGiftsAsync();
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        // The cache is replaced only when the reply carries an overview, so a reply without one
        // keeps the previous gift data until the refresh.
        if (res.GiftsOverview != null) _giftsData = res.GiftsOverview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// 「领取一个」入口：直接用目标礼物 Id 调用服务端。
    /// </summary>
    private async void OnClaimOneAllianceGift(int capturedGiftId, Button claimBtn)
    {
        // Disabled before the await so a second press cannot send another claim while this one
        // runs; nothing here re-enables it.
        claimBtn.Disabled = true;
        var res = await NetworkClient.Instance.ClaimAllianceGiftAsync(capturedGiftId);
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.GiftsOverview != null) _giftsData = res.GiftsOverview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// 「全部领取」入口：一次性领取当前所有可领礼物。
    /// </summary>
    private async void OnClaimAllAllianceGiftsClicked(Button claimAllBtn)
    {
        claimAllBtn.Disabled = true;
        var res = await NetworkClient.Instance.ClaimAllAllianceGiftsAsync();
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.GiftsOverview != null) _giftsData = res.GiftsOverview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// 「发私礼」入口：向选中的成员发送 500 资金礼，并附带留言。
    /// </summary>
    private async void OnSendKingsGiftClicked(OptionButton targetSelect, List<int> memberIds, LineEdit noteEdit, Button claimAllBtn)
    {
        // Selected is -1 when no item is picked, and an index past memberIds is also rejected;
        // both return silently, with no status and no request, e.g. 3 members and Selected 3.
        if (targetSelect.Selected < 0 || targetSelect.Selected >= memberIds.Count) return;
        // The item index is used to look up memberIds, so the list must be in the same order as
        // the option items.
        var toCharId = memberIds[targetSelect.Selected];
        // The gift is personal (no rank group) and is paid as 500 from the funds pool. The note is
        // sent trimmed, so whitespace-only text becomes empty.
        var res = await NetworkClient.Instance.SendKingsGiftAsync(
            toCharId,
            targetRankGroup: null,
            sourcePool: "funds",
            honorFromFunds: 500,
            note: noteEdit.Text.Trim());
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.GiftsOverview != null) _giftsData = res.GiftsOverview;
        await RefreshAllAndRebuildAsync();
    }

    private void OnTechBranchPicked(string capturedBranch)
    {
        // Only a local filter: RebuildUI redraws from the cached tech data without a server round
        // trip.
        _techBranchFilter = capturedBranch;
        RebuildUI();
    }

    private async void OnSetRecommendedTech(string capturedTechId)
    {
        var res = await NetworkClient.Instance.SetRecommendedTechAsync(capturedTechId);
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.Overview != null) _techData = res.Overview;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnDonateTech(string capturedTechId)
    {
        // The donation always uses the "Food" resource. No overview is read from the reply, so the
        // updated tech progress comes only from the refresh.
        var res = await NetworkClient.Instance.DonateToAllianceAsync("Food", target: "tech", techNodeId: capturedTechId);
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    private async void OnHelpOne(Button helpOneBtn, int capturedReqId)
    {
        // Disabled during the request so the same help request is not sent twice; it is not
        // re-enabled here.
        helpOneBtn.Disabled = true;
        var res = await NetworkClient.Instance.HelpOneAllianceRequestAsync(capturedReqId);
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.HelpOverview != null) _helpOverview = res.HelpOverview;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnHelpAll(Button helpAllBtn)
    {
        helpAllBtn.Disabled = true;
        var res = await NetworkClient.Instance.HelpAllAllianceRequestsAsync();
        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        if (res.HelpOverview != null) _helpOverview = res.HelpOverview;
        await RefreshAllAndRebuildAsync();
    }
}
