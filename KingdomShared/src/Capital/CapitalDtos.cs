/*
 * Records describing the alliance capital's build menu and each player's contribution to a
 * project, serialized with System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

public record CapitalBuildMenuResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int AllianceId,
    int CapitalId,
    int CastleLevel,
    int ActiveBuildQueues,
    int MaxBuildQueues,
    long AllianceFunds,
    bool CanStartProjects,
    string StartProjectDenyReason,
    List<CapitalBuildMenuItemDto> Items,
    CapitalStoresDto? Stores = null
)
{
    /// <summary>
    /// Alias for Items; JsonIgnore keeps the list from appearing twice in the JSON.
    /// </summary>
    [JsonIgnore]
    public List<CapitalBuildMenuItemDto> Buildings => Items;
}

public record CapitalProjectContributorDto(
    int PlayerId,
    string DisplayName,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    long Gold,
    long AllianceFunds,
    int SpeedupSeconds,
    long MeritEarned)
{
    [JsonIgnore]
    public long TotalMeritEarned => MeritEarned;

    /// <summary>
    /// Adds the six amounts unweighted, leaving out speedup seconds and merit; 100 Food plus 50
    /// Gold gives 150.
    /// </summary>
    [JsonIgnore]
    public long TotalResourcesContributed =>
        Food +
        Wood +
        Stone +
        Iron +
        Gold +
        AllianceFunds;
}
