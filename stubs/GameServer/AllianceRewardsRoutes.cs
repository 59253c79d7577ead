// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

namespace Kingdom.GameServer;

/// <summary>One gift the alliance holds for its members to claim.</summary>
public sealed class AllianceGift
{
    public int Id { get; init; }
    public string Source { get; init; } = "Alliance";
    public int SenderPlayerId { get; init; }
    public string SenderName { get; init; } = string.Empty;
    public int? RecipientPlayerId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Note { get; init; }
    public long Honor { get; init; }
    public long Food { get; init; }
    public long Wood { get; init; }
    public long Stone { get; init; }
    public long Iron { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime ExpiresUtc { get; init; } = DateTime.UtcNow.Add(AllianceRewardsRoutes.GiftLifetime);
    /// <summary>Who may claim it: the members at the time it was made, or the King's Gift's one recipient.</summary>
    public HashSet<int> Eligible { get; init; } = new();
    public HashSet<int> ClaimedBy { get; } = new();

    public bool CanClaim(int playerId, DateTime now) => Eligible.Contains(playerId) && !ClaimedBy.Contains(playerId) && ExpiresUtc > now;
}

public sealed partial class Alliance
{
    private int _nextGiftId;

    public List<AllianceGift> Gifts { get; } = new();
    public DateTime KingsGiftDay { get; set; }
    public int KingsGiftsToday { get; set; }
    /// <summary>Custom titles by slot key: the title's name and its holder.</summary>
    public Dictionary<string, (string Name, int HolderPlayerId, DateTime GrantedUtc)> CustomTitles { get; } = new(StringComparer.OrdinalIgnoreCase);

    public int NextGiftId() => ++_nextGiftId;

    /// <summary>Adds a gift every present member may claim.</summary>
    public AllianceGift AddGift(string source, Player sender, string title, long honor, long food = 0, long wood = 0, long stone = 0, long iron = 0)
    {
        var gift = new AllianceGift
        {
            Id = NextGiftId(), Source = source, SenderPlayerId = sender.Id, SenderName = sender.Username, Title = title,
            Honor = honor, Food = food, Wood = wood, Stone = stone, Iron = iron, Eligible = Members.Select(m => m.PlayerId).ToHashSet(),
        };
        Gifts.Add(gift);
        return gift;
    }
}

public sealed partial class AllianceMembership
{
    /// <summary>Honor earned for the alliance, by when: what the contribution rankings sum.</summary>
    public List<(DateTime At, long Honor)> Contributions { get; } = new();

    /// <summary>Honor earned by contributing (donations): it counts toward the rankings.</summary>
    public void Contribute(long honor)
    {
        Honor += honor;
        Contributions.Add((DateTime.UtcNow, honor));
    }
}

/// <summary>
/// Alliance rewards: gifts with claim and claim-all, the King's Gift from Alliance Funds, the
/// contribution and power rankings, and the titles with the King's custom grants.
/// </summary>
public static class AllianceRewardsRoutes
{
    public static readonly TimeSpan GiftLifetime = TimeSpan.FromHours(24);
    public const int KingsGiftDailyCap = 5;
    public const int RankingSize = 10;
    public const int MaxTitleLength = 24;

    public static WebApplication MapAllianceRewardsRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapMemberRead("/api/alliance/gifts", (store, alliance, player) => Gifts(alliance, player));

        routes.MapPost("/api/alliance/gifts/{giftId:int}/claim", async (int giftId, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var gift = alliance!.Read(a => a.Gifts.FirstOrDefault(g => g.Id == giftId));
            if (gift == null) return Refuse("NOT_FOUND", "That gift no longer exists.");
            if (!alliance.Read(a => gift.CanClaim(player.Id, DateTime.UtcNow))) return Refuse("NOT_CLAIMABLE", "You cannot claim this gift.");
            return await ClaimAsync(hub, alliance, player, new[] { gift });
        });

        routes.MapPost("/api/alliance/gifts/claim-all", async (HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var gifts = alliance!.Read(a => a.Gifts.Where(g => g.CanClaim(player.Id, DateTime.UtcNow)).ToList());
            if (gifts.Count == 0) return Refuse("NOTHING_TO_CLAIM", "No gifts to claim right now.");
            return await ClaimAsync(hub, alliance, player, gifts);
        });

