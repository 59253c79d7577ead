// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.DarkRealm;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    private long _nextIncursionId;

    /// <summary>The smoothed threat (ThreatRules' EMA, null before the first reading) and the one before it.</summary>
    public double? ThreatEma { get; set; }
    public double PreviousThreat { get; set; }
    public DateTime ThreatUpdatedUtc { get; set; }
    public ThreatTier ActiveTier { get; set; }
    public ThreatTier? PendingTier { get; set; }
    public DateTime? PendingTierUtc { get; set; }
    public DateTime? BelowTierSinceUtc { get; set; }
    public string TierReason { get; set; } = string.Empty;
    public List<ThreatHistoryPointDto> ThreatHistory { get; } = new();
    /// <summary>Incursions against the members, newest last; resolved ones stay for the record.</summary>
    public List<DarkIncursionDto> Incursions { get; } = new();

    public long NextIncursionId() => ++_nextIncursionId;

    /// <summary>One settlement at a time: two reads at once would each send a host at the same member or resolve the same arrival.</summary>
    public SemaphoreSlim SettleGate { get; } = new(1, 1);
}

public sealed partial class Player
{
    /// <summary>When the account was made (incursions spare new accounts, ProtectionFloorRules).</summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public long Dawnmarks { get; set; }
    public DateTime? VoidWardShieldEndsUtc { get; set; }
    public DateTime IncursionDay { get; set; }
    public int IncursionsToday { get; set; }
    public int RewardWinsToday { get; set; }
    /// <summary>Dawn Exchange purchases by ISO week and exchange entry.</summary>
    public Dictionary<(string WeekKey, string EntryId), int> DawnExchangePurchases { get; } = new();
}

/// <summary>
/// The Dark Realm's attention on an alliance: threat from ThreatRules over the alliances the
/// server holds, incursions against eligible members (ProtectionFloorRules, with DefenseWeekRules'
/// settings for the week), interception, and each player's Void Ward shield and daily caps.
/// </summary>
public static class DarkRealmRoutes
{
    /// <summary>The threat is re-smoothed (one EMA step) once per hour of the server's clock.</summary>
    public static readonly TimeSpan ThreatStep = TimeSpan.FromHours(1);
    public const int MaxHistory = 48;

