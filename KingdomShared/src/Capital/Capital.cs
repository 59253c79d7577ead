/*
 * Immutable response records for alliance capital projects and the contribution ledger, each
 * opening with the same Success, ErrorCode and Message fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Positional record, so its constructor takes these values in exactly this order; callers passing
/// arguments by position must keep that order.
/// </summary>
public record GetCapitalProjectsResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int AllianceId,
    int ActiveBuildQueues,
    int MaxBuildQueues,
    long MyDailyMeritEarned,
    long DailyMeritSoftCap,
    long MyLifetimeMerit,
    long MySpendableMerit,
    long MyFood,
    long MyWood,
    long MyStone,
    long MyIron,
    long MyGold,
    long AllianceFunds,
    int MySpeedupSeconds,
    bool CanStartProjects,
    bool CanContributeAllianceFunds,
    List<CapitalProjectDto> ActiveProjects,
    List<CapitalProjectDto> RecentCompletedProjects);

/// <summary>
/// MemberStandings returns the same list instance as MemberMeritStandings, so a change made through
/// either name shows in both.
/// </summary>
public record GetCapitalLedgerResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int AllianceId,
    List<CapitalMemberMeritDto> MemberMeritStandings,
    List<CapitalContributionLedgerEntryDto> Entries)
{
    // Alias kept out of serialized output.
    [JsonIgnore]
    public List<CapitalMemberMeritDto> MemberStandings => MemberMeritStandings;
}
