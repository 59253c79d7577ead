using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Heroes;

/// <summary>
/// What Starwardens posted on a wall layer give it, in percent: guard for the layer's defenders,
/// damage the layer deals, and healing of its defenders.
/// </summary>
public readonly record struct WallPostBonus(double GuardPct, double DamagePct, double HealPct)
{
    public static WallPostBonus operator +(WallPostBonus a, WallPostBonus b)
        => new(a.GuardPct + b.GuardPct, a.DamagePct + b.DamagePct, a.HealPct + b.HealPct);
}

/// <summary>
/// City wall posts: slots per layer (when the server sends none), the classes suited to each
/// layer, and the bonus a posted hero gives. An unsuited class gives half.
/// </summary>
public static class WallDefenseRules
{
    private const string WallDefenseTrigger = "on_wall_defense";
    // Percent of bonus per point of the governing stat (Guard 120 gives 6% guard).
    private const double StatToPct = 0.05;
    private const double UnsuitedFactor = 0.5;
    // Each Rampart skill level above 1 adds 10% to its effect.
    private const double SkillLevelStep = 0.10;

    private static readonly Dictionary<WallLayer, HeroClass[]> SuitedClasses = new()
    {
        [WallLayer.Outer] = new[] { HeroClass.Vanguard, HeroClass.Marksman },
        [WallLayer.Middle] = new[] { HeroClass.Marksman, HeroClass.Arcanist, HeroClass.Artificer },
        [WallLayer.Inner] = new[] { HeroClass.Blade, HeroClass.Mender },
        [WallLayer.Keep] = new[] { HeroClass.Vanguard, HeroClass.Mender },
    };

    public static int GetMaxPosts(WallLayer layer) => layer switch
    {
        WallLayer.Outer => 3,
        WallLayer.Middle => 3,
        WallLayer.Inner => 2,
        WallLayer.Keep => 1,
        _ => 0,
    };

    public static bool IsClassSuited(WallLayer layer, HeroClass cls)
        => SuitedClasses.TryGetValue(layer, out var classes) && classes.Contains(cls);

    /// <summary>The suited classes and what the layer asks of them, for the post guide line.</summary>
    public static string GetLayerRoleSummary(WallLayer layer)
    {
        string classes = SuitedClasses.TryGetValue(layer, out var list) ? string.Join(", ", list) : "any";
        string role = layer switch
        {
            WallLayer.Outer => "hold the breach and shoot down the first wave",
            WallLayer.Middle => "rain fire and siege craft on attackers at the walls",
            WallLayer.Inner => "cut down attackers who break through and tend the wounded",
            WallLayer.Keep => "command the last stand",
            _ => "defend the wall",
        };
        return $"{classes} ({role})";
    }

    /// <summary>
    /// Guard comes from the hero's Guard, damage from the higher of Might and Arcana; the Rampart
    /// skill (trigger on_wall_defense) adds its buff, damage and heal effects at its level.
    /// </summary>
    public static WallPostBonus GetPostBonus(WallLayer layer, HeroClass cls, HeroStats stats, SkillDefinition? rampartSkill, int skillLevel)
    {
        double suit = IsClassSuited(layer, cls) ? 1.0 : UnsuitedFactor;
        double guard = (stats?.Guard ?? 0) * StatToPct;
        double damage = Math.Max(stats?.Might ?? 0, stats?.Arcana ?? 0) * StatToPct;
        double heal = 0;

        if (rampartSkill?.Effects != null && string.Equals(rampartSkill.Trigger, WallDefenseTrigger, StringComparison.OrdinalIgnoreCase))
        {
            double levelFactor = 1.0 + SkillLevelStep * (Math.Max(1, skillLevel) - 1);
            foreach (var effect in rampartSkill.Effects)
            {
                double value = effect.Value * levelFactor;
                switch (effect.Type?.ToLowerInvariant())
                {
                    case "buff": guard += value; break;
                    case "damage": damage += value; break;
                    case "heal": heal += value; break;
                }
            }
        }

        return new WallPostBonus(guard * suit, damage * suit, heal * suit);
    }

    /// <summary>Sum of the stat bonuses of the heroes posted on <paramref name="layer"/>.</summary>
    public static WallPostBonus AggregateBonuses(WallLayer layer, IEnumerable<(WallLayer layer, HeroClass cls, HeroStats stats)> postedHeroes)
    {
        var total = new WallPostBonus();
        if (postedHeroes == null) return total;
        foreach (var (postLayer, cls, stats) in postedHeroes)
        {
            if (postLayer == layer) total += GetPostBonus(layer, cls, stats, null, 1);
        }
        return total;
    }

    public static string FormatPostBonus(WallLayer layer, WallPostBonus bonus)
    {
        var parts = new List<string>();
        if (bonus.GuardPct > 0) parts.Add($"+{bonus.GuardPct:0.#}% Guard");
        if (bonus.DamagePct > 0) parts.Add($"+{bonus.DamagePct:0.#}% Damage");
        if (bonus.HealPct > 0) parts.Add($"+{bonus.HealPct:0.#}% Healing");
        if (parts.Count == 0) return "No post bonus";
        return (layer == WallLayer.Keep ? "Keep: " : "Wall: ") + string.Join(" · ", parts);
    }
}
