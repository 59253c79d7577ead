using Godot;
using Kingdom.Shared;

/// <summary>
/// Authoritative city map (world XY) → screen projection.
///
/// Uses the live 3D camera and <see cref="CityTerrain3D"/> so every overlay (placement ghosts,
/// map labels, construction helpers) lands on the ground plane, the same place the buildings sit.
///
/// Falls back to the legacy 2D `CityView` canvas transform when the 3D scene isn't live, which
/// keeps the 2D build working unchanged.
///
/// 3D Y is negated from map Y; 3D Z is the terrain height at the map point.
/// </summary>
public static class CityMapCoords
{
    /// <summary>
    /// Default footprint, used where no building type is given; per-type sizes come from
    /// GetFootprintSize.
    /// </summary>
    public static readonly Vector2 FootprintSize = new(160f, 130f);
    public static readonly Vector2 FootprintCenterOffset = new(FootprintSize.X * 0.5f, FootprintSize.Y * 0.5f);

    /// <summary>Clamp for building footprints in map world space (upper-left of footprint).</summary>
    public static readonly Vector2 BuildableMin = new(-1075f, -925f);
    /// <summary>
    /// These bounds apply to the footprint's upper-left corner, so the far edge can reach
    /// BuildableMax plus the footprint size.
    /// </summary>
    public static readonly Vector2 BuildableMax = new(2375f, 1625f);

    /// <summary>
    /// Vertical fraction of the footprint used as the sprite ground anchor. Set to 1.0 so the
    /// sprite's bottom edge sits on the front edge of the terrain footprint.
    /// </summary>
    public const float SpriteGroundAnchorFrontFraction = 1f;

    public const float CameraPitchDeg = 50f;
    public const float CameraFovDeg = 45f;
    public const float CameraBaseDistance = 940f;
    public const float CameraNear = 10f;
    public const float CameraFar = 30000f;
    public const float CameraMinClearance = 60f;

    ///<summary>Footprint size in map units for a building type.</summary>
    public static Vector2 GetFootprintSize(BuildingType type)
    {
        var (w, h) = CityBuildingLayout.GetFootprintSize(type);
        return new Vector2(w, h);
    }

    public static Vector2 GetFootprintCenterOffset(BuildingType type)
    {
        var (w, h) = CityBuildingLayout.GetFootprintCenterOffset(type);
        return new Vector2(w, h);
    }

    /// <summary>
    /// Sprite ground anchor for a footprint: horizontal = footprint center, vertical = the front
    /// edge of the footprint measured from its upper-left corner.
    /// </summary>
    public static Vector2 GetSpriteGroundAnchor(Vector2 topLeft, BuildingType type)
    {
        var sz = GetFootprintSize(type);
        // With a fraction of 1 the anchor sits at the footprint's bottom edge; for the 160×130
        // default that is topLeft + (80, 130).
        return topLeft + new Vector2(sz.X * 0.5f, sz.Y * SpriteGroundAnchorFrontFraction);
    }

    /// <summary>
    /// Terrain height at a map point, 0 if the 3D terrain isn't up yet.
    /// </summary>
    public static float GroundHeight(Vector2 map)
    {
        var mgr = GameLoopManager.Instance;
        // Prefers the cached reference and falls back to a child lookup by name; both may be null
        // during startup.
        var terrain = mgr?.CityTerrain3D ?? mgr?.GetNodeOrNull<CityTerrain3D>("CityTerrain3D");
        return terrain?.GetHeightAt(map.X, map.Y) ?? 0f;
    }

    /// <summary>Map → 3D world point. World-space distances are what the camera sees.</summary>
    public static Vector3 MapToWorld3D(Vector2 map, float lift = 0f)
    {
        // Map Y grows downward while world Y grows upward, hence the negation; Z carries terrain
        // height plus the requested lift.
        return new Vector3(map.X, -map.Y, GroundHeight(map) + lift);
    }

    /// <summary>Screen → map via ray vs terrain (3D) or CityView canvas inverse (2D fallback).</summary>
    public static bool TryScreenToMap(Vector2 screen, out Vector2 map)
    {
        var mgr = GameLoopManager.Instance;
        var cam3d = mgr?.MainCamera3D;
        if (!GameSettings.Use2DStyle && cam3d != null && cam3d.IsInsideTree())
        {
            var from = cam3d.ProjectRayOrigin(screen);
            var dir = cam3d.ProjectRayNormal(screen);
            // A ray parallel to the ground plane never meets it, and dividing by a near-zero Z
            // would give an unusable hit, so this reports no hit.
            if (Mathf.IsZeroApprox(dir.Z)) { map = Vector2.Zero; return false; }
            // Start with the flat-plane intersection, then refine against the terrain height.
            var t = -from.Z / dir.Z;
            // A non-positive t means the flat plane lies behind the ray origin, so the cursor
            // points at sky rather than ground.
            if (t <= 0f) { map = Vector2.Zero; return false; }
            var hit = from + dir * t;
            // A few iterations handle typical hills well enough for cursor hit-testing.
            for (var iter = 0; iter < 3; iter++)
            {
                // World Y is negated map Y, so the hit is flipped back to map space before
                // sampling terrain height.
                var ground = GroundHeight(new Vector2(hit.X, -hit.Y));
                var t2 = (ground - from.Z) / dir.Z;
                // If the refined height puts the intersection behind the ray origin, the previous
                // estimate is kept instead of jumping backward.
                if (t2 <= 0f) break;
                var hit2 = from + dir * t2;
                var d = hit2.DistanceTo(hit);
                hit = hit2;
                // Stops early once a step moves the hit less than half a world unit. Otherwise it
                // runs at most three refinements, so very steep terrain can leave residual error.
                if (d < 0.5f) break;
            }
            // Negates Y again to return map coordinates; the terrain height is dropped.
            map = new Vector2(hit.X, -hit.Y);
            return true;
        }

        var cityView = mgr?.CityViewControl ?? mgr?.GetNodeOrNull<Control>("CityView");
        if (cityView != null && cityView.IsInsideTree())
        {
            map = ScreenToCanvas(cityView, screen);
            return true;
        }
        map = Vector2.Zero;
        return false;
    }

