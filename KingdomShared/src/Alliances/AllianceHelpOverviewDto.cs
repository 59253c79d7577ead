using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Een openstaand hulp-verzoek van een alliantielid voor 1 timer. Onderdeel
    /// van <see cref="AllianceHelpOverviewDto"/>.
    /// </summary>
    /// <param name="Id">Uniek id van dit hulpverzoek.</param>
    /// <param name="AllianceId">Alliantie van de aanvrager.</param>
    /// <param name="RequesterRank">Rank van de aanvrager in de alliantie.</param>
    /// <param name="MaxHelps">Maximaal aantal hulpbijdragen voor dit verzoek.</param>
    /// <param name="CurrentHelps">Aantal reeds bijgedragen helpers.</param>
    /// <param name="TotalSecondsReduced">Cumulatieve hulpkorting op de
    /// timer sinds dit verzoek.</param>
    /// <param name="CreatedUtc">Aanmaaktijdstip van het hulpverzoek (UTC).</param>
    /// <param name="AlreadyHelpedByMe">Of de huidige speler al aan dit
    /// verzoek heeft bijgedragen.</param>
    /// <param name="EligibleToHelpByMe">Of de huidige speler nu aan dit
    /// verzoek kan bijdragen.</param>
    public record AllianceHelpItemDto(
        int Id,
        int AllianceId,
        int RequesterPlayerId,
        string RequesterDisplayName,
        AllianceRank RequesterRank,
        string RequestType,
        int TimerId,
        int TargetLayer,
        string TimerDescription,
        int MaxHelps,
        int CurrentHelps,
        int OriginalDurationSeconds,
        int TotalSecondsReduced,
        DateTime CreatedUtc,
        DateTime? TimerEndUtc,
        bool AlreadyHelpedByMe,
        bool EligibleToHelpByMe);

    /// <summary>
    /// Client-DTO met de hulpverzoeken van alliantieleden en het overzicht
    /// van jouw EIGEN openstaande verzoeken + je dagelijkse honor-cap
    /// voortgang.
    /// </summary>
    public record AllianceHelpOverviewDto(
        int AllianceId,
        long HonorEarnedToday,
        long DailyHonorCap,
        int FlatBonusSeconds,
        List<AllianceHelpItemDto> OpenRequestsFromAllies,
        List<AllianceHelpItemDto> MyActiveRequests);
}
