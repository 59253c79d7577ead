/*
 * Draws a flag badge as a Godot Control from a shared unit-square mesh, which takes an emblem
 * texture from EmblemTextureCache and an optional wave shader, plus two labels for a rank pip and
 * a season crown. Configure stores the relation and emblem data, while SetLod, SetLodFromZoom and
 * SetFlagSize change detail and layout. RefreshVisuals is where relation colors, texture and
 * shader parameters reach the children. It runs on ready, after Configure and LOD changes, and
 * deferred after emblem or settings events. The shader and mesh are static and built once for all
 * instances, and the children exist only after _Ready.
 */
using Godot;
using Kingdom.Shared.Territory;
using Kingdom.Client.UI;

/// <summary>
/// Flag badge that shows a player's emblem on a waving cloth, with a
/// relation-colored border, rank pips and an optional season crown.
///
/// Supports LOD levels: Close (waving cloth with emblem), Medium and Far
/// (no cloth; Far also hides pips and crown).
/// </summary>
public partial class FlagView : Control
{
    public const float WaveAmp = 0.06f;
    public const float WaveSpeed = 2.2f;
    /// <summary>
    /// These three values reach the shader as wave_amp, wave_speed and wave_freq in RefreshVisuals.
    /// </summary>
    public const float WaveFreq = 6.2832f;

    public static readonly Color PoleOutline = new(0.16f, 0.10f, 0.05f, 1f);
    public static readonly Color PoleCore = new(0.46f, 0.30f, 0.16f, 1f);
    public static readonly Color FinialColor = new(0.86f, 0.86f, 0.9f, 1f);
    public const float PoleX = 5f;
    public const float PoleOutlineWidth = 5f;
    public const float PoleCoreWidth = 3f;
    /// <summary>
    /// Sets the minimum height: 2 + height * 2.3 + 2, so a 26-pixel flag asks for 63.8 pixels.
    /// </summary>
    public const float PoleHeightFactor = 2.3f;
    public const float FlagTopY = 6f;

    /// <summary>
    /// Static and loaded lazily by EnsureShaderAndMesh; if the shader resource is absent this stays
    /// null, no material is made, and the cloth never shows.
    /// </summary>
    private static Shader _waveShader;
    private static ArrayMesh _subdividedClothMesh;
    private MeshInstance2D _clothMeshInstance;
    private ShaderMaterial _clothMaterial;
    private Label _pipLabel;
    private Label _crownLabel;
    /// <summary>
    /// Grows by 5 units per second of frame time, but only while the relation style pulses red and
    /// reduced effects are off.
    /// </summary>
    private float _pulseAccum = 0f;

    public string EmblemHash { get; private set; }
    public string EmblemJson { get; private set; }
    public string AllianceTag { get; private set; }
    public int SeasonCrown { get; private set; }
    public ViewerRelation Relation { get; private set; } = ViewerRelation.Neutral;
    public FlagLod CurrentLod { get; private set; } = FlagLod.Close;

    private Vector2 _flagSize = new(36, 26);

    public FlagView() : this(new Vector2(36, 26))
    {
    }

