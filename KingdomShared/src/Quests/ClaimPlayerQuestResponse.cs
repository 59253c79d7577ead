/*
 * Result of claiming a player quest, with optional rewards and overview.
 */
namespace Kingdom.Shared.Quests;

/// <summary>
/// RewardsGranted and Overview stay null unless passed.
/// </summary>
public record ClaimPlayerQuestResponse(
    bool Success,
    string ErrorCode,
    string Message,
    PlayerQuestRewardsDto? RewardsGranted = null,
    PlayerQuestsOverviewDto? Overview = null);
