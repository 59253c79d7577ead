/*
 * Building kinds with explicit numeric values. KnightsBarracks shares 1 with Barracks, so both
 * names parse to the same value and are interchangeable.
 */
namespace Kingdom.Shared
{
    public enum BuildingType
    {
        Castle = 0,
        Barracks = 1,
        KnightsBarracks = 1, // Alias for Barracks
        Farm = 2,
        LumberMill = 3,
        Quarry = 4,
        IronMine = 5,
        BowmanBarracks = 6,
        CavalryBarracks = 7,
        SpearmanBarracks = 8,
        MageTower = 9,
        Academy = 10,
        Vault = 11,
        Hospital = 12,
        HallOfStarwardens = 13,
        Embassy = 14,
        DrillGrounds = 15,
        TradingPost = 16,
        Mint = 17
    }
}
