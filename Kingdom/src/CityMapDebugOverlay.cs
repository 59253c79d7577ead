/*
 * Draws a full-screen diagnostic layer that starts hidden and, while visible, redraws every frame.
 * It shows a cursor crosshair, the cursor's screen→map→screen round trip with its pixel error, and
 * outlines of each visible building slot and its 3D sprite bounds. It also marks wall endpoints
 * and draws a panel of camera readouts and out-of-bounds warnings. Every map position goes through
 * CityMapCoords, so the overlay shows where the shared projection places things. Nothing in this
 * class turns it on.
 */
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;

/// <summary>
/// Debug overlay, hidden by default. Projects authoritative map coords through <see cref="CityMapCoords"/>,
/// which consults the 3D camera + terrain.
/// </summary>
public partial class CityMapDebugOverlay : Control
{
    public override void _Ready()
    {
        Name = "CityMapDebugOverlay";
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Ignoring the mouse keeps this full-rect control from swallowing clicks meant for the
        // game view beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // Godot keeps the last _Draw output until a redraw is queued, so asking for one each frame
        // keeps the crosshair and readouts following the cursor and camera.
        if (Visible)
            QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Visible)
            return;

        var mgr = GameLoopManager.Instance;
        if (mgr == null)
            return;

        var font = ThemeDB.FallbackFont;
        if (font == null)
            return;

        var mousePos = GetViewport().GetMousePosition();
        var camera = mgr.MainCamera3D;
        var camera2d = mgr.Camera2D;

        // Cursor crosshair in viewport screen space.
        DrawLine(mousePos + new Vector2(-10, 0), mousePos + new Vector2(10, 0), Colors.Red, 1.5f);
        DrawLine(mousePos + new Vector2(0, -10), mousePos + new Vector2(0, 10), Colors.Red, 1.5f);

        // Ray → terrain, then project back to measure the round-trip error.
        var mapOk = CityMapCoords.TryScreenToMap(mousePos, out var mousePivotMap);
        var groundHeight = mapOk ? CityMapCoords.GroundHeight(mousePivotMap) : 0f;
        // Uses the fixed default offset, half of 160x130, not a per-type footprint. For example, a
        // cursor at map (500,300) gives a top-left of (420,235).
        var mouseFootprintTopLeft = mapOk
            ? mousePivotMap - CityMapCoords.FootprintCenterOffset
            : Vector2.Zero;

        // A value of -1 marks a failed round trip; the panel prints n/a for any negative value.
        var mouseProjected = -1f;
        if (mapOk && CityMapCoords.TryMapToScreen(mousePivotMap, 0f, out var mouseBackScreen))
        {
            // Pixel gap between the real cursor and its reprojected map point. In 3D it grows when
            // the three-step terrain refinement in TryScreenToMap stops short of the surface.
            mouseProjected = mousePos.DistanceTo(mouseBackScreen);
            DrawArc(mouseBackScreen, 7, 0, Mathf.Tau, 24, Colors.LimeGreen, 2f);
            DrawString(font, mouseBackScreen + new Vector2(10, 4), $"{mouseProjected:F2}px",
                HorizontalAlignment.Left, -1, FontSize, Colors.LimeGreen);
        }

        // Out-of-bounds warnings list.
        var warnings = new List<string>();

        // Building slot rectangles (GUI space).
        var slots = mgr.BuildingSlots;
        if (slots != null)
        {
            for (var s = 0; s < slots.Count; s++)
            {
                var slot = slots[s];
                if (!GodotObject.IsInstanceValid(slot) || !slot.IsVisibleInTree())
                    continue;

                var gt = slot.GetGlobalTransformWithCanvas();
                // The origin and scale come from the combined global and canvas transform, so the
                // rectangle matches the slot's on-screen size. Rotation is ignored.
                var rect = new Rect2(gt.Origin, slot.Size * gt.Scale);
                DrawRect(rect, Colors.Yellow, false, 1.5f);
                DrawString(font, rect.Position + new Vector2(2, -3), $"#{slot.BuildingId} {slot.Type}",
                    HorizontalAlignment.Left, -1, FontSize, Colors.Yellow);

                // 3D sprite screen bounds (cyan).
                if (camera != null && slot.Visual != null && GodotObject.IsInstanceValid(slot.Visual.Root)
                    && slot.Visual.Root.IsInsideTree())
                {
                    var screenRect = slot.Visual.GetScreenRect(camera);
                    // Zero-width or zero-height rectangles are skipped, so an unprojectable sprite
                    // draws nothing.
                    if (screenRect.Size.X > 0f && screenRect.Size.Y > 0f)
                        DrawRect(screenRect, Colors.Cyan, false, 1.5f);
                }

                var world = slot.MapWorldPos;
                // The slot position is treated as a footprint upper-left and checked against the
                // clamp range with inclusive bounds.
                if (world.X < CityMapCoords.BuildableMin.X || world.X > CityMapCoords.BuildableMax.X
                    || world.Y < CityMapCoords.BuildableMin.Y || world.Y > CityMapCoords.BuildableMax.Y)
                {
                    warnings.Add($"OUT BLDG #{slot.BuildingId} {slot.Type} ({world.X:F0},{world.Y:F0})");
                }
            }
        }

