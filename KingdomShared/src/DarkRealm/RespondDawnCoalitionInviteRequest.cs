using System;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Запрос на принятие или отклонение инвайта в Dawn Coalition.
/// </summary>
public record RespondDawnCoalitionInviteRequest(
    Guid RequestId,
    int CoalitionId,
    bool Accept
);
