// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    /// <summary>The storehouse's reserves by resource name (Food, Wood, Stone, Iron).</summary>
    public Dictionary<string, long> Storehouse { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Food"] = 0, ["Wood"] = 0, ["Stone"] = 0, ["Iron"] = 0,
    };
    /// <summary>Donations, deposits and distributions, oldest first.</summary>
    public List<AllianceTreasuryLedgerDto> Ledger { get; } = new();

    public bool StorehouseUnlocked => AllianceLevelTable.GetLevel(Level).UnlockedFeatures.HasFlag(AllianceFeature.Storehouse);

    public void AddLedger(string entryType, string resourceType, long gross, long fee, Player actor, Player? target, string reason) =>
        Ledger.Add(new AllianceTreasuryLedgerDto(Ledger.Count + 1, Id, entryType, resourceType, gross, fee, gross - fee,
            actor.Id, actor.Username, target?.Id, target?.Username, reason, DateTime.UtcNow));
}

public sealed partial class AllianceMembership
{
    public int DonationsLeft { get; set; } = AllianceTreasuryRoutes.MaxDonations;
    /// <summary>When the next charge started refilling (charges refill one per interval up to the maximum).</summary>
    public DateTime DonationRefillFromUtc { get; set; } = DateTime.UtcNow;
    /// <summary>The day (UTC date) and amount this member handed out from the storehouse, and received from it.</summary>
    public DateTime DistributedDay { get; set; }
    public long DistributedToday { get; set; }
    public DateTime ReceivedDay { get; set; }
    public long ReceivedToday { get; set; }

    /// <summary>Refills the charges that came due by <paramref name="now"/>.</summary>
    public void SettleDonations(DateTime now)
    {
        if (DonationsLeft >= AllianceTreasuryRoutes.MaxDonations)
        {
            DonationRefillFromUtc = now;
            return;
        }
        int due = (int)((now - DonationRefillFromUtc) / AllianceTreasuryRoutes.DonationRefill);
        DonationsLeft = Math.Min(AllianceTreasuryRoutes.MaxDonations, DonationsLeft + due);
        DonationRefillFromUtc = DonationsLeft >= AllianceTreasuryRoutes.MaxDonations ? now : DonationRefillFromUtc + due * AllianceTreasuryRoutes.DonationRefill;
    }

    /// <summary>Takes one donation charge; false when none is left.</summary>
    public bool TakeDonation(DateTime now)
    {
        SettleDonations(now);
        if (DonationsLeft <= 0) return false;
        if (DonationsLeft == AllianceTreasuryRoutes.MaxDonations) DonationRefillFromUtc = now;
        DonationsLeft--;
        return true;
    }
}

/// <summary>
/// The treasury and storehouse: donations of resources or gems (for funds or a tech node), deposits
/// with the upkeep fee, distributions within AlliancePermissions' daily caps, the ledger, and the
/// admin console's alliance grants.
/// </summary>
public static class AllianceTreasuryRoutes
{
    public const int MaxDonations = 10;
    public static readonly TimeSpan DonationRefill = TimeSpan.FromHours(4);
    public const int ResourceBatch = 10_000, ResourceHonor = 100, ResourceXp = 100, ResourceFunds = 1_000;
    public const int GemBatch = 50, GemHonor = 500, GemXp = 500, GemFunds = 5_000;
    public const int UpkeepPercent = 10;
    public const int MinDeposit = 1_000;

    public static readonly string[] StoredResources = { "Food", "Wood", "Stone", "Iron" };

    public static WebApplication MapAllianceTreasuryRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapMemberRead("/api/alliance/treasury", (store, alliance, player) => Treasury(alliance, player));

