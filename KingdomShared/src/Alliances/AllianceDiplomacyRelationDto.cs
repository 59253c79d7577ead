/*
 * Immutable record of one diplomatic relation with another alliance, seen from the viewer's side:
 * the other alliance's identity, current and proposed status with proposer, each side's
 * confirmation, an optional break-notice deadline and permitted actions.
 */
using Kingdom.Shared.Territory;
using System;

namespace Kingdom.Shared.Alliances;

public record AllianceDiplomacyRelationDto(
    long Id,
    int OtherAllianceId,
    string OtherAllianceTag,
    string OtherAllianceName,
    int OtherAllianceLevel,
    string OtherAllianceEmblemJson,
    DiplomacyStatus Status,
    string StatusName,
    DiplomacyStatus? ProposedStatus,
    string ProposedStatusName,
    int? ProposedByAllianceId,
    string ProposedByAllianceTag,
    bool ConfirmedByUs,
    bool ConfirmedByThem,
    DateTime? BreakNoticeUntilUtc,
    DateTime UpdatedUtc,
    bool CanAcceptProposal,
    bool CanBreakRelation);
