/*
 * Plain data models for client-side battle simulation: an Immortal holds a commander's element,
 * preferred troop, attack and defense values, and an Army pairs one commander with a troop type
 * and unit count, from which its health and defeat are computed.
 */
using Kingdom.Shared;
namespace Kingdom.Client.Simulation;

public class Immortal
{
    public string Name { get; set; }
    public ElementType Element { get; set; }
    public TroopType PreferredTroop { get; set; }
    public float PhysicalAttack { get; set; }
    public float MagicAttack { get; set; }
    public float Defense { get; set; }
    /// <summary>
    /// The constructor does not set this, so every new Immortal starts at level 1.
    /// </summary>
    public int Level { get; set; } = 1;

    public Immortal(string name, ElementType element, TroopType troop, float pAtk, float mAtk, float def)
    {
        Name = name;
        Element = element;
        PreferredTroop = troop;
        PhysicalAttack = pAtk;
        MagicAttack = mAtk;
        Defense = def;
    }
}

public class Army
{
    public Immortal Commander { get; set; }
    public TroopType UnitType { get; set; }
    public int UnitCount { get; set; }

    // Base stats for individual units
    public float BaseHealthPerUnit { get; set; } = 25f;

    /// <summary>
    /// Recomputed on each read, so it follows later changes to either property; e.g. 40 units at
    /// the default 25 give 1000.
    /// </summary>
    public float TotalHealth => UnitCount * BaseHealthPerUnit;

    // Safety: An army with 0 units is considered defeated automatically
    public bool IsDefeated => UnitCount <= 0;

    public Army(Immortal commander, TroopType unitType, int unitCount)
    {
        Commander = commander;
        UnitType = unitType;
        UnitCount = unitCount;
    }
}
