/*
 * Carries one alliance's daily tribute state to a client: yesterday's merit and tier, claim
 * eligibility with any denial reason, and a reward preview.
 */
namespace Kingdom.Shared.Capital;

/// <summary>
/// Callers that omit the last three values get zero live merit, zero starstones granted today, and
/// a daily starstone cap of two.
/// </summary>
public record CapitalTributeOverviewDto(
    int AllianceId,
    int CastleLevel,
    string DayKey,
    long YesterdayMerit,
    int MyTributeTier,
    string MyTributeTierDisplayName,
    long MeritNeededForNextTier,
    bool CanClaimToday,
    bool AlreadyClaimedToday,
    string? ClaimDenyReason,
    TributeTierDefinition RewardPreview,
    long TodayLiveMerit = 0L,
    int AllianceStarstonesGrantedToday = 0,
    int AllianceStarstoneDailyCap = 2
);
