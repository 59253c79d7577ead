/*
 * Builds a Godot 3D world map from WorldMapGenerator data: a ground heightfield, an ocean plane,
 * carved river troughs with water ribbons, bridges at river crossings, forest MultiMesh chunks,
 * and alliance flags and banners. GetWorldHeightAt and GetWorldVertexColor define terrain shape
 * and tint, and every builder samples them, so banks, bridges, trees and flags sit on the ground
 * the mesh shows. Map X becomes 3D X, map Y becomes negative 3D Y, and height goes in Z.
 * EnsureInitialized runs once and creates child nodes before any builder runs. RebuildForSeed
 * resets the seed-keyed static caches and rebuilds every layer, flags last.
 */
using System;
using Godot;
using System.Collections.Generic;
using Kingdom.Shared;
using Kingdom.Shared.Territory;
using Kingdom.Client.UI;

public partial class WorldMapTerrain3D : Node3D
{

    #region Fields
    /// <summary>
    /// Heightfield mesh holder. It is created in EnsureInitialized before GenerateWorldMesh runs,
    /// because GenerateWorldMesh dereferences it with a null-forgiving operator.
    /// </summary>
    private MeshInstance3D? _groundMeshInstance;
    /// <summary>
    /// Terrain shader material. It is shared by the ground mesh and the river bank mesh, so bank
    /// walls get the same slope rock and snow treatment as the ground.
    /// </summary>
    private ShaderMaterial? _groundShaderMaterial;
    /// <summary>
    /// Ocean plane instance and its box mesh. They are built once, and later seed rebuilds do not
    /// touch them.
    /// </summary>
    private MeshInstance3D? _waterMesh;
    private BoxMesh? _waterPlane;

    /// <summary>
    /// River trough walls and the flat water surface are separate meshes because they use different
    /// materials. Both are rebuilt together in BuildRiverRibbonMeshes3D.
    /// </summary>
    private MeshInstance3D? _riverBankMeshInstance;
    private MeshInstance3D? _riverRibbonMeshInstance;
    private ShaderMaterial? _riverWaterShaderMaterial;
    /// <summary>
    /// Parent for bridge instances. BuildRiverBridges3D empties it on every call, and the bridge
    /// material is created once and reused.
    /// </summary>
    private Node3D? _bridges3DContainer;
    private StandardMaterial3D? _bridgeMaterial;

    /// <summary>
    /// Every forest chunk MultiMesh reuses the one shared tree mesh. The tree material is set on
    /// surface 0 of that mesh, not on the instances.
    /// </summary>
    private Node3D? _forests3DContainer;
    private ArrayMesh? _sharedTreeMesh;
    private StandardMaterial3D? _treeMaterial;

    private DirectionalLight3D? _sunLight;

    /// <summary>
    /// These textures are static, so all instances share them. EnsureGroundTextures builds them
    /// once, and both shader factories read them, so it must run before either factory.
    /// </summary>
    private static ImageTexture? _groundAlbedoTex;
    private static ImageTexture? _groundNormalTex;

    /// <summary>
    /// Noise fields are created lazily by EnsureNoises with fixed seeds. The noise-driven relief
    /// and tint therefore stay the same across world seeds, while chains, rivers and territories
    /// come from WorldMapGenerator.
    /// </summary>
    private FastNoiseLite? _macroNoise;
    private FastNoiseLite? _warpNoise;
    private FastNoiseLite? _mountainNoise;
    private FastNoiseLite? _fineRidgeNoise;
    private FastNoiseLite? _peakNoise;
    private FastNoiseLite? _spurNoise;
    private FastNoiseLite? _forestDensityNoise;

    /// <summary>
    /// Playable map extent in world units. GetWorldHeightAt treats anything outside 0..MapWidth by
    /// 0..MapHeight as sea floor, and GetWorldVertexColor treats it as open-water colour.
    /// </summary>
    public const float MapWidth = 48000f;
    public const float MapHeight = 27000f;
    /// <summary>
    /// Exact half of the map size. These values centre the water plane and locate the altar plateau
    /// in GetWorldHeightAt.
    /// </summary>
    public const float MapCenterX = 24000f;
    public const float MapCenterY = 13500f;

    /// <summary>
    /// Set at the start of EnsureInitialized, so a second call, including one made during the
    /// build, returns at once.
    /// </summary>
    private bool _isInitialized = false;

    /// <summary>Cached mountain chain bounds (recalculated on seed change only).</summary>
    private struct MountainChainBounds
    {
        /// <summary>
        /// Axis-aligned box around one chain's points, used to skip whole chains in
        /// GetWorldHeightAt before any per-segment distance work.
        /// </summary>
        public float MinX, MaxX, MinY, MaxY;
        public (float X, float Y)[] Points;
    }
    /// <summary>
    /// Static, so every instance shares one cache. It is keyed only on the world seed, and the
    /// int.MinValue sentinel guarantees a rebuild on first use or after RebuildForSeed resets it.
    /// </summary>
    private static MountainChainBounds[] _cachedChainBounds = Array.Empty<MountainChainBounds>();
    private static int _cachedSeedForBounds = int.MinValue;

    /// <summary>Cached river centerline bounds, widths and points (recalculated on seed change only).</summary>
    private struct RiverBounds
    {
        /// <summary>
        /// MaxHalfWidth starts at 34 in EnsureGeometryBounds, so even very narrow rivers get a
        /// non-trivial search margin.
        /// </summary>
        public float MinX, MaxX, MinY, MaxY, MaxHalfWidth;
        public List<WorldRiverVertex> Vertices;
    }
    /// <summary>
    /// Same seed key and static sharing as the chain cache; both arrays are refilled together in
    /// EnsureGeometryBounds.
    /// </summary>
    private static RiverBounds[] _cachedRiverBounds = Array.Empty<RiverBounds>();

    // 3D Batched Procedural Node3D Banner & Pole MultiMesh Containers
    private Node3D? _banners3DContainer;
    /// <summary>
    /// Two batched MultiMeshes hold one pole and one pennant per qualifying node. They are created
    /// once and survive the child cleanup in UpdateBannerModels3D.
    /// </summary>
    private MultiMeshInstance3D? _flagPolesMultiMesh;
    private MultiMeshInstance3D? _flagPennantsMultiMesh;
    /// <summary>
    /// Last node list given to UpdateBannerModels3D. RefreshBatchedFlagColors replays it after a
    /// terrain rebuild, because flag heights depend on the new terrain.
    /// </summary>
    private readonly List<WorldNodeDto> _cachedNodesFor3DFlags = new List<WorldNodeDto>();
    /// <summary>
    /// Refills both static bound caches whenever the generator's current seed differs from the
    /// cached one. GetWorldHeightAt calls this on every sample, so after the first call for a seed
    /// it costs only the early comparison.
    /// </summary>
    private static void EnsureGeometryBounds()
    {
        if (_cachedSeedForBounds == WorldMapGenerator.CurrentWorldSeed && _cachedChainBounds != null && _cachedRiverBounds != null)
        {
            return;
        }

        // The seed is stored before the arrays are filled, so the next call returns early.
        _cachedSeedForBounds = WorldMapGenerator.CurrentWorldSeed;

        // 1. Mountain Chain Bounds
        if (WorldMapGenerator.MountainChains != null)
        {
            // One box per chain. A chain with no points keeps min at float.MaxValue and max at
            // float.MinValue, an inverted box that fails the overlap test in GetWorldHeightAt for
            // every query point.
            _cachedChainBounds = new MountainChainBounds[WorldMapGenerator.MountainChains.Count];
            for (int c = 0; c < WorldMapGenerator.MountainChains.Count; c++)
            {
                var chain = WorldMapGenerator.MountainChains[c];
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;

                for (int i = 0; i < chain.Length; i++)
                {
                    if (chain[i].X < minX) minX = chain[i].X;
                    if (chain[i].X > maxX) maxX = chain[i].X;
                    if (chain[i].Y < minY) minY = chain[i].Y;
                    if (chain[i].Y > maxY) maxY = chain[i].Y;
                }

                // Points holds the chain's own point array, and GetWorldHeightAt walks it segment
                // by segment.
                _cachedChainBounds[c] = new MountainChainBounds
                {
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                    Points = chain
                };
            }
        }
        else
        {
            _cachedChainBounds = Array.Empty<MountainChainBounds>();
        }

        // 2. River Bounds & Widths
        if (WorldMapGenerator.NaturalRivers != null)
        {
            _cachedRiverBounds = new RiverBounds[WorldMapGenerator.NaturalRivers.Count];
            for (int r = 0; r < WorldMapGenerator.NaturalRivers.Count; r++)
            {
                var river = WorldMapGenerator.NaturalRivers[r];
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                // A floor of 34 for the widest half width. The 2.2× search expansion in
                // GetWorldHeightAt is therefore never below 74.8 units.
                float maxHalf = 34f;

                // A river with null vertices keeps an inverted box, so GetWorldHeightAt skips it
                // before touching Vertices.
                if (river.Vertices != null)
                {
                    for (int i = 0; i < river.Vertices.Count; i++)
                    {
                        var v = river.Vertices[i];
                        if (v.X < minX) minX = v.X;
                        if (v.X > maxX) maxX = v.X;
                        if (v.Y < minY) minY = v.Y;
                        if (v.Y > maxY) maxY = v.Y;
                        if (v.Width > maxHalf) maxHalf = v.Width;
                    }
                }

                // The river's own vertex list is stored alongside its box, so the carving loop
                // needs no second lookup into WorldMapGenerator.
                _cachedRiverBounds[r] = new RiverBounds
                {
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                    MaxHalfWidth = maxHalf,
                    Vertices = river.Vertices
                };
            }
        }
        else
        {
            _cachedRiverBounds = Array.Empty<RiverBounds>();
        }
    }

    #endregion

    #region Initialization & Material Factories

    /// <summary>
    /// Only names the node. All geometry is deferred until the node is first shown or a rebuild is
    /// requested.
    /// </summary>
    public override void _Ready()
    {
        Name = "WorldMapTerrain3D";
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Initialization is driven by visibility. A node that is never shown builds no terrain
        // unless EnsureInitialized or RebuildForSeed is called directly.
        if (what == NotificationVisibilityChanged)
        {
            if (Visible)
            {
                EnsureInitialized();
            }
        }
    }

    /// <summary>
    /// Build order matters here. Textures come before the ground material, whose parameters read
    /// the static textures. Mesh instances are added before the builders, because GenerateWorldMesh
    /// dereferences the ground instance and BuildRiverRibbonMeshes3D returns early without the
    /// ribbon instance.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_isInitialized) return;
        _isInitialized = true;

        EnsureGroundTextures();
        _groundShaderMaterial = CreateGroundShaderMaterial();

        _groundMeshInstance = new MeshInstance3D
        {
            Name = "GroundMesh",
            MaterialOverride = _groundShaderMaterial
        };
        AddChild(_groundMeshInstance);

        // 2. Create Procedural 3D Ocean Water Base Plane (underwater base layer)
        _waterMesh = new MeshInstance3D
        {
            Name = "WaterPlane"
        };
        // The plane is 78000 by 57000 units, 3000 larger on each side than the 72000 by 51000
        // ground mesh, so the mesh edges sit over water.
        float waterPlaneWidth = 78000.0f;
        float waterPlaneHeight = 57000.0f;
        // The box is 10 units thick and placed at z = -5, so its top face lies at z = 0. Terrain
        // below 0 (coastal fade, off-map floor, river channels) shows through the 0.92-alpha
        // water.
        _waterPlane = new BoxMesh
        {
            Size = new Vector3(waterPlaneWidth, waterPlaneHeight, 10.0f)
        };
        StandardMaterial3D waterMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.08f, 0.30f, 0.54f, 0.92f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.28f,
            Metallic = 0.12f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        _waterMesh.Mesh = _waterPlane;
        _waterMesh.MaterialOverride = waterMat;
        // The centre uses the map-to-3D convention of negating Y, so the plane covers the same
        // area as the ground mesh.
        _waterMesh.Position = new Vector3(MapCenterX, -MapCenterY, -5.0f);
        _waterMesh.Visible = true;
        AddChild(_waterMesh);

