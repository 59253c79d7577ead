/*
 * Shows a translucent preview of a territory structure that follows the cursor on a grid and turns
 * green or red according to PlacementValidator. Setup stores the alliance context and builds the
 * parts: three tinted materials, a footprint square with a border, a model chosen by target type,
 * and a floating label. It then places and validates the ghost once. Each UpdatePosition call
 * snaps and clamps the coordinates and lifts the ghost to the terrain height. It reruns
 * validation, with obstacles rebuilt from the cached world nodes, only when the snapped cell
 * changes or validation is forced. Validation only sets a target colour and label text, and
 * _Process eases the shared materials toward that colour each frame and bobs the model.
 */
using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Placement;

/// <summary>
/// Ghost 3D de pré-visualização para o posicionamento dos Territórios:
/// materiais, silhueta da arquitetura, footprint, validação dinâmica e labels.
/// </summary>
public partial class PlacementGhost3D : Node3D
{
    /// <summary>
    /// _currentColor is what is drawn and _targetColor is what the last validation asked for;
    /// _Process moves the first toward the second every frame. Both start at the valid green.
    /// </summary>
    private Color _currentColor = new(0.25f, 1.0f, 0.45f, 1.0f);
    private Color _targetColor = new(0.25f, 1.0f, 0.45f, 1.0f);

    /// <summary>
    /// Each material is created once and shared by every mesh that uses it, so recolouring these
    /// three objects in _Process recolours the whole ghost. They are null until Setup runs, which
    /// is why _Process checks them.
    /// </summary>
    private StandardMaterial3D _ghostMat = null!;
    private StandardMaterial3D _decalMat = null!;
    private StandardMaterial3D _borderMat = null!;
    private MeshInstance3D _decalPlane = null!;
    private MeshInstance3D _borderOutline = null!;
    private Node3D _modelRoot = null!;
    private Label3D _floatingLabel = null!;

    public PlacementTargetType TargetType { get; private set; }
    public int SnappedX { get; private set; }
    public int SnappedY { get; private set; }

    /// <summary>
    /// Alliance context kept from Setup and passed unchanged into every validation context. The two
    /// zone sets keep the caller's instances, so later changes the caller makes to them are seen by
    /// the next validation.
    /// </summary>
    private int _allianceId;
    private int _rankId;
    private int _allianceLevel;
    private long _allianceFunds;
    private HashSet<int> _ownedZones = new();
    private HashSet<int> _corruptedZones = new();
    private bool _hasActiveWar;
    private bool _hasExistingCapital;
    private bool _isRelocating;
    private int? _ignoreNodeId;

    private PlacementValidationResult? _lastResult;
    private float _animTime;
    /// <summary>
    /// After clamping no snapped value can be int.MinValue (the smallest is 700), so the first
    /// UpdatePosition always validates even without forceValidate.
    /// </summary>
    private int _lastSnappedX = int.MinValue;
    private int _lastSnappedY = int.MinValue;

    /// <summary>
    /// Meant to be called once after the node is created. Until then the parts do not exist and
    /// IsValid stays false.
    /// </summary>
    public void Setup(
        PlacementTargetType targetType,
        int initialX,
        int initialY,
        int allianceId,
        int rankId,
        int allianceLevel,
        long allianceFunds,
        HashSet<int> ownedZones,
        HashSet<int> corruptedZones,
        bool hasActiveWar,
        bool hasExistingCapital,
        bool isRelocating,
        int? ignoreNodeId = null)
    {
        TargetType = targetType;
        _allianceId = allianceId;
        _rankId = rankId;
        _allianceLevel = allianceLevel;
        _allianceFunds = allianceFunds;
        // Null sets are replaced with empty ones so the validation context never receives null.
        _ownedZones = ownedZones ?? new HashSet<int>();
        _corruptedZones = corruptedZones ?? new HashSet<int>();
        _hasActiveWar = hasActiveWar;
        _hasExistingCapital = hasExistingCapital;
        _isRelocating = isRelocating;
        _ignoreNodeId = ignoreNodeId;

        // Order matters: the decal and model take these materials as MaterialOverride, so
        // BuildMaterials must run first. The label must exist before the first validation writes
        // its text.
        BuildMaterials();
        BuildFootprintDecal();
        Build3DModel();
        BuildFloatingLabel();

        // forceValidate makes this first call validate regardless of the cached cell.
        UpdatePosition(initialX, initialY, forceValidate: true);
    }

