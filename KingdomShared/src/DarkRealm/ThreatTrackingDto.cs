/*
 * Records that carry an alliance's threat status as plain data: a snapshot with its active tier,
 * an optional pending tier, current and previous scores, and a component breakdown, plus optional
 * history points.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Every pending-tier field is nullable, and History defaults to null when the argument is omitted,
/// so consumers must handle both being absent.
/// </summary>
public record AllianceThreatStatusDto(
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    int ServerPowerRank,
    ThreatTier ActiveTier,
    string ActiveTierDisplayName,
    ThreatTier? PendingTier,
    string? PendingTierDisplayName,
    DateTime? PendingTierTakesEffectUtc,
    int? SecondsUntilPendingTier,
    double Score0To100,
    double PreviousScore0To100,
    string TrendDirection,
    ThreatComponentBreakdownDto Breakdown,
    string CurrentEffectsText,
    string WhatHappensNextText,
    bool EffectsActiveYet,
    DateTime LastCalculatedUtc,
    List<ThreatHistoryPointDto>? History = null);

/// <summary>
/// A single recorded history sample holding a timestamp, the EMA score and the tier at that time.
/// </summary>
public record ThreatHistoryPointDto(
    DateTime RecordedUtc,
    double EmaScore,
    ThreatTier Tier);

/// <summary>
/// How an alliance's threat score is built: the raw and effective scores, each normalized
/// component (0-100) and the carry-over and pushback amounts.
/// </summary>
public record ThreatComponentBreakdownDto(
    double RawScore,
    double EffectiveScore,
    double NormalizedPowerP,
    double NormalizedMilitaryM,
    double NormalizedZonesZ,
    double NormalizedCapitalC,
    double NormalizedDominanceD,
    double AllyCarryOverScore,
    double NapCarryOverScore,
    double MigrationCarryScore,
    double PushbackReductionScore);
