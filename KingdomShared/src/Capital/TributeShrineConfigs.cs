/*
 * Immutable records that System.Text.Json maps the capital rewards settings onto. The root record
 * nests the shrine and hall settings, a required list of tribute tiers and optional milestone,
 * shop and skin lists. Each JsonIgnore property only re-exposes a constructor value, so it is left
 * out of the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// One entry of CapitalRewardsConfig.TributeTiers; it is a positional record, so JSON keys map onto
/// the constructor parameters.
/// </summary>
public record TributeTierDefinition(
    int Tier,
    string DisplayName,
    string Description,
    double TopPercentile,
    long BaseFoodPerCastleLevel,
    long BaseWoodPerCastleLevel,
    long BaseStonePerCastleLevel,
    long BaseIronPerCastleLevel,
    long BaseGoldPerCastleLevel,
    int AetherPerCastleLevel,
    string SpeedupItemId,
    int SpeedupQuantity,
    double StarstoneChancePercent,
    int StarstoneMinCastleLevel,
    int StarstoneDailyAllianceCap,
    double ShrineExpMultiplier);

public record ShrineOfValorConfig(
    int BaseExpPerShrineLevel,
    double UnrankedMultiplier,
    double Tier3Multiplier,
    double Tier2Multiplier,
    double Tier1Multiplier)
{
    /// <summary>
    /// Returns BaseExpPerShrineLevel unchanged, and JsonIgnore keeps the value from being written
    /// under two keys.
    /// </summary>
    [JsonIgnore]
    public int BaseHeroExpPerLevel => BaseExpPerShrineLevel;
}

public record HallOfMustersConfig(
    int FreeWritsLevel1To9,
    int FreeWritsLevel10To17,
    int FreeWritsLevel18Plus,
    double StarfallGemDiscountPerLevelPercent,
    double MaxStarfallGemDiscountPercent)
{
    /// <summary>
    /// The four aliases below return their Free or PerLevelPercent counterparts, so renaming them
    /// never changes the JSON format.
    /// </summary>
    [JsonIgnore]
    public int WritsLevel1To9 => FreeWritsLevel1To9;

    [JsonIgnore]
    public int WritsLevel10To17 => FreeWritsLevel10To17;

    [JsonIgnore]
    public int WritsLevel18Plus => FreeWritsLevel18Plus;

    [JsonIgnore]
    public double StarfallGemDiscountPercentPerLevel => StarfallGemDiscountPerLevelPercent;
}

/// <summary>
/// The capital rewards file: Shrine of Valor and Hall of Musters settings, the tribute tiers, the
/// castle milestones, the merit shop and the skins; the "_note" key maps to Note.
/// </summary>
public record CapitalRewardsConfig(
    [property: JsonPropertyName("_note")]
    string Note,
    ShrineOfValorConfig ShrineOfValor,
    HallOfMustersConfig HallOfMusters,
    List<TributeTierDefinition> TributeTiers,
    List<CapitalMilestoneDefinition>? Milestones = null,
    List<MeritShopItemDefinition>? MeritShop = null,
    List<CapitalCitySkinDefinition>? Skins = null);
