/*
 * Hero class, rarity, assignment state, wall layer and summon banner type, each numbered from zero
 * in the order declared.
 */
namespace Kingdom.Shared.Heroes;

public enum HeroClass
{
    Vanguard,
    Blade,
    Marksman,
    Arcanist,
    Mender,
    Artificer,
}

public enum HeroRarity
{
    Iron,
    Bronze,
    Silver,
    Gold,
    Starforged,
}

public enum HeroAssignmentState
{
    Idle,
    Marching,
}

public enum WallLayer
{
    Outer,
    Middle,
    Inner,
    Keep,
}

public enum SummonBannerType
{
    Muster,
    Starfall,
    Featured,
}
