// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    private long _nextShopPurchaseId;

    /// <summary>The ISO week the shop's stock and limits belong to; a new week starts them afresh.</summary>
    public string ShopWeekKey { get; set; } = string.Empty;
    /// <summary>Stock left this week per item id (the item's weekly stock until bought or restocked).</summary>
    public Dictionary<string, int> ShopStock { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<AllianceShopPurchaseDto> ShopPurchases { get; } = new();

    /// <summary>Starts a new week's stock and limits when the ISO week changed.</summary>
    public void SettleShopWeek(DateTime now)
    {
        string week = DefenseWeekRules.GetIsoWeekKey(now);
        if (week == ShopWeekKey) return;
        ShopWeekKey = week;
        ShopStock.Clear();
        ShopPurchases.Clear();
    }

    public int StockLeft(AllianceShopItemDef item) => ShopStock.TryGetValue(item.Id, out int left) ? left : item.WeeklyAllianceStock;

    public int BoughtThisWeek(int playerId, string itemId) =>
        ShopPurchases.Where(p => p.PlayerId == playerId && string.Equals(p.ItemId, itemId, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Quantity);

    public long NextShopPurchaseId() => ++_nextShopPurchaseId;
}

/// <summary>
/// The alliance shop (AllianceDefinitionLoader's items): members buy with Personal Honor from
/// the week's alliance stock within their weekly limit; officers restock with Alliance Funds.
/// </summary>
public static class AllianceShopRoutes
{
    public static WebApplication MapAllianceShopRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapMemberRead("/api/alliance/shop", (store, alliance, player) => Overview(store, alliance, player));

        routes.MapPost("/api/alliance/shop/buy", async (BuyAllianceShopItemRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var (player, alliance, item, quantity, refusal) = Order(ctx, store, AllianceAction.BuyFromShop, req.ItemId, req.Quantity);
            if (refusal != null) return refusal;
            string? reason = alliance!.Read(a =>
            {
                a.SettleShopWeek(DateTime.UtcNow);
                var me = a.Member(player.Id)!;
                long cost = item.HonorPrice * quantity;
                if (a.Level < item.RequiredAllianceLevel) return $"Unlocks at Alliance Level {item.RequiredAllianceLevel}.";
                if (a.StockLeft(item) < quantity) return "Out of alliance stock this week. Ask the King, Marshal, or Quartermaster to restock!";
                int bought = a.BoughtThisWeek(player.Id, item.Id);
                if (bought + quantity > item.WeeklyPlayerLimit) return $"Weekly personal limit reached ({bought}/{item.WeeklyPlayerLimit}).";
                if (me.Honor < cost) return $"Insufficient Personal Honor (need {cost:N0}, have {me.Honor:N0}).";
                me.Honor -= cost;
                a.ShopStock[item.Id] = a.StockLeft(item) - quantity;
                a.ShopPurchases.Add(new AllianceShopPurchaseDto(a.NextShopPurchaseId(), player.Id, player.Username, item.Id, item.Name, quantity, cost, DateTime.UtcNow));
                return null;
            });
            if (reason != null) return Refuse("PURCHASE_REFUSED", reason);
            player.Update(p =>
            {
                if (!string.IsNullOrWhiteSpace(item.GrantItemId))
                    p.Heroes.ItemCounts[item.GrantItemId] = p.Heroes.ItemCounts.GetValueOrDefault(item.GrantItemId) + item.GrantItemQty * quantity;
                switch (item.GrantResourceType)
                {
                    case "Food": p.State.Resources.Food += item.GrantResourceAmount * quantity; break;
                    case "Wood": p.State.Resources.Wood += item.GrantResourceAmount * quantity; break;
                    case "Stone": p.State.Resources.Stone += item.GrantResourceAmount * quantity; break;
                    case "Iron": p.State.Resources.Iron += item.GrantResourceAmount * quantity; break;
                }
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new AllianceShopOpResponse(true, "", $"Bought {quantity}x {item.Name}.", Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/shop/restock", (RestockAllianceShopItemRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var (player, alliance, item, quantity, refusal) = Order(ctx, store, AllianceAction.RestockShop, req.ItemId, req.Quantity);
            if (refusal != null) return refusal;
            string? reason = alliance!.Read(a =>
            {
                a.SettleShopWeek(DateTime.UtcNow);
                long cost = item.RestockFundsCost * quantity;
                if (a.Level < item.RequiredAllianceLevel) return $"Unlocks at Alliance Level {item.RequiredAllianceLevel}.";
                if (a.Funds < cost) return $"Insufficient Alliance Funds (need {cost:N0}, have {a.Funds:N0}).";
                a.Funds -= cost;
                a.ShopStock[item.Id] = a.StockLeft(item) + quantity;
                a.Log("Shop", "shop.restocked", player, null, $"{player.Username} restocked {quantity}x {item.Name}.");
                return null;
            });
            return reason != null
                ? Refuse("RESTOCK_REFUSED", reason)
                : Results.Ok(new AllianceShopOpResponse(true, "", $"Restocked {quantity}x {item.Name}.", Overview(store, alliance, player)));
        });

        return app;
    }

    /// <summary>The session player, alliance, shop item and quantity (at least 1) of an order made with <paramref name="action"/>, or the refusal.</summary>
    private static (Player Player, Alliance? Alliance, AllianceShopItemDef Item, int Quantity, IResult? Refusal) Order(HttpContext ctx, PlayerStore store,
        AllianceAction action, string itemId, int quantity)
    {
        var player = ctx.SessionPlayer();
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player, action);
        var item = AllianceDefinitionLoader.GetShopItem(itemId);
        return (player, alliance, item!, Math.Max(1, quantity), refusal ?? (item == null ? Refuse("NOT_FOUND", "That item is not sold here.") : null));
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new AllianceShopOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    public static AllianceShopOverviewDto Overview(PlayerStore store, Alliance alliance, Player player) => alliance.Read(a =>
    {
        a.SettleShopWeek(DateTime.UtcNow);
        var me = a.Member(player.Id)!;
        var items = AllianceDefinitionLoader.GetAllShopItems().Select(i => new AllianceShopItemDto(i.Id, i.Name, i.Category, i.Description,
            i.HonorPrice, i.RestockFundsCost, a.StockLeft(i), i.WeeklyAllianceStock, a.BoughtThisWeek(player.Id, i.Id), i.WeeklyPlayerLimit,
            i.RequiredAllianceLevel, a.Level >= i.RequiredAllianceLevel)).ToList();
        return new AllianceShopOverviewDto(a.Id, a.Level, a.Funds, me.Honor, a.ShopWeekKey,
            AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.RestockShop, null, me.PermissionFlags), items,
            a.ShopPurchases.AsEnumerable().Reverse().Take(20).ToList());
    });
}
