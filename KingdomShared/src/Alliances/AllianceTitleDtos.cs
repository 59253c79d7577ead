using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Een enkele titel van een alliance, met optionele houder en passieve buff.
/// </summary>
/// <param name="TitleKey">Stabiele key van de titel.</param>
/// <param name="TitleName">Toon-naam van de titel.</param>
/// <param name="HolderPlayerId">Player-Id van de houder; null = vacant.</param>
/// <param name="HolderDisplayName">Toon-naam van de houder; null als vacant.</param>
/// <param name="IsAuto">True voor automatisch toegekende titels.</param>
/// <param name="BuffDescription">Beschrijving van de passieve buff op de houder; null als er geen buff is.</param>
/// <param name="GrantedUtc">Moment van toekenning; null als vacant.</param>
public record AllianceTitleDto(
    string TitleKey,
    string TitleName,
    int? HolderPlayerId,
    string? HolderDisplayName,
    bool IsAuto,
    string? BuffDescription,
    DateTime? GrantedUtc);

/// <summary>
/// Overzicht van alle titels van een alliance voor de viewer.
/// </summary>
/// <param name="AllianceId">Alliance waarop deze lijst betrekking heeft.</param>
/// <param name="CanGrantCustomTitle">True als de viewer een custom titel kan uitdelen.</param>
/// <param name="Titles">Lijst met titels.</param>
public record AllianceTitlesOverviewDto(
    int AllianceId,
    bool CanGrantCustomTitle,
    List<AllianceTitleDto> Titles);
