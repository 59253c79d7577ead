/*
 * Positional record carrying one auto-reinforce log row: target player, levy counts, dispatch time
 * and optional survivor return time.
 */
using System;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Record equality compares all ten fields, Id included.
/// </summary>
public record CapitalAutoReinforceLogEntryDto(
    long Id,
    int TargetPlayerId,
    string TargetPlayerName,
    string AttackerDescription,
    int ConcurrentTargetsN,
    int LeviesSent,
    int LeviesWounded,
    int LeviesLost,
    DateTime DispatchedUtc,
    DateTime? SurvivorsReturnUtc);
