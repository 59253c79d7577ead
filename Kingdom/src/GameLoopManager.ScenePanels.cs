/*
 * Builds the bottom navigation bar and creates, on first use, the overlay panels GameLoopManager
 * opens: heroes roster and detail, wall defense, summon, camp preview and battle reports. Each
 * panel Setup method loads a packed scene, hides the instance and adds it under CanvasLayer. The
 * matching Open method runs Setup while its field is still null, then raises and opens the panel.
 * Events wired here pass updates between panels: roster group changes refresh a visible camp
 * preview, and battle report detail actions update the list. "Attack again" finds a camp in the
 * cached world nodes and reopens the camp preview at step 2 with the earlier heroes and troops.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdom.Client.World;

public partial class GameLoopManager : Node
{
    private void SetupBottomNavigationTools()
    {
        // Controls are appended to this bar in creation order, so their left-to-right order
        // follows this method except where MoveChild changes it.
        var bottomBar = GetNode<HBoxContainer>("CanvasLayer/BottomBar");

        _buildMenuBtn = new Button { Name = "BuildMenuButton", Text = "🔨 Build", CustomMinimumSize = new Vector2(100, 42), TooltipText = "Construct new buildings", Visible = true };
        _buildMenuBtn.Pressed += () => ToggleBuildMenu();
        bottomBar.AddChild(_buildMenuBtn);

        // Puts Build directly after the view switch button when that button already exists;
        // otherwise Build stays where AddChild put it, at the end of the bar so far.
        if (_switchViewBtn != null) bottomBar.MoveChild(_buildMenuBtn, _switchViewBtn.GetIndex() + 1);

        // Starts hidden, like the locate, dark realm, legend and reroll controls; ClipText keeps a
        // long place name inside the 170 px minimum width instead of letting it widen the label.
        _coordLabel = new Label { Text = "📍 (5200, 22500) | Emerald Sanctuary (Lv. 1)", VerticalAlignment = VerticalAlignment.Center, CustomMinimumSize = new Vector2(170, 42), ClipText = true, Visible = false };
        _coordLabel.AddThemeFontSizeOverride("font_size", 11);
        bottomBar.AddChild(_coordLabel);

        _locateCityBtn = new Button { Text = "🎯 Locate City", CustomMinimumSize = new Vector2(95, 42), Visible = false };
        _locateCityBtn.Pressed += () =>
        {
            // ToggleView is called only while the world map is hidden, so pressing this when
            // already on the map does not switch views before the camera focuses.
            if (!_worldMapView.Visible) ToggleView();
            // Zoom target 0.25 here, compared with 0.08 for the Dark Realm button and 0.20 when
            // repeating a camp attack.
            _camera.FocusOn(PlayerCityCoord, 0.25f);
            Log($"Focused on your city at ({PlayerCityCoord.X}, {PlayerCityCoord.Y})");
        };
        bottomBar.AddChild(_locateCityBtn);

        _darkRealmBtn = new Button { Text = "☠️ Dark Realm", CustomMinimumSize = new Vector2(100, 42), Visible = false };
        _darkRealmBtn.Pressed += () =>
        {
            if (!_worldMapView.Visible) ToggleView();
            // Focuses the map centre coordinates taken from WorldMapGenerator.
            _camera.FocusOn(new Vector2(Kingdom.Shared.WorldMapGenerator.MapCenterX, Kingdom.Shared.WorldMapGenerator.MapCenterY), 0.08f);
            Log("Focused on the Forbidden Dark Citadel");
        };
        bottomBar.AddChild(_darkRealmBtn);

        _mapLegendBtn = new Button { Text = "🗺️ Legend", CustomMinimumSize = new Vector2(88, 42), TooltipText = "Open World Map Relation Colors & Pip Legend", Visible = false };
        _mapLegendBtn.Pressed += () => ToggleMapLegendModal();
        bottomBar.AddChild(_mapLegendBtn);

        _zoomInBtn = new Button { Text = "🔍 +", CustomMinimumSize = new Vector2(36, 42) };
        _zoomInBtn.Pressed += () => _camera.ZoomIn();
        bottomBar.AddChild(_zoomInBtn);

        _zoomOutBtn = new Button { Text = "🔍 -", CustomMinimumSize = new Vector2(36, 42) };
        _zoomOutBtn.Pressed += () => _camera.ZoomOut();
        bottomBar.AddChild(_zoomOutBtn);

        _rerollTerrainBtn = new Button { Text = "🎲 New Terrain", CustomMinimumSize = new Vector2(110, 42), TooltipText = "Admin Tool: Reroll procedural terrain seed for testing", Visible = false };
        _rerollTerrainBtn.Pressed += async () =>
        {
            // The capital branch runs only in capital view with capital data loaded; every other
            // case rerolls the city terrain.
            if (IsInCapitalView && _currentCapitalData != null)
            {
                // The server supplies the new seed; a null result falls back to a local
                // Random.Next(1, 2000000000), which yields 1 through 1999999999.
                int? rolled = await NetworkClient.Instance.RerollCapitalTerrainAsync(_currentCapitalData.CapitalId);
                int n = rolled ?? new Random().Next(1, 2000000000);
                // Record `with` produces a new instance carrying the new seed, so the later Setup
                // call receives data that matches the terrain.
                _currentCapitalData = _currentCapitalData with { TerrainSeed = n };
                // Plot positions come from the same seed n and are passed as exclusions before
                // SetSeed regenerates the terrain with force set.
                var plots = Kingdom.Shared.Capital.CapitalRules.GenerateCapitalPlots(n).Select(p => new Vector2(p.LocalX, p.LocalY)).ToList();
                _terrain3D.SetExclusions(plots);
                _terrain3D.SetSeed(n, force: true, isCapital: true);
                // Landmarks are respawned from the regenerated CurrentTerrain; the
                // null-conditional skips this when no landmark node exists.
                _landmarks3D?.SpawnLandmarksForTerrain(_terrain3D.CurrentTerrain);
                // The capital overlay is rebuilt from the updated record and the shared terrain
                // node.
                _capitalTerrain3D?.Setup(_currentCapitalData, _terrain3D);
                Log($"[Admin] Capital terrain rerolled and saved! Seed: {n} ({_terrain3D.CurrentTerrain?.Biome})");
            }
            else
            {
                // The city path sets no plot exclusions and passes isCapital false.
                int? rolled = await NetworkClient.Instance.RerollTerrainAsync();
                int n = rolled ?? new Random().Next(1, 2000000000);
                _terrain3D.SetSeed(n, force: true, isCapital: false);
                _landmarks3D?.SpawnLandmarksForTerrain(_terrain3D.CurrentTerrain);
                Log($"[Admin] City terrain rerolled and saved! Seed: {n} ({_terrain3D.CurrentTerrain?.Biome})");
            }
        };
        bottomBar.AddChild(_rerollTerrainBtn);
    }

    // ---- Heroes panels ----------------------------------------------------
    private void SetupHeroPanels()
    {
        // When the scene fails to load, the field stays null, so each later Open call runs this
        // method again.
        var rosterScene = GD.Load<PackedScene>("res://RosterPanel.tscn");
        if (rosterScene != null)
        {
            _rosterPanel = rosterScene.Instantiate<RosterPanel>();
            _rosterPanel.Visible = false;
            _rosterPanel.ZIndex = 25;
            
            // A saved group refreshes the camp preview only while it is visible, passing the saved
            // group id.
            _rosterPanel.OnGroupsUpdated += (savedGroupId) => 
            {
                if (_campPreviewPanel != null && _campPreviewPanel.Visible)
                    _campPreviewPanel.RefreshGroupsFromStackedModalAsync(savedGroupId);
            };
            
            // On close, the camp preview's stacked modal flag is cleared before the same refresh
            // runs.
            _rosterPanel.OnModalClosed += (savedGroupId) => 
            {
                if (_campPreviewPanel != null && _campPreviewPanel.Visible)
                {
                    _campPreviewPanel.SetStackedModalActive(false);
                    _campPreviewPanel.RefreshGroupsFromStackedModalAsync(savedGroupId);
                }
            };
            
            GetNode<CanvasLayer>("CanvasLayer").AddChild(_rosterPanel);
        }
 
        var detailScene = GD.Load<PackedScene>("res://HeroDetailPanel.tscn");
        if (detailScene != null)
        {
            _heroDetailPanel = detailScene.Instantiate<HeroDetailPanel>();
            _heroDetailPanel.Visible = false;
            _heroDetailPanel.ZIndex = 30; // Always slightly above roster
            GetNode<CanvasLayer>("CanvasLayer").AddChild(_heroDetailPanel);
        }
    }

    private void OpenStarwardensRoster()
    {
        // Creates the panels on first open.
        if (_rosterPanel == null) SetupHeroPanels();
        if (_rosterPanel != null)
        {
            // ZIndex and MoveToFront are applied on every open so the roster draws above the camp
            // preview (15) and after its CanvasLayer siblings.
            _rosterPanel.ZIndex = 25;
            _rosterPanel.MoveToFront();
            _rosterPanel.Open();
        }
    }
    
    /// <summary>
    /// openedFromCampModal is passed unchanged to the roster's groups tab.
    /// </summary>
    public void OpenStarwardensGroupsTab(bool openedFromCampModal = false)
    {
        if (_rosterPanel == null) SetupHeroPanels();
        if (_rosterPanel != null)
        {
            _rosterPanel.ZIndex = 25;
            _rosterPanel.MoveToFront();
            _rosterPanel.OpenGroupsTab(openedFromCampModal);
        }
    }

    /// <summary>Current Castle level. Falls back to 1 if the city/Keep isn't loaded yet.</summary>
    public int GetCastleLevel()
        => _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == Kingdom.Shared.BuildingType.Castle)?.BuildingData?.Level ?? 1;

    /// <summary>
    /// Uses the same on-demand setup as the roster and draws at ZIndex 30, above it.
    /// </summary>
    public void OpenHeroDetail(string heroDefId)
    {
        if (_heroDetailPanel == null) SetupHeroPanels();
        if (_heroDetailPanel != null)
        {
            _heroDetailPanel.ZIndex = 30;       // Always keep detail drawn on top
            _heroDetailPanel.MoveToFront();
            _heroDetailPanel.OpenFor(heroDefId);
        }
    }

    private void SetupWallDefensePanel()
    {
        var scene = GD.Load<PackedScene>("res://WallDefensePanel.tscn");
        if (scene != null)
        {
            // No ZIndex is set, so this panel keeps the scene's value.
            _wallDefensePanel = scene.Instantiate<WallDefensePanel>();
            _wallDefensePanel.Visible = false;
            GetNode<CanvasLayer>("CanvasLayer").AddChild(_wallDefensePanel);
        }
    }

    /// <summary>Open the Wall Defenders drill-down for one battlement layer (0/1/2).</summary>
    public void OpenWallDefensePanel(int layer)
    {
        // Created on first request; if loading fails, the null-conditional turns the open into a
        // no-op.
        if (_wallDefensePanel == null) SetupWallDefensePanel();
        _wallDefensePanel?.OpenForLayer(layer);
    }

    /// <summary>Re-render the post markers on the city walls from a fresh server snapshot (hero name per post per layer).</summary>
    public void RefreshWallPostMarkers(Dictionary<Kingdom.Shared.Heroes.WallLayer, List<string>> posts)
        => _wallsManager?.UpdateWallPostMarkers(posts);

    /// <summary>Pull the current per-layer wall defenders straight from the server and paint the post markers with one hero name per post.</summary>
    private async Task FetchAndRefreshWallPostMarkersAsync()
    {
        // A null snapshot returns early and leaves the existing markers untouched.
        var d = await NetworkClient.Instance.GetWallDefendersAsync();
        if (d == null) return;
        var posts = new Dictionary<Kingdom.Shared.Heroes.WallLayer, List<string>>();
        // Each layer keeps only filled posts with a non-blank hero name, in post order. Example:
        // posts [filled "Hero1", empty, filled "  "] give ["Hero1"].
        foreach (var layerEntry in d.Layers)
        {
            posts[layerEntry.Key] = layerEntry.Value.Posts
                .Where(p => p.Filled && !string.IsNullOrWhiteSpace(p.HeroName))
                .Select(p => p.HeroName!)
                .ToList();
        }
        // Layers missing from the snapshot are missing from the dictionary passed on.
        RefreshWallPostMarkers(posts);
    }

    // ---- Summon panel -----------------------------------------------------
    private void SetupSummonPanel()
    {
        // Same load, hide and attach pattern as the other panels; OpenSummon runs it on first use.
        var scene = GD.Load<PackedScene>("res://SummonPanel.tscn");
        if (scene != null)
        {
            _summonPanel = scene.Instantiate<SummonPanel>();
            _summonPanel.Visible = false;
            GetNode<CanvasLayer>("CanvasLayer").AddChild(_summonPanel);
        }
    }

    public void OpenSummon()
    {
        // If loading failed, _summonPanel stays null and Open is skipped.
        if (_summonPanel == null) SetupSummonPanel();
        _summonPanel?.Open();
    }

    // ---- Camp Systems -----------------------------------------------------
    private void SetupCampPreviewPanel()
    {
        var scene = GD.Load<PackedScene>("res://CampPreviewPanel.tscn");
        if (scene != null)
        {
            _campPreviewPanel = scene.Instantiate<CampPreviewPanel>();
            _campPreviewPanel.Visible = false;
            // ZIndex 15 keeps it below the roster (25) and hero detail (30), which can stack over
            // it.
            _campPreviewPanel.ZIndex = 15; // Draw in front of base panel
            // The preview argument is ignored; an attack request reopens the preview for the same
            // node at step 2.
            _campPreviewPanel.OnAttackRequested += (node, preview) => OpenMarchPickerForCamp(node);
            GetNode<CanvasLayer>("CanvasLayer").AddChild(_campPreviewPanel);
        }
    }

    private void OpenCampPreview(Kingdom.Shared.WorldNodeDto node, int initialStep = 1, List<string> presetHeroIds = null, Dictionary<Kingdom.Shared.TroopType, int> presetTroops = null)
    {
        if (_campPreviewPanel == null) SetupCampPreviewPanel();
        // Hides the node action panel so the two panels do not show together.
        if (_nodeActionPanel != null) _nodeActionPanel.Visible = false;
        if (_campPreviewPanel != null) 
        {
            // Reset on every open, since other code may have changed the order since setup.
            _campPreviewPanel.ZIndex = 15;
            // Hero and troop presets are null unless a repeat attack supplies them.
            _campPreviewPanel.OpenForNode(node, initialStep, presetHeroIds, presetTroops);
        }
    }
    
    private void OpenMarchPickerForCamp(Kingdom.Shared.WorldNodeDto node)
    {
        // Records the node as the active selection before the preview reopens at the march step.
        _activeSelectedNode = node;
        OpenCampPreview(node, initialStep: 2);
    }

    /// <summary>The world nodes last fetched for the map, for placement and overlay checks elsewhere.</summary>
    public IReadOnlyList<Kingdom.Shared.WorldNodeDto> CachedWorldNodes => _cachedWorldNodes;

    public Kingdom.Shared.WorldNodeDto GetCachedWorldNode(int nodeId)
    {
        // List.Find returns null when no cached node has this id.
        return _cachedWorldNodes.Find(n => n.Id == nodeId);
    }

    private void SetupBattleReportPanels()
    {
        // Without a CanvasLayer, nothing is created and both fields stay null.
        var layer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (layer == null) return;

        var listScene = GD.Load<PackedScene>("res://BattleReportListPanel.tscn");
        // Each panel is created only while its own field is null, so a repeat call fills whichever
        // one is missing.
        if (listScene != null && _battleReportListPanel == null)
        {
            _battleReportListPanel = listScene.Instantiate<BattleReportListPanel>();
            _battleReportListPanel.Visible = false;
            // Choosing a summary in the list opens its detail view.
            _battleReportListPanel.OnReportSelected += (summary) => OpenBattleReportDetail(summary);
            // The list reports unread counts directly to the badge updater.
            _battleReportListPanel.OnUnreadCountChanged += UpdateBattleReportUnreadBadge;
            layer.AddChild(_battleReportListPanel);
        }

        var detailScene = GD.Load<PackedScene>("res://BattleReportDetailPanel.tscn");
        if (detailScene != null && _battleReportDetailPanel == null)
        {
            _battleReportDetailPanel = detailScene.Instantiate<BattleReportDetailPanel>();
            _battleReportDetailPanel.Visible = false;
            _battleReportDetailPanel.OnBackToListRequested += () => OpenBattleReportsList();
            // Read, favourite and delete changes in the detail panel are copied into the list
            // panel's local entries.
            _battleReportDetailPanel.OnReportMarkedRead += (reportId) => _battleReportListPanel?.MarkLocalReportRead(reportId);
            _battleReportDetailPanel.OnReportFavoriteChanged += (reportId, isFav) => _battleReportListPanel?.UpdateLocalReportFavorite(reportId, isFav);
            _battleReportDetailPanel.OnReportDeleted += (reportId) => _battleReportListPanel?.RemoveLocalReport(reportId);
            // Attack again resolves the camp and reopens the camp preview.
            _battleReportDetailPanel.OnAttackAgainRequested += (detail) => HandleRepeatCampAttack(detail);
            layer.AddChild(_battleReportDetailPanel);
        }
    }

    public void OpenBattleReportsList(int page = 1)
    {
        if (_battleReportListPanel == null) SetupBattleReportPanels();
        // Hides the detail panel so only the list shows.
        if (_battleReportDetailPanel != null) _battleReportDetailPanel.Visible = false;
        _battleReportListPanel?.Open(page);
    }

    public void OpenBattleReportDetail(ClientBattleReportSummary summary)
    {
        if (_battleReportDetailPanel == null) SetupBattleReportPanels();
        _battleReportDetailPanel?.OpenReport(summary);
    }

    public void OpenSharedBattleReport(string shareToken)
    {
        if (_battleReportDetailPanel == null) SetupBattleReportPanels();
        // A shared report opens by token in the detail panel with the list hidden.
        if (_battleReportListPanel != null) _battleReportListPanel.Visible = false;
        _battleReportDetailPanel?.OpenSharedReportByToken(shareToken);
    }

    private void UpdateBattleReportUnreadBadge(int unreadCount)
    {
        // Without a badge, unread counts are ignored.
        if (_battleReportsUnreadBadge == null) return;
        // A count of 0 hides the badge; 150 shows "99+", and 7 shows "7".
        _battleReportsUnreadBadge.Visible = unreadCount > 0;
        _battleReportsUnreadBadge.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
        // Uses the singular wording only for exactly one report.
        _battleReportsUnreadBadge.TooltipText = unreadCount == 1
            ? "1 unread battle report."
            : $"{unreadCount} unread battle reports.";
    }

    /// <summary>Locate the equivalent world camp node based on saved CampId or CampTypeId in battle report.</summary>
    public Kingdom.Shared.WorldNodeDto FindCampNodeForRepeatAttack(ClientBattleReportDetail detail)
    {
        // Tries the match rules in order and returns the first hit.
        if (detail == null) return null;

        // 1. Exact match by CampId
        if (detail.CampId.HasValue && detail.CampId.Value > 0)
        {
            // An id match counts only when the node is also a camp node.
            var match = _cachedWorldNodes.Find(n => n.Id == detail.CampId.Value && IsCampWorldNode(n));
            if (match != null) return match;
        }

        // 2. Fallback matching by CampTypeId and Level
        if (!string.IsNullOrEmpty(detail.CampTypeId))
        {
            // Level comparison uses CampLevel when present, otherwise Level. Example: report level
            // 5 matches a node with CampLevel null and Level 5. This rule and the next one match
            // on CampTypeId without the IsCampWorldNode check.
            var match = _cachedWorldNodes.Find(n => 
                string.Equals(n.CampTypeId, detail.CampTypeId, StringComparison.OrdinalIgnoreCase) && 
                (n.CampLevel ?? n.Level) == detail.Level);
            if (match != null) return match;

            // 3. Fallback matching by TypeId alone
            var typeMatch = _cachedWorldNodes.Find(n => 
                string.Equals(n.CampTypeId, detail.CampTypeId, StringComparison.OrdinalIgnoreCase));
            if (typeMatch != null) return typeMatch;
        }

        // 4. Fallback to display name match
        if (!string.IsNullOrEmpty(detail.CampDisplayName))
        {
            // The report's display name is compared case-insensitively against both
            // CampDisplayName and Name of camp nodes.
            var nameMatch = _cachedWorldNodes.Find(n => 
                IsCampWorldNode(n) && (string.Equals(n.CampDisplayName, detail.CampDisplayName, StringComparison.OrdinalIgnoreCase) || string.Equals(n.Name, detail.CampDisplayName, StringComparison.OrdinalIgnoreCase)));
            if (nameMatch != null) return nameMatch;
        }

        // Null here makes HandleRepeatCampAttack log that the camp is gone.
        return null;
    }

    private void HandleRepeatCampAttack(ClientBattleReportDetail detail)
    {
        // All lookups use the cached world nodes, so a camp missing from the last fetch is
        // reported as cleared.
        var node = FindCampNodeForRepeatAttack(detail);
        if (node == null)
        {
            Log($"⚠️ {detail.CampDisplayName} (Lv. {detail.Level}) has been cleared or despawned.");
            return;
        }

        // Ensure we are in world map view so camera focus and panel overlay work
        if (_worldMapView != null && !_worldMapView.Visible) ToggleView();

        // Centres the camera on the matched node's world coordinates.
        _camera?.FocusOn(new Vector2(node.WorldX, node.WorldY), targetZoom: 0.20f);

        // The report's own heroes are preferred; a null or empty list falls back to the last
        // dispatched heroes. Troops follow the same rule.
        var usedHeroes = (detail.UsedHeroIds != null && detail.UsedHeroIds.Count > 0) 
            ? detail.UsedHeroIds 
            : _lastDispatchedHeroIds;
            
        var usedTroops = (detail.UsedTroops != null && detail.UsedTroops.Count > 0) 
            ? detail.UsedTroops 
            : _lastDispatchedTroops;

        // Opens straight at step 2 with the chosen heroes and troops preset.
        OpenCampPreview(node, initialStep: 2, presetHeroIds: usedHeroes, presetTroops: usedTroops);
    }
}
