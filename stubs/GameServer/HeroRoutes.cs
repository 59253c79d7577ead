// A plain stand-in of the game's server, written for this project.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kingdom.Shared.Heroes;

namespace Kingdom.GameServer;

/// <summary>
/// Hero catalogue (the shared library's definitions and skills), the player's roster, the standing
/// summon banners and the heroes posted on the player's walls.
/// </summary>
public static class HeroRoutes
{
    private static readonly string[] StandingBanners = { "muster", "starfall" };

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

        routes.MapGet("/api/summon/banners", () =>
            Results.Ok(StandingBanners.Select(SummonOddsTable.GetBanner).Select(b => new SummonBannerDto
            {
                Id = b!.Id,
                Type = Enum.Parse<SummonBannerType>(b.Id, ignoreCase: true),
                DisplayName = b.DisplayName ?? string.Empty,
                Description = b.Description ?? string.Empty,
                FeaturedHeroId = b.FeaturedHeroId ?? string.Empty,
            }).ToList()));

        // One entry per post (WallDefenseRules.GetMaxPosts), filled by the owned heroes posted there.
        routes.MapGet("/api/defense/walls/defenders", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            var defenders = new WallDefendersDto();
            foreach (var layer in Enum.GetValues<WallLayer>())
            {
                var posts = p.Heroes.OwnedHeroes.Where(h => h.WallPostLayer == layer)
                    .Select(h => new WallPostDefenderDto { Filled = true, HeroName = HeroDefinitionLoader.GetHeroDisplayName(h.Id) })
                    .ToList();
                while (posts.Count < WallDefenseRules.GetMaxPosts(layer)) posts.Add(new WallPostDefenderDto());
                defenders.Layers[layer] = new WallLayerDefendersDto { Posts = posts };
            }
            return defenders;
        })));

        return app;
    }
}
