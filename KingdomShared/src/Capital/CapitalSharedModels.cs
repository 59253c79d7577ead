using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

// =============================================================================
// Request / response DTOs for starting and contributing to Capital projects:
//   - StartCapitalProjectRequest  → start a project
//   - StartCapitalProjectResponse ← result of starting
//   - ContributeToProjectRequest  → contribute to a project
//   - ContributeToProjectResponse ← result of contribution + merit grant
// =============================================================================

/// <summary>
/// Body for starting a Capital project for the given building.
/// Plot index is optional and defaults to -1.
/// </summary>
public record StartCapitalProjectRequest(
    Guid RequestId,
    CapitalBuildingId BuildingId,
    int PlotIndex = -1)
{
    /// <summary>Convenience alias for the panel — same as BuildingId.</summary>
    [JsonIgnore]
    public CapitalBuildingId Type => BuildingId;
}

/// <summary>
/// Response for starting a Capital project. Carries the new project
/// DTO and a capital state snapshot when available.
/// </summary>
public record StartCapitalProjectResponse(
    bool Success,
    string ErrorCode,
    string Message,
    CapitalProjectDto? Project = null,
    CapitalDto? Capital = null);

/// <summary>
/// Body for a player contributing resources toward a Capital
/// project. Gold, alliance funds and speedup seconds default to 0.
/// </summary>
public record ContributeToProjectRequest(
    Guid RequestId,
    long ProjectId,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    long Gold = 0,
    long AllianceFunds = 0,
    int SpeedupSeconds = 0);

/// <summary>
/// Response for a project contribution. Surfaces:
///   - MeritGranted               — merit awarded for this contribution.
///   - DailySoftCapApplied        — true when the daily soft cap
///                                  clipped the merit grant.
///   - MyDailyMeritEarned         — player's cumulative merit
///                                  awarded today, post-grant.
///   - MySpendableMerit           — player's spendable merit
///                                  balance, post-grant.
/// </summary>
public record ContributeToProjectResponse(
    bool Success,
    string ErrorCode,
    string Message,
    long MeritGranted = 0,
    bool DailySoftCapApplied = false,
    long MyDailyMeritEarned = 0,
    long MySpendableMerit = 0,
    CapitalProjectDto? Project = null,
    CapitalDto? Capital = null)
{
    /// <summary>Convenience alias kept for callers that prefer
    /// the verbose name; aliases MeritGranted (the canonical
    /// field name on this DTO).</summary>
    [JsonIgnore]
    public long MeritEarned => MeritGranted;

    /// <summary>Convenience alias for the daily soft-cap flag.</summary>
    [JsonIgnore]
    public bool SoftCapApplied => DailySoftCapApplied;
}
