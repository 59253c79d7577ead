/*
 * Places an invisible clickable button over a building that is drawn either as a 3D visual or as a
 * 2D icon texture, and keeps the button's rectangle matched to that building on screen every
 * frame. _Ready wires input and event handlers, creates the text badge, then calls
 * UpdateBuildingTexture and UpdateDisplay. UpdateBuildingTexture chooses between an icon and a 3D
 * visual. UpdateDisplay turns BuildingData or CapitalBuildingData into badge text, button text and
 * a tooltip. _Process projects the footprint or the visual's bounds to the screen and resizes the
 * button, and UpdateBadgeVisibility picks full, compact or hidden badge text from hover, menu and
 * move state.
 */
using Godot;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Capital;
using Kingdom.Client.UI;
using Kingdom.Client.Bootstrap.Content;

/// <summary>
/// A button representing a building slot in the village grid.
/// The building is rendered in the Godot 3D scene, so this slot is an
/// invisible, clickable overlay area sitting over the 3D building.
/// </summary>
public partial class BuildingSlot : Button
{
    /// <summary>
    /// Raised by the Pressed handler with the slot itself as the argument, except while wall build
    /// mode is active.
    /// </summary>
    [Signal]
    public delegate void BuildingClickedEventHandler(BuildingSlot slot);

    /// <summary>
    /// Used only while BuildingData is null; once an entity is linked, BuildingData.Type takes its
    /// place throughout.
    /// </summary>
    [Export]
    public BuildingType Type { get; set; } = BuildingType.Farm;

    /// <summary>Linked database entity, if any.</summary>
    public Building BuildingData { get; set; }
    /// <summary>
    /// Yields 0 when no entity is linked.
    /// </summary>
    public int BuildingId => BuildingData?.Id ?? 0;

    /// <summary>True when this slot is bound to a pre-placed building baked into
    /// the 3D scene (castle / barracks etc. each have one) instead of a dynamically
    /// spawned visual.</summary>
    public bool IsSceneSlot { get; set; } = false;

    /// <summary>
    /// When set, UpdateDisplay takes the capital branch (tier tint, capital label and tooltip) and
    /// returns early, and SetVisualTint only stores its tint.
    /// </summary>
    public CapitalBuildingStateDto CapitalBuildingData { get; set; }
    /// <summary>
    /// Drives the tier colour and scale, and in 3D style it is part of the asset key. Changing it
    /// and then refreshing the texture rebuilds the visual, because the key changes.
    /// </summary>
    public CapitalVisualTier CapitalVisualTierOverride { get; set; }

    public IBuildingVisual Visual => _visual;

    /// <summary>
    /// Flag width is this fraction of the slot width, clamped between 10 and 34 times the castle's
    /// visual scale.
    /// </summary>
    private const float CastleFlagWidthFraction = 0.14f; // fraction of 2D slot width

    private Label _overlayBadge;

    /// <summary>
    /// Key of the last texture or visual that was built; comparing it with the new key skips
    /// reloading on repeated calls.
    /// </summary>
    private string _lastLoadedAssetPath;
    /// <summary>
    /// Set after any Create attempt, even one that returned null, so a failed creation is not
    /// retried on each call while the key stays the same.
    /// </summary>
    private bool _triedCreateVisual = false;
    private IBuildingVisual _visual;
    /// <summary>
    /// Tint for non-capital visuals; null means white.
    /// </summary>
    private Color? _tintOverride;
    private FlagView _castleFlagView;
    private float _timePassed = 0;
    private bool _hovered = false;
    /// <summary>
    /// True when the button's own text is cleared and the label is shown through the overlay badge
    /// instead.
    /// </summary>
    private bool _usesBadge = false;
    /// <summary>
    /// Shown when hovered or when the building menu is open for this slot.
    /// </summary>
    private string _badgeFullText = "";
    /// <summary>
    /// Shown while idle in 3D style; an empty value hides the badge there.
    /// </summary>
    private string _badgeCompactText = "";
    
