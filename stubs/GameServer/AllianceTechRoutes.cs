// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    private int _nextResearchId;

    /// <summary>Researched level and donated points per tech node id (AllianceDefinitionLoader's tree).</summary>
    public Dictionary<string, int> TechLevels { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> TechPoints { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? RecommendedTechId { get; set; }
    /// <summary>Research under way; each entry ends at its CompletesUtc on the server's clock.</summary>
    public List<AllianceResearchQueueDto> ResearchQueue { get; } = new();

    public int NextResearchId() => ++_nextResearchId;

    public int TechLevel(string techId) => TechLevels.GetValueOrDefault(techId);

    public bool PrerequisiteMet(AllianceTechNodeDef def) =>
        string.IsNullOrWhiteSpace(def.PrerequisiteNodeId) || TechLevel(def.PrerequisiteNodeId) >= def.PrerequisiteLevel;

    /// <summary>Raises the level of every research that ended by <paramref name="now"/>.</summary>
    public void SettleResearch(DateTime now)
    {
        foreach (var done in ResearchQueue.Where(q => q.CompletesUtc <= now).ToList())
        {
            TechLevels[done.TechId] = Math.Max(TechLevel(done.TechId), done.TargetLevel);
            ResearchQueue.Remove(done);
            Log("Tech", "tech.completed", null, null, $"{done.TechName} reached Lv.{done.TargetLevel}.");
        }
    }

    /// <summary>Why points may not be donated to <paramref name="def"/> now, or null.</summary>
    public string? TechDonationRefusal(AllianceTechNodeDef? def)
    {
        if (def == null) return "That tech node does not exist.";
        SettleResearch(DateTime.UtcNow);
        if (TechLevel(def.Id) >= def.MaxLevel) return $"{def.Name} is already at its maximum level.";
        if (!PrerequisiteMet(def)) return $"Prerequisite not met (requires {def.PrerequisiteNodeId} Lv.{def.PrerequisiteLevel}).";
        return null;
    }

    /// <summary>Books a tech donation: points and Honor (+20% on the Recommended Tech) and Funds.</summary>
    public string DonateToTech(AllianceTechNodeDef def, AllianceMembership member, bool gems, Player donor)
    {
        int honor = gems ? AllianceTechRoutes.TechGemHonor : AllianceTechRoutes.TechFoodHonor;
        if (string.Equals(RecommendedTechId, def.Id, StringComparison.OrdinalIgnoreCase)) honor = honor * (100 + AllianceTechRoutes.RecommendedBonusPercent) / 100;
        int funds = gems ? AllianceTechRoutes.TechGemFunds : AllianceTechRoutes.TechFoodFunds;
        TechPoints[def.Id] = TechPoints.GetValueOrDefault(def.Id) + honor;
        member.Contribute(honor);
        Funds += funds;
        string what = gems ? $"{AllianceTechRoutes.TechGemBatch} Gems" : $"{AllianceTreasuryRoutes.ResourceBatch:N0} Food";
        AddLedger("TechDonation", gems ? "Gems" : "Food", gems ? AllianceTechRoutes.TechGemBatch : AllianceTreasuryRoutes.ResourceBatch, 0, donor, null, $"donated {what} to {def.Name}");
        return $"Donated {what} to {def.Name}: +{honor:N0} Honor & Tech Points, +{funds:N0} Alliance Funds.";
    }
}

/// <summary>
/// The alliance tech tree (AllianceDefinitionLoader): the overview, the Recommended Tech, and
/// research that spends Funds and the node's donated points and ends on the server's clock.
/// Donations to a node go through /api/alliance/donate (AllianceTreasuryRoutes).
/// </summary>
public static class AllianceTechRoutes
{
    public const int TechFoodHonor = 100, TechFoodFunds = 100;
    public const int TechGemBatch = 20, TechGemHonor = 250, TechGemFunds = 300;
    public const int RecommendedBonusPercent = 20;

    public static WebApplication MapAllianceTechRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapMemberRead("/api/alliance/tech", (store, alliance, player) => Overview(alliance, player));

        routes.MapPost("/api/alliance/tech/recommend", (SetRecommendedTechRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.SetRecommendedResearch);
            if (refusal != null) return refusal;
            var def = AllianceDefinitionLoader.GetTechNode(req.TechId);
            if (def == null) return Refuse("NOT_FOUND", "That tech node does not exist.");
            alliance!.Update(a =>
            {
                a.RecommendedTechId = def.Id;
                a.Log("Tech", "tech.recommended", player, null, $"{player.Username} marked {def.Name} as the Recommended Tech.");
            });
            return Results.Ok(new AllianceTechOpResponse(true, "", $"{def.Name} is now the Recommended Tech.", Overview(alliance, player)));
        });

        routes.MapPost("/api/alliance/tech/start", (StartAllianceResearchRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.StartResearch);
            if (refusal != null) return refusal;
            var def = AllianceDefinitionLoader.GetTechNode(req.TechId);
            if (def == null) return Refuse("NOT_FOUND", "That tech node does not exist.");
            string? reason = alliance!.Read(a =>
            {
                var now = DateTime.UtcNow;
                a.SettleResearch(now);
                int target = a.TechLevel(def.Id) + 1;
                var spec = def.GetLevelSpec(target);
                if (target > def.MaxLevel) return $"{def.Name} is already at its maximum level.";
                if (a.ResearchQueue.Any(q => string.Equals(q.TechId, def.Id, StringComparison.OrdinalIgnoreCase))) return "This tech node is already being researched.";
                if (a.Level < def.RequiredAllianceLevel) return $"{def.Name} requires Alliance Level {def.RequiredAllianceLevel}.";
                if (!a.PrerequisiteMet(def)) return $"Prerequisite not met ({def.PrerequisiteNodeId} Lv.{def.PrerequisiteLevel}).";
                long points = a.TechPoints.GetValueOrDefault(def.Id);
                if (points < spec.RequiredPoints) return $"Requires {spec.RequiredPoints:N0} donated Tech Points first (currently {points:N0}).";
                if (a.Funds < spec.FundsCost) return $"Requires {spec.FundsCost:N0} Alliance Funds (currently {a.Funds:N0}).";
                int slots = AllianceLevelTable.GetLevel(a.Level).ResearchSlots;
                if (a.ResearchQueue.Count >= slots) return $"Research queue is full ({a.ResearchQueue.Count}/{slots}).";
                a.Funds -= spec.FundsCost;
                a.TechPoints[def.Id] = points - spec.RequiredPoints;
                a.ResearchQueue.Add(new AllianceResearchQueueDto(a.NextResearchId(), def.Id, def.Name, target, player.Id, player.Username, now, now.AddSeconds(spec.DurationSeconds)));
                a.Log("Tech", "tech.started", player, null, $"{player.Username} started researching {def.Name} Lv.{target}.");
                return null;
            });
            return reason != null
                ? Refuse("RESEARCH_REFUSED", reason)
                : Results.Ok(new AllianceTechOpResponse(true, "", $"Research started: {def.Name}.", Overview(alliance, player)));
        });

        return app;
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new AllianceTechOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    /// <summary>The tree as <paramref name="player"/> sees it, research settled at the server's present time.</summary>
    public static AllianceTechOverviewDto Overview(Alliance alliance, Player player) => alliance.Read(a =>
    {
        a.SettleResearch(DateTime.UtcNow);
        var me = a.Member(player.Id)!;
        var nodes = AllianceDefinitionLoader.GetAllTechNodes().Select(def =>
        {
            int level = a.TechLevel(def.Id);
            var spec = def.GetLevelSpec(level + 1);
            var running = a.ResearchQueue.FirstOrDefault(q => string.Equals(q.TechId, def.Id, StringComparison.OrdinalIgnoreCase));
            return new AllianceTechNodeDto(def.Id, def.Branch, def.Tier, def.Name, def.Description, level, def.MaxLevel,
                a.TechPoints.GetValueOrDefault(def.Id), spec.RequiredPoints, spec.FundsCost, spec.DurationSeconds, def.EffectKey,
                def.EffectPerLevel, level * def.EffectPerLevel, string.IsNullOrWhiteSpace(def.PrerequisiteNodeId) ? null : def.PrerequisiteNodeId,
                def.PrerequisiteLevel, a.PrerequisiteMet(def), string.Equals(a.RecommendedTechId, def.Id, StringComparison.OrdinalIgnoreCase),
                running != null, running?.CompletesUtc);
        }).ToList();
        double Effect(string key) => nodes.Where(n => n.EffectKey == key).Sum(n => n.CurrentEffectTotal);
        var bonuses = new AllianceBonusesDto(0, (int)Effect("help_reduction_seconds"), 0, 0, 0, Effect("defense_pct"), 0, 0,
            (int)Effect("banner_cap"), 0, 0, 0);
        return new AllianceTechOverviewDto(a.Id, a.Level, a.Funds, a.RecommendedTechId, AllianceLevelTable.GetLevel(a.Level).ResearchSlots,
            AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.StartResearch, null, me.PermissionFlags),
            AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.SetRecommendedResearch, null, me.PermissionFlags),
            AllianceTreasuryRoutes.DonationStatus(me), bonuses, a.ResearchQueue.ToList(), nodes);
    });
}
