// A plain stand-in of the game's server, written for this project.
using System.Security.Cryptography;
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

namespace Kingdom.GameServer;

/// <summary>A banner's pity counters: pulls since its guaranteed rarity and since its top rarity.</summary>
public sealed class SummonPity
{
    public int SinceGuarantee { get; set; }
    public int SinceTopTier { get; set; }
}

public sealed partial class Player
{
    /// <summary>Heroes posted on each wall layer, in post order.</summary>
    public Dictionary<WallLayer, List<string>> WallPosts { get; } = new();
    /// <summary>Starwarden groups by id; an id is also the march picker's preset index.</summary>
    public SortedDictionary<int, StarwardenGroupDto> StarwardenGroups { get; } = new();
    /// <summary>Every pull, oldest first.</summary>
    public List<SummonHistoryEntry> SummonHistory { get; } = new();
    public Dictionary<string, SummonPity> SummonPity { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Summons already answered, by request id, so a retried request is not charged twice.</summary>
    public Dictionary<Guid, SummonResponse> SummonReplies { get; } = new();
}

/// <summary>
/// Hero catalogue (the shared library's definitions and skills), the player's roster and its
/// development, summoning on the standing banners, Starwarden groups (march presets) and the
/// heroes posted on the player's walls. Items (tomes, summon items, aether, relic codices) and
/// shards are the roster's ItemCounts and ShardCounts; gold and gems are the state's resources.
/// </summary>
public static class HeroRoutes
{
    private static readonly string[] StandingBanners = { "muster", "starfall" };

    /// <summary>
    /// The gem price of one pull on this server's banners (the shared table leaves gem prices to
    /// the server); ten pulls cost as many single prices as the banner's ten-pull item cost.
    /// </summary>
    private static readonly Dictionary<string, int> GemPricePerPull = new(StringComparer.OrdinalIgnoreCase)
    {
        ["muster"] = 150,
        ["starfall"] = 300,
    };

    private const int GroupSlots = 4;

    public static WebApplication MapHeroRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/heroes/definitions", () =>
        {
            var definitions = HeroDefinitionLoader.GetAllHeroes();
            var skills = HeroDefinitionLoader.GetAllSkills();
            var catalogue = JsonSerializer.SerializeToUtf8Bytes(new { definitions, skills }, JsonSerializerOptions.Web);
            var versionHash = Convert.ToHexString(SHA256.HashData(catalogue)).Substring(0, 16).ToLowerInvariant();
            return Results.Ok(new { definitions, skills, versionHash });
        });

