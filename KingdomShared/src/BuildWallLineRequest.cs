namespace Kingdom.Shared;

/// <summary>
/// Builds a straight wall segment of one layer and tier between two city tiles.
/// </summary>
public class BuildWallLineRequest
{
    public int Layer { get; set; }
    public int Tier { get; set; }
    public int StartX { get; set; }
    public int StartY { get; set; }
    public int EndX { get; set; }
    public int EndY { get; set; }
}
