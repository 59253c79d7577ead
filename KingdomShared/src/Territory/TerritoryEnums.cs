/*
 * Enumerations for banner state, zone corruption and viewer relation. Establishing is 0, so it is
 * the default banner state.
 */
namespace Kingdom.Shared.Territory;

public enum BannerState
{
    Active = 1,

    Decaying = 2,

    Establishing = 0,

    Destroyed = 3,
}

public enum ZoneCorruptionState
{
    Clean,
    Tainted,
    Corrupted,
}

public enum ViewerRelation
{
    Own,
    Ally,
    Nap,
    Neutral,
    Enemy,
    AtWar,
    None,
}
