/*
 * Sends the alliance treasury and storehouse actions picked in the hub panel to the server and
 * shows the outcome. Each handler reads its inputs from the storehouse controls and awaits one
 * NetworkClient call. It then shows the reply's message in light green on success or salmon on
 * failure, and awaits RefreshAllAndRebuildAsync so the panel redraws. The donate, deposit and
 * distribute handlers also replace the cached _treasuryData when the reply carries a treasury. The
 * admin handlers grant fixed amounts through one shared call and leave that cache alone.
 */
using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    // The storehouse controls of the treasury view (BuildTreasuryAndStorehouseView), read by the
    // deposit and distribute handlers below. _memberIds is index-aligned with _recOpt's items and
    // _resOptions with both resource pickers' items.
    private string[] _resOptions = System.Array.Empty<string>();
    private OptionButton? _depResOpt;
    private SpinBox? _depAmtSpin;
    private OptionButton? _recOpt;
    private List<int> _memberIds = new();
    private OptionButton? _distResOpt;
    private SpinBox? _distAmtSpin;
    private LineEdit? _distNoteEdit;

    /// <summary>
    /// Donates resType into the alliance's "funds" destination, the same call the gems button makes
    /// with a fixed type.
    /// </summary>
    private async void OnDonateResourceSelected(int idx, string resType)
    {
        var res = await NetworkClient.Instance.DonateToAllianceAsync(resType, "funds");
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (res.Treasury != null) _treasuryData = res.Treasury;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnDonateGemsPressed()
    {
        var res = await NetworkClient.Instance.DonateToAllianceAsync("Gems", "funds");
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (res.Treasury != null) _treasuryData = res.Treasury;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnDistributeResourcesPressed()
    {
        var targetIdx = _recOpt.Selected;
        // Returning when no members are listed also keeps the clamp below from getting an upper
        // bound of -1.
        if (_memberIds.Count == 0) return;

        // Selected is -1 when no recipient is picked, so the clamp falls back to the first member;
        // with three members, -1 becomes index 0 and 5 becomes 2.
        var tid = _memberIds[Mathf.Clamp(targetIdx, 0, _memberIds.Count - 1)];
        var resType = _resOptions[Mathf.Clamp(_distResOpt.Selected, 0, _resOptions.Length - 1)];
        // SpinBox values are doubles, and the cast drops any fraction, so 12.9 sends 12.
        var amount = (long)_distAmtSpin.Value;
        var note = _distNoteEdit.Text;

        var res = await NetworkClient.Instance.DistributeStorehouseAsync(tid, resType, amount, note);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (res.Treasury != null) _treasuryData = res.Treasury;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnDepositStorehousePressed()
    {
        // Same clamped lookup as in distribution, against the deposit picker, whose items also
        // line up with _resOptions.
        var resType = _resOptions[Mathf.Clamp(_depResOpt.Selected, 0, _resOptions.Length - 1)];
        var amount = (long)_depAmtSpin.Value;

        var res = await NetworkClient.Instance.DepositStorehouseAsync(resType, amount);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (res.Treasury != null) _treasuryData = res.Treasury;
        await RefreshAllAndRebuildAsync();
    }

    private async void OnAdminGiveFundsPressed()
    {
        // Grants a fixed 100000 funds through a named argument, leaving every other parameter at
        // its default.
        var res = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(funds: 100000);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    private async void OnAdminGiveResourcesPressed()
    {
        // Grants one million each of food, wood, stone and iron in a single request.
        var res = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(food: 1000000, wood: 1000000, stone: 1000000, iron: 1000000);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    private async void OnAdminGiveXpPressed()
    {
        // Positional arguments: the sixth slot carries the xp amount, and every earlier one is
        // zero.
        var res = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(0, 0, 0, 0, 0, 10000);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    private async void OnAdminGiveHonorPressed()
    {
        // The seventh slot is honor; reordering the method's parameters would silently change what
        // this grants.
        var res = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(0, 0, 0, 0, 0, 0, 10000);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    private async void OnAdminRefillDonationsPressed()
    {
        // Only the refill flag is passed, so no resource amounts are named.
        var res = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(refillDonations: true);
        SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }
}
