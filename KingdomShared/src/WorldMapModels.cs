/*
 * Describes generated world terrain for transfer: rivers as width-carrying polylines, mountain
 * ranges as a spine plus peaks, and river crossings joining two zones, all gathered in one
 * snapshot with its seed. The lake, landmark and decorative patch types declare no members here.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared;

public class WorldRiverVertex
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }

    /// <summary>
    /// The empty constructor lets a serializer build the vertex and then fill the properties; the
    /// other sets all three at once.
    /// </summary>
    public WorldRiverVertex() { }
    public WorldRiverVertex(float x, float y, float width)
    {
        X = x; Y = y; Width = width;
    }
}

public class WorldRiverData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsTributary { get; set; }
    /// <summary>
    /// IsTributary and ParentRiverId are separate fields, and nothing here keeps them consistent.
    /// </summary>
    public int? ParentRiverId { get; set; }

    /// <summary>
    /// Both lake references are nullable, so a river may have no source lake, no mouth lake, or
    /// neither.
    /// </summary>
    public int? SourceLakeId { get; set; }

    public int? MouthLakeId { get; set; }

    public List<WorldRiverVertex> Vertices { get; set; } = new();
}

public class WorldMountainRangeData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Each spine point pairs a map position with a ground width and an elevation; the default is
    /// an empty array, not null.
    /// </summary>
    public (float X, float Y, float GroundWidth, float Elevation)[] Spine { get; set; } =
        Array.Empty<(float, float, float, float)>();
    /// <summary>
    /// Peaks are stored as a list separate from the spine, each with a path center and offset plus
    /// its own height and width.
    /// </summary>
    public List<(float PathCenter, float PathOffset, float PeakHeight, float PeakWidth)>
        Peaks { get; set; } = new();
}

public class WorldTerrainSnapshotDto
{
    public int Seed { get; set; }

    public List<WorldRiverData> Rivers { get; set; } = new();
    public List<WorldLakeData> Lakes { get; set; } = new();
    public List<WorldRiverCrossingData> Crossings { get; set; } = new();
    public List<WorldMountainRangeData> MountainRanges { get; set; } = new();
    public List<WorldDecorativePatch> DecorativePatches { get; set; } = new();
    public List<WorldLandmarkData> Landmarks { get; set; } = new();
}

public class WorldLakeData
{
}

public class WorldLandmarkData
{
}

public class WorldDecorativePatch
{
}

/// <summary>
/// Records one point where a river is crossed, with its position, direction, river width, a bridge
/// flag, the river's id and the ids of the two zones it joins.
/// </summary>
public class WorldRiverCrossingData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float DirX { get; set; }
    public float DirY { get; set; }
    public float RiverWidth { get; set; }
    public bool IsBridge { get; set; }
    public int RiverId { get; set; }
    public int ZoneA { get; set; }
    public int ZoneB { get; set; }
}
