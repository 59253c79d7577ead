/*
 * Runs scripted checks of the world map from the command line, plus helpers that build and fill
 * the map. One run times rendering at a wide overview zoom and at a close river-crossing zoom and
 * can save viewport screenshots, including a 3D perspective shot. The other opens the capital
 * placement dock with two banner records built in code, moves the placement ghost to two further
 * points, and saves a screenshot at each step. Both runs hide the login overlays first and quit
 * the scene tree in their finally block, so the process ends whether they finish or throw. The
 * remaining methods create the renderer and node container if absent, and load nodes and zones
 * from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;
using Kingdom.Shared.Placement;
using Environment = System.Environment;

public partial class GameLoopManager : Node
{
    // -------- CLI Verification Helpers --------
    private async System.Threading.Tasks.Task RunCliWorldMapVerificationAsync(string[] cliArgs)
    {
        // The finally block quits with code 0 even when an exception is caught and printed below,
        // so a failed run still ends the process with exit code 0.
        try
        {
            // Vsync is off and MaxFps is 0, which removes the frame cap, so the stopwatch measures
            // how fast frames render rather than the display refresh rate.
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            Engine.MaxFps = 0;

            string outDir = "C:\\Users\\jalrano\\.gemini\\antigravity\\brain\\61e6a870-6940-4465-ac20-1f12df82089f";
            // An empty suffix means all three screenshots and the perspective step run. With any
            // non-empty suffix, only the two benchmarks run, because this code checks only whether
            // the suffix is empty.
            string verifySuffix = "";
            foreach (string a in cliArgs)
            {
                // The match ignores case, and because the loop keeps overwriting, the last
                // matching argument wins.
                if (a.StartsWith("--verify-suffix=", StringComparison.OrdinalIgnoreCase))
                {
                    verifySuffix = a.Substring("--verify-suffix=".Length);
                }
            }

            if (_loginBackdrop != null) _loginBackdrop.Visible = false;
            if (_loginPanel != null) _loginPanel.Visible = false;

            // ToggleView is called unconditionally here, whereas the ghost run first checks
            // _worldMapView.Visible.
            ToggleView(); // Enter World Map 3D cleanly!

            // 1. Load verified Kingdom_Dev nodes
            string nodesPath = "C:\\Source\\kingdom\\server\\bin\\Debug\\net10.0\\world_verification_output.json";
            // If the file is missing, has no "nodes" property, or holds an empty list, the map
            // keeps whatever nodes it already had and no error is raised.
            if (File.Exists(nodesPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(nodesPath));
                if (doc.RootElement.TryGetProperty("nodes", out var arr))
                {
                    // The array's raw JSON is deserialized with case-insensitive property names,
                    // so lower-camel keys still bind to the WorldNodeDto properties.
                    var realNodes = System.Text.Json.JsonSerializer.Deserialize<List<WorldNodeDto>>(arr.GetRawText(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (realNodes != null && realNodes.Count > 0)
                    {
                        PopulateWorldNodes(realNodes);
                        GD.Print($"[Verify3D] Loaded {realNodes.Count} validated Kingdom_Dev nodes.");
                    }
                }
            }

            // 2. 2D Overview Benchmark
            _camera.Position = new Vector2(WorldMapGenerator.MapCenterX, WorldMapGenerator.MapCenterY);
            // A zoom of 0.0265 on the map center frames a very wide area, which gives the heaviest
            // overview draw load.
            _camera.Zoom = new Vector2(0.0265f, 0.0265f);
            // These 45 frames are not timed; they let the view settle after the camera jump before
            // the measured frames start.
            for (int f = 0; f < 45; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            var swOverview = System.Diagnostics.Stopwatch.StartNew();
            int overviewFrames = 90;
            for (int f = 0; f < overviewFrames; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            swOverview.Stop();
            // FPS is frames divided by elapsed seconds, with Math.Max preventing a division by
            // zero. For example, 90 frames in 1.5 s gives 60.0 FPS and 16.67 ms/frame.
            double pureFpsOverview = overviewFrames / Math.Max(0.0001, swOverview.Elapsed.TotalSeconds);
            double msPerFrameOverview = swOverview.Elapsed.TotalMilliseconds / overviewFrames;
            GD.Print($"[Verify3D] Overview Benchmark ({RenderingServer.GetCurrentRenderingMethod()}): {pureFpsOverview:F1} FPS ({msPerFrameOverview:F2} ms/frame, Engine.FPS={Engine.GetFramesPerSecond()})");

            if (string.IsNullOrEmpty(verifySuffix))
            {
                // Waiting for FramePostDraw means the viewport texture holds a fully drawn frame
                // when GetImage copies it.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var imgOverview = GetViewport().GetTexture().GetImage();
                string p1 = Path.Combine(outDir, "after_3d_world_overview.png");
                imgOverview.SavePng(p1);
                GD.Print($"[Verify3D] Saved {p1}");
            }

            // 3. Forest/River Close-up: Prefer central/lowland river crossing, otherwise pick a lowland crossing.
            var crossing = WorldMapGenerator.RiverCrossings.FirstOrDefault(c => c.X > 6000f && c.X < 17000f && c.Y > 8500f && c.Y < 16500f)
                           ?? WorldMapGenerator.RiverCrossings.FirstOrDefault(c => c.X > 12000f && c.X < 36000f && c.Y > 7000f && c.Y < 20000f)
                           ?? WorldMapGenerator.RiverCrossings.First();
            // The crossing is the first one inside a central box, otherwise the first inside a
            // wider box, otherwise the first in the list. First() throws on an empty list; that
            // lands in the catch, and the process then quits.
            _camera.Position = new Vector2(crossing.X, crossing.Y);
            _camera.Zoom = new Vector2(0.22f, 0.22f);

            // These 35 untimed frames play the same settling role as the 45 before the overview
            // benchmark.
            for (int f = 0; f < 35; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            var swZoom = System.Diagnostics.Stopwatch.StartNew();
            int zoomFrames = 90;
            for (int f = 0; f < zoomFrames; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            swZoom.Stop();
            double pureFpsZoom = zoomFrames / Math.Max(0.0001, swZoom.Elapsed.TotalSeconds);
            double msPerFrameZoom = swZoom.Elapsed.TotalMilliseconds / zoomFrames;
            GD.Print($"[Verify3D] Zoomed River/Bridge/Forest Benchmark ({RenderingServer.GetCurrentRenderingMethod()}): {pureFpsZoom:F1} FPS ({msPerFrameZoom:F2} ms/frame, Engine.FPS={Engine.GetFramesPerSecond()})");

            if (string.IsNullOrEmpty(verifySuffix))
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var imgZoom = GetViewport().GetTexture().GetImage();
                string p2 = Path.Combine(outDir, "after_3d_river_bridge_forest.png");
                imgZoom.SavePng(p2);
                GD.Print($"[Verify3D] Saved {p2}");

                // 4. Perspective close-up camera verification
                var hud = GetNodeOrNull<CanvasLayer>("CanvasLayer");
                // The HUD and the 2D map and city views are hidden so the perspective screenshot
                // shows only the 3D terrain.
                if (hud != null) hud.Visible = false;
                _worldMapView.Visible = false;
                _cityView.Visible = false;
                _worldMapTerrain3D.Visible = true;

                _camera3D.Projection = Camera3D.ProjectionType.Perspective;
                _camera3D.Fov = 48f;
                _camera3D.Near = 10f;
                _camera3D.Far = 60000f;
                // The map's 2D Y is negated for 3D space, and Z is height here, matching the
                // (0,0,1) up vector passed to LookAt.
                var pA = new Vector3(crossing.X, -crossing.Y, 18f);
                // The camera sits 780 units left, 1250 units back and 520 units up from the
                // crossing. It looks at a point 600 units ahead of the crossing, so the river is
                // seen at an oblique angle.
                _camera3D.Position = pA + new Vector3(-780f, -1250f, 520f);
                _camera3D.LookAt(pA + new Vector3(120f, 600f, 10f), new Vector3(0, 0, 1));

                for (int f = 0; f < 20; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var imgPersp = GetViewport().GetTexture().GetImage();
                string p3 = Path.Combine(outDir, "after_3d_perspective_closeup.png");
                imgPersp.SavePng(p3);
                GD.Print($"[Verify3D] Saved {p3}");
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[Verify3D] Error: {ex}");
        }
        finally
        {
            // This quits with 0 unconditionally, whatever the outcome.
            GetTree().Quit(0);
        }
    }

    private async System.Threading.Tasks.Task RunCliGhostPlacementVerificationAsync(string[] cliArgs)
    {
        // This stays 0 unless the login is refused, which sets it to 2. The return inside try
        // still runs finally, so the process quits with 2.
        int exitCode = 0;
        try
        {
            string outDir = "C:\\Users\\jalrano\\.gemini\\antigravity\\brain\\68c240fc-1229-49ea-bb8b-890e17a6daa9";
            Directory.CreateDirectory(outDir);

            // Hide login overlays so they don't interfere
            if (_loginBackdrop != null) _loginBackdrop.Visible = false;
            if (_loginPanel != null) _loginPanel.Visible = false;

            // Force show world map 3D
            if (!_worldMapView.Visible) ToggleView();

            // Login to a test account (if env vars are set) and prepare capital founding.
            if (NetworkClient.Instance != null && !NetworkClient.Instance.IsAuthenticated)
            {
                // If either variable is missing, login is skipped and the run continues with
                // whatever session the client already has.
                string testUser = Environment.GetEnvironmentVariable("KINGDOM_TEST_USER");
                string testPass = Environment.GetEnvironmentVariable("KINGDOM_TEST_PASS");
                // The user name must contain non-whitespace characters, while the password need
                // only be non-empty.
                if (!string.IsNullOrWhiteSpace(testUser) && !string.IsNullOrEmpty(testPass))
                {
                    NetworkClient.Instance.SetServerUrl(GetSelectedServerUrl());
                    var auth = await NetworkClient.Instance.LoginAsync(testUser, testPass, null);
                    // Only UpdateRequired is treated as fatal here; any other login result carries
                    // on to the founding preparation call.
                    if (auth.UpdateRequired) { GD.PrintErr("[CLI] Login refused: " + auth.Message); exitCode = 2; return; }
                    await NetworkClient.Instance.DevPrepCapitalFoundingAsync();
                }
            }

            // Load zones and nodes so we have valid map context
            await RefreshWorldZonesAndNodesAsync();

            // Capital Placement flow: Open CapitalPlacementDock
            var dock = GetNodeOrNull<CapitalPlacementDock>("CanvasLayer/CapitalPlacementDock");
            // If no dock exists at the fixed path, one is created. When CanvasLayer is also
            // absent, the ?. skips AddChild and the new dock stays outside the scene tree.
            if (dock == null)
            {
                dock = new CapitalPlacementDock();
                GetNodeOrNull<CanvasLayer>("CanvasLayer")?.AddChild(dock);
            }

            // Two banner records are built in code, both carrying alliance id 22, the same id
            // passed to Open. The first carries zone id 7, which matches initialZoneId.
            var mockBanners = new List<AllianceBannerDto>
            {
                new AllianceBannerDto(
                    1, 22, "BSTN", "BastionOrder", "{}",
                    101, 14500, 2100, 500,
                    AllianceBannerStatus.Active, "Active",
                    100, 100, 2, "Tarvell",
                    DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, DateTime.UtcNow.AddDays(7), 0,
                    100L, 7, "Wintercrown Heights", 1, 5, 0, 0, "", 0
                ),
                new AllianceBannerDto(
                    2, 22, "BSTN", "BastionOrder", "{}",
                    102, 4800, 2200, 500,
                    AllianceBannerStatus.Active, "Active",
                    100, 100, 2, "Tarvell",
                    DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, DateTime.UtcNow.AddDays(7), 0,
                    100L, 6, "Frostfall Glacier", 1, 5, 0, 0, "", 0
                ),
            };

            // The lambdas passed to Open do nothing, so confirming or cancelling the placement has
            // no effect in this run. The flags describe an alliance that is not relocating, has no
            // capital and is not at war.
            dock.Open(
                isRelocating: false,
                initialZoneId: 7,                       // Wintercrown
                initialX: 14500, initialY: 2400,            // Wintercrown
                ownedZones: mockBanners,
                allianceId: 22,
                rankId: 5,
                allianceLevel: 8,
                allianceFunds: 500000,
                hasActiveWar: false,
                hasExistingCapital: false,
                onConfirmed: (zoneId, cx, cy) => { /* Mock confirmed */ },
                onCanceled: () => { },
                targetType: PlacementTargetType.AllianceCapital
            );

            // Snap camera exactly on Wintercrown ghost (14500, 2400)
            _camera.Position = new Vector2(14500, 2400);
            // The camera is placed on the same point passed to Open as initialX and initialY, so the
            // first ghost is in view.
            _camera.Zoom = new Vector2(0.85f, 0.85f);

            // Wait 30 frames for texture decoding, shader compilation, and layout
            for (int f = 0; f < 30; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // As in the world map run, this wait makes sure a complete frame is in the viewport
            // before it is captured.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var imgValid = GetViewport().GetTexture().GetImage();
            string p1 = Path.Combine(outDir, "capital_ghost_valid_green.png");
            imgValid.SavePng(p1);
            GD.Print($"[VerifyGhost] Saved valid green screenshot to {p1}");

            // Now simulate moving cursor over water/river (x=14800, y=3400)
            var activeGhost = dock.ActiveGhost;
            // Without an active ghost, the camera still moves to the raw point and a screenshot is
            // still saved, but it shows no moved ghost.
            if (activeGhost != null)
            {
                // The ghost is moved with validation forced. Whether it shows as blocked depends
                // on how UpdatePosition's validation treats the terrain; the flag does not decide it. The
                // camera then follows the snapped position, which can differ from the requested
                // one.
                activeGhost.UpdatePosition(14800f, 3400f, forceValidate: true);
                // Focus the camera on the snapped ghost position
                _camera.Position = new Vector2(activeGhost.SnappedX, activeGhost.SnappedY);
            }
            else
            {
                _camera.Position = new Vector2(14800f, 3400f);
            }
            
            // These 40 frames give the ghost's new position and state time to render before the
            // capture.
            for (int f = 0; f < 40; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var imgRiver = GetViewport().GetTexture().GetImage();
            string p2 = Path.Combine(outDir, "capital_ghost_river_blocked_red.png");
            imgRiver.SavePng(p2);
            GD.Print($"[VerifyGhost] Saved river blocked red screenshot to {p2}");

            // Now simulate moving cursor over a different impassable mountain/ice area (x=24000, y=8900)
            if (activeGhost != null)
            {
                // This step repeats the river step at a second point, again forcing validation and
                // centering the camera on the snapped coordinates.
                activeGhost.UpdatePosition(24000f, 8900f, forceValidate: true);
                // Focus the camera on the snapped ghost position
                _camera.Position = new Vector2(activeGhost.SnappedX, activeGhost.SnappedY);
            }
            else
            {
                _camera.Position = new Vector2(24000f, 8900f);
            }

            for (int f = 0; f < 40; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var imgMtn = GetViewport().GetTexture().GetImage();
            string p3 = Path.Combine(outDir, "capital_ghost_mountain_blocked_red.png");
            imgMtn.SavePng(p3);
            GD.Print($"[VerifyGhost] Saved mountain blocked red screenshot to {p3}");
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[VerifyGhost] Error: {ex}");
        }
        finally
        {
            // Exits with 0 unless the login refusal above set the code to 2.
            GetTree().Quit(exitCode);
        }
    }

    /// <summary>
    /// Each child is looked up by name and created only if absent, so calling this again adds no
    /// duplicates. The names set here are what later lookups find.
    /// </summary>
    private void SetupWorldMap()
    {
        _worldMapRenderer = _worldMapView.GetNodeOrNull<WorldMapRenderer>("WorldMapRenderer");
        if (_worldMapRenderer == null)
        {
            _worldMapRenderer = new WorldMapRenderer();
            _worldMapRenderer.Name = "WorldMapRenderer";
            _worldMapView.AddChild(_worldMapRenderer);
        }

        _nodesContainer = _worldMapView.GetNodeOrNull<Node2D>("DynamicNodesContainer");
        if (_nodesContainer == null)
        {
            _nodesContainer = new Node2D();
            _nodesContainer.Name = "DynamicNodesContainer";
            _worldMapView.AddChild(_nodesContainer);
        }
    }

    /// <summary>
    /// Random nodes are generated only when the server returns nothing and no nodes are cached yet,
    /// so a failed fetch never replaces nodes already shown.
    /// </summary>
    private async void FetchAndDisplayWorldNodes()
    {
        var nodes = await NetworkClient.Instance.GetWorldNodesAsync();
        if (nodes != null && nodes.Count > 0)
        {
            PopulateWorldNodes(nodes);
        }
        else if (_cachedWorldNodes.Count == 0)
        {
            var generatedNodes = new List<WorldNodeDto>();
            // Ids 1 to 15 each yield one resource node and one monster node, for 30 nodes in all.
            for (int i = 1; i <= 15; i++)
            {
                generatedNodes.Add(WorldMapGenerator.CreateRandomResourceNode(i, null));
                generatedNodes.Add(WorldMapGenerator.CreateRandomMonsterNode(i, null));
            }
            PopulateWorldNodes(generatedNodes);
        }

        if (NetworkClient.Instance != null)
        {
            var zones = await NetworkClient.Instance.GetWorldZonesAsync();
            // Zones are applied only when a renderer exists. ViewerAllianceId is set before
            // SetWorldZones so the zones are handed over with the viewer's alliance already in
            // place.
            if (zones != null && zones.Count > 0 && _worldMapRenderer != null)
            {
                _worldMapRenderer.ViewerAllianceId = _myAllianceId;
                _worldMapRenderer.SetWorldZones(zones);
            }
        }
    }

    /// <summary>
    /// Refreshes the shared world data (zones + nodes) from the server and updates the renderer.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshWorldZonesAndNodesAsync()
    {
        // This does nothing when there is no network client.
        if (NetworkClient.Instance == null) return;

        var nodes = await NetworkClient.Instance.GetWorldNodesAsync();
        // An empty or null result leaves the current nodes untouched; unlike
        // FetchAndDisplayWorldNodes, there is no generated fallback here.
        if (nodes != null && nodes.Count > 0)
        {
            PopulateWorldNodes(nodes);
        }

        var zones = await NetworkClient.Instance.GetWorldZonesAsync();
        if (zones != null && zones.Count > 0 && _worldMapRenderer != null)
        {
            // As in FetchAndDisplayWorldNodes, the viewer alliance is set before the zones are
            // passed in.
            _worldMapRenderer.ViewerAllianceId = _myAllianceId;
            _worldMapRenderer.SetWorldZones(zones);
        }
    }
}
