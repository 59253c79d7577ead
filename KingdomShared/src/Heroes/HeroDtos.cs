/*
 * These are the data shapes that carry hero state and hero actions between client and server: the
 * owned roster and its per-hero progress, summon banners with their odds, pity counters, pull
 * results and history, and requests for leveling, ascending, skill upgrades, unlocking,
 * distilling, march groups and wall posts. Each request type carries a Guid RequestId, which is
 * Guid.Empty unless the sender sets it. Most types are plain mutable property bags that default
 * their strings to empty and their collections to new, empty instances, so a freshly constructed
 * object has no nulls except the properties marked nullable. Only PlayerHeroDto computes a value
 * itself, reading its Oathbreak flag from AscensionRules.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared;

namespace Kingdom.Shared.Heroes;

/// <summary>
/// A positional record, so equality compares every member, but the Effects list is compared by
/// reference rather than by contents. DisplayName and Description default to empty strings when
/// only the key-based fields are given.
/// </summary>
public record SkillDefinition(
    string Id,
    string NameKey,
    string DescriptionKey,
    int MaxLevel,
    string Trigger,
    string TargetRule,
    List<SkillEffect> Effects,
    string DisplayName = "",
    string Description = "");

public class PlayerHeroDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// A new hero starts at level 1 with 0 stars, so it is under the 0★ level cap of 20 in
    /// HeroLevelRules.
    /// </summary>
    public int Level { get; set; } = 1;
    public int Stars { get; set; } = 0;
    public int Shards { get; set; } = 0;
    /// <summary>
    /// Exp is the progress toward the next level, not a lifetime total, because ApplyExpLevels
    /// subtracts each level's requirement as it is spent.
    /// </summary>
    public int Exp { get; set; } = 0;
    public HeroAssignmentState AssignmentState { get; set; } = HeroAssignmentState.Idle;
    public List<string> UpgradedSkills { get; set; } = new();
    public Dictionary<string, int> SkillLevels { get; set; } = new();
    /// <summary>
    /// The six zeros follow the constructor order used by HeroStatCalculator: might, arcana, guard,
    /// vitality, swiftness, command.
    /// </summary>
    public HeroStats Stats { get; set; } = new(0, 0, 0, 0, 0, 0);

    public WallLayer? WallPostLayer { get; set; }

    /// <summary>
    /// Oathbreak is computed from Stars on every read, so it cannot disagree with the star count;
    /// it becomes true from 5★.
    /// </summary>
    public bool Oathbreak => AscensionRules.IsOathbreakUnlocked(Stars);
    /// <summary>
    /// Unlike Oathbreak, this rating is stored, so anything that changes Stars must set it
    /// separately, for example through GetEffectiveVoidbaneRating.
    /// </summary>
    public int VoidbaneRating { get; set; }
}

public class HeroRosterDto
{
    public List<PlayerHeroDto> OwnedHeroes { get; set; } = new();
    public List<string> UnlockedHeroDefinitionIds { get; set; } = new();
    /// <summary>
    /// Shard counts are kept per string key in a dictionary apart from OwnedHeroes, so a key can
    /// have shards before any hero with that id is owned.
    /// </summary>
    public Dictionary<string, int> ShardCounts { get; set; } = new();
    public Dictionary<string, int> ItemCounts { get; set; } = new();
    public long TotalHeroPower { get; set; }
}

public class SummonOddsEntry
{
    public HeroRarity Rarity { get; set; }
    /// <summary>
    /// Odds is a raw double per rarity, and nothing here checks that the entries sum to a
    /// particular total.
    /// </summary>
    public double Odds { get; set; }
}

public class SummonBannerDto
{
    public string Id { get; set; } = string.Empty;
    public SummonBannerType Type { get; set; }
    public string NameKey { get; set; } = string.Empty;
    public string DescriptionKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int CostDiamonds { get; set; }
    public int CostGold { get; set; }
    public List<SummonOddsEntry> Odds { get; set; } = new();
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The two pity counters track pulls on this banner separately, one since the last guaranteed
    /// result and one since the last top-tier result.
    /// </summary>
    public int PitySinceGuarantee { get; set; }
    public int PitySinceTopTier { get; set; }
    public string FeaturedHeroId { get; set; } = string.Empty;
}

public class SummonRequest
{
    public Guid RequestId { get; set; }
    public string BannerId { get; set; } = string.Empty;
    public SummonType Type { get; set; } = SummonType.Gacha;
    /// <summary>
    /// Count defaults to a single pull, and nothing here checks its range.
    /// </summary>
    public int Count { get; set; } = 1;
    public bool UseGemFallback { get; set; } = false;
}

public class SummonResultItem
{
    public string HeroId { get; set; } = string.Empty;
    public bool IsNew { get; set; }
    public int ShardsAwarded { get; set; }
    public int Stars { get; set; }
}

public class SummonResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    public List<SummonResultItem> Results { get; set; } = new();
    /// <summary>
    /// ResourcesSpent stays null unless something sets it.
    /// </summary>
    public ResourcesDto? ResourcesSpent { get; set; }
    /// <summary>The player's roster after the pull, so the client need not fetch it again.</summary>
    public HeroRosterDto? UpdatedRoster { get; set; }
}

public class SummonHistoryEntry
{
    public string BannerId { get; set; } = string.Empty;
    public int PullIndex { get; set; }
    /// <summary>
    /// The history stores the request id as a string, while SummonRequest carries it as a Guid.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    public string HeroDefId { get; set; } = string.Empty;
    public HeroRarity Rarity { get; set; }
    /// <summary>
    /// WasWholeHero and ShardsGranted record whether a pull granted a whole hero or shards, and how
    /// many shards it granted.
    /// </summary>
    public bool WasWholeHero { get; set; }
    public int ShardsGranted { get; set; }
    public bool PityTriggered { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class SummonOddsInfo
{
    public string BannerId { get; set; } = string.Empty;
    public List<SummonOddsEntry> Odds { get; set; } = new();
    public string PityDescription { get; set; } = string.Empty;
    public string FeaturedHeroId { get; set; } = string.Empty;
    public string FeaturedHeroName { get; set; } = string.Empty;
}

public class LevelUpRequest
{
    public Guid RequestId { get; set; }
    public string HeroId { get; set; } = string.Empty;
    public int TomeMinor { get; set; }
    public int TomeMajor { get; set; }
    public int TomeGrand { get; set; }
}

public class AscendRequest
{
    public Guid RequestId { get; set; }
    public string HeroId { get; set; } = string.Empty;
}

public class SkillUpgradeRequest
{
    public Guid RequestId { get; set; }
    public string HeroId { get; set; } = string.Empty;
    public string SkillId { get; set; } = string.Empty;
}

public class UnlockRequest
{
    public Guid RequestId { get; set; }
    public string HeroDefId { get; set; } = string.Empty;
}

public class DistillRequest
{
    public Guid RequestId { get; set; }
    public string HeroId { get; set; } = string.Empty;
    public int ShardCount { get; set; }
}

public class SetMarchHeroesRequest
{
    public Guid RequestId { get; set; }
    public List<string> HeroIds { get; set; } = new();
    public string? Name { get; set; }
}

public class CreateStarwardenGroupRequest
{
    public Guid RequestId { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> HeroIds { get; set; } = new();
}

public class RenameStarwardenGroupRequest
{
    public Guid RequestId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class StarwardenGroupActionResponse : GenericResponse
{
    public StarwardenGroupDto? Group { get; set; }
    public MarchPresetsDto? Presets { get; set; }
}

public class SetWallPostsRequest
{
    public Guid RequestId { get; set; }
    /// <summary>
    /// Each wall layer maps to an ordered list of hero ids, and any layer missing from the
    /// dictionary has no entry in the request at all.
    /// </summary>
    public Dictionary<WallLayer, List<string>> HeroPosts { get; set; } = new();
}

public class WallDefenseState
{
    public Dictionary<WallLayer, List<string>> Posts { get; set; } = new();
    public Dictionary<WallLayer, int> MaxSlots { get; set; } = new();
    /// <summary>
    /// Success defaults to true here, while the other response types default to false until set.
    /// </summary>
    public bool Success { get; set; } = true;
    public string Message { get; set; } = string.Empty;
}

public class HeroActionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    /// <summary>
    /// UpdatedHero and Resources are nullable, so a failed action can return only the message and
    /// error code.
    /// </summary>
    public PlayerHeroDto? UpdatedHero { get; set; }
    public ResourcesDto? Resources { get; set; }
}
