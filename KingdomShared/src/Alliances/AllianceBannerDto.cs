using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Positional record: equality compares every property, so two DTOs for the same banner differ once
/// Hp, SecondsUntilActive or garrison counts change; optional parameters must stay last and keep
/// defaults for older callers.
/// </summary>
public record AllianceBannerDto(
    int Id,
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    string EmblemJson,
    int NodeId,
    int WorldX,
    int WorldY,
    int Radius,
    AllianceBannerStatus Status,
    string StatusName,
    int Hp,
    int MaxHp,
    int PlacedByPlayerId,
    string PlacedByDisplayName,
    DateTime CreatedUtc,
    DateTime ActivatesUtc,
    DateTime UpkeepPaidThroughUtc,
    int SecondsUntilActive,
    long DailyUpkeepCost,
    int ZoneId = 0,
    string ZoneName = "",
    int ZoneTier = 1,
    int MaxMarches = 5,
    int GarrisonMarchCount = 0,
    int GarrisonTroopCount = 0,
    // Identity of the current emblem.
    // "" = no emblem hash.
    string EmblemHash = "",
    // Elapsed UTC days with an unpaid daily upkeep installment.
    int UnpaidDays = 0);
