using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Camps;

/// <summary>
/// Camp enemy strength for a level: the exact unit roster and the enemy power that scouting,
/// previews and camp battles use.
/// </summary>
public static class StaminaRules
{
    // Same defaults the camp loader applies when a definition leaves power unset.
    private const double DefaultPowerBase = 100;
    private const double DefaultPowerGrowth = 1.12;

    /// <summary>
    /// One entry per unit template: CountBase plus CountPerLevel for each level above 1, never
    /// below zero.
    /// </summary>
    public static List<EnemyUnitDto> GenerateExactUnits(CampDefinition def, int level)
    {
        int steps = Math.Max(0, level - 1);
        return (def.UnitTemplates ?? new List<EnemyUnitTemplate>())
            .Select(t => new EnemyUnitDto(t.UnitId, t.DisplayName, t.TroopType, Math.Max(0, t.CountBase + t.CountPerLevel * steps)))
            .ToList();
    }

    /// <summary>
    /// PowerBase grown by PowerGrowth for each level above 1; a null definition uses the loader's
    /// defaults (100 and 1.12).
    /// </summary>
    public static double GetEnemyPower(CampDefinition? def, int level)
    {
        double powerBase = def?.PowerBase > 0 ? def.PowerBase : DefaultPowerBase;
        double growth = def?.PowerGrowth > 0 ? def.PowerGrowth : DefaultPowerGrowth;
        return powerBase * Math.Pow(growth, Math.Max(0, level - 1));
    }
}
