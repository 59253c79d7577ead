using System.Collections.Generic;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Capital
{
    /// <summary>
    /// Positional record with value equality, but the lists compare by reference; Towers defaults
    /// to null when omitted, not empty.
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
        int TotalTowerCapacity = 0);
}
