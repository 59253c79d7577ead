// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Placement;

namespace Kingdom.GameServer;

public sealed partial class Player
{
    /// <summary>The day the member last claimed the Shrine of Valor's EXP and the Hall of Musters' writs.</summary>
    public DateTime? ShrineClaimedDay { get; set; }
    public DateTime? MustersClaimedDay { get; set; }
    /// <summary>The castle levels of the capital milestones the member has claimed (once each).</summary>
    public HashSet<int> ClaimedCapitalMilestones { get; } = new();
    /// <summary>Merit shop purchases by item in the week that starts on <see cref="MeritShopWeek"/>.</summary>
    public Dictionary<string, int> MeritShopBoughtThisWeek { get; } = new();
    public DateTime MeritShopWeek { get; set; }
}

public sealed partial class AllianceCapital
{
    /// <summary>The heroes members have posted on the capital's walls, by layer and slot.</summary>
    public Dictionary<(WallLayer Layer, int Slot), (int PlayerId, string HeroId)> WallPosts { get; } = new();
    /// <summary>The watch towers on the capital's walls (WallLayer is the layer's value plus one, as the client sends it).</summary>
    public List<CityWallTowerDto> Towers { get; } = new();
}

public sealed partial class Alliance
{
    /// <summary>The skin the capital shows (CapitalDto.ActiveSkinId).</summary>
    public string CapitalSkinId { get; set; } = DefaultSkinId;
    public const string DefaultSkinId = "default";
}

/// <summary>
/// The capital overview's relocation (the client's placement check, PlacementValidator, and the
/// CapitalRules cooldown), hero wall posts (CapitalRules.MaxCapitalWallPosts a layer) and watch
/// towers (WatchTowerConfig slots, costs and build times, finished on the server's clock). The
/// capital's rewards hub: the Shrine of Valor's daily EXP and the Hall of Musters' daily writs
/// (CapitalRules by building level), the castle milestones, the merit shop and the city and capital
/// skins of the rewards catalogue (CapitalDefinitionLoader.GetRewardsConfig).
/// </summary>
public static partial class CapitalRoutes
{
    /// <summary>Lifetime merit a member needs to claim a castle milestone.</summary>
    private const long MilestoneLifetimeMeritRequired = 1000;

