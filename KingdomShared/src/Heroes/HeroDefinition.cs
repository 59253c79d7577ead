/*
 * Positional record of one hero's rarity, class, base stats, four skill ids and troop types; the
 * trailing text and capital fields default to empty, false or zero.
 */
using System.Collections.Generic;


namespace Kingdom.Shared.Heroes;

/// <summary>
/// Record equality compares PreferredTroopTypes by list reference, not by its contents.
/// </summary>
public record HeroDefinition(
    string Id,
    string NameKey,
    string TitleKey,
    HeroRarity Rarity,
    HeroClass Class,
    int VoidbaneRating,
    HeroStats BaseStats,
    string OathSkillId,
    string BattleSkillId,
    string AuraSkillId,
    string RampartSkillId,
    List<TroopType> PreferredTroopTypes,
    string DisplayName = "",
    string Title = "",
    string Description = "",
    bool CapitalExclusive = false,
    int RequiredCapitalCastleLevel = 0);