    public FlagView(Vector2 flagSize)
    {
        _flagSize = flagSize;
        // Adds 10 pixels to the width, so the default 36x26 flag asks for 46 by 63.8.
        CustomMinimumSize = new Vector2(flagSize.X + 10f, 2f + (flagSize.Y * PoleHeightFactor) + 2f);
        // Ignore lets mouse input pass through the badge to controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        EnsureShaderAndMesh();

        // The mesh spans 0 to 1 on both axes, so Scale = _flagSize stretches it to the flag's
        // pixel size. It stays hidden until RefreshVisuals picks cloth mode.
        _clothMeshInstance = new MeshInstance2D
        {
            Mesh = _subdividedClothMesh,
            Position = new Vector2(6f, FlagTopY),
            Scale = _flagSize,
            Visible = false
        };

        if (_waveShader != null)
        {
            _clothMaterial = new ShaderMaterial { Shader = _waveShader };
            // Gives each instance a start phase in [0, Tau) from its id; for example id 2000 gives
            // 2000 % 997 = 6, then 6 / 997 * Tau ≈ 0.038.
            float randomPhase = (GetInstanceId() % 997) / 997f * Mathf.Tau;
            _clothMaterial.SetShaderParameter("phase", randomPhase);
            _clothMeshInstance.Material = _clothMaterial;
        }

        AddChild(_clothMeshInstance);

        // Anchored 2 pixels in from the flag's right edge; SetFlagSize moves it when the width
        // changes.
        _pipLabel = new Label
        {
            Position = new Vector2(_flagSize.X - 2, -6),
            MouseFilter = MouseFilterEnum.Ignore
        };
        _pipLabel.AddThemeFontSizeOverride("font_size", 11);
        _pipLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        _pipLabel.AddThemeConstantOverride("outline_size", 3);
        AddChild(_pipLabel);

        _crownLabel = new Label
        {
            Position = new Vector2(-1, -13),
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        _crownLabel.AddThemeFontSizeOverride("font_size", 11);
        _crownLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        _crownLabel.AddThemeConstantOverride("outline_size", 3);
        AddChild(_crownLabel);

        // These are static events, so the handlers are removed in _ExitTree; without that the
        // events would keep calling into a node that has left the tree.
        EmblemTextureCache.OnEmblemsUpdated += HandleEmblemsUpdated;
        GameSettings.OnSettingsChanged += HandleSettingsChanged;

        RefreshVisuals();
    }

    public override void _ExitTree()
    {
        EmblemTextureCache.OnEmblemsUpdated -= HandleEmblemsUpdated;
        GameSettings.OnSettingsChanged -= HandleSettingsChanged;
    }

    private void HandleEmblemsUpdated()
    {
        if (IsInsideTree())
        {
            // Deferred so the refresh runs later in the frame instead of inside the event raise;
            // nodes outside the tree are skipped.
            CallDeferred(MethodName.RefreshVisuals);
        }
    }

    private void HandleSettingsChanged()
    {
        if (IsInsideTree())
        {
            CallDeferred(MethodName.RefreshVisuals);
        }
    }

    public void Configure(ViewerRelation relation, string emblemHash, string emblemJson = null, string allianceTag = null, int seasonCrown = 0)
    {
        Relation = relation;
        EmblemHash = emblemHash;
        EmblemJson = emblemJson;
        AllianceTag = allianceTag;
        SeasonCrown = seasonCrown;
        // A neutral flag with no emblem hash, emblem JSON or alliance tag is hidden, and
        // RefreshVisuals is skipped, so the children keep their last state.
        if (relation == ViewerRelation.Neutral && string.IsNullOrWhiteSpace(emblemHash) && string.IsNullOrWhiteSpace(emblemJson) && string.IsNullOrWhiteSpace(allianceTag))
        {
            Visible = false;
            return;
        }
        Visible = true;
        RefreshVisuals();
    }

    public void SetFlagSize(Vector2 size)
    {
        // Changes under half a pixel on both axes are ignored; a resize from 36 to 36.3 wide does
        // nothing.
        if (Mathf.Abs(size.X - _flagSize.X) < 0.5f && Mathf.Abs(size.Y - _flagSize.Y) < 0.5f)
        {
            return;
        }

        _flagSize = size;
        CustomMinimumSize = new Vector2(size.X + 10f, 2f + (size.Y * PoleHeightFactor) + 2f);

        // Before _Ready the children are null, so only the stored size changes; _Ready then builds
        // them from _flagSize.
        if (_clothMeshInstance != null)
        {
            _clothMeshInstance.Scale = _flagSize;
        }
        if (_pipLabel != null)
        {
            _pipLabel.Position = new Vector2(_flagSize.X - 2, -6);
        }

        QueueRedraw();
    }

    public void SetLod(FlagLod lod)
    {
        if (CurrentLod == lod)
        {
            return;
        }

        CurrentLod = lod;
        RefreshVisuals();
    }

    public void SetLodFromZoom(float zoomFactor)
    {
        // Thresholds: below 0.72 is Far, 0.72 up to 1.15 is Mid, 1.15 and above is Close.
        FlagLod lod = zoomFactor < 0.72f ? FlagLod.Far
                    : zoomFactor < 1.15f ? FlagLod.Mid
                    : FlagLod.Close;
        SetLod(lod);
    }

    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }

