/*
 * Placement target kinds and spawn policies, numbered from zero in declared order.
 */
namespace Kingdom.Shared.Placement;

public enum PlacementTargetType
{
    AllianceCapital,
    AllianceBanner,
    CityRelocation,
}

public enum SpawnPolicy
{
    StarterFirst,
    WholeMap,
}
