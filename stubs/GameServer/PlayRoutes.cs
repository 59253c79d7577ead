// A plain stand-in of the game's server, written for this project.
using System.Globalization;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.DarkRealm;
using Kingdom.Shared.Feedback;
using Kingdom.Shared.Quests;
using Kingdom.Shared.Tutorial;

namespace Kingdom.GameServer;

public sealed partial class Player
{
    /// <summary>The quests whose reward the player took, by quest id and the period it was earned in.</summary>
    public HashSet<(string QuestId, string PeriodKey)> ClaimedQuests { get; } = new();
    /// <summary>When each of the player's gathering marches came home, for the "gather" quests.</summary>
    public List<DateTime> GatheringMarchesHome { get; } = new();
}

public sealed partial class PlayerStore
{
    /// <summary>Feedback and bug reports as they arrived, with the sender.</summary>
    public List<(int PlayerId, SubmitFeedbackRequest Report, DateTime At)> Feedback { get; } = new();
}

/// <summary>
/// Personal quests and the weekly Hunter board (progress read from the player's battle reports and
/// gathering marches as each quest definition's goal names it), the guided tutorial (TutorialSteps) and feedback.
/// </summary>
public static class PlayRoutes
{
    /// <summary>The Hunter board's reward goes to last week's top ranks, as the board's client says.</summary>
    public const string HunterRewardQuestId = "weekly_hunter_top10";
    public const int HunterRewardRanks = 10;
    public const int HunterBoardSize = 20;
    public const int FeedbackMinLength = 5;
    public const int FeedbackMaxLength = 1000;
    private static readonly string[] FeedbackCategories = { "bug", "idea", "feedback" };

    public static WebApplication MapPlayRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapPost("/api/feedback", (SubmitFeedbackRequest req, HttpContext ctx, PlayerStore store) =>
        {
            int length = req.Message?.Trim().Length ?? 0;
            if (!FeedbackCategories.Contains(req.Category))
                return Results.Ok(new SubmitFeedbackResponse(false, "BAD_CATEGORY", "Pick Bug, Idea or Feedback."));
            if (length < FeedbackMinLength || length > FeedbackMaxLength)
                return Results.Ok(new SubmitFeedbackResponse(false, "BAD_LENGTH", $"Write {FeedbackMinLength} to {FeedbackMaxLength} characters."));
            lock (store.Feedback) store.Feedback.Add((ctx.SessionPlayer().Id, req, DateTime.UtcNow));
            return Results.Ok(new SubmitFeedbackResponse(true, null, "Thanks! We got it."));
        });

        routes.MapGet("/api/quests", (HttpContext ctx, PlayerStore store) =>
            Results.Ok(Overview(ctx.SessionPlayer(), store, DateTime.UtcNow)));

        routes.MapGet("/api/quests/hunter-board", (HttpContext ctx, PlayerStore store) =>
            Results.Ok(HunterBoard(ctx.SessionPlayer(), store, DateTime.UtcNow)));

        // A reward is paid once per quest and period, and only for a finished, unlocked quest.
        routes.MapPost("/api/quests/claim", async (ClaimPlayerQuestRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var now = DateTime.UtcNow;
            ClaimPlayerQuestResponse Refused(string code, string message) => new(false, code, message, null, Overview(player, store, now));

            if (string.Equals(req.QuestId, HunterRewardQuestId, StringComparison.OrdinalIgnoreCase))
            {
                var reward = HunterBoard(player, store, now).LastWeekReward;
                if (!reward.IsEligible) return Results.Ok(Refused("NOT_ELIGIBLE", $"Only last week's Top {HunterRewardRanks} hunters can claim this."));
                if (!player.Read(p => p.ClaimedQuests.Add((HunterRewardQuestId, reward.PreviousWeekKey))))
                    return Results.Ok(Refused("ALREADY_CLAIMED", "You already claimed last week's Hunter reward."));
                return Results.Ok(new ClaimPlayerQuestResponse(true, "", "Hunter reward claimed!", null, Overview(player, store, now)));
            }

            var quest = Overview(player, store, now).Quests.FirstOrDefault(q => string.Equals(q.Id, req.QuestId, StringComparison.OrdinalIgnoreCase));
            if (quest == null) return Results.Ok(Refused("NOT_FOUND", "No such quest."));
            if (quest.IsLocked) return Results.Ok(Refused("LOCKED", quest.RequirementText ?? "This quest is locked."));
            if (!quest.IsComplete) return Results.Ok(Refused("NOT_COMPLETE", $"Not done yet ({quest.Progress}/{quest.Target})."));
            var rewards = quest.Rewards;
            bool paid = player.Read(p =>
            {
                if (!p.ClaimedQuests.Add((quest.Id, PeriodKey(quest.Period, now)))) return false;
                p.Settle();
                p.State.Resources.Food += rewards.Food;
                p.State.Resources.Wood += rewards.Wood;
                p.State.Resources.Stone += rewards.Stone;
                p.State.Resources.Iron += rewards.Iron;
                p.State.Resources.Gold += rewards.Gold;
                if (!string.IsNullOrEmpty(rewards.TomeId) && rewards.TomeCount > 0)
                    HeroRoutes.Add(p.Heroes.ItemCounts, PlayerQuestDefinitionLoader.MapTomeIdToItemId(rewards.TomeId), rewards.TomeCount);
                // The quest names no hero for its EXP: the stand-in splits it evenly over the roster,
                // as a camp battle splits its EXP over the heroes that marched.
                foreach (var hero in p.Heroes.OwnedHeroes)
                    HeroRoutes.GainExp(p, hero.Id, rewards.HeroExp / p.Heroes.OwnedHeroes.Count);
                return true;
            });
            if (!paid) return Results.Ok(Refused("ALREADY_CLAIMED", "You already claimed this reward."));
            await hub.PushStateAsync(player);
            return Results.Ok(new ClaimPlayerQuestResponse(true, "", $"Claimed {quest.Title}!", rewards, Overview(player, store, now)));
        });

