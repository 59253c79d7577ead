/*
 * Data records for a coalition overview: the response holds the player's active coalition, pending
 * invites and whether a coalition may be created, and a separate request holds a new coalition's
 * name and invited alliance ids. Several properties only re-expose constructor values under second
 * names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Kingdom.Shared.DarkRealm
{
    public record DawnCoalitionMilestoneStateDto(
        int ThresholdPercent,
        bool IsReached,
        bool IsClaimedByPlayer,
        bool CanClaim,
        string RewardSummary)
    {
        public string DisplayName => RewardSummary;
        public bool EligibleToClaim => CanClaim;
        public bool AlreadyClaimed => IsClaimedByPlayer;
    }

    public record DawnCoalitionDto(
        int CoalitionId,
        string Name,
        DawnCoalitionStatus Status,
        double TotalBreachProgress,
        double TargetBreachProgress,
        double BreachProgressPercent,
        bool IsUnderdogBonusActive,
        double UnderdogBonusPercent,
        List<DawnCoalitionMemberDto> Members,
        List<DawnCoalitionMilestoneStateDto> Milestones,
        DateTime CreatedUtc,
        int FounderAllianceId = 0)
    {
        /// <summary>
        /// Rounds the fractional total to a whole number. Math.Round defaults to banker's rounding,
        /// so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public long SharedBreachProgress => (long)Math.Round(TotalBreachProgress);
        public double ProgressPercent => BreachProgressPercent;
        public bool HasUnderdogBonus => IsUnderdogBonusActive;
    }

    /// <summary>
    /// ActiveCoalition and CreateDenyReason are nullable, and nothing here ties a deny reason to
    /// CanCreateCoalition being false.
    /// </summary>
    public record GetDawnCoalitionOverviewResponse(
        DawnCoalitionDto? ActiveCoalition,
        List<DawnCoalitionDto> PendingInvites,
        bool CanCreateCoalition,
        string? CreateDenyReason);

    public record CreateDawnCoalitionRequest(
        Guid RequestId,
        string Name,
        List<int> InvitedAllyAllianceIds);
}
