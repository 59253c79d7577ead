// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>One member's open request for help with a timer.</summary>
public sealed class AllianceHelpRequest
{
    public int Id { get; init; }
    public int RequesterPlayerId { get; init; }
    public string RequestType { get; init; } = string.Empty;
    public int TimerId { get; init; }
    public int TargetLayer { get; init; }
    public string TimerDescription { get; init; } = string.Empty;
    public int MaxHelps { get; init; }
    public int OriginalDurationSeconds { get; init; }
    public int TotalSecondsReduced { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public HashSet<int> Helpers { get; } = new();
}

public sealed partial class Alliance
{
    /// <summary>The members' help requests, oldest first; one is dropped when full or its timer ended.</summary>
    public List<AllianceHelpRequest> HelpRequests { get; } = new();

    /// <summary>How many open requests of other members <paramref name="playerId"/> can still help.</summary>
    public int PendingHelpsFor(int playerId) =>
        HelpRequests.Count(h => AllianceHelpRoutes.CanHelp(h, playerId));
}

public sealed partial class AllianceMembership
{
    /// <summary>Honor earned by helping, per day, for the daily cap.</summary>
    public Dictionary<DateOnly, long> HelpHonor { get; } = new();
}

/// <summary>
/// Alliance help: a member asks for help with a building upgrade, training or scout-upgrade timer
/// (the GameStateDto fields the client reads) or a capital project's build timer; each other
/// member's help shortens it by the GameConstants help reduction.
/// </summary>
public static class AllianceHelpRoutes
{
    public const long HonorPerHelp = 10;
    public const long DailyHonorCap = 300;
    /// <summary>The request type of a capital project's timer, which the alliance's capital holds.</summary>
    private const string CapitalProject = "CapitalProject";
    private static int _nextHelpRequestId;

    public static RouteGroupBuilder MapAllianceHelpRoutes(this RouteGroupBuilder routes)
    {
        routes.MapGet("/api/alliance/help", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return HelpRefusal(refusal);
            return Results.Ok(Overview(store, alliance!, player));
        });