        // Redraws every frame only for styles that pulse red, and only while reduced effects are
        // off.
        RelationColorStyle style = RelationColors.GetStyle(Relation, GameSettings.ColorblindPalette);
        if (style.PulsesRed && !GameSettings.ReduceEffects)
        {
            _pulseAccum += (float)delta * 5f;
            QueueRedraw();
        }
    }

    public void RefreshVisuals()
    {
        if (!Visible)
        {
            return;
        }

        RelationColorStyle style = RelationColors.GetStyle(Relation, GameSettings.ColorblindPalette);
        Color borderColor = Color.FromHtml(style.PrimaryHex);
        Color trimColor = Color.FromHtml(style.TrimHex);
        // Trim is drawn only when the trim hex differs from the primary hex, compared
        // case-insensitively.
        bool hasTrim = !string.Equals(style.PrimaryHex, style.TrimHex, System.StringComparison.OrdinalIgnoreCase);
        // May return null while the emblem is not ready; then the cloth stays hidden until
        // OnEmblemsUpdated triggers another refresh.
        Texture2D tex = EmblemTextureCache.GetOrRender(EmblemHash, EmblemJson, 96);
        // Cloth needs all of these: Close LOD, reduced effects off, a texture, and a mesh and
        // material from _Ready.
        bool isCloth = CurrentLod == FlagLod.Close && !GameSettings.ReduceEffects && tex != null && _clothMeshInstance != null && _clothMaterial != null;

        if (_clothMeshInstance != null)
        {
            _clothMeshInstance.Visible = isCloth;
            if (isCloth && _clothMaterial != null)
            {
                _clothMeshInstance.Texture = tex;
                _clothMaterial.SetShaderParameter("border_color", borderColor);
                _clothMaterial.SetShaderParameter("trim_color", trimColor);
                _clothMaterial.SetShaderParameter("has_trim", hasTrim ? 1f : 0f);
                _clothMaterial.SetShaderParameter("pulse_strength", style.PulsesRed ? 1f : 0f);
                _clothMaterial.SetShaderParameter("wave_amp", GameSettings.ReduceEffects ? 0f : WaveAmp);
                _clothMaterial.SetShaderParameter("wave_speed", WaveSpeed);
                _clothMaterial.SetShaderParameter("wave_freq", WaveFreq);
            }
        }
        if (_pipLabel != null)
        {
            // The pip shows at Close and Mid LOD only, and only when the style has a non-empty
            // symbol.
            _pipLabel.Visible = CurrentLod != FlagLod.Far && !string.IsNullOrEmpty(style.PipSymbol);
            _pipLabel.Text = style.PipSymbol;
        }

        if (_crownLabel != null)
        {
            _crownLabel.Visible = SeasonCrown > 0 && CurrentLod != FlagLod.Far;
            // If the crown value drops to zero, the old text and color stay but the label is
            // hidden.
            if (SeasonCrown > 0)
            {
                _crownLabel.Text = "👑";
                // A value of 1 gives yellow, 2 gives pale blue-white, and any higher value gives
                // orange-brown.
                Color c = SeasonCrown == 1 ? new Color(1.0f, 0.88f, 0.25f, 1f) :
                          SeasonCrown == 2 ? new Color(0.84f, 0.9f, 0.98f, 1f) :
                          new Color(0.88f, 0.58f, 0.3f, 1f);
                _crownLabel.AddThemeColorOverride("font_color", c);
            }
        }

        QueueRedraw();
    }

    private static void EnsureShaderAndMesh()
    {
        // Checked before loading, so a missing file leaves the shader null, and the check repeats
        // on the next _Ready.
        if (_waveShader == null && ResourceLoader.Exists("res://flag_wave.gdshader"))
        {
            _waveShader = GD.Load<Shader>("res://flag_wave.gdshader");
        }
        if (_subdividedClothMesh == null)
        {
            // A 12 by 8 grid gives 13 * 9 = 117 vertices, 192 triangles and 576 indices, enough
            // vertices for the shader to bend the cloth.
            _subdividedClothMesh = BuildSubdividedQuadMesh(12, 8);
        }
    }

    private static ArrayMesh BuildSubdividedQuadMesh(int cols, int rows)
    {
        // Positions and UVs are the same unit-square coordinates, so scaling the node sets the
        // size while the texture maps once across the quad.
        Vector2[] vertices = new Vector2[(cols + 1) * (rows + 1)];
        Vector2[] uvs = new Vector2[(cols + 1) * (rows + 1)];
        int[] indices = new int[cols * rows * 6];

        int v = 0;
        for (int y = 0; y <= rows; y++)
        {
            float uy = (float)y / rows;
            for (int x = 0; x <= cols; x++)
            {
                float ux = (float)x / cols;
                vertices[v] = new Vector2(ux, uy);
                uvs[v] = new Vector2(ux, uy);
                v++;
            }
        }

        int idx = 0;
        int rowStride = cols + 1;
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < cols; x++)
            {
                // Each cell joins its top-left, top-right, bottom-left and bottom-right vertices;
                // with cols = 12, cell (0,0) uses 0, 1, 13 and 14 and forms triangles (0,1,13) and
                // (1,14,13).
                int i0 = y * rowStride + x;
                int i1 = i0 + 1;
                int i2 = (y + 1) * rowStride + x;
                int i3 = i2 + 1;

                indices[idx++] = i0; indices[idx++] = i1; indices[idx++] = i2;
                indices[idx++] = i1; indices[idx++] = i3; indices[idx++] = i2;
            }
        }

        var arrays = new Godot.Collections.Array();
        // AddSurfaceFromArrays expects an array of length ArrayType.Max, with unused slots left
        // empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