    /// <summary>
    /// Map-space origin of the footprint. _Process overwrites GlobalPosition every frame, so this
    /// field is the stable anchor that all projections start from.
    /// </summary>
    private Vector2 _originalWorldPos;
    public Vector2 MapWorldPos
    {
        get => _originalWorldPos;
        set => _originalWorldPos = value;
    }
    public bool IsBeingMoved { get; set; } = false;

    public override void _Ready()
    {
        // Must be captured before the first _Process call replaces Position with the projected
        // rectangle.
        _originalWorldPos = Position;

        Pressed += () => 
        {
            // When Instance is null, falls back to a node named "Main" under the root; the cast
            // yields null if that node is some other type.
            var glm = GameLoopManager.Instance ?? GetTree()?.Root?.GetNodeOrNull<Godot.Node>("Main") as GameLoopManager;
            if (glm != null && glm.IsWallBuildModeActive()) return;
            EmitSignal(SignalName.BuildingClicked, this);
        };
        MouseEntered += OnHoverEnter;
        MouseExited += OnHoverExit;
        
        // These handlers are removed again in _ExitTree, so the two methods must stay in step.
        if (NetworkClient.Instance != null)
            NetworkClient.Instance.OnAllianceStateUpdated += RefreshCastleAllianceFlag;
        GameSettings.OnSettingsChanged += RefreshCastleAllianceFlag;

        // Order matters: the badge must exist before UpdateDisplay calls UpdateBadgeVisibility,
        // which returns early when the badge is null, and the texture pass sets Icon and _visual,
        // which UpdateDisplay checks.
        SetupVisuals();
        UpdateBuildingTexture();
        UpdateDisplay();
    }

    /// <summary>Apply a tint to the 3D visual (colours re-applied on level up).
    /// Used to grey out buildings that are not unlocked for the player's race.</summary>
    public void SetVisualTint(Color? tint)
    {
        _tintOverride = tint;
        // Capital slots take their tint from the tier colour in UpdateDisplay, so here the
        // override is only stored for them.
        if (_visual != null && CapitalBuildingData == null)
            _visual.SetTint(tint ?? Colors.White);
    }

    public override void _ExitTree()
    {
        if (NetworkClient.Instance != null)
            NetworkClient.Instance.OnAllianceStateUpdated -= RefreshCastleAllianceFlag;
        GameSettings.OnSettingsChanged -= RefreshCastleAllianceFlag;

        // The visual's root is added under "Main" rather than under this button, so it is released
        // explicitly here.
        if (_visual != null)
        {
            _visual.Dispose();
            _visual = null;
        }
    }

