/*
 * Immutable record carrying one capital building's level against its maximum, effect text and
 * optional active project; PlotIndex defaults to -1 when omitted.
 */
namespace Kingdom.Shared.Capital;

public record CapitalBuildingStateDto(
    CapitalBuildingId BuildingId,
    string DisplayName,
    string Category,
    int Level,
    int MaxLevel,
    string CurrentEffectText,
    CapitalProjectDto? ActiveProject,
    int PlotIndex = -1
);
