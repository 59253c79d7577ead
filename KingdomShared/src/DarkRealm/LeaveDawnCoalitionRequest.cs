using System;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Запрос выхода альянса из Dawn Coalition.
/// </summary>
public record LeaveDawnCoalitionRequest(
    Guid RequestId,
    int CoalitionId
);
