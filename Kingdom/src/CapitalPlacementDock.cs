/*
 * Runs an on-screen placement dock that lets the player position a 3D placement ghost on the world
 * map and then confirm or cancel. The ghost can be moved by pointer drag, hover, typed
 * coordinates, a server-side auto-find or a snap next to a banner. Open stores the alliance
 * context, spawns or reuses the ghost, and shows the dock. Each frame, _Process copies the ghost's
 * snapped position and validation result into the labels and the confirm button. ConfirmPlacement
 * and CancelPlacement both hide the dock and free the ghost before running the caller's callback,
 * so Open must be called again before the next placement.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Placement;

/// <summary>
/// Generalized outboard dock responsible for displaying placement controls,
/// coordinate spinboxes, request positioning, and communicating actual grid positions
/// during outboard capital founding, capital relocation, and banner planting.
/// </summary>
public partial class CapitalPlacementDock : PanelContainer
{
    private Label _titleLabel;
    private Label _infoLabel;
    private Button _confirmBtn;
    private Button _autoFindBtn;
    private Button _snapBannerBtn;
    private Button _coordToggleBtn;
    private Button _cancelBtn;

    private HBoxContainer _coordRow;
    private SpinBox _coordXSpin;
    private SpinBox _coordYSpin;
    private Button _jumpCoordBtn;

    /// <summary>
    /// Ghost owned by this dock: created in EnsureGhostSpawned, freed and nulled in CleanupGhost.
    /// Every other member treats it as possibly null or already freed.
    /// </summary>
    private PlacementGhost3D _ghost;
    /// <summary>
    /// Banners passed to Open. They are the fallback zone source for Auto-Find and the target list
    /// for Near Banner.
    /// </summary>
    private List<AllianceBannerDto> _ownedZones = new();
    /// <summary>
    /// ZoneIds taken from _ownedZones in Open and passed to the ghost's Setup along with the
    /// corrupted-zone set.
    /// </summary>
    private HashSet<int> _ownedZoneIds = new();
    private HashSet<int> _corruptedZoneIds = new();

    public PlacementGhost3D ActiveGhost => _ghost;
    private PlacementTargetType _targetType;
    /// <summary>
    /// Starts as the zone passed to Open, then is overwritten every frame with the zone reported by
    /// the ghost's validation. It is also the zone id handed to the confirm callback.
    /// </summary>
    private int _targetZoneId;
    /// <summary>
    /// Last known position, set from spin boxes, Auto-Find, Near Banner and each frame from the
    /// ghost's snapped coordinates. ShowRequirementPopup prints it.
    /// </summary>
    private int _currentX;
    private int _currentY;
    private bool _isRelocating;

    // Ghost State Context
    private int _allianceId;
    private int _rankId;
    private int _allianceLevel;
    private long _allianceFunds;
    private bool _hasActiveWar;
    private bool _hasExistingCapital;
    private int? _ignoreNodeId;

    /// <summary>
    /// Receives (zoneId, x, y) in that order, and runs only after the dock has hidden itself and
    /// freed the ghost.
    /// </summary>
    private Action<int, int, int> _onConfirmed;
    private Action _onCanceled;

    // Drag & Press State
    private bool _isDraggingGhost = false;
    private Vector2 _pressScreenPos = Vector2.Zero;
    private bool _coordsRowVisible = false;
    /// <summary>
    /// Press time and screen position, used on release to tell a quick tap (which confirms) from a
    /// drag.
    /// </summary>
    private ulong _pressTimeMs = 0;
    private bool _hasPress = false;

    public override void _Ready()
    {
        Name = "CapitalPlacementDock";
        ClipContents = true;
        ZIndex = 50;

        // Anchored to the top center; the horizontal offsets are set symmetrically by
        // UpdateResponsiveLayout, and top 14 to bottom 150 gives a 136-pixel-tall strip.
        SetAnchorsPreset(LayoutPreset.CenterTop, false);
        OffsetTop = 14f;
        OffsetBottom = 150f;
        CustomMinimumSize = new Vector2(660, 126);

        UpdateResponsiveLayout();

        var styleBox = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.09f, 0.16f, 0.96f),
            BorderColor = new Color(0.95f, 0.82f, 0.35f, 1.0f),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10
        };
        styleBox.ContentMarginLeft = 16;
        styleBox.ContentMarginRight = 16;
        styleBox.ContentMarginTop = 10;
        styleBox.ContentMarginBottom = 10;
        AddThemeStyleboxOverride("panel", styleBox);

        var vBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        vBox.AddThemeConstantOverride("separation", 6);
        AddChild(vBox);

        // Header row (Title label + Live coordinates)
        var headerRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        vBox.AddChild(headerRow);

        _titleLabel = new Label
        {
            Text = "🏰 ALLIANCE CAPITAL PLACEMENT (DRAG TO POSITION)",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 13);
        _titleLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        headerRow.AddChild(_titleLabel);

        _infoLabel = new Label
        {
            Text = "Drag ghost on map or enter coordinates",
            HorizontalAlignment = HorizontalAlignment.Right,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _infoLabel.AddThemeFontSizeOverride("font_size", 12);
        headerRow.AddChild(_infoLabel);

        // Action buttons
        var btnRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        btnRow.AddThemeConstantOverride("separation", 8);
        vBox.AddChild(btnRow);

        _confirmBtn = new Button { Text = "✅ Confirm Placement", CustomMinimumSize = new Vector2(175, 32) };
        // Starts disabled until _Process sees the first validation result. From then on it stays
        // enabled so a blocked site can still explain itself through the popup.
        _confirmBtn.Disabled = true;
        _confirmBtn.TooltipText = "Found/Relocate the Alliance Capital at the green valid site footprint.";
        _confirmBtn.Pressed += ConfirmPlacement;
        btnRow.AddChild(_confirmBtn);

        _autoFindBtn = new Button { Text = "✨ Auto-Find Site", CustomMinimumSize = new Vector2(145, 32) };
        _autoFindBtn.TooltipText = "Automatically scan the zone for an open valid 3x3 footprint away from other cities.";
        _autoFindBtn.Pressed += OnAutoFindClicked;
        btnRow.AddChild(_autoFindBtn);

        _snapBannerBtn = new Button { Text = "🚩 Near Banner", CustomMinimumSize = new Vector2(125, 32) };
        _snapBannerBtn.TooltipText = "Snap placement ghost near the territory banner in your selected zone.";
        _snapBannerBtn.Pressed += OnSnapBannerClicked;
        btnRow.AddChild(_snapBannerBtn);

        _coordToggleBtn = new Button { Text = "🔢 Coordinates", CustomMinimumSize = new Vector2(120, 32) };
        _coordToggleBtn.TooltipText = "Toggle manual X, Y coordinates entry.";
        // _coordsRowVisible mirrors the row's visibility so each press flips it. The row starts
        // hidden and is built further down.
        _coordToggleBtn.Pressed += () => {
            _coordsRowVisible = !_coordsRowVisible;
            if (_coordRow != null)
            {
                _coordRow.Visible = _coordsRowVisible;
            }
        };
        btnRow.AddChild(_coordToggleBtn);

        _cancelBtn = new Button { Text = "❌ Cancel", CustomMinimumSize = new Vector2(90, 32) };
        _cancelBtn.TooltipText = "Cancel placement and exit placement mode (Esc / Right Click).";
        _cancelBtn.Pressed += CancelPlacement;
        btnRow.AddChild(_cancelBtn);

        // Coordinate Row
        _coordRow = new HBoxContainer { Visible = false, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _coordRow.AddThemeConstantOverride("separation", 10);
        vBox.AddChild(_coordRow);

        var coordLbl = new Label { Text = "Manual Coordinates:" };
        coordLbl.AddThemeFontSizeOverride("font_size", 12);
        coordLbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.85f, 0.85f, 1f));
        _coordRow.AddChild(coordLbl);

        // Godot clamps the value to Min/Max and rounds it to Step, so any X written here (from
        // Open, the buttons or input) can come back adjusted. A changed value fires ValueChanged,
        // which pushes the result into the ghost.
        _coordXSpin = new SpinBox { MinValue = 700, MaxValue = 47500, Step = PlacementValidator.TileSizeWorld, Prefix = "X: ", CustomMinimumSize = new Vector2(130, 30) };
        _coordXSpin.ValueChanged += (double val) => { OnCoordSpinChanged(); };
        _coordRow.AddChild(_coordXSpin);

        // Same behaviour as the X box, but with a smaller upper bound.
        _coordYSpin = new SpinBox { MinValue = 700, MaxValue = 26500, Step = PlacementValidator.TileSizeWorld, Prefix = "Y: ", CustomMinimumSize = new Vector2(130, 30) };
        _coordYSpin.ValueChanged += (double val) => { OnCoordSpinChanged(); };
        _coordRow.AddChild(_coordYSpin);

        _jumpCoordBtn = new Button { Text = "🎯 Jump", CustomMinimumSize = new Vector2(80, 30) };
        _jumpCoordBtn.TooltipText = "Center camera on typed coordinates.";
        // Only moves the camera, passing the current zoom so it is kept; the ghost is moved by the
        // spin boxes themselves.
        _jumpCoordBtn.Pressed += () => {
            if (_coordXSpin != null && _coordYSpin != null && CityCamera.Instance != null)
            {
                CityCamera.Instance.FocusOn(new Vector2((float)_coordXSpin.Value, (float)_coordYSpin.Value), CityCamera.Instance.Zoom.X);
            }
        };
        _coordRow.AddChild(_jumpCoordBtn);
    }

    /// <summary>
    /// Prepares the dock for one placement session; it must run before the dock is shown.
    /// initialX/initialY seed the spin boxes and the ghost. ignoreNodeId and the alliance figures
    /// are only forwarded to a newly created ghost's Setup. A null ownedZones becomes an empty
    /// list, so Auto-Find and Near Banner then have no fallback zone.
    /// </summary>
    public void Open(
        bool isRelocating,
        int initialZoneId,
        int initialX,
        int initialY,
        List<AllianceBannerDto> ownedZones,
        int allianceId,
        int rankId,
        int allianceLevel,
        long allianceFunds,
        bool hasActiveWar,
        bool hasExistingCapital,
        Action<int, int, int> onConfirmed,
        Action onCanceled,
        PlacementTargetType targetType = PlacementTargetType.AllianceCapital,
        int? ignoreNodeId = null)
    {
        _isRelocating = isRelocating;
        _targetType = targetType;
        _targetZoneId = initialZoneId;
        _currentX = initialX;
        _currentY = initialY;
        _allianceId = allianceId;
        _rankId = rankId;
        _allianceLevel = allianceLevel;
        _allianceFunds = allianceFunds;
        _ownedZones = ownedZones ?? new List<AllianceBannerDto>();
        _ownedZoneIds = _ownedZones.Select(b => b.ZoneId).ToHashSet();
        _hasActiveWar = hasActiveWar;
        _hasExistingCapital = hasExistingCapital;
        _ignoreNodeId = ignoreNodeId;
        _onConfirmed = onConfirmed;
        _onCanceled = onCanceled;

        // Extract corrupted zone hosts from loaded world nodes
        _corruptedZoneIds = CollectCorruptedZoneIds();

        if (_titleLabel != null)
        {
            _titleLabel.Text = _targetType switch
            {
                PlacementTargetType.AllianceCapital => isRelocating
                    ? "🚚 RELOCATE CAPITAL (DRAG TO POSITION · ESC TO CANCEL)"
                    : "🏰 FOUND ALLIANCE CAPITAL (DRAG TO POSITION · ESC TO CANCEL)",
                PlacementTargetType.AllianceBanner => "🚩 PLACE TERRITORY BANNER (DRAG TO POSITION · ESC TO CANCEL)",
                PlacementTargetType.CityRelocation => "🏛️ RELOCATE CITY (DRAG TO POSITION · ESC TO CANCEL)",
                _ => "PLACEMENT MODE"
            };
        }

        // Setting the spin values before the ghost is spawned matters: a clamped or rounded value
        // fires ValueChanged, which rewrites _currentX/_currentY, so the ghost is then spawned at
        // the adjusted point. For example, an initialX of 500 becomes 700.
        if (_coordXSpin != null) _coordXSpin.Value = initialX;
        if (_coordYSpin != null) _coordYSpin.Value = initialY;

        EnsureGhostSpawned();
        Visible = true;
    }

    /// <summary>
    /// Scans the cached world nodes for camps whose type matches "corruption_heart", ignoring case.
    /// Each one's world position is mapped to its territory, and territories with a positive Id are
    /// collected. With no cache the set is empty.
    /// </summary>
    private HashSet<int> CollectCorruptedZoneIds()
    {
        var set = new HashSet<int>();
        var nodes = GameLoopManager.Instance?.CachedWorldNodes;
        if (nodes != null)
        {
            foreach (var wn in nodes)
            {
                if (string.Equals(wn.CampTypeId, "corruption_heart", StringComparison.OrdinalIgnoreCase))
                {
                    var hostT = WorldMapGenerator.GetTerritoryAt(wn.WorldX, wn.WorldY);
                    if (hostT != null && hostT.Id > 0) set.Add(hostT.Id);
                }
            }
        }
        return set;
    }

    /// <summary>
    /// Reuses a still-live ghost by showing it and moving it to the current point; Setup runs only
    /// for a freshly created ghost. A new ghost goes under the 3D terrain node when one exists,
    /// otherwise under the game loop manager, and Setup is called after AddChild.
    /// </summary>
    private void EnsureGhostSpawned()
    {
        if (_ghost != null && GodotObject.IsInstanceValid(_ghost))
        {
            _ghost.Visible = true;
            _ghost.UpdatePosition(_currentX, _currentY, true);
            return;
        }

        _ghost = new PlacementGhost3D();
        _ghost.Name = "ActivePlacementGhost3D";
        var parent = GameLoopManager.Instance?.WorldTerrain3D ?? (Node)GameLoopManager.Instance;
        parent?.AddChild(_ghost);

        _ghost.Setup(
            _targetType,
            _currentX,
            _currentY,
            _allianceId,
            _rankId,
            _allianceLevel,
            _allianceFunds,
            _ownedZoneIds,
            _corruptedZoneIds,
            _hasActiveWar,
            _hasExistingCapital,
            _isRelocating,
            _ignoreNodeId);
    }

    /// <summary>
    /// IsInstanceValid guards against a ghost the engine has already freed. Nulling the field
    /// afterwards makes EnsureGhostSpawned build a new ghost next time.
    /// </summary>
    private void CleanupGhost()
    {
        if (_ghost != null && GodotObject.IsInstanceValid(_ghost))
        {
            _ghost.QueueFree();
            _ghost = null;
        }
    }

    /// <summary>
    /// Centers the panel under its top-center anchor with width min(780, viewport − 32). A
    /// 1280-wide viewport gives offsets −390/+390, and a 600-wide one gives 568, so −284/+284. A
    /// zero width is treated as 1280.
    /// </summary>
    public void UpdateResponsiveLayout()
    {
        var viewportSize = GetViewportRect().Size;
        float viewportWidth = viewportSize.X > 0 ? viewportSize.X : 1280f;
        float panelWidth = Math.Min(780f, viewportWidth - 32f);
        OffsetLeft = -panelWidth * 0.5f;
        OffsetRight = panelWidth * 0.5f;
    }

    /// <summary>
    /// Runs only while visible, and rereads the layout every frame so viewport resizes are
    /// followed.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible) return;
        UpdateResponsiveLayout();

        var camera = CityCamera.Instance;
        if (camera == null || _ghost == null || !GodotObject.IsInstanceValid(_ghost)) return;

        var mousePos = GetViewport().GetMousePosition();
        var viewportSize = GetViewportRect().Size;
        bool isMouseOverDock = GetGlobalRect().HasPoint(mousePos);

        // Screen edge scrolling
        if (_isDraggingGhost || (!isMouseOverDock && Input.IsMouseButtonPressed(MouseButton.Left)))
        {
            Vector2 pan = Vector2.Zero;
            // Within 55 pixels of an edge the camera pans that way. Normalizing keeps the speed at
            // 1600 units per second, so a corner pans diagonally at (±0.707, ±0.707) × 1600
            // instead of faster.
            if (mousePos.X < 55f) pan.X -= 1;
            else if (mousePos.X > viewportSize.X - 55f) pan.X += 1;
            if (mousePos.Y < 55f) pan.Y -= 1;
            else if (mousePos.Y > viewportSize.Y - 55f) pan.Y += 1;

            if (pan != Vector2.Zero)
            {
                camera.Position += pan.Normalized() * 1600f * (float)delta;
            }
        }

        // Update live coordinates from snapped visual ghost
        _currentX = _ghost.SnappedX;
        _currentY = _ghost.SnappedY;

        var validation = _ghost.ValidationResult;
        if (validation != null)
        {
            // The zone follows the ghost's position, so confirming or Auto-Find uses the zone
            // under the ghost, not the one given to Open.
            _targetZoneId = validation.ZoneId;

            if (_infoLabel != null)
            {
                string reason = validation.IsValid ? "✅ Valid Site (Click Map or Confirm to Place)" : "⚠️ " + validation.PrimaryFailureReason;
                _infoLabel.Text = $"📍 (X: {_currentX}, Y: {_currentY}) · {validation.ZoneName} · {reason}";
                _infoLabel.Modulate = validation.IsValid ? new Color(0.7f, 1f, 0.7f, 1f) : new Color(1f, 0.65f, 0.65f, 1f);
            }

            if (_confirmBtn != null)
            {
                // Enabled on both outcomes; ConfirmPlacement itself decides between placing and
                // showing the failure popup.
                _confirmBtn.Disabled = false; // Enabled so user can always show details
                if (validation.IsValid)
                {
                    _confirmBtn.Text = "✅ Confirm Placement";
                    _confirmBtn.Modulate = Colors.White;
                    _confirmBtn.TooltipText = "Found/Relocate the Alliance Capital at this green site.";
                }
                else
                {
                    _confirmBtn.Text = "⚠️ Site Blocked (Click for Info)";
                    _confirmBtn.Modulate = new Color(1f, 0.75f, 0.75f, 1f);
                    _confirmBtn.TooltipText = $"Site blocked: {validation.PrimaryFailureReason}\nClick to view full requirement details.";
                }
            }
        }
    }

    /// <summary>
    /// Truncates the spin values to int and pushes them to the ghost with the third argument true,
    /// as Open, Auto-Find and Near Banner do. Pointer input passes false.
    /// </summary>
    private void OnCoordSpinChanged()
    {
        if (_coordXSpin == null || _coordYSpin == null) return;
        int x = (int)_coordXSpin.Value;
        int y = (int)_coordYSpin.Value;
        _currentX = x;
        _currentY = y;
        _ghost?.UpdatePosition(x, y, true);
    }

    /// <summary>
    /// Asks the server for a site in the current zone, falling back to the first owned zone when
    /// none is set. The result is accepted only if both coordinates are positive; otherwise the
    /// server's deny reason, or a default text, is shown. Being async void, completion is not
    /// awaited by the button.
    /// </summary>
    private async void OnAutoFindClicked()
    {
        if (_targetZoneId <= 0 && _ownedZones.Count > 0) _targetZoneId = _ownedZones[0].ZoneId;
        var preview = await NetworkClient.Instance.PreviewCapitalAsync(_targetZoneId, 0, 0);
        if (preview != null && preview.WorldX > 0 && preview.WorldY > 0)
        {
            _currentX = preview.WorldX;
            _currentY = preview.WorldY;
            // Writing the spins also fires OnCoordSpinChanged. The direct ghost update after it
            // covers the case where the spin value did not change and so raised no event.
            if (_coordXSpin != null) _coordXSpin.Value = preview.WorldX;
            if (_coordYSpin != null) _coordYSpin.Value = preview.WorldY;
            _ghost?.UpdatePosition(preview.WorldX, preview.WorldY, true);
            CityCamera.Instance?.FocusOn(new Vector2(preview.WorldX, preview.WorldY), CityCamera.Instance.Zoom.X);
        }
        else
        {
            string denial = preview?.DenyReason ?? "Could not find a valid 3x3 clearing in this zone.";
            ShowRequirementPopup("Auto-Find Site", denial);
        }
    }

    /// <summary>
    /// Prefers the banner in the current target zone, otherwise the first owned banner, and does
    /// nothing if there are none.
    /// </summary>
    private void OnSnapBannerClicked()
    {
        var targetBanner = _ownedZones.FirstOrDefault(bz => bz.ZoneId == _targetZoneId) ?? _ownedZones.FirstOrDefault();
        if (targetBanner != null)
        {
            // Places the ghost 350 world units right of and below the banner, e.g. a banner at
            // (1000, 2000) gives (1350, 2350), before the spin boxes clamp or round it.
            int snapX = targetBanner.WorldX + 350;
            int snapY = targetBanner.WorldY + 350;
            _currentX = snapX;
            _currentY = snapY;
            if (_coordXSpin != null) _coordXSpin.Value = snapX;
            if (_coordYSpin != null) _coordYSpin.Value = snapY;
            _ghost?.UpdatePosition(snapX, snapY, true);
            CityCamera.Instance?.FocusOn(new Vector2(snapX, snapY), CityCamera.Instance.Zoom.X);
        }
    }

    /// <summary>
    /// Builds a new AcceptDialog under this dock's parent on every call. The template adds the
    /// first bullet, so callers pass a message whose later lines are already prefixed with "\n• ".
    /// </summary>
    private void ShowRequirementPopup(string title, string message)
    {
        var dialog = new AcceptDialog();
        dialog.Title = title;
        dialog.DialogText = $"Cannot place structure at ({_currentX}, {_currentY}):\n\n• {message}";
        GetParent()?.AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>
    /// On an invalid site, failed reasons ["A", "B"] join to "A\n• B" and display as "• A" and "•
    /// B". With no reasons a generic text is shown and the dock stays open.
    /// </summary>
    private void ConfirmPlacement()
    {
        if (_ghost == null || !_ghost.IsValid)
        {
            var reasons = _ghost?.ValidationResult?.FailedReasons;
            string desc = reasons != null && reasons.Count > 0 ? string.Join("\n• ", reasons) : "Cannot place here: Invalid placement location.";
            ShowRequirementPopup("Placement Blocked", desc);
            return;
        }

        // Coordinates and zone are captured before CleanupGhost nulls _ghost; reading them after
        // cleanup would fail.
        int x = _ghost.SnappedX;
        int y = _ghost.SnappedY;
        int zoneId = _targetZoneId;

        // The dock is hidden and the ghost freed before the callback, so a callback that calls
        // Open again starts from a clean state.
        Visible = false;
        CleanupGhost();
        _onConfirmed?.Invoke(zoneId, x, y);
    }

    private void CancelPlacement()
    {
        Visible = false;
        CleanupGhost();
        _onCanceled?.Invoke();
    }

    /// <summary>
    /// Escape and right-click are checked first, so they cancel even while a drag is in progress.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (!Visible) return;

        // ESC Key
        if (@event is InputEventKey eventKey && eventKey.Pressed && (Key)eventKey.Keycode == Key.Escape)
        {
            CancelPlacement();
            GetViewport().SetInputAsHandled();
            return;
        }

        // Right-click cancels placement mode
        if (@event is InputEventMouseButton rightClick && rightClick.Pressed && rightClick.ButtonIndex == MouseButton.Right)
        {
            CancelPlacement();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event is InputEventMouseButton mouseBtn && mouseBtn.ButtonIndex == MouseButton.Left)
        {
            if (mouseBtn.Pressed)
            {
                // Presses on the dock's own rectangle are ignored here, so using the dock does not
                // move the ghost or start a drag.
                if (!GetGlobalRect().HasPoint(mouseBtn.Position))
                {
                    _isDraggingGhost = true;
                    _pressScreenPos = mouseBtn.Position;
                    _pressTimeMs = Time.GetTicksMsec();
                    _hasPress = true;

                    // The ghost jumps to the pressed map point, and the spin boxes are set from
                    // its snapped result. This fires ValueChanged, which moves the ghost again to
                    // the spin-rounded point.
                    if (CityMapCoords.TryScreenToMap(mouseBtn.Position, out var mapPt))
                    {
                        _ghost?.UpdatePosition(mapPt.X, mapPt.Y, false);
                        if (_coordXSpin != null && _ghost != null) _coordXSpin.Value = _ghost.SnappedX;
                        if (_coordYSpin != null && _ghost != null) _coordYSpin.Value = _ghost.SnappedY;
                    }
                }
            }
            else
            {
                // Any release ends dragging, but only a release that follows a tracked press
                // outside the dock can count as a tap.
                _isDraggingGhost = false;
                if (_hasPress)
                {
                    _hasPress = false;
                    float dist = mouseBtn.Position.DistanceTo(_pressScreenPos);
                    ulong elapsed = Time.GetTicksMsec() - _pressTimeMs;

                    // A tap moves less than 20 pixels within 450 ms, so a press-and-drag to
                    // reposition does not confirm. Confirming an invalid site shows the popup
                    // instead.
                    if (dist < 20f && elapsed < 450)
                    {
                        // Quick tap = Confirm instantly
                        ConfirmPlacement();
                        GetViewport().SetInputAsHandled();
                        return;
                    }
                }
            }
        }
        else if (@event is InputEventScreenTouch touchPoint)
        {
            if (touchPoint.Pressed)
            {
                if (!GetGlobalRect().HasPoint(touchPoint.Position))
                {
                    _isDraggingGhost = true;
                    _pressScreenPos = touchPoint.Position;
                    _pressTimeMs = Time.GetTicksMsec();
                    _hasPress = true;

                    if (CityMapCoords.TryScreenToMap(touchPoint.Position, out var mapPt))
                    {
                        _ghost?.UpdatePosition(mapPt.X, mapPt.Y, false);
                        if (_coordXSpin != null && _ghost != null) _coordXSpin.Value = _ghost.SnappedX;
                        if (_coordYSpin != null && _ghost != null) _coordYSpin.Value = _ghost.SnappedY;
                    }
                }
            }
            else
            {
                _isDraggingGhost = false;
                if (_hasPress)
                {
                    _hasPress = false;
                    float dist = touchPoint.Position.DistanceTo(_pressScreenPos);
                    ulong elapsed = Time.GetTicksMsec() - _pressTimeMs;

                    // Touch allows 25 pixels instead of mouse's 20; the 450 ms limit is the same.
                    if (dist < 25f && elapsed < 450)
                    {
                        // Quick tap = Confirm instantly
                        ConfirmPlacement();
                        GetViewport().SetInputAsHandled();
                        return;
                    }
                }
            }
        }
        else if (@event is InputEventMouseMotion motionEvent)
        {
            // Plain motion moves the ghost whether or not a button is held, so on mouse the ghost
            // follows the pointer anywhere off the dock.
            if (!GetGlobalRect().HasPoint(motionEvent.Position))
            {
                if (CityMapCoords.TryScreenToMap(motionEvent.Position, out var mapPt))
                {
                    _ghost?.UpdatePosition(mapPt.X, mapPt.Y, false);
                    if (_coordXSpin != null && _ghost != null) _coordXSpin.Value = _ghost.SnappedX;
                    if (_coordYSpin != null && _ghost != null) _coordYSpin.Value = _ghost.SnappedY;
                }
            }
        }
        else if (@event is InputEventScreenDrag dragEvent)
        {
            // Touch drags move the ghost and spin boxes the same way as mouse motion.
            if (!GetGlobalRect().HasPoint(dragEvent.Position))
            {
                if (CityMapCoords.TryScreenToMap(dragEvent.Position, out var mapPt))
                {
                    _ghost?.UpdatePosition(mapPt.X, mapPt.Y, false);
                    if (_coordXSpin != null && _ghost != null) _coordXSpin.Value = _ghost.SnappedX;
                    if (_coordYSpin != null && _ghost != null) _coordYSpin.Value = _ghost.SnappedY;
                }
            }
        }
    }
}