        routes.MapPost("/api/alliance/donate", async (AllianceDonateRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            bool gems = string.Equals(req.ResourceType, "Gems", StringComparison.OrdinalIgnoreCase);
            if (!gems && !StoredResources.Contains(req.ResourceType, StringComparer.OrdinalIgnoreCase))
                return Refuse("INVALID_RESOURCE", $"Unknown resource '{req.ResourceType}'.");
            bool toTech = string.Equals(req.Target, "tech", StringComparison.OrdinalIgnoreCase);
            var tech = toTech ? AllianceDefinitionLoader.GetTechNode(req.TechNodeId ?? string.Empty) : null;
            if (toTech)
            {
                var techRefusal = alliance!.Read(a => a.TechDonationRefusal(tech));
                if (techRefusal != null) return Refuse("TECH_UNAVAILABLE", techRefusal);
            }
            // A tech donation is the tech tree's smaller batch (10K resources or 20 gems).
            long amount = gems ? (toTech ? AllianceTechRoutes.TechGemBatch : GemBatch) : ResourceBatch;
            string resourceName = gems ? "Gems" : StoredResources.First(r => string.Equals(r, req.ResourceType, StringComparison.OrdinalIgnoreCase));
            var now = DateTime.UtcNow;
            if (!alliance!.Read(a => { a.Member(player.Id)!.SettleDonations(now); return a.Member(player.Id)!.DonationsLeft > 0; }))
                return Refuse("NO_DONATIONS_LEFT", "No donation charges remaining (refills 1 every 4h).");
            if (!Pay(player, resourceName, amount))
                return Refuse("NOT_ENOUGH_RESOURCES", $"Not enough {resourceName} (needs {amount:N0}).");

            string message = alliance.Read(a =>
            {
                var member = a.Member(player.Id)!;
                member.TakeDonation(now);
                if (toTech) return a.DonateToTech(tech!, member, gems, player);
                int honor = gems ? GemHonor : ResourceHonor, xp = gems ? GemXp : ResourceXp, funds = gems ? GemFunds : ResourceFunds;
                member.Contribute(honor);
                a.AddXp(xp);
                a.Funds += funds;
                a.AddLedger("Donation", resourceName, amount, 0, player, null, $"donated {amount:N0} {resourceName} (+{funds:N0} Funds)");
                return $"Donated {amount:N0} {resourceName}: +{honor:N0} Honor, +{xp:N0} Alliance XP, +{funds:N0} Alliance Funds.";
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new AllianceTreasuryOpResponse(true, "", message, Treasury(alliance, player)));
        });

        routes.MapPost("/api/alliance/storehouse/deposit", async (StorehouseDepositRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            if (!alliance!.Read(a => a.StorehouseUnlocked)) return Refuse("STOREHOUSE_LOCKED", "The Alliance Storehouse unlocks at Alliance Level 3.");
            var resource = StoredResources.FirstOrDefault(r => string.Equals(r, req.ResourceType, StringComparison.OrdinalIgnoreCase));
            if (resource == null) return Refuse("INVALID_RESOURCE", $"Unknown resource '{req.ResourceType}'.");
            if (req.Amount < MinDeposit) return Refuse("AMOUNT_TOO_LOW", $"Deposit at least {MinDeposit:N0} {resource}.");
            if (!Pay(player, resource, req.Amount)) return Refuse("NOT_ENOUGH_RESOURCES", $"Not enough {resource} (needs {req.Amount:N0}).");
            long fee = req.Amount * UpkeepPercent / 100;
            alliance.Update(a =>
            {
                a.Storehouse[resource] += req.Amount - fee;
                a.AddLedger("StorehouseDeposit", resource, req.Amount, fee, player, null, $"deposited {req.Amount - fee:N0} {resource} ({fee:N0} upkeep)");
            });
            await hub.PushStateAsync(player);
            return Results.Ok(new AllianceTreasuryOpResponse(true, "", $"Deposited {req.Amount:N0} {resource}: {fee:N0} upkeep, net +{req.Amount - fee:N0} in the Storehouse.", Treasury(alliance, player)));
        });

        routes.MapPost("/api/alliance/storehouse/distribute", async (StorehouseDistributeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player, AllianceAction.DistributeStorehouse);
            if (refusal != null) return refusal;
            if (!alliance!.Read(a => a.StorehouseUnlocked)) return Refuse("STOREHOUSE_LOCKED", "The Alliance Storehouse unlocks at Alliance Level 3.");
            var resource = StoredResources.FirstOrDefault(r => string.Equals(r, req.ResourceType, StringComparison.OrdinalIgnoreCase));
            if (resource == null) return Refuse("INVALID_RESOURCE", $"Unknown resource '{req.ResourceType}'.");
            var recipient = store.FindPlayer(req.RecipientPlayerId);
            if (recipient == null || alliance.Read(a => a.Member(recipient.Id)) == null) return Refuse("NOT_A_MEMBER", "The recipient is not a member of your alliance.");
            if (req.Amount <= 0) return Refuse("AMOUNT_TOO_LOW", "Choose an amount to distribute.");
            var today = DateTime.UtcNow.Date;
            string? reason = alliance.Read(a =>
            {
                var actor = a.Member(player.Id)!;
                var target = a.Member(recipient.Id)!;
                if ((DateTime.UtcNow - target.JoinedAt).TotalDays < DistributionRules.MinMemberDaysForDistribution)
                    return $"{recipient.Username} must be a member for at least {DistributionRules.MinMemberDaysForDistribution} days.";
                long actorLeft = RemainingCap(actor, today);
                if (req.Amount > actorLeft) return $"Exceeds your daily distribution cap ({actorLeft:N0} left today).";
                long recipientLeft = AlliancePermissions.RecipientStorehouseDailyLimit - (target.ReceivedDay == today ? target.ReceivedToday : 0);
                if (req.Amount > recipientLeft) return $"Exceeds {recipient.Username}'s daily receiving cap ({recipientLeft:N0} left today).";
                if (a.Storehouse[resource] < req.Amount) return $"The Storehouse holds only {a.Storehouse[resource]:N0} {resource}.";
                a.Storehouse[resource] -= req.Amount;
                actor.DistributedToday = (actor.DistributedDay == today ? actor.DistributedToday : 0) + req.Amount;
                actor.DistributedDay = today;
                target.ReceivedToday = (target.ReceivedDay == today ? target.ReceivedToday : 0) + req.Amount;
                target.ReceivedDay = today;
                string note = string.IsNullOrWhiteSpace(req.Note) ? "" : $" — {req.Note.Trim()}";
                a.AddLedger("StorehouseDistribute", resource, req.Amount, 0, player, recipient, $"gave {req.Amount:N0} {resource} to {recipient.Username}{note}");
                return null;
            });
            if (reason != null) return Refuse("DISTRIBUTION_REFUSED", reason);
            recipient.Update(p => Add(p.State.Resources, resource, req.Amount));
            await hub.PushStateAsync(recipient);
            return Results.Ok(new AllianceTreasuryOpResponse(true, "", $"Sent {req.Amount:N0} {resource} to {recipient.Username}.", Treasury(alliance, player)));
        });

