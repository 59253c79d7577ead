/*
 * Data records for alliance discipline: one groups the caller's warnings, sanctions and appeals
 * with lists used to manage others, and one carries a sanction operation's result.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

public record AllianceDisciplineOverviewDto(
    int AllianceId,
    int MyWarningsLast30Days,
    List<ActiveSanctionDto> MyActiveSanctions,
    List<SanctionAppealDto> MyAppeals,
    bool CanManageDiscipline,
    List<ActiveSanctionDto> AllSanctions,
    List<SanctionAppealDto> PendingAppeals,
    List<ActiveSanctionDto> PendingKingConfirmations,
    List<EscalationCandidateDto> EscalationCandidates);

/// <summary>
/// ErrorCode and Message default to empty strings and Overview to null unless they are given.
/// </summary>
public record SanctionOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    AllianceDisciplineOverviewDto? Overview = null);
