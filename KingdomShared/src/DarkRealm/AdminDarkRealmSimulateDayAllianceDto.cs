namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// One alliance's projected posture on a hypothetical decay day:
/// its effective/EMA score, the tier it would land in, and the
/// corrupted/incursion planning it'd carry.
/// </summary>
public record AdminDarkRealmSimulateDayAllianceDto(
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    double RawScore,
    double EffectiveScore,
    double EmaScore,
    ThreatTier ActiveTier,
    string ActiveTierName,
    int ProjectedCorruptedZones,
    int ProjectedIncursionsPlanned);
