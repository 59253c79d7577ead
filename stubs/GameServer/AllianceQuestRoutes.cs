// A plain stand-in of the game's server, written for this project.
using System.Globalization;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    /// <summary>Quest rewards claimed: (quest, period key, player).</summary>
    public HashSet<(string QuestId, string PeriodKey, int PlayerId)> QuestClaims { get; } = new();
}

/// <summary>
/// Alliance quests from AllianceDefinitionLoader: progress is what the alliance's log recorded in
/// the quest's day or week; each member claims each reward once per period, which grows the
/// alliance's XP (AllianceLevelTable) and funds.
/// </summary>
public static class AllianceQuestRoutes
{
    /// <summary>The log action each quest event type counts.</summary>
    private static readonly Dictionary<string, string> EventLogKeys = new()
    {
        ["help"] = "help.given",
        ["camp_clear"] = "camp.cleared",
        ["donate"] = "treasury.donated",
    };

    public static RouteGroupBuilder MapAllianceQuestRoutes(this RouteGroupBuilder routes)
    {
        routes.MapMemberRead("/api/alliance/quests", (store, alliance, player) => Overview(alliance, player));

        routes.MapPost("/api/alliance/quests/claim", async (ClaimAllianceQuestRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return Refuse(AllianceRoutes.Reason(refusal).Message);
            var quest = AllianceDefinitionLoader.GetQuest(req.QuestId);
            if (quest == null) return Refuse("No such alliance quest.");
            int levelBefore = alliance!.Level;
            string? refusalMessage = null;
            alliance.Update(a =>
            {
                var item = Item(a, quest, player.Id, DateTime.UtcNow);
                if (item.IsClaimed) { refusalMessage = "You have already claimed this quest reward for the current period."; return; }
                if (!item.CanClaim) { refusalMessage = $"Complete {quest.TargetCount - item.CurrentCount} more to unlock this reward."; return; }
                a.QuestClaims.Add((quest.Id, PeriodKey(quest.Period, DateTime.UtcNow), player.Id));
                me!.Honor += quest.RewardHonor;
                a.Funds += quest.RewardAllianceFunds;
                a.AddXp(quest.RewardAllianceXp);
                a.Log("Quest", "quest.claimed", player, null, $"{player.Username} claimed {quest.Title}: +{quest.RewardAllianceXp} XP, +{quest.RewardAllianceFunds} Funds.");
            });
            if (refusalMessage != null) return Refuse(refusalMessage);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            string grown = alliance.Level > levelBefore ? $" The alliance reached level {alliance.Level}!" : "";
            return Results.Ok(new AllianceQuestOpResponse(true, "", $"Claimed {quest.Title}: +{quest.RewardHonor} Honor.{grown}",
                quest.RewardHonor, quest.RewardAllianceXp, quest.RewardAllianceFunds, Overview(alliance, player)));
        });

        return routes;
    }

    private static AllianceQuestsOverviewDto Overview(Alliance alliance, Player player) => alliance.Read(a =>
    {
        var now = DateTime.UtcNow;
        var items = AllianceDefinitionLoader.GetAllQuests().Select(q => Item(a, q, player.Id, now)).ToList();
        return new AllianceQuestsOverviewDto(a.Id, PeriodKey("daily", now), PeriodKey("weekly", now), a.Member(player.Id)!.Honor, a.Funds,
            items.Where(q => q.Period == "daily").ToList(), items.Where(q => q.Period == "weekly").ToList());
    });

    private static AllianceQuestItemDto Item(Alliance a, AllianceQuestDef quest, int playerId, DateTime now)
    {
        string period = PeriodKey(quest.Period, now);
        string? logKey = EventLogKeys.GetValueOrDefault(quest.EventType);
        int count = Math.Min(quest.TargetCount, a.Logs.Count(l => l.ActionKey == logKey && PeriodKey(quest.Period, l.CreatedUtc) == period));
        bool claimed = a.QuestClaims.Contains((quest.Id, period, playerId));
        return new AllianceQuestItemDto(quest.Id, quest.Period, quest.Title, quest.Description, quest.EventType, count, quest.TargetCount,
            quest.RewardHonor, quest.RewardAllianceXp, quest.RewardAllianceFunds, claimed, !claimed && count >= quest.TargetCount);
    }

    private static string PeriodKey(string period, DateTime utc) => period == "weekly"
        ? $"{ISOWeek.GetYear(utc)}-W{ISOWeek.GetWeekOfYear(utc):00}"
        : utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static IResult Refuse(string message) =>
        Results.Json(new AllianceQuestOpResponse(false, "REFUSED", message), statusCode: StatusCodes.Status400BadRequest);
}
