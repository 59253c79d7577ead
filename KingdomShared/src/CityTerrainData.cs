using System;
using System.Collections.Generic;

namespace Kingdom.Shared;

/// <summary>
/// Full parametric land description for a city. Computed once
/// server-side from the seed, then sent to all clients.
///
/// The playable map is framed by an outer realm that extends past the
/// frame bounds on every side. Cliff plateaus, rivers, lakes,
/// waterfalls, and roads are all explicit data.
/// </summary>
public class CityTerrainData
{
    /// <summary>
    /// Every other field is computed from this seed on the server, so clients receive results
    /// rather than regenerating them.
    /// </summary>
    public int Seed { get; set; }

    public CityBiomeType Biome { get; set; } = CityBiomeType.LushMeadow;

    // Frame bounds of the playable map. The outer realm extends
    // beyond this rectangle on every side.
    public float MinX { get; set; } = -1075f;
    public float MinY { get; set; } = -925f;
    public float MaxX { get; set; } = 2375f;
    public float MaxY { get; set; } = 1625f;

    /// <summary>
    /// Width and Height follow the frame bounds, so with the defaults the map is 3450 by 2550
    /// units.
    /// </summary>
    public float Width => MaxX - MinX;
    public float Height => MaxY - MinY;

    /// <summary>
    /// The center is fixed, not derived from the bounds; with the defaults it equals the frame
    /// midpoint (650, 350), but changing MinX or MaxX leaves it unchanged.
    /// </summary>
    public float CenterX => 650f;
    public float CenterY => 350f;

    /// <summary>
    /// Realm margins are asymmetric: 6800 on each side horizontally, 5500 above MinY and 4800 past
    /// MaxY. With default bounds the realm spans 17050 by 12850.
    /// </summary>
    public float RealmMinX => MinX - 6800f;
    public float RealmMaxX => MaxX + 6800f;
    public float RealmMinY => MinY - 5500f;
    public float RealmMaxY => MaxY + 4800f;
    public float RealmWidth => RealmMaxX - RealmMinX;
    public float RealmHeight => RealmMaxY - RealmMinY;

    // Island outline as a list of points in world coordinates.
    public (float X, float Y)[] IslandPerimeter { get; set; } =
        Array.Empty<(float X, float Y)>();

    // Base plates, one per biome region.
    // (center, halfExtentX, halfExtentY, biomeIndex)
    public List<((float X, float Y) Center, float HalfX, float HalfY, int BiomeIndex)> BasePatches { get; set; } = new();

    // Manual cliff placement.
    public List<CliffPlateau> Cliffs { get; set; } = new();

    // Rivers as data-driven ribbon descriptors.
    public List<RiverPath> Rivers { get; set; } = new();

    // Lakes.
    public List<LakeBody> Lakes { get; set; } = new();

    // Waterfalls.
    public List<Waterfall> Waterfalls { get; set; } = new();

    // Trails and biome roads.
    public List<CityRoadPath> Roads { get; set; } = new();

    // Landmark and biome props.
    public List<CityTerrainProp> Props { get; set; } = new();
}
