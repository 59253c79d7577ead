/*
 * Holds the city's wall layers, segments, watch towers and posted heroes, renders them as
 * procedurally built 3D meshes, and runs a build mode in which mouse input draws walls, places
 * gates, inspects or demolishes segments. UpdateWallsData and UpdateWallPostMarkers store the
 * incoming data and call Rebuild3DWalls, which regenerates every 3D node except the ghost preview
 * container. While build mode is on, _Process tracks hover, snapping and drag state each frame and
 * refreshes the translucent ghost meshes. _Input sends clicks to OnLeftMouseDown and
 * OnLeftMouseUp, whose NetworkClient calls fetch the game state on success and pass it to the
 * GameLoopManager. _Draw overlays guides and tooltips, projected through the main 3D camera, using
 * map point (x, y) → 3D (x, -y, terrain height) with Z as up.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Kingdom.Client.Content;

public partial class CityWallsManager : Node2D
{
    /// <summary>
    /// Set by Setup and used for resources, logging, panels and state handling; calls through it
    /// are null-conditional, so the node still runs without a manager but then treats every
    /// resource stock as 0.
    /// </summary>
    private GameLoopManager _manager;

    /// <summary>
    /// Read-only view of the segment list, which UpdateWallsData replaces as a whole rather than
    /// editing in place.
    /// </summary>
    public IReadOnlyList<WallSegmentDto> Segments => _segments;
    public bool IsBuildMode { get; private set; }
    /// <summary>
    /// Layer number sent to BuildWallLineAsync and to OpenWallDefensePanel.
    /// </summary>
    public int SelectedLayer { get; set; } = 1;
    /// <summary>
    /// Drives the wall cost and the ghost mesh; the ghost clamps it to 1..3, but BuildWallLineAsync
    /// receives it unclamped.
    /// </summary>
    public int SelectedTier { get; set; } = 1;
    /// <summary>
    /// Compared as an exact string in _Process, OnLeftMouseDown and _Draw; any value other than
    /// "Gate", "Inspect" or "Demolish" falls through to wall drawing.
    /// </summary>
    public string ActiveTool { get; set; } = "Wall"; // Wall, Gate, Inspect, Demolish
    private List<WallSegmentDto> _segments = new();
    private List<WallLayerDto> _layers = new();

    /// <summary>
    /// Override materials for ghost meshes: the green one when the placement is affordable (and,
    /// for gates, valid), the red one otherwise.
    /// </summary>
    private StandardMaterial3D _ghostAffordableMat;
    private StandardMaterial3D _ghostUnaffordableMat;

    // Caches for materials and meshes
    private readonly Dictionary<int, StandardMaterial3D> _wallMaterials = new();
    /// <summary>
    /// Mesh caches keyed by tier 1..3, except the watch tower cache, which is keyed by visual tier
    /// 1..4; ResetMaterials clears only the wall materials and the gate meshes.
    /// </summary>
    private readonly Dictionary<int, Mesh> _towerMeshCache = new();
    private readonly Dictionary<int, Mesh> _gateMeshCache = new();
    private readonly Dictionary<int, Mesh> _watchTowerMeshCache = new();
    /// <summary>
    /// Replaced only when UpdateWallsData receives a non-null list, so passing null keeps the
    /// previous towers.
    /// </summary>
    private List<CityWallTowerDto> _wallTowers = new();

    /// <summary>
    /// Wall tool state: idle when both flags are false, dragging while the button is held after a
    /// press, and pending start after a click-release without movement anchors the start so that
    /// the next click finishes the line. Vector2.Zero in _dragStart or _dragEnd means "no point",
    /// so a point exactly at the map origin counts as unset.
    /// </summary>
    private bool _isDragging = false;
    private bool _hasPendingStart = false;
    private Vector2 _dragStart = Vector2.Zero;
    private Vector2 _dragEnd = Vector2.Zero;
    /// <summary>
    /// Last mouse ground point, or the snapped corner; ScreenToGround2D also returns it when the
    /// screen-to-map projection fails.
    /// </summary>
    private Vector2 _hoverGroundPos = Vector2.Zero;
    private Vector2 _hoveredCornerPos = Vector2.Zero;
    private bool _isHoveringCorner = false;
    /// <summary>
    /// Set by UpdateDragTarget when the drag end locked onto an existing corner; it drives the gold
    /// halo and the "Snapped to Corner" tooltip text.
    /// </summary>
    private bool _isSnappedEnd = false;
    /// <summary>
    /// Tile count and costs are filled in by UpdateDragTarget and then read by BuildWallLine and
    /// DrawPreviewTooltip, so they describe the most recent drag update.
    /// </summary>
    private int _dragTileCount = 0;
    private int _costWood = 0;
    private int _costStone = 0;
    private int _costIron = 0;
    private bool _canAfford = true;
    /// <summary>
    /// Rewritten on each drag update to green or red, depending on whether the wall is affordable.
    /// </summary>
    private Color _previewColor = new Color(0.2f, 1f, 0.35f, 0.85f); // Green by default, Red if too expensive

    /// <summary>
    /// Wall lengths are whole multiples of this step, both when drag ends are snapped and when
    /// points are snapped onto existing segments.
    /// </summary>
    private const float TileStep = WallRules.WallTileStep;

    // Gate placement preview state
    private bool _hasGatePreview = false;
    /// <summary>
    /// Gate preview fields are written each frame by UpdateGateHoverPreview and read only by
    /// DrawGatePreviewTooltip.
    /// </summary>
    private bool _gatePreviewValid = false;
    private bool _gatePreviewAffordable = false;
    private Vector2 _gatePreviewStart = Vector2.Zero;
    private Vector2 _gatePreviewEnd = Vector2.Zero;
    private Vector2 _gatePreviewCenter = Vector2.Zero;
    private int _gatePreviewTier = 1;
    private string _gatePreviewMessage = string.Empty;
    /// <summary>
    /// Remembers the last reason that was printed, so the preview (rebuilt every frame) prints an
    /// invalid or unaffordable reason once per change instead of once per frame.
    /// </summary>
    private string _lastLoggedGateInvalidReason = string.Empty;

    /// <summary>
    /// Hero ids posted per wall layer, read by Build3DPostBanners during each rebuild.
    /// </summary>
    private Dictionary<WallLayer, List<string>> _postedHeroesByLayer = new();

    /// <summary>
    /// Holds every built 3D wall node; _previewContainer is its child so it hides along with the
    /// walls, and Rebuild3DWalls skips it when freeing children.
    /// </summary>
    private Node3D _wallsContainer;
    private Node3D _previewContainer;
    /// <summary>
    /// Press position and flag for the click-to-inspect path used outside build mode.
    /// </summary>
    private Vector2 _nonBuildMouseDownPos = Vector2.Zero;
    private bool _nonBuildMouseDown = false;

    /// <summary>
    /// Creates the 3D containers, materials and tier 1..3 tower and gate meshes up front, then
    /// subscribes to texture invalidation so the walls are re-skinned when art changes.
    /// </summary>
    public void Setup(GameLoopManager manager)
    {
        _manager = manager;
        Name = "CityWallsManager";
        ZIndex = 5; // Very high on 2D overlay canvas
        
        Ensure3DContainers();
        EnsureMaterials();
        PrecacheTowerAndGateMeshes();
        
        // Unsubscribing before subscribing leaves exactly one handler, even if Setup runs more
        // than once on this node.
        ArtTextureResolver.Invalidated -= ResetMaterials;
        ArtTextureResolver.Invalidated += ResetMaterials;
    }

    public override void _ExitTree()
    {
        // Removes the handler from the static event, so invalidation no longer calls into a node
        // that has left the tree.
        ArtTextureResolver.Invalidated -= ResetMaterials;
        base._ExitTree();
    }

    /// <summary>
    /// Clearing _wallMaterials is what makes EnsureMaterials build again, since it returns early
    /// while the cache has entries; gate meshes are cleared too so they regenerate. Rebuild3DWalls
    /// then replaces every instance, so nothing keeps the old materials.
    /// </summary>
    public void ResetMaterials()
    {
        _wallMaterials.Clear();
        _gateMeshCache.Clear();
        EnsureMaterials();
        Rebuild3DWalls();
    }

    /// <summary>
    /// Chooses a parent for the walls container in this order: the manager, the current scene, this
    /// node's parent, and finally this node. Because of that order the 3D nodes sit outside this
    /// Node2D whenever a manager or scene exists.
    /// </summary>
    private void Ensure3DContainers()
    {
        if (_wallsContainer == null)
        {
            _wallsContainer = new Node3D { Name = "Walls3DContainer" };
            if (_manager != null)
            {
                _manager.AddChild(_wallsContainer);
            }
            else
            {
                var tree = GetTree();
                if (tree?.CurrentScene != null)
                {
                    tree.CurrentScene.AddChild(_wallsContainer);
                }
                else
                {
                    (GetParent() ?? this).AddChild(_wallsContainer);
                }
            }
        }
        // The preview container is nested inside the walls container, so SetWalls3DVisible hides
        // the ghosts along with the walls.
        if (_previewContainer == null)
        {
            _previewContainer = new Node3D { Name = "WallPreviewContainer" };
            _wallsContainer.AddChild(_previewContainer);
        }
    }

    public void SetWalls3DVisible(bool visible)
    {
        if (_wallsContainer != null)
        {
            _wallsContainer.Visible = visible;
        }
    }

    /// <summary>
    /// Builds one material per tier, with 1 as wood, 2 as stone and 3 as iron, plus the two ghost
    /// materials; when wall materials already exist it returns immediately and the ghosts are left
    /// untouched.
    /// </summary>
    private void EnsureMaterials()
    {
        if (_wallMaterials.Count > 0) return;

        for (int tier = 1; tier <= 3; tier++)
        {
            // Any tier outside 2 and 3 gets the wood texture set, which matches how the tier 1..3
            // loop names files.
            string tierName = tier switch { 2 => "stone", 3 => "iron", _ => "wood" };

            // Load dedicated seamless PNGs
            Texture2D albedo = LoadTextureSafe($"res://assets/models/walls/textures/{tierName}_albedo.png");
            Texture2D normalMap = LoadTextureSafe($"res://assets/models/walls/textures/{tierName}_normal.png");
            Texture2D roughnessMap = LoadTextureSafe($"res://assets/models/walls/textures/{tierName}_roughness.png");
            Texture2D emissionTex = null;

            // The tint is seen only when no albedo texture loads; once a texture is used, the
            // albedo color becomes white so the texture is not darkened.
            Color tintColor = tier switch
            {
                2 => new Color(0.55f, 0.52f, 0.47f, 1f), // Stone Gray
                3 => new Color(0.18f, 0.22f, 0.24f, 1f), // Iron Slate
                _ => new Color(0.35f, 0.24f, 0.14f, 1f), // Oak Brown
            };

            var mat = new StandardMaterial3D
            {
                AlbedoColor = tintColor,
                Roughness = tier == 2 ? 0.82f : (tier == 3 ? 0.60f : 0.88f),
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
                TextureRepeat = true,
                CullMode = BaseMaterial3D.CullModeEnum.Back
            };

            // Textures of 1×1 or smaller count as missing, so a placeholder pixel does not replace
            // the tint.
            bool hasAlbedo = albedo != null && albedo.GetWidth() > 1 && albedo.GetHeight() > 1;
            if (hasAlbedo)
            {
                mat.AlbedoColor = Colors.White;
                mat.AlbedoTexture = albedo;
            }

            if (roughnessMap != null) mat.RoughnessTexture = roughnessMap;
            
            if (normalMap != null)
            {
                mat.NormalEnabled = true;
                mat.NormalTexture = normalMap;
                mat.NormalScale = 1.0f;
            }

            // Non-tiling luminous sigil ONLY for Legendary Iron
            bool emissionLoaded = false;
            // Emission is applied only to tier 3, and only when both the albedo and an
            // uncompressed emission texture larger than 1×1 loaded. Passing false to
            // LoadTextureSafe makes it reject a CompressedTexture2D from the resolver fallback.
            if (tier == 3)
            {
                emissionTex = LoadTextureSafe("res://assets/models/walls/textures/iron_emission.png", false);
                emissionLoaded = emissionTex != null
                                 && emissionTex is not CompressedTexture2D
                                 && emissionTex.GetWidth() > 1
                                 && emissionTex.GetHeight() > 1;

                if (hasAlbedo && emissionLoaded)
                {
                    mat.EmissionEnabled = true;
                    mat.EmissionTexture = emissionTex;
                    mat.Emission = Colors.White; // Keep base color intact
                    mat.EmissionEnergyMultiplier = 0.8f;
                }
                // Set explicitly to zero for the iron tier, so its look comes from the tint,
                // roughness and textures.
                mat.Metallic = 0f; // Purely dielectric metal but tinted
            }

            // Builds the diagnostic text; the printed emission flag reflects whether emission was
            // actually enabled, not just whether a texture was loaded.
            string albedoDesc = hasAlbedo ? $"{albedo.GetType().Name} {albedo.GetWidth()}x{albedo.GetHeight()}" : "none";
            string emissionDesc = emissionTex != null
                ? $"{emissionTex.GetType().Name} {emissionTex.GetWidth()}x{emissionTex.GetHeight()}"
                : "none";
            GD.Print($"[CityWallsManager] Material tier={tierName} albedo={hasAlbedo} {albedoDesc} normal={normalMap != null} roughness={roughnessMap != null} emission={hasAlbedo && emissionLoaded} {emissionDesc}");

            // Every tier 1..3 gets an entry, so _wallMaterials.Count > 0 afterwards and later
            // calls to EnsureMaterials exit early.
            _wallMaterials[tier] = mat;
        }

        // Create preview ghost materials
        _ghostAffordableMat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.25f, 1f, 0.4f, 0.65f),
            EmissionEnabled = true,
            Emission = new Color(0.18f, 0.88f, 0.32f, 1f),
            EmissionEnergyMultiplier = 1.2f,
            CullMode = BaseMaterial3D.CullModeEnum.Back
        };

        // Same settings as the affordable ghost except the red albedo and emission; both ghosts
        // are alpha-transparent so the terrain shows through.
        _ghostUnaffordableMat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(1f, 0.22f, 0.22f, 0.65f),
            EmissionEnabled = true,
            Emission = new Color(0.92f, 0.15f, 0.15f, 1f),
            EmissionEnergyMultiplier = 1.2f,
            CullMode = BaseMaterial3D.CullModeEnum.Back
        };
    }

    /// <summary>
    /// Builds tower and gate meshes for tiers 1..3 ahead of time; the Build3D methods still build
    /// on a cache miss, for example after ResetMaterials clears the gate cache.
    /// </summary>
    private void PrecacheTowerAndGateMeshes()
    {
        for (int tier = 1; tier <= 3; tier++)
        {
            _towerMeshCache[tier] = BuildTowerMesh(tier);
            _gateMeshCache[tier] = BuildGatehouseMesh(tier);
        }
    }

    public static Texture2D LoadTextureSafe(string resPath, bool allowCompressedFallback = true)
    {
        if (string.IsNullOrEmpty(resPath)) return null;
        // A path containing "_emission" is treated as an emission texture even when
        // allowCompressedFallback is true; for example, "iron_emission.png" still rejects a
        // compressed resolver result.
        bool isEmission = !allowCompressedFallback || resPath.Contains("_emission", StringComparison.OrdinalIgnoreCase);
        try
        {
            // Decode real PNG pixels straight from the file.
            if (resPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
                && FileAccess.FileExists(resPath))
            {
                byte[] wallPngBytes = FileAccess.GetFileAsBytes(resPath);
                // The bytes are used only when the open reported Ok and at least one byte was
                // read; otherwise control falls through to the resolver.
                if (FileAccess.GetOpenError() == Error.Ok && wallPngBytes is { Length: > 0 })
                {
                    var wallPixelTexture = StreamedContent.TryDecodeTextureFromBufferSafe(
                        wallPngBytes, resPath, generateMipmaps: true);
                    if (wallPixelTexture != null
                        && wallPixelTexture.GetWidth() > 1
                        && wallPixelTexture.GetHeight() > 1)
                    {
                        return wallPixelTexture;
                    }
                }
            }

            // Paths containing "_normal" are loaded with the normal-map usage; every other path,
            // emission included, uses plain Pbr.
            var usage = resPath.Contains("_normal", StringComparison.OrdinalIgnoreCase)
                ? ArtUsage.PbrNormal
                : ArtUsage.Pbr;
            var tex = ArtTextureResolver.Load(resPath, usage);
            if (tex != null && tex.GetWidth() > 1 && tex.GetHeight() > 1)
            {
                // The compressed check applies only to the resolver fallback; a texture decoded
                // directly from the file bytes is returned before this point.
                if (isEmission && tex is CompressedTexture2D)
                {
                    GD.PrintErr($"[CityWallsManager] Rejecting CompressedTexture2D for emission texture: {resPath}");
                    return null;
                }
                return tex;
            }
            GD.PrintErr($"[CityWallsManager] Failed to load texture: {resPath}");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[CityWallsManager] Error loading texture {resPath}: {e.Message}");
        }
        return null;
    }

    /// <summary>
    /// A null layer or segment list becomes an empty list, and a null tower list keeps the old
    /// towers. The 2D overlay and the 3D walls are both refreshed right away.
    /// </summary>
    public void UpdateWallsData(List<WallLayerDto> layers, List<WallSegmentDto> segments, List<CityWallTowerDto> wallTowers = null)
    {
        _layers = layers ?? new List<WallLayerDto>();
        _segments = segments ?? new List<WallSegmentDto>();
        if (wallTowers != null) _wallTowers = wallTowers;
        QueueRedraw();
        Rebuild3DWalls();
    }

    public void OpenDefensePostsForSelected()
    {
        // Opens the defense panel for the layer currently chosen for building.
        _manager?.OpenWallDefensePanel(SelectedLayer);
    }

    /// <summary>
    /// Copies the dictionary so that later changes to the caller's dictionary do not affect this
    /// one; the inner lists are still the caller's own lists.
    /// </summary>
    public void UpdateWallPostMarkers(Dictionary<WallLayer, List<string>> posts)
    {
        _postedHeroesByLayer = posts != null
            ? new Dictionary<WallLayer, List<string>>(posts)
            : new Dictionary<WallLayer, List<string>>();
        Rebuild3DWalls();
    }

    /// <summary>
    /// Resets all drag and hover state and removes ghosts, whichever mode is being entered. It also
    /// turns off the camera's left-drag while building, so that left drags draw walls instead of
    /// panning.
    /// </summary>
    public void SetBuildMode(bool enabled)
    {
        IsBuildMode = enabled;
        _isDragging = false;
        _hasPendingStart = false;
        _dragStart = Vector2.Zero;
        _dragEnd = Vector2.Zero;
        _hoverGroundPos = Vector2.Zero;
        _isHoveringCorner = false;
        
        ClearPreview();

        if (CityCamera.Instance != null)
        {
            CityCamera.Instance.CanLeftDrag = !enabled;
        }
        
        QueueRedraw();
    }

    // Zoom-aware snap radius: a fixed screen distance converted to map units
    private float GetSnapRadius()
    {
        // Converts 30 screen pixels into map units and clamps the result to 25..75. Zoom 1 gives
        // 30; zoom 2 gives 15, raised to 25; without a camera, zoom 0.38 gives about 79, capped at
        // 75. Zoom is floored at 0.1 to avoid dividing by zero.
        var cam = CityCamera.Instance;
        float zoom = cam != null ? Mathf.Max(0.1f, cam.Zoom.X) : 0.38f;
        float screenRadius = 30f; // 30 screen pixels is physically comfortable to click
        return Mathf.Clamp(screenRadius / zoom, 25f, 75f);
    }

    public Vector2 ScreenToGround2D(Vector2 mouseScreenPos)
    {
        // When the projection fails, the last hover point is returned, so a miss does not jump the
        // cursor to the origin.
        if (CityMapCoords.TryScreenToMap(mouseScreenPos, out var map))
            return map;
        return _hoverGroundPos;
    }

    /// <summary>
    /// Outside build mode it only removes stray ghosts. In gate mode it runs the gate preview and
    /// stops. Otherwise it snaps the hover point to a nearby corner and, while a drag or pending
    /// start is active, recomputes the drag end and ghost every frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsBuildMode)
        {
            if (_previewContainer != null && _previewContainer.GetChildCount() > 0)
                ClearPreview();
            return;
        }

        Vector2 mouseScreen = GetViewport().GetMousePosition();
        Vector2 mouseGround = ScreenToGround2D(mouseScreen);
        
        // Corner snapping is turned off in gate mode, because the gate preview works directly from
        // the raw mouse point.
        if (ActiveTool == "Gate")
        {
            _isHoveringCorner = false;
            _hoverGroundPos = mouseGround;
            UpdateGateHoverPreview(mouseGround);
            QueueRedraw();
            return;
        }

        // Leaving gate mode clears the gate tooltip state, so _Draw falls back to the wall guides.
        _hasGatePreview = false;
        _lastLoggedGateInvalidReason = string.Empty;

        // Corner / Neighbor Snap calculation
        float snapRadius = GetSnapRadius();
        if (TryFindNearbyCorner(mouseScreen, mouseGround, snapRadius, out var nearCorner))
        {
            _isHoveringCorner = true;
            _hoveredCornerPos = nearCorner;
            _hoverGroundPos = nearCorner;
        }
        else
        {
            _isHoveringCorner = false;
            _hoverGroundPos = mouseGround;
        }

        // The drag end is recomputed from the raw mouse point, not the snapped hover point;
        // UpdateDragTarget does its own corner snap.
        if (_isDragging || _hasPendingStart)
        {
            UpdateDragTarget(mouseGround);
            Update3DPreview();
            QueueRedraw();
        }
        else
        {
            // Checking the child count first avoids queuing frees every frame while idle.
            if (_previewContainer != null && _previewContainer.GetChildCount() > 0)
            {
                ClearPreview();
            }
            QueueRedraw();
        }
    }

    /// <summary>
    /// Outside build mode, a left press and release on a wall opens its info panel. Inside build
    /// mode, left buttons go to OnLeftMouseDown and OnLeftMouseUp, while right-click and Escape
    /// first cancel a drag and, on a second press, exit build mode.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Click-to-open wall inspect even when build mode is OFF.
        if (!IsBuildMode)
        {
            // Does nothing without a manager, when this node is hidden, or while a modal or UI
            // element has the mouse, so a click on a panel does not also inspect a wall.
            if (_manager == null || !IsVisibleInTree()) return;
            if (_manager.IsModalMenuOpen() || _manager.IsMouseOverUI())
                return;

            if (@event is InputEventMouseButton nb && nb.ButtonIndex == MouseButton.Left)
            {
                if (nb.Pressed)
                {
                    // Only a release that follows a press recorded here counts, so a press that
                    // began elsewhere cannot open the inspector.
                    _nonBuildMouseDown = true;
                    _nonBuildMouseDownPos = GetViewport().GetMousePosition();
                }
                else if (_nonBuildMouseDown)
                {
                    _nonBuildMouseDown = false;
                    // A real click stays close to the press origin.
                    if (GetViewport().GuiGetHoveredControl() is BuildingSlot) return;
                    var upPos = GetViewport().GetMousePosition();
                    // Movement of 8 pixels or more between press and release is treated as a drag,
                    // for example camera panning, and not as a click.
                    if (upPos.DistanceTo(_nonBuildMouseDownPos) >= 8f)
                        return;
                    var inspGround = ScreenToGround2D(upPos);
                    var hit = FindSegmentAt(inspGround);
                    if (hit != null)
                        _manager.OpenWallInfo(hit);
                }
            }
            return;
        }

        // Build-mode input is ignored entirely while a modal is open or the mouse is over UI.
        if (GameLoopManager.Instance != null)
        {
            if (GameLoopManager.Instance.IsModalMenuOpen() || GameLoopManager.Instance.IsMouseOverUI()) return;
        }

        if (@event is InputEventMouseButton mb)
        {
            Vector2 mouseScreen = GetViewport().GetMousePosition();
            Vector2 mouseGround = ScreenToGround2D(mouseScreen);

            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed)
                {
                    OnLeftMouseDown(mouseGround);
                }
                else
                {
                    OnLeftMouseUp(mouseGround);
                }
            }
            else if (mb.ButtonIndex == MouseButton.Right && mb.Pressed)
            {
                // First right-click cancels an active or pending drag; right-click with no drag
                // leaves build mode and tells the manager.
                if (_isDragging || _hasPendingStart)
                {
                    // Cancel pending or active drag
                    _isDragging = false;
                    _hasPendingStart = false;
                    _dragStart = Vector2.Zero;
                    _dragEnd = Vector2.Zero;
                    ClearPreview();
                    _manager?.Log("Wall placement canceled.");
                    QueueRedraw();
                }
                else
                {
                    SetBuildMode(false);
                    _manager?.OnWallBuildModeClosed();
                }
            }
        }
        else if (@event is InputEventKey ke && ke.Pressed)
        {
            // Escape mirrors the right-click behaviour: it cancels a drag first, then closes build
            // mode.
            if (ke.Keycode == Key.Escape)
            {
                if (_hasPendingStart || _isDragging)
                {
                    _hasPendingStart = false;
                    _isDragging = false;
                    _dragStart = Vector2.Zero;
                    _dragEnd = Vector2.Zero;
                    ClearPreview();
                    _manager?.Log("Wall placement canceled.");
                    QueueRedraw();
                }
                else
                {
                    SetBuildMode(false);
                    _manager?.OnWallBuildModeClosed();
                }
            }
        }
    }

    /// <summary>
    /// Sends the press to the handler for the active tool. Gate, Inspect and Demolish act on the
    /// segment under the cursor. The wall tool either finishes a pending start or begins a new
    /// drag.
    /// </summary>
    private void OnLeftMouseDown(Vector2 groundPos)
    {
        if (ActiveTool == "Gate")
        {
            var clickedSeg = FindSegmentAt(groundPos);
            if (clickedSeg == null)
            {
                _manager?.Log("ℹ️ Click directly on an existing wall segment to place a fortified gatehouse.");
                return;
            }

            // A gate is placed only after the plan is valid and then affordable, each failure
            // being logged separately; the server receives the plan's centre rather than the raw
            // click point.
            var plan = EvaluateGatePlacement(clickedSeg, groundPos, out bool canAfford, out string costLabel);
            if (!plan.IsValid)
            {
                _manager?.Log("❌ " + plan.ErrorMessage);
                return;
            }

            if (!canAfford)
            {
                _manager?.Log($"❌ Insufficient resources to build gate! Need {costLabel}.");
                return;
            }

            PlaceGate(clickedSeg.Id, plan.CenterX, plan.CenterY);
        }
        else if (ActiveTool == "Inspect")
        {
            var targetSeg = FindSegmentAt(groundPos);
            if (targetSeg != null)
            {
                _manager?.OpenWallInfo(targetSeg);
            }
            else
            {
                _manager?.Log("ℹ️ Click a wall segment to inspect it.");
            }
        }
        else if (ActiveTool == "Demolish")
        {
            var targetSeg = FindSegmentAt(groundPos);
            if (targetSeg != null)
            {
                DemolishSegment(targetSeg.Id);
            }
            else
            {
                _manager?.Log("ℹ️ Click directly on an existing wall segment to demolish it.");
            }
        }
        else
        {
            Vector2 mouseScreen = GetViewport().GetMousePosition();
            // Prefers the corner highlighted this frame; otherwise it snaps to a corner, then to a
            // tile step on a nearby segment, then uses the raw point.
            Vector2 effectivePos = _isHoveringCorner ? _hoveredCornerPos : SnapToNearestCornerOrGround(mouseScreen, groundPos);

            // This is the second click of a click-click placement: the end is recomputed from the
            // raw click so the last mouse move is not lost, and the line is built only if it has a
            // length.
            if (_hasPendingStart && _dragStart != Vector2.Zero)
            {
                UpdateDragTarget(groundPos);
                _hasPendingStart = false;
                _isDragging = false;
                ClearPreview();
                
                if (_dragTileCount > 0 && _dragStart != _dragEnd)
                {
                    BuildWallLine(_dragStart, _dragEnd);
                }
                _dragStart = Vector2.Zero;
                _dragEnd = Vector2.Zero;
                QueueRedraw();
            }
            else
            {
                // A fresh press starts a drag from the snapped point, with zero tiles until the
                // mouse moves at least 10 units.
                _isDragging = true;
                _hasPendingStart = false;
                _dragStart = effectivePos;
                _dragEnd = _dragStart;
                _dragTileCount = 0;
                _canAfford = true;
                QueueRedraw();
            }
        }
    }

    /// <summary>
    /// Within 10 units of the start, the end collapses onto the start with zero tiles. A corner
    /// found more than 20 units away becomes the end, with round(distance / TileStep) tiles and at
    /// least 1. Otherwise the direction snaps to the nearest 45° and the length to whole tiles. For
    /// example, delta (100, 30) has an angle of about 0.29 rad, which is 0.37 eighth-turns and
    /// rounds to 0, so the axis is (1, 0) and the end is start + (tiles × TileStep, 0) with tiles =
    /// max(1, round(100 / TileStep)).
    /// </summary>
    private void UpdateDragTarget(Vector2 groundPos)
    {
        if (_dragStart == Vector2.Zero) return;

        Vector2 delta = groundPos - _dragStart;
        if (delta.Length() < 10f)
        {
            _dragEnd = _dragStart;
            _dragTileCount = 0;
            return;
        }

        Vector2 mouseScreen = GetViewport().GetMousePosition();
        float snapRadius = GetSnapRadius();
        
        if (TryFindNearbyCorner(mouseScreen, groundPos, snapRadius, out var cornerEnd) && cornerEnd.DistanceTo(_dragStart) > 20f)
        {
            _dragEnd = cornerEnd;
            _isSnappedEnd = true;
            float dist = (_dragEnd - _dragStart).Length();
            _dragTileCount = Mathf.Max(1, (int)Mathf.Round(dist / TileStep));
        }
        else
        {
            _isSnappedEnd = false;
            // Lock direction to 45-degree steps and length to whole tiles
            float snappedAngle = Mathf.Round(Mathf.Atan2(delta.Y, delta.X) / (Mathf.Pi / 4f)) * (Mathf.Pi / 4f);
            Vector2 axis = new Vector2(Mathf.Cos(snappedAngle), Mathf.Sin(snappedAngle));
            // Flooring the projection at one TileStep guarantees at least one tile once the mouse
            // is past the 10-unit dead zone.
            float projectedLen = Mathf.Max(TileStep, delta.Dot(axis));
            int tiles = Mathf.Max(1, (int)Mathf.Round(projectedLen / TileStep));
            _dragTileCount = tiles;
            _dragEnd = _dragStart + axis * (tiles * TileStep);
        }

        // With no manager all stocks read as 0, so any positive cost is unaffordable; the preview
        // color follows this result.
        CalculateCost(_dragTileCount, SelectedTier, out _costWood, out _costStone, out _costIron);
        double haveWood = _manager?.Wood ?? 0;
        double haveStone = _manager?.Stone ?? 0;
        double haveIron = _manager?.Iron ?? 0;
        
        _canAfford = haveWood >= _costWood && haveStone >= _costStone && haveIron >= _costIron;
        _previewColor = _canAfford ? new Color(0.2f, 1f, 0.35f, 0.85f) : new Color(1f, 0.2f, 0.2f, 0.85f);
    }

    /// <summary>
    /// On release after a drag: a line with a length is built at once. A release at the start point
    /// instead turns the press into an anchored pending start for click-click placement. A drag
    /// without a start point simply resets.
    /// </summary>
    private void OnLeftMouseUp(Vector2 groundPos)
    {
        if (!_isDragging) return;
        _isDragging = false;

        if (_dragTileCount > 0 && _dragStart != _dragEnd && _dragStart != Vector2.Zero)
        {
            // Valid wall length -> build immediately
            _hasPendingStart = false;
            ClearPreview();
            BuildWallLine(_dragStart, _dragEnd);
            _dragStart = Vector2.Zero;
            _dragEnd = Vector2.Zero;
        }
        else if (_dragStart != Vector2.Zero)
        {
            // Single click without drag -> anchor start point (Click 1)
            _hasPendingStart = true;
            _dragEnd = _dragStart;
            _manager?.Log("📍 Wall start set! Move mouse to destination and click to place wall (or Right-Click to cancel).");
            QueueRedraw();
        }
        else
        {
            _hasPendingStart = false;
            ClearPreview();
        }
    }

    /// <summary>
    /// Relies on _canAfford and the costs from the most recent UpdateDragTarget rather than
    /// checking again. The endpoints are rounded to integer map coordinates for the server, and
    /// only a successful response triggers a state fetch, which is handed to the manager.
    /// </summary>
    private async void BuildWallLine(Vector2 startPos, Vector2 endPos)
    {
        if (!_canAfford)
        {
            _manager?.Log($"❌ Insufficient resources! Need {_costWood} Wood, {_costStone} Stone, {_costIron} Iron.");
            QueueRedraw();
            return;
        }

        int sx = (int)Mathf.Round(startPos.X);
        int sy = (int)Mathf.Round(startPos.Y);
        int ex = (int)Mathf.Round(endPos.X);
        int ey = (int)Mathf.Round(endPos.Y);

        _manager?.Log($"🧱 Constructing 3D fortifications from ({sx}, {sy}) to ({ex}, {ey})...");

        var resp = await NetworkClient.Instance.BuildWallLineAsync(SelectedLayer, SelectedTier, sx, sy, ex, ey);
        _manager?.Log(resp.Message);
        
        if (resp.Success)
        {
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) _manager?.HandleStateReceived(state);
        }

        QueueRedraw();
    }

    /// <summary>
    /// Gives WallRules a snapshot of only the clicked segment's layer, together with the total
    /// segment count across all layers. The cost comes from the clicked segment's tier, and the
    /// label names only the first non-zero resource: wood, otherwise stone, otherwise iron.
    /// </summary>
    private GatePlacementPlan EvaluateGatePlacement(WallSegmentDto clicked, Vector2 groundPos, out bool canAfford, out string costLabel)
    {
        var snapshots = new List<GateWallSegmentInput>();
        foreach (var seg in _segments)
        {
            if (seg.Layer == clicked.Layer)
                snapshots.Add(new GateWallSegmentInput(seg.Id, seg.Tier, seg.StartX, seg.StartY,
                    seg.EndX, seg.EndY, seg.HasGate, seg.CurrentHealth, seg.MaxHealth, seg.IsBreached));
        }

        var plan = WallRules.TryPlanGatePlacement(
            snapshots, clicked.Id, groundPos.X, groundPos.Y, _segments.Count);

        var (reqWood, reqStone, reqIron) = WallRules.GetGatePlacementCost(clicked.Tier);
        double haveWood = _manager?.Wood ?? 0;
        double haveStone = _manager?.Stone ?? 0;
        double haveIron = _manager?.Iron ?? 0;

        canAfford = haveWood >= reqWood && haveStone >= reqStone && haveIron >= reqIron;
        costLabel = reqWood > 0 ? $"{reqWood} Wood" : reqStone > 0 ? $"{reqStone} Stone" : $"{reqIron} Iron";
        return plan;
    }

    /// <summary>
    /// Runs every frame in gate mode and rebuilds the ghost gate from scratch. An invalid plan
    /// still shows a red ghost centred on the segment midpoint, so the preview follows the mouse
    /// even when placement is refused.
    /// </summary>
    private void UpdateGateHoverPreview(Vector2 groundPos)
    {
        ClearPreview();
        _hasGatePreview = false;
        if (_previewContainer == null) return;

        if (GameLoopManager.Instance != null)
        {
            if (GameLoopManager.Instance.IsModalMenuOpen() || GameLoopManager.Instance.IsMouseOverUI())
            {
                return;
            }
        }

        // When the mouse is not over a segment, the logged reason is reset, so the next invalid
        // hover prints again.
        var clicked = FindSegmentAt(groundPos);
        if (clicked == null)
        {
            _lastLoggedGateInvalidReason = string.Empty;
            return;
        }

        var plan = EvaluateGatePlacement(clicked, groundPos, out bool canAfford, out string costLabel);
        // The ghost and the gate-type name use the clicked tier clamped to 1..3.
        int tier = Math.Clamp(clicked.Tier, 1, 3);

        Vector2 finalStart, finalEnd, finalCenter;
        if (plan.IsValid)
        {
            finalStart = new Vector2((float)plan.GateStartX, (float)plan.GateStartY);
            finalEnd = new Vector2((float)plan.GateEndX, (float)plan.GateEndY);
            finalCenter = new Vector2((float)plan.CenterX, (float)plan.CenterY);
        }
        else
        {
            // Fallback straight-cut preview geometry so visual remains fluid
            Vector2 origStart = new Vector2(clicked.StartX, clicked.StartY);
            Vector2 origEnd = new Vector2(clicked.EndX, clicked.EndY);
            Vector2 delta = origEnd - origStart;
            Vector2 segDir = delta.Length() > 0.1f ? delta.Normalized() : Vector2.Right;
            finalCenter = (origStart + origEnd) * 0.5f;
            // Using TileStep as the half span makes the fallback gate cover two tiles centred on
            // the midpoint, the same ±TileStep width as the gatehouse mesh.
            float halfGateSpan = TileStep;
            finalStart = finalCenter - segDir * halfGateSpan;
            finalEnd = finalCenter + segDir * halfGateSpan;
        }

        bool isConfirmReady = plan.IsValid && canAfford;
        _hasGatePreview = true;
        _gatePreviewValid = plan.IsValid;
        _gatePreviewAffordable = canAfford;
        _gatePreviewStart = finalStart;
        _gatePreviewEnd = finalEnd;
        _gatePreviewCenter = finalCenter;
        _gatePreviewTier = tier;

        // The tooltip text is chosen in priority order: an invalid plan, then an unaffordable one,
        // then ready to place. The console line is printed only when the reason text changes.
        if (!plan.IsValid)
        {
            _gatePreviewMessage = "❌ " + plan.ErrorMessage;
            if (_lastLoggedGateInvalidReason != plan.ErrorMessage)
            {
                _lastLoggedGateInvalidReason = plan.ErrorMessage;
                GD.Print("[CityWallsManager] Gate preview invalid: " + plan.ErrorMessage);
            }
        }
        else if (!canAfford)
        {
            string costStr = $"Need {costLabel}";
            _gatePreviewMessage = $"❌ Insufficient resources ({costStr})";
            if (_lastLoggedGateInvalidReason != costStr)
            {
                _lastLoggedGateInvalidReason = costStr;
                GD.Print("[CityWallsManager] Gate preview unaffordable: " + costStr);
            }
        }
        else
        {
            _gatePreviewMessage = $"🚪 {WallRules.GetGateTypeName(tier)} Gate ({costLabel})\n[✓ Click to Place]";
            _lastLoggedGateInvalidReason = string.Empty;
        }

        // Green only when the plan is both valid and affordable; a valid but unaffordable gate
        // shows red.
        Material matOverride = isConfirmReady ? _ghostAffordableMat : _ghostUnaffordableMat;
        Build3DIntegratedGate(finalStart, finalEnd, tier, _previewContainer, matOverride);
    }

    /// <summary>
    /// On success the ghost is dropped before fetching state, so the placed gate is not drawn over
    /// its own preview.
    /// </summary>
    private async void PlaceGate(int segmentId, int clickX, int clickY)
    {
        _manager?.Log("🚪 Placing fortified 3D gatehouse along wall segment...");

        var resp = await NetworkClient.Instance.PlaceGateOnSegmentAsync(segmentId, clickX, clickY);
        _manager?.Log(resp.Message);

        if (resp.Success)
        {
            ClearPreview();
            _hasGatePreview = false;
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) _manager?.HandleStateReceived(state);
        }
        QueueRedraw();
    }

    /// <summary>
    /// Asks the server to remove the segment and, if it succeeds, refreshes state through the
    /// manager; no client-side check runs beforehand.
    /// </summary>
    private async void DemolishSegment(int segmentId)
    {
        _manager?.Log("🔨 Demolishing wall segment...");

        var resp = await NetworkClient.Instance.DemolishWallSegmentAsync(segmentId);
        _manager?.Log(resp.Message);

        if (resp.Success)
        {
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null) _manager?.HandleStateReceived(state);
        }
        QueueRedraw();
    }

    /// <summary>
    /// Checks in priority order: a corner within the screen or map radius, then a tile-stepped
    /// point on a segment within 0.6 × the snap radius, then the raw point. Vector2.Zero from
    /// FindPointOnNearbySegment means nothing was found.
    /// </summary>
    private Vector2 SnapToNearestCornerOrGround(Vector2 mouseScreen, Vector2 groundPos)
    {
        float snapRadius = GetSnapRadius();
        if (TryFindNearbyCorner(mouseScreen, groundPos, snapRadius, out Vector2 corner))
        {
            return corner;
        }
        Vector2 onSeg = FindPointOnNearbySegment(groundPos, snapRadius * 0.6f);
        if (onSeg != Vector2.Zero) return onSeg;
        return groundPos;
    }

    /// <summary>
    /// The first pass compares the mouse with every segment endpoint projected to the screen at a
    /// tier-based height, strictly closer than 28 pixels. If any projection succeeds within that
    /// distance, the map-distance pass is skipped; otherwise the closest endpoint within radius map
    /// units wins.
    /// </summary>
    private bool TryFindNearbyCorner(Vector2 mouseScreen, Vector2 groundPos, float radius, out Vector2 corner)
    {
        corner = Vector2.Zero;
        bool found = false;
        float bestScreenDist = 28f;
        Vector2 bestCorner = Vector2.Zero;

        foreach (var seg in _segments)
        {
            Vector2 s = new Vector2(seg.StartX, seg.StartY);
            Vector2 e = new Vector2(seg.EndX, seg.EndY);

            // The probe height is (tower height + 10) / 2, giving 16 for tier 1, 18 for tier 2 and
            // 20 for tier 3.
            float cornerElevation = ((seg.Tier == 3 ? 30f : seg.Tier == 2 ? 26f : 22f) + 10f) * 0.5f;
            if (CityMapCoords.TryMapToScreen(s, cornerElevation, out Vector2 sScreen))
            {
                float d = mouseScreen.DistanceTo(sScreen);
                if (d < bestScreenDist)
                {
                    bestScreenDist = d;
                    bestCorner = s;
                    found = true;
                }
            }
            if (CityMapCoords.TryMapToScreen(e, cornerElevation, out Vector2 eScreen))
            {
                float d = mouseScreen.DistanceTo(eScreen);
                if (d < bestScreenDist)
                {
                    bestScreenDist = d;
                    bestCorner = e;
                    found = true;
                }
            }
        }

        if (found)
        {
            corner = bestCorner;
            return true;
        }

        // Fallback to absolute map distance if perspective screen projection is unsupported
        bool foundMap = false;
        // The radius from the caller bounds this pass; only an endpoint strictly closer than it
        // can match.
        float bestMapDist = radius;
        Vector2 bestMapCorner = Vector2.Zero;
        foreach (var seg in _segments)
        {
            Vector2 s = new Vector2(seg.StartX, seg.StartY);
            float dS = s.DistanceTo(groundPos);
            if (dS < bestMapDist)
            {
                bestMapDist = dS; bestMapCorner = s; foundMap = true;
            }
            Vector2 e = new Vector2(seg.EndX, seg.EndY);
            float dE = e.DistanceTo(groundPos);
            if (dE < bestMapDist)
            {
                bestMapDist = dE; bestMapCorner = e; foundMap = true;
            }
        }

        if (foundMap)
        {
            corner = bestMapCorner;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Projects the point onto each segment, clamps it to the segment, rounds the distance from the
    /// segment start to whole tiles and clamps again. For example, a projection of 1.3 × TileStep
    /// becomes 1 × TileStep. It returns the closest such point within maxDist, or Vector2.Zero when
    /// none is found; segments shorter than 1 unit are skipped.
    /// </summary>
    private Vector2 FindPointOnNearbySegment(Vector2 pos, float maxDist)
    {
        Vector2 best = Vector2.Zero;
        float min = maxDist;

        foreach (var seg in _segments)
        {
            Vector2 s = new Vector2(seg.StartX, seg.StartY);
            Vector2 e = new Vector2(seg.EndX, seg.EndY);
            Vector2 delta = e - s;
            float segLen = delta.Length();
            if (segLen < 1f) continue;
            Vector2 dir = delta / segLen;

            float proj = (pos - s).Dot(dir);
            float clamped = Mathf.Clamp(proj, 0f, segLen);
            // Snapping is measured from each segment's start point, so the snapped positions line
            // up with that segment's own tile steps.
            float snapped = Mathf.Round(clamped / TileStep) * TileStep;
            snapped = Mathf.Clamp(snapped, 0f, segLen);

            Vector2 projected = s + dir * snapped;
            float d = pos.DistanceTo(projected);
            if (d < min)
            {
                min = d; best = projected;
            }
        }

        return best;
    }

    /// <summary>
    /// A hit in screen space, within 14 pixels of the segment projected at 20, 24 or 28 height by
    /// tier, takes priority over any hit in map space within 55 units. Using &lt;= lets a later
    /// segment at an equal distance replace an earlier one.
    /// </summary>
    private WallSegmentDto FindSegmentAt(Vector2 groundPos)
    {
        Vector2 mouseScreen = GetViewport().GetMousePosition();

        WallSegmentDto best = null;
        float bestScreenDist = 14f; // pixels

        WallSegmentDto bestMap = null;
        float bestMapDist = 55f; // map units

        foreach (var seg in _segments)
        {
            Vector2 s = new Vector2(seg.StartX, seg.StartY);
            Vector2 e = new Vector2(seg.EndX, seg.EndY);
            float elev = seg.Tier == 3 ? 28f : (seg.Tier == 2 ? 24f : 20f);

            if (CityMapCoords.TryMapToScreen(s, elev, out Vector2 sScreen) &&
                CityMapCoords.TryMapToScreen(e, elev, out Vector2 eScreen))
            {
                float sd = DistanceToSegment(mouseScreen, sScreen, eScreen);
                if (sd <= bestScreenDist)
                {
                    bestScreenDist = sd;
                    best = seg;
                }
            }

            float d = DistanceToSegment(groundPos, s, e);
            if (d <= bestMapDist)
            {
                bestMapDist = d;
                bestMap = seg;
            }
        }

        return best ?? bestMap;
    }

    /// <summary>
    /// Clamps the projection parameter to 0..1 so the distance is to the segment rather than the
    /// infinite line. For example, a = (0,0), b = (10,0), p = (15,3) gives t = 1.5, clamped to 1,
    /// and a distance of √34 ≈ 5.83. A zero-length segment measures to a.
    /// </summary>
    private float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float abLen2 = ab.LengthSquared();
        if (abLen2 == 0) return p.DistanceTo(a);

        float t = Mathf.Clamp((p - a).Dot(ab) / abLen2, 0f, 1f);
        Vector2 projection = a + t * ab;
        return p.DistanceTo(projection);
    }

    /// <summary>
    /// Cost per tile, multiplied by the tile count. Three tier 2 tiles cost 45 wood, 120 stone and
    /// 15 iron. Any tier other than 2 or 3 uses the tier 1 prices.
    /// </summary>
    private void CalculateCost(int units, int tier, out int wood, out int stone, out int iron)
    {
        switch (tier)
        {
            case 2:
                wood = units * 15;
                stone = units * 40;
                iron = units * 5;
                break;
            case 3:
                wood = units * 10;
                stone = units * 40;
                iron = units * 60;
                break;
            default:
                wood = units * 20;
                stone = units * 5;
                iron = 0;
                break;
        }
    }

    /// <summary>
    /// QueueFree frees the children at the end of the frame, so code running later in the same
    /// frame may still see them in the container.
    /// </summary>
    private void ClearPreview()
    {
        if (_previewContainer == null) return;
        foreach (var child in _previewContainer.GetChildren())
        {
            child.QueueFree();
        }
    }

    /// <summary>
    /// Draws the ghost wall span and a ghost corner tower at each end. It clears first and returns
    /// early unless build mode is on, a drag or pending start is active, and both ends are set and
    /// different.
    /// </summary>
    private void Update3DPreview()
    {
        if (_previewContainer == null) return;
        ClearPreview();

        if (!IsBuildMode || (!_isDragging && !_hasPendingStart) || _dragStart == _dragEnd || _dragStart == Vector2.Zero || _dragEnd == Vector2.Zero)
            return;

        int tier = Math.Clamp(SelectedTier, 1, 3);
        Material matOverride = _canAfford ? _ghostAffordableMat : _ghostUnaffordableMat;

        Build3DWallSpan(_dragStart, _dragEnd, tier, _previewContainer, matOverride);
        Build3DCornerTower(_dragStart, tier, _previewContainer, matOverride);
        Build3DCornerTower(_dragEnd, tier, _previewContainer, matOverride);
    }

    // Rebuild 3D wall meshes
    private void Rebuild3DWalls()
    {
        // The containers and materials are created here too, so a rebuild works even when Setup
        // did not create them first.
        Ensure3DContainers();
        EnsureMaterials();
        if (_wallsContainer == null) return;

        // Frees everything except the preview container, so ghosts survive a data refresh that
        // arrives mid-drag.
        foreach (var child in _wallsContainer.GetChildren())
        {
            if (child != _previewContainer)
                child.QueueFree();
        }

        // Endpoints are deduplicated by exact float equality, so two segments share a corner tower
        // only when their coordinates match exactly.
        var drawnVertices = new HashSet<Vector2>();

        foreach (var seg in _segments)
        {
            Vector2 p1 = new Vector2(seg.StartX, seg.StartY);
            Vector2 p2 = new Vector2(seg.EndX, seg.EndY);

            drawnVertices.Add(p1);
            drawnVertices.Add(p2);

            int tier = Math.Clamp(seg.Tier, 1, 3);

            // A segment with a gate is drawn entirely as a gatehouse centred on its midpoint
            // instead of as a wall span.
            if (seg.HasGate)
            {
                Build3DIntegratedGate(p1, p2, tier, _wallsContainer, null);
            }
            else
            {
                Build3DWallSpan(p1, p2, tier, _wallsContainer, null);
            }
        }

        // Each corner tower takes the highest tier among the segments touching that vertex,
        // clamped to 1..3; for example, a wood segment meeting a stone one gets a stone tower.
        // This scans every segment for every vertex.
        foreach (var v in drawnVertices)
        {
            int maxTier = 1;
            foreach (var seg in _segments)
            {
                if (new Vector2(seg.StartX, seg.StartY) == v || new Vector2(seg.EndX, seg.EndY) == v)
                    maxTier = Math.Max(maxTier, seg.Tier);
            }
            maxTier = Math.Clamp(maxTier, 1, 3);
            Build3DCornerTower(v, maxTier, _wallsContainer, null);
        }

        Build3DWatchTowers(_wallsContainer);
        Build3DPostBanners(_wallsContainer);

        GD.Print($"[CityWallsManager] Rebuilt true 3D GPU fortifications: {_segments.Count} segments, {drawnVertices.Count} corner bastions, {_wallTowers.Count} watch towers.");
    }

    /// <summary>
    /// Places one watch tower per unlocked slot on a segment of the tower's layer. The segment is
    /// chosen by Slot modulo the layer's segment count, and the tower sits at the fraction (Slot +
    /// 1) / 9 along it; for example, slot 2 lands one third of the way along.
    /// </summary>
    private void Build3DWatchTowers(Node parent)
    {
        if (parent == null || _wallTowers == null || _wallTowers.Count == 0) return;

        foreach (var tower in _wallTowers)
        {
            if (tower.Level <= 0) continue; // locked slot, do not draw anything

            // Find target segment on the matching fortification layer
            var layerSegs = _segments.Where(s => s.Layer == tower.WallLayer).ToList();
            if (layerSegs.Count == 0) continue;

            var seg = layerSegs[tower.Slot % layerSegs.Count];
            Vector2 p1 = new Vector2(seg.StartX, seg.StartY);
            Vector2 p2 = new Vector2(seg.EndX, seg.EndY);
            Vector2 delta = p2 - p1;
            float totalLen = delta.Length();
            if (totalLen < 5f) continue;

            Vector2 dir = delta / totalLen;
            int visualTiersCount = Math.Max(1, 8); // standard 8 lookout positions per layer
            float t = (tower.Slot + 1f) / (visualTiersCount + 1f);
            Vector2 pos2D = p1 + dir * (totalLen * t);

            // Maps level to a visual tier: 1–5 give 1, 6–10 give 2, 11–15 give 3, and 16 or more
            // give 4.
            int visualTier = tower.Level < 6 ? 1 : (tower.Level < 11 ? 2 : (tower.Level < 16 ? 3 : 4));

            if (!_watchTowerMeshCache.TryGetValue(visualTier, out var mesh) || mesh == null)
            {
                mesh = BuildWatchTowerMesh(visualTier);
                _watchTowerMeshCache[visualTier] = mesh;
            }

            // Visual tier 4 has no wall material of its own, so Math.Min makes it borrow the tier
            // 3 material.
            StandardMaterial3D mat = _wallMaterials.TryGetValue(Math.Min(3, visualTier), out var wallMat) ? wallMat : null;
            var mi = new MeshInstance3D { Mesh = mesh };
            mi.MaterialOverride = mat;

            float terrainHeight = Get3DHeight(pos2D.X, pos2D.Y);
            mi.Position = new Vector3(pos2D.X, -pos2D.Y, terrainHeight);
            parent.AddChild(mi);
        }
    }

    /// <summary>
    /// Builds a hexagonal watch tower around the origin with Z as up. It has a battered base from z
    /// −4 to 4, a shaft up to totalH, a flared platform rim, a fan-shaped deck, six parapet blocks
    /// and a tier-specific crown. Defaults equal case 1, but any tier other than 1, 2 or 3 gets the
    /// else-branch crown.
    /// </summary>
    private Mesh BuildWatchTowerMesh(int visualTier)
    {
        float baseR = 8.5f;
        float topR = 6.5f;
        float pinnacleBaseR = 9.5f;
        float totalH = 24f;

        switch (visualTier)
        {
            case 1: totalH = 24f; baseR = 8.5f; topR = 6.5f; pinnacleBaseR = 9.5f; break;
            case 2: totalH = 30f; baseR = 10f; topR = 8f; pinnacleBaseR = 11f; break;
            case 3: totalH = 36f; baseR = 11.5f; topR = 9f; pinnacleBaseR = 12.5f; break;
            case 4: totalH = 42f; baseR = 13f; topR = 10.5f; pinnacleBaseR = 14.5f; break;
        }

        float shaftH = totalH;
        float platformR = pinnacleBaseR;
        float parapetH = 4.5f;
        SurfaceTool st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Vector3.Back is (0, 0, 1), so Z is height here, matching the (x, −y, height) placement
        // of instances.
        Vector3 upAxis = Vector3.Back;
        // Six outward directions 60° apart, reused by every ring below; a quad between i and (i +
        // 1) % 6 closes the ring.
        Vector3[] unitNormals = new Vector3[6];
        for (int i = 0; i < 6; i++)
        {
            float angle = i * Mathf.Pi * 2.0f / 6.0f;
            unitNormals[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        }

        // 1. Tapered bastion glacis
        for (int i = 0; i < 6; i++)
        {
            int nextI = (i + 1) % 6;
            Vector3 bl = unitNormals[i] * baseR - upAxis * 4.0f;
            Vector3 br = unitNormals[nextI] * baseR - upAxis * 4.0f;
            Vector3 tr = unitNormals[nextI] * topR + upAxis * 4.0f;
            Vector3 tl = unitNormals[i] * topR + upAxis * 4.0f;

            // In each band, u runs one sixth per side around the ring and v covers a separate
            // range (0–0.2 base, 0.2–0.8 shaft, 0.8–1.0 rim), so the texture wraps once around the
            // tower.
            AddQuad(st, bl, br, tr, tl, i / 6f, (i + 1) / 6f, 0f, 0.2f);
        }

        // 2. Central tower shaft
        for (int i = 0; i < 6; i++)
        {
            int nextI = (i + 1) % 6;
            Vector3 bl = unitNormals[i] * topR + upAxis * 4.0f;
            Vector3 br = unitNormals[nextI] * topR + upAxis * 4.0f;
            Vector3 tr = unitNormals[nextI] * topR + upAxis * shaftH;
            Vector3 tl = unitNormals[i] * topR + upAxis * shaftH;

            AddQuad(st, bl, br, tr, tl, i / 6f, (i + 1) / 6f, 0.2f, 0.8f);
        }

        // 3. Enclosed habitable platform deck
        for (int i = 0; i < 6; i++)
        {
            int nextI = (i + 1) % 6;
            Vector3 bl = unitNormals[i] * topR + upAxis * shaftH;
            Vector3 br = unitNormals[nextI] * topR + upAxis * shaftH;
            Vector3 tr = unitNormals[nextI] * platformR + upAxis * (shaftH + parapetH);
            Vector3 tl = unitNormals[i] * platformR + upAxis * (shaftH + parapetH);

            AddQuad(st, bl, br, tr, tl, i / 6f, (i + 1) / 6f, 0.8f, 1.0f);
        }

        // 4. Platform deck floor
        Vector3 platformCenterTop = upAxis * (shaftH + parapetH);
        // Six triangles fan from the deck centre to the rim, with UVs mapped radially around (0.5,
        // 0.5).
        for (int i = 0; i < 6; i++)
        {
            int nextI = (i + 1) % 6;
            st.SetUV(new Vector2(0.5f, 0.5f));
            st.AddVertex(platformCenterTop);
            st.SetUV(new Vector2(0.5f + unitNormals[i].X * 0.45f, 0.5f + unitNormals[i].Y * 0.45f));
            st.AddVertex(unitNormals[i] * platformR + upAxis * (shaftH + parapetH));
            st.SetUV(new Vector2(0.5f + unitNormals[nextI].X * 0.45f, 0.5f + unitNormals[nextI].Y * 0.45f));
            st.AddVertex(unitNormals[nextI] * platformR + upAxis * (shaftH + parapetH));
        }

        // 5. Vertical parapet walls merlons
        for (int i = 0; i < 6; i++)
        {
            int nextI = (i + 1) % 6;
            Vector3 p1 = unitNormals[i] * platformR + upAxis * (shaftH + parapetH);
            Vector3 p2 = unitNormals[nextI] * platformR + upAxis * (shaftH + parapetH);
            Vector3 p3 = unitNormals[nextI] * (platformR - 1.8f) + upAxis * (shaftH + parapetH);
            Vector3 p4 = unitNormals[i] * (platformR - 1.8f) + upAxis * (shaftH + parapetH);

            Vector3 p1u = p1 + upAxis * 5.0f;
            Vector3 p2u = p2 + upAxis * 5.0f;
            Vector3 p3u = p3 + upAxis * 5.0f;
            Vector3 p4u = p4 + upAxis * 5.0f;

            AddBoxFaces(st, p1, p2, p3, p4, p1u, p2u, p3u, p4u);
        }

        // Level specific details rendering
        if (visualTier == 1)
        {
            // Small conical spire/flag finial
            Vector3 spireTip = upAxis * (shaftH + parapetH + 12f);
            for (int i = 0; i < 6; i++)
            {
                int nextI = (i + 1) % 6;
                Vector3 bl = unitNormals[i] * (platformR - 0.5f) + upAxis * (shaftH + parapetH + 1.5f);
                Vector3 br = unitNormals[nextI] * (platformR - 0.5f) + upAxis * (shaftH + parapetH + 1.5f);

                st.SetUV(new Vector2(0.5f, 0.5f));
                st.AddVertex(spireTip);
                st.SetUV(new Vector2(0.1f, 0.9f));
                st.AddVertex(bl);
                st.SetUV(new Vector2(0.9f, 0.9f));
                st.AddVertex(br);
            }
        }
        else if (visualTier == 2)
        {
            // Richly detailed large spire/lantern roof
            Vector3 roofTip = upAxis * (shaftH + parapetH + 15f);
            for (int i = 0; i < 6; i++)
            {
                int nextI = (i + 1) % 6;
                Vector3 bl = unitNormals[i] * (pinnacleBaseR + 1.2f) + upAxis * (shaftH + parapetH + 6f);
                Vector3 br = unitNormals[nextI] * (pinnacleBaseR + 1.2f) + upAxis * (shaftH + parapetH + 6f);

                st.SetUV(new Vector2(0.5f, 0.5f));
                st.AddVertex(roofTip);
                st.SetUV(new Vector2(0.1f, 0.9f));
                st.AddVertex(bl);
                st.SetUV(new Vector2(0.9f, 0.9f));
                st.AddVertex(br);
            }
        }
        else if (visualTier == 3)
        {
            // Regal Legendary multi-tier flag mast and banner slate
            Vector3 tipTop = upAxis * (shaftH + parapetH + 20f);
            Vector3 midBanner = upAxis * (shaftH + parapetH + 4f);
            for (int i = 0; i < 6; i++)
            {
                int nextI = (i + 1) % 6;
                Vector3 bl = midBanner + unitNormals[i] * 3.5f;
                Vector3 br = midBanner + unitNormals[nextI] * 3.5f;

                st.SetUV(new Vector2(0.5f, 0f));
                st.AddVertex(tipTop);
                st.SetUV(new Vector2(0f, 1f));
                st.AddVertex(bl);
                st.SetUV(new Vector2(1f, 1f));
                st.AddVertex(br);
            }
        }
        else
        {
            // Mythic Golden Watchtower high-finial mast
            Vector3 sceptreTip = upAxis * (shaftH + parapetH + 26f);
            Vector3 barCenter = upAxis * (shaftH + parapetH + 5f);
            for (int i = 0; i < 6; i++)
            {
                int nextI = (i + 1) % 6;
                Vector3 camB = barCenter + unitNormals[i] * 4.5f;
                Vector3 capB = barCenter + unitNormals[nextI] * 4.5f;

                st.SetUV(new Vector2(0.5f, 0f));
                st.AddVertex(sceptreTip);
                st.SetUV(new Vector2(0f, 1f));
                st.AddVertex(camB);
                st.SetUV(new Vector2(1f, 1f));
                st.AddVertex(capB);
            }
        }

        // Normals are generated from the triangle winding, after all vertices are added; tangents
        // come next because they need both those normals and the per-vertex UVs.
        st.GenerateNormals();
        st.GenerateTangents();
        return st.Commit();
    }

    /// <summary>
    /// Places a pole and a label for each posted hero. Keep heroes use a fixed map point and show
    /// only the first id. Other layers spread heroes round-robin over that layer's segments, at the
    /// midpoint for a single hero and otherwise alternating 0.3 and 0.7 along the segment; for
    /// example, two heroes on three segments stand at 0.3 of the first and 0.7 of the second.
    /// </summary>
    private void Build3DPostBanners(Node parent)
    {
        if (parent == null || _postedHeroesByLayer == null || _postedHeroesByLayer.Count == 0) return;

        // Lightweight material for pennant poles
        var poleMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.78f, 0.22f, 1.0f), // regal gold
            Metallic = 0.6f,
            Roughness = 0.35f
        };

        // The roster, when available, is used only to tell whether a posted hero is currently
        // marching.
        var roster = HeroState.Instance?.CurrentRoster?.OwnedHeroes;

        foreach (var kvp in _postedHeroesByLayer)
        {
            var wl = kvp.Key;
            // A null list counts as empty and blank ids are dropped, so a layer whose ids are all
            // blank draws nothing.
            var ids = (kvp.Value ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            if (ids.Count == 0) continue;

            if (wl == WallLayer.Keep)
            {
                // The keep (gatehouse) banner goes at a fixed map point instead of on a segment, and only
                // the first hero posted there is shown.
                var center = new Vector2(520f, 240f);
                float gh = Get3DHeight(center.X, center.Y) + 46f;
                SpawnPostBannerNode(parent, new Vector3(center.X, -center.Y, gh), ids[0], wl, poleMat, roster);
                continue;
            }

            // Segment layer numbers are the WallLayer enum value plus one.
            int segLayer = (int)wl + 1;
            var layerSegs = _segments.Where(s => s.Layer == segLayer).ToList();
            if (layerSegs.Count == 0) continue;

            // Spread multiple heroes along the wall layer perimeter
            for (int i = 0; i < ids.Count; i++)
            {
                var seg = layerSegs[i % layerSegs.Count];
                Vector2 p1 = new Vector2(seg.StartX, seg.StartY);
                Vector2 p2 = new Vector2(seg.EndX, seg.EndY);
                float midT = ids.Count == 1 ? 0.5f : (0.3f + 0.4f * (i % 2));
                Vector2 mid = p1.Lerp(p2, midT);

                // The banner base is lifted above the terrain by 20, 24 or 28 by tier, the same
                // heights FindSegmentAt uses for wall tops.
                float y3dH = Get3DHeight(mid.X, mid.Y) + (seg.Tier == 3 ? 28f : (seg.Tier == 2 ? 24f : 20f));
                SpawnPostBannerNode(parent, new Vector3(mid.X, -mid.Y, y3dH), ids[i], wl, poleMat, roster);
            }
        }
    }

    /// <summary>
    /// Looks up the hero case-insensitively. A marching hero is labeled as away in an orange tint,
    /// and any other hero, or one not found, gets a gold star label.
    /// </summary>
    private void SpawnPostBannerNode(Node parent, Vector3 pos3D, string heroId, WallLayer wl, Material poleMat, List<PlayerHeroDto> roster)
    {
        var hero = roster?.FirstOrDefault(x => string.Equals(x.Id, heroId, StringComparison.OrdinalIgnoreCase));
        bool returning = hero != null && hero.AssignmentState == HeroAssignmentState.Marching;
        string displayName = HeroDefinitionLoader.GetHeroDisplayName(heroId);

        // Pole
        var poleMesh = new CylinderMesh { TopRadius = 1.4f, BottomRadius = 1.4f, Height = 14f, RadialSegments = 8 };
        var mi = new MeshInstance3D { Mesh = poleMesh };
        mi.MaterialOverride = poleMat;
        mi.Position = pos3D + new Vector3(0, 0, 7f);
        // A CylinderMesh stands along its local Y; turning it 90° about X lines it up with the
        // Z-up axis. Its centre is 7 units above pos3D, so the 14-unit pole starts at the given
        // point.
        mi.RotationDegrees = new Vector3(90, 0, 0);
        parent.AddChild(mi);

        // Floating banner label tag above pole
        var tag = new Label3D
        {
            Text = returning ? $"🏳️ {displayName}\n(Vacant away)" : $"⭐ {displayName}",
            Position = pos3D + new Vector3(0, 0, 18f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 28,
            OutlineSize = 8,
            Modulate = returning ? new Color(1f, 0.72f, 0.35f, 1.0f) : new Color(1f, 0.92f, 0.45f, 1.0f),
            OutlineModulate = new Color(0.05f, 0.07f, 0.12f, 0.95f)
        };
        parent.AddChild(tag);
    }

    /// <summary>
    /// The span mesh is built directly in world coordinates from the endpoints, so the instance
    /// stays at the origin. It is rebuilt on every call rather than cached, because its shape
    /// depends on the endpoints and the terrain.
    /// </summary>
    private void Build3DWallSpan(Vector2 p1, Vector2 p2, int tier, Node parent, Material matOverride = null)
    {
        Vector2 delta = p2 - p1;
        float totalLen = delta.Length();
        if (totalLen < 1f) return;

        Mesh mesh = BuildContinuousWallMesh(p1, p2, tier);
        if (mesh == null) return;

        Material mat = matOverride ?? (_wallMaterials.TryGetValue(tier, out StandardMaterial3D cached) ? cached : null);

        var mi = new MeshInstance3D { Mesh = mesh };
        mi.MaterialOverride = mat;
        mi.Position = Vector3.Zero;
        parent.AddChild(mi);
    }

    /// <summary>
    /// Corner towers share one cached mesh per tier and are only positioned, at the terrain height
    /// of the vertex.
    /// </summary>
    private void Build3DCornerTower(Vector2 pos2D, int tier, Node parent, Material matOverride = null)
    {
        if (!_towerMeshCache.TryGetValue(tier, out var mesh) || mesh == null)
        {
            mesh = BuildTowerMesh(tier);
            _towerMeshCache[tier] = mesh;
        }

        Material mat = matOverride ?? (_wallMaterials.TryGetValue(tier, out StandardMaterial3D cached) ? cached : null);
        float terrainHeight = Get3DHeight(pos2D.X, pos2D.Y);

        var mi = new MeshInstance3D { Mesh = mesh };
        mi.MaterialOverride = mat;
        mi.Position = new Vector3(pos2D.X, -pos2D.Y, terrainHeight);
        parent.AddChild(mi);
    }

    /// <summary>
    /// The cached gatehouse is built along its local X axis centred at the origin, then placed at
    /// the segment midpoint and turned about Z to face along the segment; gates of the same tier
    /// share one mesh.
    /// </summary>
    private void Build3DIntegratedGate(Vector2 p1, Vector2 p2, int tier, Node parent, Material matOverride = null)
    {
        Vector2 delta = p2 - p1;
        float totalLen = delta.Length();
        if (totalLen < 1f) return;

        Vector2 segDir = delta / totalLen;
        Vector2 center = (p1 + p2) * 0.5f;

        if (!_gateMeshCache.TryGetValue(tier, out var mesh) || mesh == null)
        {
            mesh = BuildGatehouseMesh(tier);
            _gateMeshCache[tier] = mesh;
        }

        Material mat = matOverride ?? (_wallMaterials.TryGetValue(tier, out StandardMaterial3D cached) ? cached : null);
        float terrainHeight = Get3DHeight(center.X, center.Y);

        // Align Gate's local X axis exactly with world segment direction
        // Godot3D (p.X, -p.Y, p.Z) world directions: E(1,0,0), N(0,1,0), W(-1,0,0), S(0,-1,0)
        float angle = Mathf.Atan2(-segDir.Y, segDir.X);
        Basis rot = new Basis(Vector3.Back, angle);

        var mi = new MeshInstance3D { Mesh = mesh };
        mi.MaterialOverride = mat;
        mi.Transform = new Transform3D(rot, new Vector3(center.X, -center.Y, terrainHeight));
        parent.AddChild(mi);
    }

    // Continuous wall mesh: high battlements + deep sloped glacis + intervening towers!
    private Mesh BuildContinuousWallMesh(Vector2 p1, Vector2 p2, int tier)
    {
        // Splits the wall into equal pieces of at most 16 units, each sampled at terrain height so
        // the wall follows the ground. For example, a length of 50 gives ceil(3.125) = 4 pieces of
        // 12.5. Merlons are added afterwards at a 14-unit period.
        Vector2 delta = p2 - p1;
        float totalLen = delta.Length();
        if (totalLen < 1f) return null;

        Vector2 segDir = delta / totalLen;
        Vector3 world3DDir = new Vector3(segDir.X, -segDir.Y, 0f);
        // Offsets along this vector on either side of the centreline give the wall its thickness;
        // it is built from the map direction with Y left unnegated.
        Vector3 localNormal3D = new Vector3(-segDir.Y, segDir.X, 0f);
        Vector3 upAxis = Vector3.Back;

        // Resolve Wall Material Stats: Wood 50% shorter!
        float battlementHeight = tier == 3 ? 11.5f : (tier == 2 ? 9f : 7f);
        float halfSpacing = tier == 3 ? 8.2f : (tier == 2 ? 6.5f : 5f);
        float merlonSize = tier == 3 ? 6f : (tier == 2 ? 4.8f : 3.6f);
        float towerH = tier == 3 ? 30f : (tier == 2 ? 26f : 22f);
        float merlonH = tier == 3 ? 9.5f : (tier == 2 ? 8f : 6.5f);

        // The Max keeps at least one piece for short walls; lengths under 1 have already returned
        // null.
        int numSubBoxes = Mathf.Max(1, (int)Mathf.Ceil(totalLen / 16f));
        float subLen = totalLen / numSubBoxes;

        SurfaceTool st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // 1. High historically-authentic configurable-thickness wall profile ribbon
        for (int i = 0; i < numSubBoxes; i++)
        {
            float dStart = i * subLen;
            float dEnd = (i + 1) * subLen;
            Vector2 sP1 = p1 + segDir * dStart;
            Vector2 sP2 = p1 + segDir * dEnd;

            float h1 = Get3DHeight(sP1.X, sP1.Y);
            float h2 = Get3DHeight(sP2.X, sP2.Y);

            Vector3 pb_st = new Vector3(sP1.X, -sP1.Y, h1);
            Vector3 pb_en = new Vector3(sP2.X, -sP2.Y, h2);

            // Dividing by 45 repeats the texture once every 45 units along the wall, continuously
            // across pieces.
            float v0 = dStart / 45f;
            float v1 = dEnd / 45f;

            // Inner bottom, center bottom (inner sill), center top (outer sill), outer top, outer top parapet-edge, 
            // parapet top, parapet inner-edge, inner top 
            Vector3 bot1 = pb_st - localNormal3D * halfSpacing - upAxis * 5f;
            Vector3 botC1 = pb_st - localNormal3D * halfSpacing + upAxis * 5f;
            Vector3 topC1 = pb_st + localNormal3D * halfSpacing + upAxis * 5f;
            Vector3 top1 = pb_st + localNormal3D * halfSpacing + upAxis * battlementHeight;
            Vector3 topP1 = pb_st + localNormal3D * (halfSpacing + 1.2f) + upAxis * battlementHeight;
            Vector3 topIP1 = pb_st + localNormal3D * (halfSpacing + 1.2f) + upAxis * (battlementHeight - 1.5f);
            Vector3 topI1 = pb_st + localNormal3D * halfSpacing + upAxis * (battlementHeight - 1.5f);

            Vector3 bot2 = pb_en - localNormal3D * halfSpacing - upAxis * 5f;
            Vector3 botC2 = pb_en - localNormal3D * halfSpacing + upAxis * 5f;
            Vector3 topC2 = pb_en + localNormal3D * halfSpacing + upAxis * 5f;
            Vector3 top2 = pb_en + localNormal3D * halfSpacing + upAxis * battlementHeight;
            Vector3 topP2 = pb_en + localNormal3D * (halfSpacing + 1.2f) + upAxis * battlementHeight;
            Vector3 topIP2 = pb_en + localNormal3D * (halfSpacing + 1.2f) + upAxis * (battlementHeight - 1.5f);
            Vector3 topI2 = pb_en + localNormal3D * halfSpacing + upAxis * (battlementHeight - 1.5f);

            // Inner parapet wall (u 0.0-0.25)
            AddQuad(st, bot1, bot2, topI2, topI1, v0, v1, 0f, 0.25f);
            // Inner sill ledge surface (u 0.25-0.75 step downwards)
            AddQuad(st, topI1, topI2, topC2, topIP1, v0, v1, 0.25f, 0.75f);
            // Inner parapet inner lip (u 0.75-0.85 vertical)
            AddQuad(st, topIP1, topIP2, topP2, topP1, v0, v1, 0.75f, 0.85f);
            // Outer parapet top surface (u 0.85-1.0 sloping back down to main wall top edge)
            AddQuad(st, topP1, topP2, top2, top1, v0, v1, 0.85f, 1.0f);
            // Outer parapet/battlement thickened face (u 0.3-0.7 thickened external wall)
            AddQuad(st, top1, top2, topC2, topC1, v0, v1, 0.3f, 0.7f);
            // Outer sill ledge surface (u 0.85-1.0 step downwards)
            AddQuad(st, topC1, topC2, botC2, botC1, v0, v1, 0.85f, 1.0f);
            // Outer base glacis face (u 0.75-0.85 outwards slope)
            AddQuad(st, botC1, botC2, bot2, bot1, v0, v1, 0.75f, 0.85f);
            // Outer earth-touching glacis slope (u 0.25-0.75 deep thick foundation)
            AddQuad(st, bot1, bot2, botC2, botC1, v0, v1, 0.25f, 0.75f);
            // Inner earth-touching glacis slope (u 0.0-0.25 deep thick foundation)
            AddQuad(st, bot2, bot1, botC1, botC2, v0, v1, 0f, 0.25f);
        }

        // 2. Multi-cube High Battlement Merlons floating exactly above centers
        float mS = 8.5f;
        float mGap = 5.5f;
        float totalPeriod = mS + mGap;
        // Fits floor(length / 14) merlons, each 8.5 long and starting 2 units into its period,
        // trimmed to end 2 units before the wall end. For example, a length of 50 gives three
        // merlons at 2–10.5, 16–24.5 and 30–38.5; one shorter than 1 unit after trimming is
        // skipped.
        int numMerlons = Mathf.Max(1, (int)(totalLen / totalPeriod));
        for (int m = 0; m < numMerlons; m++)
        {
            float dStart = m * totalPeriod + 2.0f;
            float dEnd = Mathf.Min(totalLen - 2.0f, dStart + mS);
            if (dEnd <= dStart + 1.0f) continue;

            Vector2 mP1 = p1 + segDir * dStart;
            Vector2 mP2 = p1 + segDir * dEnd;

            // Each merlon end sits at battlementHeight above its own terrain sample, so merlons
            // tilt with the slope like the wall beneath them.
            float mh1 = Get3DHeight(mP1.X, mP1.Y) + battlementHeight;
            float mh2 = Get3DHeight(mP2.X, mP2.Y) + battlementHeight;

            Vector3 mpb1 = new Vector3(mP1.X, -mP1.Y, mh1);
            Vector3 mpb2 = new Vector3(mP2.X, -mP2.Y, mh2);

            // Merlon sub-block 1 (Inner notch block)
            Vector3 m1b1 = mpb1 - localNormal3D * (halfSpacing + 1.2f);
            Vector3 m1b2 = mpb2 - localNormal3D * (halfSpacing + 1.2f);
            Vector3 m1b3 = mpb2 - localNormal3D * halfSpacing;
            Vector3 m1b4 = mpb1 - localNormal3D * halfSpacing;

            Vector3 m1t1 = m1b1 + upAxis * merlonH;
            Vector3 m1t2 = m1b2 + upAxis * merlonH;
            Vector3 m1t3 = m1b3 + upAxis * merlonH;
            Vector3 m1t4 = m1b4 + upAxis * merlonH;

            AddBoxFaces(st, m1b1, m1b2, m1b3, m1b4, m1t1, m1t2, m1t3, m1t4);

            // Merlon sub-block 2 (Outer thick merlon)
            Vector3 m2b1 = mpb1 + localNormal3D * halfSpacing;
            Vector3 m2b2 = mpb2 + localNormal3D * halfSpacing;
            Vector3 m2b3 = mpb2 + localNormal3D * (halfSpacing + 1.2f);
            Vector3 m2b4 = mpb1 + localNormal3D * (halfSpacing + 1.2f);

            Vector3 m2t1 = m2b1 + upAxis * merlonH;
            Vector3 m2t2 = m2b2 + upAxis * merlonH;
            Vector3 m2t3 = m2b3 + upAxis * merlonH;
            Vector3 m2t4 = m2b4 + upAxis * merlonH;

            AddBoxFaces(st, m2b1, m2b2, m2b3, m2b4, m2t1, m2t2, m2t3, m2t4);
        }

        st.GenerateNormals();
        st.GenerateTangents();
        return st.Commit();
    }

    /// <summary>
    /// Builds an octagonal corner tower around the origin with Z as up. For tier 1 the base runs
    /// from radius 12.5 at z −5 to 10.5 at z 6, the shaft rises to 30, the rim flares to 13 at
    /// 33.5, and eight merlons stand 6.5 tall on top. Tier 1 adds a cone to 49.5, tier 3 a narrow
    /// spike, and tier 2 no roof.
    /// </summary>
    private Mesh BuildTowerMesh(int tier)
    {
        float towerR = tier == 3 ? 18f : (tier == 2 ? 15f : 12.5f);
        float battlementR = tier == 3 ? 15f : (tier == 2 ? 12.5f : 10.5f);
        float merlonR = tier == 3 ? 18.5f : (tier == 2 ? 15.5f : 13f);
        float towerH = (tier == 3 ? 30f : (tier == 2 ? 26f : 22f)) + 8f;
        float merlonH = towerH + 3.5f;
        float merlonSize = 6.5f;

        SurfaceTool st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // 8-sided smooth cylindrical tower shaft
        Vector3 upAxis = Vector3.Back;
        Vector3[] unitNormals = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.Pi * 2.0f / 8.0f;
            unitNormals[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        }

        // Base skirt (historical battered slope, shorter height: Z:-5 to Z:6)
        for (int i = 0; i < 8; i++)
        {
            int nextI = (i + 1) % 8;
            Vector3 bl = unitNormals[i] * towerR - upAxis * 5f;
            Vector3 br = unitNormals[nextI] * towerR - upAxis * 5f;
            Vector3 tr = unitNormals[nextI] * battlementR + upAxis * 6f;
            Vector3 tl = unitNormals[i] * battlementR + upAxis * 6f;

            // u advances an eighth per side, so the texture wraps once around; each band has its
            // own v range.
            AddQuad(st, bl, br, tr, tl, i * 0.125f, (i + 1) * 0.125f, 0f, 0.25f);
        }

        // Shaft wall (Z:6 to towerH)
        for (int i = 0; i < 8; i++)
        {
            int nextI = (i + 1) % 8;
            Vector3 bl = unitNormals[i] * battlementR + upAxis * 6f;
            Vector3 br = unitNormals[nextI] * battlementR + upAxis * 6f;
            Vector3 tr = unitNormals[nextI] * battlementR + upAxis * towerH;
            Vector3 tl = unitNormals[i] * battlementR + upAxis * towerH;

            AddQuad(st, bl, br, tr, tl, i * 0.125f, (i + 1) * 0.125f, 0.25f, 0.85f);
        }

        // Rampart platform step (towerH to merlonH)
        for (int i = 0; i < 8; i++)
        {
            int nextI = (i + 1) % 8;
            Vector3 bl = unitNormals[i] * battlementR + upAxis * towerH;
            Vector3 br = unitNormals[nextI] * battlementR + upAxis * towerH;
            Vector3 tr = unitNormals[nextI] * merlonR + upAxis * merlonH;
            Vector3 tl = unitNormals[i] * merlonR + upAxis * merlonH;

            AddQuad(st, bl, br, tr, tl, i * 0.125f, (i + 1) * 0.125f, 0.85f, 1.0f);
        }

        // Top fortified gun platform deck
        Vector3 platTop = upAxis * merlonH;
        for (int i = 0; i < 8; i++)
        {
            int nextI = (i + 1) % 8;
            Vector3 tp = platTop;
            Vector3 t1 = unitNormals[i] * merlonR + upAxis * merlonH;
            Vector3 t2 = unitNormals[nextI] * merlonR + upAxis * merlonH;

            st.SetUV(new Vector2(0.5f, 0.5f));
            st.AddVertex(tp);
            st.SetUV(new Vector2(0.5f + unitNormals[i].X * 0.4f, 0.5f + unitNormals[i].Y * 0.4f));
            st.AddVertex(t1);
            st.SetUV(new Vector2(0.5f + unitNormals[nextI].X * 0.4f, 0.5f + unitNormals[nextI].Y * 0.4f));
            st.AddVertex(t2);
        }

        // 8 tower merlons on the deck rim (Z:merlonH to Z:merlonH + merlonSize)
        for (int i = 0; i < 8; i++)
        {
            int nextI = (i + 1) % 8;
            // Each merlon spans the middle 60% of its side, which leaves gaps at the eight
            // corners.
            Vector3 dir1 = unitNormals[i] * 0.8f + unitNormals[nextI] * 0.2f;
            Vector3 dir2 = unitNormals[i] * 0.2f + unitNormals[nextI] * 0.8f;

            Vector3 b1 = dir1 * merlonR + upAxis * merlonH;
            Vector3 b2 = dir2 * merlonR + upAxis * merlonH;
            Vector3 b3 = dir2 * (merlonR - 2.5f) + upAxis * merlonH;
            Vector3 b4 = dir1 * (merlonR - 2.5f) + upAxis * merlonH;

            Vector3 t1 = b1 + upAxis * merlonSize;
            Vector3 t2 = b2 + upAxis * merlonSize;
            Vector3 t3 = b3 + upAxis * merlonSize;
            Vector3 t4 = b4 + upAxis * merlonSize;

            AddBoxFaces(st, b1, b2, b3, b4, t1, t2, t3, t4);
        }

        // Conic peaked roofs for Bastions
        if (tier == 1)
        {
            Vector3 roofTip = upAxis * (merlonH + 16f);
            for (int i = 0; i < 8; i++)
            {
                int nextI = (i + 1) % 8;
                Vector3 b1 = unitNormals[i] * (merlonR - 1f) + upAxis * (merlonH + 2f);
                Vector3 b2 = unitNormals[nextI] * (merlonR - 1f) + upAxis * (merlonH + 2f);

                st.SetUV(new Vector2(0.5f, 0.5f));
                st.AddVertex(roofTip);
                st.SetUV(new Vector2(0.1f, 0.9f));
                st.AddVertex(b1);
                st.SetUV(new Vector2(0.9f, 0.9f));
                st.AddVertex(b2);
            }
        }
        else if (tier == 3)
        {
            // Glowing conical Legendary finial spike, matching wall set-backs
            Vector3 spikeTip = upAxis * (merlonH + 18f);
            Vector3 spikeBase = upAxis * (merlonH + 3f);
            for (int i = 0; i < 8; i++)
            {
                int nextI = (i + 1) % 8;
                Vector3 b1 = spikeBase + unitNormals[i] * 3.5f;
                Vector3 b2 = spikeBase + unitNormals[nextI] * 3.5f;

                st.SetUV(new Vector2(0.5f, 0f));
                st.AddVertex(spikeTip);
                st.SetUV(new Vector2(0f, 1f));
                st.AddVertex(b1);
                st.SetUV(new Vector2(1f, 1f));
                st.AddVertex(b2);
            }
        }

        st.GenerateNormals();
        st.GenerateTangents();
        return st.Commit();
    }

    /// <summary>
    /// Builds a gatehouse spanning ±TileStep along local X: a 28-wide flanking tower at each end, a
    /// lintel and closed door in the opening of width 2 × (TileStep − 28) between them, plus
    /// merlons and corbels. For tier 1 the flanks rise 34, the sill is at 18 and the crown at 26.
    /// </summary>
    private Mesh BuildGatehouseMesh(int tier)
    {
        float spacing = TileStep;
        float flankSpan = 28f;
        float gateOpening = (spacing - flankSpan) * 2f;
        float flankH = tier == 3 ? 30f : (tier == 2 ? 26f : 22f);
        float midH = flankH + (tier == 3 ? 16f : (tier == 2 ? 14f : 12f));
        float flankDepth = tier == 3 ? 30f : (tier == 2 ? 26f : 22f);
        float passDepth = flankDepth * 0.8f;
        float sillZ = flankH - 4f;
        float crownZ = flankH + 4f;
        float merlonH = tier == 3 ? 6.0f : (tier == 2 ? 5.5f : 5.0f);

        SurfaceTool st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // 1. Flanking towers with base plinth and top cornice
        float leftX = -spacing + flankSpan * 0.5f;
        float rightX = spacing - flankSpan * 0.5f;
        BuildSubBox(st, new Vector3(leftX, 0f, midH * 0.5f), flankSpan, flankDepth, midH);
        BuildSubBox(st, new Vector3(rightX, 0f, midH * 0.5f), flankSpan, flankDepth, midH);
        BuildSubBox(st, new Vector3(leftX, 0f, 2.5f), flankSpan + 2f, flankDepth + 2f, 5f);
        BuildSubBox(st, new Vector3(rightX, 0f, 2.5f), flankSpan + 2f, flankDepth + 2f, 5f);
        BuildSubBox(st, new Vector3(leftX, 0f, midH - 1.5f), flankSpan + 2.4f, flankDepth + 2.4f, 3f);
        BuildSubBox(st, new Vector3(rightX, 0f, midH - 1.5f), flankSpan + 2.4f, flankDepth + 2.4f, 3f);

        // 2. Merlons around the rim of each flanking tower
        float towerMerlonZ = midH + merlonH * 0.5f;
        float rimX = flankSpan * 0.5f - 1.2f;
        float rimY = flankDepth * 0.5f - 1.2f;
        foreach (float posX in new[] { leftX, rightX })
        {
            // Merlons run every 8.5 along the front and back rims; the side rims use an 8-unit
            // step inset about 6 from each corner, so they do not overlap the corner merlons.
            for (float rx = -rimX; rx <= rimX + 0.1f; rx += 8.5f)
            {
                BuildSubBox(st, new Vector3(posX + rx, rimY, towerMerlonZ), 4.2f, 2.6f, merlonH);
                BuildSubBox(st, new Vector3(posX + rx, -rimY, towerMerlonZ), 4.2f, 2.6f, merlonH);
            }

            for (float ry = -rimY + 6f; ry <= rimY - 5.9f; ry += 8f)
            {
                BuildSubBox(st, new Vector3(posX - rimX, ry, towerMerlonZ), 2.6f, 4.2f, merlonH);
                BuildSubBox(st, new Vector3(posX + rimX, ry, towerMerlonZ), 2.6f, 4.2f, merlonH);
            }
        }

        // 3. Lintel spanning the gate opening
        float lintelH = crownZ - sillZ;
        BuildSubBox(st, new Vector3(0f, 0f, sillZ + lintelH * 0.5f), gateOpening, passDepth, lintelH);

        // 4. Stepped corbels under the lintel
        float corbelDepth = passDepth * 0.92f;
        BuildSubBox(st, new Vector3(-(gateOpening * 0.5f) + 4f, 0f, sillZ - 3f), 8f, corbelDepth, 6f);
        BuildSubBox(st, new Vector3(gateOpening * 0.5f - 4f, 0f, sillZ - 3f), 8f, corbelDepth, 6f);
        BuildSubBox(st, new Vector3(-(gateOpening * 0.5f) + 9.5f, 0f, sillZ - 1.25f), 5f, corbelDepth, 2.5f);
        BuildSubBox(st, new Vector3(gateOpening * 0.5f - 9.5f, 0f, sillZ - 1.25f), 5f, corbelDepth, 2.5f);

        // 5. Closed gate leaf filling the opening
        float doorWidth = gateOpening * 0.96f;
        float doorHeight = sillZ * 0.96f;
        BuildSubBox(st, new Vector3(0f, 0f, doorHeight * 0.5f), doorWidth, 3.5f, doorHeight);

        // 6. Merlons along both edges of the lintel roof
        float lintelMerlonZ = crownZ + merlonH * 0.5f;
        float lintelEdgeY = passDepth * 0.5f - 1.4f;
        // Five fixed x positions from −16 to 16, the last included through the 16.1 bound, with a
        // merlon pair on each.
        for (float lx = -16f; lx <= 16.1f; lx += 8f)
        {
            BuildSubBox(st, new Vector3(lx, lintelEdgeY, lintelMerlonZ), 4.2f, 2.5f, merlonH);
            BuildSubBox(st, new Vector3(lx, -lintelEdgeY, lintelMerlonZ), 4.2f, 2.5f, merlonH);
        }

        st.GenerateNormals();
        st.GenerateTangents();
        return st.Commit();
    }

    /// <summary>
    /// Axis-aligned box given its centre and full sizes; it converts to half extents and passes the
    /// eight corners to AddBoxFaces.
    /// </summary>
    private static void BuildSubBox(SurfaceTool st, Vector3 center, float sizeX, float sizeY, float sizeZ)
    {
        float hx = sizeX * 0.5f;
        float hy = sizeY * 0.5f;
        float hz = sizeZ * 0.5f;

        Vector3 bl0 = center + new Vector3(-hx, -hy, -hz);
        Vector3 br0 = center + new Vector3(hx, -hy, -hz);
        Vector3 tr0 = center + new Vector3(hx, hy, -hz);
        Vector3 tl0 = center + new Vector3(-hx, hy, -hz);

        Vector3 bl1 = center + new Vector3(-hx, -hy, hz);
        Vector3 br1 = center + new Vector3(hx, -hy, hz);
        Vector3 tr1 = center + new Vector3(hx, hy, hz);
        Vector3 tl1 = center + new Vector3(-hx, hy, hz);

        AddBoxFaces(st, bl0, br0, tr0, tl0, bl1, br1, tr1, tl1);
    }

    /// <summary>
    /// The bottom corners b0..b3 and top corners t0..t3 must be given in the same order around the
    /// box, so each side quad pairs matching edges; every face gets the full 0..1 UV square.
    /// </summary>
    private static void AddBoxFaces(SurfaceTool st, Vector3 b0, Vector3 b1, Vector3 b2, Vector3 b3, Vector3 t0, Vector3 t1, Vector3 t2, Vector3 t3)
    {
        // Outer Face
        AddQuad(st, b0, b1, t1, t0, 0f, 1f, 0f, 1f);
        // Right Face
        AddQuad(st, b1, b2, t2, t1, 0f, 1f, 0f, 1f);
        // Inner Face
        AddQuad(st, b2, b3, t3, t2, 0f, 1f, 0f, 1f);
        // Left Face
        AddQuad(st, b3, b0, t0, t3, 0f, 1f, 0f, 1f);
        // Top Face
        AddQuad(st, t0, t1, t2, t3, 0f, 1f, 0f, 1f);
        // Bottom Face
        AddQuad(st, b3, b2, b1, b0, 0f, 1f, 0f, 1f);
    }

    /// <summary>
    /// Emits two triangles, (v0, v1, v2) and (v0, v2, v3), with the UV rectangle spanning u0..u1 by
    /// v0_c..v1_c. Vertex order sets which side faces out, and that matters because the wall
    /// materials cull back faces.
    /// </summary>
    private static void AddQuad(SurfaceTool st, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, float u0, float u1, float v0_c, float v1_c)
    {
        st.SetUV(new Vector2(u0, v0_c));
        st.AddVertex(v0);
        st.SetUV(new Vector2(u1, v0_c));
        st.AddVertex(v1);
        st.SetUV(new Vector2(u1, v1_c));
        st.AddVertex(v2);

        st.SetUV(new Vector2(u0, v0_c));
        st.AddVertex(v0);
        st.SetUV(new Vector2(u1, v1_c));
        st.AddVertex(v2);
        st.SetUV(new Vector2(u0, v1_c));
        st.AddVertex(v3);
    }

    /// <summary>
    /// Samples a CityTerrain3D child of the manager, or of the root node "Main" when no manager is
    /// set, and returns 0 when no terrain is found, leaving walls at ground level zero.
    /// </summary>
    private float Get3DHeight(float px, float py)
    {
        var man = _manager ?? (GetTree()?.Root?.GetNodeOrNull("Main") as GameLoopManager);
        var terrain = man?.GetNodeOrNull<CityTerrain3D>("CityTerrain3D");
        if (terrain != null)
        {
            return terrain.GetHeightAt(px, py);
        }
        return 0f;
    }

    /// <summary>
    /// In gate mode the gate tooltip is drawn alone. Otherwise an active drag with a length draws
    /// the guide line and cost tooltip, and an idle build mode draws the hover marker.
    /// </summary>
    public override void _Draw()
    {
        // Render gate placement confirmation tooltip
        if (IsBuildMode && ActiveTool == "Gate" && _hasGatePreview)
        {
            DrawGatePreviewTooltip();
            return;
        }

        // Render drag preview guides if in build mode and dragging
        if (IsBuildMode)
        {
            if ((_isDragging || _hasPendingStart) && _dragStart != _dragEnd && _dragStart != Vector2.Zero && _dragEnd != Vector2.Zero)
            {
                DrawPreviewGuide();
                DrawPreviewTooltip();
            }
        }

        // Render hovering snap-to-corner indicator or hover dot
        if (IsBuildMode && !_isDragging && !_hasPendingStart)
        {
            DrawHoverIndicator();
        }
    }

    /// <summary>
    /// Projects a point 35 units above the gate centre through the main camera. If the camera is
    /// missing or the point is behind it, the map coordinates are used directly as canvas
    /// coordinates. A tooltip that would start above y 80 is moved below the point.
    /// </summary>
    private void DrawGatePreviewTooltip()
    {
        if (string.IsNullOrEmpty(_gatePreviewMessage)) return;

        Vector2 screenCenter = _gatePreviewCenter;
        var man = _manager ?? (GetTree()?.Root?.GetNodeOrNull("Main") as GameLoopManager);
        var cam = man?.MainCamera3D;
        if (cam != null && cam.IsInsideTree())
        {
            float h3d = Get3DHeight(_gatePreviewCenter.X, _gatePreviewCenter.Y) + 35f;
            var worldPos = new Vector3(_gatePreviewCenter.X, -_gatePreviewCenter.Y, h3d);
            if (!cam.IsPositionBehind(worldPos))
            {
                var scr = cam.UnprojectPosition(worldPos);
                // The camera gives viewport coordinates; the inverse canvas transform turns them
                // into this node's drawing space.
                screenCenter = GetCanvasTransform().AffineInverse() * scr;
            }
        }

        Color pulseColor = (_gatePreviewValid && _gatePreviewAffordable) ? new Color(0.2f, 1.0f, 0.35f, 0.95f) : new Color(1.0f, 0.25f, 0.25f, 0.95f);
        Vector2 textOrigin = screenCenter + new Vector2(20f, -45f);
        if (textOrigin.Y < 80f) textOrigin.Y = screenCenter.Y + 25f;

        var font = ThemeDB.FallbackFont;
        int fontSize = 14;
        // The background box is sized to the measured text plus 8 units of padding on each side.
        var contentSize = font.GetStringSize(_gatePreviewMessage, HorizontalAlignment.Left, fontSize: fontSize);
        var bgRect = new Rect2(textOrigin - new Vector2(8f, 8f), contentSize + new Vector2(16f, 16f));

        DrawRect(bgRect, new Color(0.08f, 0.10f, 0.15f, 0.95f));
        DrawRect(bgRect, pulseColor, false, 2f);

        DrawMultilineString(font, textOrigin + new Vector2(0f, 14f), _gatePreviewMessage, HorizontalAlignment.Left, -1, fontSize, modulate: pulseColor);
    }

    /// <summary>
    /// Projects both drag ends, 4 units above the terrain, onto the canvas. The projection is used
    /// only when neither end is behind the camera, so the line is never drawn half projected.
    /// </summary>
    private void DrawPreviewGuide()
    {
        if (_dragStart == Vector2.Zero || _dragEnd == Vector2.Zero || _dragStart == _dragEnd) return;

        Vector2 screenStart = _dragStart;
        Vector2 screenEnd = _dragEnd;

        var man = _manager ?? (GetTree()?.Root?.GetNodeOrNull("Main") as GameLoopManager);
        Camera3D cam = man?.MainCamera3D;
        if (cam != null && cam.IsInsideTree())
        {
            float h1 = Get3DHeight(_dragStart.X, _dragStart.Y) + 4.0f;
            float h2 = Get3DHeight(_dragEnd.X, _dragEnd.Y) + 4.0f;
            var worldStart = new Vector3(_dragStart.X, -_dragStart.Y, h1);
            var worldEnd = new Vector3(_dragEnd.X, -_dragEnd.Y, h2);

            if (!cam.IsPositionBehind(worldStart) && !cam.IsPositionBehind(worldEnd))
            {
                var scr1 = cam.UnprojectPosition(worldStart);
                var scr2 = cam.UnprojectPosition(worldEnd);
                screenStart = GetCanvasTransform().AffineInverse() * scr1;
                screenEnd = GetCanvasTransform().AffineInverse() * scr2;
            }
        }

        DrawLine(screenStart, screenEnd, _previewColor, 4f, true);

        // Draw connection vertices
        DrawCircle(screenStart, 8f, _previewColor);
        DrawCircle(screenEnd, 8f, _previewColor);

        // Golden halo when snapped to an existing wall vertex
        if (_isSnappedEnd)
        {
            DrawCircle(screenEnd, 14f, new Color(1.0f, 0.85f, 0.2f, 0.75f));
            DrawArc(screenEnd, 18f, 0, Mathf.Pi * 2, 32, Colors.Gold, 3f);
        }
    }

    /// <summary>
    /// Placed at the projected drag end 5 units above the terrain and offset up and right, flipping
    /// below the point near the top of the screen. The text shows the cached costs and tile count,
    /// or the shortfall when unaffordable.
    /// </summary>
    private void DrawPreviewTooltip()
    {
        if (_dragStart == Vector2.Zero || _dragEnd == Vector2.Zero || _dragStart == _dragEnd) return;

        Vector2 screenEnd = _dragEnd;
        var man = _manager ?? (GetTree()?.Root?.GetNodeOrNull("Main") as GameLoopManager);
        Camera3D cam = man?.MainCamera3D;
        if (cam != null && cam.IsInsideTree())
        {
            float h2 = Get3DHeight(_dragEnd.X, _dragEnd.Y) + 5.0f;
            var worldEnd = new Vector3(_dragEnd.X, -_dragEnd.Y, h2);
            if (!cam.IsPositionBehind(worldEnd))
            {
                var scr = cam.UnprojectPosition(worldEnd);
                screenEnd = GetCanvasTransform().AffineInverse() * scr;
            }
        }

        Vector2 textOrigin = screenEnd + new Vector2(25f, -45f);
        // Keep tooltip text inside the visible screen area
        if (textOrigin.Y < 80f) textOrigin.Y = screenEnd.Y + 30f;

        string snapInfo = _isSnappedEnd ? " [🔗 Snapped to Corner!]" : "";
        string msg = _canAfford 
            ? $"🪵 Cost: {_costWood} Wood, {_costStone} Stone ({_dragTileCount} Segments){snapInfo}\n[✓ Release or Click to Build]" 
            : $"❌ Need {_costWood} Wood, {_costStone} Stone\n[INSUFFICIENT RESOURCES]";

        var font = ThemeDB.FallbackFont;
        int fontSize = 14;
        var contentSize = font.GetStringSize(msg, fontSize: fontSize);
        var bgRect = new Rect2(textOrigin - new Vector2(8f, 8f), contentSize + new Vector2(16f, 16f));

        DrawRect(bgRect, new Color(0.08f, 0.10f, 0.15f, 0.95f));
        DrawRect(bgRect, _previewColor, false, 2f);

        DrawMultilineString(font, textOrigin + new Vector2(0f, 14f), msg, HorizontalAlignment.Left, -1, fontSize, modulate: _previewColor);
    }

    /// <summary>
    /// Projects the hover point 3 units above the terrain. A snapped corner shows a gold ring and
    /// label, anything else a small blue dot; nothing is drawn while the hover point is unset at
    /// Vector2.Zero.
    /// </summary>
    private void DrawHoverIndicator()
    {
        if (_hoverGroundPos == Vector2.Zero) return;

        Vector2 screenHover = _hoverGroundPos;
        var man = _manager ?? (GetTree()?.Root?.GetNodeOrNull("Main") as GameLoopManager);
        var cam = man?.MainCamera3D;
        if (cam != null && cam.IsInsideTree())
        {
            float h3d = Get3DHeight(_hoverGroundPos.X, _hoverGroundPos.Y) + 3.0f;
            var worldHover = new Vector3(_hoverGroundPos.X, -_hoverGroundPos.Y, h3d);
            if (!cam.IsPositionBehind(worldHover))
            {
                var scr = cam.UnprojectPosition(worldHover);
                screenHover = GetCanvasTransform().AffineInverse() * scr;
            }
        }

        if (_isHoveringCorner)
        {
            // Glowing snap indicator at corners
            DrawCircle(screenHover, 14f, new Color(1.0f, 0.85f, 0.2f, 0.7f));
            DrawArc(screenHover, 18f, 0, Mathf.Pi * 2, 32, Colors.Gold, 3f);
            var font = ThemeDB.FallbackFont;
            DrawString(font, screenHover + new Vector2(22f, 5f), "🔗 Corner Lock", fontSize: 13, modulate: Colors.Gold);
        }
        else
        {
            // Regular map tile hover
            DrawCircle(screenHover, 10f, new Color(0.2f, 0.8f, 1.0f, 0.6f));
            DrawArc(screenHover, 14f, 0, Mathf.Pi * 2, 24, new Color(1f, 0.9f, 0.3f, 0.8f), 2f);
        }
    }
}
