/*
 * Holds the client's current hero roster, hero and skill definitions, data version hash and summon
 * banners on one node, reachable through the static Instance that points at the last such node to
 * enter the tree. Other code pushes fresh data through the Update methods, which replace null
 * input with an empty collection so readers never see null. Roster and banner updates raise change
 * events, but definition and skill updates do not. Summon results are only passed on through an
 * event, never stored.
 */
using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared.Heroes;

/// <summary>
/// Autoload tracking current hero roster, catalog, and banners.
/// </summary>
public partial class HeroState : Node
{
    public static HeroState Instance { get; private set; } = null!;

    public HeroRosterDto CurrentRoster { get; private set; } = new();
    public IReadOnlyList<HeroDefinition> Definitions { get; private set; } = new List<HeroDefinition>();
    public IReadOnlyList<SkillDefinition> Skills { get; private set; } = new List<SkillDefinition>();
    public string DataVersionHash { get; private set; } = string.Empty;
    public IReadOnlyList<SummonBannerDto> Banners { get; private set; } = new List<SummonBannerDto>();

    public event Action? RosterChanged;
    public event Action? BannersChanged;
    public event Action<SummonResponse>? SummonCompleted;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _Ready()
    {
        Instance = this;
    }

    public void UpdateRoster(HeroRosterDto roster)
    {
        CurrentRoster = roster ?? new HeroRosterDto();
        RosterChanged?.Invoke();
    }

    public void UpdateDefinitions(List<HeroDefinition>? defs, string? versionHash = null)
    {
        Definitions = defs ?? new List<HeroDefinition>();
        // A null or empty hash leaves the previously stored hash in place.
        if (!string.IsNullOrEmpty(versionHash))
            DataVersionHash = versionHash;
    }

    public void UpdateSkills(List<SkillDefinition>? skills)
    {
        Skills = skills ?? new List<SkillDefinition>();
    }

    public void UpdateBanners(List<SummonBannerDto>? banners)
    {
        Banners = banners ?? new List<SummonBannerDto>();
        BannersChanged?.Invoke();
    }

    public void NotifySummonCompleted(SummonResponse result)
    {
        SummonCompleted?.Invoke(result);
    }
}
