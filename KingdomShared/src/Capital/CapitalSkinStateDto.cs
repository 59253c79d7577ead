namespace Kingdom.Shared.Capital;

/// <summary>
/// Player-side state for a single Bastion skin: ownership, active slot, and cosmetic lock reason.
/// </summary>
public record CapitalSkinStateDto(
    CapitalCitySkinDefinition Definition,
    bool IsUnlocked,
    bool IsSelectedForCapital,
    bool IsSelectedForMyCity,
    string? LockedReason);
