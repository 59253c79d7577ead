namespace Kingdom.Shared.Heroes;

/// <summary>
/// Reference configuration of a summon banner: what a pull costs, its pity and guarantee, and how
/// often a pull gives a whole hero instead of shards. Zero values mean "use the server's banner".
/// </summary>
public class SummonBannerConfig
{
    public string Id { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? FeaturedHeroId { get; set; }
    public SummonCostConfig? Cost { get; set; }
    /// <summary>Null when the banner has no hard pity.</summary>
    public SummonPityConfig? Pity { get; set; }
    public SummonGuaranteeConfig? Guarantee { get; set; }
    public SummonShardConfig? ShardVsHero { get; set; }
}

public class SummonCostConfig
{
    public string ItemId { get; set; } = string.Empty;
    public int ItemAmount { get; set; }
    public int ItemAmount10 { get; set; }
    public int GemFallback { get; set; }
    public int GemFallback10 { get; set; }
    public int GoldFallback { get; set; }
    public int GoldFallback10 { get; set; }
}

/// <summary>The top rarity is guaranteed by pull HardPity since the last one.</summary>
public class SummonPityConfig
{
    public int HardPity { get; set; }
    public HeroRarity PityRarity { get; set; }
}

/// <summary>MinRarity or better is guaranteed every EveryN pulls.</summary>
public class SummonGuaranteeConfig
{
    public int EveryN { get; set; }
    public string MinRarity { get; set; } = string.Empty;
}

/// <summary>Percent chance of a whole hero per pull; otherwise ShardMin to ShardMax shards.</summary>
public class SummonShardConfig
{
    public int WholeHeroChance { get; set; }
    public int ShardMin { get; set; }
    public int ShardMax { get; set; }
}
