using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Mirrors the pinned target into the relocation controls first, so a later confirm sends the
    /// same coordinates.
    /// </summary>
    private async void RelocateCapitalToPinAsync(int newZoneId, int newX, int newY)
    {
        _capitalMoveXSpin.Value = newX;
        _capitalMoveYSpin.Value = newY;
        int zoneIdx = _capitalMoveZoneIds.IndexOf(newZoneId);
        if (zoneIdx >= 0) _capitalMoveZoneOpt.Selected = zoneIdx;
        
        this.SetStatus($"Relocating Alliance Capital to ({newX}, {newY})...", Colors.LightSkyBlue);
        var resp = await NetworkClient.Instance.MoveCapitalAsync(newZoneId, newX, newY);
        if (resp.Success)
        {
            this.SetStatus(resp.Message, Colors.LightGreen);
            // The cached capital is replaced only when the server returns one; otherwise the old
            // data stays until the refresh.
            if (resp.Capital is not null) this._capitalData = resp.Capital;
            await this.RefreshAllAndRebuildAsync();
        }
        else
        {
            // The bulleted list of unmet requirements goes only into the dialog; the status line
            // gets the plain message.
            string failDetails = resp.FailedReasons != null && resp.FailedReasons.Count > 0 
                ? resp.Message + "\n\nRequirements not met:\n• " + string.Join("\n• ", resp.FailedReasons)
                : resp.Message;
                
            this.SetStatus(resp.Message, Colors.Salmon);
            
            var errDialog = new AcceptDialog 
            { 
                Title = "Capital Relocation Blocked", 
                DialogText = failDetails 
            };
            // With no parent, the dialog is never added to the tree, so PopupCentered shows
            // nothing.
            this.GetParent()?.AddChild(errDialog);
            errDialog.PopupCentered();
            
            // The view is refreshed on failure as well, so it shows the server's current capital
            // state.
            await this.RefreshAllAndRebuildAsync();
        }
    }

    private async Task OnCapitalWorksTabClickedAsync()
    {
        _capitalSubTab = "Works";
        await RefreshAllAndRebuildAsync();
    }

    private async Task AutoFindCapitalSiteAsync()
    {
        // Clamp keeps the index in range when nothing is selected (Selected is -1) or the list has
        // shrunk. BuildCapitalView always lists at least one zone, so the upper bound is never -1.
        int targetZid = _capitalZoneIds[Mathf.Clamp(_capitalZoneOpt.Selected, 0, _capitalZoneIds.Count - 1)];
        SetStatus($"Scanning Zone #{targetZid} for a valid 3x3 capital site...", Colors.LightSkyBlue);

        // Passing (0, 0) asks the server to choose a site itself rather than check a given tile.
        var preview = await NetworkClient.Instance.PreviewCapitalAsync(targetZid, 0, 0);
        // A preview whose coordinates are not both positive counts as no site found. The code then
        // falls back to probing a fixed spot inside the zone.
        if (preview is not null && preview.WorldX > 0 && preview.WorldY > 0)
        {
            _capitalPreviewX = preview.WorldX;
            _capitalPreviewY = preview.WorldY;
            // A zone id of zero or less from the server means it gave none, so the scanned zone is
            // kept.
            _capitalSelectedZoneId = preview.ZoneId > 0 ? preview.ZoneId : targetZid;
            _capitalPreview = preview;

            _capitalXSpin.Value = _capitalPreviewX;
            _capitalYSpin.Value = _capitalPreviewY;
            // The dropdown only follows along if the returned zone is in the list; otherwise it
            // keeps its current selection.
            int zoneIdx = _capitalZoneIds.IndexOf(_capitalSelectedZoneId);
            if (zoneIdx >= 0) _capitalZoneOpt.Selected = zoneIdx;

            SetStatus(preview.CanFound ? $"✅ Found valid site in {preview.ZoneName} at ({_capitalPreviewX}, {_capitalPreviewY})!" : preview.DenyReason, preview.CanFound ? Colors.LightGreen : Colors.Salmon);
            RebuildUI();
        }
        else
        {
            var ownedZone = OwnedCapitalZones().FirstOrDefault(b => b.ZoneId == targetZid);
            int zoneMinX = ownedZone != null ? ownedZone.WorldX : 5000;
            int zoneMinY = ownedZone != null ? ownedZone.WorldY : 5000;
            
            // The fallback probes 450 tiles in from the zone's corner. A zone with WorldX 1000 is
            // probed at x 1450. When the zone is not among the owned zones, the corner defaults to
            // 5000, giving 5450.
            _capitalPreviewX = zoneMinX + 450;
            _capitalPreviewY = zoneMinY + 450;

            _capitalXSpin.Value = _capitalPreviewX;
            _capitalYSpin.Value = _capitalPreviewY;

            preview = await NetworkClient.Instance.PreviewCapitalAsync(targetZid, _capitalPreviewX, _capitalPreviewY);
            _capitalPreview = preview;
            if (_capitalPreview is not null)
            {
                SetStatus(_capitalPreview.DenyReason, _capitalPreview.CanFound ? Colors.LightGreen : Colors.Salmon);
            }
            RebuildUI();
        }
    }

    private void TriggerStartMapPinning(bool isRelocating, AllianceDetailDto detail)
    {
        // The spin boxes are read before placement, so the map opens at the coordinates the player
        // last entered.
        _capitalPreviewX = (int)_capitalXSpin.Value;
        _capitalPreviewY = (int)_capitalYSpin.Value;
        _capitalSelectedZoneId = _capitalZoneIds[Mathf.Clamp(_capitalZoneOpt.Selected, 0, _capitalZoneIds.Count - 1)];

        StartMapPlacementMode(isRelocating, detail, (newZoneId, newX, newY) => 
        {
            OnFoundingPinPlaced(newZoneId, newX, newY);
        });
    }

    /// <summary>
    /// Fire-and-forget: exceptions from the search are not observed here.
    /// </summary>
    private void OnAutoFindSiteClicked() => _ = AutoFindCapitalSiteAsync();

    private async Task OnPreviewCapitalClickedAsync()
    {
        _capitalPreviewX = (int)_capitalXSpin.Value;
        _capitalPreviewY = (int)_capitalYSpin.Value;
        _capitalSelectedZoneId = _capitalZoneIds[Mathf.Clamp(_capitalZoneOpt.Selected, 0, _capitalZoneIds.Count - 1)];
        _capitalPreview = await NetworkClient.Instance.PreviewCapitalAsync(_capitalSelectedZoneId, _capitalPreviewX, _capitalPreviewY);
        if (_capitalPreview is not null)
        {
            SetStatus(_capitalPreview.DenyReason, _capitalPreview.CanFound ? Colors.LightGreen : Colors.Salmon);
        }
        RebuildUI();
    }

    private void OnCapitalZoneSelected(long idx)
    {
        if (idx >= 0 && idx < _capitalZoneIds.Count)
        {
            _capitalSelectedZoneId = _capitalZoneIds[(int)idx];
            var zone = OwnedCapitalZones().FirstOrDefault(b => b.ZoneId == _capitalSelectedZoneId);
            if (zone != null)
            {
                // Picking a zone moves the preview 200 tiles in from its corner. This offset
                // differs from the 450 that the site search uses.
                _capitalPreviewX = zone.WorldX + 200;
                _capitalPreviewY = zone.WorldY + 200;
                _capitalXSpin.Value = _capitalPreviewX;
                _capitalYSpin.Value = _capitalPreviewY;
            }
        }
    }

    private async Task FoundCapitalAtEnteredSiteAsync()
    {
        _capitalPreviewX = (int)_capitalXSpin.Value;
        _capitalPreviewY = (int)_capitalYSpin.Value;
        _capitalSelectedZoneId = _capitalZoneIds[Mathf.Clamp(_capitalZoneOpt.Selected, 0, _capitalZoneIds.Count - 1)];
        
        // The spin values are read at click time, so a pin placed afterward is not the one
        // founded.
        var response = await NetworkClient.Instance.FoundCapitalAsync(_capitalSelectedZoneId, _capitalPreviewX, _capitalPreviewY);
        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        if (response.Capital is not null) _capitalData = response.Capital;
        await RefreshAllAndRebuildAsync();
    }

    private async Task RelocateCapitalToEnteredSiteAsync()
    {
        int targetZoneId = _capitalMoveZoneIds[Mathf.Clamp(_capitalMoveZoneOpt.Selected, 0, _capitalMoveZoneIds.Count - 1)];
        var response = await NetworkClient.Instance.MoveCapitalAsync(targetZoneId, (int)_capitalMoveXSpin.Value, (int)_capitalMoveYSpin.Value);
        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        if (response.Capital is not null) _capitalData = response.Capital;
        await RefreshAllAndRebuildAsync();
    }

    // Founding and relocation controls of the capital overview, recreated by BuildCapitalView on
    // every rebuild. Each zone picker's items are index-aligned with its zone id list.
    private OptionButton? _capitalZoneOpt;
    private List<int> _capitalZoneIds = new();
    private SpinBox? _capitalXSpin;
    private SpinBox? _capitalYSpin;
    private OptionButton? _capitalMoveZoneOpt;
    private List<int> _capitalMoveZoneIds = new();
    private SpinBox? _capitalMoveXSpin;
    private SpinBox? _capitalMoveYSpin;

    /// <summary>
    /// The alliance's banners reduced to one per zone (zone ids above zero), ordered by zone id:
    /// the zones BuildCapitalView lists in its founding and relocation pickers.
    /// </summary>
    private List<AllianceBannerDto> OwnedCapitalZones()
    {
        return (_territoryData?.MyBanners ?? new List<AllianceBannerDto>())
            .Where(b => b.ZoneId > 0)
            .GroupBy(b => b.ZoneId)
            .Select(g => g.First())
            .OrderBy(b => b.ZoneId)
            .ToList();
    }

    // --- Capital overview buttons (BuildCapitalView) ---

    /// <summary>
    /// "Place on Map" for founding: the pin the player confirms on the world map founds the
    /// capital there (OnFoundingPinPlaced). Needs the alliance detail for the dock's checks.
    /// </summary>
    private void PickFoundingSiteOnMap()
    {
        var detail = NetworkClient.Instance?.MyAllianceDetail;
        if (detail == null) return;
        TriggerStartMapPinning(false, detail);
    }

    private void OnFoundingPinPlaced(int newZoneId, int newX, int newY)
    {
        _ = FoundCapitalAtPinAsync(_capitalXSpin, _capitalYSpin, _capitalZoneOpt, _capitalZoneIds, newZoneId, newX, newY);
    }

    private void AutoSelectCapitalSite() => OnAutoFindSiteClicked();

    private void OnCapitalZoneChanged(long index) => OnCapitalZoneSelected(index);

    private void PreviewAllianceCapitalSite() => _ = OnPreviewCapitalClickedAsync();

    private void FoundAllianceCapital() => _ = FoundCapitalAtEnteredSiteAsync();

    /// <summary>
    /// Hides the hub and hands over to the game loop, which enters the 3D capital scene.
    /// </summary>
    private void EnterCapital3DView()
    {
        Visible = false;
        _ = GameLoopManager.Instance?.EnterCapitalViewAsync();
    }

    /// <summary>
    /// Hides the hub and centres the world map on the capital's tile.
    /// </summary>
    private void CenterMapOnCapital()
    {
        if (_capitalData == null) return;
        Visible = false;
        GameLoopManager.Instance?.CenterOnMapCoordinates(_capitalData.WorldX, _capitalData.WorldY);
    }

    private void SwitchToCapitalWorksTab() => _ = OnCapitalWorksTabClickedAsync();

    /// <summary>
    /// "Place on Map" for relocation: the map opens at the relocation target entered so far, and
    /// the confirmed pin is moved to at once (RelocateCapitalToPinAsync).
    /// </summary>
    private void PickRelocationSiteOnMap()
    {
        var detail = NetworkClient.Instance?.MyAllianceDetail;
        if (detail == null) return;
        _capitalPreviewX = (int)_capitalMoveXSpin.Value;
        _capitalPreviewY = (int)_capitalMoveYSpin.Value;
        _capitalSelectedZoneId = _capitalMoveZoneIds[Mathf.Clamp(_capitalMoveZoneOpt.Selected, 0, _capitalMoveZoneIds.Count - 1)];
        StartMapPlacementMode(true, detail, RelocateCapitalToPinAsync);
    }

    /// <summary>
    /// Asks the server for a free 3x3 site in the selected relocation zone (coordinates 0,0 let
    /// it choose) and puts it into the relocation controls; nothing moves until Move is pressed.
    /// </summary>
    private async void AutoSelectCapitalMoveSite()
    {
        int targetZone = _capitalMoveZoneIds[Mathf.Clamp(_capitalMoveZoneOpt.Selected, 0, _capitalMoveZoneIds.Count - 1)];
        SetStatus($"Scanning Zone #{targetZone} for a valid 3x3 relocation site...", Colors.LightSkyBlue);

        var preview = await NetworkClient.Instance.PreviewCapitalAsync(targetZone, 0, 0);
        // A site with a coordinate of zero or less counts as none found; the controls keep their
        // values.
        if (preview != null && preview.WorldX > 0 && preview.WorldY > 0)
        {
            _capitalMoveXSpin.Value = preview.WorldX;
            _capitalMoveYSpin.Value = preview.WorldY;
            int zoneIdx = _capitalMoveZoneIds.IndexOf(preview.ZoneId > 0 ? preview.ZoneId : targetZone);
            if (zoneIdx >= 0) _capitalMoveZoneOpt.Selected = zoneIdx;
            SetStatus(preview.CanFound ? $"✅ Found valid site in {preview.ZoneName} at ({preview.WorldX}, {preview.WorldY})!" : preview.DenyReason, preview.CanFound ? Colors.LightGreen : Colors.Salmon);
        }
        else
        {
            SetStatus(preview?.DenyReason ?? "Could not find an empty 3x3 clearing in this zone.", Colors.Salmon);
        }
    }

    private void RelocateAllianceCapital() => _ = RelocateCapitalToEnteredSiteAsync();
}
