using System;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Запрос клейма milestone для Dawn Coalition.
/// </summary>
public record ClaimCoalitionMilestoneRequest(
    Guid RequestId,
    int CoalitionId,
    int ThresholdPercent
);
