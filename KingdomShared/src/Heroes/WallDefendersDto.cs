using System.Collections.Generic;

namespace Kingdom.Shared.Heroes;

/// <summary>
/// The city's wall defenders per layer, one entry per post slot, for the post markers on the walls.
/// </summary>
public class WallDefendersDto
{
    public Dictionary<WallLayer, WallLayerDefendersDto> Layers { get; set; } = new();
}

public class WallLayerDefendersDto
{
    public List<WallPostDefenderDto> Posts { get; set; } = new();
}

/// <summary>
/// An empty slot has Filled false and no hero name.
/// </summary>
public class WallPostDefenderDto
{
    public bool Filled { get; set; }
    public string? HeroName { get; set; }
}