    public static WebApplication MapDarkRealmRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/darkrealm/threat", async (int? historyLimit, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var alliance = store.AllianceOf(ctx.SessionPlayer().Id);
            if (alliance == null) return Results.NotFound();
            await SettleAsync(store, hub, alliance);
            return Results.Ok(Threat(store, alliance, historyLimit ?? 24));
        });

        routes.MapGet("/api/darkrealm/incursions", async (HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var alliance = store.AllianceOf(ctx.SessionPlayer().Id);
            if (alliance == null) return Results.Ok(new { incursions = new List<DarkIncursionDto>() });
            await SettleAsync(store, hub, alliance);
            return Results.Ok(new { incursions = alliance.Read(a => a.Incursions.Where(Open).Select(i => Countdown(i, DateTime.UtcNow)).ToList()) });
        });

        routes.MapGet("/api/darkrealm/void-shield", (HttpContext ctx) => Results.Ok(ShieldStatus(ctx.SessionPlayer(), DateTime.UtcNow)));

        routes.MapPost("/api/darkrealm/incursions/intercept", async (InterceptIncursionRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var alliance = store.AllianceOf(player.Id);
            if (alliance == null) return Intercept(false, "NOT_IN_ALLIANCE", "You are not in an alliance.");
            await SettleAsync(store, hub, alliance);
            var incursion = alliance.Read(a => a.Incursions.FirstOrDefault(i => i.IncursionId == req.IncursionId));
            if (incursion == null || !Open(incursion)) return Intercept(false, "NOT_FOUND", "That incursion is no longer on its way.");
            // Troops named in the request must be at home; none named sends the city's garrison.
            int sent = player.Read(p =>
            {
                var asked = req.Troops ?? new Dictionary<TroopType, int>();
                if (asked.Count == 0) return p.State.TroopCounts.Values.Sum();
                return asked.All(t => t.Value >= 0 && p.State.TroopCounts.GetValueOrDefault((int)t.Key) >= t.Value) ? asked.Values.Sum() : -1;
            });
            if (sent < 0) return Intercept(false, "NOT_ENOUGH_TROOPS", "You do not have those troops at home.");
            if (sent == 0) return Intercept(false, "NO_TROOPS", "You have no troops to send against the host.");
            var done = alliance.Read(a =>
            {
                int index = a.Incursions.FindIndex(i => i.IncursionId == req.IncursionId);
                return a.Incursions[index] = a.Incursions[index] with
                {
                    State = IncursionState.Intercepted, StateDisplayName = "Intercepted", CanIntercept = false, CanReinforce = false,
                };
            });
            player.Update(p => p.Dawnmarks += ProtectionFloorRules.InterceptionBonusDawnmarks);
            await PushIncursionAsync(hub, alliance, done, $"⚔️ {player.Username} intercepted the host bound for {done.TargetDisplayName}.");
            return Results.Ok(new InterceptIncursionResponse(true, "", $"Intercepted the host bound for {done.TargetDisplayName} (+{ProtectionFloorRules.InterceptionBonusDawnmarks} Dawnmarks).",
                0, done, ProtectionFloorRules.InterceptionBonusDawnmarks));
        });

        routes.MapGet("/api/darkrealm/exchange", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(DawnExchange)));

        routes.MapPost("/api/darkrealm/exchange/buy", (BuyDawnExchangeItemRequest req, HttpContext ctx) =>
        {
            var player = ctx.SessionPlayer();
            var entry = DawnExchangeOffer.FirstOrDefault(d => d.Id == req.ExchangeItemId);
            int quantity = Math.Max(1, req.Quantity);
            string refusal = "", code = "";
            player.Update(p =>
            {
                var key = (DefenseWeekRules.GetIsoWeekKey(DateTime.UtcNow), req.ExchangeItemId);
                int bought = p.DawnExchangePurchases.GetValueOrDefault(key);
                if (entry == null) (code, refusal) = ("NOT_FOUND", $"'{req.ExchangeItemId}' is not offered in the Dawn Exchange.");
                else if (bought + quantity > entry.WeeklyLimit) (code, refusal) = ("WEEKLY_LIMIT", $"Weekly personal limit reached ({bought}/{entry.WeeklyLimit}).");
                else if (p.Dawnmarks < (long)entry.DawnmarkCost * quantity) (code, refusal) = ("INSUFFICIENT_DAWNMARKS", $"Insufficient Dawnmarks (need {entry.DawnmarkCost * quantity:N0}, have {p.Dawnmarks:N0}).");
                else
                {
                    p.Dawnmarks -= (long)entry.DawnmarkCost * quantity;
                    p.DawnExchangePurchases[key] = bought + quantity;
                    HeroRoutes.Add(p.Heroes.ItemCounts, entry.ItemId, entry.Quantity * quantity);
                }
            });
            var exchange = player.Read(DawnExchange);
            return refusal.Length > 0
                ? Results.Json(new BuyDawnExchangeItemResponse(false, code, refusal, exchange.PlayerDawnmarks, "", 0, exchange), statusCode: StatusCodes.Status400BadRequest)
                : Results.Ok(new BuyDawnExchangeItemResponse(true, "", $"Exchanged {entry!.DawnmarkCost * quantity:N0} Dawnmarks for {quantity}x {entry.DisplayName}.",
                    exchange.PlayerDawnmarks, entry.ItemId, entry.Quantity * quantity, exchange));
        });

        return app;
    }

    /// <summary>
    /// The Dawn Exchange's offer. The project defines an entry's shape (DawnExchangeItemDefinition)
    /// but names no entry, so the stand-in offers these, each granting an item the roster counts.
    /// </summary>
    private static readonly DawnExchangeItemDefinition[] DawnExchangeOffer =
    {
        new("dawn_muster_writ", "Muster Writ", "Recruit a Starwarden from the Muster Banner.", 100, 3, "muster_writ", 1),
        new("dawn_ration_pack", "Ration Pack", "Restores +30 Stamina when used.", 50, 5, "ration_pack", 1),
    };

    /// <summary>The exchange as the player sees it this ISO week: each entry with the week's purchases and what still allows a buy.</summary>
    private static GetDawnExchangeResponse DawnExchange(Player p)
    {
        string week = DefenseWeekRules.GetIsoWeekKey(DateTime.UtcNow);
        return new GetDawnExchangeResponse((int)p.Dawnmarks, DawnExchangeOffer.Select(d =>
        {
            int bought = p.DawnExchangePurchases.GetValueOrDefault((week, d.Id)), remaining = Math.Max(0, d.WeeklyLimit - bought);
            string deny = remaining == 0 ? "Weekly personal limit reached." : p.Dawnmarks < d.DawnmarkCost ? "Insufficient Dawnmarks." : "";
            return new DawnExchangeItemStateDto(d, bought, remaining, deny.Length == 0, deny);
        }).ToList(), week);
    }

    private static IResult Intercept(bool success, string code, string message) =>
        Results.Json(new InterceptIncursionResponse(success, code, message, 0, null), statusCode: success ? 200 : 400);

    private static bool Open(DarkIncursionDto i) => i.State is IncursionState.Planned or IncursionState.Marching;

    private static DarkIncursionDto Countdown(DarkIncursionDto i, DateTime now) =>
        i with { SecondsUntilArrival = Math.Max(0, (int)(i.ArrivesUtc - now).TotalSeconds) };

    public static IncursionSettingsConfig Settings(DateTime now) =>
        DefenseWeekRules.GetEffectiveIncursionSettings(new DarkRealmDefaultsConfig(new IncursionSettingsConfig(), new DefenseWeekConfig()), now);

    private static void RollDay(Player p, DateTime now)
    {
        if (p.IncursionDay == now.Date) return;
        p.IncursionDay = now.Date;
        p.IncursionsToday = 0;
        p.RewardWinsToday = 0;
    }

    public static PlayerVoidShieldStatusDto ShieldStatus(Player player, DateTime now)
    {
        var settings = Settings(now);
        return player.Read(p =>
        {
            RollDay(p, now);
            int castle = AllianceRoutes.CastleLevel(p);
            double age = (now - p.CreatedUtc).TotalDays;
            bool shielded = p.VoidWardShieldEndsUtc > now;
            return new PlayerVoidShieldStatusDto(shielded, shielded ? p.VoidWardShieldEndsUtc : null, p.IncursionsToday,
                settings.MaxDailyIncursionsPerPlayer, p.RewardWinsToday, settings.MaxDailyRewardWinsPerPlayer, 0,
                ProtectionFloorRules.MaxUnprotectedResourceLossPerDay, (int)(ProtectionFloorRules.MinProtectedTroopFraction * 100),
                !ProtectionFloorRules.IsPlayerEligibleForIncursionTarget(castle, age, settings.MinTargetCastleLevel, settings.NewPlayerExemptDays),
                castle, age, ProtectionFloorRules.BattleReportProtectionNotice);
        });
    }

    /// <summary>
    /// Brings the alliance's threat, tier and incursions up to the server's present time: one EMA
    /// step per hour passed, the tier by ThreatRules.AssignTier, incursions that arrived resolved,
    /// and new ones sent at members the tier and the daily caps allow. Changed incursions are pushed.
    /// </summary>
    public static async Task SettleAsync(PlayerStore store, WsHub hub, Alliance alliance)
    {
        await alliance.SettleGate.WaitAsync();
        try { await SettleGatedAsync(store, hub, alliance); }
        finally { alliance.SettleGate.Release(); }
    }

    private static async Task SettleGatedAsync(PlayerStore store, WsHub hub, Alliance alliance)
    {
        var now = DateTime.UtcNow;
        var (raw, effective, rank, _) = Components(store, alliance);
        alliance.Update(a =>
        {
            if (a.ThreatEma is not { } ema)
            {
                a.ThreatEma = effective;
                a.PreviousThreat = effective;
                a.ThreatUpdatedUtc = now;
            }
            else
            {
                for (int step = 0; now - a.ThreatUpdatedUtc >= ThreatStep && step < MaxHistory; step++)
                {
                    a.PreviousThreat = ema;
                    ema = ThreatRules.ComputeEma(ema, effective);
                    a.ThreatUpdatedUtc += ThreatStep;
                }
                if (now - a.ThreatUpdatedUtc >= ThreatStep) a.ThreatUpdatedUtc = now;
                a.ThreatEma = ema;
            }
            var tier = ThreatRules.AssignTier(a.ThreatEma.Value, rank, a.ActiveTier, a.PendingTier, a.PendingTierUtc, a.BelowTierSinceUtc, now);
            a.ActiveTier = tier.ActiveTier;
            a.PendingTier = tier.PendingUpgradeTier;
            a.PendingTierUtc = tier.PendingUpgradeTakesEffectUtc;
            a.BelowTierSinceUtc = tier.BelowCurrentThresholdSinceUtc;
            a.TierReason = tier.ReasonSummary;
            if (a.ThreatHistory.Count == 0 || now - a.ThreatHistory[^1].RecordedUtc >= ThreatStep)
            {
                a.ThreatHistory.Add(new ThreatHistoryPointDto(now, a.ThreatEma.Value, a.ActiveTier));
                if (a.ThreatHistory.Count > MaxHistory) a.ThreatHistory.RemoveAt(0);
            }
        });

        var changed = new List<(DarkIncursionDto Incursion, string Toast)>();
        foreach (var arrived in alliance.Read(a => a.Incursions.Where(i => Open(i) && i.ArrivesUtc <= now).ToList()))
            changed.Add(Resolve(store, alliance, arrived, now));
        var tierNow = alliance.Read(a => a.ActiveTier);
        if (tierNow >= ThreatTier.Stirring)
        {
            var settings = Settings(now);
            int perPlayer = Math.Min(settings.MaxDailyIncursionsPerPlayer, tierNow switch
            {
                ThreatTier.Stirring => settings.StirringDailyIncursions,
                ThreatTier.Hunted => settings.HuntedDailyIncursions,
                _ => settings.GazeDailyIncursions,
            });
            foreach (var member in alliance.Read(a => a.Members.Select(m => store.FindPlayer(m.PlayerId)).OfType<Player>().ToList()))
            {
                if (alliance.Read(a => a.Incursions.Any(i => Open(i) && i.TargetPlayerId == member.Id))) continue;
                var shield = ShieldStatus(member, now);
                if (shield.IsExemptByNewPlayerProtection || shield.HasVoidWardShield || shield.IncursionsReceivedToday >= perPlayer) continue;
                changed.Add(Plan(alliance, member, tierNow, settings, now));
            }
        }
        foreach (var (incursion, toast) in changed) await PushIncursionAsync(hub, alliance, incursion, toast);
    }

    /// <summary>Sends a host at the member's city: its strength from the tier, its march from the settings.</summary>
    private static (DarkIncursionDto, string) Plan(Alliance alliance, Player target, ThreatTier tier, IncursionSettingsConfig settings, DateTime now)
    {
        var (power, node) = target.Read(p =>
        {
            RollDay(p, now);
            p.IncursionsToday++;
            return (AllianceRoutes.Power(p), p.CityNode);
        });
        double factor = ProtectionFloorRules.GetIncursionStrengthFactor(tier, false, settings.StirringStrengthFactor, settings.HuntedStrengthFactor, settings.HeraldStrengthFactor);
        var incursion = alliance.Read(a =>
        {
            var planned = new DarkIncursionDto(a.NextIncursionId(), a.Id, a.Tag, IncursionTargetType.City, "City", node.Id, target.Id,
                target.Username, node.WorldX, node.WorldY, node.WorldX + DarkRealmBorderOffset, node.WorldY, null, false, tier,
                ProtectionFloorRules.CalculateIncursionHostPower(power, factor), IncursionState.Marching, "Marching", now, now,
                now.AddMinutes(settings.MinTravelMinutes), settings.MinTravelMinutes * 60, true, true, ProtectionFloorRules.BattleReportProtectionNotice);
            a.Incursions.Add(planned);
            return planned;
        });
        return (incursion, $"☄️ A Voidspawn host marches on {target.Username}'s city!");
    }

    /// <summary>How far from the target the host sets out.</summary>
    private const int DarkRealmBorderOffset = 40;

    /// <summary>
    /// The host reaches the city: the garrison's power against the host's. A loss raises the Void
    /// Ward shield (ProtectionFloorRules); a win counts toward the day's reward wins.
    /// </summary>
    private static (DarkIncursionDto, string) Resolve(PlayerStore store, Alliance alliance, DarkIncursionDto incursion, DateTime now)
    {
        var target = incursion.TargetPlayerId is { } id ? store.FindPlayer(id) : null;
        bool held = target != null && target.Read(p =>
        {
            RollDay(p, now);
            bool win = AllianceRoutes.Power(p) >= incursion.HostPower;
            if (win) p.RewardWinsToday++;
            else p.VoidWardShieldEndsUtc = now.AddHours(ProtectionFloorRules.VoidWardShieldDurationHours);
            return win;
        });
        var resolved = alliance.Read(a =>
        {
            int index = a.Incursions.FindIndex(i => i.IncursionId == incursion.IncursionId);
            return a.Incursions[index] = a.Incursions[index] with
            {
                State = held ? IncursionState.DefendedWin : IncursionState.DefendedLoss,
                StateDisplayName = held ? "Defended" : "Defeat", SecondsUntilArrival = 0, CanIntercept = false, CanReinforce = false,
            };
        });
        return (resolved, held
            ? $"🛡️ {incursion.TargetDisplayName}'s city repelled the Voidspawn host."
            : $"💜 The Voidspawn host broke through at {incursion.TargetDisplayName}'s city; a {ProtectionFloorRules.VoidWardShieldDurationHours}h Void Ward shield rises.");
    }

    private static async Task PushIncursionAsync(WsHub hub, Alliance alliance, DarkIncursionDto incursion, string toast) =>
        await AllianceRoutes.PushMembersAsync(hub, alliance, "darkrealm.incursion",
            new DarkRealmIncursionPushDto(Countdown(incursion, DateTime.UtcNow), toast));

    /// <summary>
    /// The alliance's raw and effective threat and its power rank among the server's alliances
    /// (ThreatRules' normalized components: power, dominance; no PvP, zone or capital record is kept).
    /// </summary>
    public static (double Raw, double Effective, int Rank, (double P, double M, double Z, double C, double D) Norm) Components(PlayerStore store, Alliance alliance)
    {
        var powers = store.Alliances.Values.ToDictionary(a => a.Id,
            a => a.Read(x => x.Members.Sum(m => store.FindPlayer(m.PlayerId)?.Read(AllianceRoutes.Power) ?? 0L)));
        long own = powers.GetValueOrDefault(alliance.Id);
        int rank = 1 + powers.Count(p => p.Key != alliance.Id && p.Value > own);
        var norm = ThreatRules.NormalizeComponents(own, powers.Values.DefaultIfEmpty(0).Max(), powers.Values.Sum(), 0, 0, 0, 0, 0);
        double raw = ThreatRules.ComputeRawThreat(norm.NormP, norm.NormM, norm.NormZ, norm.NormC, norm.NormD);
        return (raw, ThreatRules.ComputeEffectiveThreat(raw, null, null), rank, norm);
    }

    public static AllianceThreatStatusDto Threat(PlayerStore store, Alliance alliance, int historyLimit)
    {
        var (raw, effective, rank, norm) = Components(store, alliance);
        var now = DateTime.UtcNow;
        return alliance.Read(a =>
        {
            double score = a.ThreatEma ?? effective;
            string trend = score > a.PreviousThreat + 0.05 ? "Rising" : score < a.PreviousThreat - 0.05 ? "Falling" : "Steady";
            var settings = Settings(now);
            string effects = a.ActiveTier switch
            {
                ThreatTier.Unnoticed or ThreatTier.Watched => "The Dark Realm watches; no incursions are sent at your members yet.",
                ThreatTier.Stirring => $"Voidspawn hosts strike members' cities (up to {settings.StirringDailyIncursions} per member per day, {settings.StirringStrengthFactor:P0} of their defense).",
                ThreatTier.Hunted => $"Voidspawn hosts strike members' cities (up to {settings.HuntedDailyIncursions} per member per day, {settings.HuntedStrengthFactor:P0} of their defense).",
                _ => $"Voidspawn hosts and Void Heralds strike members' cities (up to {settings.GazeDailyIncursions} per member per day).",
            };
            return new AllianceThreatStatusDto(a.Id, a.Tag, a.Name, rank, a.ActiveTier, ThreatRules.GetTierDisplayName(a.ActiveTier),
                a.PendingTier, a.PendingTier is { } pending ? ThreatRules.GetTierDisplayName(pending) : null, a.PendingTierUtc,
                a.PendingTierUtc is { } at ? Math.Max(0, (int)(at - now).TotalSeconds) : null, score, a.PreviousThreat, trend,
                new ThreatComponentBreakdownDto(raw, effective, norm.P, norm.M, norm.Z, norm.C, norm.D, 0, 0, 0, 0),
                effects, a.TierReason, a.ActiveTier >= ThreatTier.Stirring, a.ThreatUpdatedUtc,
                a.ThreatHistory.TakeLast(Math.Max(0, historyLimit)).ToList());
        });
    }
}
