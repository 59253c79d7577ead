using System;

namespace Kingdom.Shared.DarkRealm
{
    /// <summary>Outcome of a single threat tier assignment step.</summary>
    public record ThreatTierAssignmentResult(
        ThreatTier ActiveTier,
        ThreatTier? PendingUpgradeTier,
        DateTime? PendingUpgradeTakesEffectUtc,
        DateTime? BelowCurrentThresholdSinceUtc,
        string ReasonSummary);
}
