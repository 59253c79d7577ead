/*
 * Builds a procedural 3D landscape under a Godot node: a height field from layered noise, fixed
 * mountain chains and the generated terrain data's cliffs, lakes and rivers, turned into a
 * vertex-coloured ground mesh, a water plane and batched multimesh props. _Ready creates the
 * shared ground textures, the ground material and mesh node, and the water node. SetSeed must run
 * after _Ready, because it regenerates CityTerrainData and then calls GenerateTerrainMesh and
 * GenerateProps, which fill those nodes. GetHeightAt is the one height source for the mesh, its
 * vertex colours and prop placement, and it builds its noise layers lazily from the terrain seed
 * through EnsureNoises. Terrain-data X stays X, terrain Y becomes negative 3D Y, and height goes
 * on Z; SetExclusions rebuilds only the props when the list of cleared points changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using Kingdom.Shared;

public partial class CityTerrain3D : Node3D
{
    /// <summary>
    /// Generated layout for the current seed. It is null until SetSeed runs; while it is null,
    /// GetHeightAt returns 0 and GenerateTerrainMesh falls back to default bounds.
    /// </summary>
    private CityTerrainData _terrainData;
    private MeshInstance3D _groundMeshInstance;
    private Material _groundMaterial;
    /// <summary>
    /// Water node and its box mesh. GenerateTerrainMesh resizes the box and recentres the node to
    /// cover the whole ground grid each time the mesh is rebuilt.
    /// </summary>
    private MeshInstance3D _waterMesh;
    private BoxMesh _waterPlane;

    /// <summary>
    /// Points in terrain coordinates. GenerateProps skips every prop within 200 units of any of
    /// them, and SetExclusions replaces the whole list.
    /// </summary>
    private List<Vector2> _exclusionZones = new List<Vector2>();

    /// <summary>
    /// Static, so the 256 px textures are generated once and shared by every instance of this node;
    /// EnsureGroundTextures fills both together.
    /// </summary>
    private static ImageTexture _groundAlbedoTex;
    private static ImageTexture _groundNormalTex;

    /// <summary>
    /// Noise layers read by GetHeightAt and GetVertexColor. EnsureNoises creates them lazily, and
    /// SetSeed sets them back to null so the next use rebuilds them from the new seed.
    /// </summary>
    private FastNoiseLite _macroNoise;
    private FastNoiseLite _warpNoise;
    private FastNoiseLite _mountainNoise;
    private FastNoiseLite _fineRidgeNoise;
    private FastNoiseLite _peakNoise;
    private FastNoiseLite _spurNoise;

    /// <summary>
    /// Together with the null _terrainData check in SetSeed, the first SetSeed call always
    /// generates, whatever seed is passed.
    /// </summary>
    private int _currentSeed = -1;
    /// <summary>
    /// Turns on the flattened court disk and the wider flat core in GetHeightAt.
    /// </summary>
    private bool _isCapitalTerrain;

    /// <summary>
    /// Mountain spines as polylines in terrain coordinates. GetHeightAt measures from a warped
    /// point to the nearest segment of any chain, and that chain's index picks its reach and arch
    /// height: index 0 gets 2100 and 145, indices 1 and 2 get 1800 and 120, index 3 gets 1600 and
    /// 95, and the three-point chains 4 to 7 get 1100 and 65. Reordering these arrays changes the
    /// heights.
    /// </summary>
    private static readonly (float x, float y)[][] CityMountainChains = new (float x, float y)[][]
    {
        new (float x, float y)[] { (-7800f, -3800f), (-4200f, -3400f), (-1000f, -3100f), (1500f, -3150f), (4500f, -3450f), (8500f, -3800f) },
        new (float x, float y)[] { (-3800f, -5500f), (-4100f, -2400f), (-4300f, 350f), (-4100f, 3100f), (-3800f, 5500f) },
        new (float x, float y)[] { (4800f, -5500f), (5100f, -2200f), (5300f, 750f), (5000f, 3200f), (4700f, 5500f) },
        new (float x, float y)[] { (-6800f, 4200f), (-2800f, 3800f), (650f, 3700f), (3700f, 3900f), (7200f, 4300f) },
        new (float x, float y)[] { (-4000f, -3000f), (-2800f, -2200f), (-2000f, -1600f) },
        new (float x, float y)[] { (4800f, -3000f), (3600f, -2200f), (2800f, -1600f) },
        new (float x, float y)[] { (-3800f, 3800f), (-2800f, 2800f), (-2000f, 2100f) },
        new (float x, float y)[] { (4800f, 3800f), (3700f, 2800f), (2800f, 2100f) }
    };

    /// <summary>
    /// Null until the first SetSeed.
    /// </summary>
    public CityTerrainData CurrentTerrain => _terrainData;

    public override void _Ready()
    {
        Name = "CityTerrain3D";

        // Generate high-quality, soft, seamless procedural ground textures once
        EnsureGroundTextures();

        // Create a smooth, high-fidelity shader-free PBR material for ground
        var material = new StandardMaterial3D();
        // White albedo leaves the ground colour to the texture multiplied by the per-vertex biome
        // colours, because VertexColorUseAsAlbedo is set below.
        material.AlbedoColor = Colors.White;
        material.AlbedoTexture = _groundAlbedoTex;
        material.NormalEnabled = true;
        material.NormalTexture = _groundNormalTex;
        material.NormalScale = 0.75f;
        material.Roughness = 0.88f;
        material.MetallicSpecular = 0.18f;
        // Terrain Y is negated when vertices are built, which mirrors the triangles. With culling
        // disabled the faces render whichever way they wind.
        material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        material.VertexColorUseAsAlbedo = true;
        material.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
        _groundMaterial = material;

        // GenerateTerrainMesh assigns the mesh to this node later, which is why SetSeed must run
        // after _Ready.
        _groundMeshInstance = new MeshInstance3D();
        _groundMeshInstance.MaterialOverride = _groundMaterial;
        AddChild(_groundMeshInstance);

        // Set up dynamic scenic water plane surrounding the landscape
        _waterMesh = new MeshInstance3D();
        // Placeholder size and position; GenerateTerrainMesh overwrites both once terrain is
        // built.
        _waterPlane = new BoxMesh
        {
            Size = new Vector3(4500f, 3500f, 2f)
        };

        var waterMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.12f, 0.42f, 0.78f, 0.85f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.12f,
            Metallic = 0.25f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };

        _waterMesh.Mesh = _waterPlane;
        _waterMesh.MaterialOverride = waterMaterial;
        // Z is the up axis in this node. The box is 2 thick and centred at -8, so its top sits at
        // -7; this lines up with heights below -8 being coloured as sand and props below -6 being
        // skipped.
        _waterMesh.Position = new Vector3(650f, -350f, -8f);
        _waterMesh.Name = "WaterPlane";
        AddChild(_waterMesh);
    }

    /// <summary>
    /// Builds a tileable 256×256 albedo and normal map pair from two Perlin layers. It returns at
    /// once if both textures already exist.
    /// </summary>
    private static void EnsureGroundTextures()
    {
        if (_groundAlbedoTex != null && _groundNormalTex != null) return;

        int size = 256;

        // Seamless wrap-around noise sampler using bilinear interpolation
        float GetSeamless(FastNoiseLite fn, float u, float v)
        {
            float x = u * size;
            float y = v * size;

            // Samples the noise at the point and at copies shifted one full tile left and up, then
            // blends by u and v. At u = 0 the result is the unshifted sample at x = 0; as u nears
            // 1 it leans on the sample at x - 256, which is again near x = 0, so opposite edges
            // match.
            float x0 = (u - 1.0f) * size;
            float y0 = (v - 1.0f) * size;

            float v00 = fn.GetNoise2D(x, y);
            float v10 = fn.GetNoise2D(x0, y);
            float v01 = fn.GetNoise2D(x, y0);
            float v11 = fn.GetNoise2D(x0, y0);

            float a = Mathf.Lerp(v00, v10, u);
            float b = Mathf.Lerp(v01, v11, u);
            return Mathf.Lerp(a, b, v);
        }

        var albedoImage = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        var normalImage = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        // Frequencies are in pixel units, because GetSeamless feeds it coordinates of u and v
        // times 256; this layer uses 0.08 against 0.025 for the other, and gets the 0.35 weight
        // below.
        var fnBroad = new FastNoiseLite
        {
            NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
            Frequency = 0.08f
        };
        var fnDetail = new FastNoiseLite
        {
            NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
            Frequency = 0.025f
        };

        // Pre-calculate seamless noise over the grid
        float[,] heightGrid = new float[size, size];
        // Heights are cached first so the normal pass can read the right and lower neighbours
        // without resampling.
        for (int gy = 0; gy < size; gy++)
        {
            float v = (float)gy / size;
            for (int gx = 0; gx < size; gx++)
            {
                float u = (float)gx / size;
                float broad = GetSeamless(fnBroad, u, v);
                float detail = GetSeamless(fnDetail, u, v);
                // Each noise sample and each lerp stays roughly within -1..1, so the weighted sum
                // does too.
                heightGrid[gx, gy] = broad * 0.35f + detail * 0.65f;
            }
        }

        // Compute colors and normals seamlessly
        for (int py = 0; py < size; py++)
        {
            // The modulo wraps the last row and column to the first so the normal map also tiles;
            // at py = 255 the lower neighbour is row 0.
            int py1 = (py + 1) % size;
            for (int px = 0; px < size; px++)
            {
                int px1 = (px + 1) % size;

                float h = heightGrid[px, py];
                float hRight = heightGrid[px1, py];
                float hDown = heightGrid[px, py1];

                // Soft seamless color shades
                float shade = Mathf.Clamp(0.88f + h * 0.22f, 0.70f, 1.15f);
                // Shade is 0.88 plus 0.22 times height, clamped to 0.70..1.15. For h = 0.5 the
                // shade is 0.99 and this tint is 1.02, giving roughly (0.95, 1.01, 0.93).
                float duskPink = Mathf.Clamp(1.0f + h * 0.04f, 0.92f, 1.08f);

                Color albedo = new Color(
                    shade * 0.96f,
                    shade * duskPink,
                    shade * 0.94f,
                    1.0f);
                albedoImage.SetPixel(px, py, albedo);

                // Seamless normal map from neighbouring height differences
                float dx = -(hRight - h) * 4.5f;
                float dy = -(hDown - h) * 4.5f;
                float dz = 1.0f;

                // The gradient comes from forward differences scaled by 4.5, with z fixed at 1,
                // then normalised and packed into 0..1. For h = 0 and hRight = 0.2, dx = -0.9 and
                // the length is about 1.345, so red is about 0.165.
                float len = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                dx /= len;
                dy /= len;
                dz /= len;

                Color normal = new Color(
                    dx * 0.5f + 0.5f,
                    dy * 0.5f + 0.5f,
                    dz * 0.5f + 0.5f,
                    1.0f);
                normalImage.SetPixel(px, py, normal);
            }
        }

        // Mipmaps are built on the images before upload so the material's LinearWithMipmaps filter
        // has levels to use.
        albedoImage.GenerateMipmaps();
        normalImage.GenerateMipmaps();

        _groundAlbedoTex = ImageTexture.CreateFromImage(albedoImage);
        _groundNormalTex = ImageTexture.CreateFromImage(normalImage);
    }

    /// <summary>
    /// Regenerates everything for a seed. It skips the work when the seed, the capital flag and
    /// existing data all match, unless force is set.
    /// </summary>
    public void SetSeed(int seed, bool force = false, bool isCapital = false)
    {
        if (!force && _currentSeed == seed && _terrainData != null && _isCapitalTerrain == isCapital) return;
        _currentSeed = seed;
        _isCapitalTerrain = isCapital;

        // Cleared so that EnsureNoises rebuilds each layer from the new _terrainData.Seed on the
        // next height or colour query.
        _macroNoise = null;
        _warpNoise = null;
        _mountainNoise = null;
        _fineRidgeNoise = null;
        _peakNoise = null;
        _spurNoise = null;

        // Must be assigned before GenerateTerrainMesh, because GetHeightAt and EnsureNoises read
        // the seed, cliffs, lakes and rivers from it, and the mesh reads its bounds.
        _terrainData = CityTerrainGenerator.Generate(seed, isCapital);

        EnsureGroundTextures();

        // Reapplies the settings _Ready used and picks up the static textures; the block is
        // skipped if _Ready has not created the material.
        if (_groundMaterial is StandardMaterial3D mat)
        {
            mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            mat.VertexColorUseAsAlbedo = true;
            mat.Roughness = 0.88f;
            mat.AlbedoColor = Colors.White;
            mat.AlbedoTexture = _groundAlbedoTex;
            mat.NormalEnabled = true;
            mat.NormalTexture = _groundNormalTex;
            mat.NormalScale = 0.75f;
        }

        // Mesh first, then props. GenerateProps reads heights through GetHeightAt and frees every
        // child except the ground and water nodes.
        GenerateTerrainMesh();
        GenerateProps();

        GD.Print($"[CityTerrain3D] Generated GPU-instanced 3D terrain for seed {seed} (isCapital={isCapital})");
    }

    /// <summary>
    /// Samples GetHeightAt over a 300 by 230 grid covering the terrain bounds plus a wide skirt,
    /// emits two triangles per cell with vertex colours and UVs, then lets SurfaceTool compute
    /// normals.
    /// </summary>
    private void GenerateTerrainMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Skirt margins: 8000 on each X side, 6000 before the minimum Y and 5000 beyond the
        // maximum Y.
        float skirtX = 8000f;
        float skirtYTop = 6000f;
        float skirtYBottom = 5000f;

        // The defaults apply only without terrain data, and in that case every height is 0.
        float minX = _terrainData?.MinX ?? -1075f;
        float minY = _terrainData?.MinY ?? -925f;
        float width = _terrainData?.Width ?? 3450f;
        float height = _terrainData?.Height ?? 2550f;

        // With the default bounds the grid starts at X -9075 and spans 19450, and starts at Y
        // -6925 and spans 13550, so cells are about 64.8 by 58.9 units.
        float gridMinX = minX - skirtX;
        float gridMinY = minY - skirtYTop;
        float gridWidth = width + skirtX * 2;
        float gridHeight = height + skirtYTop + skirtYBottom;

        if (_waterPlane != null && _waterMesh != null)
        {
            // The water box covers the same area. With the default bounds its centre is X 650 and
            // terrain Y -150, placed at 3D Y 150 because Y is negated.
            _waterPlane.Size = new Vector3(gridWidth, gridHeight, 2f);
            _waterMesh.Position = new Vector3(gridMinX + gridWidth * 0.5f, -(gridMinY + gridHeight * 0.5f), -8f);
        }

        int resX = 300;
        int resY = 230;
        float stepX = gridWidth / resX;
        float stepY = gridHeight / resY;

        for (int y = 0; y < resY; y++)
        {
            for (int x = 0; x < resX; x++)
            {
                float px = gridMinX + x * stepX;
                float py = gridMinY + y * stepY;

                // Each cell samples its four corners on its own, so shared corners are computed up
                // to four times: 69,000 cells cost 276,000 height and colour evaluations. Changing
                // resX or resY scales this.
                float h00 = GetHeightAt(px, py);
                float h10 = GetHeightAt(px + stepX, py);
                float h01 = GetHeightAt(px, py + stepY);
                float h11 = GetHeightAt(px + stepX, py + stepY);

                // Terrain Y is negated and the height becomes Z, matching the prop positions in
                // GenerateProps.
                var v00 = new Vector3(px, -py, h00);
                var v10 = new Vector3(px + stepX, -py, h10);
                var v01 = new Vector3(px, -(py + stepY), h01);
                var v11 = new Vector3(px + stepX, -(py + stepY), h11);

                Color c00 = GetVertexColor(px, py, h00);
                Color c10 = GetVertexColor(px + stepX, py, h10);
                Color c01 = GetVertexColor(px, py + stepY, h01);
                Color c11 = GetVertexColor(px + stepX, py + stepY, h11);

                // The triangles are (v00, v10, v01) and (v10, v11, v01). UVs are world position
                // times 0.015, so the ground texture repeats about every 66.7 units whatever the
                // grid resolution.
                st.SetColor(c00);
                st.SetUV(new Vector2(px * 0.015f, py * 0.015f));
                st.AddVertex(v00);

                st.SetColor(c10);
                st.SetUV(new Vector2((px + stepX) * 0.015f, (py) * 0.015f));
                st.AddVertex(v10);

                st.SetColor(c01);
                st.SetUV(new Vector2((px) * 0.015f, (py + stepY) * 0.015f));
                st.AddVertex(v01);

                st.SetColor(c10);
                st.SetUV(new Vector2((px + stepX) * 0.015f, (py) * 0.015f));
                st.AddVertex(v10);

                st.SetColor(c11);
                st.SetUV(new Vector2((px + stepX) * 0.015f, (py + stepY) * 0.015f));
                st.AddVertex(v11);

                st.SetColor(c01);
                st.SetUV(new Vector2((px) * 0.015f, (py + stepY) * 0.015f));
                st.AddVertex(v01);
            }
        }

        // Normals are computed from the finished triangle list; Commit then replaces any previous
        // ground mesh.
        st.GenerateNormals();
        _groundMeshInstance.Mesh = st.Commit();
    }

    /// <summary>
    /// Creates any missing noise layer from the terrain seed, or 42 without terrain data. Each
    /// layer adds its own offset, from 101 to 505, so layers built from one seed do not share a
    /// pattern. The warp layer at 0.00045 varies about ten times more slowly than the fine ridges
    /// at 0.0048.
    /// </summary>
    private void EnsureNoises()
    {
        int s = _terrainData?.Seed ?? 42;

        if (_macroNoise == null)
        {
            _macroNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0006f,
                Seed = s
            };
        }
        if (_warpNoise == null)
        {
            _warpNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.00045f,
                Seed = s + 101
            };
        }
        if (_mountainNoise == null)
        {
            _mountainNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0016f,
                Seed = s + 202
            };
        }
        if (_fineRidgeNoise == null)
        {
            _fineRidgeNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0048f,
                Seed = s + 303
            };
        }
        if (_peakNoise == null)
        {
            _peakNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0007f,
                Seed = s + 404
            };
        }
        if (_spurNoise == null)
        {
            _spurNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Frequency = 0.0028f,
                Seed = s + 505
            };
        }
    }

    /// <summary>
    /// Colours one vertex in steps: biome base, macro-noise tint, lake-bed sand, then a height
    /// band. Each later step blends over the earlier ones.
    /// </summary>
    private Color GetVertexColor(float px, float py, float h)
    {
        EnsureNoises();

        // Null terrain data gives a null biome, which falls to the default case.
        Color baseColor = _terrainData?.Biome switch
        {
            CityBiomeType.LushMeadow => new Color(0.26f, 0.58f, 0.16f, 1.0f),
            CityBiomeType.FantasyForest => new Color(0.34f, 0.44f, 0.20f, 1.0f),
            CityBiomeType.Desert => new Color(0.66f, 0.42f, 0.15f, 1.0f),
            CityBiomeType.EmeraldGlade => new Color(0.12f, 0.54f, 0.24f, 1.0f),
            CityBiomeType.AridSteppe => new Color(0.68f, 0.62f, 0.32f, 1.0f),
            CityBiomeType.HighlandRidge => new Color(0.16f, 0.38f, 0.22f, 1.0f),
            CityBiomeType.SnowMountains => new Color(0.85f, 0.90f, 0.95f, 1.0f),
            CityBiomeType.SunlitPlateau => new Color(0.58f, 0.53f, 0.28f, 1.0f),
            CityBiomeType.AutumnValley => new Color(0.86f, 0.74f, 0.42f, 1.0f),
            CityBiomeType.SciFiCity => new Color(0.24f, 0.25f, 0.30f, 1.0f),
            CityBiomeType.DarkRealm => new Color(0.16f, 0.11f, 0.22f, 1.0f),
            _ => new Color(0.26f, 0.58f, 0.16f, 1.0f)
        };

        // Subtle seamless macro grass variations
        float macro = _macroNoise.GetNoise2D(px, py);
        // Beyond ±0.15, macro noise blends toward a lush or a muted green at 1.5 per unit, capped
        // at 0.6. Macro 0.35 gives a weight of 0.3, and the cap is reached at 0.55.
        if (macro > 0.15f)
        {
            Color lush = new Color(0.38f, 0.64f, 0.18f, 1.0f);
            baseColor = baseColor.Lerp(lush, Mathf.Clamp((macro - 0.15f) * 1.5f, 0f, 0.6f));
        }
        else if (macro < -0.15f)
        {
            Color muted = new Color(0.16f, 0.42f, 0.14f, 1.0f);
            baseColor = baseColor.Lerp(muted, Mathf.Clamp((-macro - 0.15f) * 1.5f, 0f, 0.6f));
        }

        // Underwater sandy beds at lakes
        if (_terrainData?.Lakes != null)
        {
            // Only the first lake with a factor under 1.35 tints the vertex, because of the break.
            // A factor of 0.85 or less gives the full 0.85 weight, and 1.1 gives 0.5 × 0.85 =
            // 0.425. It uses unwarped coordinates, as the lake step in GetHeightAt does.
            foreach (var l in _terrainData.Lakes)
            {
                float d = l.GetDistanceFactor(px, py);
                if (d < 1.35f)
                {
                    float blend = 1.0f - Mathf.Clamp((d - 0.85f) / 0.5f, 0f, 1f);
                    Color bed = new Color(0.78f, 0.70f, 0.48f, 1.0f);
                    baseColor = baseColor.Lerp(bed, blend * 0.85f);
                    break;
                }
            }
        }

        // Shoreline and low elevation effects
        if (h < -8f)
        {
            // The height bands run after the lake tint, so a shore or rock colour overrides it.
            // Below -8 the colour is almost entirely sand.
            baseColor = baseColor.Lerp(new Color(0.60f, 0.52f, 0.35f, 1.0f), 0.85f);
        }
        else if (h < -2f)
        {
            // Between -8 and -2 the sand weight falls linearly from 1.0 to 0.5; at h = -5, blend
            // is 0.5 and the weight 0.75.
            float blend = (h - -8f) / 6f;
            baseColor = baseColor.Lerp(new Color(0.76f, 0.68f, 0.46f, 1.0f), 1.0f - (blend * 0.5f));
        }
        // High alpine snow caps and dark grey rock cliffs
        else if (h > 95f)
        {
            // Above 95, two biomes use their own rock tint. The rest blend rock toward snow over
            // 30 units, so h = 110 gives a snowFactor of 0.5.
            if (_terrainData?.Biome == CityBiomeType.AutumnValley)
            {
                baseColor = baseColor.Lerp(new Color(0.72f, 0.45f, 0.28f, 1.0f), 0.9f);
            }
            else if (_terrainData?.Biome == CityBiomeType.DarkRealm)
            {
                baseColor = baseColor.Lerp(new Color(0.24f, 0.12f, 0.32f, 1.0f), 0.95f);
            }
            else
            {
                float snowFactor = Mathf.Clamp((h - 95f) / 30f, 0f, 1f);
                Color rock = new Color(0.40f, 0.38f, 0.36f, 1.0f);
                Color snow = new Color(0.94f, 0.96f, 0.99f, 1.0f);
                Color cliff = rock.Lerp(snow, snowFactor);
                baseColor = baseColor.Lerp(cliff, 0.92f);
            }
        }
        else if (h > 50f)
        {
            // From 50 to 95 the rock weight rises toward 0.85; h = 72.5 gives 0.5 × 0.85 = 0.425.
            float rockFactor = Mathf.Clamp((h - 50f) / 45f, 0f, 1f);
            Color rockColor =
                _terrainData?.Biome == CityBiomeType.AutumnValley
                    ? new Color(0.65f, 0.48f, 0.32f, 1.0f)
                    : _terrainData?.Biome == CityBiomeType.DarkRealm ? new Color(0.28f, 0.16f, 0.32f, 1.0f) : new Color(0.42f, 0.40f, 0.38f, 1.0f);
            baseColor = baseColor.Lerp(rockColor, rockFactor * 0.85f);
        }
        else if (h > 18f)
        {
            // From 18 to 50 a slope colour fades in up to 0.65; h = 34 gives 0.325.
            float slopeFade = Mathf.Clamp((h - 18f) / 32f, 0f, 1f);
            Color slope = new Color(0.48f, 0.46f, 0.38f, 1.0f);
            baseColor = baseColor.Lerp(slope, slopeFade * 0.65f);
        }

        return baseColor;
    }

    /// <summary>
    /// Height at a point in terrain coordinates, with y taken before negation, or 0 without terrain
    /// data. It adds mountain and plateau contributions gated by the core falloff, then carves
    /// lakes and rivers into the result.
    /// </summary>
    public float GetHeightAt(float x, float y)
    {
        if (_terrainData == null) return 0f;
        EnsureNoises();

        if (_isCapitalTerrain)
        {
            // Within radius 140 of (640, 360) a capital map returns exactly 0, so lakes and rivers
            // are skipped there too.
            float distToCenter = (float)Math.Sqrt(Math.Pow(x - 640.0f, 2.0) + Math.Pow(y - 360.0f, 2.0));
            if (distToCenter < 140.0f)
            {
                return 0.0f; // Court flattened to 0.0
            }
        }

        float h = 0f;

        // 1. Concentric falloff from island center (flat center, mountains toward the edges)
        float coreFlatR = _isCapitalTerrain ? 1680f : 1400f;
        // Falloff is 0 inside the flat radius, 1 beyond the slope radius, and a smoothstep in
        // between. For a non-capital map at distance 2000, t = 0.5 and the factor is 0.5.
        float coreSlopeR = _isCapitalTerrain ? 2800f : 2600f;
        float distToCore = (float)Math.Sqrt(Math.Pow(x - 650.0f, 2.0) + Math.Pow(y - 350.0f, 2.0));
        float falloffFactor = 1.0f;

        if (distToCore < coreFlatR)
        {
            falloffFactor = 0.0f;
        }
        else if (distToCore < coreSlopeR)
        {
            float t = (distToCore - coreFlatR) / (coreSlopeR - coreFlatR);
            falloffFactor = t * t * (3.0f - 2.0f * t);
        }

        // The warp shifts sample points by up to 650 units per axis; the second read is offset by
        // 5000 so the X and Y shifts differ. Only the mountain and plateau steps use the warped
        // point, while lakes and rivers use x and y directly.
        float warpX = _warpNoise.GetNoise2D(x, y) * 650f;
        float warpY = _warpNoise.GetNoise2D(x + 5000f, y + 5000f) * 650f;
        float px = x + warpX;
        float py = y + warpY;

        // Below 0.001 the whole mountain and plateau step is skipped, so the flat core gets no
        // ridges or plateaus, even where cliff data lies inside it.
        if (falloffFactor > 0.001f)
        {
            // 2. Find closest point on mountain spine chains
            float minDist = float.MaxValue;
            int closestChainIndex = -1;

            // The comparison is strict, so on a tie the earlier chain keeps its place.
            for (int c = 0; c < CityMountainChains.Length; c++)
            {
                var chain = CityMountainChains[c];
                for (int i = 0; i < chain.Length - 1; i++)
                {
                    float dpx = DistanceToLineSegment(px, py,
                                                            chain[i].x, chain[i].y,
                                                            chain[i + 1].x, chain[i + 1].y);
                    if (dpx < minDist)
                    {
                        minDist = dpx;
                        closestChainIndex = c;
                    }
                }
            }

            // Arch height distribution tailored along chain lengths
            float camp = closestChainIndex == 0 ? 2100f : closestChainIndex <= 2 ? 1800f : closestChainIndex == 3 ? 1600f : 1100f;
            // noiseScale ranges from 0.75 to 1.25, so chain 0's reach varies between 1575 and
            // 2625.
            float noiseScale = 0.75f + 0.5f * ((_warpNoise.GetNoise2D(x * 0.8f, y * 0.8f) + 1.0f) * 0.5f);
            float baseRange = camp * noiseScale;

            if (minDist < baseRange)
            {
                // rangeT is a smoothstep of closeness: 0.5 at half the reach and 1 on the spine.
                float tRange = minDist / baseRange;
                float rangeT = 1.0f - tRange;
                rangeT = rangeT * rangeT * (3.0f - 2.0f * rangeT);

                float m = _mountainNoise.GetNoise2D(px, py);
                // One minus the absolute noise, squared, peaks where the noise crosses zero,
                // giving sharp ridge lines. The fine layer does the same at 1.8 times the
                // coordinates.
                float bR = 1.0f - Math.Abs(m);
                bR *= bR;

                float r = _fineRidgeNoise.GetNoise2D(px * 1.8f, py * 1.8f);
                float fR = 1.0f - Math.Abs(r);
                fR *= fR;

                // The peak scale runs from 0.65 to 1.0 and uses unwarped coordinates. The spur
                // term runs from 0 to 0.45 and swaps the axes.
                float p = 0.65f + 0.35f * ((_peakNoise.GetNoise2D(x, y) + 1.0f) * 0.5f);

                float s = Math.Max(0f, _spurNoise.GetNoise2D(py * 1.4f, px * 1.4f)) * 0.45f;

                float baseArch = closestChainIndex == 0 ? 145.0f : closestChainIndex <= 2 ? 120.0f : closestChainIndex == 3 ? 95.0f : 65.0f;

                // Example on chain 0 with rangeT 0.5, p 1 and both ridge terms 1: 0.5 × (145 + s ×
                // 35), which is 72.5 plus up to about 7.9 from spurs, then scaled by
                // falloffFactor.
                float mH = rangeT * p * (baseArch * (0.35f + 0.65f * (bR * 0.65f + fR * 0.35f)) + s * 35f);
                h += mH * falloffFactor;
            }

            // 3. Plateau clusters extrusions
            if (_terrainData.Cliffs != null)
            {
                foreach (var c in _terrainData.Cliffs)
                {
                    // Empty polygons are skipped. The centre is the plain average of the vertices
                    // and is recomputed on every call.
                    if (c.PlateauPolygon == null || c.PlateauPolygon.Length == 0) continue;
                    float sumX = 0, sumY = 0;
                    foreach (var pt in c.PlateauPolygon) { sumX += pt.X; sumY += pt.Y; }
                    float centerX = sumX / c.PlateauPolygon.Length;
                    float centerY = sumY / c.PlateauPolygon.Length;

                    float dx = px - centerX;
                    float dy = py - centerY;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);

                    // Within 380 units of that centre the rise follows a smoothstep up to 1.25
                    // times the cliff height. At 190 units it is half of that, and noise then
                    // scales it by 0.55 to 1.0.
                    float spread = 380f;
                    if (dist < spread)
                    {
                        float tPlateau = 1.0f - dist / spread;
                        float plateauSmooth = tPlateau * tPlateau * (3.0f - 2.0f * tPlateau);
                        float plateauContribution = plateauSmooth * c.Height * 1.25f;

                        float noiseVar = 1.0f - Math.Abs(_mountainNoise.GetNoise2D(px * 1.8f, py * 1.8f));
                        h += plateauContribution * (0.55f + noiseVar * noiseVar * 0.45f) * falloffFactor;
                    }
                }
            }
        }

        // 4. Apply Lake Basins
        if (_terrainData.Lakes != null)
        {
            foreach (var l in _terrainData.Lakes)
            {
                // A factor under 1.0 counts as inside the lake, where Math.Min only lowers the
                // ground: to -22 at the centre, rising to -15 at factor 1. From 1.0 to 1.35 the
                // height blends from -15 back to the current value and is halfway at 1.175. Lakes
                // apply in list order, so overlaps stack.
                float dist = l.GetDistanceFactor(x, y);
                if (dist < 1.35f)
                {
                    if (dist < 1.0f)
                    {
                        float t = Mathf.Clamp(dist / 1.0f, 0f, 1f);
                        float depthTarget = -22f + t * 7f;
                        h = Math.Min(h, depthTarget);
                    }
                    else
                    {
                        float tLake = (dist - 1.0f) / 0.35f;
                        float lakeSmooth = tLake * tLake * (3.0f - 2.0f * tLake);
                        h = Mathf.Lerp(-15f, h, lakeSmooth);
                    }
                }
            }
        }

        // 5. Apply River Channels
        if (_terrainData.Rivers != null)
        {
            foreach (var r in _terrainData.Rivers)
            {
                // Rivers with fewer than two points are skipped; the distance used is the one to
                // the nearest segment.
                if (r.Points == null || r.Points.Length < 2) continue;
                float minRiverDist = float.MaxValue;
                for (int i = 0; i < r.Points.Length - 1; i++)
                {
                    var p1 = r.Points[i];
                    var p2 = r.Points[i + 1];
                    float dpx = DistanceToLineSegment(x, y, p1.X, p1.Y, p2.X, p2.Y);
                    if (dpx < minRiverDist) minRiverDist = dpx;
                }

                // Example: a Width of 20 gives 30, which is raised to the 48 minimum, with a bank
                // zone out to 134.4.
                float halfW = Math.Max(r.Width * 1.5f, 48f);
                float outerW = halfW * 2.8f;

                if (minRiverDist < outerW)
                {
                    // The bed is -24 on the centreline and -16 at halfW, and inside it Math.Min
                    // only lowers the ground. On the bank a smoothstep blends from -16 back to the
                    // current height, halfway at 91.2 units for the example above.
                    float targetRiverBed = -16f - (1f - Math.Min(1f, minRiverDist / halfW)) * 8f;
                    if (minRiverDist <= halfW)
                    {
                        h = Math.Min(h, targetRiverBed);
                    }
                    else
                    {
                        float tOuter = (minRiverDist - halfW) / (outerW - halfW);
                        float outerSmooth = tOuter * tOuter * (3.0f - 2.0f * tOuter);
                        h = Mathf.Lerp(targetRiverBed, h, outerSmooth);
                    }
                }
            }
        }

        return h;
    }

    /// <summary>
    /// Distance from a point to a segment by clamped projection; segments shorter than about 0.03
    /// units are treated as a point. For point (5,5) and segment (0,0)-(10,0), t = 0.5 and the
    /// distance is 5; for (-3,4), t clamps to 0 and the distance is also 5.
    /// </summary>
    private static float DistanceToLineSegment(float px, float py, float x1, float y1, float x2, float y2)
    {
        float dx = x2 - x1;
        float dy = y2 - y1;
        float lengthSq = dx * dx + dy * dy;
        if (lengthSq < 0.001f)
        {
            float ddx = px - x1;
            float ddy = py - y1;
            return (float)Math.Sqrt(ddx * ddx + ddy * ddy);
        }

        float tLine = Math.Clamp(((px - x1) * dx + (py - y1) * dy) / lengthSq, 0f, 1f);
        float projX = x1 + tLine * dx;
        float projY = y1 + tLine * dy;

        float fdx = px - projX;
        float fdy = py - projY;
        return (float)Math.Sqrt(fdx * fdx + fdy * fdy);
    }

    /// <summary>
    /// Rebuilds props only when the list differs in count or in any element at the same position,
    /// so the same points in a new order count as a change. A null list always counts as a change
    /// and is stored as an empty list.
    /// </summary>
    public void SetExclusions(List<Vector2> exclusions)
    {
        bool changed = false;
        if (exclusions == null || exclusions.Count != _exclusionZones.Count)
        {
            changed = true;
        }
        else
        {
            for (int i = 0; i < exclusions.Count; i++)
            {
                if (exclusions[i] != _exclusionZones[i])
                {
                    changed = true;
                    break;
                }
            }
        }

        if (!changed) return;

        // Stores the caller's list object itself, not a copy.
        _exclusionZones = exclusions ?? new List<Vector2>();

        // Before the first SetSeed only the list is stored; props are built once terrain exists.
        if (_terrainData != null)
        {
            GenerateProps();
        }
    }

    /// <summary>
    /// Turns terrain props into batched MultiMesh instances. Each prop is filtered by exclusion and
    /// height, given a seeded rotation, and split into per-part transform lists, and each list
    /// becomes one MultiMeshInstance3D.
    /// </summary>
    private void GenerateProps()
    {
        if (_terrainData == null || _terrainData.Props == null) return;

        // Clear old child nodes
        foreach (var child in GetChildren())
        {
            // Every other child is queued for freeing, including any not created here. QueueFree
            // delays removal to the end of the frame, so old and new prop nodes exist together
            // until then.
            if (child == _groundMeshInstance || child == _waterMesh) continue;
            child.QueueFree();
        }

        // Seeded by the terrain seed, so rotations repeat for the same inputs. The generator
        // advances only for props that pass the filters, so changing the exclusions shifts the
        // rotations of later props; each boulder draws three extra values.
        var rng = new Random(_terrainData.Seed);

        // Materials and meshes are created anew on every rebuild, and each is shared by all
        // instances in its batch.
        var woodOak = new StandardMaterial3D { AlbedoColor = new Color(0.32f, 0.22f, 0.12f, 1.0f), Roughness = 0.90f };
        var woodBirch = new StandardMaterial3D { AlbedoColor = new Color(0.92f, 0.92f, 0.90f, 1.0f), Roughness = 0.85f };
        var leavesGreen = new StandardMaterial3D { AlbedoColor = new Color(0.18f, 0.48f, 0.18f, 1.0f), Roughness = 0.80f };
        var leavesPine = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.38f, 0.15f, 1.0f), Roughness = 0.80f };
        var leavesAutumn = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.42f, 0.12f, 1.0f), Roughness = 0.80f };
        var leavesWillow = new StandardMaterial3D { AlbedoColor = new Color(0.28f, 0.55f, 0.25f, 1.0f), Roughness = 0.85f };
        var leavesSnow = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.90f, 0.95f, 1.0f), Roughness = 0.70f };
        var rockGrey = new StandardMaterial3D { AlbedoColor = new Color(0.48f, 0.48f, 0.46f, 1.0f), Roughness = 0.85f };
        var rockDark = new StandardMaterial3D { AlbedoColor = new Color(0.32f, 0.32f, 0.35f, 1.0f), Roughness = 0.85f };
        var woodDark = new StandardMaterial3D { AlbedoColor = new Color(0.28f, 0.18f, 0.10f, 1.0f), Roughness = 0.95f };
        var flowerMat = new StandardMaterial3D { AlbedoColor = new Color(0.95f, 0.35f, 0.45f, 1.0f), Roughness = 0.80f };
        var grassMat = new StandardMaterial3D { AlbedoColor = new Color(0.35f, 0.52f, 0.22f, 1.0f), Roughness = 0.85f };
        var gingerMat = new StandardMaterial3D { AlbedoColor = new Color(0.65f, 0.42f, 0.22f, 1.0f), Roughness = 0.85f };
        var woolMat = new StandardMaterial3D { AlbedoColor = new Color(0.82f, 0.78f, 0.68f, 1.0f), Roughness = 0.70f };
        var whiteMat = new StandardMaterial3D { AlbedoColor = new Color(0.92f, 0.90f, 0.85f, 1.0f), Roughness = 0.95f };
        var blackMat = new StandardMaterial3D { AlbedoColor = new Color(0.20f, 0.18f, 0.18f, 1.0f), Roughness = 0.85f };
        var hideBrownMat = new StandardMaterial3D { AlbedoColor = new Color(0.42f, 0.26f, 0.14f, 1.0f), Roughness = 0.80f };
        var hideDarkBrownMat = new StandardMaterial3D { AlbedoColor = new Color(0.28f, 0.22f, 0.18f, 1.0f), Roughness = 0.90f };
        var hoofCreamMat = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.82f, 0.78f, 1.0f), Roughness = 0.90f };

        var cylOakTrunk = new CylinderMesh { TopRadius = 2.5f, BottomRadius = 4.0f, Height = 15.0f };
        var cylPineTrunk = new CylinderMesh { TopRadius = 0.0f, BottomRadius = 15.0f, Height = 38.0f };
        var sphereCanopy = new SphereMesh { Radius = 15f, Height = 25f };
        var cylBirchTrunk = new CylinderMesh { TopRadius = 18.0f, BottomRadius = 10.0f, Height = 24.0f };
        var sphereBush = new SphereMesh { Radius = 9f, Height = 11f };
        var sphereRock = new SphereMesh { Radius = 12f, Height = 16f };
        var boxRock = new BoxMesh { Size = new Vector3(20f, 15f, 10f) };
        var sphereRiverRock = new SphereMesh { Radius = 8f, Height = 5f };
        var cylReed = new CylinderMesh { TopRadius = 2.5f, BottomRadius = 3.0f, Height = 16f };
        var cylLog = new CylinderMesh { TopRadius = 1.2f, BottomRadius = 1.8f, Height = 12f };

        var boxBody = new BoxMesh { Size = new Vector3(6f, 13f, 7f) };
        var boxHead = new BoxMesh { Size = new Vector3(4f, 5f, 6f) };
        var legMesh = new CylinderMesh { TopRadius = 0.6f, BottomRadius = 0.5f, Height = 8f };
        var earMesh = new CylinderMesh { TopRadius = 0.2f, BottomRadius = 0.5f, Height = 5f };

        var sheepBody = new SphereMesh { Radius = 5.5f, Height = 7.5f };
        var sheepHead = new BoxMesh { Size = new Vector3(3.5f, 4f, 3.5f) };
        var sheepLeg = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 5f };

        var horseBody = new BoxMesh { Size = new Vector3(7f, 16f, 9f) };
        var horseNeck = new BoxMesh { Size = new Vector3(4f, 6f, 8f) };
        var horseHead = new BoxMesh { Size = new Vector3(3.5f, 6f, 4.5f) };
        var horseLeg = new CylinderMesh { TopRadius = 0.8f, BottomRadius = 0.6f, Height = 10f };

        var boarBody = new BoxMesh { Size = new Vector3(6.5f, 11f, 6.5f) };
        var boarHead = new BoxMesh { Size = new Vector3(5f, 5.5f, 5f) };
        var boarLeg = new CylinderMesh { TopRadius = 0.6f, BottomRadius = 0.6f, Height = 4.5f };

        var rabitBody = new SphereMesh { Radius = 2.2f, Height = 3f };
        var rabitHead = new SphereMesh { Radius = 1.5f, Height = 1.8f };
        var rabitEar = new BoxMesh { Size = new Vector3(0.4f, 0.8f, 2.8f) };

        var oakTrunksTrans = new List<Transform3D>();
        var birchTrunksTrans = new List<Transform3D>();
        var oakCanopiesTrans = new List<Transform3D>();
        var pineCanopiesTrans = new List<Transform3D>();
        var autumnCanopiesTrans = new List<Transform3D>();
        var willowCanopiesTrans = new List<Transform3D>();
        var snowCanopiesTrans = new List<Transform3D>();
        var bushesTrans = new List<Transform3D>();
        var flowersTrans = new List<Transform3D>();
        var fallenLogsTrans = new List<Transform3D>();
        var riverRocksTrans = new List<Transform3D>();
        var rocksType1Trans = new List<Transform3D>();
        var rocksType2Trans = new List<Transform3D>();
        var shoreReedsTrans = new List<Transform3D>();

        var deerBodiesTrans = new List<Transform3D>();
        var deerHeadsTrans = new List<Transform3D>();
        var deerLegsTrans = new List<Transform3D>();
        var deerAntlersTrans = new List<Transform3D>();

        var sheepWoolTrans = new List<Transform3D>();
        var sheepHeadsTrans = new List<Transform3D>();
        var sheepLegsTrans = new List<Transform3D>();

        var horseBodiesTrans = new List<Transform3D>();
        var horseNecksTrans = new List<Transform3D>();
        var horseHeadsTrans = new List<Transform3D>();
        var horseLegsTrans = new List<Transform3D>();

        var boarBodiesTrans = new List<Transform3D>();
        var boarHeadsTrans = new List<Transform3D>();
        var boarLegsTrans = new List<Transform3D>();

        var rabitBodiesTrans = new List<Transform3D>();
        var rabitHeadsTrans = new List<Transform3D>();
        var rabitEarsTrans = new List<Transform3D>();

        // Cylinder meshes are built along their local Y, so a 90° turn about X stands them along
        // Z, the up axis here.
        float upright90 = Mathf.DegToRad(90f);

        foreach (var prop in _terrainData.Props)
        {
            bool excluded = false;
            Vector2 propPos = new Vector2(prop.X, prop.Y);
            foreach (var exZone in _exclusionZones)
            {
                // A prop within 200 units of any exclusion point is dropped entirely.
                if (propPos.DistanceTo(exZone) < 200f)
                {
                    excluded = true;
                    break;
                }
            }
            if (excluded) continue;

            float lx = prop.X;
            float ly = prop.Y;
            float z = GetHeightAt(lx, ly);

            // Props below -6 are dropped, except beach grass tufts and shore reeds.
            if (z < -6f && prop.Type != CityPropType.BeachGrassTuft && prop.Type != CityPropType.ShoreReeds)
            {
                continue;
            }

            // The random angle turns the prop about Z, and scale is uniform. Offsets added with
            // TranslatedLocal are in this rotated, scaled frame, so parts move with the prop: at
            // scale 2 a deer body offset of 9 sits 18 units up.
            float rot = (float)(rng.NextDouble() * Math.PI * 2);
            Basis baseBasis = Basis.FromEuler(new Vector3(0, 0, rot), EulerOrder.Yxz);
            Basis finalBasis = baseBasis.Scaled(new Vector3(prop.Scale, prop.Scale, prop.Scale));
            Vector3 pos = new Vector3(lx, -ly, z);
            Transform3D trans = new Transform3D(finalBasis, pos);

            // Type names are matched by substring below, and the first matching branch wins, so
            // branch order decides names that contain several keywords.
            string typeStr = prop.Type.ToString();

            // Deer get a body, a head and four upright legs at ±2.2 by ±4; only Variant 0 also
            // gets antlers.
            if (prop.Type == CityPropType.Deer)
            {
                deerBodiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 9f)));
                deerHeadsTrans.Add(trans.TranslatedLocal(new Vector3(0, 6f, 14f)));
                float[,] legOffs = new float[,] { { -2.2f, 4f }, { 2.2f, 4f }, { -2.2f, -4f }, { 2.2f, -4f } };
                for (int i = 0; i < 4; i++)
                {
                    Transform3D legT = trans.TranslatedLocal(new Vector3(legOffs[i, 0], legOffs[i, 1], 4f));
                    legT.Basis = legT.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    deerLegsTrans.Add(legT);
                }
                if (prop.Variant == 0)
                {
                    Transform3D antlerL = trans.TranslatedLocal(new Vector3(-1.5f, 6.5f, 18f));
                    // Antlers tilt 70° about X and splay ±25° about Y.
                    antlerL.Basis = antlerL.Basis * Basis.FromEuler(new Vector3(Mathf.DegToRad(70), Mathf.DegToRad(-25), 0), EulerOrder.Yxz);
                    deerAntlersTrans.Add(antlerL);
                    Transform3D antlerR = trans.TranslatedLocal(new Vector3(1.5f, 6.5f, 18f));
                    antlerR.Basis = antlerR.Basis * Basis.FromEuler(new Vector3(Mathf.DegToRad(70), Mathf.DegToRad(25), 0), EulerOrder.Yxz);
                    deerAntlersTrans.Add(antlerR);
                }
            }
            else if (prop.Type == CityPropType.Sheep)
            {
                sheepWoolTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 6.5f)));
                sheepHeadsTrans.Add(trans.TranslatedLocal(new Vector3(0, 4.5f, 7.5f)));
                float[,] legOffs = new float[,] { { -1.8f, 2.5f }, { 1.8f, 2.5f }, { -1.8f, -2.5f }, { 1.8f, -2.5f } };
                for (int i = 0; i < 4; i++)
                {
                    Transform3D legT = trans.TranslatedLocal(new Vector3(legOffs[i, 0], legOffs[i, 1], 2.5f));
                    legT.Basis = legT.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    sheepLegsTrans.Add(legT);
                }
            }
            else if (prop.Type == CityPropType.Horse)
            {
                horseBodiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 11f)));
                horseNecksTrans.Add(trans.TranslatedLocal(new Vector3(0, 6.5f, 16f)));
                horseHeadsTrans.Add(trans.TranslatedLocal(new Vector3(0, 9f, 19f)));
                float[,] legOffs = new float[,] { { -2.5f, 5.5f }, { 2.5f, 5.5f }, { -2.5f, -5.5f }, { 2.5f, -5.5f } };
                for (int i = 0; i < 4; i++)
                {
                    Transform3D legT = trans.TranslatedLocal(new Vector3(legOffs[i, 0], legOffs[i, 1], 5f));
                    legT.Basis = legT.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    horseLegsTrans.Add(legT);
                }
            }
            else if (prop.Type == CityPropType.Boar)
            {
                boarBodiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 6f)));
                boarHeadsTrans.Add(trans.TranslatedLocal(new Vector3(0, 5f, 6f)));
                float[,] legOffs = new float[,] { { -2.2f, 3.5f }, { 2.2f, 3.5f }, { -2.2f, -3.5f }, { 2.2f, -3.5f } };
                for (int i = 0; i < 4; i++)
                {
                    Transform3D legT = trans.TranslatedLocal(new Vector3(legOffs[i, 0], legOffs[i, 1], 2.2f));
                    legT.Basis = legT.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    boarLegsTrans.Add(legT);
                }
            }
            else if (prop.Type == CityPropType.Rabbit)
            {
                // Rabbits get no legs; their two ears sit 0.6 to each side of centre.
                rabitBodiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 2.5f)));
                rabitHeadsTrans.Add(trans.TranslatedLocal(new Vector3(0, 1.4f, 3.8f)));
                rabitEarsTrans.Add(trans.TranslatedLocal(new Vector3(-0.6f, 1.2f, 5.5f)));
                rabitEarsTrans.Add(trans.TranslatedLocal(new Vector3(0.6f, 1.2f, 5.5f)));
            }
            else if (typeStr.Contains("Tree") || typeStr.Contains("Cactus") || typeStr.Contains("Spire"))
            {
                // Every tree, cactus or spire gets an upright trunk raised 7.5 units. It goes on
                // the birch list when the name contains Birch, and on the oak list otherwise.
                Transform3D baseT = trans.TranslatedLocal(new Vector3(0, 0, 7.5f));
                baseT.Basis = baseT.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);

                if (typeStr.Contains("Birch"))
                    birchTrunksTrans.Add(baseT);
                else
                    oakTrunksTrans.Add(baseT);

                // Pine names get an upright canopy at 28, snow-coloured if Snow also appears.
                // Autumn names and the default case get a sphere at 22, and Willow names an
                // upright canopy at 20.
                if (typeStr.Contains("Pine"))
                {
                    Transform3D cTop = trans.TranslatedLocal(new Vector3(0, 0, 28f));
                    cTop.Basis = cTop.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    if (typeStr.Contains("Snow"))
                        snowCanopiesTrans.Add(cTop);
                    else
                        pineCanopiesTrans.Add(cTop);
                }
                else if (typeStr.Contains("Autumn"))
                {
                    autumnCanopiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 22f)));
                }
                else if (typeStr.Contains("Willow"))
                {
                    Transform3D cTop = trans.TranslatedLocal(new Vector3(0, 0, 20f));
                    cTop.Basis = cTop.Basis * Basis.FromEuler(new Vector3(upright90, 0, 0), EulerOrder.Yxz);
                    willowCanopiesTrans.Add(cTop);
                }
                else
                {
                    oakCanopiesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 22f)));
                }
            }
            else if (typeStr.Contains("Bush") || typeStr.Contains("Fern"))
            {
                bushesTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 5.5f)));
            }
            else if (typeStr.Contains("Flower"))
            {
                // Flowers are squashed to 0.7, 0.7 and 0.5 of the prop scale, and their 3-unit
                // lift is added in world space, so it does not scale.
                Basis fb = baseBasis.Scaled(new Vector3(prop.Scale * 0.7f, prop.Scale * 0.7f, prop.Scale * 0.5f));
                flowersTrans.Add(new Transform3D(fb, pos + new Vector3(0, 0, 3f)));
            }
            else if (typeStr.Contains("Log"))
            {
                fallenLogsTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 2.5f)));
            }
            else if (typeStr.Contains("RiverRock"))
            {
                riverRocksTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 2.5f)));
            }
            else if (typeStr.Contains("ShoreReeds") || typeStr.Contains("Reeds"))
            {
                shoreReedsTrans.Add(trans.TranslatedLocal(new Vector3(0, 0, 5f)));
            }
            else
            {
                // Any type not matched above lands here as a boulder with a random tilt on all
                // three axes, raised 6 units. A coin flip then picks the sphere batch or the box
                // batch.
                Basis rockFinal = Basis.FromEuler(new Vector3(
                    (float)(rng.NextDouble() * Math.PI * 2), 
                    (float)(rng.NextDouble() * Math.PI * 2), 
                    rot), 
                    EulerOrder.Yxz).Scaled(new Vector3(prop.Scale, prop.Scale, prop.Scale));
                Transform3D rockT = new Transform3D(rockFinal, pos + new Vector3(0, 0, 6f));

                if (rng.Next(2) == 0)
                    rocksType1Trans.Add(rockT);
                else
                    rocksType2Trans.Add(rockT);
            }
        }

        // Each list becomes one node with the name shown, and lists with no transforms create no
        // node. The mesh and material passed with each list decide how that part looks.
        CreateMultiMeshInstance("OakTrunks", cylOakTrunk, woodOak, oakTrunksTrans);
        CreateMultiMeshInstance("BirchTrunks", cylOakTrunk, woodBirch, birchTrunksTrans);
        CreateMultiMeshInstance("OakCanopies", sphereCanopy, leavesGreen, oakCanopiesTrans);
        CreateMultiMeshInstance("PineCanopies", cylPineTrunk, leavesPine, pineCanopiesTrans);
        CreateMultiMeshInstance("AutumnCanopies", sphereCanopy, leavesAutumn, autumnCanopiesTrans);
        CreateMultiMeshInstance("WillowCanopies", cylBirchTrunk, leavesWillow, willowCanopiesTrans);
        CreateMultiMeshInstance("SnowCanopies", cylPineTrunk, leavesSnow, snowCanopiesTrans);
        CreateMultiMeshInstance("Bushes", sphereBush, leavesGreen, bushesTrans);
        CreateMultiMeshInstance("Flowers", sphereBush, flowerMat, flowersTrans);
        CreateMultiMeshInstance("FallenLogs", cylReed, woodDark, fallenLogsTrans);
        CreateMultiMeshInstance("RiverRocks", sphereRiverRock, rockDark, riverRocksTrans);
        CreateMultiMeshInstance("Boulders1", sphereRock, rockGrey, rocksType1Trans);
        CreateMultiMeshInstance("Boulders2", boxRock, rockGrey, rocksType2Trans);
        CreateMultiMeshInstance("ShoreReeds", cylLog, grassMat, shoreReedsTrans);

        CreateMultiMeshInstance("DeerBodies", boxBody, gingerMat, deerBodiesTrans);
        CreateMultiMeshInstance("DeerHeads", boxHead, gingerMat, deerHeadsTrans);
        CreateMultiMeshInstance("DeerLegs", legMesh, gingerMat, deerLegsTrans);
        CreateMultiMeshInstance("DeerAntlers", earMesh, woolMat, deerAntlersTrans);

        CreateMultiMeshInstance("SheepWool", sheepBody, whiteMat, sheepWoolTrans);
        CreateMultiMeshInstance("SheepHeads", sheepHead, blackMat, sheepHeadsTrans);
        CreateMultiMeshInstance("SheepLegs", sheepLeg, blackMat, sheepLegsTrans);

        CreateMultiMeshInstance("HorseBodies", horseBody, hideBrownMat, horseBodiesTrans);
        CreateMultiMeshInstance("HorseNecks", horseNeck, hideBrownMat, horseNecksTrans);
        CreateMultiMeshInstance("HorseHeads", horseHead, hideBrownMat, horseHeadsTrans);
        CreateMultiMeshInstance("HorseLegs", horseLeg, hideBrownMat, horseLegsTrans);

        CreateMultiMeshInstance("BoarBodies", boarBody, hideDarkBrownMat, boarBodiesTrans);
        CreateMultiMeshInstance("BoarHeads", boarHead, hideDarkBrownMat, boarHeadsTrans);
        CreateMultiMeshInstance("BoarLegs", boarLeg, hideDarkBrownMat, boarLegsTrans);

        CreateMultiMeshInstance("RabbitBodies", rabitBody, hoofCreamMat, rabitBodiesTrans);
        CreateMultiMeshInstance("RabbitHeads", rabitHead, hoofCreamMat, rabitHeadsTrans);
        CreateMultiMeshInstance("RabbitEars", rabitEar, hoofCreamMat, rabitEarsTrans);
    }

    /// <summary>
    /// Builds one MultiMeshInstance3D holding every transform in the list with a single mesh. A
    /// null material leaves the mesh's own material in use.
    /// </summary>
    private void CreateMultiMeshInstance(string name, Mesh mesh, Material mat, List<Transform3D> transforms)
    {
        if (transforms == null || transforms.Count == 0) return;

        var mm = new MultiMesh();
        // The format is set before InstanceCount because Godot lets the format change only while
        // the count is zero; setting the count then sizes the instance buffer.
        mm.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        mm.Mesh = mesh;
        mm.InstanceCount = transforms.Count;
        for (int i = 0; i < transforms.Count; i++)
        {
            mm.SetInstanceTransform(i, transforms[i]);
        }

        var mmInstance = new MultiMeshInstance3D();
        mmInstance.Name = name;
        mmInstance.Multimesh = mm;
        if (mat != null) mmInstance.MaterialOverride = mat;

        AddChild(mmInstance);
    }
}
