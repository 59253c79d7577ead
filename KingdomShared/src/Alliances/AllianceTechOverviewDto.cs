using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Represents the current technology overview for an alliance, including progress, costs, and bonuses.
/// </summary>
/// <param name="AllianceId">The unique identifier of the alliance.</param>
/// <param name="AllianceLevel">The current level of the alliance.</param>
/// <param name="AllianceFunds">The funds available in the alliance treasury.</param>
/// <param name="RecommendedTechId">The identifier of the technology currently recommended for research.</param>
/// <param name="MaxResearchSlots">The maximum number of simultaneous research tasks allowed.</param>
/// <param name="CanStartResearch">Indicates whether new research can be started.</param>
/// <param name="CanSetRecommended">Indicates whether the recommended technology can be changed.</param>
/// <param name="DonationStatus">Status of the alliance's research donations.</param>
/// <param name="Bonuses">The alliance's bonuses.</param>
/// <param name="ActiveQueue">List of technologies currently undergoing alliance-wide research.</param>
/// <param name="Nodes">List of the technologies and their current research status.</param>
public record AllianceTechOverviewDto(
    int AllianceId,
    int AllianceLevel,
    long AllianceFunds,
    string? RecommendedTechId,
    int MaxResearchSlots,
    bool CanStartResearch,
    bool CanSetRecommended,
    AllianceDonationStatusDto DonationStatus,
    AllianceBonusesDto Bonuses,
    List<AllianceResearchQueueDto> ActiveQueue,
    List<AllianceTechNodeDto> Nodes
);