        // Wall endpoints (orange dots) + OOB check.
        var fpMin = CityMapCoords.BuildableMin;
        // Walls may run along the far edges of a footprint, so the allowed box reaches one default
        // footprint past BuildableMax: (2375+160, 1625+130) = (2535, 1755).
        var fpMax = CityMapCoords.BuildableMax + CityMapCoords.FootprintSize;
        var walls = mgr.WallsManager?.Segments;
        if (walls != null)
        {
            for (var i = 0; i < walls.Count; i++)
            {
                var seg = walls[i];
                var a = new Vector2(seg.StartX, seg.StartY);
                var b = new Vector2(seg.EndX, seg.EndY);

                if (CityMapCoords.TryMapToScreen(a, 0f, out var aScreen))
                    DrawCircle(aScreen, 4f, Colors.Orange);
                if (CityMapCoords.TryMapToScreen(b, 0f, out var bScreen))
                    DrawCircle(bScreen, 4f, Colors.Orange);

                if (a.X < fpMin.X || a.X > fpMax.X || a.Y < fpMin.Y || a.Y > fpMax.Y)
                    warnings.Add($"OUT WALL #{seg.Id} start ({a.X:F0},{a.Y:F0})");
                if (b.X < fpMin.X || b.X > fpMax.X || b.Y < fpMin.Y || b.Y > fpMax.Y)
                    warnings.Add($"OUT WALL #{seg.Id} end ({b.X:F0},{b.Y:F0})");
            }
        }

        // HUD: top-left column with readouts.
        var fov = camera?.Fov ?? CityMapCoords.CameraFovDeg;
        var zoom = camera2d?.Zoom.X ?? 1f;
        var camZ = camera?.Position.Z ?? 0f;
        var target = camera2d?.Position ?? Vector2.Zero;

        var col = new List<string>
        {
            $"F3 DEBUG  Pitch:{CityMapCoords.CameraPitchDeg:F0}  FOV:{fov:F0}  Zoom:{zoom:F2}",
            $"CamZ:{camZ:F0}  Target:({target.X:F0}, {target.Y:F0})",
            mapOk
                ? $"Map:({mousePivotMap.X:F0}, {mousePivotMap.Y:F0})  GroundH:{groundHeight:F0}"
                : "Map:(no hit)",
            $"FootprintTL:{(mapOk ? $"({mouseFootprintTopLeft.X:F0}, {mouseFootprintTopLeft.Y:F0})  Err:{(mouseProjected >= 0 ? $"{mouseProjected:F2}px" : "n/a")}" : "n/a")}",
        };
        // Panel height follows the line count. Four readouts plus two warnings give 6 × 16 + 14 =
        // 110 px.
        var n = col.Count + warnings.Count;
        var origin = new Vector2(12, 64);
        var panelSize = new Vector2(ColumnWidth, n * LineHeight + 14);
        DrawRect(new Rect2(origin, panelSize), new Color(0.04f, 0.06f, 0.10f, 0.82f), true);
        DrawRect(new Rect2(origin, panelSize), new Color(0.4f, 0.55f, 0.75f, 0.7f), false, 1f);
        // DrawString places text by its baseline, so the first line sits 18 px below the panel
        // top.
        var y = origin.Y + 18;
        for (var i = 0; i < col.Count; i++)
        {
            // The width passed is 16 px less than the panel, leaving 8 px of padding on each side.
            DrawString(font, new Vector2(origin.X + 8, y), col[i],
                HorizontalAlignment.Left, ColumnWidth - 16, FontSize, Colors.White);
            y += LineHeight;
        }

        for (var i = 0; i < warnings.Count; i++)
        {
            DrawString(font, new Vector2(origin.X + 8, y), warnings[i],
                HorizontalAlignment.Left, ColumnWidth - 16, FontSize, new Color(1f, 0.35f, 0.35f, 1f));
            y += LineHeight;
        }
    }

    private const float ColumnWidth = 360;
    private const float LineHeight = 16;
    private const int FontSize = 12;
}
