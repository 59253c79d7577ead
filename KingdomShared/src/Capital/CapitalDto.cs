using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Positional record, so equality compares every member; the two list members compare by reference,
/// so copies holding equal lists are unequal. Establishment and terrain members default to null,
/// false and zero when omitted.
/// </summary>
public record CapitalDto(
    int CapitalId, int AllianceId, string AllianceTag, string AllianceName, string EmblemJson,
    int NodeId, int ZoneId, string ZoneName, int WorldX, int WorldY,
    int CastleLevel, CapitalVisualTier VisualTier, string VisualTierDisplayName,
    long Prestige, SeasonCrownType ActiveCrown, string ActiveSkinId,
    bool IsUnderUnrest, DateTime? UnrestEndsUtc,
    bool IsShielded, DateTime? ShieldEndsUtc,
    int DefeatsLast24h, DateTime? NextMoveAvailableUtc,
    int ActiveBuildQueues, int MaxBuildQueues, CapitalStoresDto Stores,
    List<CapitalBuildingStateDto> Buildings, List<CapitalWallLayerDto> WallLayers,
    DateTime? EstablishmentEndsUtc = null, bool IsEstablishing = false, int SecondsRemainingEstablish = 0,
    int TerrainSeed = 0)
{
    /// <summary>Troops stationed in the capital and the garrison limit, as the server counts them.</summary>
    public int TotalTroopsStationed { get; init; }
    public int MaxGarrison { get; init; }

    /// <summary>The hero equipped as the stationed commander; a null name means none is equipped.</summary>
    public string? AssignedHeroName { get; init; }
    public int AssignedHeroLevel { get; init; }
    public HeroClass AssignedHeroClass { get; init; }
    /// <summary>Fractions (0.05 is 5%) the commander adds to wall defense and Dark Realm training.</summary>
    public float AssignedHeroWallBoostRate { get; init; }
    public float AssignedHeroDarkRealmBoostRate { get; init; }

    /// <summary>Alias for <see cref="CastleLevel"/>.</summary>
    [JsonIgnore]
    public int Level => CastleLevel;

    /// <summary>
    /// The castle's level cap from its building state, or from the catalogue when the state list
    /// holds no castle.
    /// </summary>
    [JsonIgnore]
    public int MaxLevel =>
        Buildings?.FirstOrDefault(b => b.BuildingId == CapitalBuildingId.CapitalCastle)?.MaxLevel
        ?? CapitalDefinitionLoader.GetBuilding(CapitalBuildingId.CapitalCastle).MaxLevel;

    /// <summary>Alias for <see cref="WallLayers"/>.</summary>
    [JsonIgnore]
    public List<CapitalWallLayerDto> Layers => WallLayers;

    /// <summary>Wall integrity is the hit points of all wall layers together.</summary>
    [JsonIgnore]
    public long CurrentIntegrity => WallLayers?.Sum(l => (long)l.CurrentHp) ?? 0;

    [JsonIgnore]
    public long MaxIntegrity => WallLayers?.Sum(l => (long)l.MaxHp) ?? 0;

    /// <summary>0 to 100; a capital without wall hit points reads 0.</summary>
    [JsonIgnore]
    public double IntegrityPercent => MaxIntegrity > 0 ? CurrentIntegrity * 100.0 / MaxIntegrity : 0;
}