        routes.MapPost("/api/game/admin/alliance/give-resources", async (AdminAllianceGiveResourcesRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            if (!player.Read(p => AdminRoutes.IsAdmin(p.State.Player)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var alliance = req.AllianceId is { } id ? store.Alliances.GetValueOrDefault(id) : store.AllianceOf(player.Id);
            if (alliance == null) return Results.Ok(new GenericResponse { Success = false, Message = "No alliance to give to." });
            alliance.Update(a =>
            {
                a.Funds += req.Funds;
                a.Storehouse["Food"] += req.Food;
                a.Storehouse["Wood"] += req.Wood;
                a.Storehouse["Stone"] += req.Stone;
                a.Storehouse["Iron"] += req.Iron;
                if (req.Xp > 0) a.AddXp(req.Xp);
                if (a.Member(player.Id) is { } me)
                {
                    me.Honor += req.Honor;
                    if (req.RefillDonations) me.DonationsLeft = MaxDonations;
                }
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new GenericResponse { Success = true, Message = $"Granted to [{alliance.Tag}] {alliance.Name}." });
        });

        return app;
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new AllianceTreasuryOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    /// <summary>What the member may still hand out today (AlliancePermissions' cap for rank and roles).</summary>
    public static long RemainingCap(AllianceMembership member, DateTime today) =>
        Math.Max(0, AlliancePermissions.GetStorehouseDailyDistributionCap(member.Rank, member.Roles) - (member.DistributedDay == today ? member.DistributedToday : 0));

    /// <summary>Takes <paramref name="amount"/> of a resource (or Gems) from the player's settled balance; false when short.</summary>
    public static bool Pay(Player player, string resource, long amount) => player.Read(p =>
    {
        p.Settle();
        if (Balance(p.State.Resources, resource) < amount) return false;
        Add(p.State.Resources, resource, -amount);
        return true;
    });

    private static double Balance(ResourcesDto r, string resource) => resource switch
    {
        "Food" => r.Food, "Wood" => r.Wood, "Stone" => r.Stone, "Iron" => r.Iron, _ => r.Diamonds,
    };

    private static void Add(ResourcesDto r, string resource, long amount)
    {
        switch (resource)
        {
            case "Food": r.Food += amount; break;
            case "Wood": r.Wood += amount; break;
            case "Stone": r.Stone += amount; break;
            case "Iron": r.Iron += amount; break;
            default: r.Diamonds += amount; break;
        }
    }

    public static AllianceDonationStatusDto DonationStatus(AllianceMembership member)
    {
        var now = DateTime.UtcNow;
        member.SettleDonations(now);
        return new AllianceDonationStatusDto(member.DonationsLeft, MaxDonations,
            member.DonationsLeft < MaxDonations ? member.DonationRefillFromUtc + DonationRefill : null, now,
            ResourceBatch, GemBatch, ResourceHonor, ResourceXp, ResourceFunds, GemHonor, GemXp, GemFunds);
    }

    /// <summary>The treasury as <paramref name="player"/> sees it; the ledger only for those who may distribute.</summary>
    public static AllianceStorehouseDto Treasury(Alliance alliance, Player player) => alliance.Read(a =>
    {
        var me = a.Member(player.Id)!;
        bool leadership = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.DistributeStorehouse, null, me.PermissionFlags);
        return new AllianceStorehouseDto(a.Id, a.Level, a.StorehouseUnlocked, a.Funds, a.Storehouse["Food"], a.Storehouse["Wood"],
            a.Storehouse["Stone"], a.Storehouse["Iron"], UpkeepPercent, RemainingCap(me, DateTime.UtcNow.Date),
            AlliancePermissions.GetStorehouseDailyDistributionCap(me.Rank, me.Roles), AlliancePermissions.RecipientStorehouseDailyLimit,
            DistributionRules.MinMemberDaysForDistribution, DonationStatus(me), leadership,
            leadership ? a.Ledger.AsEnumerable().Reverse().Take(50).ToList() : new List<AllianceTreasuryLedgerDto>());
    });
}
