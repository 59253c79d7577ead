using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Heroes;

/// <summary>
/// The standing summon banners (Muster: Muster Writs, Starfall: Starstones) and their published
/// pity rules. Gem prices are left to the server's banner.
/// </summary>
public static class SummonOddsTable
{
    private static readonly Dictionary<string, SummonBannerConfig> Banners = new(StringComparer.OrdinalIgnoreCase)
    {
        ["muster"] = new SummonBannerConfig
        {
            Id = "muster",
            DisplayName = "Muster Banner",
            Description = "Common recruits using Muster Writs.",
            Cost = new SummonCostConfig { ItemId = "muster_writ", ItemAmount = 1, ItemAmount10 = 10 },
            Guarantee = new SummonGuaranteeConfig { EveryN = 10, MinRarity = "Silver" },
            ShardVsHero = new SummonShardConfig { WholeHeroChance = 25, ShardMin = 2, ShardMax = 5 },
        },
        ["starfall"] = new SummonBannerConfig
        {
            Id = "starfall",
            DisplayName = "Starfall Banner",
            Description = "Rare Starwardens with higher odds for Gold+.",
            Cost = new SummonCostConfig { ItemId = "starstone", ItemAmount = 1, ItemAmount10 = 9 },
            Pity = new SummonPityConfig { HardPity = 80, PityRarity = HeroRarity.Starforged },
            Guarantee = new SummonGuaranteeConfig { EveryN = 10, MinRarity = "Gold" },
            ShardVsHero = new SummonShardConfig { WholeHeroChance = 40, ShardMin = 5, ShardMax = 10 },
        },
    };

    /// <summary>Null for a banner this table does not know (e.g. a limited featured banner).</summary>
    public static SummonBannerConfig? GetBanner(string bannerId)
        => !string.IsNullOrWhiteSpace(bannerId) && Banners.TryGetValue(bannerId, out var banner) ? banner : null;

    public static string GetPityDescription(string bannerId)
    {
        var banner = GetBanner(bannerId);
        if (banner == null) return string.Empty;
        var parts = new List<string>();
        if (banner.Pity is { HardPity: > 0 } pity)
            parts.Add($"{pity.PityRarity} guaranteed within {pity.HardPity} pulls");
        if (banner.Guarantee is { EveryN: > 0 } guarantee)
            parts.Add($"{guarantee.MinRarity} or better guaranteed every {guarantee.EveryN} pulls");
        return string.Join("; ", parts) + (parts.Count > 0 ? "." : string.Empty);
    }
}
