using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Overzicht van alle rankings van een alliance, met hall-of-fame van de vorige maand.
/// </summary>
/// <param name="AllianceId">Alliance waarop deze ranking betrekking heeft.</param>
/// <param name="CurrentMonthKey">Huidige maand als key.</param>
/// <param name="IsLast24HoursOfMonth">True als we de laatste 24u van de maand in zitten.</param>
/// <param name="WeeklyContributionTop">Top van bijdrages deze week.</param>
/// <param name="MonthlyContributionTop">Top van bijdrages deze maand.</param>
/// <param name="LifetimeContributionTop">Top van allertijds-bijdrages aan deze alliance.</param>
/// <param name="PowerTop">Top op speler-power binnen deze alliance.</param>
/// <param name="LastMonthHallOfFame">Hall of fame van vorige maand.</param>
public record AllianceRankingsOverviewDto(
    int AllianceId,
    string CurrentMonthKey,
    bool IsLast24HoursOfMonth,
    List<AllianceRankingEntryDto> WeeklyContributionTop,
    List<AllianceRankingEntryDto> MonthlyContributionTop,
    List<AllianceRankingEntryDto> LifetimeContributionTop,
    List<AllianceRankingEntryDto> PowerTop,
    List<AllianceMonthlyResultDto> LastMonthHallOfFame);

/// <summary>
/// Eén maand-uitslag zoals opgeslagen in de hall-of-fame.
/// </summary>
/// <param name="MonthKey">Maand-key.</param>
/// <param name="RankPosition">Plek in de eindstand.</param>
/// <param name="PlayerId">Speler die de plek won.</param>
/// <param name="DisplayName">Toon-naam van de speler.</param>
/// <param name="MonthlyContribution">Bijdrage over de afgesloten maand.</param>
/// <param name="RewardHonor">Honor reward die deze plek kreeg.</param>
/// <param name="RewardTitle">Titel reward die deze plek kreeg.</param>
/// <param name="CreatedUtc">Moment van uitreiking.</param>
public record AllianceMonthlyResultDto(
    string MonthKey,
    int RankPosition,
    int PlayerId,
    string DisplayName,
    long MonthlyContribution,
    long RewardHonor,
    string RewardTitle,
    DateTime CreatedUtc);
