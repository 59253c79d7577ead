/*
 * Plain data carriers the client uses for camp progress, camp and stamina action results, and
 * battle reports. Collection properties start as empty instances rather than null. The detail
 * report extends the summary with power, hero, troop and tip data.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared;
using Kingdom.Shared.Camps;

namespace Kingdom.Client.World;

public class CampProgressDto
{
    public int HighestLevelCleared { get; set; }
    /// <summary>
    /// Keys compare ignoring case, so type ids that differ only in letter case share one list.
    /// </summary>
    public Dictionary<string, List<int>> FirstClearsByType { get; set; } =
        new Dictionary<string, List<int>>(System.StringComparer.OrdinalIgnoreCase);
}

public class CampActionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Error fields start empty rather than null, so callers can compare them without null guards.
    /// </summary>
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public CampPreviewDto? Preview { get; set; }
    /// <summary>
    /// Nullable, so a result can carry no stamina value at all, which is distinct from zero.
    /// </summary>
    public int? CurrentStamina { get; set; }
}

public class StaminaRefillResult
{
    public bool Success { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int? CurrentStamina { get; set; }
}

public class ClientHeroReportEntry
{
    public string HeroDefId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Level and Stars default to 1, so an entry filled in without them reads as level 1 with one
    /// star.
    /// </summary>
    public int Level { get; set; } = 1;
    public int Stars { get; set; } = 1;
    public int VoidbaneRating { get; set; }
    public int DamageDealt { get; set; }
    public int HealingDone { get; set; }
    public int DamageTaken { get; set; }
    public int SkillCasts { get; set; }
    public int ExpGained { get; set; }
    public bool LeveledUp { get; set; }
    public bool Fell { get; set; }
    public bool WeakenedByVoidAura { get; set; }
}

public class ClientTroopReportEntry
{
    public TroopType TroopType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int Sent { get; set; }
    public int Dead { get; set; }
    public int Wounded { get; set; }
    public int Survived { get; set; }
}

public class ClientRewardEntry
{
    /// <summary>
    /// Defaults to a gift emoji when no icon is set.
    /// </summary>
    public string Icon { get; set; } = "🎁";
    public string DisplayName { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>Tooltip text shown on hover.</summary>
    public string Tooltip { get; set; } = string.Empty;
}

public class ClientBattleReportSummary
{
    public int Id { get; set; }
    public Guid ReportGuid { get; set; }
    public int? CampId { get; set; }
    public string CampTypeId { get; set; } = string.Empty;
    public string CampDisplayName { get; set; } = "PvE Camp";
    public int Level { get; set; } = 1;
    /// <summary>
    /// Defaults to the construction time of the object, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public BattleOutcome Outcome { get; set; }
    /// <summary>
    /// Outcome and Victory are both carried, and neither is derived from the other here.
    /// </summary>
    public bool Victory { get; set; }
    public bool FirstClear { get; set; }
    public bool IsRead { get; set; }
    public bool IsFavorite { get; set; }
    public string? ShareToken { get; set; }
    public List<ClientRewardEntry> Rewards { get; set; } = new List<ClientRewardEntry>();
    public bool RewardsCredited { get; set; }
    public int PlayerTroopsLost { get; set; }
    public int EnemyTroopsDefeated { get; set; }
    public int ExpGained { get; set; }
}

/// <summary>
/// Adds the fields only the full report needs, while lists of reports can use the base summary
/// type.
/// </summary>
public class ClientBattleReportDetail : ClientBattleReportSummary
{
    public int? MarchId { get; set; }
    public double PlayerPower { get; set; }
    public double EnemyPower { get; set; }
    public double RecommendedPower { get; set; }
    public int VoidAuraLevel { get; set; }
    public string VoidAuraNote { get; set; } = string.Empty;
    public bool IsReadOnlySharedView { get; set; }
    public string SharerName { get; set; } = string.Empty;
    public List<ClientHeroReportEntry> Heroes { get; set; } = new List<ClientHeroReportEntry>();
    public List<ClientTroopReportEntry> Troops { get; set; } = new List<ClientTroopReportEntry>();
    public List<string> Tips { get; set; } = new List<string>();
    public List<string> UsedHeroIds { get; set; } = new List<string>();
    /// <summary>
    /// Troop counts keyed by TroopType, starting empty.
    /// </summary>
    public Dictionary<TroopType, int> UsedTroops { get; set; } = new Dictionary<TroopType, int>();
}
