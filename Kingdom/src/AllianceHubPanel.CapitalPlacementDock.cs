/*
 * Hides the alliance hub panel and hands capital placement to a dock overlay on the world map,
 * then shows the panel again on its Capital page when the dock reports a choice or a cancel. The
 * dock is created lazily and attached to a canvas layer. Its open call receives the player's
 * banners, alliance stats, and the current capital's node. After a choice, a capital preview is
 * fetched on a background task and the UI is rebuilt afterwards.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel : PanelContainer
{
    private void EnsureCapitalPlacementDock()
    {
        // A dock that exists but has lost its parent falls through and is re-attached below rather
        // than replaced.
        if (_placementDock != null && _placementDock.GetParent() != null)
            return;
        // Prefers this panel's own canvas layer and falls back to the game loop's. With neither,
        // no dock is attached, and Open is skipped by the null-conditional call.
        var cl = GetParent() as CanvasLayer ?? GameLoopManager.Instance?.GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (cl == null) return;
        if (_placementDock == null)
            _placementDock = new CapitalPlacementDock();
        if (_placementDock.GetParent() == null)
            cl.AddChild(_placementDock);
    }

    private void StartMapPlacementMode(bool isRelocating, AllianceDetailDto detail, Action<int, int, int> onLocationChosen)
    {
        this.Visible = false;

        if (GameLoopManager.Instance != null && !GameLoopManager.Instance.IsWorldMapView)
            GameLoopManager.Instance.EnsureWorldMapView();
        CityCamera.Instance?.FocusOn(new Vector2(_capitalPreviewX, _capitalPreviewY), 0.2f);

        EnsureCapitalPlacementDock();
        // Keeps one banner per positive zone id; for example, two banners in zone 3 yield only the
        // first.
        var banners = _territoryData?.MyBanners?.Where(b => b.ZoneId > 0)
            .GroupBy(b => b.ZoneId)
            .Select(g => g.First())
            .ToList() ?? new List<AllianceBannerDto>();
        int allianceId = detail.Summary?.Id ?? 0;
        // A missing membership defaults to Squire rank.
        int rank = (int)(detail.Me?.Rank ?? AllianceRank.Squire);
        int level = detail.Summary?.Level ?? 1;
        long funds = detail.AllianceFunds;
        bool isWarLocked = detail.IsWarLocked;
        bool hasExistingCapital = _capitalData != null && _capitalData.CapitalId > 0;
        // Sent as ignoreNodeId; it is null unless a capital with a positive id exists.
        int? oldNode = hasExistingCapital ? _capitalData.NodeId : null;

        _placementDock?.Open(
            isRelocating,
            _capitalSelectedZoneId,
            _capitalPreviewX,
            _capitalPreviewY,
            banners,
            allianceId,
            rank,
            level,
            funds,
            isWarLocked,
            hasExistingCapital,
            (zoneId, lx, ly) => {
                onLocationChosen(zoneId, lx, ly);
                this.Visible = true;
                Open("Capital");
                // Reads the stored zone and preview coordinates after onLocationChosen has run.
                // RebuildUI goes through CallDeferred because it is called from a pool thread.
                _ = Task.Run(async () => {
                    _capitalPreview = await NetworkClient.Instance.PreviewCapitalAsync(_capitalSelectedZoneId, _capitalPreviewX, _capitalPreviewY);
                    CallDeferred(nameof(RebuildUI));
                });
            },
            () => {
                this.Visible = true;
                Open("Capital");
            },
            ignoreNodeId: oldNode);
    }
}
