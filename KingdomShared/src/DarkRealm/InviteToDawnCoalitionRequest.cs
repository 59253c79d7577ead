using System;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Запрос инвайта в Dawn Coalition.
/// </summary>
public record InviteToDawnCoalitionRequest(
    Guid RequestId,
    int CoalitionId,
    int TargetAllianceId
);
