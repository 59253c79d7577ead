using Godot;

public partial class CityCamera : Camera2D
{
    [Export] public float PanSpeed = 1600f;
    [Export] public float ZoomStep = 0.12f;
    [Export] public float MinZoom = 0.04f;
    [Export] public float MaxZoom = 2.2f;
    /// <summary>
    /// Whether a left mouse button drag also pans the camera (RMB and MMB always do).
    /// </summary>
    public bool CanLeftDrag { get; set; } = true;

    public Vector2 MinBounds = new Vector2(-1075, -925);
    public Vector2 MaxBounds = new Vector2(2375, 1625);
    private bool _isDragging = false;
    private float _keyZoomCooldown = 0f;

    private bool _isWorldMap = false;
    public static CityCamera Instance { get; private set; }


    // Hierüber berechnen wir dynamisch die minimale Zoom-Stufe,
    // um zu verhindern, dass die Ränder dunkel sichtbar werden (Banding-Fix)
    public float EffectiveMinZoom
    {
        get
        {
            if (_isWorldMap)
            {
                // Berechnet das Zoom so, dass die sichtbare Fläche die Karte vollständig ausfüllt
                var viewSize = GetViewportRect().Size;
                // Before the viewport has a size (e.g. early in startup) this falls back to
                // 1280x720, so the zoom is never computed from a zero width.
                if (viewSize.X <= 0) viewSize = new Vector2(1280, 720);
                float zoomX = viewSize.X / (MaxBounds.X - MinBounds.X);
                float zoomY = viewSize.Y / (MaxBounds.Y - MinBounds.Y);
                // Taking the larger ratio makes the view fit inside the map on both axes; e.g.
                // 1280/48000 ≈ 0.0267 and 720/27000 ≈ 0.0267, so at 16:9 both agree, while a
                // taller window gives a larger Y ratio.
                return Mathf.Max(zoomX, zoomY); // Immer das Maximum, um Schwarzbalken (Banding) zu vermeiden
            }
            return 0.2f; // 2D City Mode
        }
    }

    public override void _Ready()
    {
        Instance = this;
        Enabled = true;
        MakeCurrent();
    }

    public void SetViewMode(bool isWorldMap, Vector2 targetCenter)
    {
        _isWorldMap = isWorldMap;

        if (isWorldMap)
        {
            // 3D WELTKARTE: Zurück zur ursprünglichen 3D Größe und Zoom-Fenster
            MinBounds = new Vector2(0, 0);
            MaxBounds = new Vector2(WorldMapRenderer.MapWidth, WorldMapRenderer.MapHeight);

            var viewSize = GetViewportRect().Size;
            if (viewSize.X <= 0) viewSize = new Vector2(1280, 720);

            float zoomX = viewSize.X / WorldMapRenderer.MapWidth;
            float zoomY = viewSize.Y / WorldMapRenderer.MapHeight;
            // This repeats the EffectiveMinZoom calculation with the world bounds, so MinZoom
            // matches it at the moment the mode switches but is not recomputed when the window is
            // resized.
            MinZoom = Mathf.Max(zoomX, zoomY);
            MaxZoom = 2.2f;

            // Entering the world map always starts fully zoomed out, and the zoom is set before
            // clamping because ClampPosition depends on the current zoom.
            Zoom = new Vector2(MinZoom, MinZoom);
            Position = ClampPosition(targetCenter);
        }
        else
        {
            // 2D CITY VIEW: fixed city bounds and a fixed starting zoom.
            MinBounds = new Vector2(-1075, -925);
            MaxBounds = new Vector2(2375, 1625);

            MinZoom = 0.2f;
            MaxZoom = 2.2f;

            // The starting city zoom of 0.38 lies inside the 0.2–2.2 range set just above.
            Zoom = new Vector2(0.38f, 0.38f);
            Position = ClampPosition(targetCenter);
        }
    }

    public void FocusOn(Vector2 worldPos, float targetZoom = -1f)
    {
        if (targetZoom > 0f)
        {
            // World map keeps its world-fitting min zoom; only the city view uses the effective min zoom.
            float limit = _isWorldMap ? MinZoom : EffectiveMinZoom;
            float clamped = Mathf.Clamp(targetZoom, limit, MaxZoom);
            Zoom = new Vector2(clamped, clamped);
        }
        // Position is clamped even when no zoom is given, so the camera cannot be focused outside
        // the bounds.
        Position = ClampPosition(worldPos);
    }

