namespace Kingdom.Shared.Capital;

/// <summary>
/// One levy squad of the capital garrison (type and tier) and its condition. Perishable squads
/// are temporary levies that disband and are not drawn as standing squads; a squad whose MinHp is
/// above zero has injured troops the House of Mending can heal.
/// </summary>
public class LevyTroopHit
{
    public TroopType Type { get; set; }
    public int Tier { get; set; } = 1;
    public int Count { get; set; }
    public bool Perishable { get; set; }
    public int MinHp { get; set; }
}
