using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

// ============================================
// CAPITAL EVENT MODELS (Tribute + Merit)
// ============================================

/// <summary>
/// One alliance member's merit summary (lifetime, season, monthly,
/// weekly, daily, spendable) together with the member's eligibility
/// for the capital tribute.
/// </summary>
public record CapitalMemberMeritDto(
    int PlayerId,
    string DisplayName,
    string RankName,
    long LifetimeMerit,
    long SeasonMerit,
    long MonthlyMerit,
    long WeeklyMerit,
    long DailyMerit,
    long SpendableMerit,
    DateTime JoinedUtc,
    bool IsEligibleForTribute,
    DateTime? TributeUnlockUtc)
{
    /// <summary>Alias for <see cref="DailyMerit"/>.</summary>
    [JsonIgnore]
    public long DailyMeritEarned => DailyMerit;

    /// <summary>
    /// True exactly when IsEligibleForTribute is false, whatever TributeUnlockUtc holds, so a
    /// member can be locked while the hours left read zero.
    /// </summary>
    [JsonIgnore]
    public bool IsUnderNewMemberTributeLock => !IsEligibleForTribute;

    /// <summary>
    /// Hours until TributeUnlockUtc measured against DateTime.UtcNow, so the value changes on each
    /// read and is not serialized. Clamped at zero once the unlock time has passed; null unlock
    /// time also gives zero. Example: unlock 30 minutes from now gives 0.5.
    /// </summary>
    [JsonIgnore]
    public double NewMemberTributeLockHoursLeft =>
        TributeUnlockUtc.HasValue
            ? Math.Max(0, (TributeUnlockUtc.Value - DateTime.UtcNow).TotalHours)
            : 0;
}

/// <summary>
/// One row of the Capital Contributions audit ledger, including the
/// resources, alliance funds and speedups contributed and the merit granted.
/// </summary>
public record CapitalContributionLedgerEntryDto(
    long ContributionId,
    long ProjectId,
    CapitalBuildingId BuildingId,
    string BuildingDisplayName,
    int TargetLevel,
    int PlayerId,
    string PlayerName,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    long Gold,
    long AllianceFunds,
    int SpeedupSeconds,
    long MeritEarned,
    DateTime ContributedUtc,
    bool SoftCapApplied = false)
{
    /// <summary>Aliases for <see cref="PlayerName"/> and <see cref="ContributedUtc"/>.</summary>
    [JsonIgnore]
    public string DisplayName => PlayerName;

    /// <summary>
    /// Alias kept out of JSON so the timestamp is serialized once, as ContributedUtc.
    /// </summary>
    [JsonIgnore]
    public DateTime CreatedUtc => ContributedUtc;
}
