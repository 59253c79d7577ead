/*
 * Holds one territory's identity, level band, faction, biome, map position, color and boundary
 * geometry as a plain data object. Two read-only strings format the level band, and four read-only
 * floats expose the color tuple's parts.
 */
namespace Kingdom.Shared;

/// <summary>
/// DTO containing territory boundaries and level info.
/// </summary>
public class TerritoryData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ProvinceName { get; set; } = "";
    public int ZoneLevel { get; set; }

    public string Faction { get; set; } = "Neutral";

    public int MinLevel { get; set; } = 1;
    public int MaxLevel { get; set; } = 10;

    /// <summary>
    /// Collapses to a single number when the band is one level: MinLevel 5 and MaxLevel 5 give "5",
    /// while 5 and 10 give "5-10".
    /// </summary>
    public string LevelRangeDisplay =>
        MinLevel == MaxLevel ? $"{MinLevel}" : $"{MinLevel}-{MaxLevel}";

    public string LevelRangeTitle =>
        MinLevel == MaxLevel ? $"Lv. {MinLevel}" : $"Lv. {MinLevel}-{MaxLevel}";

    public BiomeType Biome { get; set; }

    public float CenterX { get; set; }
    public float CenterY { get; set; }

    public bool IsDarkRealm { get; set; }

    public (float, float, float, float) ColorRgba { get; set; }

    /// <summary>
    /// The tuple items map in order to red, green, blue and alpha.
    /// </summary>
    public float ColorR => ColorRgba.Item1;
    public float ColorG => ColorRgba.Item2;
    public float ColorB => ColorRgba.Item3;
    public float ColorA => ColorRgba.Item4;

    public int Ring { get; set; }
    public float AreaNormalized { get; set; } = 1.0f;

    // ---------------- POLYGON & BOUNDING BOX DATA ----------------
    public (float x, float y)[] Polygon { get; set; } = System.Array.Empty<(float, float)>();

    /// <summary>
    /// The area and bounding box are plain settable values; nothing here derives them from Polygon.
    /// </summary>
    public float AreaSqUnits { get; set; }
    public float MinX { get; set; }
    public float MaxX { get; set; }
    public float MinY { get; set; }
    public float MaxY { get; set; }
}
