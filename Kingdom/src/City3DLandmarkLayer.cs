/*
 * Draws decorative 3D landmarks over a 2D city map by rendering an orthographic 3D scene into a
 * transparent SubViewport on a canvas layer. _Ready builds the container, viewport, camera and
 * light once. SyncCamera is then called with the 2D city camera so the 3D view follows its pan and
 * zoom. SpawnLandmarksForTerrain frees earlier landmarks and, when the static switch is on,
 * scatters seeded positions for CreateLandmark to build. _Process spins and bobs every registered
 * landmark each frame. 2D points map to 3D by negating Y, because 2D Y grows downward and 3D Y
 * grows upward.
 */
using Godot;
using System;
using System.Collections.Generic;
using Kingdom.Shared;

public partial class City3DLandmarkLayer : CanvasLayer
{
    /// <summary>
    /// These are assigned in _Ready; SyncCamera and SpawnLandmarksForTerrain still check them for
    /// null before using them.
    /// </summary>
    private SubViewportContainer _container = null!;
    private SubViewport _viewport = null!;
    private Node3D _world3D = null!;
    private Camera3D _camera3D = null!;
    private DirectionalLight3D _light3D = null!;
    /// <summary>
    /// SpawnLandmarksForTerrain clears and refills this list, and _Process animates every entry in
    /// it.
    /// </summary>
    private List<Landmark3DInstance> _landmarks = new();

    /// <summary>
    /// Static, so every instance of the layer shares it; while false, a spawn call only removes
    /// existing landmarks.
    /// </summary>
    public static bool LandmarksEnabled = false;

    /// <summary>
    /// Holds the per-landmark state that _Process needs to animate each frame.
    /// </summary>
    private class Landmark3DInstance
    {
        public Node3D Root;
        /// <summary>
        /// Kept so _Process can rebuild the root position from scratch each frame, which stops the
        /// hover offset from accumulating.
        /// </summary>
        public Vector2 World2DPos;
        public float RotationSpeed;
        /// <summary>
        /// Spun about Y each frame; the secondary spinner instead tumbles about Z and X, and stays
        /// null for beacon and obelisk landmarks.
        /// </summary>
        public Node3D? SpinnerNode;
        public Node3D? SecondarySpinner;
        /// <summary>
        /// Starts at a random angle in [0, 2π) so neighbouring landmarks do not bob in step.
        /// </summary>
        public float FloatPhase;
    }

