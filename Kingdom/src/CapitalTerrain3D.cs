/*
 * Renders a capital as a Godot 3D scene whose axes map the 2D layout as X = map x, Y = negated map
 * y and Z = height. Setup stores the capital record, derives the terrain seed and rebuilds, under
 * dedicated container nodes, an outlined marker for each empty plot and a sprite-plus-procedural
 * model for each building placed on a generated plot; clicks on either raise the two public
 * callbacks. A radial height function and a matching colour function centred on map point (640,
 * 360) drive the ground grid and the tree and rock scatter. Shared SurfaceTool helpers emit the
 * quads, boxes and gable roofs used by markers, buildings and scaffolding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Client.Content;
using Kingdom.Client.UI;
using Kingdom.Shared.Capital;

public partial class CapitalTerrain3D : Node3D
{
    // Scene references
    private MeshInstance3D _groundMeshInstance;
    /// <summary>
    /// Moat slab created together with the ground node by EnsureGroundMesh; Setup only touches it
    /// when it already exists.
    /// </summary>
    private MeshInstance3D _waterMesh;
    private BoxMesh _waterPlane;
    private Material _groundMaterial;
    /// <summary>
    /// Both noise sources are read through ?. in the height and colour functions, so while they are
    /// null every noise term there evaluates to 0 and the terrain is purely radial.
    /// </summary>
    private FastNoiseLite _plateauNoise;
    private FastNoiseLite _detailNoise;
    /// <summary>
    /// Set in Setup; seeds both CapitalRules.GenerateCapitalPlots and the decoration Random, so the
    /// same seed reproduces the same plot layout and prop scatter.
    /// </summary>
    private int _seed;

    // Container nodes
    private readonly Node3D _plotsRoot = new Node3D { Name = "CapitalPlotsRoot" };
    /// <summary>
    /// Each kind of generated node lives under its own root, so a rebuild can free one category by
    /// iterating that root's children while the terrain meshes stay in place.
    /// </summary>
    private readonly Node3D _buildingsRoot = new Node3D { Name = "CapitalBuildingsRoot" };
    private readonly Node3D _decorationsRoot = new Node3D { Name = "CapitalDecorationsRoot" };

    // Stores current capital data
    private CapitalDto _capitalData;
    /// <summary>
    /// Optional; when null, plots and buildings are placed at ground height 0.
    /// </summary>
    private CityTerrain3D _parentCityTerrain;

    // Events
    public Action<int> OnEmptyPlotClicked;
    /// <summary>
    /// Raised from click handlers built per node: OnEmptyPlotClicked receives the index of an
    /// unlocked empty plot, OnBuildingPlotClicked the building record and its plot index. Both are
    /// plain delegate fields, so assigning with = replaces earlier subscribers.
    /// </summary>
    public Action<CapitalBuildingStateDto, int> OnBuildingPlotClicked;

    /// <summary>
    /// Parents the three container roots, which already exist from field initialisation, to this
    /// node.
    /// </summary>
    public override void _Ready()
    {
        AddChild(_plotsRoot);
        AddChild(_buildingsRoot);
        AddChild(_decorationsRoot);
    }

    /// <summary>
    /// Precondition: cap must be non-null, since its fields are read before any check. Calling
    /// Setup again with new data rebuilds plots and buildings from scratch.
    /// </summary>
    public void Setup(CapitalDto cap, CityTerrain3D cityTerrain = null)
    {
        _capitalData = cap;
        _parentCityTerrain = cityTerrain;
        // A TerrainSeed of 0 counts as unset; the fallback multiplies CapitalId by 7919 before
        // normalising, e.g. CapitalId 3 passes 23757, so each capital id yields a fixed seed.
        _seed = cap.TerrainSeed != 0 ? cap.TerrainSeed : CapitalRules.NormalizeTerrainSeed(cap.CapitalId * 7919);

        // Hide own ground and moat water in capital mode:
        if (_groundMeshInstance != null) _groundMeshInstance.Visible = false;
        if (_waterMesh != null) _waterMesh.Visible = false;

        // Clear old decorations
        foreach (var child in _decorationsRoot.GetChildren())
            child.QueueFree();

        // Build everything fresh
        BuildPlotsAndBuildings();
    }

    /// <summary>
    /// Lazily creates the ground node and the moat slab once each; repeated calls skip whichever
    /// already exists. BuildCapitalTerrainMesh needs the ground node from here before it can assign
    /// a mesh.
    /// </summary>
    private void EnsureGroundMesh()
    {
        if (_groundMeshInstance == null)
        {
            _groundMeshInstance = new MeshInstance3D { Name = "CapitalGroundMesh" };
            // Vertex colours from GetCapitalVertexColor become the albedo, and culling is off so
            // the ground shows from both sides regardless of triangle winding.
            var groundMat = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Roughness = 0.82f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled
            };
            _groundMaterial = groundMat;
            _groundMeshInstance.MaterialOverride = groundMat;
            AddChild(_groundMeshInstance);
        }

        if (_waterMesh == null)
        {
            // The box is 8000 by 8000 across X and Y but only 2 thick along Z, the height axis
            // here, so it acts as a flat water sheet.
            _waterPlane = new BoxMesh { Size = new Vector3(8000f, 8000f, 2f) };
            // Its top face at -17 lies below the outer ring's ground of -14 plus or minus 1.5, so
            // water only shows where terrain drops under that level.
            _waterMesh = new MeshInstance3D
            {
                Name = "CapitalMoatMesh",
                Mesh = _waterPlane,
                Position = new Vector3(640f, -360f, -18f) // 3D CENTRAL_X=640, CENTRAL_Y=-360, water channel recessed
            };
            // Alpha 0.88 with alpha transparency makes the water slightly see-through; low
            // roughness and some metallic keep it glossy.
            var waterMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.12f, 0.35f, 0.58f, 0.88f),
                Roughness = 0.15f,
                Metallic = 0.25f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha
            };
            _waterMesh.MaterialOverride = waterMat;
            AddChild(_waterMesh);
        }
    }

    /// <summary>
    /// Radial height profile around map point (640, 360), taking map coordinates with y not yet
    /// negated. Base heights: flat 28 to distance 240, a linear fall to 22 by 520, a smoothstepped
    /// drop to -14 by 620, flat -14 to 840, then a rise toward 8 over the next 300 units that holds
    /// at 8 beyond 1140. Each band outside the core adds its own noise amplitude.
    /// </summary>
    public float GetCapitalHeightAt(float x, float y)
    {
        float dx = x - 640f;
        float dy = y - 360f;
        float dist = Mathf.Sqrt(dx * dx + dy * dy);

        if (dist <= 240f) // CASTLE_INNER_R
        {
            return 28f;
        }

        if (dist <= 520f) // MID_TIER_R
        {
            // Worked example: distance 380 gives t = 140 / 280 = 0.5 and a base height of 25
            // before detail noise scaled by 3.5.
            float t = (dist - 240f) / (520f - 240f);
            float hTier = Mathf.Lerp(28f, 22f, t);
            // If _detailNoise is null the ?. yields null, the lifted multiplication stays null,
            // and ?? turns the whole term into 0.
            float detail = _detailNoise?.GetNoise2D(x, y) * 3.5f ?? 0f;
            return hTier + detail;
        }

        if (dist <= 620f) // FLAT_TIER_R (4th ring transition 520-620)
        {
            float t = (dist - 520f) / (620f - 520f);
            // SmoothStep eases both ends of the 36-unit drop: at distance 570, t = 0.5 maps to 0.5
            // and height 4, while at 600, t = 0.8 maps to 0.896 and height about -10.3.
            float hTier = Mathf.Lerp(22f, -14f, Mathf.SmoothStep(0f, 1f, t));
            float detail = _detailNoise?.GetNoise2D(x, y) * 4f ?? 0f;
            return hTier + detail;
        }

        // 4th Ring region (620 ≤ dist ≤ 840)
        float rRel = dist - 620f;

        if (rRel <= 220f) // 620 ≤ dist ≤ 840: base ground
        {
            float hRing = -14f;
            float detail = _detailNoise?.GetNoise2D(x, y) * 1.5f ?? 0f;
            return hRing + detail;
        }

        // 840 < dist: triangular hilly range rising to 8m
        float t2 = Mathf.Clamp((rRel - 220f) / 300f, 0f, 1f);
        // Beyond 840 the clamp caps t2 at 1 from distance 1140; distance 990 gives t2 = 150 / 300
        // = 0.5 and base -3. This band alone uses _plateauNoise, scaled by 6.
        float hPeak = Mathf.Lerp(-14f, 8f, t2);
        float noise = _plateauNoise?.GetNoise2D(x, y) * 6f ?? 0f;
        return hPeak + noise;
    }

    /// <summary>
    /// Colours by distance first, then by the height passed in: cream to 160, a linear fade to
    /// green between 160 and 240 (distance 200 blends halfway), then green for h of 16 or more,
    /// grey plains for h of -4 or more and dark banks below. The terrain builder passes the height
    /// from GetCapitalHeightAt for the same point, so colour bands follow the relief.
    /// </summary>
    private Color GetCapitalVertexColor(float x, float y, float h)
    {
        float dx = x - 640f;
        float dy = y - 360f;
        float dist = Mathf.Sqrt(dx * dx + dy * dy);

        if (dist <= 160f) // CASTLE_RING_INNER
        {
            return new Color(0.78f, 0.76f, 0.72f, 1f); // Cream stone
        }
        if (dist <= 240f) // CASTLE_INNER_R
        {
            float blend = (dist - 160f) / 80f;
            return new Color(0.78f, 0.76f, 0.72f, 1f).Lerp(new Color(0.38f, 0.58f, 0.28f, 1f), blend);
        }

        if (h >= 16f)
        {
            // Hilly greenery with noise detail patches
            float noise = _detailNoise?.GetNoise2D(x * 2f, y * 2f) ?? 0f;
            // Noise at doubled coordinates gives finer patches than the height detail; noise * 0.5
            // + 0.5 remaps a -1..1 value onto a 0..1 blend, and a null noise source gives 0.5, the
            // midpoint shade.
            Color dark = new Color(0.36f, 0.58f, 0.24f, 1f);
            Color light = new Color(0.48f, 0.62f, 0.32f, 1f);
            return dark.Lerp(light, noise * 0.5f + 0.5f);
        }
        if (h >= -4f)
        {
            // Flat plains
            return new Color(0.42f, 0.4f, 0.38f, 1f);
        }

        // Dock/Moat banks
        return new Color(0.28f, 0.32f, 0.28f, 1f);
    }

    /// <summary>
    /// Builds the ground as a non-indexed grid of 180 by 150 cells spanning x -1200..2480 and y
    /// -1100..1820, so each cell is about 20.44 by 19.47 units. Each cell emits two triangles with
    /// six vertices, 162000 vertices in total, and heights and colours are recomputed per corner
    /// rather than shared between cells. Requires _groundMeshInstance from EnsureGroundMesh,
    /// otherwise the final assignment throws a NullReferenceException.
    /// </summary>
    private void BuildCapitalTerrainMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Grid bounds across the map
        float startX = -1200f;
        float endX = 2480f;
        float startY = -1100f;
        float endY = 1820f;

        int stepsX = 180; // Ultra high grid resolution for buttery-smooth hills
        int stepsY = 150;
        float dx = (endX - startX) / stepsX;
        float dy = (endY - startY) / stepsY;

        for (int j = 0; j < stepsY; j++)
        {
            for (int i = 0; i < stepsX; i++)
            {
                float x0 = startX + i * dx;
                float y0 = startY + j * dy;

                float h00 = GetCapitalHeightAt(x0, y0);
                float h10 = GetCapitalHeightAt(x0 + dx, y0);
                float h01 = GetCapitalHeightAt(x0, y0 + dy);
                float h11 = GetCapitalHeightAt(x0 + dx, y0 + dy);

                // Vertices flip map y to -y and put height in Z, the same convention used for plot
                // and building positions.
                Vector3 v00 = new Vector3(x0, -y0, h00);
                Vector3 v10 = new Vector3(x0 + dx, -y0, h10);
                Vector3 v01 = new Vector3(x0, -(y0 + dy), h01);
                Vector3 v11 = new Vector3(x0 + dx, -(y0 + dy), h11);

                Color c00 = GetCapitalVertexColor(x0, y0, h00);
                Color c10 = GetCapitalVertexColor(x0 + dx, y0, h10);
                Color c01 = GetCapitalVertexColor(x0, y0 + dy, h01);
                Color c11 = GetCapitalVertexColor(x0 + dx, y0 + dy, h11);

                // Triangles (v00, v10, v01) and (v10, v11, v01) split the cell along its v10 to
                // v01 diagonal; SetColor precedes each AddVertex because SurfaceTool attaches the
                // current colour to the next vertex added.
                st.SetColor(c00);
                st.AddVertex(v00);
                st.SetColor(c10);
                st.AddVertex(v10);
                st.SetColor(c01);
                st.AddVertex(v01);

                st.SetColor(c10);
                st.AddVertex(v10);
                st.SetColor(c11);
                st.AddVertex(v11);
                st.SetColor(c01);
                st.AddVertex(v01);
            }
        }

        // Normals are derived from the finished triangle list and must exist before Commit builds
        // the mesh.
        st.GenerateNormals();
        _groundMeshInstance.Mesh = st.Commit();
    }

    /// <summary>
    /// Scatters 90 candidate props with a Random seeded by _seed, so the scatter repeats for the
    /// same seed and height function. Rocks, trunks and canopies are collected as transform lists
    /// and drawn as one MultiMesh each instead of one node per prop.
    /// </summary>
    private void SpawnDecorationsAndProps()
    {
        // Clear
        foreach (var child in _decorationsRoot.GetChildren())
            child.QueueFree();

        // Draw order matters: a skipped candidate consumes only its angle and radius draws while a
        // kept one also draws scale and rotation, so which later props appear depends on earlier
        // height checks.
        var rng = new Random(_seed);

        // Reusable Meshes & Materials
        var trunkMesh = new CylinderMesh { TopRadius = 1.2f, BottomRadius = 1.8f, Height = 14f, RadialSegments = 6 };
        var canopyMesh = new SphereMesh { Radius = 9f, Height = 16f, RadialSegments = 8, Rings = 4 };
        var rockMesh = new BoxMesh { Size = new Vector3(10f, 10f, 7f) };
        
        var trunkMat = new StandardMaterial3D { AlbedoColor = new Color(0.38f, 0.24f, 0.14f, 1f), Roughness = 0.9f };
        var canopyMat = new StandardMaterial3D { AlbedoColor = new Color(0.24f, 0.48f, 0.18f, 1f), Roughness = 0.85f };
        var rockMat = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.48f, 0.45f, 1f), Roughness = 0.92f };

        var trunkXforms = new List<Transform3D>();
        var canopyXforms = new List<Transform3D>();
        var rockXforms = new List<Transform3D>();

        for (int i = 0; i < 90; i++)
        {
            float angle = (float)(rng.NextDouble() * Mathf.Pi * 2d);
            // Radius is uniform in 480..860 around the centre.
            float radius = 480f + (float)(rng.NextDouble() * 380d);
            float x = 640f + Mathf.Cos(angle) * radius;
            float y = 360f + Mathf.Sin(angle) * radius;

            float h = GetCapitalHeightAt(x, y);
            // This drops most of the outer band: before noise, radius 580 gives height about -1.3
            // and is kept, 600 gives about -10.3 and is skipped, and 860 gives about -12.5, so
            // survivors cluster in the inner tiers.
            if (h <= -6f) continue; // Skip low moat ground

            float scale = 0.85f + (float)rng.NextDouble() * 0.45f;
            var pos = new Vector3(x, -y, h);
            // The basis combines a fixed 90 degree X angle, a random Z angle in 0..π and a uniform
            // scale of 0.85 to 1.30.
            var xform = new Transform3D(Basis.FromEuler(new Vector3(Mathf.DegToRad(90f), 0, (float)(rng.NextDouble() * Mathf.Pi))).Scaled(new Vector3(scale, scale, scale)), pos);

            // Every third candidate index (0, 3, 6 and so on) becomes a rock, so at most 30 rocks
            // and 60 trees; the Z offsets of 3, 7 and 20 are added unscaled to the ground
            // position, 7 being half the 14-unit trunk.
            if (i % 3 == 0)
            {
                // Rock outcrop
                rockXforms.Add(new Transform3D(xform.Basis, xform.Origin + new Vector3(0, 0, 3f)));
            }
            else
            {
                // Tree
                trunkXforms.Add(new Transform3D(xform.Basis, xform.Origin + new Vector3(0, 0, 7f)));
                canopyXforms.Add(new Transform3D(xform.Basis, xform.Origin + new Vector3(0, 0, 20f)));
            }
        }

        // Each list becomes its own MultiMeshInstance3D; an empty list creates no node.
        CreateMMInstance("CapitalRocks", rockMesh, rockMat, rockXforms);
        CreateMMInstance("CapitalTrunks", trunkMesh, trunkMat, trunkXforms);
        CreateMMInstance("CapitalCanopies", canopyMesh, canopyMat, canopyXforms);
    }

    /// <summary>
    /// Creates one MultiMesh with an instance per transform, all sharing the given mesh and one
    /// material override, and parents it under _decorationsRoot so the next clear frees it.
    /// </summary>
    private void CreateMMInstance(string name, Mesh mesh, Material mat, List<Transform3D> xforms)
    {
        if (xforms.Count == 0) return;
        // Object initialisers assign in written order, so TransformFormat is set before
        // InstanceCount allocates the instances.
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = mesh,
            InstanceCount = xforms.Count
        };
        for (int i = 0; i < xforms.Count; i++)
            mm.SetInstanceTransform(i, xforms[i]);

        var mmi = new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = mm,
            MaterialOverride = mat
        };
        _decorationsRoot.AddChild(mmi);
    }

    /// <summary>
    /// Frees old markers and building nodes, then walks the generated plot list and gives each plot
    /// either a marker or a building node. QueueFree defers deletion to the end of the frame, so
    /// old nodes still sit under the roots while new ones are added.
    /// </summary>
    private void BuildPlotsAndBuildings()
    {
        // Clear existing plots and buildings
        foreach (var child in _plotsRoot.GetChildren())
            child.QueueFree();
        foreach (var child in _buildingsRoot.GetChildren())
            child.QueueFree();

        // Both roots are cleared before this check, so a missing capital record leaves no plots or
        // buildings.
        if (_capitalData == null) return;

        var allPlots = CapitalRules.GenerateCapitalPlots(_seed);
        // Plots whose index is below this count are unlocked, e.g. a count of 8 unlocks indices 0
        // to 7.
        int unlockedCount = CapitalRules.GetUnlockedPlotCount(_capitalData.CastleLevel);

        // Only placed buildings (PlotIndex of 0 or more) that are built or under construction
        // claim a plot; a level 0 record with no active project leaves its plot drawn as empty.
        // ToDictionary throws if two such records share a PlotIndex.
        var plotMap = _capitalData.Buildings
            .Where(b => b.PlotIndex >= 0 && (b.Level > 0 || b.ActiveProject != null))
            .ToDictionary(b => b.PlotIndex, b => b);

        foreach (var plot in allPlots)
        {
            int idx = plot.PlotIndex;
            float px = plot.LocalX;
            float py = plot.LocalY;

            // get terrain height
            float groundH = _parentCityTerrain != null ? _parentCityTerrain.GetHeightAt(px, py) : 0f;
            // Heights come from the parent city terrain, not GetCapitalHeightAt, and negative
            // values are raised to 0.
            if (groundH < 0f) groundH = 0f; // keep plots slightly above water/ground

            // A missing index leaves b null, which selects the empty-plot marker.
            plotMap.TryGetValue(idx, out var b);
            bool isUnlocked = idx < unlockedCount;

            // Locking only affects markers; a building record is drawn whatever its plot's lock
            // state.
            if (b == null)
            {
                // Empty literal 3D plot marker
                var marker = Create3DPlotMarker(plot, groundH, isUnlocked);
                _plotsRoot.AddChild(marker);
            }
            else
            {
                // Physical 3D Building Model
                var buildingNode = Create3DBuilding(b, plot, groundH);
                _buildingsRoot.AddChild(buildingNode);
            }
        }
    }

    /// <summary>
    /// Builds an empty-plot node: a flat outline frame, four corner stakes, a billboard label and a
    /// clickable box, all relative to the plot centre with map y negated. The central plaza ring
    /// gets a 150-unit square, all other rings 68.
    /// </summary>
    private Node3D Create3DPlotMarker(CapitalPlotDefinition plot, float groundH, bool isUnlocked)
    {
        var root = new Node3D
        {
            Name = $"Plot_{plot.PlotIndex}",
            Position = new Vector3(plot.LocalX, -plot.LocalY, groundH + 0.6f) // Floating slightly above ground
        };

        float w = (plot.Ring == CapitalPlotRing.CentralPlaza) ? 150f : 68f;
        float h = (plot.Ring == CapitalPlotRing.CentralPlaza) ? 150f : 68f;
        float hw = w * 0.5f;
        float hh = h * 0.5f;

        // Create corner marker indicators
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Unlocked plots use a gold outline, locked ones a fainter grey at alpha 0.6; the border
        // material's alpha transparency is what lets these alphas show.
        Color col = isUnlocked ? new Color(0.95f, 0.88f, 0.48f, 0.9f) : new Color(0.55f, 0.58f, 0.62f, 0.6f);
        // Each strip is 3 units wide along one edge of the square, e.g. for a 68 square the top
        // strip spans y -34 to -31; neighbouring strips overlap at the corners.
        float lineW = 3f;

        // Top Line
        AddPlotQuad(st, -hw, -hh, hw, -hh + lineW, col);
        // Bottom Line
        AddPlotQuad(st, -hw, hh - lineW, hw, hh, col);
        // Left Line
        AddPlotQuad(st, -hw, -hh, -hw + lineW, hh, col);
        // Right Line
        AddPlotQuad(st, hw - lineW, -hh, hw, hh, col);

        st.GenerateNormals();
        var borderMesh = st.Commit();
        // The border sits 0.8 above the root, which is itself 0.6 above ground, so the outline
        // floats 1.4 units up.
        var borderMi = new MeshInstance3D
        {
            Name = "Border",
            Mesh = borderMesh,
            Position = new Vector3(0, 0, 0.8f)
        };
        borderMi.MaterialOverride = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        root.AddChild(borderMi);

        // Corner Pillars / Stakes
        var pillarMesh = new CylinderMesh { TopRadius = 0.8f, BottomRadius = 0.9f, Height = 6f };
        // One cylinder mesh and material are shared by all four stakes; each is turned 90 degrees
        // about X so its axis lies on Z and centred at z 3, half its 6-unit height, so its base
        // meets the marker origin.
        var pillarMat = new StandardMaterial3D { AlbedoColor = new Color(0.42f, 0.30f, 0.18f, 1f), CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        Vector2[] corners = { new Vector2(-hw, -hh), new Vector2(hw, -hh), new Vector2(hw, hh), new Vector2(-hw, hh) };
        for (int i = 0; i < 4; i++)
        {
            var p = new MeshInstance3D { Mesh = pillarMesh, MaterialOverride = pillarMat };
            p.Position = new Vector3(corners[i].X, corners[i].Y, 3f);
            p.RotationDegrees = new Vector3(90, 0, 0);
            root.AddChild(p);
        }

        // Add plot number text label
        int capturedPlotIdx = plot.PlotIndex;
        string ringName = CapitalRules.GetPlotRingDisplayName(plot.Ring);
        // The lock line derives the castle level from the index alone: (index - 6) / 2 + 1 with
        // integer division truncating toward zero, floored at 2, so plot 9 and below show Lv.2,
        // plot 10 shows Lv.3 and plot 12 shows Lv.4.
        var label = new Label3D
        {
            Name = "PlotLabel",
            Text = isUnlocked ? $"Plot #{plot.PlotIndex}\n{ringName}\n[Click to Build]" : $"Plot #{plot.PlotIndex}\n🔒 Castle Lv.{Math.Max(2, (plot.PlotIndex - 6) / 2 + 1)}",
            FontSize = 16,
            OutlineSize = 5,
            Modulate = isUnlocked ? new Color(1f, 0.92f, 0.55f, 1f) : new Color(0.7f, 0.72f, 0.76f, 1f),
            Position = new Vector3(0, 0, 18f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled
        };
        root.AddChild(label);

        // Click Input Area
        var area = new Area3D { Name = "ClickArea" };
        // The pick box matches the marker square and is 30 tall, centred on the marker origin, so
        // it reaches 15 above and below it.
        var col1 = new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(w, h, 30f) }
        };
        area.AddChild(col1);
        // isUnlocked and capturedPlotIdx are captured when the marker is built, so a lock change
        // only takes effect after plots are rebuilt; only a left-button press counts, not its
        // release, and locked plots ignore clicks.
        area.InputEvent += (camera, ev, eventPosition, normal, shapeIdx) =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                if (isUnlocked) OnEmptyPlotClicked?.Invoke(capturedPlotIdx);
            }
        };
        root.AddChild(area);

        return root;
    }

    /// <summary>
    /// Emits one flat axis-aligned rectangle at z 0 as two triangles sharing the v00 to v11
    /// diagonal, every vertex carrying the same colour.
    /// </summary>
    private static void AddPlotQuad(SurfaceTool st, float minX, float minY, float maxX, float maxY, Color col)
    {
        var v00 = new Vector3(minX, minY, 0f);
        var v10 = new Vector3(maxX, minY, 0f);
        var v11 = new Vector3(maxX, maxY, 0f);
        var v01 = new Vector3(minX, maxY, 0f);

        st.SetColor(col);
        st.AddVertex(v00);
        st.SetColor(col);
        st.AddVertex(v10);
        st.SetColor(col);
        st.AddVertex(v11);

        st.SetColor(col);
        st.AddVertex(v00);
        st.SetColor(col);
        st.AddVertex(v11);
        st.SetColor(col);
        st.AddVertex(v01);
    }

    /// <summary>
    /// Builds a building node at the plot centre: an optional billboard sprite, a procedural block
    /// model that is always added, an emblem banner for castle and walls, scaffolding plus an
    /// overhead bar while a project is active, a name label and a click box. Sizes key off three
    /// footprints: 180 for the castle, 120 on the central plaza and 68 elsewhere.
    /// </summary>
    private Node3D Create3DBuilding(CapitalBuildingStateDto b, CapitalPlotDefinition plot, float groundH)
    {
        var root = new Node3D
        {
            Name = $"Building_{b.BuildingId}_{plot.PlotIndex}",
            Position = new Vector3(plot.LocalX, -plot.LocalY, groundH + 0.5f)
        };

        // Without capital data the tier falls back to Timber, which GetCastleTierForCapital turns
        // into a level-based castle art tier.
        var vTier = _capitalData?.VisualTier ?? CapitalVisualTier.Timber;
        bool isUnderConstruction = b.ActiveProject != null;
        bool isCastle = b.BuildingId == CapitalBuildingId.CapitalCastle;

        // Footprint and height scale
        float footprintW = isCastle ? 180f : (plot.Ring == CapitalPlotRing.CentralPlaza ? 120f : 68f);
        float footprintH = isCastle ? 180f : (plot.Ring == CapitalPlotRing.CentralPlaza ? 120f : 68f);

        // Attempt to load 2D Godot sprite as a billboard to broaden 3D fidelity
        string t2dSpritePath = b.BuildingId switch
        {
            CapitalBuildingId.CapitalCastle => $"res://assets/buildings/castle_tier_{CapitalTerrain3D.GetCastleTierForCapital(vTier, b.Level)}.png",
            CapitalBuildingId.Barracks => "res://assets/buildings/building_barracks.png",
            CapitalBuildingId.Farmstead => "res://assets/buildings/building_farm.png",
            CapitalBuildingId.LumberYard => "res://assets/buildings/building_lumber_mill.png",
            CapitalBuildingId.Quarry => "res://assets/buildings/building_quarry.png",
            CapitalBuildingId.IronMine => "res://assets/buildings/building_iron_mine.png",
            CapitalBuildingId.ArchiveOfStars => "res://assets/buildings/building_academy.png",
            CapitalBuildingId.CapitalWalls => "res://assets/buildings/wall_post_1.png",
            _ => null
        };

        // Building ids outside the switch get a null path and show only the procedural model.
        bool has2dSprite = false;
        if (t2dSpritePath != null)
        {
            // A null texture also skips the sprite, and has2dSprite then stays false so the label
            // sits lower.
            var sprite2dTexture = ArtTextureResolver.Load(t2dSpritePath, ArtUsage.Sprite);
            if (sprite2dTexture != null)
            {
                has2dSprite = true;
                // Use a scaled size relative to footprint
                float targetSize = isCastle ? 250f : 125f;
                var texSize = sprite2dTexture.GetSize();
                float maxDim = Mathf.Max(texSize.X, texSize.Y);
                // With PixelSize 1 the texture's longest side spans targetSize × 1.35 units: a
                // 512-pixel sprite on an ordinary building gets scale 125 / 512 × 1.35 ≈ 0.33,
                // about 169 units across.
                float scale = (targetSize / maxDim) * 1.35f;

                // The sprite centre is raised 0.42 of targetSize, 52.5 units for ordinary
                // buildings and 105 for the castle.
                var sprite3d = new Sprite3D
                {
                    Name = "BuildingSprite3D",
                    Texture = sprite2dTexture,
                    Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                    Transparent = true,
                    DoubleSided = true,
                    PixelSize = 1.0f,
                    Scale = new Vector3(scale, scale, scale),
                    Position = new Vector3(0, 0, targetSize * 0.42f)
                };
                root.AddChild(sprite3d);
            }
        }

        // Procedural 3D block model scales
        float modelW = isCastle ? 130f : footprintW * 0.8f;
        // Castle blocks use a fixed 130 span; others take 80% of the footprint, 96 on the plaza
        // and 54.4 elsewhere.
        float modelH = isCastle ? 130f : footprintH * 0.8f;

        // Build a 3D box / prism mesh representing the external building model
        var mesh = BuildProceduralBuildingMesh(b.BuildingId, vTier, modelW, modelH);
        // A new material is created per building; tier colours live in the mesh's vertex colours,
        // and the material adds the tier's roughness and metallic finish.
        var mat = GetBuildingMaterial(vTier, b.BuildingId);
        var mi = new MeshInstance3D
        {
            Name = "BuildingMesh",
            Mesh = mesh,
            MaterialOverride = mat,
            Position = new Vector3(0, 0, 0)
        };
        root.AddChild(mi);

        // 3D alliance emblem/capital banner on Castle and major structures
        if (isCastle)
        {
            var banner = CreateAllianceEmblemBanner(isCastle: true);
            banner.Position = new Vector3(75f, -75f, 5f); // Left of gate/door
            root.AddChild(banner);
        }
        else if (b.BuildingId == CapitalBuildingId.CapitalWalls)
        {
            var banner = CreateAllianceEmblemBanner(isCastle: false);
            banner.Position = new Vector3(0, -(footprintH * 0.42f), 20f); // Front face of structure
            root.AddChild(banner);
        }

        // Construction Scaffolding & Progress Bar
        if (isUnderConstruction)
        {
            // Scaffolding spans 95% of the footprint, wider than the 80% block model, and stands
            // 75 tall on the castle or 42 elsewhere.
            var scaffolding = CreateScaffoldingMesh(footprintW * 0.95f, footprintH * 0.95f, isCastle ? 75f : 42f);
            root.AddChild(scaffolding);

            // The bar floats at 165 over the castle and 65 elsewhere.
            var progressBar = Create3DOverheadProgressBar(b);
            progressBar.Position = new Vector3(0, 0, isCastle ? 165f : 65f);
            root.AddChild(progressBar);
        }

        // Add 3D Name / Status Label floating above the roof
        float labelHeight = isCastle ? 160f : (has2dSprite ? 100f : 55f);
        // Label height is 160 on the castle, 100 over a sprite and 55 otherwise, plus 25 during
        // construction, e.g. 80 for a plain building so it clears its bar at 65.
        var label = new Label3D
        {
            Name = "BuildingLabel",
            Text = $"{b.DisplayName} (Lv.{b.Level})" + (isUnderConstruction ? " 🔨" : ""),
            FontSize = isCastle ? 20 : 15,
            OutlineSize = 6,
            Modulate = isUnderConstruction ? new Color(1.0f, 0.85f, 0.35f, 1f) : Colors.White,
            Position = new Vector3(0, 0, labelHeight + (isUnderConstruction ? 25f : 0f)),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled
        };
        root.AddChild(label);

        // Interaction click area (proportional to footprint)
        float areaW = isCastle ? 240f : footprintW;
        // The castle box is 240 square and 140 tall centred at z 60, covering -10 to 130; others
        // are footprint-square, 60 tall and centred at z 24, covering -6 to 54.
        var area = new Area3D { Name = "ClickArea" };
        var col1 = new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(areaW, areaW, isCastle ? 140f : 60f) },
            Position = new Vector3(0, 0, isCastle ? 60f : 24f)
        };
        area.AddChild(col1);
        // The handler captures this record b, so it reports the building data as of the last
        // rebuild.
        area.InputEvent += (camera, ev, eventPosition, normal, shapeIdx) =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                OnBuildingPlotClicked?.Invoke(b, plot.PlotIndex);
            }
        };
        root.AddChild(area);

        return root;
    }

    /// <summary>
    /// Named visual tiers fix the castle art tier. Any other tier, including Timber, uses the
    /// castle level clamped to 1..5, matching the castle_tier_1..5 file names.
    /// </summary>
    private static int GetCastleTierForCapital(CapitalVisualTier vTier, int level)
    {
        // Examples: Timber at castle level 0 gives tier 1 and at level 9 gives 5, while Stone
        // gives 2 at any level.
        return vTier switch
        {
            CapitalVisualTier.Dawnspire => 5,
            CapitalVisualTier.Starstone => 4,
            CapitalVisualTier.Fortress => 3,
            CapitalVisualTier.Stone => 2,
            _ => Math.Clamp(level, 1, 5)
        };
    }

    /// <summary>
    /// Create a 3D banner/flag on a pole with the ALLIANCE EMBLEM texture baked in.
    /// </summary>
    private Node3D CreateAllianceEmblemBanner(bool isCastle = false)
    {
        // Builds a pole standing along Z from the root origin with an emblem quad beside it;
        // castle banners use a 48 pole and a 36 by 28 quad, others a 28 pole and a 24 by 20 quad.
        var root = new Node3D { Name = "AllianceBanner3D" };

        float poleHeight = isCastle ? 48f : 28f;

        // Pole mesh
        var poleMesh = new CylinderMesh
        {
            TopRadius = isCastle ? 0.9f : 0.6f,
            BottomRadius = isCastle ? 1.3f : 0.8f,
            Height = poleHeight
        };
        var poleMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.35f, 0.25f, 0.15f, 1f),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        var poleMi = new MeshInstance3D { Mesh = poleMesh, MaterialOverride = poleMat };
        // The cylinder is Y-up, so a 90 degree X rotation lays its axis on Z, and raising it by
        // half its height puts the base at the origin.
        poleMi.RotationDegrees = new Vector3(90, 0, 0);
        poleMi.Position = new Vector3(0, 0, poleHeight * 0.5f);
        root.AddChild(poleMi);

        // Banner plane with ALLIANCE EMBLEM texture
        var emblemTex = EmblemTextureCache.GetOrRender(null, _capitalData?.EmblemJson, 128);
        Vector2 bannerSize = isCastle ? new Vector2(36f, 28f) : new Vector2(24f, 20f);
        var bannerMesh = new QuadMesh { Size = bannerSize };
        var bannerMat = new StandardMaterial3D
        {
            AlbedoTexture = emblemTex,
            AlbedoColor = Colors.White,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha
        };
        // The quad centre sits half its width out in X, so one edge lies on the pole axis, and its
        // top edge is level with the pole top: centre height 48 - 14 = 34 for the castle.
        var bannerMi = new MeshInstance3D { Mesh = bannerMesh, MaterialOverride = bannerMat };
        // Position banner right next to the pole, hanging down from the top of the pole!
        bannerMi.Position = new Vector3(
            bannerSize.X * 0.5f,
            0f,
            poleHeight - bannerSize.Y * 0.5f
        );
        root.AddChild(bannerMi);

        return root;
    }

    /// <summary>
    /// Build a network of log structures indicating active construction scaffolding.
    /// </summary>
    private Node3D CreateScaffoldingMesh(float w, float h, float heightZ)
    {
        // All beams share one colour and go into a single SurfaceTool mesh under one
        // MeshInstance3D.
        var root = new Node3D { Name = "ScaffoldingMesh" };

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        var logCol = new Color(0.68f, 0.52f, 0.32f, 1f); // Rustic log/wood
        // Vertical corner beams
        var hw = w * 0.5f;
        var hh = h * 0.5f;
        Vector2[] corners = { new Vector2(-hw, -hh), new Vector2(hw, -hh), new Vector2(hw, hh), new Vector2(-hw, hh) };

        for (int i = 0; i < 4; i++)
        {
            // Corner posts are 2.4 square, centred on the corners and running from 0 to heightZ.
            AddBoxMesh(st, corners[i].X - 1.2f, corners[i].X + 1.2f, corners[i].Y - 1.2f, corners[i].Y + 1.2f, 0f, heightZ, logCol);
        }

        // Horizontal ladder crossbeams
        float zStep = heightZ * 0.33f;
        // Steps of 0.33 × heightZ give exactly three beam levels, at 0.33, 0.66 and 0.99 of the
        // height (13.86, 27.72 and 41.58 for 42); a fourth would reach 1.32 and fail the loop
        // test. Each level adds four 1.6-thick beams around the perimeter.
        for (float z = zStep; z <= heightZ; z += zStep)
        {
            // Parallel horizontal joists
            AddBoxMesh(st, -hw, hw, -hh - 0.8f, -hh + 0.8f, z - 0.8f, z + 0.8f, logCol);
            AddBoxMesh(st, -hw, hw, hh - 0.8f, hh + 0.8f, z - 0.8f, z + 0.8f, logCol);
            
            // Perpendicular joists
            AddBoxMesh(st, -hw - 0.8f, -hw + 0.8f, -hh, hh, z - 0.8f, z + 0.8f, logCol);
            AddBoxMesh(st, hw - 0.8f, hw + 0.8f, -hh, hh, z - 0.8f, z + 0.8f, logCol);
        }

        st.GenerateNormals();
        var mi = new MeshInstance3D
        {
            Mesh = st.Commit(),
            MaterialOverride = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Roughness = 0.9f
            }
        };
        root.AddChild(mi);

        return root;
    }

    /// <summary>
    /// Construct a vivid 3D progress bar floating above a structure under construction.
    /// </summary>
    private Node3D Create3DOverheadProgressBar(CapitalBuildingStateDto b)
    {
        // Returns a dark 32 × 4 × 4 box with a smaller 28 × 3 × 3 green box inside it, nudged 0.5
        // along Z.
        var root = new Node3D { Name = "ProgressBar3D" };

        var barBgMesh = new BoxMesh { Size = new Vector3(32f, 4f, 4f) };
        var barBgMat = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.12f, 0.14f, 1f) };
        var barBgMi = new MeshInstance3D { Mesh = barBgMesh, MaterialOverride = barBgMat };
        root.AddChild(barBgMi);

        var fillMesh = new BoxMesh { Size = new Vector3(28f, 3f, 3f) };
        var fillMat = new StandardMaterial3D { AlbedoColor = new Color(0.28f, 0.85f, 0.42f, 1f) };
        var fillMi = new MeshInstance3D { Name = "FillBar", Mesh = fillMesh, MaterialOverride = fillMat };
        fillMi.Position = new Vector3(0, 0, 0.5f);
        root.AddChild(fillMi);

        return root;
    }

    /// <summary>
    /// Build procedural tiered prisms with tier-based colors.
    /// </summary>
    private Mesh BuildProceduralBuildingMesh(CapitalBuildingId id, CapitalVisualTier tier, float w, float h)
    {
        // Builds one vertex-coloured mesh per call from boxes and gable roofs scaled by the half
        // extents hw and hh; tier picks the wall and roof colours, and any tier not listed, such
        // as Timber, falls to wood tones.
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        float hw = w * 0.5f;
        float hh = h * 0.5f;

        // Base pillar colors by tier
        Color pillarCol = tier switch
        {
            CapitalVisualTier.Stone => new Color(0.68f, 0.70f, 0.72f, 1f),     // Dressed stone beam
            CapitalVisualTier.Fortress => new Color(0.48f, 0.52f, 0.58f, 1f),        // Gray-steel fort
            CapitalVisualTier.Starstone => new Color(0.40f, 0.48f, 0.68f, 1f),       // Army blue steel
            CapitalVisualTier.Dawnspire => new Color(0.92f, 0.85f, 0.65f, 1f), // Golden gilded
            _ => new Color(0.55f, 0.42f, 0.28f, 1f)                             // Wood/timber
        };

        Color roofCol = tier switch
        {
            CapitalVisualTier.Stone => new Color(0.45f, 0.28f, 0.24f, 1f),     // Terracotta tiles
            CapitalVisualTier.Fortress => new Color(0.32f, 0.38f, 0.46f, 1f),        // Slate
            CapitalVisualTier.Starstone => new Color(0.25f, 0.35f, 0.62f, 1f),       // Royal blue
            CapitalVisualTier.Dawnspire => new Color(0.95f, 0.78f, 0.32f, 1f), // Polished gold
            _ => new Color(0.42f, 0.26f, 0.16f, 1f)
        };

        if (id == CapitalBuildingId.CapitalCastle)
        {
            // Central high castle keep + 4 corner towers
            AddBoxMesh(st, -hw * 0.7f, hw * 0.7f, -hh * 0.7f, hh * 0.7f, 0f, 40f, pillarCol);
            AddPrismRoofMesh(st, -hw * 0.75f, hw * 0.75f, -hh * 0.75f, hh * 0.75f, 40f, 62f, roofCol);

            // Tower half-size is 0.28 of the half extents and each centre is inset by that much,
            // so towers sit flush with the outer edge: for w 130, hw is 65, tHW 18.2, centres at
            // ±46.8 and spans 28.6 to 65.
            float tHW = hw * 0.28f;
            float tHH = hh * 0.28f;
            Vector2[] corners = { new Vector2(-hw + tHW, -hh + tHH), new Vector2(hw - tHW, -hh + tHH), new Vector2(hw - tHW, hh - tHH), new Vector2(-hw + tHW, hh - tHH) };
            for (int i = 0; i < 4; i++)
            {
                AddBoxMesh(st, corners[i].X - tHW, corners[i].X + tHW, corners[i].Y - tHH, corners[i].Y + tHH, 0f, 52f, pillarCol);
                // Tower roofs overhang by 10% and rise from 52 to 68, above the keep roof's peak
                // at 62.
                AddPrismRoofMesh(st, corners[i].X - tHW * 1.1f, corners[i].X + tHW * 1.1f, corners[i].Y - tHH * 1.1f, corners[i].Y + tHH * 1.1f, 52f, 68f, roofCol);
            }
        }
        else if (id == CapitalBuildingId.CapitalWalls)
        {
            // Crenellated defensive fort wall
            AddBoxMesh(st, -hw * 0.4f, hw * 0.4f, -hh * 0.4f, hh * 0.4f, 0f, 48f, pillarCol);
            AddPrismRoofMesh(st, -hw * 0.5f, hw * 0.5f, -hh * 0.5f, hh * 0.5f, 48f, 64f, roofCol);
        }
        else if (id == CapitalBuildingId.Farmstead)
        {
            // Stacked silo columns / low storehouse barn
            AddBoxMesh(st, -hw * 0.8f, hw * 0.3f, -hh * 0.6f, hh * 0.6f, 0f, 22f, pillarCol);
            // The barn is offset toward -X, from -0.8 to 0.3 of hw, and its red roof colour
            // ignores the tier.
            AddPrismRoofMesh(st, -hw * 0.85f, hw * 0.35f, -hh * 0.65f, hh * 0.65f, 22f, 36f, new Color(0.68f, 0.25f, 0.2f, 1f));
            // A separate silo at 0.4 to 0.8 of hw stands 32 tall, above the 22-unit barn walls, in
            // a 10% lightened wall colour.
            AddBoxMesh(st, hw * 0.4f, hw * 0.8f, -hh * 0.3f, hh * 0.3f, 0f, 32f, pillarCol.Lightened(0.1f));
        }
        else
        {
            // Generic work platform / barracks house
            AddBoxMesh(st, -hw * 0.75f, hw * 0.75f, -hh * 0.75f, hh * 0.75f, 0f, 24f, pillarCol);
            AddPrismRoofMesh(st, -hw * 0.8f, hw * 0.8f, -hh * 0.8f, hh * 0.8f, 24f, 38f, roofCol);
        }

        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Adds a closed axis-aligned box as six quads; each vNNN name gives the min (0) or max (1)
    /// choice for x, y and z in that order.
    /// </summary>
    private static void AddBoxMesh(SurfaceTool st, float minX, float maxX, float minY, float maxY, float minZ, float maxZ, Color col)
    {
        var v000 = new Vector3(minX, minY, minZ);
        var v100 = new Vector3(maxX, minY, minZ);
        var v110 = new Vector3(maxX, maxY, minZ);
        var v010 = new Vector3(minX, maxY, minZ);

        var v001 = new Vector3(minX, minY, maxZ);
        var v101 = new Vector3(maxX, minY, maxZ);
        var v111 = new Vector3(maxX, maxY, maxZ);
        var v011 = new Vector3(minX, maxY, maxZ);

        // Top
        AddQuadCol(st, v001, v101, v111, v011, col);
        // Bottom
        AddQuadCol(st, v010, v110, v100, v000, col);
        // Front
        AddQuadCol(st, v000, v100, v101, v001, col);
        // Back
        AddQuadCol(st, v110, v010, v011, v111, col);
        // Left
        AddQuadCol(st, v010, v000, v001, v011, col);
        // Right
        AddQuadCol(st, v100, v110, v111, v101, col);
    }

    /// <summary>
    /// Adds a gable roof with its ridge along X at mid-Y: two sloped quads from the base edges to
    /// the ridge plus triangles closing the minX and maxX ends; no underside is emitted.
    /// </summary>
    private static void AddPrismRoofMesh(SurfaceTool st, float minX, float maxX, float minY, float maxY, float baseZ, float peakZ, Color col)
    {
        // Two slanted faces + two gable triangles
        var v00 = new Vector3(minX, minY, baseZ);
        var v10 = new Vector3(maxX, minY, baseZ);
        var v11 = new Vector3(maxX, maxY, baseZ);
        var v01 = new Vector3(minX, maxY, baseZ);

        var f0 = new Vector3(minX, (minY + maxY) * 0.5f, peakZ);
        var f1 = new Vector3(maxX, (minY + maxY) * 0.5f, peakZ);

        // Front slanted face (minY side)
        AddQuadCol(st, v00, v10, f1, f0, col);
        // Back slanted face (maxY side)
        AddQuadCol(st, f0, f1, v11, v01, col);

        // Left gable triangle
        st.SetColor(col);
        st.AddVertex(v01);
        st.SetColor(col);
        st.AddVertex(v00);
        st.SetColor(col);
        st.AddVertex(f0);

        // Right gable triangle
        st.SetColor(col);
        st.AddVertex(v10);
        st.SetColor(col);
        st.AddVertex(v11);
        st.SetColor(col);
        st.AddVertex(f1);
    }

    /// <summary>
    /// Splits a quad into (v0, v1, v2) and (v0, v2, v3), so the four points must be given in order
    /// around the perimeter, and winding follows that order.
    /// </summary>
    private static void AddQuadCol(SurfaceTool st, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Color col)
    {
        st.SetColor(col);
        st.AddVertex(v0);
        st.SetColor(col);
        st.AddVertex(v1);
        st.SetColor(col);
        st.AddVertex(v2);

        st.SetColor(col);
        st.AddVertex(v0);
        st.SetColor(col);
        st.AddVertex(v2);
        st.SetColor(col);
        st.AddVertex(v3);
    }

    /// <summary>
    /// Returns a fresh material per call: Starstone gets roughness 0.45 and metallic 0.35,
    /// Dawnspire 0.35 and 0.5, Fortress 0.65 roughness, and unlisted tiers 0.85 roughness, with
    /// 0.05 metallic for every tier but Starstone and Dawnspire.
    /// </summary>
    private Material GetBuildingMaterial(CapitalVisualTier tier, CapitalBuildingId id)
    {
        var mat = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };

        mat.Roughness = tier switch
        {
            CapitalVisualTier.Starstone => 0.45f,
            CapitalVisualTier.Dawnspire => 0.35f,
            CapitalVisualTier.Fortress => 0.65f,
            _ => 0.85f
        };
        mat.Metallic = tier switch
        {
            CapitalVisualTier.Starstone => 0.35f,
            CapitalVisualTier.Dawnspire => 0.5f,
            _ => 0.05f
        };

        return mat;
    }
}