    public static WebApplication MapCapitalRewardsRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/capital/rewards/hub", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var leaderboard = PrestigeLeaderboard(store);
            var hub = alliance!.Read(a => a.Capital is { } c ? RewardsHub(a, c, me!, player, leaderboard) : null);
            return hub == null ? NoCapital() : Results.Ok(hub);
        });

        routes.MapPost("/api/capital/rewards/claim-shrine", async (ClaimShrineOfValorRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var hero = player.Read(p => p.Heroes.OwnedHeroes
                .Where(h => string.IsNullOrEmpty(req.TargetHeroDefId) || h.Id.Equals(req.TargetHeroDefId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(h => h.Level).ThenByDescending(h => h.Stars).FirstOrDefault());
            if (hero == null)
                return Results.Json(new ClaimShrineOfValorResponse(false, "NO_HERO", "You have no Starwarden to receive the Shrine's EXP.", 0, null), statusCode: 400);
            var (exp, deny) = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return (0, "Your alliance has no capital.");
                var (amount, canClaim, status) = Shrine(a, c, me!, player);
                if (!canClaim) return (0, status);
                player.ShrineClaimedDay = DateTime.UtcNow.Date;
                return (amount, (string?)null);
            });
            if (deny != null) return Results.Json(new ClaimShrineOfValorResponse(false, "CANNOT_CLAIM", deny, 0, null), statusCode: 400);
            string name = player.Read(p =>
            {
                HeroRoutes.GainExp(p, hero.Id, exp);
                return HeroDefinitionLoader.GetHero(hero.Id)?.DisplayName ?? hero.Id;
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new ClaimShrineOfValorResponse(true, "", $"⛩️ {name} received {exp:N0} Shrine EXP.", exp, hero.Id));
        });

        routes.MapPost("/api/capital/rewards/claim-musters", async (ClaimHallOfMustersRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var (writs, deny) = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return (0, "Your alliance has no capital.");
                var (amount, canClaim, status) = Musters(c, player);
                if (!canClaim) return (0, status);
                player.MustersClaimedDay = DateTime.UtcNow.Date;
                return (amount, (string?)null);
            });
            if (deny != null) return Results.Json(new ClaimHallOfMustersResponse(false, "CANNOT_CLAIM", deny, 0), statusCode: 400);
            player.Update(p => AddItem(p, "muster_writ", writs));
            await hub.PushStateAsync(player);
            return Results.Ok(new ClaimHallOfMustersResponse(true, "", $"📯 {writs}x Muster Writ claimed.", writs));
        });

        routes.MapPost("/api/capital/milestones/claim", async (ClaimCapitalMilestoneRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var (milestone, deny) = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return (null, "Your alliance has no capital.");
                var state = Milestones(c, player).FirstOrDefault(m => m.Definition.CastleLevel == req.MilestoneCastleLevel);
                if (state == null) return (null, $"There is no milestone at Capital Castle Lv.{req.MilestoneCastleLevel}.");
                if (!state.EligibleToClaim) return (null, state.StatusText);
                player.ClaimedCapitalMilestones.Add(req.MilestoneCastleLevel);
                return (state.Definition, (string?)null);
            });
            if (deny != null)
                return Results.Json(new ClaimCapitalMilestoneResponse(false, "CANNOT_CLAIM", deny, req.MilestoneCastleLevel), statusCode: 400);
            Grant(player, milestone!.RewardFood, milestone.RewardWood, milestone.RewardStone, milestone.RewardIron, 0);
            player.Update(p =>
            {
                AddItem(p, "aether", milestone.RewardAether);
                AddItem(p, "muster_writ", milestone.RewardMusterWrits);
                if (!string.IsNullOrEmpty(milestone.RewardHeroDefId))
                    HeroRoutes.Add(p.Heroes.ShardCounts, milestone.RewardHeroDefId, milestone.RewardHeroShards);
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new ClaimCapitalMilestoneResponse(true, "", $"🏰 {milestone!.DisplayName} claimed.", milestone.CastleLevel));
        });

        routes.MapPost("/api/capital/merit-shop/buy", async (BuyMeritShopItemRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            int quantity = Math.Max(1, req.Quantity);
            var (item, remaining, deny) = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return (null, 0L, "Your alliance has no capital.");
                var state = MeritShop(c, player).FirstOrDefault(s => s.Definition.Id == req.ShopItemId);
                if (state == null) return (null, 0L, "That item is not in the Merit Shop.");
                if (!state.IsUnlocked) return (null, 0L, state.LockedReason);
                if (state.RemainingThisWeek < quantity) return (null, 0L, $"Only {state.RemainingThisWeek} left this week.");
                long cost = state.Definition.MeritCost * quantity, spendable = c.SpendableMerit.GetValueOrDefault(player.Id);
                if (spendable < cost) return (null, 0L, $"Needs {cost:N0} Spendable Merit; you have {spendable:N0}.");
                c.SpendableMerit[player.Id] = spendable - cost;
                player.MeritShopBoughtThisWeek[state.Definition.Id] = state.PurchasedThisWeek + quantity;
                return (state.Definition, spendable - cost, (string?)null);
            });
            if (deny != null) return Results.Json(new BuyMeritShopItemResponse(false, "CANNOT_BUY", deny, 0, null, 0), statusCode: 400);
            bool shards = !string.IsNullOrEmpty(item!.HeroDefId);
            int granted = (shards ? item.ShardCount : item.ItemQuantity) * quantity;
            player.Update(p =>
            {
                if (shards) HeroRoutes.Add(p.Heroes.ShardCounts, item.HeroDefId, granted);
                else AddItem(p, item.ItemId, granted);
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new BuyMeritShopItemResponse(true, "", $"🛒 Bought {quantity}x {item.DisplayName}.", remaining,
                shards ? item.HeroDefId : item.ItemId, granted));
        });

        routes.MapPost("/api/capital/skins/select", async (SelectCapitalSkinRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var (skin, capital, deny) = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return (null, null, "Your alliance has no capital.");
                var state = Skins(a, c, player).FirstOrDefault(s => s.Definition.SkinId == req.SkinId);
                if (state == null) return (null, null, "There is no such skin.");
                if (!state.IsUnlocked) return (null, null, state.LockedReason);
                if (!req.ApplyToCapital) return (state.Definition, null, (string?)null);
                if (!AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.StartCapitalProject))
                    return (null, null, "Only the King, Marshals and the Castellan may set the capital's skin.");
                a.CapitalSkinId = state.Definition.SkinId;
                return (state.Definition, Dto(store, a), (string?)null);
            });
            if (deny != null)
                return Results.Json(new SelectCapitalSkinResponse(false, "CANNOT_SELECT", deny, req.SkinId, req.ApplyToCapital), statusCode: 400);
            if (capital != null) await PushCapitalAsync(hub, alliance, capital);
            else
            {
                player.Update(p => p.CityNode.SelectedCitySkin = skin!.SkinId);
                await hub.PushStateAsync(player);
            }
            return Results.Ok(new SelectCapitalSkinResponse(true, "",
                $"🎨 {skin!.DisplayName} applied to {(req.ApplyToCapital ? "the Alliance Capital" : "your City")}.", skin.SkinId, req.ApplyToCapital));
        });

        routes.MapPost("/api/capital/move", async (MoveCapitalRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var territory = WorldMapGenerator.GetTerritoryAt(req.TargetWorldX, req.TargetWorldY);
            var capital = alliance!.Read(a => a.Capital);
            if (capital == null) return NoCapital();
            var failed = CapitalPlacement(store, alliance, me!)(req.TargetWorldX, req.TargetWorldY).FailedReasons.ToList();
            if (capital.NextMoveUtc > DateTime.UtcNow)
                failed.Insert(0, $"The Alliance Capital can move again at {capital.NextMoveUtc:yyyy-MM-dd HH:mm} UTC.");
            if (failed.Count > 0)
                return Results.Json(new MoveCapitalResponse(false, "REQUIREMENTS_NOT_MET", failed[0], null, failed), statusCode: 400);
            var moved = alliance.Read(a =>
            {
                var c = a.Capital!;
                a.Funds -= CapitalRules.MoveCapitalAllianceFundsCost;
                (c.ZoneId, c.ZoneName, c.WorldX, c.WorldY) = (territory!.Id, territory.Name, req.TargetWorldX, req.TargetWorldY);
                c.NextMoveUtc = DateTime.UtcNow.AddDays(CapitalRules.MoveCapitalCooldownDays);
                a.Log("Capital", "capital.moved", player, null, $"{player.Username} moved the Alliance Capital to ({req.TargetWorldX}, {req.TargetWorldY}).");
                return Dto(store, a);
            });
            await PushCapitalAsync(hub, alliance, moved);
            return Results.Ok(new MoveCapitalResponse(true, "", $"🚚 The Alliance Capital moved to {territory!.Name} at ({req.TargetWorldX}, {req.TargetWorldY}).", moved));
        });

        routes.MapPost("/api/capital/walls/posts/set", async (SetCapitalWallPostRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var hero = player.Read(p => p.Heroes.OwnedHeroes.FirstOrDefault(h => h.Id.Equals(req.HeroDefId, StringComparison.OrdinalIgnoreCase)));
            string? deny = hero == null ? "You do not own this Starwarden."
                : hero.AssignmentState == HeroAssignmentState.Marching ? "The Starwarden is marching."
                : req.SlotIndex < 0 || req.SlotIndex >= CapitalRules.MaxCapitalWallPosts ? $"Each wall has {CapitalRules.MaxCapitalWallPosts} post slots."
                : null;
            var capital = deny != null ? null : alliance!.Read(a =>
            {
                if (a.Capital is not { } c) { deny = "Your alliance has no capital."; return null; }
                if (c.WallPosts.TryGetValue((req.Layer, req.SlotIndex), out var taken) && taken.PlayerId != player.Id)
                    { deny = "Another member's Starwarden holds this post."; return null; }
                if (c.WallPosts.Any(post => post.Value.PlayerId == player.Id && post.Value.HeroId == hero!.Id && post.Key != (req.Layer, req.SlotIndex)))
                    { deny = "This Starwarden already holds another Capital wall post."; return null; }
                c.WallPosts[(req.Layer, req.SlotIndex)] = (player.Id, hero!.Id);
                return Dto(store, a);
            });
            if (deny != null) return Results.Json(new CapitalWallPostOpResponse(false, "CANNOT_POST", deny, null!), statusCode: 400);
            await PushCapitalAsync(hub, alliance!, capital!);
            return Results.Ok(new CapitalWallPostOpResponse(true, "", $"🛡️ {HeroDefinitionLoader.GetHeroDisplayName(hero!.Id)} posted on the {req.Layer} Wall.", capital!));
        });

        routes.MapPost("/api/capital/walls/posts/remove", async (RemoveCapitalWallPostRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            bool leader = AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.FoundCapital, null, me.PermissionFlags);
            string? deny = null;
            var capital = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) { deny = "Your alliance has no capital."; return null; }
                if (!c.WallPosts.TryGetValue((req.Layer, req.SlotIndex), out var post)) { deny = "No Starwarden holds this post."; return null; }
                if (post.PlayerId != player.Id && !leader) { deny = "Only the Starwarden's owner or the King or a Marshal can unpost."; return null; }
                c.WallPosts.Remove((req.Layer, req.SlotIndex));
                return Dto(store, a);
            });
            if (deny != null) return Results.Json(new CapitalWallPostOpResponse(false, "CANNOT_UNPOST", deny, null!), statusCode: 400);
            await PushCapitalAsync(hub, alliance, capital!);
            return Results.Ok(new CapitalWallPostOpResponse(true, "", $"The {req.Layer} Wall's post #{req.SlotIndex + 1} is free.", capital!));
        });

        routes.MapPost("/api/capital/walls/upgrade-tower", async (BuildOrUpgradeCapitalTowerRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            string? message = null;
            var capital = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) { message = "Your alliance has no capital."; return null; }
                int slots = WatchTowerConfig.GetSlotsForWallLevel(CapitalWallLevel(c));
                if (req.Layer < 1 || req.Layer > Enum.GetValues<WallLayer>().Length || req.Slot < 0 || req.Slot >= slots)
                    { message = $"Each Capital wall has {slots} tower slot(s)."; return null; }
                SettleTowers(c);
                var tower = c.Towers.FirstOrDefault(t => t.WallLayer == req.Layer && t.Slot == req.Slot);
                if (tower?.IsUpgrading == true) { message = "This tower is already being built."; return null; }
                int level = tower?.Level ?? 0;
                if (level >= WatchTowerConfig.MaxTowerLevel) { message = $"This tower is already at maximum level ({WatchTowerConfig.MaxTowerLevel})."; return null; }
                var cost = WatchTowerConfig.GetUpgradeCost(level);
                var (paid, refusal) = player.Read(p =>
                {
                    p.Settle();
                    return CityRoutes.PayWalls(p.State, cost.Wood, cost.Stone, cost.Iron, cost.Diamonds, $"tower Lv. {level + 1}");
                });
                if (!paid) { message = refusal; return null; }
                if (tower == null) c.Towers.Add(tower = new CityWallTowerDto { CityId = c.Id, WallLayer = req.Layer, Slot = req.Slot });
                tower.UpgradeEndUtc = DateTime.UtcNow.AddSeconds(cost.DurationSeconds);
                message = $"🗼 Capital watch tower Lv.{level + 1} under construction ({cost.DurationSeconds}s).";
                return Dto(store, a);
            });
            if (capital == null) return Results.Json(new GenericResponse { Success = false, Message = message! }, statusCode: 400);
            await PushCapitalAsync(hub, alliance, capital);
            await hub.PushStateAsync(player);
            return Results.Ok(new GenericResponse { Success = true, Message = message! });
        });

        return app;
    }

    private static int CapitalWallLevel(AllianceCapital c) => Math.Max(1, c.LevelOf(CapitalBuildingId.CapitalWalls));

    /// <summary>Towers whose build time ended on the server's clock gain their level.</summary>
    private static void SettleTowers(AllianceCapital c)
    {
        foreach (var tower in c.Towers.Where(t => t.UpgradeEndUtc <= DateTime.UtcNow))
        {
            tower.Level++;
            tower.UpgradeEndUtc = null;
        }
    }

    /// <summary>A wall layer of the capital with its posted heroes and its towers. Called under the alliance's lock.</summary>
    private static CapitalWallLayerDto WithPostsAndTowers(PlayerStore store, AllianceCapital c, CapitalWallLayerDto layer)
    {
        SettleTowers(c);
        var posts = c.WallPosts.Where(p => p.Key.Layer == layer.Layer).OrderBy(p => p.Key.Slot).Select(p =>
        {
            var owner = store.FindPlayer(p.Value.PlayerId);
            var hero = owner?.Read(o => o.Heroes.OwnedHeroes.FirstOrDefault(h => h.Id == p.Value.HeroId));
            return new CapitalWallPostDto(p.Key.Slot, p.Value.PlayerId, owner?.Username ?? string.Empty, p.Value.HeroId,
                HeroDefinitionLoader.GetHeroDisplayName(p.Value.HeroId), hero?.Level ?? 1, hero?.Stars ?? 0);
        }).ToList();
        var towers = c.Towers.Where(t => t.WallLayer == (int)layer.Layer + 1).OrderBy(t => t.Slot).ToList();
        return layer with { MaxPostSlots = CapitalRules.MaxCapitalWallPosts, Posts = posts, Towers = towers, TotalTowerCapacity = towers.Sum(t => t.Capacity) };
    }

    /// <summary>
    /// The placement check the client's ghost makes (PlacementValidator) for the alliance's capital,
    /// founding or, once it stands, relocating it: the alliance's standing, and the world's nodes,
    /// the players' cities and the other alliances' capitals as obstacles. With
    /// <paramref name="siteOnly"/> the standing (rank, level, zone count, funds) passes and only the
    /// site decides, as Auto-Find looks for one.
    /// </summary>
    private static Func<int, int, PlacementValidationResult> CapitalPlacement(PlayerStore store, Alliance alliance, AllianceMembership me, bool siteOnly = false)
    {
        var obstacles = store.WildNodes.Select(n => new PlacementObstacle(n.Id, (int)n.NodeType, n.WorldX, n.WorldY, Name: n.Name))
            .Concat(store.Players.Select(p => p.Read(q => q.CityNode))
                .Select(n => new PlacementObstacle(n.Id, (int)n.NodeType, n.WorldX, n.WorldY, IsPlayerCity: true, Name: n.Name)))
            .Concat(store.Alliances.Values.Where(a => a.Id != alliance.Id).Select(a => a.Read(x => x.Capital)).OfType<AllianceCapital>()
                .Select(c => new PlacementObstacle(c.NodeId, 0, c.WorldX, c.WorldY, IsCapital: true)))
            .ToList();
        var (level, funds, zones, capital) = alliance.Read(a => (a.Level, a.Funds, HeldZones(store, a), a.Capital));
        var rank = me.Rank;
        if (siteOnly)
        {
            (rank, level, funds) = (AllianceRank.King, CapitalRules.RequiredAllianceLevel, long.MaxValue);
            // Zone ids below 1 belong to no site: they only make up the zone count.
            for (int pad = 0; zones.Count < CapitalRules.RequiredOwnedTerritoryZones; pad--) zones.Add(pad);
        }
        return (x, y) => PlacementValidator.Validate(new PlacementValidationContext(PlacementTargetType.AllianceCapital, x, y, alliance.Id,
            (int)rank, level, funds, zones, new HashSet<int>(), false, capital != null, capital != null, obstacles, capital?.NodeId));
    }

    /// <summary>
    /// Once the capital stands, a site preview (the relocation card's Auto-Find) is the relocation's
    /// check: the move's cost and the placement check for relocating.
    /// </summary>
    private static CapitalPreviewResponse ForRelocation(PlayerStore store, Alliance alliance, AllianceMembership me, CapitalPreviewResponse preview)
    {
        if (alliance.Read(a => a.Capital) == null) return preview;
        var result = CapitalPlacement(store, alliance, me)(preview.WorldX, preview.WorldY);
        return preview with { CanFound = result.IsValid, DenyReason = result.PrimaryFailureReason, CostAllianceFunds = CapitalRules.MoveCapitalAllianceFundsCost,
            FailedReasons = result.IsValid ? null : result.FailedReasons.ToList() };
    }

    /// <summary>The member's rewards hub, computed now. Called under the alliance's lock.</summary>
    private static CapitalRewardsHubDto RewardsHub(Alliance a, AllianceCapital c, AllianceMembership me, Player player,
        List<CapitalPrestigeLeaderboardEntryDto> leaderboard)
    {
        var (shrineExp, canShrine, shrineStatus) = Shrine(a, c, me, player);
        var (writs, canMusters, mustersStatus) = Musters(c, player);
        int waystone = c.LevelOf(CapitalBuildingId.WaystoneArray);
        var weekStart = PlayRoutes.PeriodStart("weekly", DateTime.UtcNow);
        long weeklyMerit = c.Ledger.Where(e => e.PlayerId == player.Id && e.ContributedUtc >= weekStart).Sum(e => e.MeritEarned);
        int tradingPost = c.LevelOf(CapitalBuildingId.TradingPost);
        return new CapitalRewardsHubDto(a.Id, c.CastleLevel, c.SpendableMerit.GetValueOrDefault(player.Id), weeklyMerit,
            c.LevelOf(CapitalBuildingId.ShrineOfValor), shrineExp, canShrine, shrineStatus,
            c.LevelOf(CapitalBuildingId.HallOfMusters), writs, CapitalRules.GetHallOfMustersStarfallGemDiscountPercent(c.LevelOf(CapitalBuildingId.HallOfMusters)),
            canMusters, mustersStatus,
            waystone, CapitalRules.GetWaystoneArrayRelocateDiscountPercent(waystone), CapitalRules.HasWaystoneWeeklyFreeMove(waystone),
            c.LevelOf(CapitalBuildingId.ArchiveOfStars), c.LevelOf(CapitalBuildingId.LanternSpire), c.LevelOf(CapitalBuildingId.Watchtower),
            c.LevelOf(CapitalBuildingId.Embassy), tradingPost,
            tradingPost > 0 ? $"-{CapitalRules.GetTradingPostDepositFeeReductionPercent(tradingPost):0.#}% deposit fee" : "Not built",
            MeritShop(c, player), Milestones(c, player), leaderboard, Skins(a, c, player));
    }

    /// <summary>
    /// The Shrine of Valor's EXP for today: CapitalRules.GetShrineOfValorDailyExp at the shrine's
    /// level, times the multiplier of the member's daily tribute tier.
    /// </summary>
    private static (int Exp, bool CanClaim, string Status) Shrine(Alliance a, AllianceCapital c, AllianceMembership me, Player player)
    {
        int level = c.LevelOf(CapitalBuildingId.ShrineOfValor);
        var config = CapitalDefinitionLoader.GetRewardsConfig().ShrineOfValor;
        double multiplier = Tribute(a, c, me).MyTributeTier switch
        {
            1 => config.Tier1Multiplier,
            2 => config.Tier2Multiplier,
            3 => config.Tier3Multiplier,
            _ => config.UnrankedMultiplier,
        };
        int exp = (int)Math.Round(CapitalRules.GetShrineOfValorDailyExp(level) * multiplier);
        if (level <= 0) return (0, false, "Build the Shrine of Valor");
        if (player.ShrineClaimedDay == DateTime.UtcNow.Date) return (exp, false, "Claimed today");
        return (exp, true, "Ready");
    }

    /// <summary>The Hall of Musters' writs for today (CapitalRules.GetHallOfMustersDailyWrits).</summary>
    private static (int Writs, bool CanClaim, string Status) Musters(AllianceCapital c, Player player)
    {
        int level = c.LevelOf(CapitalBuildingId.HallOfMusters);
        int writs = CapitalRules.GetHallOfMustersDailyWrits(level);
        if (level <= 0) return (0, false, "Build the Hall of Musters");
        if (player.MustersClaimedDay == DateTime.UtcNow.Date) return (writs, false, "Claimed today");
        return (writs, true, "Ready");
    }

    private static List<CapitalMilestoneStateDto> Milestones(AllianceCapital c, Player player)
    {
        long lifetime = c.LifetimeMerit.GetValueOrDefault(player.Id);
        return (CapitalDefinitionLoader.GetRewardsConfig().Milestones ?? new()).OrderBy(m => m.CastleLevel).Select(m =>
        {
            bool reached = c.CastleLevel >= m.CastleLevel, claimed = player.ClaimedCapitalMilestones.Contains(m.CastleLevel);
            bool eligible = reached && !claimed && lifetime >= MilestoneLifetimeMeritRequired;
            string status = claimed ? "Claimed"
                : !reached ? $"Reach Capital Castle Lv.{m.CastleLevel}"
                : !eligible ? $"Requires {MilestoneLifetimeMeritRequired:N0} Lifetime Merit ({lifetime:N0})"
                : "Ready to claim";
            return new CapitalMilestoneStateDto(m, reached, eligible, claimed, status);
        }).ToList();
    }

    private static List<MeritShopItemStateDto> MeritShop(AllianceCapital c, Player player)
    {
        var weekStart = PlayRoutes.PeriodStart("weekly", DateTime.UtcNow);
        if (player.MeritShopWeek != weekStart)
        {
            player.MeritShopWeek = weekStart;
            player.MeritShopBoughtThisWeek.Clear();
        }
        return (CapitalDefinitionLoader.GetRewardsConfig().MeritShop ?? new()).Select(item =>
        {
            int bought = player.MeritShopBoughtThisWeek.GetValueOrDefault(item.Id);
            bool unlocked = c.CastleLevel >= item.RequiredCastleLevel;
            return new MeritShopItemStateDto(item, bought, Math.Max(0, item.WeeklyLimit - bought), unlocked,
                unlocked ? null : $"Requires Capital Castle Lv.{item.RequiredCastleLevel}");
        }).ToList();
    }

    /// <summary>A skin is unlocked once the capital's castle reaches the milestone that names it; the default one always is.</summary>
    private static List<CapitalSkinStateDto> Skins(Alliance a, AllianceCapital c, Player player)
    {
        var config = CapitalDefinitionLoader.GetRewardsConfig();
        string citySkin = player.Read(p => p.CityNode.SelectedCitySkin);
        return (config.Skins ?? new()).Select(skin =>
        {
            int? level = (config.Milestones ?? new()).FirstOrDefault(m => m.UnlockedSkinId == skin.SkinId)?.CastleLevel;
            bool unlocked = skin.SkinId == Alliance.DefaultSkinId || c.CastleLevel >= level;
            return new CapitalSkinStateDto(skin, unlocked, a.CapitalSkinId == skin.SkinId, citySkin == skin.SkinId,
                unlocked ? null : $"Reach Capital Castle Lv.{level}");
        }).ToList();
    }

    /// <summary>Every capital ranked by its prestige (CapitalRules.CalculateCapitalPrestige, as CapitalDto carries it).</summary>
    private static List<CapitalPrestigeLeaderboardEntryDto> PrestigeLeaderboard(PlayerStore store) =>
        store.Alliances.Values.Select(a => a.Read(x => x.Capital == null ? null : Dto(store, x))).Where(d => d != null)
            .OrderByDescending(d => d!.Prestige).ThenBy(d => d!.AllianceId)
            .Select((d, i) => new CapitalPrestigeLeaderboardEntryDto(i + 1, d!.AllianceId, d.AllianceTag, d.AllianceName, d.CastleLevel,
                d.VisualTier, d.Prestige, d.Prestige, d.ActiveCrown))
            .ToList();

    private static void AddItem(Player p, string itemId, int amount)
    {
        if (amount > 0) HeroRoutes.Add(p.Heroes.ItemCounts, itemId, amount);
    }
}
