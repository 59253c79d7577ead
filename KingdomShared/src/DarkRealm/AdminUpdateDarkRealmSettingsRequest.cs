using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Partial replace of the Dark-Realm tuning: each block is optional and a null block means
/// unchanged. The master pause is not part of this request. <see cref="RequestId"/> identifies
/// the request.
/// </summary>
public record AdminUpdateDarkRealmSettingsRequest(
    Guid RequestId,
    ThreatWeightsConfig? ThreatWeights = null,
    ThreatCarryOverConfig? CarryOver = null,
    ThreatPushbackConfig? PushbackReductions = null,
    ThreatHysteresisConfig? Hysteresis = null,
    DefenseWeekConfig? DefenseWeek = null);
