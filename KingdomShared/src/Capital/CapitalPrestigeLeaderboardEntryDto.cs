namespace Kingdom.Shared.Capital;

/// <summary>
/// Boards-of-Bastion leaderboard entry.
/// </summary>
public record CapitalPrestigeLeaderboardEntryDto(
    int Rank,
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    int CastleLevel,
    CapitalVisualTier VisualTier,
    long WeeklyPrestige,
    long TotalPrestige,
    SeasonCrownType ActiveCrown);