        routes.MapPost("/api/alliance/help/request", async (CreateAllianceHelpRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.RequestHelp);
            if (refusal != null) return HelpRefusal(refusal);
            int secondsLeft = TimerLeft(alliance!, player, req.RequestType, req.TimerId);
            if (secondsLeft <= 0) return Refuse("NO_TIMER", "That timer is not running.");
            var project = req.RequestType == CapitalProject ? alliance!.Read(a => CapitalRoutes.BuildingProject(a, req.TimerId)) : null;
            if (alliance!.Read(a => a.HelpRequests.Any(h => h.RequesterPlayerId == player.Id && h.RequestType == req.RequestType && h.TimerId == req.TimerId)))
                return Refuse("ALREADY_REQUESTED", "Your alliance has already been asked to help with this timer.");
            int embassy = player.Read(p => CityRoutes.HighestLevel(p.State, BuildingType.Embassy));
            var request = new AllianceHelpRequest
            {
                Id = Interlocked.Increment(ref _nextHelpRequestId),
                RequesterPlayerId = player.Id,
                RequestType = req.RequestType,
                TimerId = req.TimerId,
                TargetLayer = req.TargetLayer,
                TimerDescription = project != null ? $"Build {project.BuildingDisplayName} Lv.{project.TargetLevel}" : player.Read(p => Describe(p, req.RequestType, req.TimerId)),
                MaxHelps = project?.MaxHelps ?? GameConstants.GetMaxHelpsPerTask(embassy),
                OriginalDurationSeconds = secondsLeft,
            };
            alliance.Update(a =>
            {
                a.HelpRequests.Add(request);
                if (project != null) CapitalRoutes.BuildingProject(a, project.ProjectId, p => p with { HelpRequestId = request.Id });
                a.Log("Help", "help.requested", player, null, $"{player.Username} asked for help: {request.TimerDescription}.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.help", new AllianceHelpWsEventDto(alliance.Id, player.Id, 0, 0,
                $"{player.Username} asks for help: {request.TimerDescription}."));
            return Results.Ok(new AllianceHelpOpResponse(true, "", $"Your alliance has been asked to help: {request.TimerDescription}.", HelpOverview: Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/help/all", (SendAllianceHelpAllRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            HelpAsync(ctx.SessionPlayer(), store, hub, null));

        routes.MapPost("/api/alliance/help/{helpRequestId:int}", (int helpRequestId, HttpContext ctx, PlayerStore store, WsHub hub) =>
            HelpAsync(ctx.SessionPlayer(), store, hub, helpRequestId));

        return routes;
    }

    /// <summary>Helps one request (or every one the helper may help), shortening each asker's timer.</summary>
    private static async Task<IResult> HelpAsync(Player helper, PlayerStore store, WsHub hub, int? helpRequestId)
    {
        var (alliance, me, refusal) = AllianceRoutes.Member(store, helper, AllianceAction.GiveHelp);
        if (refusal != null) return HelpRefusal(refusal);
        Prune(store, alliance!);
        var targets = alliance!.Read(a => a.HelpRequests.Where(h => (helpRequestId == null || h.Id == helpRequestId) && CanHelp(h, helper.Id)).ToList());
        if (targets.Count == 0) return Refuse("NOTHING_TO_HELP", helpRequestId == null ? "No ally help requests need you right now." : "You cannot help this request.");
        int totalSeconds = 0;
        long honor = 0;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        foreach (var request in targets)
        {
            var asker = store.FindPlayer(request.RequesterPlayerId)!;
            int reduction = (int)Math.Round(request.OriginalDurationSeconds * GameConstants.GetHelpReductionFraction(request.OriginalDurationSeconds));
            int reduced = request.RequestType == CapitalProject ? alliance.Read(a =>
            {
                int cut = Math.Min(CapitalRoutes.BuildingProject(a, request.TimerId)?.SecondsRemaining ?? 0, reduction);
                CapitalRoutes.BuildingProject(a, request.TimerId, p => p with { BuildEndsUtc = p.BuildEndsUtc!.Value.AddSeconds(-cut), HelpsReceived = p.HelpsReceived + 1 });
                return cut;
            }) : asker.Read(p =>
            {
                p.Settle();
                int left = SecondsLeft(p, request.RequestType, request.TimerId) ?? 0;
                int cut = Math.Min(left, reduction);
                SetSecondsLeft(p, request.RequestType, request.TimerId, left - cut);
                return cut;
            });
            int helps = 0;
            alliance.Update(a =>
            {
                request.Helpers.Add(helper.Id);
                request.TotalSecondsReduced += reduced;
                helps = request.Helpers.Count;
                long earned = Math.Min(HonorPerHelp, DailyHonorCap - me!.HelpHonor.GetValueOrDefault(today));
                me.HelpHonor[today] = me.HelpHonor.GetValueOrDefault(today) + earned;
                me.Honor += earned;
                honor += earned;
                a.Log("Help", "help.given", helper, asker, $"{helper.Username} helped {asker.Username}: {request.TimerDescription} -{reduced}s.");
            });
            totalSeconds += reduced;
            await hub.SendAsync(asker.Id, "alliance.help", System.Text.Json.JsonSerializer.Serialize(new AllianceHelpWsEventDto(alliance.Id, asker.Id, helps,
                request.TotalSecondsReduced, $"{helper.Username} helped you: {request.TimerDescription} -{reduced}s."), System.Text.Json.JsonSerializerOptions.Web));
            await hub.PushStateAsync(asker);
        }
        Prune(store, alliance);
        return Results.Ok(new AllianceHelpOpResponse(true, "", $"You sent {targets.Count} help(s), saving {totalSeconds}s and earning {honor} Honor.",
            targets.Count, totalSeconds, honor, Overview(store, alliance, helper)));
    }

    public static bool CanHelp(AllianceHelpRequest h, int playerId) =>
        h.RequesterPlayerId != playerId && !h.Helpers.Contains(playerId) && h.Helpers.Count < h.MaxHelps;

    /// <summary>Drops requests that are fully helped or whose timer has ended.</summary>
    private static void Prune(PlayerStore store, Alliance alliance)
    {
        var requests = alliance.Read(a => a.HelpRequests.ToList());
        var done = requests.Where(h => h.Helpers.Count >= h.MaxHelps
            || TimerLeft(alliance, store.FindPlayer(h.RequesterPlayerId), h.RequestType, h.TimerId) <= 0).ToList();
        if (done.Count > 0) alliance.Update(a => a.HelpRequests.RemoveAll(done.Contains));
    }

    private static AllianceHelpOverviewDto Overview(PlayerStore store, Alliance alliance, Player player)
    {
        Prune(store, alliance);
        return alliance.Read(a =>
        {
            var me = a.Member(player.Id)!;
            AllianceHelpItemDto Item(AllianceHelpRequest h)
            {
                var asker = a.Member(h.RequesterPlayerId);
                return new AllianceHelpItemDto(h.Id, a.Id, h.RequesterPlayerId, store.FindPlayer(h.RequesterPlayerId)?.Username ?? "", asker?.Rank ?? AllianceRank.Squire,
                    h.RequestType, h.TimerId, h.TargetLayer, h.TimerDescription, h.MaxHelps, h.Helpers.Count, h.OriginalDurationSeconds, h.TotalSecondsReduced,
                    h.CreatedUtc, null, h.Helpers.Contains(player.Id), CanHelp(h, player.Id));
            }
            return new AllianceHelpOverviewDto(a.Id, me.HelpHonor.GetValueOrDefault(DateOnly.FromDateTime(DateTime.UtcNow)), DailyHonorCap, 0,
                a.HelpRequests.Where(h => h.RequesterPlayerId != player.Id).Select(Item).ToList(),
                a.HelpRequests.Where(h => h.RequesterPlayerId == player.Id).Select(Item).ToList());
        });
    }

    /// <summary>The seconds left on the timer a request names, settled now, or 0 when it names none running.</summary>
    private static int TimerLeft(Alliance alliance, Player? asker, string requestType, int timerId) => requestType == CapitalProject
        ? alliance.Read(a => CapitalRoutes.BuildingProject(a, timerId)?.SecondsRemaining ?? 0)
        : asker?.Read(p => { p.Settle(); return SecondsLeft(p, requestType, timerId) ?? 0; }) ?? 0;

    /// <summary>The seconds left on the timer a player's request names, or null when it names none running.</summary>
    private static int? SecondsLeft(Player p, string requestType, int timerId)
    {
        var building = p.State.Buildings.FirstOrDefault(b => b.Id == timerId);
        return requestType switch
        {
            "BuildingUpgrade" when building is { IsUpgrading: true } => building.UpgradeSecondsLeft,
            "TroopTraining" when building is { IsTraining: true } => building.TrainingSecondsLeft,
            "ScoutUpgrade" when p.State.IsScoutUpgrading => p.State.ScoutUpgradeSecondsLeft,
            _ => null,
        };
    }

    private static void SetSecondsLeft(Player p, string requestType, int timerId, int seconds)
    {
        var building = p.State.Buildings.FirstOrDefault(b => b.Id == timerId);
        switch (requestType)
        {
            case "BuildingUpgrade": building!.UpgradeSecondsLeft = seconds; break;
            case "TroopTraining": building!.TrainingSecondsLeft = seconds; break;
            case "ScoutUpgrade": p.State.ScoutUpgradeSecondsLeft = seconds; break;
        }
    }

    private static string Describe(Player p, string requestType, int timerId)
    {
        var building = p.State.Buildings.FirstOrDefault(b => b.Id == timerId);
        return requestType switch
        {
            "BuildingUpgrade" => $"Upgrade {building!.Type} to Lv.{building.Level + 1}",
            "TroopTraining" => $"Train {building!.TrainingUnits} {building.TrainingTroopType}",
            _ => $"Upgrade Scouts to Lv.{p.State.ScoutLevel + 1}",
        };
    }

    private static IResult Refuse(string errorCode, string message) =>
        Results.Json(new AllianceHelpOpResponse(false, errorCode, message), statusCode: StatusCodes.Status400BadRequest);

    private static IResult HelpRefusal(IResult refusal)
    {
        var (errorCode, message) = AllianceRoutes.Reason(refusal);
        return Refuse(errorCode, message);
    }
}
