/*
 * Ascension costs, star caps, skill unlocks and shard economics are all derived from a hero's
 * rarity and star count by pure static lookups, with no shared state. AscensionRules turns a
 * target star level into gem, gold and aether costs and decides which of a hero definition's skill
 * slots are open. GetUnlockedSkillIds and IsSkillUnlocked both defer to the same per-slot
 * predicates, so they agree on which slots are open. ShardRules prices unlocking, duplicates and
 * distilling shards into aether per rarity, and any unlisted rarity falls back to the Iron values.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Heroes;

public static class AscensionRules
{
    /// <summary>
    /// The three tables are indexed by target star minus one, and only the gem cost is scaled by
    /// rarity. For example, ascending a Gold hero to 4★ gives index 3, so 60 × 1.5 = 90 gems, 30000
    /// gold and 50 aether.
    /// </summary>
    public static (int Gems, int Gold, int Aether) GetAscensionCost(int toStar, HeroRarity rarity)
    {
        int[] gemCosts = { 10, 20, 40, 60, 80, 120 };
        int[] goldCosts = { 2000, 5000, 12000, 30000, 60000, 120000 };
        int[] aetherCosts = { 0, 0, 0, 50, 120, 250 };

        // Any target below 1★ uses the 1★ costs, and any target above 6★ uses the 6★ costs, so the
        // table lookups cannot go out of range.
        int idx = Math.Clamp(toStar - 1, 0, 5);
        double multiplier = rarity switch
        {
            HeroRarity.Iron => 1.0,
            HeroRarity.Bronze => 1.0,
            HeroRarity.Silver => 1.2,
            HeroRarity.Gold => 1.5,
            HeroRarity.Starforged => 2.0,
            _ => 1.0
        };

        // Rounding is needed because the Silver (1.2) and Gold (1.5) multipliers can produce
        // fractional gem counts.
        int gemCost = (int)Math.Round(gemCosts[idx] * multiplier);

        return (gemCost, goldCosts[idx], aetherCosts[idx]);
    }

    /// <summary>
    /// Built-in ascension cap by rarity. Silver, Gold and Starforged can reach 6★;
    /// Iron and Bronze max out at 5★.
    /// </summary>
    public static int GetMaxStars(HeroRarity rarity)
    {
        // Any rarity not listed here gets the lower cap of 5.
        return rarity switch
        {
            HeroRarity.Iron => 5,
            HeroRarity.Bronze => 5,
            HeroRarity.Silver => 6,
            HeroRarity.Gold => 6,
            HeroRarity.Starforged => 6,
            _ => 5
        };
    }

    /// <summary>
    /// Every rarity other than Iron and Bronze has the battle skill open at any star count,
    /// including 0★.
    /// </summary>
    public static bool IsBattleSkillUnlocked(HeroRarity rarity, int stars)
    {
        // Iron and Bronze heroes both unlock their battle skill at 1★.
        return (rarity != HeroRarity.Iron && rarity != HeroRarity.Bronze) || stars >= 1;
    }

    public static bool IsAuraSkillUnlocked(int stars)
    {
        return stars >= 3;
    }

    public static bool IsOathbreakUnlocked(int stars)
    {
        return stars >= 5;
    }

    /// <summary>
    /// Only 6★ heroes get the +1 bonus, so the effective rating is the base plus 0 or 1.
    /// </summary>
    public static int GetVoidbaneBonus(int stars)
    {
        return (stars >= 6) ? 1 : 0;
    }

    public static int GetEffectiveVoidbaneRating(int baseVoidbaneRating, int stars)
    {
        return baseVoidbaneRating + GetVoidbaneBonus(stars);
    }

    /// <summary>
    /// Matching ignores case, and the slots are checked in the order oath, rampart, battle, aura,
    /// so an id shared by two slots takes the first slot's rule. Oath and rampart skills are open
    /// at any star count, and an id that matches no slot returns false.
    /// </summary>
    public static bool IsSkillUnlocked(HeroDefinition def, string skillId, int stars)
    {
        if (def == null || string.IsNullOrWhiteSpace(skillId)) return false;

        if (string.Equals(skillId, def.OathSkillId, StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(skillId, def.RampartSkillId, StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(skillId, def.BattleSkillId, StringComparison.OrdinalIgnoreCase))
            return IsBattleSkillUnlocked(def.Rarity, stars);

        if (string.Equals(skillId, def.AuraSkillId, StringComparison.OrdinalIgnoreCase))
            return IsAuraSkillUnlocked(stars);

        return false;
    }

    /// <summary>
    /// Ids are added in slot order with their stored casing, and blank slots are skipped. If two
    /// slots hold the same id, it appears twice in the list. A null definition yields an empty list
    /// rather than null.
    /// </summary>
    public static List<string> GetUnlockedSkillIds(HeroDefinition def, int stars)
    {
        var list = new List<string>();
        if (def == null) return list;

        if (!string.IsNullOrWhiteSpace(def.OathSkillId))
            list.Add(def.OathSkillId);
            
        if (!string.IsNullOrWhiteSpace(def.RampartSkillId))
            list.Add(def.RampartSkillId);

        if (!string.IsNullOrWhiteSpace(def.BattleSkillId) && IsBattleSkillUnlocked(def.Rarity, stars))
            list.Add(def.BattleSkillId);
            
        if (!string.IsNullOrWhiteSpace(def.AuraSkillId) && IsAuraSkillUnlocked(stars))
            list.Add(def.AuraSkillId);

        return list;
    }
}

/// <summary>
/// Each table maps rarity to a whole-number shard or aether amount, and any unlisted rarity gets
/// the Iron value.
/// </summary>
public static class ShardRules
{
    public static int GetUnlockShards(HeroRarity rarity) => rarity switch
    {
        HeroRarity.Iron => 10,
        HeroRarity.Bronze => 20,
        HeroRarity.Silver => 30,
        HeroRarity.Gold => 50,
        HeroRarity.Starforged => 80,
        _ => 10
    };

    public static int GetDuplicateShardValue(HeroRarity rarity) => rarity switch
    {
        HeroRarity.Iron => 5,
        HeroRarity.Bronze => 10,
        HeroRarity.Silver => 15,
        HeroRarity.Gold => 25,
        HeroRarity.Starforged => 40,
        _ => 5
    };

    public static int GetDistillAetherPerShard(HeroRarity rarity) => rarity switch
    {
        HeroRarity.Iron => 2,
        HeroRarity.Bronze => 3,
        HeroRarity.Silver => 5,
        HeroRarity.Gold => 8,
        HeroRarity.Starforged => 12,
        _ => 2
    };

    /// <summary>
    /// A negative shard count counts as zero. For example, distilling 7 Gold shards gives 7 × 8 =
    /// 56 aether.
    /// </summary>
    public static int CalculateDistillAether(HeroRarity rarity, int shardCount)
    {
        return Math.Max(0, shardCount) * GetDistillAetherPerShard(rarity);
    }
}
