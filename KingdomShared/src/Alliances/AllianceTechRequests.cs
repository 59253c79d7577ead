using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Request to change the alliance's recommended technology.
/// </summary>
/// <param name="RequestId">Unique identifier of the request.</param>
/// <param name="TechId">Identifier of the technology to mark as recommended.</param>
public record SetRecommendedTechRequest(Guid RequestId, string TechId);

/// <summary>
/// Request to start a new alliance-wide technology research.
/// </summary>
/// <param name="RequestId">Unique identifier of the request.</param>
/// <param name="TechId">Identifier of the technology to research.</param>
public record StartAllianceResearchRequest(Guid RequestId, string TechId);

/// <summary>
/// Standardized response for technology-related alliance operations.
/// </summary>
/// <param name="Success">Whether the operation completed successfully.</param>
/// <param name="ErrorCode">Specific code identifying why an operation failed.</param>
/// <param name="Message">Human-readable description of the outcome.</param>
/// <param name="Overview">Updated technology overview, if provided.</param>
public record AllianceTechOpResponse(
    bool Success,
    string? ErrorCode = "",
    string? Message = "",
    AllianceTechOverviewDto? Overview = null
);