        routes.MapGet("/api/heroes", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p => p.Heroes)));

        routes.MapPost("/api/heroes/unlock", (UnlockRequest req, HttpContext ctx, WsHub hub) => ActAsync(ctx, hub, p => Unlock(p, req)));
        routes.MapPost("/api/heroes/level-up", (LevelUpRequest req, HttpContext ctx, WsHub hub) => ActAsync(ctx, hub, p => LevelUp(p, req)));
        routes.MapPost("/api/heroes/ascend", (AscendRequest req, HttpContext ctx, WsHub hub) => ActAsync(ctx, hub, p => Ascend(p, req)));
        routes.MapPost("/api/heroes/skill-upgrade", (SkillUpgradeRequest req, HttpContext ctx, WsHub hub) => ActAsync(ctx, hub, p => UpgradeSkill(p, req)));
        routes.MapPost("/api/heroes/distill", (DistillRequest req, HttpContext ctx, WsHub hub) => ActAsync(ctx, hub, p => Distill(p, req)));

        routes.MapGet("/api/summon/banners", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
            StandingBanners.Select(id => BannerDto(p, SummonOddsTable.GetBanner(id)!)).ToList())));

        routes.MapGet("/api/summon/odds", (string? bannerId) =>
        {
            var banner = SummonOddsTable.GetBanner(bannerId ?? StandingBanners[0]);
            if (banner == null) return Results.NotFound();
            return Results.Ok(new SummonOddsInfo
            {
                BannerId = banner.Id,
                Odds = PublishedOdds(),
                PityDescription = SummonOddsTable.GetPityDescription(banner.Id),
                FeaturedHeroId = banner.FeaturedHeroId ?? string.Empty,
                FeaturedHeroName = string.IsNullOrEmpty(banner.FeaturedHeroId) ? string.Empty : HeroDefinitionLoader.GetHeroDisplayName(banner.FeaturedHeroId),
            });
        });

        routes.MapGet("/api/summon/history", (string? bannerType, HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
            p.SummonHistory
                .Where(h => string.IsNullOrEmpty(bannerType) || h.BannerId.Equals(bannerType, StringComparison.OrdinalIgnoreCase))
                .Reverse()
                .Take(100)
                .ToList())));

        routes.MapPost("/api/summon", async (SummonRequest req, HttpContext ctx, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var response = player.Read(p =>
            {
                p.Settle();
                return Summon(p, req);
            });
            if (!response.Success) return Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
            await hub.PushStateAsync(player);
            return Results.Ok(response);
        });

        routes.MapGet("/api/heroes/groups", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(Presets)));
        routes.MapGet("/api/marches/presets", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(Presets)));
        routes.MapPost("/api/marches/presets", (CreateStarwardenGroupRequest req, HttpContext ctx) => GroupAction(ctx, p => CreateGroup(p, req)));
        routes.MapPut("/api/marches/presets/{groupId:int}/name", (int groupId, RenameStarwardenGroupRequest req, HttpContext ctx) =>
            GroupAction(ctx, p => RenameGroup(p, groupId, req.Name)));
        routes.MapPut("/api/marches/presets/{groupId:int}/heroes", (int groupId, SetMarchHeroesRequest req, HttpContext ctx) =>
            GroupAction(ctx, p => SetGroupHeroes(p, groupId, req)));
        routes.MapDelete("/api/marches/presets/{groupId:int}", (int groupId, HttpContext ctx) => GroupAction(ctx, p => DeleteGroup(p, groupId)));

        routes.MapGet("/api/defense/walls", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p => new WallDefenseState
        {
            Posts = Enum.GetValues<WallLayer>().ToDictionary(l => l, l => PostsOn(p, l).ToList()),
            MaxSlots = Enum.GetValues<WallLayer>().ToDictionary(l => l, WallDefenseRules.GetMaxPosts),
        })));

        routes.MapPut("/api/defense/walls/{layer:int}", (int layer, SetWallPostsRequest req, HttpContext ctx) =>
            WallAction(ctx, p => SetWallPosts(p, layer, req)));

        routes.MapPost("/api/defense/walls/auto-fill", (HttpContext ctx) => WallAction(ctx, AutoFillWallPosts));

        // One entry per post (WallDefenseRules.GetMaxPosts), filled by the heroes posted there.
        routes.MapGet("/api/defense/walls/defenders", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            var defenders = new WallDefendersDto();
            foreach (var layer in Enum.GetValues<WallLayer>())
            {
                var posts = PostsOn(p, layer)
                    .Select(id => new WallPostDefenderDto { Filled = true, HeroName = HeroDefinitionLoader.GetHeroDisplayName(id) })
                    .ToList();
                while (posts.Count < WallDefenseRules.GetMaxPosts(layer)) posts.Add(new WallPostDefenderDto());
                defenders.Layers[layer] = new WallLayerDefendersDto { Posts = posts };
            }
            return defenders;
        })));

        return app;
    }

    // ---- Roster and hero development ---------------------------------------

    /// <summary>
    /// Runs a hero action under the player's lock after settling the state; a refusal answers 400
    /// with the action's code and message, a success pushes the state (gold and gems may have moved).
    /// </summary>
    private static async Task<IResult> ActAsync(HttpContext ctx, WsHub hub, Func<Player, HeroActionResponse> act)
    {
        var player = ctx.SessionPlayer();
        var response = player.Read(p =>
        {
            p.Settle();
            return act(p);
        });
        if (!response.Success) return Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        await hub.PushStateAsync(player);
        return Results.Ok(response);
    }

    private static HeroActionResponse Refused(string code, string message) => new() { Success = false, ErrorCode = code, Message = message };

    private static HeroActionResponse Done(Player p, PlayerHeroDto? hero, string message)
    {
        RecountPower(p);
        return new HeroActionResponse { Success = true, Message = message, UpdatedHero = hero };
    }

    private static void RecountPower(Player p) =>
        p.Heroes.TotalHeroPower = p.Heroes.OwnedHeroes.Sum(h => HeroStatCalculator.CalculatePower(h.Stats, h.Level, h.Stars, HeroDefinitionLoader.GetHero(h.Id)?.Rarity ?? HeroRarity.Iron));

    private static PlayerHeroDto? Owned(Player p, string heroId) =>
        p.Heroes.OwnedHeroes.FirstOrDefault(h => h.Id.Equals(heroId, StringComparison.OrdinalIgnoreCase));

    private static int Count(Dictionary<string, int> counts, string key) => counts.GetValueOrDefault(key, 0);

    internal static void Add(Dictionary<string, int> counts, string key, int amount) => counts[key] = Count(counts, key) + amount;

    /// <summary>Stats and voidbane follow the definition, level and stars (HeroStatCalculator, AscensionRules).</summary>
    private static void Restat(PlayerHeroDto hero, HeroDefinition def)
    {
        hero.Stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, hero.Level, hero.Stars);
        hero.VoidbaneRating = AscensionRules.GetEffectiveVoidbaneRating(def.VoidbaneRating, hero.Stars);
    }

    private static PlayerHeroDto AddHero(Player p, HeroDefinition def)
    {
        var hero = new PlayerHeroDto { Id = def.Id };
        Restat(hero, def);
        p.Heroes.OwnedHeroes.Add(hero);
        if (!p.Heroes.UnlockedHeroDefinitionIds.Contains(def.Id)) p.Heroes.UnlockedHeroDefinitionIds.Add(def.Id);
        return hero;
    }

    /// <summary>A hero whose shards reach ShardRules.GetUnlockShards joins the roster for those shards.</summary>
    private static HeroActionResponse Unlock(Player p, UnlockRequest req)
    {
        var def = HeroDefinitionLoader.GetHero(req.HeroDefId);
        if (def == null) return Refused("UNKNOWN_HERO", $"Unknown Starwarden '{req.HeroDefId}'.");
        if (Owned(p, def.Id) != null) return Refused("ALREADY_OWNED", $"{def.DisplayName} is already in your roster.");
        int need = ShardRules.GetUnlockShards(def.Rarity);
        if (Count(p.Heroes.ShardCounts, def.Id) < need)
            return Refused("INSUFFICIENT_ITEMS", $"Unlocking {def.DisplayName} needs {need} shards.");
        Add(p.Heroes.ShardCounts, def.Id, -need);
        return Done(p, AddHero(p, def), $"{def.DisplayName} joined your Starwardens!");
    }

    /// <summary>Tomes give EXP (HeroLevelRules) up to the level cap; each level reached costs its gold.</summary>
    private static HeroActionResponse LevelUp(Player p, LevelUpRequest req)
    {
        var hero = Owned(p, req.HeroId);
        var def = HeroDefinitionLoader.GetHero(req.HeroId);
        if (hero == null || def == null) return Refused("NOT_OWNED", "You do not own this Starwarden.");
        if (hero.AssignmentState == HeroAssignmentState.Marching) return Refused("HERO_MARCHING", "The Starwarden is marching.");
        if (hero.Level >= HeroLevelRules.GetLevelCap(AllianceRoutes.CastleLevel(p), hero.Stars)) return Refused("AT_LEVEL_CAP", "At the current level cap.");

        var tomes = new[] { ("tome_minor", Math.Max(0, req.TomeMinor)), ("tome_major", Math.Max(0, req.TomeMajor)), ("tome_grand", Math.Max(0, req.TomeGrand)) };
        if (tomes.Any(t => Count(p.Heroes.ItemCounts, t.Item1) < t.Item2)) return Refused("INSUFFICIENT_ITEMS", "Not enough tomes.");
        int exp = HeroLevelRules.CalculateTotalTomeExp(tomes[0].Item2, tomes[1].Item2, tomes[2].Item2);
        if (exp <= 0) return Refused("NO_TOMES", "Choose at least one tome.");

        var (level, newExp, gained) = HeroLevelRules.ApplyExpLevels(hero.Level, hero.Exp, exp, AllianceRoutes.CastleLevel(p), hero.Stars);
        int gold = HeroLevelRules.GetTotalGoldForLevelGains(hero.Level, gained);
        if (p.State.Resources.Gold < gold) return Refused("INSUFFICIENT_GOLD", $"Reaching Lv.{level} costs {gold:N0} Gold.");

        foreach (var (item, used) in tomes) Add(p.Heroes.ItemCounts, item, -used);
        p.State.Resources.Gold -= gold;
        hero.Level = level;
        hero.Exp = newExp;
        Restat(hero, def);
        return Done(p, hero, gained > 0 ? $"{def.DisplayName} reached Lv.{level}!" : $"{def.DisplayName} gained {exp:N0} EXP.");
    }

    /// <summary>
    /// EXP won by the hero (a camp battle's share, a quest's): levels by HeroLevelRules up to the
    /// level cap; unlike a tome's, these levels ask no gold (no rule charges them). True when the
    /// hero rose a level.
    /// </summary>
    internal static bool GainExp(Player p, string heroId, int exp)
    {
        var hero = Owned(p, heroId);
        var def = HeroDefinitionLoader.GetHero(heroId);
        if (hero == null || def == null) return false;
        (hero.Level, hero.Exp, int gained) = HeroLevelRules.ApplyExpLevels(hero.Level, hero.Exp, exp, AllianceRoutes.CastleLevel(p), hero.Stars);
        Restat(hero, def);
        RecountPower(p);
        return gained > 0;
    }

    /// <summary>
    /// At the level cap a hero climbs one star up to AscensionRules.GetMaxStars, paying the step's
    /// cost: its first part in the hero's shards (as the client shows and checks it), then gold
    /// and aether.
    /// </summary>
    private static HeroActionResponse Ascend(Player p, AscendRequest req)
    {
        var hero = Owned(p, req.HeroId);
        var def = HeroDefinitionLoader.GetHero(req.HeroId);
        if (hero == null || def == null) return Refused("NOT_OWNED", "You do not own this Starwarden.");
        if (hero.AssignmentState == HeroAssignmentState.Marching) return Refused("HERO_MARCHING", "The Starwarden is marching.");
        if (hero.Stars >= AscensionRules.GetMaxStars(def.Rarity)) return Refused("MAX_STARS", "Maximum stars reached.");
        if (hero.Level < HeroLevelRules.GetLevelCap(AllianceRoutes.CastleLevel(p), hero.Stars)) return Refused("NOT_AT_CAP_FOR_ASCEND", "Reach the level cap first.");

        var (shards, gold, aether) = AscensionRules.GetAscensionCost(hero.Stars + 1, def.Rarity);
        if (Count(p.Heroes.ShardCounts, def.Id) < shards || Count(p.Heroes.ItemCounts, "aether") < aether)
            return Refused("INSUFFICIENT_ITEMS", $"Ascending needs {shards} shards and {aether} Aether.");
        if (p.State.Resources.Gold < gold) return Refused("INSUFFICIENT_GOLD", $"Ascending costs {gold:N0} Gold.");

        Add(p.Heroes.ShardCounts, def.Id, -shards);
        Add(p.Heroes.ItemCounts, "aether", -aether);
        p.State.Resources.Gold -= gold;
        hero.Stars++;
        Restat(hero, def);
        return Done(p, hero, $"{def.DisplayName} ascended to ★{hero.Stars}!");
    }

    /// <summary>An unlocked skill rises one level up to the star cap, for relic codices and gold (HeroLevelRules).</summary>
    private static HeroActionResponse UpgradeSkill(Player p, SkillUpgradeRequest req)
    {
        var hero = Owned(p, req.HeroId);
        var def = HeroDefinitionLoader.GetHero(req.HeroId);
        if (hero == null || def == null) return Refused("NOT_OWNED", "You do not own this Starwarden.");
        if (hero.AssignmentState == HeroAssignmentState.Marching) return Refused("HERO_MARCHING", "The Starwarden is marching.");
        var skill = HeroDefinitionLoader.GetSkill(req.SkillId);
        if (skill == null || !(AscensionRules.IsSkillUnlocked(def, req.SkillId, hero.Stars) || hero.SkillLevels.ContainsKey(req.SkillId)))
            return Refused("SKILL_LOCKED", "Skill is locked.");

        int level = hero.SkillLevels.GetValueOrDefault(skill.Id, 1);
        int max = HeroLevelRules.GetMaxSkillLevel(hero.Stars);
        if (skill.MaxLevel > 0) max = Math.Min(max, skill.MaxLevel);
        if (level >= max) return Refused("SKILL_MAX", "Skill is at its maximum level.");
        int relics = HeroLevelRules.GetSkillUpgradeRelicCost(level);
        int gold = HeroLevelRules.GetSkillUpgradeGoldCost(level);
        if (Count(p.Heroes.ItemCounts, "relic_codex") < relics) return Refused("INSUFFICIENT_ITEMS", $"Needs {relics} Relic Codices.");
        if (p.State.Resources.Gold < gold) return Refused("INSUFFICIENT_GOLD", $"Upgrading costs {gold:N0} Gold.");

        Add(p.Heroes.ItemCounts, "relic_codex", -relics);
        p.State.Resources.Gold -= gold;
        hero.SkillLevels[skill.Id] = level + 1;
        if (!hero.UpgradedSkills.Contains(skill.Id)) hero.UpgradedSkills.Add(skill.Id);
        return Done(p, hero, $"{HeroDefinitionLoader.GetSkillDisplayName(skill.Id)} reached Lv.{level + 1}!");
    }

    /// <summary>Shards of a hero turn into aether at ShardRules' rate for its rarity.</summary>
    private static HeroActionResponse Distill(Player p, DistillRequest req)
    {
        var def = HeroDefinitionLoader.GetHero(req.HeroId);
        if (def == null) return Refused("UNKNOWN_HERO", $"Unknown Starwarden '{req.HeroId}'.");
        if (req.ShardCount <= 0) return Refused("INVALID_COUNT", "Choose how many shards to distill.");
        if (Count(p.Heroes.ShardCounts, def.Id) < req.ShardCount) return Refused("INSUFFICIENT_ITEMS", "Not enough shards.");

        int aether = ShardRules.CalculateDistillAether(def.Rarity, req.ShardCount);
        Add(p.Heroes.ShardCounts, def.Id, -req.ShardCount);
        Add(p.Heroes.ItemCounts, "aether", aether);
        return Done(p, Owned(p, def.Id), $"Distilled {req.ShardCount} shards into {aether} Aether.");
    }

    // ---- Summoning ----------------------------------------------------------

    private static SummonPity PityOf(Player p, string bannerId)
    {
        if (!p.SummonPity.TryGetValue(bannerId, out var pity)) p.SummonPity[bannerId] = pity = new SummonPity();
        return pity;
    }

    private static int GemPrice(SummonBannerConfig banner, int count)
    {
        int single = GemPricePerPull.GetValueOrDefault(banner.Id, 0);
        return count == 1 ? single : single * banner.Cost!.ItemAmount10;
    }

    private static SummonBannerDto BannerDto(Player p, SummonBannerConfig banner)
    {
        var pity = PityOf(p, banner.Id);
        return new SummonBannerDto
        {
            Id = banner.Id,
            Type = Enum.Parse<SummonBannerType>(banner.Id, ignoreCase: true),
            DisplayName = banner.DisplayName ?? string.Empty,
            Description = banner.Description ?? string.Empty,
            FeaturedHeroId = banner.FeaturedHeroId ?? string.Empty,
            CostDiamonds = GemPrice(banner, 1),
            Odds = PublishedOdds(),
            PitySinceGuarantee = pity.SinceGuarantee,
            PitySinceTopTier = pity.SinceTopTier,
        };
    }

    /// <summary>A pull draws evenly among the summonable heroes, so each rarity's odds are its share of them.</summary>
    private static List<SummonOddsEntry> PublishedOdds()
    {
        var heroes = HeroDefinitionLoader.GetSummonableHeroes();
        return heroes.GroupBy(h => h.Rarity).OrderBy(g => g.Key)
            .Select(g => new SummonOddsEntry { Rarity = g.Key, Odds = Math.Round(100.0 * g.Count() / heroes.Count, 2) })
            .ToList();
    }

    /// <summary>
    /// Pays with the banner's summon item, or with gems when the client asks for the fallback, then
    /// draws each pull at random: a summonable hero (at least the guaranteed rarity when the
    /// banner's guarantee or hard pity comes due), then a whole hero (shards if already owned) at
    /// the banner's chance, else a handful of its shards.
    /// </summary>
    private static SummonResponse Summon(Player p, SummonRequest req)
    {
        var banner = SummonOddsTable.GetBanner(req.BannerId);
        if (banner?.Cost == null) return new SummonResponse { ErrorCode = "UNKNOWN_BANNER", Message = "Unknown summon banner." };
        if (p.SummonReplies.TryGetValue(req.RequestId, out var earlier)) return earlier;
        if (req.Count != 1 && req.Count != 10) return new SummonResponse { ErrorCode = "INVALID_COUNT", Message = "Pull x1 or x10." };

        var spent = new ResourcesDto();
        int items = req.Count == 1 ? banner.Cost.ItemAmount : banner.Cost.ItemAmount10;
        int gems = GemPrice(banner, req.Count);
        if (Count(p.Heroes.ItemCounts, banner.Cost.ItemId) >= items)
            Add(p.Heroes.ItemCounts, banner.Cost.ItemId, -items);
        else if (req.UseGemFallback && gems > 0 && p.State.Resources.Diamonds >= gems)
            p.State.Resources.Diamonds -= spent.Diamonds = gems;
        else
            return new SummonResponse { ErrorCode = "INSUFFICIENT_RESOURCES", Message = "Insufficient summon items or Gems." };

        var pity = PityOf(p, banner.Id);
        var pool = HeroDefinitionLoader.GetSummonableHeroes();
        var guaranteed = Enum.TryParse<HeroRarity>(banner.Guarantee?.MinRarity, true, out var min) ? min : HeroRarity.Iron;
        var response = new SummonResponse { Success = true, ResourcesSpent = spent };
        for (int i = 0; i < req.Count; i++)
        {
            bool hardPity = banner.Pity is { HardPity: > 0 } && pity.SinceTopTier + 1 >= banner.Pity.HardPity;
            bool guarantee = banner.Guarantee is { EveryN: > 0 } && pity.SinceGuarantee + 1 >= banner.Guarantee.EveryN;
            var floor = hardPity ? banner.Pity!.PityRarity : guarantee ? guaranteed : HeroRarity.Iron;
            var candidates = pool.Where(h => h.Rarity >= floor).ToList();
            var def = (candidates.Count > 0 ? candidates : pool)[Random.Shared.Next(candidates.Count > 0 ? candidates.Count : pool.Count)];

            pity.SinceGuarantee = def.Rarity >= guaranteed ? 0 : pity.SinceGuarantee + 1;
            pity.SinceTopTier = banner.Pity != null && def.Rarity >= banner.Pity.PityRarity ? 0 : pity.SinceTopTier + 1;

            bool whole = Random.Shared.Next(100) < (banner.ShardVsHero?.WholeHeroChance ?? 0);
            var owned = Owned(p, def.Id);
            bool isNew = whole && owned == null;
            int shards = isNew ? 0
                : whole ? ShardRules.GetDuplicateShardValue(def.Rarity)
                : Random.Shared.Next(banner.ShardVsHero!.ShardMin, banner.ShardVsHero.ShardMax + 1);
            if (isNew) owned = AddHero(p, def);
            else Add(p.Heroes.ShardCounts, def.Id, shards);

            response.Results.Add(new SummonResultItem { HeroId = def.Id, IsNew = isNew, ShardsAwarded = shards, Stars = owned?.Stars ?? 0 });
            p.SummonHistory.Add(new SummonHistoryEntry
            {
                BannerId = banner.Id,
                PullIndex = p.SummonHistory.Count + 1,
                RequestId = req.RequestId.ToString(),
                HeroDefId = def.Id,
                Rarity = def.Rarity,
                WasWholeHero = whole,
                ShardsGranted = shards,
                PityTriggered = hardPity || guarantee,
                CreatedAt = DateTime.UtcNow,
            });
        }

        RecountPower(p);
        response.Message = $"Summoned x{req.Count} on the {banner.DisplayName}.";
        response.UpdatedRoster = p.Heroes;
        p.SummonReplies[req.RequestId] = response;
        return response;
    }

    // ---- Starwarden groups and march presets --------------------------------

    private static MarchPresetsDto Presets(Player p)
    {
        int castle = AllianceRoutes.CastleLevel(p);
        int max = GameConstants.GetMaxStarwardenGroups(castle);
        return new MarchPresetsDto
        {
            MaxGroups = max,
            CastleLevel = castle,
            Groups = p.StarwardenGroups.Values
                .Select(g => new StarwardenGroupDto { Id = g.Id, Name = g.Name, HeroIds = g.HeroIds.ToList() })
                .ToList(),
            Presets = Enumerable.Range(0, max)
                .Select(i => p.StarwardenGroups.TryGetValue(i, out var g) ? g.HeroIds.ToList() : new List<string>())
                .ToList(),
        };
    }

    private static IResult GroupAction(HttpContext ctx, Func<Player, StarwardenGroupActionResponse> act)
    {
        var response = ctx.SessionPlayer().Read(p =>
        {
            var result = act(p);
            if (result.Success) result.Presets = Presets(p);
            return result;
        });
        return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
    }

    private static StarwardenGroupActionResponse GroupRefused(string message) => new() { Success = false, Message = message };

    /// <summary>Four slots (Front-1, Front-2, Back-1, Back-2) of owned heroes; null when one is not owned.</summary>
    private static List<string>? Slots(Player p, List<string>? heroIds)
    {
        var slots = Enumerable.Range(0, GroupSlots).Select(i => heroIds != null && i < heroIds.Count ? heroIds[i] ?? string.Empty : string.Empty).ToList();
        return slots.All(id => id.Length == 0 || Owned(p, id) != null) ? slots : null;
    }

    /// <summary>A new group takes the lowest free id below the castle's group cap (GameConstants).</summary>
    private static StarwardenGroupActionResponse CreateGroup(Player p, CreateStarwardenGroupRequest req)
    {
        int max = GameConstants.GetMaxStarwardenGroups(AllianceRoutes.CastleLevel(p));
        if (p.StarwardenGroups.Count >= max) return GroupRefused($"Max {max} groups at Castle Lv {AllianceRoutes.CastleLevel(p)}.");
        if (string.IsNullOrWhiteSpace(req.Name)) return GroupRefused("Enter a group name.");
        var slots = Slots(p, req.HeroIds);
        if (slots == null) return GroupRefused("A group holds only Starwardens you own.");
        int id = Enumerable.Range(0, max).First(i => !p.StarwardenGroups.ContainsKey(i));
        var group = p.StarwardenGroups[id] = new StarwardenGroupDto { Id = id, Name = req.Name.Trim(), HeroIds = slots };
        return new StarwardenGroupActionResponse { Success = true, Message = $"Created '{group.Name}'.", Group = group };
    }

    private static StarwardenGroupActionResponse RenameGroup(Player p, int groupId, string name)
    {
        if (!p.StarwardenGroups.TryGetValue(groupId, out var group)) return GroupRefused("Group not found.");
        if (string.IsNullOrWhiteSpace(name)) return GroupRefused("Enter a group name.");
        group.Name = name.Trim();
        return new StarwardenGroupActionResponse { Success = true, Message = $"Renamed to '{group.Name}'.", Group = group };
    }

    /// <summary>Sets a group's slots; a preset index below the cap with no group yet becomes one.</summary>
    private static StarwardenGroupActionResponse SetGroupHeroes(Player p, int groupId, SetMarchHeroesRequest req)
    {
        var slots = Slots(p, req.HeroIds);
        if (slots == null) return GroupRefused("A group holds only Starwardens you own.");
        if (!p.StarwardenGroups.TryGetValue(groupId, out var group))
        {
            if (groupId < 0 || groupId >= GameConstants.GetMaxStarwardenGroups(AllianceRoutes.CastleLevel(p))) return GroupRefused("Group not found.");
            group = p.StarwardenGroups[groupId] = new StarwardenGroupDto { Id = groupId, Name = $"Preset {groupId + 1}" };
        }
        group.HeroIds = slots;
        if (!string.IsNullOrWhiteSpace(req.Name)) group.Name = req.Name.Trim();
        return new StarwardenGroupActionResponse { Success = true, Message = $"Saved '{group.Name}'.", Group = group };
    }

    private static StarwardenGroupActionResponse DeleteGroup(Player p, int groupId)
    {
        if (!p.StarwardenGroups.Remove(groupId, out var group)) return GroupRefused("Group not found.");
        return new StarwardenGroupActionResponse { Success = true, Message = $"Deleted '{group.Name}'." };
    }

    // ---- Wall posts ---------------------------------------------------------

    private static List<string> PostsOn(Player p, WallLayer layer) =>
        p.WallPosts.TryGetValue(layer, out var posts) ? posts : new List<string>();

    private static IResult WallAction(HttpContext ctx, Func<Player, GenericResponse> act)
    {
        var response = ctx.SessionPlayer().Read(act);
        return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
    }

    /// <summary>Posts the heroes on the layer (each hero holds one post); the heroes it held and
    /// lost are off the walls.</summary>
    private static void Post(Player p, WallLayer layer, List<string> heroIds)
    {
        foreach (var other in p.WallPosts.Keys.Where(l => l != layer))
            p.WallPosts[other].RemoveAll(id => heroIds.Contains(id, StringComparer.OrdinalIgnoreCase));
        p.WallPosts[layer] = heroIds;
        foreach (var hero in p.Heroes.OwnedHeroes)
        {
            var posted = p.WallPosts.FirstOrDefault(kv => kv.Value.Contains(hero.Id, StringComparer.OrdinalIgnoreCase));
            hero.WallPostLayer = posted.Value != null ? posted.Key : null;
        }
    }

    /// <summary>
    /// Up to WallDefenseRules.GetMaxPosts owned heroes on one layer; a marching hero can keep a post
    /// on the layer but cannot take a new one.
    /// </summary>
    private static GenericResponse SetWallPosts(Player p, int layerIndex, SetWallPostsRequest req)
    {
        if (!Enum.IsDefined(typeof(WallLayer), layerIndex)) return new GenericResponse { Message = "Unknown wall layer." };
        var layer = (WallLayer)layerIndex;
        var ids = (req.HeroPosts.GetValueOrDefault(layer) ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        if (ids.Count > WallDefenseRules.GetMaxPosts(layer))
            return new GenericResponse { Message = $"The {layer} layer has {WallDefenseRules.GetMaxPosts(layer)} posts." };
        foreach (var id in ids)
        {
            var hero = Owned(p, id);
            if (hero == null) return new GenericResponse { Message = "You do not own this Starwarden." };
            if (hero.AssignmentState != HeroAssignmentState.Idle && !PostsOn(p, layer).Contains(hero.Id))
                return new GenericResponse { Message = $"{HeroDefinitionLoader.GetHeroDisplayName(id)} is marching and cannot take a post." };
        }
        Post(p, layer, ids.Select(id => Owned(p, id)!.Id).Distinct().ToList());
        return new GenericResponse { Success = true, Message = $"{layer} posts saved." };
    }

    /// <summary>
    /// Fills every empty post, layer by layer, with the strongest idle unposted heroes, those whose
    /// class suits the layer first (WallDefenseRules, HeroStatCalculator).
    /// </summary>
    private static GenericResponse AutoFillWallPosts(Player p)
    {
        var idle = p.Heroes.OwnedHeroes.Where(h => h.AssignmentState == HeroAssignmentState.Idle && h.WallPostLayer == null).ToList();
        if (idle.Count == 0) return new GenericResponse { Message = "No idle Starwardens to post." };
        int posted = 0;
        foreach (var layer in Enum.GetValues<WallLayer>())
        {
            var posts = PostsOn(p, layer).ToList();
            var best = idle
                .Select(h => (Hero: h, Def: HeroDefinitionLoader.GetHero(h.Id)))
                .Where(x => x.Def != null)
                .OrderByDescending(x => WallDefenseRules.IsClassSuited(layer, x.Def!.Class))
                .ThenByDescending(x => HeroStatCalculator.CalculatePower(x.Hero.Stats, x.Hero.Level, x.Hero.Stars, x.Def!.Rarity))
                .Take(WallDefenseRules.GetMaxPosts(layer) - posts.Count)
                .Select(x => x.Hero)
                .ToList();
            if (best.Count == 0) continue;
            posts.AddRange(best.Select(h => h.Id));
            idle.RemoveAll(best.Contains);
            Post(p, layer, posts);
            posted += best.Count;
        }
        return posted > 0
            ? new GenericResponse { Success = true, Message = $"Posted {posted} Starwarden{(posted == 1 ? "" : "s")}." }
            : new GenericResponse { Message = "Every post is already filled." };
    }
}