        routes.MapPost("/api/alliance/gifts/king", async (SendKingsGiftRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.SendKingsGift);
            if (refusal != null) return refusal;
            if (!string.Equals(req.SourcePool, "funds", StringComparison.OrdinalIgnoreCase) || req.HonorFromFunds <= 0)
                return Refuse("INVALID_GIFT", "A King's Gift is Honor paid from Alliance Funds.");
            var recipient = req.RecipientPlayerId is { } id ? store.FindPlayer(id) : null;
            var today = DateTime.UtcNow.Date;
            string? reason = alliance!.Read(a =>
            {
                var target = recipient == null ? null : a.Member(recipient.Id);
                if (target == null) return "Choose a member of your alliance.";
                if ((DateTime.UtcNow - target.JoinedAt).TotalDays < DistributionRules.MinMemberDaysForDistribution)
                    return $"{recipient!.Username} must be a member for at least {DistributionRules.MinMemberDaysForDistribution} days.";
                if (a.KingsGiftDay == today && a.KingsGiftsToday >= KingsGiftDailyCap) return $"You have sent all {KingsGiftDailyCap} King's Gifts today.";
                if (a.Funds < req.HonorFromFunds) return $"Requires {req.HonorFromFunds:N0} Alliance Funds (the alliance has {a.Funds:N0}).";
                a.Funds -= req.HonorFromFunds;
                a.KingsGiftsToday = (a.KingsGiftDay == today ? a.KingsGiftsToday : 0) + 1;
                a.KingsGiftDay = today;
                a.Gifts.Add(new AllianceGift
                {
                    Id = a.NextGiftId(), Source = "King", SenderPlayerId = player.Id, SenderName = player.Username, RecipientPlayerId = recipient!.Id,
                    Title = "King's Gift", Note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim(), Honor = req.HonorFromFunds,
                    Eligible = new HashSet<int> { recipient.Id },
                });
                a.Log("Rewards", "gift.king", player, recipient, $"{player.Username} sent a King's Gift to {recipient.Username}.");
                return null;
            });
            if (reason != null) return Refuse("GIFT_REFUSED", reason);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new AllianceGiftOpResponse(true, "", $"King's Gift sent to {recipient!.Username}.", GiftsOverview: Gifts(alliance, player)));
        });

        routes.MapMemberRead("/api/alliance/rankings", (store, alliance, player) => Rankings(store, alliance));

        routes.MapMemberRead("/api/alliance/titles", (store, alliance, player) => Titles(store, alliance, player));

        routes.MapPost("/api/alliance/titles", async (GrantCustomTitleRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.GrantCustomTitle);
            if (refusal != null) return refusal;
            string name = req.TitleName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(req.SlotKey)) return TitleRefusal("Choose a title slot.");
            if (name.Length is < 1 or > MaxTitleLength) return TitleRefusal($"A title must be 1–{MaxTitleLength} characters.");
            var holder = store.FindPlayer(req.TargetPlayerId);
            if (holder == null || alliance!.Read(a => a.Member(holder.Id)) == null) return TitleRefusal("Choose a member of your alliance.");
            alliance.Update(a =>
            {
                a.CustomTitles[req.SlotKey] = (name, holder.Id, DateTime.UtcNow);
                a.Log("Rewards", "title.granted", player, holder, $"{player.Username} named {holder.Username} \"{name}\".");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new AllianceTitleOpResponse(true, "", $"{holder.Username} now holds the title \"{name}\".", Titles(store, alliance, player)));
        });

        return app;
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new AllianceGiftOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    private static IResult TitleRefusal(string message) =>
        Results.Json(new AllianceTitleOpResponse(false, "TITLE_REFUSED", message), statusCode: StatusCodes.Status400BadRequest);

    private static async Task<IResult> ClaimAsync(WsHub hub, Alliance alliance, Player player, IReadOnlyList<AllianceGift> gifts)
    {
        var now = DateTime.UtcNow;
        var claimed = alliance.Read(a =>
        {
            var taken = gifts.Where(g => g.CanClaim(player.Id, now)).ToList();
            foreach (var g in taken) g.ClaimedBy.Add(player.Id);
            a.Member(player.Id)!.Honor += taken.Sum(g => g.Honor);
            return taken;
        });
        player.Update(p =>
        {
            p.State.Resources.Food += claimed.Sum(g => g.Food);
            p.State.Resources.Wood += claimed.Sum(g => g.Wood);
            p.State.Resources.Stone += claimed.Sum(g => g.Stone);
            p.State.Resources.Iron += claimed.Sum(g => g.Iron);
        });
        await hub.PushStateAsync(player);
        long honor = claimed.Sum(g => g.Honor);
        return Results.Ok(new AllianceGiftOpResponse(true, "", $"Claimed {claimed.Count} gift{(claimed.Count == 1 ? "" : "s")}: +{honor:N0} Honor.",
            claimed.Count, honor, Gifts(alliance, player)));
    }

    public static AllianceGiftsOverviewDto Gifts(Alliance alliance, Player player) => alliance.Read(a =>
    {
        var now = DateTime.UtcNow;
        var me = a.Member(player.Id)!;
        bool king = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.SendKingsGift, null, me.PermissionFlags);
        int left = KingsGiftDailyCap - (a.KingsGiftDay == now.Date ? a.KingsGiftsToday : 0);
        var shown = a.Gifts.Where(g => g.CreatedUtc > now - GiftLifetime && (g.RecipientPlayerId == null || g.RecipientPlayerId == player.Id || g.SenderPlayerId == player.Id))
            .Select(g => new AllianceGiftDto(g.Id, a.Id, g.Source, g.SenderPlayerId, g.SenderName, g.RecipientPlayerId, null, g.Title, g.Note,
                g.Honor, g.Food, g.Wood, g.Stone, g.Iron, null, 0, g.CreatedUtc, g.ExpiresUtc, g.ClaimedBy.Contains(player.Id), g.Eligible.Contains(player.Id)))
            .ToList();
        return new AllianceGiftsOverviewDto(a.Id, king && a.Funds > 0, king ? left : 0, KingsGiftDailyCap, a.Funds,
            a.Storehouse["Food"], a.Storehouse["Wood"], a.Storehouse["Stone"], a.Storehouse["Iron"], shown);
    });

    public static AllianceRankingsOverviewDto Rankings(PlayerStore store, Alliance alliance)
    {
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var rows = alliance.Read(a => a.Members.Select(m => (Member: m, Player: store.FindPlayer(m.PlayerId), m.Contributions)).ToList());
        List<AllianceRankingEntryDto> Top(Func<(AllianceMembership Member, Player? Player, List<(DateTime At, long Honor)> Contributions), long> score) => rows
            .Select(r => (r, Score: score(r))).Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(RankingSize)
            .Select((x, i) => new AllianceRankingEntryDto(i + 1, x.r.Member.PlayerId, x.r.Player?.Username ?? "", x.r.Member.Rank, "", x.Score, 0)).ToList();
        long Since(List<(DateTime At, long Honor)> c, DateTime from) => c.Where(e => e.At >= from).Sum(e => e.Honor);
        return new AllianceRankingsOverviewDto(alliance.Id, $"{now:yyyy-MM}", monthStart.AddMonths(1) - now <= TimeSpan.FromHours(24),
            Top(r => Since(r.Contributions, now.AddDays(-7))), Top(r => Since(r.Contributions, monthStart)), Top(r => Since(r.Contributions, DateTime.MinValue)),
            Top(r => r.Player?.Read(AllianceRoutes.Power) ?? 0), new List<AllianceMonthlyResultDto>());
    }

    public static AllianceTitlesOverviewDto Titles(PlayerStore store, Alliance alliance, Player player) => alliance.Read(a =>
    {
        var me = a.Member(player.Id)!;
        var titles = new List<AllianceTitleDto>
        {
            new("king", AllianceDisplayNames.GetRankName(AllianceRank.King), a.King.PlayerId, store.FindPlayer(a.King.PlayerId)?.Username, true, null, null),
        };
        titles.AddRange(a.CustomTitles.Select(t => new AllianceTitleDto(t.Key, t.Value.Name, t.Value.HolderPlayerId,
            store.FindPlayer(t.Value.HolderPlayerId)?.Username, false, null, t.Value.GrantedUtc)));
        return new AllianceTitlesOverviewDto(a.Id, AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.GrantCustomTitle, null, me.PermissionFlags), titles);
    });
}
