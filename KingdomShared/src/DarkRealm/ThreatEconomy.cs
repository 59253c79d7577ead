namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Immutable settings for how much threat drops per heart destroyed and per bastion cleared, with a
/// separate daily cap on the total drop.
/// </summary>
public record ThreatPushbackConfig(
    double ThreatReductionPerHeartDestroyed,
    double ThreatReductionPerBastionCleared,
    double MaxDailyPushbackReduction
);

public record ThreatTierDefinition(
    ThreatTier Tier,
    int TierIndex,
    string DisplayName,
    double MinScore,
    int MaxServerRank,
    string Description,
    string WhatHappensNext
);

/// <summary>
/// The drop buffer is in score points, a double, while both time settings are whole hours.
/// </summary>
public record ThreatHysteresisConfig(
    double DropBufferPoints,
    int HoldBelowThresholdHours,
    int TierUpgradeGraceWarningHours
);
