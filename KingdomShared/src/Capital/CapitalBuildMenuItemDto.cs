/*
 * Describes one capital building entry for a build menu: its levels, unlock state, effect texts,
 * six resource costs, build time and any active project, as an immutable record serialized with
 * System.Text.Json. JsonIgnore aliases expose this data under other names without adding JSON
 * fields.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital
{
    /// <summary>
    /// PlotIndex defaults to -1 and PlotRingName to empty when callers omit them.
    /// </summary>
    public record CapitalBuildMenuItemDto(
        CapitalBuildingId BuildingId,
        string DisplayName,
        string Category,
        string Description,

        int UnlockCastleLevel,

        int CurrentLevel,
        int NextLevel,
        int MaxLevel,

        bool IsUnlocked,
        bool IsMaxed,

        string LockedReason,
        string CurrentEffectText,
        string NextEffectText,

        long FoodCost,
        long WoodCost,
        long StoneCost,
        long IronCost,
        long GoldCost,
        long FundsCost,

        int BuildDurationSeconds,

        CapitalProjectDto ActiveProject,

        int PlotIndex = -1,
        string PlotRingName = ""
    )
    {
        // Compatibility aliases

        [JsonIgnore]
        public CapitalBuildingId Type => BuildingId;

        [JsonIgnore]
        public bool IsMaxLevel => IsMaxed;

        [JsonIgnore]
        public int BuildTimeSeconds => BuildDurationSeconds;

        [JsonIgnore]
        public bool HasActiveProject => ActiveProject != null;

        /// <summary>
        /// Yields null rather than throwing when no project is active.
        /// </summary>
        [JsonIgnore]
        public long? ActiveProjectId => ActiveProject?.ProjectId;

        [JsonIgnore]
        public CapitalProjectStatus? ActiveProjectStatus => ActiveProject?.Status;
    }
}
