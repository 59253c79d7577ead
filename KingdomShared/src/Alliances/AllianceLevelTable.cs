/*
 * Holds the fixed per-level alliance specifications and answers lookups against them: the spec for
 * a level, the level reached by an XP total, the next XP threshold, caps per rank, and the full
 * perk list. Every lookup clamps its level input into MinLevel..MaxLevel instead of throwing. Each
 * method reads the shared static list and never changes it, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Indexing relies on the list being ordered so that the entry for level n sits at index n - 1.
/// </summary>
public static class AllianceLevelTable
{
    public const int MinLevel = 1;
    /// <summary>
    /// Must equal the number of entries in _levels, or the indexing below goes out of range.
    /// </summary>
    public const int MaxLevel = 10;

    /// <summary>
    /// Ten entries for levels 1 through 10, in order; each entry's feature flags include all flags
    /// of the level before it.
    /// </summary>
    private static readonly IReadOnlyList<AllianceLevelSpec> _levels = new List<AllianceLevelSpec>
    {
        new(1, 0L,       30, 2,  5,  0, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat, "Sworn Charter", "Unlocks Alliance Chat, Notice Board, Alliance Help, PvE Rallies, and Tier 1 Alliance Shop."),
        new(2, 5000L,    35, 2,  6,  0, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat, "Growing Hall I", "Increases base member capacity to 35, Banneret slots to 6, and unlocks Tier 2 Shop."),
        new(3, 15000L,   40, 3,  7,  0, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat, "Alliance Storehouse", "Unlocks the Alliance Storehouse, 3rd Marshal slot, and increases member capacity to 40."),
        new(4, 35000L,   45, 3,  8,  1, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy, "First Standard & Diplomacy", "Unlocks 1 Territory Banner, formal Diplomacy treaties, and increases member capacity to 45."),
        new(5, 70000L,   50, 3,  9,  1, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy, "Heraldic Prestige I", "Increases base member capacity to 50, Banneret slots to 9, and unlocks Tier 3 Shop."),
        new(6, 120000L,  55, 4, 10,  1, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy | AllianceFeature.War, "Banners of War", "Unlocks formal Alliance War declarations, 4th Marshal slot, and 55 base member capacity."),
        new(7, 200000L,  60, 4, 11,  2, 1, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy | AllianceFeature.War, "Second Standard", "Unlocks a 2nd Territory Banner, increases member capacity to 60, and unlocks Tier 4 Shop."),
        new(8, 320000L,  65, 4, 12,  2, 2, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy | AllianceFeature.War | AllianceFeature.Bastions | AllianceFeature.SecondResearchSlot, "Dark Realm Vanguard", "Unlocks Dark Realm Bastion rallies (Tiers 1-2), a 2nd Research Queue slot, and 65 member capacity."),
        new(9, 500000L,  70, 5, 14,  3, 2, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy | AllianceFeature.War | AllianceFeature.Bastions | AllianceFeature.SecondResearchSlot, "Third Standard & High Council", "Unlocks a 3rd Territory Banner, 5th Marshal slot, Tier 3-4 Bastions, and 70 member capacity."),
        new(10, 800000L, 80, 5, 16,  3, 2, AllianceFeature.Help | AllianceFeature.Shop | AllianceFeature.Storehouse | AllianceFeature.Rallies | AllianceFeature.Gifts | AllianceFeature.Chat | AllianceFeature.TerritoryBanners | AllianceFeature.Diplomacy | AllianceFeature.War | AllianceFeature.Bastions | AllianceFeature.SecondResearchSlot, "Sovereigns of the Black Star", "Unlocks Tier 5 Dark Realm Bastions, Royal Emblem Borders, Tier 5 Shop, and 80 base member capacity.")
    };

    public static IReadOnlyList<AllianceLevelSpec> All => _levels;

    public static AllianceLevelSpec GetLevel(int level)
    {
        // Out-of-range input is clamped rather than rejected, so GetLevel(0) returns level 1 and
        // GetLevel(99) returns level 10.
        var clampedLevel = Math.Clamp(level, MinLevel, MaxLevel);
        return _levels[clampedLevel - 1];
    }

    /// <summary>
    /// Returns the highest level whose CumulativeXpRequired is at or below totalXp, but never less
    /// than the clamped currentMinimumLevel, so a lower XP total can't move an alliance down.
    /// </summary>
    public static int ResolveLevelFromXp(long totalXp, int currentMinimumLevel = 1)
    {
        var resolvedLevel = Math.Clamp(currentMinimumLevel, MinLevel, MaxLevel);
        foreach (var entry in _levels)
        {
            // The loop checks every entry rather than stopping early. If level 4 needs 35000 and
            // level 5 needs 70000, then 40000 XP gives 4, unless the minimum is already higher.
            if (totalXp >= entry.CumulativeXpRequired && entry.Level > resolvedLevel)
            {
                resolvedLevel = entry.Level;
            }
        }

        return resolvedLevel;
    }

    public static long GetNextLevelXpThreshold(int currentLevel)
    {
        // At or above the top level there is no next level, so the top level's own threshold is
        // returned.
        if (currentLevel >= MaxLevel)
        {
            return _levels[MaxLevel - 1].CumulativeXpRequired;
        }

        // Index safeLevel holds the entry for level safeLevel + 1, the next level. Input 3 reads
        // level 4's threshold, and input 0 or below is clamped to 1 and reads level 2's.
        var safeLevel = Math.Clamp(currentLevel, MinLevel, MaxLevel - 1);
        return _levels[safeLevel].CumulativeXpRequired;
    }

    public static int GetRankCap(int allianceLevel, AllianceRank rank)
    {
        var spec = GetLevel(allianceLevel);
        // Any rank other than King, Marshal or Banneret falls through to the alliance's whole base
        // member cap.
        return rank switch
        {
            AllianceRank.King => 1,
            AllianceRank.Marshal => spec.MaxMarshals,
            AllianceRank.Banneret => spec.MaxBannerets,
            _ => spec.BaseMemberCap
        };
    }

    /// <summary>
    /// Returns all ten levels every time, with a new list per call; only IsUnlocked depends on the
    /// argument.
    /// </summary>
    public static List<AlliancePerkDto> GetPerksForLevel(int currentAllianceLevel)
    {
        var clamped = Math.Clamp(currentAllianceLevel, MinLevel, MaxLevel);
        // Level 3 marks levels 1 to 3 unlocked and 4 to 10 locked, and input above 10 unlocks all
        // of them.
        return _levels.Select(s => new AlliancePerkDto(
            Level: s.Level,
            Title: s.PerkTitle,
            Description: s.PerkDescription,
            BaseMemberCap: s.BaseMemberCap,
            MaxMarshals: s.MaxMarshals,
            MaxBannerets: s.MaxBannerets,
            MaxTerritoryBanners: s.MaxTerritoryBanners,
            ResearchQueueSlots: s.ResearchQueueSlots,
            UnlockedFeatures: s.UnlockedFeatures,
            IsUnlocked: s.Level <= clamped
        )).ToList();
    }
}
