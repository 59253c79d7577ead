using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Admin threat override for an alliance: freeze/unfreeze its threat state, and optionally set a
/// forced tier override and/or an exempt-days count. <see cref="RequestId"/> identifies the request.
/// </summary>
public record AdminAllianceThreatOverrideRequest(
    Guid RequestId,
    int AllianceId,
    bool IsFrozen,
    int? ForcedTierOverride,
    int? ExemptDays);