    /// <summary>Map → screen. Uses terrain surface (elevation-aware) under the camera in 3D.</summary>
    public static bool TryMapToScreen(Vector2 map, float lift, out Vector2 screen)
    {
        var mgr = GameLoopManager.Instance;
        var cam3d = mgr?.MainCamera3D;
        if (!GameSettings.Use2DStyle && cam3d != null && cam3d.IsInsideTree())
        {
            var w = MapToWorld3D(map, lift);
            // UnprojectPosition still yields a point for positions behind the camera, which would
            // land mirrored on screen, so those are rejected first.
            if (cam3d.IsPositionBehind(w)) { screen = Vector2.Zero; return false; }
            screen = cam3d.UnprojectPosition(w);
            return true;
        }

        var cityView = mgr?.CityViewControl ?? mgr?.GetNodeOrNull<Control>("CityView");
        if (cityView != null && cityView.IsInsideTree())
        {
            // In 2D the map point is taken as the CityView's canvas coordinate, so the canvas
            // transform maps it straight to screen.
            screen = cityView.GetCanvasTransform() * map;
            return true;
        }
        screen = Vector2.Zero;
        return false;
    }

    /// <summary>Screen point → canvas coordinates of the given item. Returns the screen point unchanged when the item is null.</summary>
    public static Vector2 ScreenToCanvas(CanvasItem ci, Vector2 screen)
    {
        if (ci == null) return screen;
        // The inverse of the canvas transform turns a screen point back into the item's canvas
        // space, the reverse of the 2D branch in TryMapToScreen.
        return ci.GetCanvasTransform().AffineInverse() * screen;
    }

    /// <summary>
    /// World-space quad projected through the 3D camera: billboard axes (screen right / up
    /// from the camera basis) with corners around a bottom-center anchor. Size is in world units.
    /// Returns an empty rect when the 3D camera is unavailable or the anchor is behind it.
    /// </summary>
    public static Rect2 ProjectBillboardRect(Vector3 bottomCenterWorld, Vector2 worldSize)
    {
        var cam = GameLoopManager.Instance?.MainCamera3D;
        if (cam == null || !cam.IsInsideTree() || cam.IsPositionBehind(bottomCenterWorld))
            return new Rect2();

        var basis = cam.GlobalTransform.Basis;
        var right = basis.X * (worldSize.X * 0.5f);
        // Height runs along the camera's up axis rather than world up, so the quad faces the
        // camera like a sprite.
        var up = basis.Y * worldSize.Y; // camera up axis
        var bl = bottomCenterWorld - right;
        var br = bottomCenterWorld + right;
        var tl = bl + up;
        var tr = br + up;

        // The bounds are seeded with the anchor, which is known to be in front of the camera, so
        // the rect stays valid even if every corner is skipped.
        var center = cam.UnprojectPosition(bottomCenterWorld);
        var minX = center.X;
        var maxX = center.X;
        var minY = center.Y;
        var maxY = center.Y;
        foreach (var w in new[] { bl, br, tl, tr })
        {
            // Corners behind the camera are skipped because their projection would be mirrored;
            // the rect may then cover only the visible part.
            if (cam.IsPositionBehind(w)) continue;
            var p = cam.UnprojectPosition(w);
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        return new Rect2(new Vector2(minX, minY), new Vector2(maxX - minX, maxY - minY));
    }

    /// <summary>Upper-left footprint corner that centers the building on the map pos under screen.</summary>
    public static Vector2 BuildingTopLeftFromCursor(Vector2 screen)
        => BuildingTopLeftFromCursor(screen, BuildingType.Farm);

    public static Vector2 BuildingTopLeftFromCursor(Vector2 screen, BuildingType type)
    {
        if (TryScreenToMap(screen, out var mouseMap))
        {
            // The result is the footprint's upper-left corner, not its center: subtracting the
            // half-size offset puts the cursor at the footprint center.
            var topLeft = mouseMap - GetFootprintCenterOffset(type);
            return topLeft;
        }

        // Zero is returned when no map point can be found, so callers cannot tell a miss from a
        // real origin position.
        return Vector2.Zero;
    }
}