    public override void _Process(double delta)
    {
        _timePassed += (float)delta;

        bool visibleInTree = IsVisibleInTree();
        // Hide 3D entirely while the slot is not meant to be seen (e.g. village view
        // pushed behind an open battle), so 3D props don't float over the battle HUD.
        bool allow3D = !GameSettings.Use2DStyle && _visual != null;
        // The 3D visual is shown only while the slot is visible in the tree and the 3D style is
        // active.
        if (_visual != null) _visual.SetVisible(visibleInTree && allow3D);

        // While hidden, hover is cleared so the badge does not come back expanded, and layout is
        // skipped.
        if (!visibleInTree)
        {
            if (_hovered)
            {
                _hovered = false;
                UpdateBadgeVisibility();
            }
            return;
        }

        UpdateBadgeVisibility();

        // Sprite visuals anchor at the footprint's ground edge; other visuals anchor at the
        // footprint centre.
        var type = BuildingData != null ? BuildingData.Type : Type;
        var footprint = CityMapCoords.GetFootprintSize(type);
        // Sprites anchor to the bottom edge of the footprint (ground contact), not the
        // footprint centre -- a castle's 2D icon is a dome/churn that never reached the
        // slot's vertical middle, which pushed the icon far above the roofline.
        var anchorMap = (_visual is SpriteBuildingVisual)
            ? CityMapCoords.GetSpriteGroundAnchor(_originalWorldPos, type)
            : _originalWorldPos + CityMapCoords.GetFootprintCenterOffset(type);
        var cam = GameLoopManager.Instance?.MainCamera3D;

        // The root is added to the tree with a deferred call, so on the first frames it may not be
        // inside the tree yet, and projection waits until it is.
        if (allow3D && _visual != null)
        {
            _visual.Place(CityMapCoords.MapToWorld3D(anchorMap));
            if (cam != null && GodotObject.IsInstanceValid(_visual.Root) && _visual.Root.IsInsideTree())
            {
                var projected = _visual.GetScreenRect(cam);
                // A zero-size projection is ignored and the previous rectangle is kept.
                if (projected.Size.X > 0.0f && projected.Size.Y > 0.0f)
                    ApplyProjectedScreenRect(projected);
            }
        }
        else
        {
            // Without a 3D visual, the four footprint corners are projected at height 0 and their
            // bounding box is taken. Corners that fail to project are skipped. For example,
            // corners projecting to (100,50), (160,80), (40,80) and (100,110) give a rectangle at
            // (40,50) with size 120×60.
            var mapCorners = new[]
            {
                _originalWorldPos,
                _originalWorldPos + new Vector2(footprint.X, 0),
                _originalWorldPos + new Vector2(0, footprint.Y),
                _originalWorldPos + footprint
            };

            bool anyProjected = false;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            for (int i = 0; i < mapCorners.Length; i++)
            {
                if (!CityMapCoords.TryMapToScreen(mapCorners[i], 0f, out var screen))
                    continue;

                anyProjected = true;
                minX = Mathf.Min(minX, screen.X);
                maxX = Mathf.Max(maxX, screen.X);
                minY = Mathf.Min(minY, screen.Y);
                maxY = Mathf.Max(maxY, screen.Y);
            }

            // If no corner projects, the button keeps its last rectangle.
            if (anyProjected)
                ApplyProjectedScreenRect(new Rect2(new Vector2(minX, minY), new Vector2(maxX - minX, maxY - minY)));
        }

        // The flag is repositioned only while it is shown.
        if (_castleFlagView != null && _castleFlagView.Visible)
            UpdateCastleFlagTransform(cam);
    }

    private void UpdateCastleFlagTransform(Camera3D cam)
    {
        if (_castleFlagView == null) return;

        // Example: at scale 1 the width cap is 34. A 200-wide slot gives 28 wide by 18.48 high,
        // while a 50-wide slot gives 7, which is raised to 10 by the clamp, for a height of 6.6.
        float buildingScale = CityBuildingLayout.GetVisualScale(BuildingType.Castle);
        float flagW = 34f * buildingScale;
        float flagWidth = Mathf.Clamp(Size.X * CastleFlagWidthFraction, 10f, flagW);
        float flagHeight = flagWidth * 0.66f;
        _castleFlagView.SetFlagSize(new Vector2(flagWidth, flagHeight));

        Vector2 flagPos;
        // Uses the flagpole anchor of the 3D model when one is available; otherwise it falls back
        // to the slot's top centre.
        if (!GameSettings.Use2DStyle && _visual != null && cam != null
            && _visual.TryGetFlagAnchorScreen(cam, out var anchorScreen))
            // Tip of the pole rests on the Flagpole prop in the glTF castle.
            flagPos = CityMapCoords.ScreenToCanvas(this, anchorScreen) - GlobalPosition;
        else
            flagPos = new Vector2(Size.X * 0.5f, 0f); // 2D sprite fallback

        // FlagView uses an internal margin; pull back so the visible pole cloth aligns
        // with the slot's top-centre anchor. Lift higher (taller pole) so it reads above
        // the roofline.
        _castleFlagView.Position = flagPos - new Vector2(5f, 2f + flagHeight * 2.3f);
    }

