/*
 * Enumerations for the capital: buildings with fixed numeric ids, plot rings, project statuses,
 * visual tiers and season crown ranks. Some names share a value.
 */
namespace Kingdom.Shared.Capital;

/// <summary>
/// Each building has an explicit number from 0 to 24, so a member keeps its number even if the
/// members are reordered.
/// </summary>
public enum CapitalBuildingId
{
    CapitalCastle = 0,
    CapitalWalls = 1,
    Watchtower = 2,
    Farmstead = 3,
    LumberYard = 4,
    Quarry = 5,
    IronMine = 6,
    Mint = 7,
    CapitalStorehouse = 8,
    TradingPost = 9,
    Blacksmith = 10,
    HouseOfMending = 11,
    WarRoom = 12,
    Barracks = 13,
    ShrineOfValor = 14,
    HallOfMusters = 15,
    WaystoneArray = 16,
    ArchiveOfStars = 17,
    LanternSpire = 18,
    Embassy = 19,
    HallOfLegends = 20,
    MeritExchange = 21,
    StarstoneForge = 22,
    DawnspireBeacon = 23,
    DawnspireCrown = 24,
}

public enum CapitalPlotRing
{
    CentralPlaza,
    InnerCoreMilitary,
    MiddleResource,
    OuterRewardsShrines,
    PerimeterDefense,
}

public enum CapitalProjectStatus
{
    Funding,
    Building,
    Completed,
    Cancelled,
    FundingRequired = Funding, // Alias for Funding
}

public enum CapitalVisualTier
{
    Timber,
    Stone,
    Fortress,
    Starstone,
    Dawnspire,
}

public enum SeasonCrownType
{
    /// <summary>
    /// None is 0, which is the default value of a SeasonCrownType field that is never set.
    /// </summary>
    None = 0,
    Golden = 1,
    /// <summary>
    /// Gold and Golden both equal 1, so they compare equal, and ToString on either may return
    /// either name.
    /// </summary>
    Gold = 1,
    Silver = 2,
    Bronze = 3,
}