    private void BuildMaterials()
    {
        // The materials differ in emission strength and RenderPriority. Among transparent objects
        // the decal (0) draws first, then the model (1), then the border (2), so the outline stays
        // on top. Culling is disabled so faces show from both sides, which matters for the
        // open-ended columns and cones.
        _ghostMat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.25f, 1.0f, 0.45f, 0.65f),
            EmissionEnabled = true,
            Emission = new Color(0.25f, 1.0f, 0.45f, 1.0f),
            EmissionEnergyMultiplier = 1.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            RenderPriority = 1
        };

        _decalMat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.25f, 1.0f, 0.45f, 0.35f),
            EmissionEnabled = true,
            Emission = new Color(0.25f, 1.0f, 0.45f, 1.0f),
            EmissionEnergyMultiplier = 0.9f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            RenderPriority = 0
        };

        _borderMat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.35f, 1.0f, 0.55f, 0.95f),
            EmissionEnabled = true,
            Emission = new Color(0.35f, 1.0f, 0.55f, 1.0f),
            EmissionEnergyMultiplier = 1.5f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            RenderPriority = 2
        };
    }

    private void BuildFootprintDecal()
    {
        // The capital covers 3x3 tiles and every other type one tile. With the 70-unit tile, the
        // capital square is 210 wide (half 105) and the others 70 (half 35).
        float size = TargetType == PlacementTargetType.AllianceCapital ? 3 * PlacementValidator.TileSizeWorld : PlacementValidator.TileSizeWorld;
        float half = size * 0.5f;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetNormal(new Vector3(0, 0, 1));

        // The square lies in the XY plane facing +Z, which is up for every mesh here, at z 1.2 so
        // it sits just above the ghost's terrain-height origin.
        Vector3 v0 = new Vector3(-half, -half, 1.2f);
        Vector3 v1 = new Vector3(half, -half, 1.2f);
        Vector3 v2 = new Vector3(half, half, 1.2f);
        Vector3 v3 = new Vector3(-half, half, 1.2f);

        // Two triangles, v0-v1-v2 and v0-v2-v3, with UVs spanning 0 to 1 across the square.
        st.SetUV(new Vector2(0, 0));
        st.AddVertex(v0);
        st.SetUV(new Vector2(1, 0));
        st.AddVertex(v1);
        st.SetUV(new Vector2(1, 1));
        st.AddVertex(v2);
        st.SetUV(new Vector2(0, 0));
        st.AddVertex(v0);
        st.SetUV(new Vector2(1, 1));
        st.AddVertex(v2);
        st.SetUV(new Vector2(0, 1));
        st.AddVertex(v3);

        var mesh = st.Commit();
        _decalPlane = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = _decalMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_decalPlane);

        var stBorder = new SurfaceTool();
        stBorder.Begin(Mesh.PrimitiveType.Triangles);
        stBorder.SetNormal(new Vector3(0, 0, 1));

        // Each strip lies inside the square's edge, so the outline never reaches past the
        // footprint; the corners are covered by two overlapping strips.
        float lineWidth = 3.5f;

        // The border sits at z 1.5, above the decal at 1.2, so the two surfaces never share a
        // depth. The strips are the min-Y edge, the max-Y edge, the min-X edge and then the max-X
        // edge.
        AddQuad(stBorder, new Vector3(-half, -half, 1.5f), new Vector3(half, -half, 1.5f), new Vector3(half, -half + lineWidth, 1.5f), new Vector3(-half, -half + lineWidth, 1.5f));
        AddQuad(stBorder, new Vector3(-half, half - lineWidth, 1.5f), new Vector3(half, half - lineWidth, 1.5f), new Vector3(half, half, 1.5f), new Vector3(-half, half, 1.5f));
        AddQuad(stBorder, new Vector3(-half, -half, 1.5f), new Vector3(-half + lineWidth, -half, 1.5f), new Vector3(-half + lineWidth, half, 1.5f), new Vector3(-half, half, 1.5f));
        AddQuad(stBorder, new Vector3(half - lineWidth, -half, 1.5f), new Vector3(half, -half, 1.5f), new Vector3(half, half, 1.5f), new Vector3(half - lineWidth, half, 1.5f));

        var borderMesh = stBorder.Commit();
        _borderOutline = new MeshInstance3D
        {
            Mesh = borderMesh,
            MaterialOverride = _borderMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_borderOutline);
    }

    /// <summary>
    /// Splits a quad into triangles v0-v1-v2 and v0-v2-v3 along the v0-v2 diagonal. The four
    /// vertices must follow each other around the quad's perimeter, or the two triangles cross.
    /// </summary>
    private static void AddQuad(SurfaceTool st, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3)
    {
        st.AddVertex(v0);
        st.AddVertex(v1);
        st.AddVertex(v2);

        st.AddVertex(v0);
        st.AddVertex(v2);
        st.AddVertex(v3);
    }

    /// <summary>
    /// The model hangs under its own root so _Process can bob it without moving the footprint or
    /// label. Any target type other than capital and banner gets the keep shape.
    /// </summary>
    private void Build3DModel()
    {
        _modelRoot = new Node3D { Name = "GhostModelRoot" };
        AddChild(_modelRoot);

        if (TargetType == PlacementTargetType.AllianceCapital)
        {
            BuildTimberCapitalMesh();
        }
        else if (TargetType == PlacementTargetType.AllianceBanner)
        {
            BuildTerritoryBannerMesh();
        }
        else
        {
            BuildCityKeepMesh();
        }
    }

    /// <summary>
    /// The capital is a central hall 80x80 up to z 52 with a gabled roof to 76. Around it stand
    /// four octagonal towers at (±72, ±72) with cones to 85, four walls to z 34 joining them, and a
    /// gatehouse on the -Y wall with its own roof. Every piece starts at z 2, just above the
    /// footprint.
    /// </summary>
    private void BuildTimberCapitalMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        AddBox(st, -40, 40, -40, 40, 2, 52);
        AddPrismRoof(st, -42, 42, -42, 42, 52, 76);

        float[] cxs = { -72, 72, -72, 72 };
        float[] cys = { -72, -72, 72, 72 };
        for (int i = 0; i < 4; i++)
        {
            AddOctagonColumn(st, cxs[i], cys[i], 14, 2, 65);
            AddConicalRoof(st, cxs[i], cys[i], 18, 65, 85);
        }

        AddBox(st, -54, 54, -76, -64, 2, 34);
        AddBox(st, -54, 54, 64, 76, 2, 34);
        AddBox(st, -76, -64, -54, 54, 2, 34);
        AddBox(st, 64, 76, -54, 54, 2, 34);

        AddBox(st, -18, 18, -84, -66, 2, 44);
        AddPrismRoof(st, -20, 20, -86, -64, 44, 58);

        // None of the helpers set normals, so they are generated here before Commit.
        st.GenerateNormals();
        var mesh = st.Commit();
        var instance = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = _ghostMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _modelRoot.AddChild(instance);
    }

    /// <summary>
    /// The banner is a 28x28 base to z 14, a pole of radius 3.5 up to 85 and a wider cap to 92. Its
    /// flag is a thin slab from x 3.5 to 45 between z 55 and 85, hanging off one side of the pole.
    /// </summary>
    private void BuildTerritoryBannerMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        AddBox(st, -14, 14, -14, 14, 2, 14);
        AddOctagonColumn(st, 0, 0, 3.5f, 14, 85);
        AddOctagonColumn(st, 0, 0, 6, 85, 92);
        AddBox(st, 3.5f, 45, -2, 2, 55, 85);

        st.GenerateNormals();
        var mesh = st.Commit();
        var instance = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = _ghostMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _modelRoot.AddChild(instance);
    }

    /// <summary>
    /// The keep is a 52x52 block to z 42 under a gabled roof to 62, flanked by two towers at x ±34
    /// with cones to 68.
    /// </summary>
    private void BuildCityKeepMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        AddBox(st, -26, 26, -26, 26, 2, 42);
        AddPrismRoof(st, -28, 28, -28, 28, 42, 62);
        AddOctagonColumn(st, -34, 0, 10, 2, 52);
        AddConicalRoof(st, -34, 0, 13, 52, 68);
        AddOctagonColumn(st, 34, 0, 10, 2, 52);
        AddConicalRoof(st, 34, 0, 13, 52, 68);

        st.GenerateNormals();
        var mesh = st.Commit();
        var instance = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = _ghostMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _modelRoot.AddChild(instance);
    }

    /// <summary>
    /// Builds an axis-aligned box from its eight corners; each digit of a vNNN name picks min (0)
    /// or max (1) for X, Y and Z. Faces are added as top, bottom, min-Y, max-Y, min-X and max-X.
    /// </summary>
    private static void AddBox(SurfaceTool st, float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
    {
        var v000 = new Vector3(minX, minY, minZ);
        var v100 = new Vector3(maxX, minY, minZ);
        var v110 = new Vector3(maxX, maxY, minZ);
        var v010 = new Vector3(minX, maxY, minZ);
        var v001 = new Vector3(minX, minY, maxZ);
        var v101 = new Vector3(maxX, minY, maxZ);
        var v111 = new Vector3(maxX, maxY, maxZ);
        var v011 = new Vector3(minX, maxY, maxZ);

        AddQuad(st, v001, v101, v111, v011);
        AddQuad(st, v010, v110, v100, v000);
        AddQuad(st, v000, v100, v101, v001);
        AddQuad(st, v110, v010, v011, v111);
        AddQuad(st, v010, v000, v001, v011);
        AddQuad(st, v100, v110, v111, v101);
    }

    /// <summary>
    /// Gabled roof whose ridge runs along X at the middle Y, at height peakZ. Two sloped quads rise
    /// from the min-Y and max-Y eaves to the ridge, and the two triangles close the min-X and max-X
    /// gable ends. The base is left open.
    /// </summary>
    private static void AddPrismRoof(SurfaceTool st, float minX, float maxX, float minY, float maxY, float baseZ, float peakZ)
    {
        float midY = (minY + maxY) * 0.5f;
        var b00 = new Vector3(minX, minY, baseZ);
        var b10 = new Vector3(maxX, minY, baseZ);
        var b11 = new Vector3(maxX, maxY, baseZ);
        var b01 = new Vector3(minX, maxY, baseZ);
        var ridge0 = new Vector3(minX, midY, peakZ);
        var ridge1 = new Vector3(maxX, midY, peakZ);

        AddQuad(st, b00, b10, ridge1, ridge0);
        AddQuad(st, b11, b01, ridge0, ridge1);
        st.AddVertex(b01);
        st.AddVertex(b00);
        st.AddVertex(ridge0);
        st.AddVertex(b10);
        st.AddVertex(b11);
        st.AddVertex(ridge1);
    }

    /// <summary>
    /// Side faces of an octagonal prism, with corners every 45 degrees starting on the +X axis. Top
    /// and bottom are not capped, so the column is an open tube.
    /// </summary>
    private static void AddOctagonColumn(SurfaceTool st, float cx, float cy, float r, float minZ, float maxZ)
    {
        var vLow = new Vector3[8];
        var vHigh = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            float angle = i * (Mathf.Pi * 0.25f);
            float x = cx + Mathf.Cos(angle) * r;
            float y = cy + Mathf.Sin(angle) * r;
            vLow[i] = new Vector3(x, y, minZ);
            vHigh[i] = new Vector3(x, y, maxZ);
        }

        for (int i = 0; i < 8; i++)
        {
            // Wraps the last side (i = 7) back to corner 0.
            int next = (i + 1) % 8;
            AddQuad(st, vLow[i], vLow[next], vHigh[next], vHigh[i]);
        }
    }

    /// <summary>
    /// Eight triangles run from each base edge up to the tip, and the base is left open.
    /// </summary>
    private static void AddConicalRoof(SurfaceTool st, float cx, float cy, float r, float baseZ, float peakZ)
    {
        var vTip = new Vector3(cx, cy, peakZ);
        var vBase = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            float angle = i * (Mathf.Pi * 0.25f);
            vBase[i] = new Vector3(cx + Mathf.Cos(angle) * r, cy + Mathf.Sin(angle) * r, baseZ);
        }

        for (int i = 0; i < 8; i++)
        {
            int next = (i + 1) % 8;
            st.AddVertex(vBase[i]);
            st.AddVertex(vBase[next]);
            st.AddVertex(vTip);
        }
    }

    /// <summary>
    /// NoDepthTest lets the label show through the model and terrain. Heights 140 and 110 put it
    /// above the tallest part of each shape (towers reach 85, the banner cap 92). The first
    /// validation in Setup replaces the initial text.
    /// </summary>
    private void BuildFloatingLabel()
    {
        _floatingLabel = new Label3D
        {
            Name = "FloatingReasonLabel",
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            DoubleSided = true,
            PixelSize = 0.35f,
            FontSize = 32,
            OutlineSize = 8,
            OutlineModulate = Colors.Black,
            Modulate = new Color(0.25f, 1.0f, 0.45f, 1.0f),
            Text = "✅ Valid 3x3 Site",
            Position = new Vector3(0, 0, TargetType == PlacementTargetType.AllianceCapital ? 140 : 110)
        };
        AddChild(_floatingLabel);
    }

    /// <summary>
    /// Takes map coordinates in which Y grows downward, and can be called every frame. The ghost
    /// moves on every call, but validation reruns only for a new cell or when forceValidate is set.
    /// </summary>
    public void UpdatePosition(float worldX, float worldY, bool forceValidate = false)
    {
        // Grid de 70 unidades
        float gridSize = PlacementValidator.TileSizeWorld;
        // Math.Round rounds halves to even. On a 70 grid, worldX 105 (1.5 tiles) snaps to 140, and
        // 175 (2.5 tiles) also snaps to 140.
        int snappedX = (int)Math.Round(worldX / gridSize) * (int)gridSize;
        int snappedY = (int)Math.Round(worldY / gridSize) * (int)gridSize;

        // Clamping happens after snapping, and the clamped value is snapped down to the grid again
        // because the upper bound is not a multiple of 70, so the result always stays on the grid.
        // The validator therefore never sees a coordinate below 700 or above 47300 on X.
        snappedX = Math.Clamp(snappedX, 700, 47300) / (int)gridSize * (int)gridSize;
        // Y has its own upper bound (26300), and the clamped value is snapped down the same way, so
        // it stays on the grid.
        snappedY = Math.Clamp(snappedY, 700, 26300) / (int)gridSize * (int)gridSize;

        // Set before validation because RunValidation builds its context from SnappedX and
        // SnappedY.
        SnappedX = snappedX;
        SnappedY = snappedY;

        // Elevação do relevo no ponto ajustado
        float z = GameLoopManager.Instance?.WorldTerrain3D?.GetWorldHeightAt(snappedX, snappedY) ?? 32f;

        // The terrain height falls back to 32 when the manager or its terrain is missing. Map Y is
        // negated for the scene and the height becomes Z, matching the Z-up meshes.
        Position = new Vector3(
            snappedX,
            -snappedY, // Flip Y para baixo na cena 3D do Godot
            z
        );

        // Moving within the same cell only repositions the ghost, skipping validation and the
        // obstacle rebuild.
        if (forceValidate || snappedX != _lastSnappedX || snappedY != _lastSnappedY)
        {
            _lastSnappedX = snappedX;
            _lastSnappedY = snappedY;
            RunValidation();
        }
    }

    /// <summary>
    /// Builds a fresh context from the stored alliance state and current obstacles, and keeps the
    /// result for IsValid and ValidationResult. It sets only the target colour, so the visible
    /// colour catches up in _Process.
    /// </summary>
    private void RunValidation()
    {
        // Obter os obstáculos dos nodos reais em memória
        var obstacleList = BuildObstacleList();

        var ctx = new PlacementValidationContext(
            TargetType,
            SnappedX,
            SnappedY,
            _allianceId,
            _rankId,
            _allianceLevel,
            _allianceFunds,
            _ownedZones,
            _corruptedZones,
            _hasActiveWar,
            _hasExistingCapital,
            _isRelocating,
            obstacleList,
            _ignoreNodeId
        );

        _lastResult = PlacementValidator.Validate(ctx);

        if (_lastResult.IsValid)
        {
            _targetColor = new Color(0.22f, 1.0f, 0.42f, 1.0f);
            if (_floatingLabel != null)
            {
                // A valid site shows the zone name from the result; a failed one shows only the
                // primary failure reason.
                _floatingLabel.Text = TargetType == PlacementTargetType.AllianceCapital
                    ? $"✅ Valid 3x3 Capital Site · {_lastResult.ZoneName}"
                    : $"✅ Valid Site · {_lastResult.ZoneName}";
            }
        }
        else
        {
            _targetColor = new Color(1.0f, 0.22f, 0.22f, 1.0f);
            if (_floatingLabel != null)
            {
                _floatingLabel.Text = $"⚠️ {_lastResult.PrimaryFailureReason}";
            }
        }
    }

    /// <summary>
    /// Turns every cached world node into an obstacle carrying its id, numeric type, position,
    /// capital flag, a player-city flag and name, with null names becoming empty. If the manager or
    /// its cache is absent, validation runs with no obstacles.
    /// </summary>
    private List<PlacementObstacle> BuildObstacleList()
    {
        var list = new List<PlacementObstacle>();
        var cached = GameLoopManager.Instance?.CachedWorldNodes;
        if (cached != null)
        {
            foreach (var n in cached)
            {
                list.Add(new PlacementObstacle(
                    n.Id,
                    (int)n.NodeType,
                    n.WorldX,
                    n.WorldY,
                    n.IsCapital,
                    n.NodeType == WorldNodeType.PlayerCity,
                    n.Name ?? string.Empty
                ));
            }
        }
        return list;
    }

    /// <summary>
    /// False until a validation has run.
    /// </summary>
    public bool IsValid => _lastResult?.IsValid ?? false;
    public PlacementValidationResult? ValidationResult => _lastResult;

    public override void _Process(double delta)
    {
        // _animTime drives the bob. The colour lerp weight is delta times 12, about 0.2 at 60 fps,
        // so each frame closes a fifth of the remaining gap. A switch between green and red looks
        // settled within about a third of a second.
        _animTime += (float)delta;

        // Interpolação suave de cor (Verde ↔ Vermelho)
        _currentColor = _currentColor.Lerp(_targetColor, (float)delta * 12f);

        if (_ghostMat != null)
        {
            // Alpha is fixed per part rather than taken from _currentColor: 0.5 for the model,
            // 0.35 for the decal, 0.95 for the border. The model's emission is dimmed to 90
            // percent.
            _ghostMat.AlbedoColor = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 0.5f);
            _ghostMat.Emission = new Color(_currentColor.R * 0.9f, _currentColor.G * 0.9f, _currentColor.B * 0.9f, 1.0f);
        }
        if (_decalMat != null)
        {
            _decalMat.AlbedoColor = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 0.35f);
            _decalMat.Emission = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 1.0f);
        }
        if (_borderMat != null)
        {
            _borderMat.AlbedoColor = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 0.95f);
            _borderMat.Emission = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 1.0f);
        }

        if (_floatingLabel != null)
        {
            _floatingLabel.Modulate = new Color(_currentColor.R, _currentColor.G, _currentColor.B, 1.0f);
        }

        // Pulsação holográfica na altura Z
        if (_modelRoot != null)
        {
            // The bob has an amplitude of 1.5 units and a period of 2π/2.8, about 2.2 seconds.
            // Only the model root moves, so the footprint and label stay put.
            float hoverBounce = Mathf.Sin(_animTime * 2.8f) * 1.5f;
            _modelRoot.Position = new Vector3(0, 0, hoverBounce);
        }
    }
}