    private void ApplyProjectedScreenRect(Rect2 screenRect)
    {
        // Both corners are converted to canvas space; min and abs keep the rectangle valid if the
        // corners come back swapped.
        var topLeft = CityMapCoords.ScreenToCanvas(this, screenRect.Position);
        var bottomRight = CityMapCoords.ScreenToCanvas(this, screenRect.End);
        float x = Mathf.Min(topLeft.X, bottomRight.X);
        float y = Mathf.Min(topLeft.Y, bottomRight.Y);
        // Keeps at least 24 units in each dimension; a projected width of 10 becomes 24.
        float width = Mathf.Max(24f, Mathf.Abs(bottomRight.X - topLeft.X));
        float height = Mathf.Max(24f, Mathf.Abs(bottomRight.Y - topLeft.Y));
        // Moves the button itself, which is why the map origin is kept separately in
        // _originalWorldPos.
        GlobalPosition = new Vector2(x, y);
        Size = new Vector2(width, height);
    }

    private void OnHoverEnter()
    {
        _hovered = true;
        // 2D-sprite style: brighten the icon on hover, since it cannot use the 3D ring.
        if (Icon != null)
        {
            // Modulate also tints children such as the badge; leaving hover always resets it to
            // white.
            Modulate = new Color(1.15f, 1.15f, 1.15f, 1f);
        }

        UpdateBadgeVisibility();
    }

    private void OnHoverExit()
    {
        _hovered = false;
        Modulate = Colors.White;
        UpdateBadgeVisibility();
    }

    private void UpdateBadgeVisibility()
    {
        if (_overlayBadge == null)
            return;

        // In 2D style, or without a visual, the full text is shown whenever badges are in use, and
        // ZIndex stays at 0.
        if (GameSettings.Use2DStyle || _visual == null)
        {
            // In 2D/uniform mode the badge is anchored over the in-world building;
            // always show it for visible buildings and never raise it above the
            // sprite, so it cannot paint on top of the menu or other UI.
            bool showWorld2D = _usesBadge;
            if (_overlayBadge.Visible != showWorld2D) _overlayBadge.Visible = showWorld2D;
            // Offsets are zeroed when the text changes, so the label resizes from its centre-top
            // anchor to fit the new text.
            if (showWorld2D && _overlayBadge.Text != _badgeFullText)
            {
                _overlayBadge.Text = _badgeFullText;
                _overlayBadge.OffsetLeft = 0;
                _overlayBadge.OffsetRight = 0;
            }
            if (_overlayBadge.ZIndex != 0) _overlayBadge.ZIndex = 0;
            return;
        }

        var glm = GameLoopManager.Instance;
        // && binds tighter than ||, so this is true when this slot is flagged as moving or when
        // any move or placement is in progress.
        bool isMovingThisOne = IsBeingMoved || glm != null && glm.IsMovingOrPlacingBuilding;
        // The menu check applies only to non-capital slots, so capital badges expand on hover
        // alone.
        bool menuOpenForThisSlot = CapitalBuildingData == null && glm != null && glm.IsBuildingMenuOpenFor(this);
        // Priority: the expanded full text at ZIndex 1 (above neighbouring slots), then the
        // compact text at ZIndex 0, otherwise hidden.
        bool shouldShowExpanded = (_hovered || menuOpenForThisSlot) && !isMovingThisOne && !string.IsNullOrEmpty(_badgeFullText);
        bool showBadge;
        string text;
        int badgeZ;

        if (shouldShowExpanded)
        {
            showBadge = true;
            text = _badgeFullText;
            badgeZ = 1;
        }
        else if (!string.IsNullOrEmpty(_badgeCompactText))
        {
            showBadge = true;
            text = _badgeCompactText;
            badgeZ = 0;
        }
        else
        {
            showBadge = false;
            // The badge is hidden, so its current text is left as it is.
            text = _overlayBadge.Text;
            badgeZ = 0;
        }

        if (_overlayBadge.Visible != showBadge)
            _overlayBadge.Visible = showBadge;

        if (showBadge && _overlayBadge.Text != text)
        {
            _overlayBadge.Text = text;
            _overlayBadge.OffsetLeft = 0;
            _overlayBadge.OffsetRight = 0;
        }

        if (_overlayBadge.ZIndex != badgeZ)
            _overlayBadge.ZIndex = badgeZ;
    }