    public bool IsModalMenuOpen()
    {
        // If any panel/modal is open (e.g. right-side panel), don't allow world pan/zoom.
        // The tutorial camera lock is checked first.
        if (GameLoopManager.Instance != null)
        {
            if (GameLoopManager.Instance.IsTutorialCameraLocked)
            {
                return true;
            }
            if (GameLoopManager.Instance.IsModalMenuOpen())
            {
                return true;
            }
            // Also treat "mouse is over UI" as modal; the tutorial input lock changes which UI counts.
            if (GameLoopManager.Instance.IsMouseOverUI(!GameLoopManager.Instance.IsTutorialInputLocked))
            {
                return true;
            }
        }

        // If a LineEdit/TextEdit has keyboard focus, block camera keybinds so typing doesn't move the world.
        var focus = GetViewport().GuiGetFocusOwner();
        if (focus is LineEdit || focus is TextEdit)
        {
            return true;
        }

        return false;
    }

    public override void _Process(double delta)
    {
        // Do not process WASD if any modal menu or UI is open.
        if (IsModalMenuOpen())
        {
            // Clearing the drag flag means a button released while a menu had the input cannot
            // leave the camera panning afterwards.
            _isDragging = false;
            return;
        }

        Vector2 dir = Vector2.Zero;
        float speedMult = Input.IsKeyPressed(Key.Shift) ? 2.5f : 1.0f;

        if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) dir.Y -= 1;
        if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) dir.Y += 1;
        if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) dir.X -= 1;
        if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) dir.X += 1;

        if (dir != Vector2.Zero)
        {
            // QoL: Bewegung skaliert inverse mit dem Zoom (weiter raus = schneller wegwandern)
            Vector2 newPos = Position + (dir.Normalized() * PanSpeed * speedMult * (float)delta / Zoom.X);
            Position = ClampPosition(newPos);
        }

        var effMin = EffectiveMinZoom;
        // Enforced every frame, so a viewport resize on the world map pulls the zoom back up to
        // the new fitting minimum.
        if (Zoom.X < effMin)
        {
            Zoom = new Vector2(effMin, effMin);
            Position = ClampPosition(Position);
        }

        // Tastatur-Zoom (+ / -)
        if (Input.IsKeyPressed(Key.Equal) || Input.IsKeyPressed(Key.KpAdd))
        {
            // Key zoom applies one 1.15 step, then waits until the delta-scaled cooldown has run
            // out, so a held key zooms at a fixed rate of 2.5 steps per second.
            if (_keyZoomCooldown <= 0f)
            {
                ApplyZoom(ZoomStep, GetViewport().GetMousePosition());
                _keyZoomCooldown += ZoomStep;
            }
            _keyZoomCooldown -= ZoomStep * (float)delta * 2.5f;
        }
        else if (Input.IsKeyPressed(Key.Minus) || Input.IsKeyPressed(Key.KpSubtract))
        {
            if (_keyZoomCooldown <= 0f)
            {
                ApplyZoom(-ZoomStep, GetViewport().GetMousePosition());
                _keyZoomCooldown += ZoomStep;
            }
            _keyZoomCooldown -= ZoomStep * (float)delta * 2.5f;
        }
        else
        {
            _keyZoomCooldown = 0f;
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (IsModalMenuOpen())
        {
            _isDragging = false;
            return;
        }
        HandlePanZoom(@event);
    }

    public void HandleExternalPanZoom(InputEvent @event)
    {
        if (IsModalMenuOpen())
        {
            _isDragging = false;
            return;
        }
        HandlePanZoom(@event);
    }

    private void HandlePanZoom(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb)
        {
            if (mb.Pressed)
            {
                if (mb.ButtonIndex == MouseButton.WheelUp)
                {
                    ApplyZoom(ZoomStep, mb.Position);
                    GetViewport().SetInputAsHandled();
                }
                else if (mb.ButtonIndex == MouseButton.WheelDown)
                {
                    ApplyZoom(-ZoomStep, mb.Position);
                    GetViewport().SetInputAsHandled();
                }
            }

            // Mouse panning: RMB oder MMB
            if (mb.ButtonIndex == MouseButton.Right || mb.ButtonIndex == MouseButton.Middle)
            {
                // Right and middle drags are consumed; left drags are not, so left clicks can
                // still reach other handlers.
                _isDragging = mb.Pressed;
                GetViewport().SetInputAsHandled();
            }
            // LMB klick auf die Welt zum Schwenken (wenn CanLeftDrag aktiv)
            else if (mb.ButtonIndex == MouseButton.Left && CanLeftDrag)
            {
                _isDragging = mb.Pressed;
            }
        }
        else if (@event is InputEventMouseMotion mm && _isDragging)
        {
            // city2d: map-space pan.
            if (!_isWorldMap
                && CityMapCoords.TryScreenToMap(mm.Position - mm.Relative, out var mapA)
                && CityMapCoords.TryScreenToMap(mm.Position, out var mapB))
            {
                Position = ClampPosition(Position + (mapA - mapB));
                // The 3D city camera is resynced after each change so it follows the 2D position.
                GameLoopManager.Instance?.SyncCityCamera3D();
            }
            else
            {
                Vector2 targetPos = Position - (mm.Relative / Zoom.X);
                Position = ClampPosition(targetPos);
            }
        }
    }

    public void ZoomIn()
    {
        ApplyZoom(0.12f, GetViewport().GetMousePosition());
    }

    public void ZoomOut()
    {
        ApplyZoom(-0.12f, GetViewport().GetMousePosition());
    }

    private void ApplyZoom(float delta, Vector2 mouseViewportPos)
    {
        if (!_isWorldMap)
        {
            // city2d: keep the map point under the cursor fixed while zooming.
            bool hasAnchor = CityMapCoords.TryScreenToMap(mouseViewportPos, out var anchorMap);

            float cEffMin = EffectiveMinZoom;
            // The zoom changes by a factor of 1.15 per step whatever the size of delta; only its
            // sign matters.
            float cZoomTarget = delta > 0 ? Zoom.X * 1.15f : Zoom.X / 1.15f;
            cZoomTarget = Mathf.Clamp(cZoomTarget, cEffMin, MaxZoom);
            Zoom = new Vector2(cZoomTarget, cZoomTarget);
            GameLoopManager.Instance?.SyncCityCamera3D();

            // The anchor is projected again after the zoom change, and the position shifts by the
            // difference so the point under the cursor stays fixed.
            if (hasAnchor && CityMapCoords.TryScreenToMap(mouseViewportPos, out var afterMap))
            {
                Position = ClampPosition(Position + (anchorMap - afterMap));
                GameLoopManager.Instance?.SyncCityCamera3D();
                return;
            }

            Position = ClampPosition(Position);
            GameLoopManager.Instance?.SyncCityCamera3D();
            return;
        }

        var beforeMouseWorld = GetGlobalMousePosition();

        float effectiveMinZoom = EffectiveMinZoom;

        float zoomTarget = delta > 0 ? Zoom.X * 1.15f : Zoom.X / 1.15f;
        zoomTarget = Mathf.Clamp(zoomTarget, effectiveMinZoom, MaxZoom);

        Zoom = new Vector2(zoomTarget, zoomTarget);

        var afterMouseWorld = GetGlobalMousePosition();
        // The point under the mouse is kept fixed by moving the camera by however far that world
        // point drifted on zooming.
        Position += (beforeMouseWorld - afterMouseWorld);

        Position = ClampPosition(Position);
    }

    private Vector2 ClampPosition(Vector2 targetPos)
    {
        if (!_isWorldMap)
        {
            // Hard-bound the camera to the buildable rect plus one footprint past BuildableMax.
            var maxFooter = CityMapCoords.BuildableMax + CityMapCoords.FootprintSize;
            return new Vector2(
                Mathf.Clamp(targetPos.X, CityMapCoords.BuildableMin.X, maxFooter.X),
                Mathf.Clamp(targetPos.Y, CityMapCoords.BuildableMin.Y, maxFooter.Y));
        }

        // Kamera darf sich nur so weit nach links/oben bewegen, dass bei der aktuellen Zoomstufe der Kartenrand nicht verletzt wird
        var viewSize = GetViewportRect().Size;
        if (viewSize.X <= 0) viewSize = new Vector2(1280, 720);
        // The 0.001 floor keeps the division below from dividing by zero.
        float z = Mathf.Max(Zoom.X, 0.001f);

        float halfViewWorldW = (viewSize.X * 0.5f) / z;
        float halfViewWorldH = (viewSize.Y * 0.5f) / z;

        float minX = MinBounds.X + halfViewWorldW;
        float maxX = MaxBounds.X - halfViewWorldW;
        float minY = MinBounds.Y + halfViewWorldH;
        float maxY = MaxBounds.Y - halfViewWorldH;

        // If the viewport at this zoom is wider than the bounds, no clamp range exists (minX >
        // maxX), so the camera centres on the bounds instead; e.g. a 1280-wide view at zoom 0.02
        // covers 64000 units, more than the 48000-unit world.
        float finalX = minX <= maxX ? Mathf.Clamp(targetPos.X, minX, maxX) : (MinBounds.X + MaxBounds.X) * 0.5f;
        float finalY = minY <= maxY ? Mathf.Clamp(targetPos.Y, minY, maxY) : (MinBounds.Y + MaxBounds.Y) * 0.5f;

        return new Vector2(finalX, finalY);
    }
}
