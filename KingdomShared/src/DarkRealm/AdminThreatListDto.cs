using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Per-row shape for the admin Dark Realm page.
/// One row = one alliance.
///
/// <para>Admins see data the player-side dashboard does not: computed and effective tier,
/// frozen status, forced tier override, exemption state and kinship flag / note.
/// This DTO is meant for admin use only.</para>
///
/// <para>This DTO has no <c>Side</c> field, no threshold-pair field, no
/// "vs the other side" comparison baked in. Each row's data is independent.</para>
/// </summary>
public record AdminThreatAllianceRowDto(
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    int ServerRank,
    long TotalPower,
    int OwnedZones,
    int CapitalLevel,
    ThreatComponentBreakdownDto Breakdown,
    ThreatTier ComputedTier,
    ThreatTier EffectiveTier,
    bool IsFrozen,
    ThreatTier? ForcedTierOverride,
    DateTime? ExemptUntilUtc,
    bool HasKinshipFlag,
    string? KinshipNote);

/// <summary>
/// Request body for the what-if preview. Admin supplies a non-persisted <see cref="Weights"/>
/// override plus ally and NAP carry factors; <see cref="RequestId"/> identifies the request.
/// </summary>
public record AdminDarkRealmWhatIfRequest(
    Guid RequestId,
    ThreatWeightsConfig Weights,
    double AllyCarryFactor,
    double NapCarryFactor);