        // 4. Initialize River Bank Mesh Instance
        _riverBankMeshInstance = new MeshInstance3D
        {
            Name = "RiverBankMesh3D",
            MaterialOverride = _groundShaderMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_riverBankMeshInstance);

        // 5. Initialize Flowing GPU River Water Mesh Instance (Scrolling Textures)
        _riverWaterShaderMaterial = CreateRiverWaterShaderMaterial();
        _riverRibbonMeshInstance = new MeshInstance3D
        {
            Name = "RiverRibbonMesh3D",
            MaterialOverride = _riverWaterShaderMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_riverRibbonMeshInstance);

        // 6. Generate initial 3D continent/sea mesh
        GenerateWorldMesh();
        BuildRiverRibbonMeshes3D();
        BuildRiverBridges3D();
        BuildForestMultiMeshes3D();

        GD.Print("[WorldMapTerrain3D] Successfully initialized GPU 3D terrain, 3D river ribbons, 3D bridges, and MultiMesh 3D forests!");
    }

    /// <summary>
    /// Terrain shader. In the vertex stage it keeps the vertex Z as elevation, the mesh normal, and
    /// the map-space XY (Y flipped back). In the fragment stage it multiplies vertex colour by a
    /// mirrored-tiled detail texture, blends rock on steep slopes, and blends snow on high ground,
    /// with more snow toward the map's north (low Y).
    /// </summary>
    private static ShaderMaterial CreateGroundShaderMaterial()
    {
        var shader = new Shader();
        // uv_mirrored is a triangle wave, so neighbouring tiles are mirror images with no seam.
        // textureGrad uses derivatives of the unfolded UV*0.5 so mip selection does not jump at
        // the fold lines. The cliff mask ramps as the normal's Z falls from 0.84 to 0.55. Snow
        // ramps over elevation 175–285, and its northern bonus rises as map Y drops from 7500 to
        // 1800.
        shader.Code = @"
shader_type spatial;
render_mode cull_disabled, diffuse_burley, specular_schlick_ggx;

uniform sampler2D albedo_tex : source_color, filter_linear_mipmap, repeat_enable;
uniform sampler2D normal_tex : hint_normal, filter_linear_mipmap, repeat_enable;

varying float v_world_elev;
varying vec3 v_world_normal;
varying vec2 v_world_xy;

void vertex() {
    v_world_elev = VERTEX.z;
    v_world_normal = NORMAL;
    v_world_xy = vec2(VERTEX.x, -VERTEX.y);
}

void fragment() {
    vec2 uv_mirrored = 1.0 - abs(fract(UV * 0.5) * 2.0 - 1.0);
    vec3 detail_col = textureGrad(albedo_tex, uv_mirrored, dFdx(UV * 0.5), dFdy(UV * 0.5)).rgb;
    vec3 detail_norm = textureGrad(normal_tex, uv_mirrored, dFdx(UV * 0.5), dFdy(UV * 0.5)).rgb;
    vec3 base_col = COLOR.rgb * detail_col;

    // Slope-based cliff rock texturing on steep mountain & canyon walls
    float slope = clamp(1.0 - abs(v_world_normal.z), 0.0, 1.0);
    float cliff_mask = smoothstep(0.16, 0.45, slope);
    vec3 cliff_rock = mix(vec3(0.28, 0.27, 0.25), vec3(0.42, 0.40, 0.37), detail_col.r);
    base_col = mix(base_col, cliff_rock, cliff_mask * 0.78);

    // Elevation & slope-based alpine snow / frost on high ridges (less snow on sheer vertical cliffs)
    float high_elev = smoothstep(175.0, 285.0, v_world_elev);
    float north_bonus = smoothstep(7500.0, 1800.0, v_world_xy.y);
    float snow_factor = clamp(high_elev * (0.55 + 0.45 * north_bonus) * (1.0 - cliff_mask * 0.65), 0.0, 1.0);
    vec3 snow_col = vec3(0.92, 0.95, 0.99) * mix(0.90, 1.05, detail_col.g);
    base_col = mix(base_col, snow_col, snow_factor);

    ALBEDO = base_col;
    NORMAL_MAP = detail_norm;
    NORMAL_MAP_DEPTH = mix(0.55, 0.95, cliff_mask);
    ROUGHNESS = mix(0.90, 0.72, snow_factor);
    SPECULAR = mix(0.05, 0.18, snow_factor);
}
";
        var mat = new ShaderMaterial
        {
            Shader = shader
        };
        // Binds the static textures. They must already exist, which is why EnsureInitialized calls
        // EnsureGroundTextures before this factory.
        mat.SetShaderParameter("albedo_tex", _groundAlbedoTex);
        mat.SetShaderParameter("normal_tex", _groundNormalTex);
        return mat;
    }

    /// <summary>
    /// River water shader. It expects UV.x to run 0–1 across the ribbon and UV.y to grow with
    /// downstream distance, the layout BuildRiverRibbonMeshes3D writes. Two normal samples scroll
    /// downstream at different rates and scales, and their blend drives ripples, foam and the final
    /// normal map.
    /// </summary>
    private static ShaderMaterial CreateRiverWaterShaderMaterial()
    {
        var shader = new Shader();
        // bank_dist is 0 midstream and 1 at either edge. Colour goes from deep to shallow over
        // bank_dist 0–0.88, shore foam appears above about 0.74, and alpha drops from 0.94 to 0.78
        // over the last 12 percent toward the banks.
        shader.Code = @"
shader_type spatial;
render_mode blend_mix, depth_draw_opaque, cull_disabled, diffuse_burley, specular_schlick_ggx;

uniform sampler2D normal_tex : hint_normal, filter_linear_mipmap, repeat_enable;

void fragment() {
    // UV.x = 0..1 across river width (0 and 1 at banks, 0.5 at midstream)
    // UV.y = downstream arc length
    float bank_dist = abs(UV.x - 0.5) * 2.0; // 0 at center, 1 at shoreline

    // Flow-direction UV scrolling downstream
    vec2 flow_uv1 = vec2(UV.x * 2.2, UV.y * 1.4 - TIME * 0.38);
    vec2 flow_uv2 = vec2(UV.x * 3.6 + 0.31, UV.y * 2.3 - TIME * 0.54);

    vec3 n1 = texture(normal_tex, flow_uv1).rgb;
    vec3 n2 = texture(normal_tex, flow_uv2).rgb;
    vec3 blended_norm = normalize((n1 - 0.5) + (n2 - 0.5) + vec3(0.0, 0.0, 1.2));

    // Depth tint: deep sapphire in center channel, turquoise shallow water near banks
    vec3 deep_col = vec3(0.05, 0.24, 0.48);
    vec3 shallow_col = vec3(0.15, 0.52, 0.68);
    float depth_t = smoothstep(0.0, 0.88, bank_dist);
    vec3 water_col = mix(deep_col, shallow_col, depth_t);

    // Subtle flow streaks along current
    float ripple = (n1.r + n2.g) * 0.5;
    water_col += vec3(0.04, 0.08, 0.11) * smoothstep(0.54, 0.78, ripple);

    // Shoreline foam along banks + subtle midstream wave crests
    float foam_noise = (n1.b * 0.6 + n2.r * 0.4);
    float shore_foam = smoothstep(0.74, 0.95, bank_dist + (foam_noise - 0.5) * 0.18);
    float crest_foam = smoothstep(0.76, 0.88, foam_noise) * (1.0 - bank_dist) * 0.28;
    float foam_mask = clamp(shore_foam + crest_foam, 0.0, 1.0);

    vec3 foam_col = vec3(0.88, 0.95, 0.98);
    ALBEDO = mix(water_col, foam_col, foam_mask * 0.82);
    ALPHA = clamp(mix(0.94, 0.78, smoothstep(0.88, 1.0, bank_dist)), 0.0, 1.0);
    NORMAL_MAP = blended_norm * 0.5 + 0.5;
    NORMAL_MAP_DEPTH = 0.65;
    ROUGHNESS = mix(0.16, 0.65, foam_mask);
    METALLIC = 0.08;
    SPECULAR = 0.62;
}
";

        var mat = new ShaderMaterial
        {
            Shader = shader
        };
        // The flow normals reuse the terrain's generated normal texture, so no separate water
        // texture is built.
        mat.SetShaderParameter("normal_tex", _groundNormalTex);
        return mat;
    }

    /// <summary>
    /// Builds a tileable 256×256 albedo and normal texture pair from Perlin noise, once per
    /// process. The early return makes later calls free.
    /// </summary>
    private static void EnsureGroundTextures()
    {
        if (_groundAlbedoTex != null && _groundNormalTex != null) return;

        int size = 256;

        // Makes noise tile by blending four samples offset by one texture width. At by = 0 the
        // result is noise(0, ·), and at by = 1 the offsets give noise(0, ·) again, so the left and
        // right edges match; the bz axis works the same way.
        float GetSeamless(FastNoiseLite fn, float by, float bz)
        {
            float cb = by * size;
            float ci = bz * size;
            float cx = (by - 1.0f) * size;
            float cy = (bz - 1.0f) * size;

            float n00 = fn.GetNoise2D(cb, ci);
            float n10 = fn.GetNoise2D(cx, ci);
            float n01 = fn.GetNoise2D(cb, cy);
            float n11 = fn.GetNoise2D(cx, cy);

            float nx0 = Mathf.Lerp(n00, n10, by);
            float nx1 = Mathf.Lerp(n01, n11, by);
            return Mathf.Lerp(nx0, nx1, bz);
        }

        Image albedoImg = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        Image normalImg = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        FastNoiseLite wideFn = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin, Frequency = 0.08f };
        FastNoiseLite fineFn = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin, Frequency = 0.025f };

        // Height values are the noise blend, roughly in −1..1, weighted 35 percent wide and 65
        // percent fine.
        float[,] heightMap = new float[size, size];

        for (int y = 0; y < size; y++)
        {
            float ny = (float)y / size;
            for (int x = 0; x < size; x++)
            {
                float nx = (float)x / size;
                float wideNoise = GetSeamless(wideFn, nx, ny);
                float fineNoise = GetSeamless(fineFn, nx, ny);

                heightMap[x, y] = wideNoise * 0.35f + fineNoise * 0.65f;
            }
        }

        for (int y = 0; y < size; y++)
        {
            // The neighbour indices wrap with modulo, so finite differences on the last row and
            // column read row and column 0 and the normal map tiles like the albedo.
            int yp1 = (y + 1) % size;

            for (int x = 0; x < size; x++)
            {
                int xp1 = (x + 1) % size;

                float h = heightMap[x, y];
                float hX1 = heightMap[xp1, y];
                float hY1 = heightMap[x, yp1];

                // Dark, mossy, natural grass detail
                float brightness = Mathf.Clamp(0.88f + h * 0.22f, 0.7f, 1.15f);
                float greenTint = Mathf.Clamp(1.0f + h * 0.04f, 0.92f, 1.08f);
                Color col = new Color(brightness * 0.96f, brightness * greenTint, brightness * 0.94f, 1f);
                albedoImg.SetPixel(x, y, col);

                // Forward differences scaled by 4.5 give the slope. The normal (−dx, −dy, 1) is
                // normalised and packed into 0..1, so flat ground encodes as (0.5, 0.5, 1.0).
                float dhdx = (hX1 - h) * 4.5f;
                float dhdy = (hY1 - h) * 4.5f;
                float nxv = -dhdx;
                float nyv = -dhdy;
                float nzv = 1.0f;
                float len = Mathf.Sqrt(nxv * nxv + nyv * nyv + nzv * nzv);
                nxv /= len; nyv /= len; nzv /= len;

                Color normCol = new Color(nxv * 0.5f + 0.5f, nyv * 0.5f + 0.5f, nzv * 0.5f + 0.5f, 1f);
                normalImg.SetPixel(x, y, normCol);
            }
        }

        // Mipmaps are required because both shaders sample these textures with
        // filter_linear_mipmap.
        albedoImg.GenerateMipmaps();
        normalImg.GenerateMipmaps();

        _groundAlbedoTex = ImageTexture.CreateFromImage(albedoImg);
        _groundNormalTex = ImageTexture.CreateFromImage(normalImg);
    }

    #endregion

    #region Verified 3D Mesh Tessellation & Noise Fields

    /// <summary>
    /// Samples GetWorldHeightAt and GetWorldVertexColor on a 321×181 point grid covering the map
    /// plus a 12000-unit margin. It then emits two unindexed triangles per cell, 345,600 vertices
    /// in all, and replaces the ground mesh.
    /// </summary>
    private void GenerateWorldMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Map expansion for soft off-screen transition edges
        float extentMargin = 12000.0f; // extends map border by 12,000 world points on all sides
        float startX = -extentMargin;
        float startY = -extentMargin;
        float mapTotalWidth = MapWidth + extentMargin * 2.0f; // 72,000 world points wide
        float mapTotalHeight = MapHeight + extentMargin * 2.0f; // 51,000 world points tall

        int resX = 320;
        int resY = 180;

        // Cell size is 72000/320 = 225 units in X and 51000/180 ≈ 283.3 units in Y.
        float stepX = mapTotalWidth / resX;
        float stepY = mapTotalHeight / resY;

        // Pre-calculate mesh point grid (resX+1 by resY+1) for fast triangle strip generation
        int pointCountX = resX + 1;
        int pointCountY = resY + 1;
        // Each grid point is evaluated once and shared by up to six triangles. Evaluating per
        // triangle corner would repeat the costly height and territory lookups.
        var cachedVertices = new Vector3[pointCountX, pointCountY];
        var cachedColors = new Color[pointCountX, pointCountY];

        for (int j = 0; j < pointCountY; j++)
        {
            float currY = startY + j * stepY;
            for (int i = 0; i < pointCountX; i++)
            {
                float currX = startX + i * stepX;

                // Precalculate 3D vertex & color once per grid node
                float h = GetWorldHeightAt(currX, currY);
                // The stored vertex uses negative map Y, so the UV code below negates it again to
                // recover map coordinates.
                cachedVertices[i, j] = new Vector3(currX, -currY, h);
                cachedColors[i, j] = GetWorldVertexColor(currX, currY, h);
            }
        }

        // Add two CCW triangle faces per cell
        for (int j = 0; j < resY; j++)
        {
            for (int i = 0; i < resX; i++)
            {
                Vector3 v0 = cachedVertices[i, j];
                Vector3 v1 = cachedVertices[i + 1, j];
                Vector3 v2 = cachedVertices[i, j + 1];
                Vector3 v3 = cachedVertices[i + 1, j + 1];

                Color c0 = cachedColors[i, j];
                Color c1 = cachedColors[i + 1, j];
                Color c2 = cachedColors[i, j + 1];
                Color c3 = cachedColors[i + 1, j + 1];

                // Triangle 1: V0 -> V2 -> V1 (Counter-Clockwise CCW)
                st.SetColor(c0);
                // UV is map position times 0.0015, one UV unit per about 667 world units. The
                // shader halves it and mirrors each tile.
                st.SetUV(new Vector2(v0.X * 0.0015f, -v0.Y * 0.0015f));
                st.AddVertex(v0);

                st.SetColor(c2);
                st.SetUV(new Vector2(v2.X * 0.0015f, -v2.Y * 0.0015f));
                st.AddVertex(v2);

                st.SetColor(c1);
                st.SetUV(new Vector2(v1.X * 0.0015f, -v1.Y * 0.0015f));
                st.AddVertex(v1);

                // Triangle 2: V1 -> V2 -> V3 (Counter-Clockwise CCW)
                st.SetColor(c1);
                st.SetUV(new Vector2(v1.X * 0.0015f, -v1.Y * 0.0015f));
                st.AddVertex(v1);

                st.SetColor(c2);
                st.SetUV(new Vector2(v2.X * 0.0015f, -v2.Y * 0.0015f));
                st.AddVertex(v2);

                st.SetColor(c3);
                st.SetUV(new Vector2(v3.X * 0.0015f, -v3.Y * 0.0015f));
                st.AddVertex(v3);
            }
        }

        // Normals come from the triangle geometry, and the ground shader's slope, cliff and snow
        // masks depend on them.
        st.GenerateNormals();
        var arrayMesh = st.Commit();
        // Relies on EnsureInitialized having created the ground instance. Calling this before
        // initialization would throw.
        _groundMeshInstance!.Mesh = arrayMesh;

        GD.Print($"[WorldMapTerrain3D] Mesh committed with {resX}x{resY} grid! AABB: {_groundMeshInstance.GetAabb()}");
    }

    /// <summary>
    /// Lazily creates each noise generator with its fixed seed and frequency. Height, colour and
    /// forest code all call this first because any of them may run before the others.
    /// </summary>
    private void EnsureNoises()
    {
        if (_macroNoise == null)
        {
            _macroNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.00035f,
                Seed = 2026
            };
        }
        if (_warpNoise == null)
        {
            _warpNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.00016f,
                Seed = 777
            };
        }
        if (_mountainNoise == null)
        {
            _mountainNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.00075f,
                Seed = 1337
            };
        }
        if (_fineRidgeNoise == null)
        {
            _fineRidgeNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0022f,
                Seed = 404
            };
        }
        if (_peakNoise == null)
        {
            _peakNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.00035f,
                Seed = 999
            };
        }
        if (_spurNoise == null)
        {
            _spurNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0012f,
                Seed = 888
            };
        }
        if (_forestDensityNoise == null)
        {
            _forestDensityNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.00055f,
                Seed = 4242
            };
        }
    }

    /// <summary>
    /// Returns terrain height at a map position. It starts from a 32-unit base and applies, in
    /// order, coastal fade, warped mountain ridges, the northern glacier rise, the central altar
    /// rise, and finally river carving. Bank meshes, bridges, trees and flags all sample this
    /// function, so changing it moves all of them.
    /// </summary>
    public float GetWorldHeightAt(float px, float py)
    {
        EnsureNoises();
        EnsureGeometryBounds();

        // Off-screen roaming boundaries (beyond playable regions)
        if (px < 0 || px > MapWidth || py < 0 || py > MapHeight)
        {
            // edgeDist is the smallest distance to any of the four edge lines. For example, px =
            // −2000 at mid-height gives 2000, so the height is −40 − 30 = −70, and the depth
            // bottoms out at −120.
            float edgeDist = MathF.Min(
                MathF.Min(MathF.Abs(px), MathF.Abs(px - MapWidth)),
                MathF.Min(MathF.Abs(py), MathF.Abs(py - MapHeight))
            );
            return -40f - MathF.Min(edgeDist * 0.015f, 80f);
        }

        // Base ground level (grassland plains at 32m)
        float baseHeight = 32.0f;

        // Coastal falloff towards the sea within 700 units of the map edge
        float distToCoast = MathF.Min(
            MathF.Min(px, MapWidth - px),
            MathF.Min(py, MapHeight - py)
        );
        // Within 700 units of an edge the base falls linearly toward −40. At 350 units in it is
        // Lerp(−40, 32, 0.5) = −4.
        if (distToCoast < 700f)
        {
            float coastFade = distToCoast / 700f;
            baseHeight = Mathf.Lerp(-40f, baseHeight, coastFade);
        }

        // 1. Compute offset warped coordinates (wobbling continent borders)
        float warpOffsetX = _warpNoise!.GetNoise2D(px, py) * 1600.0f;
        float warpOffsetY = _warpNoise.GetNoise2D(px + 10000.0f, py + 10000.0f) * 1600.0f;

        float warpedX = px + warpOffsetX;
        float warpedY = py + warpOffsetY;

        // 2. Compute distance to nearest mountain chain, skipping chains whose expanded bounds miss the point
        float minDistToMountain = float.MaxValue;
        int nearestChainIdx = -1;

        // Finds the nearest segment of any chain to the warped point. Chains whose box, grown by
        // 3600 units, does not contain the point are skipped.
        for (int c = 0; c < _cachedChainBounds.Length; c++)
        {
            var bounds = _cachedChainBounds[c];

            // Does this chain's expanded bounds overlap the query point
            if (warpedX < bounds.MinX - 3600f || warpedX > bounds.MaxX + 3600f ||
                warpedY < bounds.MinY - 3600f || warpedY > bounds.MaxY + 3600f)
            {
                continue; // Skip distance calculations entirely!
            }

            var points = bounds.Points;
            // Distances are taken to segments between consecutive points, so a one-point chain
            // contributes nothing.
            for (int i = 0; i < points.Length - 1; i++)
            {
                float dist = DistanceToLineSegment(
                    warpedX, warpedY,
                    points[i].X, points[i].Y,
                    points[i + 1].X, points[i + 1].Y
                );

                if (dist < minDistToMountain)
                {
                    minDistToMountain = dist;
                    nearestChainIdx = c;
                }
            }
        }

        // Local Width Multiplier (0.7x to 1.3x variation for irregular terrain)
        float widthMultiplier = 0.7f + 0.6f * (_warpNoise.GetNoise2D(px * 0.7f, py * 0.7f) + 1f) * 0.5f;

        // Chain-specific half widths
        float baseHalfWidth = nearestChainIdx switch
        {
            0 => 3200f,
            3 => 2100f,
            _ => 2400f
        };
        float halfWidth = baseHalfWidth * widthMultiplier;

        // Example: at half the half width, distFactor is 0.5, so strength is 0.5 and smoothstep
        // keeps it 0.5. On the ridge line strength is 1, and at the edge it is 0.
        if (minDistToMountain < halfWidth)
        {
            float distFactor = minDistToMountain / halfWidth;

            // Smoothstep ease curve: flat, high-plateau peak summits
            float strength = 1.0f - distFactor;
            strength = strength * strength * (3.0f - 2.0f * strength);

            // Complex fractional modulation for hairline ridges
            float mainRidge = _mountainNoise!.GetNoise2D(warpedX, warpedY);
            // 1 − |n| peaks where the noise crosses zero, and squaring narrows those crests into
            // sharp ridges.
            float ridgeProfile = 1.0f - MathF.Abs(mainRidge);
            ridgeProfile *= ridgeProfile; // Sharp alpine crests

            float fineRidge = _fineRidgeNoise!.GetNoise2D(warpedX * 2.2f, warpedY * 2.2f);
            float fineProfile = 1.0f - MathF.Abs(fineRidge);
            fineProfile *= fineProfile;

            // Add small peaks noise for rugged peaks
            float peakBonus = 0.6f + 0.4f * ((_peakNoise!.GetNoise2D(px, py) + 1.0f) * 0.5f);

            // Craggy offshoot spurs sloping off the main ridgelines
            float spurBonus = MathF.Max(0f, _spurNoise!.GetNoise2D(warpedY * 1.5f, warpedX * 1.5f)) * 0.5f;

            // Chain-dependent peak elevation
            float mountainHeight = nearestChainIdx switch
            {
                3 => 310f,
                2 => 340f,
                0 => 390f,
                _ => 290f
            };
            // With full strength, peakBonus 1 and both profiles at 1, chain 0 reaches 390 plus up
            // to 40 from spurs. With both profiles at 0 the ridge term is 0.35 × 390 = 136.5.
            float mountainElev = strength * peakBonus * (mountainHeight * (0.35f + 0.65f * (ridgeProfile * 0.65f + fineProfile * 0.35f)) + spurBonus * 80f);
            baseHeight += mountainElev;
        }

        // Northern glacier plateau & frozen tundra plains (+120m)
        if (py < 2800f)
        {
            // Linear ramp: +120 at py = 0, +60 at py = 1400, nothing from 2800 south.
            float glacierBonus = 1.0f - (py / 2800f);
            baseHeight += glacierBonus * 120f;
        }

        // Central Altar plateau elevated base (+45m)
        float distToAltar = MathF.Sqrt(MathF.Pow(px - MapCenterX, 2) + MathF.Pow(py - MapCenterY, 2));
        if (distToAltar < 1800f)
        {
            float altarBonus = 1.0f - (distToAltar / 1800f);
            baseHeight += altarBonus * 45f;
        }

        // 4. Carve river channels
        float minDistToRiver = float.MaxValue;
        // Half width is taken from the nearest river segment, the average of its two vertex widths
        // with a floor of 34.
        float riverHalfWidth = 110f;

        for (int r = 0; r < _cachedRiverBounds.Length; r++)
        {
            var bounds = _cachedRiverBounds[r];

            // Check river bounding box overlap (expanded by 2.2x its widest half width)
            float expandedWidth = bounds.MaxHalfWidth * 2.2f;
            // Boxes are grown by 2.2× the river's widest half width. This covers the 1.9× blend
            // halo below, because a segment's average width never exceeds that maximum.
            if (px < bounds.MinX - expandedWidth || px > bounds.MaxX + expandedWidth ||
                py < bounds.MinY - expandedWidth || py > bounds.MaxY + expandedWidth)
            {
                continue;
            }

            if (bounds.Vertices != null)
            {
                var vertices = bounds.Vertices;
                for (int v = 0; v < vertices.Count - 1; v++)
                {
                    var v1 = vertices[v];
                    var v2 = vertices[v + 1];
                    float dist = DistanceToLineSegment(px, py, v1.X, v1.Y, v2.X, v2.Y);
                    if (dist < minDistToRiver)
                    {
                        minDistToRiver = dist;
                        riverHalfWidth = MathF.Max(34f, (v1.Width + v2.Width) * 0.5f);
                    }
                }
            }
        }

        // Example: half width 100 gives a channel edge at 88 and a blend that ends at 190 from the
        // centreline.
        float haloInner = riverHalfWidth * 0.88f;  // River bank edge
        float haloOuter = riverHalfWidth * 1.9f;  // Outer edge of the bank blend / start of natural terrain

        if (minDistToRiver < haloOuter)
        {
            if (minDistToRiver <= haloInner)
            {
                // Inside the channel: drop down towards the riverbed, never raising existing lower ground
                float t = minDistToRiver / MathF.Max(1f, haloInner);
                float channelHeight = Mathf.Lerp(-24f, 1.2f, t * t);
                baseHeight = MathF.Min(baseHeight, channelHeight);
            }
            else
            {
                // Natural terrain transition outside the bank edge
                float tFade = (minDistToRiver - haloInner) / MathF.Max(1f, (haloOuter - haloInner));
                float smoothFade = tFade * tFade * (3.0f - 2.0f * tFade);

                // Gradually blend out to natural terrain elevation
                baseHeight = Mathf.Lerp(1.2f, baseHeight, smoothFade);
            }
        }

        return baseHeight;
    }

    /// <summary>
    /// Builds two meshes from every natural river. The river is resampled at most 160 units apart
    /// with accumulated arc length, then each sample gets a perpendicular. A nine-point cross
    /// section feeds the trough mesh (bankSt), and five lanes at a fixed height feed the water
    /// ribbon (st).
    /// </summary>
    private void BuildRiverRibbonMeshes3D()
    {
        if (_riverRibbonMeshInstance == null || !GodotObject.IsInstanceValid(_riverRibbonMeshInstance))
            return;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        var bankSt = new SurfaceTool();
        bankSt.Begin(Mesh.PrimitiveType.Triangles);

        // The bank cross-section features 9 lateral points:
        // P0: Outer Left Wall (normX = -2.15)
        // P1: Inner Left Bank (normX = -1.35)
        // P2: Inner Left Water Corner (normX = -0.92)
        // P3: Left Center Flow Lane (normX = -0.45)
        // P4: Center Axis / Deepest Stream Depth (normX = 0.0)
        // P5: Right Center Flow Lane (normX = 0.45)
        // P6: Inner Right Water Corner (normX = 0.92)
        // P7: Inner Right Bank (normX = 1.35)
        // P8: Outer Right Wall (normX = 2.15)
        float[] normXValues = new float[] { -2.15f, -1.35f, -0.92f, -0.45f, 0.0f, 0.45f, 0.92f, 1.35f, 2.15f };
        // The offsets are multiples of OuterWidth, from the outer wall at ±2.15 in to the
        // centreline at 0.
        int numLat = normXValues.Length;

        // Water surface strips across the river width (0.0 at one bank, 1.0 at the other)
        float[] vNormLayers = new float[] { 0.0f, 0.2f, 0.5f, 0.8f, 1.0f };
        int numArcLayers = vNormLayers.Length;

        foreach (var river in WorldMapGenerator.NaturalRivers)
        {
            // A river needs at least two vertices to define a direction, so shorter ones are
            // skipped.
            if (river.Vertices == null || river.Vertices.Count < 2) continue;

            var chain = new List<(Vector2 Pos, float NormalWidth, float OuterWidth, float VCoord)>();
            float accumulatedDist = 0;

            for (int i = 0; i < river.Vertices.Count - 1; i++)
            {
                var v1 = river.Vertices[i];
                var v2 = river.Vertices[i + 1];
                var p1 = new Vector2(v1.X, v1.Y);
                var p2 = new Vector2(v2.X, v2.Y);
                float segDist = p1.DistanceTo(p2);

                // Example: a 500-unit segment gets ceil(500/160) = 4 samples at t = 0, 0.25, 0.5,
                // 0.75. The t = 1 point comes from the next segment's t = 0 or from the final
                // vertex appended after the loop.
                int subSteps = Math.Max(1, (int)Mathf.Ceil(segDist / 160.0f));
                for (int s = 0; s < subSteps; s++)
                {
                    float t = s / (float)subSteps;
                    var pos = p1.Lerp(p2, t);
                    // Width has a floor of 38. The outer width, 1.06× that, positions the trough
                    // cross section, while the water ribbon uses the plain width.
                    float w = Mathf.Max(38f, Mathf.Lerp(v1.Width, v2.Width, t));
                    float outerW = w * 1.06f; // widened immediate outer bank boundary
                    if (chain.Count > 0)
                    {
                        // VCoord is the running distance along the resampled centreline. It
                        // becomes the water UV.y, so the shader's flow scrolling follows the
                        // river.
                        accumulatedDist += chain[chain.Count - 1].Pos.DistanceTo(pos);
                    }
                    chain.Add((pos, w, outerW, accumulatedDist));
                }
            }

            // The inner loop never reaches t = 1, so the last vertex is appended here with its own
            // width and the remaining distance.
            var lastV = river.Vertices[river.Vertices.Count - 1];
            var lastP = new Vector2(lastV.X, lastV.Y);
            if (chain.Count > 0)
            {
                accumulatedDist += chain[chain.Count - 1].Pos.DistanceTo(lastP);
            }
            float lastW = Mathf.Max(38f, lastV.Width);
            float lastOuterW = lastW * 1.06f;
            chain.Add((lastP, lastW, lastOuterW, accumulatedDist));

            if (chain.Count < 2) continue;

            // Compute cross perpendicular directions
            var perpDirs = new Vector2[chain.Count];
            // Endpoints use a one-sided direction, and interior points average the incoming and
            // outgoing directions. If those cancel on a reversal, the outgoing direction is used.
            // Rotating the tangent by 90° gives the cross direction (−y, x).
            for (int i = 0; i < chain.Count; i++)
            {
                Vector2 dir;
                if (i == 0)
                {
                    dir = (chain[1].Pos - chain[0].Pos).Normalized();
                }
                else if (i == chain.Count - 1)
                {
                    dir = (chain[i].Pos - chain[i - 1].Pos).Normalized();
                }
                else
                {
                    var dirIn = (chain[i].Pos - chain[i - 1].Pos).Normalized();
                    var dirOut = (chain[i + 1].Pos - chain[i].Pos).Normalized();
                    dir = (dirIn + dirOut).Normalized();
                    if (dir.LengthSquared() < 0.001f) dir = dirOut;
                }
                perpDirs[i] = new Vector2(-dir.Y, dir.X);
            }

            // Precalculate 3D bank cross-section points
            var pPoints = new Vector3[chain.Count, numLat];
            var cPoints = new Color[chain.Count, numLat];

            for (int j = 0; j < chain.Count; j++)
            {
                var c = chain[j];
                var perp = perpDirs[j];

                // The outer wall points lie 2.15 × 1.06 ≈ 2.28 widths from the centre, outside the
                // 1.9× halo GetWorldHeightAt carves for the same width, so they usually sample
                // uncarved ground. Heights have a floor of 2.
                var pLeftOuter = c.Pos + perp * (c.OuterWidth * normXValues[0]);
                var pRightOuter = c.Pos + perp * (c.OuterWidth * normXValues[numLat - 1]);

                float outerHLeft = Mathf.Max(2.0f, GetWorldHeightAt(pLeftOuter.X, pLeftOuter.Y));
                float outerHRight = Mathf.Max(2.0f, GetWorldHeightAt(pRightOuter.X, pRightOuter.Y));

                // Colours are sampled with the height floored at 10, so the silt tint
                // GetWorldVertexColor applies below 5 never reaches the rim.
                Color outerCLeft = GetWorldVertexColor(pLeftOuter.X, pLeftOuter.Y, Mathf.Max(10.0f, outerHLeft));
                Color outerCRight = GetWorldVertexColor(pRightOuter.X, pRightOuter.Y, Mathf.Max(10.0f, outerHRight));

                for (int k = 0; k < numLat; k++)
                {
                    float normX = normXValues[k];

                    var pPos2D = c.Pos + perp * (c.OuterWidth * normX);
                    bool isLeftSide = normX < 0.0f;
                    float outerH = isLeftSide ? outerHLeft : outerHRight;
                    Color outerC = isLeftSide ? outerCLeft : outerCRight;
                    float absX = Mathf.Abs(normX);

                    float hTarget;
                    Color cTarget;

                    // Bands by |offset|: ±2.15 drops to ground height − 0.2 to tuck under the
                    // terrain; ±1.35 is a rim 3 above ground (floor 13.5); ±0.92 is a water corner
                    // at 1.6; ±0.45 sits at −18 and the centreline at −24.
                    if (absX >= 1.9f)
                    {
                        // Outer wall base anchor: clamp back down to outer terrain height - 0.2m
                        // so the surrounding ground meets the ribbon rim.
                        hTarget = Mathf.Max(1.5f, outerH - 0.2f);
                        cTarget = outerC;
                    }
                    else if (absX >= 1.2f)
                    {
                        // Ribbon rim raised to outer terrain height + 3.0m
                        hTarget = Mathf.Max(13.5f, outerH + 3.0f);
                        cTarget = outerC.Lerp(new Color(0.28f, 0.36f, 0.22f), 0.35f);
                    }
                    else if (absX >= 0.8f)
                    {
                        // Steep gradient section bathed in strong ambient occlusion
                        hTarget = 1.6f;
                        cTarget = outerC.Lerp(new Color(0.36f, 0.33f, 0.26f, 1f), 0.68f);
                    }
                    else
                    {
                        // Inner riverbed: deepest along the center lane
                        const float riverMinH = -24.0f;
                        hTarget = absX < 0.2f ? riverMinH : -18.0f;
                        cTarget = new Color(0.14f, 0.18f, 0.22f, 1f);
                    }

                    // Map Y is negated here to match the ground mesh.
                    pPoints[j, k] = new Vector3(pPos2D.X, -pPos2D.Y, hTarget);
                    cPoints[j, k] = cTarget;
                }
            }

            // Stitch continuous surfaces (CCW winding)
            for (int i = 0; i < chain.Count - 1; i++)
            {
                var c1 = chain[i];
                var c2 = chain[i + 1];
                var perp1 = perpDirs[i];
                var perp2 = perpDirs[i + 1];
                // Arc length times 0.0028 gives one V unit per about 357 units downstream, and the
                // shader multiplies it again per flow layer.
                float vIn = c1.VCoord * 0.0028f;
                float vIn2 = c2.VCoord * 0.0028f;

                // Stitch horizontal segment faces
                for (int k = 0; k < numLat - 1; k++)
                {
                    // Seg1 and Seg2 vertices
                    var v_i_k = pPoints[i, k];
                    var v_i_k1 = pPoints[i, k + 1];
                    var v_i2_k = pPoints[i + 1, k];
                    var v_i2_k1 = pPoints[i + 1, k + 1];

                    var col_i_k = cPoints[i, k];
                    var col_i_k1 = cPoints[i, k + 1];
                    var col_i2_k = cPoints[i + 1, k];
                    var col_i2_k1 = cPoints[i + 1, k + 1];

                    // Triangle 1: i,k -> i+1,k -> i,k+1
                    bankSt.SetColor(col_i_k);
                    // Bank UVs are world position divided by 2048, so the ground shader's detail
                    // texture follows world space rather than the river's length.
                    bankSt.SetUV(new Vector2(v_i_k.X / 2048.0f, -v_i_k.Y / 2048.0f));
                    bankSt.AddVertex(v_i_k);

                    bankSt.SetColor(col_i2_k);
                    bankSt.SetUV(new Vector2(v_i2_k.X / 2048.0f, -v_i2_k.Y / 2048.0f));
                    bankSt.AddVertex(v_i2_k);

                    bankSt.SetColor(col_i_k1);
                    bankSt.SetUV(new Vector2(v_i_k1.X / 2048.0f, -v_i_k1.Y / 2048.0f));
                    bankSt.AddVertex(v_i_k1);

                    // Triangle 2: i,k+1 -> i+1,k -> i+1,k+1
                    bankSt.SetColor(col_i_k1);
                    bankSt.SetUV(new Vector2(v_i_k1.X / 2048.0f, -v_i_k1.Y / 2048.0f));
                    bankSt.AddVertex(v_i_k1);

                    bankSt.SetColor(col_i2_k);
                    bankSt.SetUV(new Vector2(v_i2_k.X / 2048.0f, -v_i2_k.Y / 2048.0f));
                    bankSt.AddVertex(v_i2_k);

                    bankSt.SetColor(col_i2_k1);
                    bankSt.SetUV(new Vector2(v_i2_k1.X / 2048.0f, -v_i2_k1.Y / 2048.0f));
                    bankSt.AddVertex(v_i2_k1);
                }

                // Stitch water surface ribbon strips
                for (int arc = 0; arc < numArcLayers - 1; arc++)
                {
                    float vNormArcIn = vNormLayers[arc];
                    float vNormArcOut = vNormLayers[arc + 1];

                    // Maps lane fractions 0..1 to −1..1 widths. The water spans ±NormalWidth,
                    // which lies between the 1.6-high water corners (±0.975 NormalWidth) and the
                    // rim (±1.43 NormalWidth).
                    float dnormLeftIn = (vNormArcIn - 0.5f) * 2.0f;
                    float dnormLeftOut = (vNormArcOut - 0.5f) * 2.0f;

                    // Normal widths and U-texture coordinates
                    Vector2 p1LeftIn = c1.Pos + perp1 * (c1.NormalWidth * dnormLeftIn);
                    Vector2 p1LeftOut = c1.Pos + perp1 * (c1.NormalWidth * dnormLeftOut);
                    Vector2 p2LeftIn = c2.Pos + perp2 * (c2.NormalWidth * dnormLeftIn);
                    Vector2 p2LeftOut = c2.Pos + perp2 * (c2.NormalWidth * dnormLeftOut);

                    // The water surface is flat at height 3.6. It sits above the 1.6 corners and
                    // below the rim of at least 13.5, so the trough's upper walls hold it.
                    var v1L = new Vector3(p1LeftIn.X, -p1LeftIn.Y, 3.6f);
                    var v2L = new Vector3(p1LeftOut.X, -p1LeftOut.Y, 3.6f);
                    var v3L = new Vector3(p2LeftIn.X, -p2LeftIn.Y, 3.6f);
                    var v4L = new Vector3(p2LeftOut.X, -p2LeftOut.Y, 3.6f);
                    // A fixed upward normal, so all lighting detail comes from the shader's
                    // scrolling normal map.
                    var n3 = new Vector3(0, 0, 1);

                    // Triangle 1 (CCW)
                    st.SetNormal(n3);
                    // The U value is the lane fraction and V the scaled arc length, matching the
                    // shader's bank_dist and flow math.
                    st.SetUV(new Vector2(vNormArcIn, vIn));
                    st.AddVertex(v1L);

                    st.SetNormal(n3);
                    st.SetUV(new Vector2(vNormArcIn, vIn2));
                    st.AddVertex(v3L);

                    st.SetNormal(n3);
                    st.SetUV(new Vector2(vNormArcOut, vIn));
                    st.AddVertex(v2L);

                    // Triangle 2 (CCW)
                    st.SetNormal(n3);
                    st.SetUV(new Vector2(vNormArcOut, vIn));
                    st.AddVertex(v2L);

                    st.SetNormal(n3);
                    st.SetUV(new Vector2(vNormArcIn, vIn2));
                    st.AddVertex(v3L);

                    st.SetNormal(n3);
                    st.SetUV(new Vector2(vNormArcOut, vIn2));
                    st.AddVertex(v4L);
                }
            }
        }

        // Commit bank wall mesh to the terrain material
        if (_riverBankMeshInstance != null && GodotObject.IsInstanceValid(_riverBankMeshInstance))
        {
            // Tangents give the ground shader's NORMAL_MAP a tangent frame on the bank walls.
            bankSt.GenerateNormals();
            bankSt.GenerateTangents();
            _riverBankMeshInstance.Mesh = bankSt.Commit();
        }

        // The water vertices carry explicit normals. Tangents are generated from them and the UVs
        // for the flow normal map.
        st.GenerateTangents();
        _riverRibbonMeshInstance.Mesh = st.Commit();
    }

    /// <summary>
    /// Replaces all bridge nodes with one generated bridge per river crossing. Each bridge spans
    /// across the river's flow direction, with its end heights taken from the terrain.
    /// </summary>
    private void BuildRiverBridges3D()
    {
        if (_bridges3DContainer == null || !GodotObject.IsInstanceValid(_bridges3DContainer))
        {
            _bridges3DContainer = new Node3D { Name = "Bridges3D" };
            AddChild(_bridges3DContainer);
        }

        // Clean up existing bridge instances
        foreach (var child in _bridges3DContainer.GetChildren())
            child.QueueFree();

        if (_bridgeMaterial == null)
        {
            _bridgeMaterial = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Roughness = 0.84f,
                Metallic = 0.06f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled
            };
        }

        int bridgeCount = 0;
        foreach (var crossing in WorldMapGenerator.RiverCrossings)
        {
            var dir = new Vector2(crossing.DirX, crossing.DirY);
            // A near-zero direction falls back to +X, so a bridge is still built with a defined
            // orientation.
            if (dir.LengthSquared() < 0.001f) dir = new Vector2(1f, 0f);
            else dir = dir.Normalized();

            var perp = new Vector2(-dir.Y, dir.X);
            // Length is the river width (floor 70) plus 320 units of bank clearance. For example,
            // width 100 gives a 420-unit bridge with ends 210 units from the crossing.
            float riverWidth = Mathf.Max(70f, crossing.RiverWidth);
            float extra = 320f; // Clear bank clearance
            float bridgeLength = riverWidth + extra;
            float halfLength = bridgeLength * 0.5f;

            var pA = new Vector2(crossing.X - perp.X * halfLength, crossing.Y - perp.Y * halfLength);
            var pB = new Vector2(crossing.X + perp.X * halfLength, crossing.Y + perp.Y * halfLength);

            // End heights have a floor of 28, so abutments never sink into a carved channel at the
            // ends.
            float hA = Mathf.Max(28f, GetWorldHeightAt(pA.X, pA.Y));
            float hB = Mathf.Max(28f, GetWorldHeightAt(pB.X, pB.Y));

            // Width 145 or more gives variant 0 (two piers and end columns), 92 or more gives
            // variant 1 (one central support), and anything narrower gives variant 2 (two wooden
            // posts). Width 100 gives variant 1.
            int variant = riverWidth >= 145f ? 0 : (riverWidth >= 92f ? 1 : 2);
            var bridgeMesh = CreateBridgeVariantMesh(variant, bridgeLength, hA, hB);

            // The mesh is built along local X. Rotating by atan2(−perp.Y, perp.X) about Z points
            // local X along the 3D cross direction (perp.X, −perp.Y).
            float rotAngle = Mathf.Atan2(-perp.Y, perp.X);
            var meshInstance = new MeshInstance3D
            {
                Name = $"Bridge3D_{crossing.RiverId}_{bridgeCount}_V{variant}",
                Mesh = bridgeMesh,
                MaterialOverride = _bridgeMaterial,
                Position = new Vector3(crossing.X, -crossing.Y, 0f),
                Rotation = new Vector3(0f, 0f, rotAngle),
                VisibilityRangeEnd = 42000.0f,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled
            };

            _bridges3DContainer.AddChild(meshInstance);
            bridgeCount++;
        }

        GD.Print($"[WorldMapTerrain3D] Spawned {bridgeCount} 3D arch bridges across river crossings.");
    }

    /// <summary>
    /// Builds a bridge in local space: X runs from −halfLength to +halfLength, Y across the deck,
    /// and Z is absolute height. The deck is 12 skewed segments with parapets, followed by
    /// abutments and variant-specific supports.
    /// </summary>
    private static ArrayMesh CreateBridgeVariantMesh(int variant, float bridgeLength, float hA, float hB)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        float halfLength = bridgeLength * 0.5f;
        float deckWidth = variant == 0 ? 96f : (variant == 1 ? 82f : 68f);
        float halfWidth = deckWidth * 0.5f;

        float archRise = variant == 0 ? 46f : (variant == 1 ? 38f : 30f);
        float deckThick = variant == 2 ? 9f : 13f;
        float parapetHeight = variant == 1 ? 15f : (variant == 2 ? 11f : 13f);
        float parapetInset = variant == 2 ? 5.5f : 8.5f;

        Color stoneTop = variant == 1 ? new Color(0.58f, 0.55f, 0.50f, 1f) : new Color(0.52f, 0.49f, 0.45f, 1f);
        Color stoneSide = stoneTop.Darkened(0.24f);
        Color wood = variant == 2 ? new Color(0.46f, 0.31f, 0.18f, 1f) : new Color(0.48f, 0.46f, 0.42f, 1f);
        Color ironBand = variant == 2 ? new Color(0.38f, 0.24f, 0.13f, 1f) : stoneTop.Lightened(0.08f);

        // 1. Main tiled deck surface with smooth arch
        int segments = 12;
        for (int i = 0; i < segments; i++)
        {
            float t0 = i / (float)segments;
            float t1 = (i + 1) / (float)segments;

            float x0 = Mathf.Lerp(-halfLength, halfLength, t0);
            float x1 = Mathf.Lerp(-halfLength, halfLength, t1);

            // 4t(1 − t) is a parabola equal to 0 at the ends and 1 at t = 0.5, so the deck peaks
            // archRise above the end-height line. For variant 0 that is +46 at midspan.
            float chordSag0 = 4f * t0 * (1f - t0) * archRise;
            float chordSag1 = 4f * t1 * (1f - t1) * archRise;

            float zEnd0 = Mathf.Lerp(hA, hB, t0) + chordSag0;
            float zEnd1 = Mathf.Lerp(hA, hB, t1) + chordSag1;

            // Segment fractional position representing plank groups
            float plank0 = (t0 * (variant == 0 ? 3f : (variant == 1 ? 2f : 3f))) % 1f;
            float plank1 = (t1 * (variant == 0 ? 3f : (variant == 1 ? 2f : 3f))) % 1f;
            float curve0 = Mathf.Sin(plank0 * Mathf.Pi) * (archRise * 0.45f);
            float curve1 = Mathf.Sin(plank1 * Mathf.Pi) * (archRise * 0.45f);

            // zTop0 and zTop1 are passed as the box bottom, the deck underside. At a plank group
            // boundary in variant 0 the underside is 13 + 17.48 below the deck top; at a group
            // midpoint it is 20.7 higher.
            float zTop0 = zEnd0 - deckThick - (archRise * 0.38f - curve0);
            float zTop1 = zEnd1 - deckThick - (archRise * 0.38f - curve1);

            // Top, Bottom, and Sides
            AddSkewedBox(st, x0, x1, -halfWidth, halfWidth, zTop0, zEnd0, zTop1, zEnd1, wood, wood, stoneTop);

            // Low parapet left
            AddSkewedBox(st, x0, x1, -halfWidth, -halfWidth + parapetInset, zEnd0, zEnd0 + parapetHeight, zEnd1, zEnd1 + parapetHeight, ironBand, ironBand.Darkened(0.12f), stoneTop);
            // Low parapet right
            AddSkewedBox(st, x0, x1, halfWidth - parapetInset, halfWidth, zEnd0, zEnd0 + parapetHeight, zEnd1, zEnd1 + parapetHeight, ironBand, ironBand.Darkened(0.12f), stoneTop);
        }

        // 2. Stone abutments at each end
        float abutLen = bridgeLength * 0.16f;
        AddAxisBox(st, -halfLength - 12f, -halfLength + abutLen, -halfWidth - 6f, halfWidth + 6f, -28f, hA + 8f, stoneSide);
        AddAxisBox(st, halfLength - abutLen, halfLength + 12f, -halfWidth - 6f, halfWidth + 6f, -28f, hB + 8f, stoneSide);

        // Support tops are measured from the higher end plus the arch rise, so pier tops stay
        // 10–14 units below that point.
        float mountZ = Mathf.Max(hA, hB) + archRise;
        if (variant == 0)
        {
            // Stone Arch Bridge piers
            float piersX = -halfLength * 0.33f;
            float piersX2 = halfLength * 0.33f;
            AddAxisBox(st, piersX - 22f, piersX + 22f, -halfWidth - 10f, halfWidth + 10f, -38f, mountZ - 14f, stoneSide);
            AddAxisBox(st, piersX2 - 22f, piersX2 + 22f, -halfWidth - 10f, halfWidth + 10f, -38f, mountZ - 14f, stoneSide);

            // Low parapet columns at ends
            float colH = 28f;
            AddAxisBox(st, -halfLength - 10f, -halfLength + 14f, -halfWidth - 8f, -halfWidth + 12f, hA, hA + colH, stoneTop.Lightened(0.12f));
            AddAxisBox(st, -halfLength - 10f, -halfLength + 14f, halfWidth - 12f, halfWidth + 8f, hA, hA + colH, stoneTop.Lightened(0.12f));
            AddAxisBox(st, halfLength - 14f, halfLength + 10f, -halfWidth - 8f, -halfWidth + 12f, hB, hB + colH, stoneTop.Lightened(0.12f));
            AddAxisBox(st, halfLength - 14f, halfLength + 10f, halfWidth - 12f, halfWidth + 8f, hB, hB + colH, stoneTop.Lightened(0.12f));
        }
        else if (variant == 1)
        {
            // Single middle support
            AddAxisBox(st, -24f, 24f, -halfWidth - 10f, halfWidth + 10f, -38f, mountZ - 12f, stoneSide);
        }
        else
        {
            // Planked footbridge posts
            float suspX = halfLength * 0.46f;
            Color ropeDark = new Color(0.34f, 0.21f, 0.11f, 1f);
            AddAxisBox(st, -suspX - 9f, -suspX + 9f, -halfWidth + 2f, halfWidth - 2f, -36f, mountZ - 10f, ropeDark);
            AddAxisBox(st, suspX - 9f, suspX + 9f, -halfWidth + 2f, halfWidth - 2f, -36f, mountZ - 10f, ropeDark);
        }

        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Emits a six-faced box. Its bottom and top heights can differ between x0 and x1, so each deck
    /// segment can follow the arch. The top uses topCol, the two Y faces sideCol, and the bottom
    /// and both X end faces botCol.
    /// </summary>
    private static void AddSkewedBox(SurfaceTool st, float x0, float x1, float y0, float y1, float zBot0, float zTop0, float zBot1, float zTop1, Color topCol, Color sideCol, Color botCol)
    {
        var v000 = new Vector3(x0, y0, zBot0);
        var v001 = new Vector3(x1, y0, zBot1);
        var v010 = new Vector3(x0, y1, zBot0);
        var v011 = new Vector3(x1, y1, zBot1);

        var v100 = new Vector3(x0, y0, zTop0);
        var v101 = new Vector3(x1, y0, zTop1);
        var v110 = new Vector3(x0, y1, zTop0);
        var v111 = new Vector3(x1, y1, zTop1);

        // Top Face (CCW)
        AddQuad(st, v100, v101, v111, v110, topCol);
        // Bottom Face (CCW reversed)
        AddQuad(st, v010, v011, v001, v000, botCol);
        // Side Face Y-minus (CCW)
        AddQuad(st, v000, v001, v101, v100, sideCol);
        // Side Face Y-plus (CCW)
        AddQuad(st, v011, v010, v110, v111, sideCol);
        // Side Face X-minus (CCW)
        AddQuad(st, v010, v000, v100, v110, botCol);
        // Side Face X-plus (CCW)
        AddQuad(st, v001, v011, v111, v101, botCol);
    }

    /// <summary>
    /// Level box with a flat top and bottom. The top is lightened 6 percent and the bottom darkened
    /// 14 percent to suggest lighting before normals are applied.
    /// </summary>
    private static void AddAxisBox(SurfaceTool st, float x0, float x1, float y0, float y1, float z0, float z1, Color col)
    {
        Color topCol = col.Lightened(0.06f);
        Color botCol = col.Darkened(0.14f);
        Color sideCol = col;
        AddSkewedBox(st, x0, x1, y0, y1, z0, z1, z0, z1, topCol, sideCol, botCol);
    }

    /// <summary>
    /// Splits a quad into triangles a-b-c and a-c-d, so the winding follows the argument order.
    /// Every vertex gets the same flat colour.
    /// </summary>
    private static void AddQuad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
    {
        st.SetColor(col);
        st.AddVertex(a);
        st.SetColor(col);
        st.AddVertex(b);
        st.SetColor(col);
        st.AddVertex(c);

        st.SetColor(col);
        st.AddVertex(a);
        st.SetColor(col);
        st.AddVertex(c);
        st.SetColor(col);
        st.AddVertex(d);
    }

    /// <summary>
    /// Scatters trees on a jittered 285-unit grid with an RNG seeded from the world seed.
    /// Candidates are filtered by territory, biome noise threshold, distance from the territory
    /// centre, placement blocking, height band and nearby crossings. Survivors are bucketed into
    /// 4×3 map chunks, each becoming one MultiMeshInstance3D.
    /// </summary>
    private void BuildForestMultiMeshes3D()
    {
        EnsureNoises();
        if (_forests3DContainer == null || !GodotObject.IsInstanceValid(_forests3DContainer))
        {
            _forests3DContainer = new Node3D { Name = "Forests3D" };
            AddChild(_forests3DContainer);
        }

        // Clear existing forest MultiMesh instances
        foreach (var child in _forests3DContainer.GetChildren())
            child.QueueFree();

        if (_sharedTreeMesh == null)
        {
            _sharedTreeMesh = CreateLowPolyTreeMesh();
        }

        // Bucketing parameters: 4x3 spatial grid for Frustum Culling per MultiMeshInstance3D
        float chunkW = MapWidth / 4f;
        float chunkH = MapHeight / 3f;
        var buckets = new List<Transform3D>[4, 3];
        var colorBuckets = new List<Color>[4, 3];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                buckets[i, j] = new List<Transform3D>(320);
                colorBuckets[i, j] = new List<Color>(320);
            }
        }

        // The same seed gives the same forest only while the order and number of RNG draws stays
        // the same. Draws happen before some filters and after others, so adding, removing or
        // reordering draws or filters changes every later tree.
        var rng = new Random(WorldMapGenerator.CurrentWorldSeed ^ 1597463007);
        // Grid lines run from 950 in from each edge, giving 162 columns × 89 rows = 14,418
        // candidates. The jitter is ±0.41 × 285 ≈ ±117 units.
        float spacing = 285f;
        int totalTrees = 0;
        string? blockedBy = null;

        for (float yLine = 950f; yLine < MapHeight - 950f; yLine += spacing)
        {
            for (float xLine = 950f; xLine < MapWidth - 950f; xLine += spacing)
            {
                float px = xLine + (float)(rng.NextDouble() - 0.5) * spacing * 0.82f;
                float py = yLine + (float)(rng.NextDouble() - 0.5) * spacing * 0.82f;

                var territory = WorldMapGenerator.GetTerritoryAt(px, py);
                // No territory or a dark-realm territory means no trees.
                if (territory == null || territory.IsDarkRealm) continue;

                // Biome-specific tree placement thresholds/densities
                float density;
                switch (territory.Biome)
                {
                    // A tree is placed where the combined noise is at least this value. Lower
                    // thresholds mean denser forest, so AncientSylvan, at -0.04, passes most
                    // samples.
                    case BiomeType.AncientSylvan: density = -0.04f; break;
                    case BiomeType.MysticGlades: density = 0.02f; break;
                    case BiomeType.Plains: density = 0.10f; break;
                    case BiomeType.SilverRiverlands: density = 0.12f; break;
                    case BiomeType.VerdantWetlands: density = 0.10f; break;
                    case BiomeType.DragonHighlands: density = 0.16f; break;
                    case BiomeType.IronRidge: density = 0.18f; break;
                    case BiomeType.EmeraldMeadows: density = 0.20f; break;
                    case BiomeType.AmberSteppes: density = 0.30f; break;
                    default: density = 0.38f; break;
                }

                // Weighted 65 percent broad density noise and 35 percent ridge noise at half
                // scale. The sample becomes a tree only if this reaches the biome threshold above.
                float cNoise = _forestDensityNoise!.GetNoise2D(px, py) * 0.65f + _fineRidgeNoise!.GetNoise2D(px * 0.5f, py * 0.5f) * 0.35f;
                if (cNoise < density) continue;

                // Distance from capital hold center (avoid trees right at castles)
                float distToCapital = MathF.Sqrt((px - territory.CenterX) * (px - territory.CenterX) + (py - territory.CenterY) * (py - territory.CenterY));
                // Keeps a 560-unit clearing around each territory's centre.
                if (distToCapital < 560f) continue;

                if (WorldMapGenerator.IsPlacementBlocked(px, py, out blockedBy, 135f)) continue;

                float h = GetWorldHeightAt(px, py);
                // Limits trees to heights 4.5–165, keeping them out of carved channels and off
                // high mountain ground.
                if (h < 4.5f || h > 165f) continue; // only in valley floors and lowland foothills

                // Also check river crossings & bridges so we don't plant trees on bridges!
                bool onBridge = false;
                // Any crossing within 340 units rejects the tree. The check compares squared
                // distances to avoid a square root per crossing.
                foreach (var c in WorldMapGenerator.RiverCrossings)
                {
                    if ((px - c.X) * (px - c.X) + (py - c.Y) * (py - c.Y) < (340f * 340f))
                    {
                        onBridge = true;
                        break;
                    }
                }
                if (onBridge) continue;

                // Compute chunk indices
                int chunkX = Math.Clamp((int)(px / chunkW), 0, 3);
                int chunkY = Math.Clamp((int)(py / chunkH), 0, 2);
                // Since each MultiMeshInstance3D shares Position (chunk centroid),
                // transform vertices must be relative to the chunk centroid.
                float cx = (chunkX + 0.5f) * chunkW;
                float cy = (chunkY + 0.5f) * chunkH;

                // Deterministic slight scale & rotation
                float scaleXY = 0.85f + (float)rng.NextDouble() * 0.55f;
                float scaleZ = 0.88f + (float)rng.NextDouble() * 0.65f;
                float rotZ = (float)rng.NextDouble() * Mathf.Pi * 2f;

                var basis = Basis.FromEuler(new Vector3(0f, 0f, rotZ))
                    .Scaled(new Vector3(scaleXY, scaleXY, scaleZ));

                // Local offset with Y negated. Z is the absolute terrain height because the chunk
                // node sits at z = 0.
                var t = new Transform3D(basis, new Vector3(px - cx, -(py - cy), h));

                // Biome-tinted greens
                float colorVar = 0.86f + (float)rng.NextDouble() * 0.28f;
                Color col;
                switch (territory.Biome)
                {
                    case BiomeType.AncientSylvan:
                        col = new Color(0.75f * colorVar, 0.96f * colorVar, 0.78f * colorVar, 1f);
                        break;
                    case BiomeType.MysticGlades:
                        col = new Color(0.72f * colorVar, 1f * colorVar, 0.88f * colorVar, 1f);
                        break;
                    case BiomeType.GraniteBadlands:
                    case BiomeType.AmberSteppes:
                        col = new Color(0.98f * colorVar, 0.9f * colorVar, 0.68f * colorVar, 1f);
                        break;
                    default:
                        col = new Color(0.84f * colorVar, 0.96f * colorVar, 0.8f * colorVar, 1f);
                        break;
                }

                buckets[chunkX, chunkY].Add(t);
                colorBuckets[chunkX, chunkY].Add(col);
                totalTrees++;
            }
        }

        // Instantiate 3D MultiMeshes (12 chunks)
        for (int chunkX = 0; chunkX < 4; chunkX++)
        {
            for (int chunkY = 0; chunkY < 3; chunkY++)
            {
                var bucket = buckets[chunkX, chunkY];
                var cBucket = colorBuckets[chunkX, chunkY];
                // Empty chunks create no node, so fewer than 12 instances can exist.
                if (bucket.Count == 0) continue;

                float cx = (chunkX + 0.5f) * chunkW;
                float cy = (chunkY + 0.5f) * chunkH;

                // TransformFormat and UseColors are set before InstanceCount in the initializer,
                // because Godot only lets those formats change while the instance count is zero.
                var mm = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = _sharedTreeMesh,
                    InstanceCount = bucket.Count
                };

                for (int i = 0; i < bucket.Count; i++)
                {
                    mm.SetInstanceTransform(i, bucket[i]);
                    mm.SetInstanceColor(i, cBucket[i]);
                }

                var instance = new MultiMeshInstance3D
                {
                    Name = $"ForestChunk_{chunkX}_{chunkY}",
                    Multimesh = mm,
                    Position = new Vector3(cx, -cy, 0f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    VisibilityRangeEnd = 42000.0f,
                    VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled
                };

                _forests3DContainer.AddChild(instance);
            }
        }

        GD.Print($"[WorldMapTerrain3D] Scattered {totalTrees} 3D low-poly trees across {12} frustum-culled MultiMesh chunks.");
    }

    /// <summary>
    /// Three open frustums around Z make a trunk (−4 to 32) and two overlapping canopy tiers (22–78
    /// and 54–118). The tree material is attached to surface 0, so every MultiMesh using this mesh
    /// shares it.
    /// </summary>
    private ArrayMesh CreateLowPolyTreeMesh()
    {
        if (_treeMaterial == null)
        {
            _treeMaterial = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Roughness = 0.88f,
                Metallic = 0.02f,
                CullMode = BaseMaterial3D.CullModeEnum.Back
            };
        }

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        var trunkColor = new Color(0.36f, 0.23f, 0.13f, 1f);
        var shadowG = new Color(0.14f, 0.38f, 0.16f, 1f);
        var baseG = new Color(0.22f, 0.52f, 0.22f, 1f);

        AddConeZ(st, 6, 8.5f, 5.0f, -4f, 32f, trunkColor);
        AddConeZ(st, 7, 38f, 4.0f, 22f, 78f, shadowG);
        AddConeZ(st, 7, 28f, 0.8f, 54f, 118f, baseG);

        st.GenerateNormals();
        var mesh = st.Commit();
        mesh.SurfaceSetMaterial(0, _treeMaterial);
        return mesh;
    }

    /// <summary>
    /// Builds the side wall of a frustum around the Z axis, with no caps. Each side is shaded
    /// 0.9–1.0 by the cosine of its start angle, a fixed light-and-dark side baked into the vertex
    /// colour.
    /// </summary>
    private static void AddConeZ(SurfaceTool st, int sides, float rBot, float rTop, float zBot, float zTop, Color col)
    {
        for (int s = 0; s < sides; s++)
        {
            float angle0 = (s / (float)sides) * Mathf.Pi * 2f;
            float angle1 = ((s + 1) / (float)sides) * Mathf.Pi * 2f;

            var vb0 = new Vector3(MathF.Cos(angle0) * rBot, MathF.Sin(angle0) * rBot, zBot);
            var vb1 = new Vector3(MathF.Cos(angle1) * rBot, MathF.Sin(angle1) * rBot, zBot);
            var vt0 = new Vector3(MathF.Cos(angle0) * rTop, MathF.Sin(angle0) * rTop, zTop);
            var vt1 = new Vector3(MathF.Cos(angle1) * rTop, MathF.Sin(angle1) * rTop, zTop);

            float shading = 0.9f + 0.1f * MathF.Cos(angle0);
            Color shadedCol = new Color(col.R * shading, col.G * shading, col.B * shading, 1f);

            AddQuad(st, vb0, vt0, vt1, vb1, shadedCol);
        }
    }

    /// <summary>
    /// Returns the vertex tint for a map point and height. It starts from a biome colour (with a
    /// per-territory brightness jitter), shifts toward drier or wetter by macro noise, blends
    /// toward snow or rock by height and region, and adds silt below 5. Points outside the map get
    /// a dark water colour.
    /// </summary>
    public Color GetWorldVertexColor(float px, float py, float h)
    {
        EnsureNoises();
        if (px < 0 || px > MapWidth || py < 0 || py > MapHeight)
        {
            return new Color(0.06f, 0.10f, 0.16f, 1f);
        }

        var territory = WorldMapGenerator.GetTerritoryAt(px, py);
        Color baseColor;
        if (territory != null)
        {
            if (territory.IsDarkRealm)
            {
                baseColor = new Color(0.12f, 0.05f, 0.18f, 1f);
            }
            else
            {
                switch (territory.Biome)
            {
                case BiomeType.FrostpeakSummit:
                    baseColor = new Color(0.78f, 0.86f, 0.92f, 1f);
                    break;
                case BiomeType.NetherBorderlands:
                    baseColor = new Color(0.16f, 0.08f, 0.22f, 1f);
                    break;
                case BiomeType.ObsidianCrags:
                    baseColor = new Color(0.20f, 0.14f, 0.24f, 1f);
                    break;
                case BiomeType.IronRidge:
                    baseColor = new Color(0.26f, 0.38f, 0.22f, 1f);
                    break;
                case BiomeType.DragonHighlands:
                    baseColor = new Color(0.36f, 0.40f, 0.22f, 1f);
                    break;
                case BiomeType.AncientSylvan:
                    baseColor = new Color(0.12f, 0.38f, 0.16f, 1f);
                    break;
                case BiomeType.GoldenSavanna:
                    baseColor = new Color(0.42f, 0.20f, 0.14f, 1f);
                    break;
                case BiomeType.ScorchedCaldera:
                    baseColor = new Color(0.44f, 0.28f, 0.18f, 1f);
                    break;
                case BiomeType.GraniteBadlands:
                    baseColor = new Color(0.46f, 0.44f, 0.20f, 1f);
                    break;
                case BiomeType.AmberSteppes:
                    baseColor = new Color(0.38f, 0.42f, 0.20f, 1f);
                    break;
                case BiomeType.Plains:
                    baseColor = new Color(0.22f, 0.50f, 0.20f, 1f);
                    break;
                case BiomeType.SilverRiverlands:
                    baseColor = new Color(0.18f, 0.48f, 0.24f, 1f);
                    break;
                case BiomeType.VerdantWetlands:
                    baseColor = new Color(0.16f, 0.40f, 0.26f, 1f);
                    break;
                case BiomeType.EmeraldMeadows:
                    baseColor = new Color(0.25f, 0.48f, 0.22f, 1f);
                    break;
                case BiomeType.MysticGlades:
                    baseColor = new Color(0.16f, 0.44f, 0.32f, 1f);
                    break;
                default:
                    baseColor = new Color(0.22f, 0.46f, 0.22f, 1f);
                    break;
                }

                // The territory id gives a brightness factor of 0.95–1.05. For example, id 1 gives
                // 37 % 11 = 4, so the factor is 0.99.
                float localVar = 0.95f + (territory.Id * 37 % 11) / 100.0f;
                baseColor = new Color(baseColor.R * localVar, baseColor.G * localVar, baseColor.B * localVar, 1f);
            }
        }
        else
        {
            baseColor = new Color(0.20f, 0.44f, 0.22f, 1f);
        }

        float noiseVal = _macroNoise!.GetNoise2D(px, py);
        // Only noise beyond ±0.15 shifts the tint, by 1.2× the excess and capped at 35 percent. A
        // value of 0.4 blends 30 percent toward the dry colour.
        if (noiseVal > 0.15f)
        {
            var drier = new Color(0.42f, 0.52f, 0.20f, 1f);
            baseColor = baseColor.Lerp(drier, Mathf.Clamp((noiseVal - 0.15f) * 1.2f, 0f, 0.35f));
        }
        else if (noiseVal < -0.15f)
        {
            var wetter = new Color(0.14f, 0.28f, 0.15f, 1f);
            baseColor = baseColor.Lerp(wetter, Mathf.Clamp((-noiseVal - 0.15f) * 1.2f, 0f, 0.35f));
        }

        // Snow or rocky peaks above 180m, rocky outcrops from 75m
        bool isGlacialZone = (py < 4000f || (territory != null && territory.Biome == BiomeType.FrostpeakSummit));
        if (h > 180.0f)
        {
            var distFactor = Mathf.Clamp((h - 180.0f) / 110.0f, 0f, 1f);
            if (isGlacialZone)
            {
                var snow = new Color(0.92f, 0.95f, 0.98f, 1f);
                baseColor = baseColor.Lerp(snow, distFactor * 0.92f);
            }
            else
            {
                Color peakRocky;
                if (territory != null && (territory.Biome == BiomeType.ScorchedCaldera || territory.Biome == BiomeType.GoldenSavanna))
                {
                    peakRocky = new Color(0.26f, 0.16f, 0.12f, 1f);
                    baseColor = baseColor.Lerp(peakRocky, distFactor * 0.85f);
                }
                else if (territory != null && (territory.IsDarkRealm || territory.Biome == BiomeType.ObsidianCrags || territory.Biome == BiomeType.NetherBorderlands))
                {
                    peakRocky = new Color(0.15f, 0.08f, 0.22f, 1f);
                    baseColor = baseColor.Lerp(peakRocky, distFactor * 0.85f);
                }
                else
                {
                    peakRocky = new Color(0.28f, 0.32f, 0.26f, 1f);
                    baseColor = baseColor.Lerp(peakRocky, distFactor * 0.85f);
                }
            }
        }
        else if (h > 75.0f)
        {
            var midRocky = Mathf.Clamp((h - 75.0f) / 105.0f, 0f, 1f);
            Color pCol = (territory != null && (territory.Biome == BiomeType.ScorchedCaldera || territory.Biome == BiomeType.GoldenSavanna)) ? new Color(0.34f, 0.22f, 0.16f, 1f) :
                         (territory != null && (territory.IsDarkRealm || territory.Biome == BiomeType.ObsidianCrags || territory.Biome == BiomeType.NetherBorderlands) ? new Color(0.18f, 0.12f, 0.24f, 1f) :
                         new Color(0.28f, 0.34f, 0.26f, 1f));
            baseColor = baseColor.Lerp(pCol, midRocky * 0.6f);
        }

        // Silt tint along river floors (below 5m)
        if (h < 5.0f)
        {
            // The silt blend grows from 0 at height 5 to full at −25, times 0.7. A river bed at
            // −24 gets about 68 percent silt.
            var shoreSand = Mathf.Clamp((5.0f - h) / 30.0f, 0f, 1f);
            var silt = new Color(0.20f, 0.28f, 0.24f, 1f);
            baseColor = baseColor.Lerp(silt, shoreSand * 0.7f);
        }

        return baseColor;
    }

    /// <summary>
    /// Computes the minimum distance between point P(px, py) and line segment A(x1, y1)-B(x2, y2).
    /// </summary>
    private static float DistanceToLineSegment(float px, float py, float x1, float y1, float x2, float y2)
    {
        float dx = x2 - x1;
        float dy = y2 - y1;
        float lenSq = dx * dx + dy * dy;

        // A segment shorter than about 0.03 units is treated as a point, which avoids dividing by
        // a near-zero length.
        if (lenSq < 0.001f)
        {
            return MathF.Sqrt(MathF.Pow(px - x1, 2) + MathF.Pow(py - y1, 2));
        }

        float t = ((px - x1) * dx + (py - y1) * dy) / lenSq;
        t = Math.Clamp(t, 0f, 1f);

        float closestX = x1 + t * dx;
        float closestY = y1 + t * dy;

        return MathF.Sqrt(MathF.Pow(px - closestX, 2) + MathF.Pow(py - closestY, 2));
    }
    #endregion

    #region Public API & Rebuilds

    /// <summary>
    /// Resets the static seed cache so the next height sample reloads chain and river bounds.
    /// Because the cache is static, this also affects other instances. An uninitialized node gets a
    /// full first build instead. The ground textures and ocean plane are seed-independent and are
    /// not rebuilt.
    /// </summary>
    public void RebuildForSeed()
    {
        _cachedSeedForBounds = int.MinValue; // Force geometry cache reload

        if (!_isInitialized)
        {
            EnsureInitialized();
            return;
        }

        // Same order as the first build. Flags are refreshed last because their heights come from
        // the terrain just regenerated.
        GenerateWorldMesh();
        BuildRiverRibbonMeshes3D();
        BuildRiverBridges3D();
        BuildForestMultiMeshes3D();
        RefreshBatchedFlagColors(); // Sync 3D flag colors post seed rebuild
    }

    /// <summary>
    /// Stores the node list, then removes every banner child except the two batched MultiMeshes and
    /// recreates those if missing. Poles and pennants go to qualifying nodes, and a textured banner
    /// is built for every alliance banner node. Passing null or an empty sequence clears all flags
    /// and banners.
    /// </summary>
    public void UpdateBannerModels3D(IEnumerable<WorldNodeDto> nodes)
    {
        // Cache nodes locally so flags can be rebuilt later
        _cachedNodesFor3DFlags.Clear();
        if (nodes != null) _cachedNodesFor3DFlags.AddRange(nodes);

        if (_banners3DContainer == null || !GodotObject.IsInstanceValid(_banners3DContainer))
        {
            _banners3DContainer = new Node3D { Name = "BannerModels3D" };
            AddChild(_banners3DContainer);
        }

        // Clean up existing banner models
        foreach (var child in _banners3DContainer.GetChildren())
        {
            // The two MultiMeshes are kept and reused; every other child of the container is a
            // per-banner node rebuilt below.
            if (child != _flagPolesMultiMesh && child != _flagPennantsMultiMesh)
            {
                child.QueueFree();
            }
        }

        // Initialize static batched Pole Cylinder & Pennant Prism MultiMeshes
        if (_flagPolesMultiMesh == null || !GodotObject.IsInstanceValid(_flagPolesMultiMesh))
        {
            // CylinderMesh stands along local Y; the 90° X rotation applied per instance below
            // stands it along world Z.
            var poleCylinder = new CylinderMesh
            {
                TopRadius = 2.6f,
                BottomRadius = 3.4f,
                Height = 68.0f
            };
            var poleMat = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Metallic = 0.45f,
                Roughness = 0.38f
            };
            poleCylinder.Material = poleMat;

            _flagPolesMultiMesh = new MultiMeshInstance3D
            {
                Name = "BatchedFlagPolesMultiMesh",
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = poleCylinder
                }
            };
            _banners3DContainer.AddChild(_flagPolesMultiMesh);
        }

        if (_flagPennantsMultiMesh == null || !GodotObject.IsInstanceValid(_flagPennantsMultiMesh))
        {
            // Unshaded with culling disabled, so pennants look the same from both sides and in any
            // light.
            var pennantPrism = new PrismMesh
            {
                Size = new Vector3(44.0f, 28.0f, 4.0f)
            };
            var pennantMat = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            };
            pennantPrism.Material = pennantMat;

            _flagPennantsMultiMesh = new MultiMeshInstance3D
            {
                Name = "BatchedFlagPennantsMultiMesh",
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = pennantPrism
                }
            };
            _banners3DContainer.AddChild(_flagPennantsMultiMesh);
        }

        // Extract strategic flag-bearing nodes (player cities and alliance banners)
        var flagNodes = new List<WorldNodeDto>();
        foreach (var n in _cachedNodesFor3DFlags)
        {
            // Only cities and banners held by an alliance (id above 0) and not seen as
            // AtWar get a pole and pennant.
            if (n != null && (n.NodeType == WorldNodeType.PlayerCity || n.NodeType == WorldNodeType.AllianceBanner) && (n.AllianceId ?? 0) > 0 && n.ViewerRelation != ViewerRelation.AtWar)
            {
                flagNodes.Add(n);
            }
        }

        // Setting InstanceCount resizes both batches to the filtered count, and the loop below
        // writes a transform and colour for every index.
        _flagPolesMultiMesh!.Multimesh.InstanceCount = flagNodes.Count;
        _flagPennantsMultiMesh!.Multimesh.InstanceCount = flagNodes.Count;

        for (int i = 0; i < flagNodes.Count; i++)
        {
            var node = flagNodes[i];
            float px = node.WorldX;
            float py = node.WorldY;
            // Ground has a floor of 4, so flags on carved or underwater ground stay above the
            // water plane.
            float groundZ = Mathf.Max(4.0f, GetWorldHeightAt(px, py));

            // Style depends on the viewer relation and the colourblind setting. Colours are parsed
            // from hex strings.
            var style = RelationColors.GetStyle(node.ViewerRelation, GameSettings.ColorblindPalette);
            Color pennantColor = Color.FromHtml(style.PrimaryHex);
            Color ribbonColor = Color.FromHtml(style.PoleRibbonHex);

            // 1. Vertical Flag Pole (on east parapet corner)
            float offsetX = node.NodeType == WorldNodeType.AllianceBanner ? -24.0f : 42.0f;
            var poleBasis = Basis.FromEuler(new Vector3(Mathf.DegToRad(90.0f), 0, 0));
            // The pole is 68 tall and centred at ground + 34, so its base sits on the ground.
            var poleTransform = new Transform3D(poleBasis, new Vector3(px + offsetX, -py, groundZ + 34.0f));
            _flagPolesMultiMesh.Multimesh.SetInstanceTransform(i, poleTransform);
            // The pole colour is the relation ribbon colour blended 35 percent toward a fixed
            // gold.
            _flagPolesMultiMesh.Multimesh.SetInstanceColor(i, ribbonColor.Lerp(new Color(0.82f, 0.70f, 0.42f, 1f), 0.35f));

            // 2. Waving Pennant
            var pennantBasis = Basis.FromEuler(new Vector3(0, 0, Mathf.DegToRad(-90.0f)));
            var pennantTransform = new Transform3D(pennantBasis, new Vector3(px + offsetX + 20.0f, -py, groundZ + 54.0f));
            _flagPennantsMultiMesh.Multimesh.SetInstanceTransform(i, pennantTransform);
            _flagPennantsMultiMesh.Multimesh.SetInstanceColor(i, pennantColor);
        }

        // Individual banner models for each alliance banner
        foreach (var node in _cachedNodesFor3DFlags)
        {
            // Every alliance banner gets a textured banner, even those without an alliance or with a
            // AtWar relation. The pole and pennant filter above does not apply here.
            if (node != null && node.NodeType == WorldNodeType.AllianceBanner)
            {
                float px = node.WorldX;
                float py = node.WorldY;
                float groundZ = Mathf.Max(4.0f, GetWorldHeightAt(px, py));

                var banner3D = new Node3D
                {
                    Name = $"Banner3D_{node.Id}",
                    Position = new Vector3(px, -py, groundZ)
                };

                // Renders or reuses a 128-pixel emblem texture. If that yields null, the monster
                // camp icon is used so the banner still shows.
                var bannerTexture = EmblemTextureCache.GetOrRender(node.EmblemHash, node.OccupyingAllianceEmblemJson, 128);
                if (bannerTexture == null)
                {
                    bannerTexture = Kingdom.Client.Content.ArtTextureResolver.Load("res://assets/world/node_monster_camp.png", Kingdom.Client.Content.ArtUsage.Icon);
                }

                // Textured 2D Banner model cloth mesh (QuadMesh)
                var cloth = new MeshInstance3D
                {
                    Name = "BannerCloth",
                    Mesh = new QuadMesh { Size = new Vector2(64f, 64f) },
                    Position = new Vector3(8f, 0f, 46f)
                };

                var clothMat = new StandardMaterial3D
                {
                    AlbedoColor = node.BannerState == 0 ? new Color(1f, 1f, 1f, 0.8f) : Colors.White,
                    AlbedoTexture = bannerTexture,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                };
                cloth.MaterialOverride = clothMat;

                banner3D.AddChild(cloth);
                _banners3DContainer.AddChild(banner3D);
            }
        }
    }

    /// <summary>
    /// Rebuilds flags from the stored node list, for use after a terrain or palette change. If
    /// nothing has been stored it does nothing.
    /// </summary>
    public void RefreshBatchedFlagColors()
    {
        if (_cachedNodesFor3DFlags.Count > 0)
        {
            // A copy is passed because UpdateBannerModels3D clears the stored list before adding
            // the argument's nodes. Passing the stored list itself would empty it first and leave
            // no flags.
            UpdateBannerModels3D(new List<WorldNodeDto>(_cachedNodesFor3DFlags));
        }
    }
    #endregion
}
