namespace Kingdom.Shared.Heroes;

/// <summary>How a summon draws its heroes: a gacha pull rolls against the banner's odds.</summary>
public enum SummonType
{
    Gacha,
}
