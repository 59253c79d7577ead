/*
 * Immutable records carrying alliance data: a summary of one alliance and one perk row per
 * alliance level.
 */
namespace Kingdom.Shared.Alliances;

public record AllianceSummaryDto(
    int Id,
    string Name,
    string Tag,
    string EmblemJson,
    int Level,
    int MemberCount,
    int MemberCap,
    long TotalPower,
    string Language,
    RecruitmentMode RecruitmentMode,
    int MinCastleLevel,
    long MinPower,
    int KingPlayerId,
    string KingDisplayName,
    string Description);

/// <summary>
/// AllianceLevelTable.GetPerksForLevel builds one of these per level and sets IsUnlocked when the
/// row's level is at or below the alliance's clamped current level.
/// </summary>
public record AlliancePerkDto(
    int Level,
    string Title,
    string Description,
    int BaseMemberCap,
    int MaxMarshals,
    int MaxBannerets,
    int MaxTerritoryBanners,
    int ResearchQueueSlots,
    AllianceFeature UnlockedFeatures,
    bool IsUnlocked);
