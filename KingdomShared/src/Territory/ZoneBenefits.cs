using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Territory;

/// <summary>
/// Represents gameplay performance modifiers, consequences, and fees of a specific Zone Banner tier.
/// </summary>
/// <param name="Tier">Banner Tier from 1 to 10.</param>
/// <param name="LevelBand">Target player zoom/level band range string (e.g. "1-3").</param>
/// <param name="MinZoneLevel">Minimum target zone level.</param>
/// <param name="MaxZoneLevel">Maximum target zone level.</param>
/// <param name="DisplayName">Display name of the banner tier.</param>
/// <param name="ClaimCostFunds">Funds cost to establish or reclaim this tier banner.</param>
/// <param name="DailyUpkeepFunds">Daily Funds upkeep consumed by this tier banner.</param>
/// <param name="BannerMaxHp">Maximum structural HP of the banner.</param>
/// <param name="GatheringSpeedPercent">Gathering speed speed percentage modifier.</param>
/// <param name="MarchSpeedPercent">March movement speed speed percentage modifier.</param>
/// <param name="CityProductionPercent">Central city production percentage modifier.</param>
/// <param name="CampRewardBonusPercent">Reward bonus percentage when clearing camps inside this Zone.</param>
/// <param name="ThreatValue">Visual combat threat index metric.</param>
public record ZoneTierBenefitsDefinition(
    int Tier,
    string LevelBand,
    int MinZoneLevel,
    int MaxZoneLevel,
    string DisplayName,
    long ClaimCostFunds,
    long DailyUpkeepFunds,
    int BannerMaxHp,
    double GatheringSpeedPercent,
    double MarchSpeedPercent,
    double CityProductionPercent,
    double CampRewardBonusPercent,
    double ThreatValue);

/// <summary>
/// Represents the JSON top-level configuration containing all Zone Banner Tier definitions.
/// </summary>
/// <param name="Note">Implementation note/explanation.</param>
/// <param name="EstablishDurationSeconds">Occupation duration in seconds required to establish a Zone Banner.</param>
/// <param name="DefeatWhileEstablishingRefundFraction">Fraction (0.0-1.0) of claim cost refunded if defeated while establishing.</param>
/// <param name="MaxReinforceMarches">Maximum reinforcement marches allowed inside a Zone.</param>
/// <param name="WarLossReclaimCooldownHours">Cooldown hours before an alliance can reclaim a Zone Banner after losing it in war.</param>
/// <param name="UnpaidUpkeepDecayDays">Days of unpaid upkeep before the banner decays and passes to collector.</param>
/// <param name="BaseClaimCostFundsPerTier">Base cost multiplier used for claiming tier banners.</param>
/// <param name="BaseDailyUpkeepFundsPerTier">Base daily Funds cost multiplier used for upkeep per tier.</param>
/// <param name="Tiers">List of complete tier definitions.</param>
public record ZoneBenefitsConfig(
    [property: JsonPropertyName("_note")] string Note,
    int EstablishDurationSeconds,
    double DefeatWhileEstablishingRefundFraction,
    int MaxReinforceMarches,
    int WarLossReclaimCooldownHours,
    int UnpaidUpkeepDecayDays,
    long BaseClaimCostFundsPerTier,
    long BaseDailyUpkeepFundsPerTier,
    List<ZoneTierBenefitsDefinition> Tiers);