        routes.MapGet("/api/tutorial", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p => TutorialStatus(p.State.Player, "OK", ""))));

        routes.MapPost("/api/tutorial/start", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            p.State.Player.TutorialState = TutorialState.InProgress;
            p.State.Player.TutorialStep = TutorialSteps.First.Id;
            return TutorialStatus(p.State.Player, "OK", "Tutorial started.");
        })));

        routes.MapPost("/api/tutorial/skip", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            p.State.Player.TutorialState = TutorialState.Skipped;
            p.State.Player.TutorialStep = null;
            return TutorialStatus(p.State.Player, "OK", "Tutorial skipped.");
        })));

        // Advances only from the current step (a stale or replayed ack answers STALE_STEP), and an
        // action step only once its goal shows in the player's state (NOT_DONE otherwise).
        routes.MapPost("/api/tutorial/advance", (TutorialAdvanceRequest req, HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            var profile = p.State.Player;
            if (profile.TutorialState != TutorialState.InProgress || !string.Equals(profile.TutorialStep, req.FromStepId, StringComparison.Ordinal))
                return TutorialStatus(profile, "STALE_STEP", "The tutorial has moved on.", success: false);
            p.Settle();
            if (!TutorialStepDone(p, req.FromStepId))
                return TutorialStatus(profile, "NOT_DONE", TutorialSteps.GetById(req.FromStepId)!.Body, success: false);
            var next = TutorialSteps.NextAfter(req.FromStepId);
            profile.TutorialStep = next?.Id;
            if (next == null) profile.TutorialState = TutorialState.Completed;
            return TutorialStatus(profile, "OK", next == null ? "Tutorial complete!" : next.Title);
        })));

        return app;
    }

    /// <summary>A march home from a field counts for the "gather" quests (called as the world settles it home).</summary>
    public static void MarchCameHome(Player player, MarchDto march)
    {
        if (march.MarchType == MarchType.Gather) player.GatheringMarchesHome.Add(march.ArrivesUtc ?? DateTime.UtcNow);
    }

    /// <summary>The client reads State as the TutorialState and StepId as the current step.</summary>
    private static TutorialStatusResponse TutorialStatus(PlayerDto profile, string code, string message, bool success = true) =>
        new(success, code, message, (int)profile.TutorialState, profile.TutorialStep ?? string.Empty);

    /// <summary>An action step's goal, read as the client's auto-advance reads it; info steps need only the ack.</summary>
    private static bool TutorialStepDone(Player player, string stepId) => stepId switch
    {
        TutorialSteps.StepUpgradeCastleId => BuildingStarted(player.State, BuildingType.Castle),
        TutorialSteps.StepUpgradeFarmId => BuildingStarted(player.State, BuildingType.Farm),
        TutorialSteps.StepAttackCampId => player.BattleReports.Any(r => r.Report.Outcome == BattleOutcome.Victory),
        _ => true,
    };

    private static bool BuildingStarted(GameStateDto state, BuildingType type) =>
        state.Buildings.Any(b => b.Type == type && (b.IsUpgrading || b.Level >= 2));

    /// <summary>
    /// Every quest of PlayerQuestDefinitionLoader with its progress this period, read from the
    /// player's state as the quest's goal names it: camp_clear counts the camp victories of the
    /// player's battle reports (of the quest's camp type, when it names one) since the period
    /// began, gather the gathering marches that came home since then. A quest chained to another stays locked until that one's reward is claimed.
    /// </summary>
    public static PlayerQuestsOverviewDto Overview(Player player, PlayerStore store, DateTime now)
    {
        var (reports, gathered, claimed) = player.Read(p =>
        {
            p.Settle();
            return (p.BattleReports.Select(r => r.Report).ToList(), p.GatheringMarchesHome.ToList(), p.ClaimedQuests.ToHashSet());
        });
        var items = new List<PlayerQuestItemDto>();
        foreach (var def in PlayerQuestDefinitionLoader.GetAllQuests())
        {
            var since = PeriodStart(def.Period, now);
            int progress = def.EventType switch
            {
                "camp_clear" => reports.Count(r => r.Outcome == BattleOutcome.Victory && r.CreatedAt >= since
                    && (def.CampTypeId == null || string.Equals(r.CampTypeId, def.CampTypeId, StringComparison.OrdinalIgnoreCase))),
                "gather" => gathered.Count(home => home >= since),
                _ => 0,
            };
            var required = def.RequiresQuestId == null ? null : PlayerQuestDefinitionLoader.GetQuest(def.RequiresQuestId);
            bool locked = required != null && !claimed.Contains((required.Id, PeriodKey(required.Period, now)));
            var rewards = def.Rewards;
            items.Add(new PlayerQuestItemDto(
                def.Id, def.Title, def.Description, def.Period,
                Math.Min(progress, def.TargetCount), def.TargetCount,
                new PlayerQuestRewardsDto(rewards.Food, rewards.Wood, rewards.Stone, rewards.Iron, rewards.Gold, rewards.HeroExp, rewards.TomeId, rewards.TomeCount),
                progress >= def.TargetCount,
                claimed.Contains((def.Id, PeriodKey(def.Period, now))),
                def.Chapter,
                locked,
                locked ? $"Complete and claim \"{required!.Title}\" first." : null,
                def.CampTypeId == null ? null : MarkedCamp(player, store, def.CampTypeId)));
        }
        return new PlayerQuestsOverviewDto(DayKey(now), DefenseWeekRules.GetIsoWeekKey(now), items);
    }

    /// <summary>The camp of that type nearest the player's city, for the board's Locate button.</summary>
    private static MarkedCampDto? MarkedCamp(Player player, PlayerStore store, string campTypeId)
    {
        var city = player.Read(p => p.CityNode);
        var camp = store.WildNodes
            .Where(n => string.Equals(n.CampTypeId, campTypeId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => Math.Pow(n.WorldX - city.WorldX, 2) + Math.Pow(n.WorldY - city.WorldY, 2))
            .FirstOrDefault();
        return camp == null ? null : new MarkedCampDto(camp.Id, camp.Id, camp.WorldX, camp.WorldY, camp.Name, camp.Level, campTypeId);
    }

    /// <summary>
    /// This week's camp victories of every player, most first; last week's rank decides the
    /// Hunter reward.
    /// </summary>
    public static HunterLeaderboardDto HunterBoard(Player caller, PlayerStore store, DateTime now)
    {
        var weekStart = PeriodStart("weekly", now);
        var lastWeekStart = weekStart.AddDays(-7);
        List<HunterLeaderboardEntryDto> Rank(DateTime from, DateTime to) => store.Players
            .Select(p => (Player: p, Clears: p.Read(x => x.BattleReports.Select(r => r.Report)
                .Where(r => r.Outcome == BattleOutcome.Victory && r.CreatedAt >= from && r.CreatedAt < to)
                .Select(r => r.CreatedAt).ToList())))
            .Where(e => e.Clears.Count > 0)
            .OrderByDescending(e => e.Clears.Count).ThenBy(e => e.Clears.Max())
            .Select((e, i) => new HunterLeaderboardEntryDto(i + 1, e.Player.Id, e.Player.Username, e.Clears.Count, 0, 0, e.Clears.Max(), e.Player.Id == caller.Id))
            .ToList();

        var thisWeek = Rank(weekStart, DateTime.MaxValue);
        var callerEntry = thisWeek.FirstOrDefault(e => e.IsCaller)
            ?? new HunterLeaderboardEntryDto(0, caller.Id, caller.Username, 0, 0, 0, null, true);
        var lastWeek = Rank(lastWeekStart, weekStart).FirstOrDefault(e => e.IsCaller);
        string lastWeekKey = DefenseWeekRules.GetIsoWeekKey(lastWeekStart);
        int lastRank = lastWeek?.Rank ?? 0;
        var reward = new WeeklyHunterRewardStatusDto(
            HunterRewardQuestId, lastWeekKey, lastRank, lastWeek?.CampClears ?? 0,
            lastRank is >= 1 and <= HunterRewardRanks,
            caller.Read(p => p.ClaimedQuests.Contains((HunterRewardQuestId, lastWeekKey))));
        return new HunterLeaderboardDto(DefenseWeekRules.GetIsoWeekKey(now), lastWeekKey, thisWeek.Take(HunterBoardSize).ToList(), callerEntry, reward);
    }

    /// <summary>Daily quests reset at 00:00 UTC, weekly ones on Monday 00:00 UTC; "once" quests never.</summary>
    internal static DateTime PeriodStart(string period, DateTime now) => period switch
    {
        "daily" => now.Date,
        "weekly" => now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)),
        _ => DateTime.MinValue,
    };

    private static string PeriodKey(string period, DateTime now) => period switch
    {
        "daily" => DayKey(now),
        "weekly" => DefenseWeekRules.GetIsoWeekKey(now),
        _ => "once",
    };

    private static string DayKey(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

}
