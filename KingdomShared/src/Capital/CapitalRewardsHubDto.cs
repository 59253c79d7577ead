/*
 * Carries a snapshot of an alliance capital's rewards state: building levels, merit totals, daily
 * claim flags with status text, discount percentages, and item, milestone, leaderboard and skin
 * lists.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Record value equality compares the four lists by reference, not by their contents.
/// </summary>
public record CapitalRewardsHubDto(
    int AllianceId,
    int CastleLevel,
    long MySpendableMerit,
    long MyWeeklyMerit,
    
    int ShrineOfValorLevel,
    int TodayShrineExpAmount,
    bool CanClaimShrineToday,
    string ShrineClaimStatusText,

    int HallOfMustersLevel,
    int TodayFreeMusterWrits,
    double StarfallGemDiscountPercent,
    bool CanClaimMustersToday,
    string MustersClaimStatusText,

    int WaystoneArrayLevel,
    double RelocationDiscountPercent,
    bool HasWeeklyFreeMoveAvailable,
    
    int ArchiveOfStarsLevel,

    int LanternSpireLevel,
    int WatchtowerLevel,
    int EmbassyLevel,
    int TradingPostLevel,
    string TradingPostStatusNote,

    List<MeritShopItemStateDto> MeritShopItems,
    List<CapitalMilestoneStateDto> Milestones,
    
    List<CapitalPrestigeLeaderboardEntryDto> PrestigeLeaderboard,

    List<CapitalSkinStateDto> Skins
);
