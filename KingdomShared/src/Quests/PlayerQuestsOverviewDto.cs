/*
 * Immutable records carry a player's quest overview, each quest's progress, rewards and lock
 * state, an optional camp, and a claim request.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Quests
{
    public record PlayerQuestsOverviewDto(
        string DayKey,
        string WeekKey,
        List<PlayerQuestItemDto> Quests);

    /// <summary>
    /// The last four parameters have defaults, so callers may omit them and get chapter 0,
    /// unlocked, with no requirement text or camp.
    /// </summary>
    public record PlayerQuestItemDto(
        string Id,
        string Title,
        string Description,
        string Period,
        int Progress,
        int Target,
        PlayerQuestRewardsDto Rewards,
        bool IsComplete,
        bool IsClaimed,
        int Chapter = 0,
        bool IsLocked = false,
        string? RequirementText = null,
        MarkedCampDto? MarkedCamp = null);

    public record MarkedCampDto(
        long CampId,
        int NodeId,
        int X,
        int Y,
        string Name,
        int Level,
        string CampTypeId);

    /// <summary>
    /// Pairs the quest id with a caller-supplied Guid.
    /// </summary>
    public record ClaimPlayerQuestRequest(string QuestId, Guid RequestId);
}