    private void SetupVisuals()
    {
        // A child named "OverlayBadge" that already exists in the scene is reused instead of being
        // built here.
        _overlayBadge = GetNodeOrNull<Label>("OverlayBadge");
        if (_overlayBadge == null)
        {
            _overlayBadge = new Label
            {
                Name = "OverlayBadge",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _overlayBadge.AddThemeFontSizeOverride("font_size", 12);
            
            var bgColor = new StyleBoxFlat
            {
                BgColor = new Color(0.08f, 0.11f, 0.16f, 0.85f),
                CornerRadiusTopLeft = 8,
                CornerRadiusTopRight = 8,
                CornerRadiusBottomLeft = 8,
                CornerRadiusBottomRight = 8,
                ContentMarginLeft = 10,
                ContentMarginRight = 10,
                ContentMarginTop = 3,
                ContentMarginBottom = 3
            };
            _overlayBadge.AddThemeStyleboxOverride("normal", bgColor);
            AddChild(_overlayBadge);
            
            // Anchored at top centre and growing both ways, the badge spans 24 units from offset 2
            // to 26 and ignores the mouse, so clicks reach the button.
            _overlayBadge.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
            _overlayBadge.GrowHorizontal = Control.GrowDirection.Both;
            _overlayBadge.OffsetTop = 2;
            _overlayBadge.OffsetBottom = 26;
            
            // Do NOT set Visible = false; let UpdateBadgeVisibility take care of it!
        }
    }

    public void RefreshCastleAllianceFlag()
    {
        // Needs the tree because it adds a child node and reads the camera.
        if (!IsInsideTree()) return;
        var type = BuildingData != null ? BuildingData.Type : Type;
        if (type != BuildingType.Castle)
        {
            if (_castleFlagView != null) _castleFlagView.Visible = false;
            return;
        }

        var summary = NetworkClient.Instance?.MyAllianceDetail?.Summary;
        // A flag appears only for an alliance with a positive Id. It is created once and reused on
        // later calls.
        if (summary != null && summary.Id > 0)
        {
            if (_castleFlagView == null)
            {
                _castleFlagView = new FlagView(new Vector2(24, 16)) { Name = "CastleAllianceFlag" };
                AddChild(_castleFlagView);
            }
            _castleFlagView.Visible = true;
            UpdateCastleFlagTransform(GameLoopManager.Instance?.MainCamera3D);

            // Registers the emblem to get the url that Configure receives, together with the raw
            // emblem json and the tag.
            string url = EmblemTextureCache.RegisterEmblem(summary.EmblemJson);
            _castleFlagView.Configure(Kingdom.Shared.Territory.ViewerRelation.Own, url, summary.EmblemJson, summary.Tag);
        }
        else
        {
            if (_castleFlagView != null) _castleFlagView.Visible = false;
        }
    }

    /// <summary>
    /// Update the display text based on building data.
    /// </summary>
    public void UpdateDisplay()
    {
        // Refreshes the art and the flag first, so the Icon and _visual checks below see the
        // current state.
        UpdateBuildingTexture();
        RefreshCastleAllianceFlag();
        if (CapitalBuildingData != null)
        {
            var tier = CapitalVisualTierOverride;
            // Unbuilt capital buildings (level 0) get the grey, translucent colour whatever their
            // tier.
            var tierColor = GetCapitalVisualTierColor(tier, CapitalBuildingData.Level > 0);
            _visual?.SetTint(tierColor);

            string tierLabel = Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(CapitalVisualTierOverride);
            string label = CapitalBuildingData.Level > 0
                ? $"🏰 {CapitalBuildingData.DisplayName} Lv.{CapitalBuildingData.Level}"
                : $"🔒 {CapitalBuildingData.DisplayName} (Unbuilt)";

            // The capital castle always shows its crown, level and tier name, replacing both forms
            // above.
            if (CapitalBuildingData.BuildingId == CapitalBuildingId.CapitalCastle)
            {
                label = $"👑 {CapitalBuildingData.DisplayName} Lv.{CapitalBuildingData.Level} ({tierLabel})";
            }

            TooltipText = $"{CapitalBuildingData.DisplayName} (Lv.{CapitalBuildingData.Level}/{CapitalBuildingData.MaxLevel})\n" +
                          $"Category: {CapitalBuildingData.Category} · Visual Tier: {tierLabel}\n" +
                          $"Effect: {CapitalBuildingData.CurrentEffectText}";

            // With an icon or a 3D visual, the button's frame is made transparent and the label
            // moves into the badge; otherwise the button draws normally with the label as its
            // text.
            if (Icon != null || (!GameSettings.Use2DStyle && _visual != null))
            {
                Flat = true;
                var transparent = new StyleBoxEmpty();
                AddThemeStyleboxOverride("normal", transparent);
                AddThemeStyleboxOverride("hover", transparent);
                AddThemeStyleboxOverride("pressed", transparent);
                AddThemeStyleboxOverride("focus", transparent);
                AddThemeStyleboxOverride("disabled", transparent);
                
                Text = "";
                _usesBadge = true;
                _badgeFullText = label;
                // With no compact text, a capital badge in 3D style appears only on hover, while
                // in 2D style it is always shown.
                _badgeCompactText = "";
                UpdateBadgeVisibility();
            }
            else
            {
                Flat = false;
                SelfModulate = Colors.White;
                RemoveThemeStyleboxOverride("normal");
                RemoveThemeStyleboxOverride("hover");
                RemoveThemeStyleboxOverride("pressed");
                RemoveThemeStyleboxOverride("focus");
                RemoveThemeStyleboxOverride("disabled");
                
                Text = label;
                _usesBadge = false;
                _badgeFullText = "";
                _badgeCompactText = "";
                UpdateBadgeVisibility();
            }
            return;
        }

        // Non-capital visuals use the stored override, or white.
        if (_visual != null) _visual.SetTint(_tintOverride ?? Colors.White);

        // Base name for sprite building badges.
        string baseName = GameConstants.GetBuildingDisplayName(BuildingData != null ? BuildingData.Type : Type);

        string text;
        string compactText = "";

        // Status order: no entity shows "Lv. 1", level 0 shows construction, then upgrade time,
        // then training time, otherwise just the level. Timers are dropped once their completion
        // check reports done.
        if (BuildingData == null)
        {
            text = baseName + "\nLv. 1";
        }
        else if (BuildingData.Level == 0)
        {
            text = baseName + "\n🔨 Building…";
            // The hammer alone becomes the idle compact badge for a building under construction.
            compactText = "🔨";
        }
        else if (BuildingData.IsUpgrading)
        {
            if (BuildingData.CheckUpgradeComplete())
            {
                text = $"{baseName} Lv. {BuildingData.Level}";
            }
            else
            {
                string timeFull = GameLoopManager.FormatDuration(BuildingData.RemainingUpgradeSeconds);
                text = $"{baseName} Lv. {BuildingData.Level} · ⏳ {timeFull}";
                // Example: a building with time still left shows "⏳" plus the formatted time while
                // idle, and the full line with the level on hover.
                compactText = $"⏳ {timeFull}";
            }
        }
        else if (BuildingData.IsTraining)
        {
            if (BuildingData.CheckTrainingComplete() > 0)
            {
                text = $"{baseName} Lv. {BuildingData.Level}";
            }
            else
            {
                string timeFull = GameLoopManager.FormatDuration(BuildingData.RemainingTrainingSeconds);
                text = $"{baseName} Lv. {BuildingData.Level} · ⏳ {timeFull}";
                compactText = $"⏳ {timeFull}";
            }
        }
        else
        {
            text = $"{baseName} Lv. {BuildingData.Level}";
        }

        // Only castles get the alliance prefix, and only when the alliance Id is positive and its
        // tag is not blank.
        var alliance = (BuildingData?.Type == BuildingType.Castle || Type == BuildingType.Castle) ? NetworkClient.Instance?.MyAllianceDetail?.Summary : null;
        if (alliance != null && alliance.Id > 0 && !string.IsNullOrWhiteSpace(alliance.Tag))
        {
            text = $"👑 [{alliance.Tag}] " + text;
        }

        if (Icon != null || (!GameSettings.Use2DStyle && _visual != null))
        {
            Flat = true;
            var transparent = new StyleBoxEmpty();
            AddThemeStyleboxOverride("normal", transparent);
            AddThemeStyleboxOverride("hover", transparent);
            AddThemeStyleboxOverride("pressed", transparent);
            AddThemeStyleboxOverride("focus", transparent);
            AddThemeStyleboxOverride("disabled", transparent);
            Text = "";
            
            _usesBadge = true;
            _badgeFullText = text;
            _badgeCompactText = compactText;
            UpdateBadgeVisibility();
        }
        else
        {
            Flat = false;
            SelfModulate = Colors.White;
            RemoveThemeStyleboxOverride("normal");
            RemoveThemeStyleboxOverride("hover");
            RemoveThemeStyleboxOverride("pressed");
            RemoveThemeStyleboxOverride("focus");
            RemoveThemeStyleboxOverride("disabled");
            // The plain-button text shows just the level or construction state, without timers or
            // the alliance tag; with no entity the level reads 1.
            Text = (BuildingData == null || BuildingData.Level != 0) ? $"{baseName}\nLv. {BuildingData?.Level ?? 1}" : baseName + "\n🔨 Building…";
            
            _usesBadge = false;
            _badgeFullText = "";
            _badgeCompactText = "";
            UpdateBadgeVisibility();
        }
    }

    public void ForceReloadTexture()
    {
        ForceArtReload();
    }

    public void ForceArtReload()
    {
        // Clearing the key and the tried flag makes UpdateBuildingTexture rebuild from scratch.
        _lastLoadedAssetPath = null;
        _triedCreateVisual = false;
        if (_visual != null)
        {
            _visual.Dispose();
            _visual = null;
        }
        Icon = null;
        UpdateBuildingTexture();
    }

    private void UpdateBuildingTexture()
    {
        // Level 1 and the exported Type stand in when no entity is linked.
        int level = BuildingData != null ? BuildingData.Level : 1;
        var type = BuildingData != null ? BuildingData.Type : Type;

        // In 2D style any 3D visual is disposed, and the png is loaded only when the path changes
        // or no icon is set. A failed load leaves the previous Icon and key unchanged.
        if (GameSettings.Use2DStyle)
        {
            // 2D style: building icons on a plain tile.
            if (_visual != null) { _visual.Dispose(); _visual = null; }

            string asset = BuildingVisualFactory.GetAssetName(type, level);
            if (string.IsNullOrEmpty(asset)) { Icon = null; return; }

            string path = $"res://assets/buildings/2d/{asset}.png";
            if (path != _lastLoadedAssetPath || Icon == null)
            {
                var tex = BuildingVisualFactory.LoadTexture(path);
                if (tex != null)
                {
                    Icon = tex;
                    ExpandIcon = true;
                    IconAlignment = HorizontalAlignment.Center;
                    VerticalIconAlignment = VerticalAlignment.Center;
                    SelfModulate = new Color(1f, 1f, 1f, 1f);
                    _lastLoadedAssetPath = path;
                }
            }
            return;
        }

        // 3D (uniform) style: the building is a 3D model on this slot.
        string asset3D = BuildingVisualFactory.GetAssetName(type, level);

        // An empty asset name gives an empty key. Capital slots append their tier, so a tier
        // change counts as a new key.
        string path3D = !string.IsNullOrEmpty(asset3D) 
            ? (CapitalBuildingData != null ? $"res://assets/buildings/{asset3D}.png#cap{(int)CapitalVisualTierOverride}" : $"res://assets/buildings/{asset3D}.png")
            : string.Empty;
        // Rebuilds when the key changes, or when creation has never been tried and no visual
        // exists.
        if (path3D != _lastLoadedAssetPath || (!_triedCreateVisual && _visual == null))
        {
            if (_visual != null) { _visual.Dispose(); _visual = null; }

            float tierScale = CapitalBuildingData != null ? GetCapitalVisualTierScale(CapitalVisualTierOverride) : 1.0f;
            _visual = BuildingVisualFactory.Create(type, level, tierScale);
            _triedCreateVisual = true;
            _lastLoadedAssetPath = path3D;

            if (_visual != null)
            {
                Icon = null;
                // Alpha 0 on SelfModulate hides only the button's own drawing; children such as
                // the badge and the flag still render.
                SelfModulate = new Color(1f, 1f, 1f, 0f); // keep the slot area clickable
                _visual.SetVisible(IsVisibleInTree());

                if (CapitalBuildingData != null)
                {
                    _visual.SetTint(GetCapitalVisualTierColor(CapitalVisualTierOverride, CapitalBuildingData.Level > 0));
                }
                else
                {
                    _visual.SetTint(_tintOverride ?? Colors.White);
                }

                // The root is added under "Main" with a deferred call; if "Main" is not found, the
                // visual is never placed in the tree.
                var rootNode = GetTree()?.Root?.GetNodeOrNull<Node>("Main");
                rootNode?.CallDeferred(Node.MethodName.AddChild, _visual.Root);
            }
            else
            {
                // When creation fails, the button draws normally with no icon.
                Icon = null;
                SelfModulate = Colors.White;
            }
        }
    }

    /// <summary>Castle art tier from building level.</summary>
    public static int GetCastleTier(int level)
    {
        // Level ranges map to tiers: 10 gives 1, 11 gives 2, 40 gives 4, 41 and above give 5, and
        // level 0 or below gives 1.
        if (level <= 10) return 1;
        if (level <= 20) return 2;
        if (level <= 30) return 3;
        if (level <= 40) return 4;
        return 5;
    }

    /// <summary>Art tier for farm / lumber mill / quarry / iron mine.</summary>
    public static int GetResourceArtTier(int level)
    {
        // Thresholds are checked from the top: 9 gives 1, 10 gives 2, 29 gives 3, and 30 or above
        // gives 4.
        if (level >= 30) return 4;
        if (level >= 20) return 3;
        if (level >= 10) return 2;
        return 1;
    }

    public static float GetCapitalVisualTierScale(CapitalVisualTier tier)
    {
        // Any tier not listed scales to 1.0.
        return tier switch
        {
            CapitalVisualTier.Timber => 1.00f,
            CapitalVisualTier.Stone => 1.06f,
            CapitalVisualTier.Fortress => 1.12f,
            CapitalVisualTier.Starstone => 1.18f,
            CapitalVisualTier.Dawnspire => 1.25f,
            _ => 1.00f
        };
    }

    public static Color GetCapitalVisualTierColor(CapitalVisualTier tier, bool isUnlocked)
    {
        // Locked buildings get a grey, 72% opaque colour. Unlocked tiers use components above 1,
        // which brighten the model beyond its base colours when applied as a tint.
        if (!isUnlocked)
            return new Color(0.55f, 0.58f, 0.65f, 0.72f);

        return tier switch
        {
            CapitalVisualTier.Timber => new Color(1.04f, 0.93f, 0.78f, 1.00f),
            CapitalVisualTier.Stone => new Color(0.95f, 0.98f, 1.05f, 1.00f),
            CapitalVisualTier.Fortress => new Color(0.88f, 0.96f, 1.12f, 1.00f),
            CapitalVisualTier.Starstone => new Color(0.82f, 0.92f, 1.25f, 1.00f),
            CapitalVisualTier.Dawnspire => new Color(1.18f, 1.05f, 0.78f, 1.00f),
            _ => Colors.White
        };
    }
}
