using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Request to join an existing alliance rally's standing team. The atomic
/// debit of the joiner's contribution + standing-team insert happens
/// server-side. <paramref name="RequestId"/> is the idempotency key.
///
/// Troop composition is the standard indexed map keyed by
/// <see cref="TroopType"/> enum. Hero filtering uses the same convention as
/// the per-player rally creation: <paramref name="HeroIds"/> is the list of
/// hero GUIDs to deploy; null = use the city's Deploy list.
///
/// <paramref name="PresetIndex"/> optionally selects which preset to write
/// back to (joiner's preset). When null, the joiner's currently-selected
/// preset is used.
/// </summary>
public record JoinAllianceRallyRequest(
    Guid RequestId,
    int RallyId,
    Dictionary<TroopType, int>? TroopBreakdown = null,
    List<string>? HeroIds = null,
    int? PresetIndex = null);

/// <summary>
/// Leader-initiated cancellation. Marks the rally Cancelled, refunds every
/// accepted joiner's contribution (troops + heroes) to their city, and
/// emits subscriber notifications. The creator's own contribution is also
/// refunded — leader cancellation is a full reset.
/// </summary>
public record CancelAllianceRallyRequest(
    Guid RequestId,
    int RallyId);

/// <summary>
/// Leader-initiated mid-rally launch. Flips <c>DepartAt</c> to
/// <c>UtcNow</c>, populates any march rows that weren't already spawned by
/// MarchSpawnerService, and marks the rally Departed.
/// </summary>
public record LaunchAllianceRallyRequest(
    Guid RequestId,
    int RallyId);

/// <summary>
/// Response shape for the alliance-rally mutation endpoints. On Success the
/// <paramref name="Overview"/> carries the refreshed committed-side overview
/// (rallies + JoinRequests) — the client renders directly from it without a
/// separate re-fetch.
///
/// <paramref name="RallyId"/> is populated on create-paths so the client
/// can navigate to the new rally's detail screen without round-tripping the
/// overview.
/// </summary>
public record AllianceRallyOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    AllianceRalliesOverviewDto? Overview = null,
    int? RallyId = null);
