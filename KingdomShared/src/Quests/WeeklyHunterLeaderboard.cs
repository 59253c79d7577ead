using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Quests;

/// <summary>
/// Represents a single player's entry on the weekly Kingdom Hunter leaderboard.
/// </summary>
/// <param name="Rank">Placement in the ranking for the requested week.</param>
/// <param name="PlayerId">Id of the player.</param>
/// <param name="DisplayName">Visible name shown to all players.</param>
/// <param name="CampClears">Number of successful camp clears counted this week.</param>
/// <param name="TotalGoldLooted">Cumulative gold reward accumulated from successful camp clears.</param>
/// <param name="TotalFoodLooted">Cumulative food reward accumulated from successful camp clears.</param>
/// <param name="LastClearUtc">Optional timestamp of the most recent recorded camp clear.</param>
/// <param name="IsCaller">True when this entry belongs to the current authenticated player.</param>
public record HunterLeaderboardEntryDto(
    int Rank,
    int PlayerId,
    string DisplayName,
    int CampClears,
    long TotalGoldLooted,
    long TotalFoodLooted,
    DateTime? LastClearUtc = null,
    bool IsCaller = false);

/// <summary>
/// Claim state and rewards available for the previous week's top-1 hunter.
/// </summary>
/// <param name="QuestId">Stable definition id (e.g. weekly_hunter_top1).</param>
/// <param name="PreviousWeekKey">Identifier for the previous week, e.g. "2026-W21".</param>
/// <param name="PreviousWeekRank">Rank from the previous week.</param>
/// <param name="PreviousWeekClears">Camp clears recorded in the previous week.</param>
/// <param name="IsEligible">True when this player was rank 1 in the previous week.</param>
/// <param name="IsClaimed">True when the reward has already been granted for that week.</param>
/// <param name="Rewards">Reward preview, if any.</param>
public record WeeklyHunterRewardStatusDto(
    string QuestId,
    string PreviousWeekKey,
    int PreviousWeekRank,
    int PreviousWeekClears,
    bool IsEligible,
    bool IsClaimed,
    PlayerQuestRewardsDto? Rewards = null);

/// <summary>
/// Full payload returned from the weekly hunter leaderboard endpoint.
/// </summary>
/// <param name="WeekKey">Calendar week key currently being displayed (e.g. "2026-W21").</param>
/// <param name="PreviousWeekKey">Previous week key (e.g. "2026-W20").</param>
/// <param name="TopHunters">Top entries for the current week.</param>
/// <param name="CallerEntry">Entry for the authenticated player.</param>
/// <param name="LastWeekReward">Reward status for the previous-week top-1 hunter.</param>
public record HunterLeaderboardDto(
    string WeekKey,
    string PreviousWeekKey,
    List<HunterLeaderboardEntryDto> TopHunters,
    HunterLeaderboardEntryDto CallerEntry,
    WeeklyHunterRewardStatusDto LastWeekReward);
