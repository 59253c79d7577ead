/*
 * Immutable record carrying one capital wall layer's state (level, current and max hit points,
 * post slots, posts and optional towers); Label mirrors LayerDisplayName but is skipped by JSON
 * serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Capital
{
    /// <summary>
    /// Towers defaults to null and TotalTowerCapacity to 0 when omitted, so readers must handle a
    /// null tower list.
    /// </summary>
    public record CapitalWallLayerDto(
        WallLayer Layer,
        string LayerDisplayName,
        string MaterialTierName,
        int Level,
        int CurrentHp,
        int MaxHp,
        int MaxPostSlots,
        List<CapitalWallPostDto> Posts,
        List<CityWallTowerDto> Towers = null,
        int TotalTowerCapacity = 0)
    {
        /// <summary>Alias for <see cref="LayerDisplayName"/>.</summary>
        [JsonIgnore]
        public string Label => LayerDisplayName;
    }
}
