/*
 * Positional records describe a territory zone banner and the marches garrisoned in it; the banner
 * record holds those marches as a nested list.
 */
using System;
using System.Collections.Generic;
namespace Kingdom.Shared.Territory;
/// <summary>
/// Each instance is one garrisoned march; as a record it compares by value, so two marches with
/// equal fields are equal.
/// </summary>
public record ZoneBannerGarrisonMarchDto(
    int MarchId,
    int PlayerId,
    string PlayerName,
    int TotalTroops,
    long Power,
    DateTime ArrivedUtc);

/// <summary>
/// Record equality compares GarrisonMarches by list reference, not by its contents, so two banners
/// with identical march lists are unequal unless they share one list.
/// </summary>
public record ZoneBannerDto(
    int BannerId,
    int ZoneId,
    string ZoneName,
    int ZoneTier,
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    string EmblemHash,
    string EmblemJson,
    ViewerRelation ViewerRelation,
    int NodeId,
    int WorldX,
    int WorldY,
    BannerState State,
    string StateDisplayName,
    int Hp,
    int MaxHp,
    int CurrentReinforceMarches,
    int MaxReinforceMarches,
    DateTime CreatedUtc,
    DateTime EstablishEndUtc,
    DateTime UpkeepPaidUtc,
    int SecondsRemainingEstablish,
    long ClaimCostFunds,
    long DailyUpkeepFunds,
    List<ZoneBannerGarrisonMarchDto> GarrisonMarches);
