/*
 * Hero stats and power are derived from base stats, rarity, level and stars, and march capacity is
 * derived from the heroes' Command stat. The same rarity multiplier table feeds both the stat
 * scaling and the power's flat rarity bonus.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Heroes;

public static class HeroStatCalculator
{
    public static double GetRarityMultiplier(HeroRarity rarity) => rarity switch
    {
        HeroRarity.Iron => 1.00,
        HeroRarity.Bronze => 1.15,
        HeroRarity.Silver => 1.35,
        HeroRarity.Gold => 1.60,
        HeroRarity.Starforged => 1.90,
        _ => 1.0
    };

    public static HeroStats CalculateStats(HeroStats baseStats, HeroRarity rarity, int level, int stars)
    {
        double rarityMult = GetRarityMultiplier(rarity);
        // Each level above 1 adds 4% and each star adds 10%. For example, a Gold hero at level 11
        // and 2★ gets 1.6 × 1.4 × 1.2 = 2.688, so a base Might of 100 becomes 269.
        double levelMult = 1.0 + 0.04 * (level - 1);
        double starMult = 1.0 + 0.1 * stars;

        double totalMult = rarityMult * levelMult * starMult;

        int might = (int)Math.Round(baseStats.Might * totalMult);
        int arcana = (int)Math.Round(baseStats.Arcana * totalMult);
        int guard = (int)Math.Round(baseStats.Guard * totalMult);
        int vitality = (int)Math.Round(baseStats.Vitality * totalMult);
        int swiftness = (int)Math.Round(baseStats.Swiftness * totalMult);
        int command = (int)Math.Round(baseStats.Command * totalMult);
        
        return new HeroStats(might, arcana, guard, vitality, swiftness, command);
    }

    public static long CalculatePower(HeroStats stats, int level, int stars, HeroRarity rarity)
    {
        double coreStats = stats.Might + stats.Arcana + stats.Guard + stats.Vitality + stats.Swiftness + stats.Command;
        double rarityWeight = GetRarityMultiplier(rarity) * 10;
        
        // Power sums all six stats, scales the sum by 5% per level above 1 and 15% per star, then
        // adds ten times the rarity multiplier.
        return (long)Math.Round(coreStats * (1 + (level - 1) * 0.05) * (1 + 0.15 * stars) + rarityWeight);
    }

    public static int CalculateMarchCapacityBonus(IEnumerable<HeroStats> heroes)
    {
        // A null sequence gives 0, and half the summed Command is truncated. For example, Command
        // values of 15 and 20 give 17.
        return (int)((heroes?.Sum(h => h.Command) ?? 0) * 0.5);
    }
}
