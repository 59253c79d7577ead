/*
 * Alliance administration requests as positional records with value equality, each holding a Guid
 * RequestId plus its action's fields.
 */
using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Reason defaults to an empty string when omitted.
/// </summary>
public record KickMemberRequest(Guid RequestId, int TargetPlayerId, string Reason = "");
public record TransferCrownRequest(Guid RequestId, int TargetPlayerId);
public record RespondCrownTransferRequest(Guid RequestId, bool Accept);
public record LeaveAllianceRequest(Guid RequestId);
public record DisbandAllianceRequest(Guid RequestId);
/// <summary>
/// EmblemJson is the only nullable field and defaults to null.
/// </summary>
public record UpdateAllianceSettingsRequest(
    Guid    RequestId,
    string  Description,
    string  Language,
    RecruitmentMode RecruitmentMode,
    int     MinCastleLevel,
    long    MinPower,
    string? EmblemJson = null);