    public override void _Ready()
    {
        Layer = 1; // Above 2D layers, below UI layers

        // Setup SubViewportContainer filling the whole screen
        _container = new SubViewportContainer
        {
            Stretch = true,
            AnchorRight = 1.0f,
            AnchorBottom = 1.0f,
            OffsetLeft = 0,
            OffsetTop = 0,
            OffsetRight = 0,
            OffsetBottom = 0,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // The container ignores the mouse, so clicks on the screen area pass through to whatever
        // lies beneath it.
        AddChild(_container);

        // Create SubViewport
        _viewport = new SubViewport
        {
            Size = new Vector2I(1280, 720),
            TransparentBg = true,
            HandleInputLocally = false,
            OwnWorld3D = true
        };
        // 1280x720 is only the starting size; SyncCamera resizes the viewport to the visible rect.
        // OwnWorld3D keeps this scene apart from any other 3D world, and TransparentBg lets the 2D
        // map show through.
        _container.AddChild(_viewport);

        // Create 3D scene root
        _world3D = new Node3D();
        _viewport.AddChild(_world3D);

        // Camera3D orthographic
        _camera3D = new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = 720.0f,
            Position = new Vector3(640.0f, -360.0f, 200.0f),
            Near = 1.0f,
            Far = 1000.0f
        };
        // The camera sits at z=200 and looks down -Z, so landmarks at z=0 fall inside Near 1 to
        // Far 1000. Orthographic Size 720 over a 720-pixel-high view makes one 3D unit one pixel,
        // and (640, -360) centres on the 2D point (640, 360).
        _world3D.AddChild(_camera3D);

        // Directional light
        _light3D = new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-45.0f, 30.0f, 0.0f),
            LightColor = new Color(1.0f, 0.96f, 0.88f),
            LightEnergy = 1.25f,
            ShadowEnabled = false
        };
        // Shadows are off, so the lit angle changes only shading.
        _world3D.AddChild(_light3D);
    }

    public void SyncCamera(CityCamera camera)
    {
        // Returns quietly if called before _Ready has created the camera.
        if (_camera3D == null || camera == null) return;

        Vector2 visibleSize = GetViewport().GetVisibleRect().Size;
        // Falls back to 1280x720 when the visible rect reports no width yet.
        if (visibleSize.X <= 0) visibleSize = new Vector2(1280, 720);

        if (_viewport != null)
        {
            // Resizes only when the integer size actually changes.
            if (_viewport.Size.X != (int)visibleSize.X || _viewport.Size.Y != (int)visibleSize.Y)
            {
                _viewport.Size = new Vector2I((int)visibleSize.X, (int)visibleSize.Y);
            }
        }

        // Zoom is clamped to 0.01 to avoid dividing by zero. Example: a visible height of 720 at
        // zoom 2 gives Size 360, so the 3D view shows half the height, matching the 2D zoom. Only
        // Zoom.Y is used.
        float camZoom = Mathf.Max(0.01f, camera.Zoom.Y);
        _camera3D.Size = visibleSize.Y / camZoom;
        // Y is negated to match the 2D-to-3D mapping used for the landmark roots.
        _camera3D.Position = new Vector3(camera.Position.X, -camera.Position.Y, 200.0f);
    }

    public void SpawnLandmarksForTerrain(CityTerrainData terrain)
    {
        // Old landmarks are freed before the enabled check, so turning the switch off and
        // respawning removes them.
        foreach (var l in _landmarks)
        {
            if (GodotObject.IsInstanceValid(l.Root)) l.Root.QueueFree();
        }
        _landmarks.Clear();

        if (!LandmarksEnabled)
        {
            return;
        }

        if (terrain == null || _world3D == null) return;

        // The layout is deterministic per terrain seed; seed 0 uses a fixed 1337 instead. Every
        // rng draw, including those in CreateLandmark, shifts all later results, so adding or
        // reordering a draw changes every layout.
        var rng = new Random(terrain.Seed != 0 ? terrain.Seed ^ 94619617 : 1337);
        float minX = terrain.MinX;
        float minY = terrain.MinY;
        float w = terrain.Width;
        float h = terrain.Height;

        var positions = new List<Vector2>();
        // Next(7) returns 0 to 6, so the target is 16 to 22 landmarks.
        int numLandmarks = 16 + rng.Next(7);
        float minSeparation = 550.0f;

        // After 750 samples the loop stops even if fewer landmarks were placed, which happens on
        // crowded terrain.
        for (int attempt = 0; attempt < 750 && positions.Count < numLandmarks; attempt++)
        {
            // Samples stay 300 units inside each terrain edge. Example: minX 0 and w 4000 give px
            // in [300, 3700).
            float px = (float)(minX + 300 + rng.NextDouble() * (w - 600));
            float py = (float)(minY + 300 + rng.NextDouble() * (h - 600));

            // Skip the reserved central area
            if (px > 240 && px < 1040 && py > 100 && py < 640) continue;

            // A rejected sample still uses up an attempt and the rng draws already made for it.
            bool obstructed = false;

            // Check Lakes
            foreach (var lake in terrain.Lakes)
            {
                // The sample is rejected as soon as any lake reports a distance factor below 1.15.
                if (lake.GetDistanceFactor(px, py) < 1.15f)
                {
                    obstructed = true;
                    break;
                }
            }

            // Check Rivers (with generous safety buffer of 24px)
            if (!obstructed)
            {
                foreach (var river in terrain.Rivers)
                {
                    // Only every second river point is tested, each as a circle of radius point
                    // width plus 24. Example: width 30 rejects anything within 54 units.
                    for (int i = 0; i < river.Points.Length; i += 2)
                    {
                        // Uses the river's overall Width when PointWidths is shorter than Points.
                        float rw = (i < river.PointWidths.Length) ? river.PointWidths[i] : river.Width;
                        float dx = px - river.Points[i].Item1;
                        float dy = py - river.Points[i].Item2;
                        if (dx * dx + dy * dy < (rw + 24.0f) * (rw + 24.0f))
                        {
                            obstructed = true;
                            break;
                        }
                    }
                    if (obstructed) break;
                }
            }

            if (obstructed) continue;

            // Poisson separation check
            bool tooClose = false;
            // Linear scan over the positions accepted so far; any one closer than 550 rejects the
            // sample.
            foreach (var existing in positions)
            {
                if (existing.DistanceTo(new Vector2(px, py)) < minSeparation)
                {
                    tooClose = true;
                    break;
                }
            }
            if (tooClose) continue;

            positions.Add(new Vector2(px, py));

            string[] types = { "ArcaneCrystal", "SciFiBeacon", "CelestialGyro", "DragonObelisk" };
            // This uniform pick is always drawn, even when a biome override below replaces it, so
            // the sequence of draws stays the same.
            string chosenType = types[rng.Next(types.Length)];

            // Weighted biome preferences for higher probability of thematic matches:
            if (terrain.Biome == CityBiomeType.SciFiCity && rng.Next(100) < 65)
            {
                // The percentage roll is drawn only when the biome matches. For SciFiCity the two
                // themed types come out 0.65 + 0.35 × 0.5 = 82.5% of the time.
                chosenType = rng.Next(2) == 0 ? "SciFiBeacon" : "CelestialGyro";
            }
            else if (terrain.Biome == CityBiomeType.FantasyForest && rng.Next(100) < 65)
            {
                chosenType = rng.Next(2) == 0 ? "ArcaneCrystal" : "DragonObelisk";
            }
            else if (terrain.Biome == CityBiomeType.HighlandRidge && rng.Next(100) < 55)
            {
                chosenType = rng.Next(2) == 0 ? "DragonObelisk" : "CelestialGyro";
            }

            // CreateLandmark draws from the same rng, so its draws also decide the later
            // positions.
            CreateLandmark(new Vector2(px, py), chosenType, terrain, rng);
        }
    }

    /// <summary>
    /// Places a root node at the mirrored position, then builds meshes according to the type
    /// string. Any unrecognised type falls through to the obelisk branch. The landmark is
    /// registered for animation at the end.
    /// </summary>
    private void CreateLandmark(Vector2 pos, string type, CityTerrainData terrain, Random rng)
    {
        var instance = new Landmark3DInstance();
        Node3D root = new Node3D();
        root.Position = new Vector3(pos.X, -pos.Y, 0.0f);

        // Apply slight random scaling variations to make them feel unique
        float scaleRand = 0.85f + (float)(rng.NextDouble() * 0.35f);
        // Uniform scale between 0.85 and 1.2.
        root.Scale = new Vector3(scaleRand, scaleRand, scaleRand);
        
        _world3D.AddChild(root);

        instance.Root = root;
        instance.World2DPos = pos;
        instance.FloatPhase = (float)(rng.NextDouble() * Math.PI * 2.0);

        // Random spin direction, applied to each branch's speed.
        float dir = rng.Next(2) == 0 ? 1.0f : -1.0f;

        if (type == "ArcaneCrystal")
        {
            // Crystal colors vary
            int colorRand = rng.Next(4);
            // A roll of 0 selects the last colour in each chain.
            Color c1 = colorRand == 1 ? new Color(0.20f, 0.95f, 0.45f, 0.92f) : // Emerald
                       colorRand == 2 ? new Color(0.80f, 0.30f, 1.00f, 0.92f) : // Amethyst
                       colorRand == 3 ? new Color(1.00f, 0.30f, 0.35f, 0.92f) : // Ruby
                                        new Color(0.20f, 0.85f, 1.00f, 0.92f);  // Crystal
            Color c2 = colorRand == 1 ? new Color(1.0f, 0.85f, 0.20f, 1.0f) : // Core orb emerald
                       colorRand == 2 ? new Color(0.3f, 0.9f, 1.0f, 1.0f) :  // Core orb amethyst
                       colorRand == 3 ? new Color(1.0f, 0.75f, 0.20f, 1.0f) : // Core orb ruby
                                        new Color(0.9f, 0.3f, 0.9f, 1.0f);   // Core orb blue

            var meshInst = new MeshInstance3D();
            var box = new BoxMesh { Size = new Vector3(36, 68, 36) };
            meshInst.Mesh = box;
            var mat = new StandardMaterial3D
            {
                AlbedoColor = c1,
                EmissionEnabled = true,
                Emission = c1 * 1.1f,
                EmissionEnergyMultiplier = 2.2f,
                Metallic = 0.5f,
                Roughness = 0.2f
            };
            meshInst.MaterialOverride = mat;
            meshInst.RotationDegrees = new Vector3(25, 45, 0);
            root.AddChild(meshInst);

            // Orbiting secondary orb in a child group
            var orbiter = new Node3D();
            root.AddChild(orbiter);

            var orbMesh = new MeshInstance3D();
            var orbBox = new BoxMesh { Size = new Vector3(14, 14, 14) };
            orbMesh.Mesh = orbBox;
            // The orb sits 45 units off the orbiter's origin, so spinning the orbiter carries the
            // orb around the crystal.
            orbMesh.Position = new Vector3(45, 0, 0);
            var orbMat = new StandardMaterial3D
            {
                AlbedoColor = c2,
                EmissionEnabled = true,
                Emission = c2 * 1.1f,
                EmissionEnergyMultiplier = 2.5f
            };
            orbMesh.MaterialOverride = orbMat;
            orbiter.AddChild(orbMesh);

            instance.SpinnerNode = meshInst;
            instance.SecondarySpinner = orbiter;
            // Speed is in radians per second: 1.2 to 1.8, signed by dir.
            instance.RotationSpeed = (1.2f + (float)(rng.NextDouble() * 0.6)) * dir;
        }
        else if (type == "SciFiBeacon")
        {
            int colorRand = rng.Next(4);
            Color c1 = colorRand == 1 ? new Color(1.00f, 0.65f, 0.10f, 1.0f) : // Orange
                       colorRand == 2 ? new Color(1.00f, 0.20f, 0.85f, 1.0f) : // Magenta
                       colorRand == 3 ? new Color(0.20f, 1.00f, 0.45f, 1.0f) : // Emerald
                                        new Color(0.00f, 0.95f, 0.85f, 1.0f);  // Cyan
            
            // 1. Base pedestal piece
            var pedestal = new MeshInstance3D();
            var cyl = new CylinderMesh { TopRadius = 8, BottomRadius = 24, Height = 90 };
            pedestal.Mesh = cyl;
            var bMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.15f, 0.18f, 0.25f, 1.0f),
                Metallic = 0.85f,
                Roughness = 0.25f
            };
            pedestal.MaterialOverride = bMat;
            root.AddChild(pedestal);

            // 2. Rotating torus orb in a child group
            var torusSpinner = new Node3D();
            torusSpinner.Position = new Vector3(0, 25, 0); // Float above the base pedestal
            root.AddChild(torusSpinner);

            var tor = new MeshInstance3D();
            var torus = new TorusMesh { InnerRadius = 28, OuterRadius = 34 };
            tor.Mesh = torus;
            var tMat = new StandardMaterial3D
            {
                AlbedoColor = c1,
                EmissionEnabled = true,
                Emission = c1,
                EmissionEnergyMultiplier = 3.0f
            };
            tor.MaterialOverride = tMat;
            torusSpinner.AddChild(tor);

            // The group node spins rather than the torus mesh, so the torus keeps its 25-unit lift
            // while it turns.
            instance.SpinnerNode = torusSpinner;
            // 2.0 to 3.2 radians per second.
            instance.RotationSpeed = (2.0f + (float)(rng.NextDouble() * 1.2)) * dir;
        }
        else if (type == "CelestialGyro")
        {
            int colorRand = rng.Next(3);
            Color accent = colorRand == 1 ? new Color(0.30f, 0.75f, 1.00f, 1.0f) : // Aqua
                           colorRand == 2 ? new Color(0.90f, 0.35f, 1.00f, 1.0f) : // Fuchsia
                                            new Color(1.00f, 0.80f, 0.20f, 1.0f); // Gold

            // 1. Emissive center orb
            var center = new MeshInstance3D();
            // Height equal to twice the radius gives a full sphere.
            var sphere = new SphereMesh { Radius = 18, Height = 36 };
            center.Mesh = sphere;
            var cMat = new StandardMaterial3D
            {
                AlbedoColor = accent,
                EmissionEnabled = true,
                Emission = accent,
                EmissionEnergyMultiplier = 3.5f
            };
            center.MaterialOverride = cMat;
            root.AddChild(center);

            // 2. Outer gold rings rotating
            var ring1 = new MeshInstance3D();
            var torus1 = new TorusMesh { InnerRadius = 30, OuterRadius = 35 };
            ring1.Mesh = torus1;
            var rGoldMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.9f, 0.75f, 0.3f, 1.0f),
                Metallic = 0.9f,
                Roughness = 0.15f
            };
            ring1.MaterialOverride = rGoldMat;
            root.AddChild(ring1);

            var ring2 = new MeshInstance3D();
            var torus2 = new TorusMesh { InnerRadius = 40, OuterRadius = 45 };
            ring2.Mesh = torus2;
            // Both rings share one material instance, so changing rGoldMat changes both.
            ring2.MaterialOverride = rGoldMat;
            root.AddChild(ring2);

            // The inner ring spins about Y, while the outer ring tumbles about Z and X at
            // different rates.
            instance.SpinnerNode = ring1;
            instance.SecondarySpinner = ring2;
            instance.RotationSpeed = (1.5f + (float)(rng.NextDouble() * 0.8)) * dir;
        }
        else
        {
            // Covers DragonObelisk and any other type string.
            int colorRand = rng.Next(3);
            Color rune = colorRand == 1 ? new Color(0.25f, 0.85f, 1.00f, 1.0f) : // Ice Blue
                         colorRand == 2 ? new Color(1.00f, 0.35f, 0.20f, 1.0f) : // Fiery Red
                                          new Color(0.95f, 0.75f, 0.20f, 1.0f); // Gold Glyph

            // 1. Obsidian pillar
            var pillar = new MeshInstance3D();
            var box = new BoxMesh { Size = new Vector3(22, 100, 22) };
            pillar.Mesh = box;
            var pMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.30f, 0.32f, 0.36f, 1.0f),
                Metallic = 0.2f,
                Roughness = 0.8f
            };
            pillar.MaterialOverride = pMat;
            root.AddChild(pillar);

            // 2. Floating glowing gem on top
            var gem = new MeshInstance3D();
            var gemCyl = new CylinderMesh { TopRadius = 2, BottomRadius = 14, Height = 25 };
            gem.Mesh = gemCyl;
            // The pillar box is centred on the root, so its top is at y=50.
            gem.Position = new Vector3(0, 60, 0);
            var gMat = new StandardMaterial3D
            {
                AlbedoColor = rune,
                EmissionEnabled = true,
                Emission = rune,
                EmissionEnergyMultiplier = 2.0f,
                Metallic = 0.9f,
                Roughness = 0.1f
            };
            gem.MaterialOverride = gMat;
            root.AddChild(gem);

            // Gem acts as spinner
            instance.SpinnerNode = gem;
            // 0.8 to 1.4 radians per second.
            instance.RotationSpeed = (0.8f + (float)(rng.NextDouble() * 0.6)) * dir;
        }

        // Only registered landmarks are animated or freed on the next spawn.
        _landmarks.Add(instance);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        foreach (var l in _landmarks)
        {
            if (l.SpinnerNode != null && GodotObject.IsInstanceValid(l.SpinnerNode))
            {
                // Rotation is added each frame, so RotationSpeed is in radians per second.
                l.SpinnerNode.RotateY(l.RotationSpeed * dt);
            }
            if (l.SecondarySpinner != null && GodotObject.IsInstanceValid(l.SecondarySpinner))
            {
                // Turns 1.3 times as fast about Z, in the opposite sense, and 0.7 times as fast
                // about X, so the motion looks like a tumble.
                l.SecondarySpinner.RotateZ(-l.RotationSpeed * 1.3f * dt);
                l.SecondarySpinner.RotateX(l.RotationSpeed * 0.7f * dt);
            }

            // 1.5 radians per second gives a bob period of about 4.2 seconds.
            l.FloatPhase += dt * 1.5f;
            if (l.Root != null && GodotObject.IsInstanceValid(l.Root))
            {
                // The hover stays within ±6 units, added to the mirrored base Y.
                float hoverY = Mathf.Sin(l.FloatPhase) * 6.0f;
                l.Root.Position = new Vector3(l.World2DPos.X, -l.World2DPos.Y + hoverY, 0.0f);
            }
        }
    }
}
