/*
 * Records describe capital progression data: milestone rewards by castle level, merit shop rows,
 * prestige rank reward bundles and cosmetic skins. Alias properties marked JsonIgnore read from
 * constructor fields and are left out of JSON output. A milestone's UnlockedSkinId can match a
 * skin record's SkinId.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>Milestone keyed by royal capital level.</summary>
public record CapitalMilestoneDefinition(
    int CastleLevel,
    CapitalVisualTier VisualTier,
    string DisplayName,
    string Description,
    long RewardFood,
    long RewardWood,
    long RewardStone,
    long RewardIron,
    int RewardAether,
    int RewardMusterWrits,
    string RewardHeroDefId,
    int RewardHeroShards)
{
    /// <summary>
    /// Reads RewardIron, so this value and RewardIron are always equal; JsonIgnore keeps it out of
    /// serialized output.
    /// </summary>
    [JsonIgnore] public long RewardGold => RewardIron;
    /// <summary>
    /// Reads RewardMusterWrits and is likewise left out of JSON.
    /// </summary>
    [JsonIgnore] public int RewardStarstones => RewardMusterWrits;

    /// <summary>
    /// Only levels 5, 10, 15 and 20 name a specific skin; any other level, such as 12, gives
    /// "skin_default".
    /// </summary>
    [JsonIgnore]
    public string UnlockedSkinId => CastleLevel switch
    {
        5 => "skin_stone_keep",
        10 => "skin_gilded_citadel",
        15 => "skin_imperial_bastion",
        20 => "skin_eternal_throne",
        _ => "skin_default"
    };
}

/// <summary>Merit shop row keyed by catalog text id.</summary>
public record MeritShopItemDefinition(
    string Id,
    string DisplayName,
    string Category,
    string Description,
    long MeritCost,
    int WeeklyLimit,
    int RequiredCastleLevel,
    string HeroDefId,
    int ShardCount,
    string ItemId,
    int ItemQuantity)
{
    /// <summary>
    /// Both aliases return constructor fields unchanged and are excluded from serialization.
    /// </summary>
    [JsonIgnore] public string ShopItemId => Id;
    [JsonIgnore] public int WeeklyPurchaseLimit => WeeklyLimit;
}

/// <summary>
/// Has no alias properties, so JSON carries exactly these eight fields.
/// </summary>
public record PrestigeRankRewardDefinition(
    int MaxRank,
    string DisplayName,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    int Aether,
    int MusterWrits);

/// <summary>Cosmetic Bastion skin, keyed by the skin id a milestone unlocks.</summary>
public record CapitalCitySkinDefinition(
    string SkinId,
    string DisplayName,
    string Description);
