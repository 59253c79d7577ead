using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>Lightweight battle report for list rows (no full payload).</summary>
public record BattleReportSummaryDto(
    Guid ReportId,
    string DisplayName,
    bool Victory,
    int PlayerTroopsLost,
    int EnemyTroopsDefeated,
    int ExpGained,
    DateTime CreatedAt,
    int Id = 0,
    int Level = 1,
    string? CampTypeId = null,
    bool IsRead = false,
    bool FirstClear = false,
    BattleOutcome Outcome = BattleOutcome.Unknown,
    bool IsFavorite = false,
    string? ShareToken = null);

/// <summary>Full battle report.</summary>
public record BattleReportDto(
    Guid ReportId,
    string DisplayName,
    BattleOutcome Outcome,
    List<HeroBattleStatDto> HeroStats,
    List<TroopLossDto> TroopLosses,
    List<RewardGrantDto> RewardsGranted,
    string CombatSummary,
    DateTime CreatedAt,
    int Id = 0,
    int Level = 1,
    string? CampTypeId = null,
    int PlayerTroopsLost = 0,
    int EnemyTroopsDefeated = 0,
    int ExpGained = 0);
