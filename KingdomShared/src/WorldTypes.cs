/*
 * Enums for world-map marches and rallies, resource kinds, terrain cell codes and the kinds of
 * node on the map.
 */
namespace Kingdom.Shared
{
    public enum MarchType
    {
        Attack = 0,
        Gather = 1,
        Rally = 2,
        Reinforce = 3,
        Scout = 4
    }

    public enum MarchState
    {
        Idle = 0,
        MarchingToTarget = 1,
        ReturningHome = 2,
        Gathering = 3,
        Completed = 4,
        RallyPrep = 5
    }

    public enum RallyState
    {
        Preparing = 0,
        Marching = 1,
        Completed = 2,
        Cancelled = 3
    }

    public enum ResourceType
    {
        Food,
        Wood,
        Stone,
        Iron,
        Diamonds
    }

    /// <summary>
    /// Stored as a byte. The values are distinct codes, not bit flags, so WaterSea (3) does not
    /// mean WaterRiver plus WaterLake.
    /// </summary>
    public enum TerrainCellMask : byte
    {
        Walkable = 0,
        WaterRiver = 1,
        WaterLake = 2,
        WaterSea = 3,
        MountainPeak = 4,
        LandmarkBlocked = 5,
        BridgeOrFord = 6
    }

    public enum WorldNodeType
    {
        GnomeCamp = 0,
        PlayerCity = 1,
        ResourceNode = 2,
        DarkCitadel = 3,
        MonsterCamp = 4,
        AllianceBanner = 5
    }
}
