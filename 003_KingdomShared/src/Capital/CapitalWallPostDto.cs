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
);
