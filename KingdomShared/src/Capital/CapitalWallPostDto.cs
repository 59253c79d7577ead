using System.Text.Json.Serialization;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Resumo de 1 slot do Muro — defensor convocado por outro player.
/// </summary>
public record CapitalWallPostDto(
    int SlotIndex,
    int PlayerId,
    string PlayerDisplayName,
    string HeroDefId,
    string HeroDisplayName,
    int HeroLevel,
    int HeroStars
)
{
    /// <summary>Alias for <see cref="SlotIndex"/>.</summary>
    [JsonIgnore]
    public int WallId => SlotIndex;

    /// <summary>Alias for <see cref="HeroDefId"/>.</summary>
    [JsonIgnore]
    public string HeroId => HeroDefId;

    /// <summary>Alias for <see cref="HeroDisplayName"/>.</summary>
    [JsonIgnore]
    public string HeroName => HeroDisplayName;

    /// <summary>The posted hero's class from the hero catalogue; null when no known hero is posted.</summary>
    [JsonIgnore]
    public HeroClass? HeroClass => HeroDefinitionLoader.GetHero(HeroDefId)?.Class;
}
