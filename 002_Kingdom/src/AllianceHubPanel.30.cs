using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using System;
using System.Linq;
using System.Threading.Tasks;
using Range = Godot.Range;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Mirrors the pinned target into the relocation controls first, so a later confirm sends the
    /// same coordinates.
    /// </summary>
    private async void ExecInitialRelocationAsync(int newZoneId, int newX, int newY)
    {
        ((Range)moveXSpin).Value = newX;
        ((Range)moveYSpin).Value = newY;
        int zoneIdx = moveZoneIds.IndexOf(newZoneId);
        if (zoneIdx >= 0) moveZoneOpt.Selected = zoneIdx;
        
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

    private async Task OnSearchClaimedSitesAsync()
    {
        // Clamp keeps the index in range when nothing is selected (Selected is -1) or the list has
        // shrunk; an empty zoneIds list still throws, because the clamp upper bound becomes -1.
        int targetZid = zoneIds[Mathf.Clamp(zoneOpt.Selected, 0, zoneIds.Count - 1)];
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

            ((Range)xSpin).Value = _capitalPreviewX;
            ((Range)ySpin).Value = _capitalPreviewY;
            // The dropdown only follows along if the returned zone is in the list; otherwise it
            // keeps its current selection.
            int clearZoneIdx = zoneIds.IndexOf(_capitalSelectedZoneId);
            if (clearZoneIdx >= 0) zoneOpt.Selected = clearZoneIdx;

            SetStatus(preview.CanFound ? $"✅ Found valid site in {preview.ZoneName} at ({_capitalPreviewX}, {_capitalPreviewY})!" : preview.DenyReason, preview.CanFound ? Colors.LightGreen : Colors.Salmon);
            RebuildUI();
        }
        else
        {
            var ownedZone = this.ownedZones.FirstOrDefault(b => b.ZoneId == targetZid);
            int zoneMinX = ownedZone != null ? ownedZone.WorldX : 5000;
            int zoneMinY = ownedZone != null ? ownedZone.WorldY : 5000;
            
            // The fallback probes 450 tiles in from the zone's corner. A zone with WorldX 1000 is
            // probed at x 1450. When the zone is not in ownedZones, the corner defaults to 5000,
            // giving 5450.
            _capitalPreviewX = zoneMinX + 450;
            _capitalPreviewY = zoneMinY + 450;

            ((Range)xSpin).Value = _capitalPreviewX;
            ((Range)ySpin).Value = _capitalPreviewY;

            preview = await NetworkClient.Instance.PreviewCapitalAsync(targetZid, _capitalPreviewX, _capitalPreviewY);
            _capitalPreview = preview;
            if (_capitalPreview is not null)
            {
                SetStatus(_capitalPreview.DenyReason, _capitalPreview.CanFound ? Colors.LightGreen : Colors.Salmon);
            }
            RebuildUI();
        }
    }

    private void TriggerStartMapPinning(bool isFoundMode, AllianceHubPanel detail = null)
    {
        // The spin boxes are read before placement, so the map opens at the coordinates the player
        // last entered.
        _capitalPreviewX = (int)((Range)xSpin).Value;
        _capitalPreviewY = (int)((Range)ySpin).Value;
        _capitalSelectedZoneId = zoneIds[Mathf.Clamp(zoneOpt.Selected, 0, zoneIds.Count - 1)];

        StartMapPlacementMode(isFoundMode, detail, (newZoneId, newX, newY) => 
        {
            OnFoundingPinPlaced(newZoneId, newX, newY);
        });
    }

    /// <summary>
    /// Fire-and-forget: exceptions from the search are not observed here.
    /// </summary>
    private void OnAutoResolveClicked() => _ = OnSearchClaimedSitesAsync();

    private async Task OnPreviewCapitalClickedAsync()
    {
        _capitalPreviewX = (int)((Range)xSpin).Value;
        _capitalPreviewY = (int)((Range)ySpin).Value;
        _capitalSelectedZoneId = zoneIds[Mathf.Clamp(zoneOpt.Selected, 0, zoneIds.Count - 1)];
        _capitalPreview = await NetworkClient.Instance.PreviewCapitalAsync(_capitalSelectedZoneId, _capitalPreviewX, _capitalPreviewY);
        if (_capitalPreview is not null)
        {
            SetStatus(_capitalPreview.DenyReason, _capitalPreview.CanFound ? Colors.LightGreen : Colors.Salmon);
        }
        RebuildUI();
    }

    private void OcpOnItemSelected(long idx)
    {
        if (idx >= 0 && idx < zoneIds.Count)
        {
            _capitalSelectedZoneId = zoneIds[(int)idx];
            var zone = this.ownedZones.FirstOrDefault(b => b.ZoneId == _capitalSelectedZoneId);
            if (zone != null)
            {
                // Picking a zone moves the preview 200 tiles in from its corner. This offset
                // differs from the 450 that the site search uses.
                _capitalPreviewX = zone.WorldX + 200;
                _capitalPreviewY = zone.WorldY + 200;
                ((Range)xSpin).Value = _capitalPreviewX;
                ((Range)ySpin).Value = _capitalPreviewY;
            }
        }
    }

    private async Task OcpOnCompleteFoundingClickedAsync()
    {
        _capitalPreviewX = (int)((Range)xSpin).Value;
        _capitalPreviewY = (int)((Range)ySpin).Value;
        _capitalSelectedZoneId = zoneIds[Mathf.Clamp(zoneOpt.Selected, 0, zoneIds.Count - 1)];
        
        // The spin values are read at click time, so a pin placed afterward is not the one
        // founded.
        var response = await NetworkClient.Instance.FoundCapitalAsync(_capitalSelectedZoneId, _capitalPreviewX, _capitalPreviewY);
        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        if (response.Capital is not null) _capitalData = response.Capital;
        await RefreshAllAndRebuildAsync();
    }

    private async Task OnRelocatePinConfirmAsync()
    {
        int targetZoneId = moveZoneIds[Mathf.Clamp(moveZoneOpt.Selected, 0, moveZoneIds.Count - 1)];
        var response = await NetworkClient.Instance.MoveCapitalAsync(targetZoneId, (int)moveXSpin.Value, (int)moveYSpin.Value);
        SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
        if (response.Capital is not null) _capitalData = response.Capital;
        await RefreshAllAndRebuildAsync();
    }
}
