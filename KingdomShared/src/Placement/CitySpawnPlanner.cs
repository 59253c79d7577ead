using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Placement;

/// <summary>Pure spawn-location picker for new player cities. Tiered fallback: level-1 → frontier → any valid land.</summary>
public static class CitySpawnPlanner
{
    /// <summary>
    /// Minimum centre-to-centre distance between two player cities; squared before comparing so no
    /// square root is taken.
    /// </summary>
    public const float MinCitySpacing = 300f;
    public const float MinNodeClearance = 180f;
    public const float CityObjectRadius = 90f;
    public const float LabelClearance = 380f;
    public const float EdgeClearance = 160f;

    public static bool IsValidCitySpot(
        float x,
        float y,
        IReadOnlyList<(int X, int Y)> cities,
        IReadOnlyList<(int X, int Y)> nodes,
        out string reason)
    {
        // Generic blocking runs first with the city footprint radius, so its reason wins over the
        // territory-specific checks below.
        if (WorldMapGenerator.IsPlacementBlocked(x, y, out reason, CityObjectRadius, true))
            return false;

        var terr = WorldMapGenerator.GetTerritoryAt(x, y);
        // A null territory means the point lies outside every polygon; both cases reject before
        // any territory field is read.
        if (terr == null || terr.IsDarkRealm)
        {
            reason = terr == null ? "Target location is outside any territory." : "Cannot place a city inside the Dark Realm.";
            return false;
        }

        if (WorldMapGenerator.IsInsideLabelClearance(x, y, terr, LabelClearance))
        {
            reason = $"Inside territory label clearance ({terr.Name}).";
            return false;
        }

        if (WorldMapGenerator.DistanceToPolygonEdge(x, y, terr.Polygon) < EdgeClearance)
        {
            reason = $"Too close to territory border ({terr.Name}).";
            return false;
        }

        if (cities != null && cities.Count > 0)
        {
            // Compared against squared distance: a city at (400, 0) checked against one at (150,
            // 0) gives 62500 < 90000 and is rejected.
            var minSq = MinCitySpacing * MinCitySpacing;
            for (var i = 0; i < cities.Count; i++)
            {
                var dx = x - cities[i].X;
                var dy = y - cities[i].Y;
                if (dx * dx + dy * dy < minSq)
                {
                    reason = "Too close to another player city.";
                    return false;
                }
            }
        }

        if (nodes != null && nodes.Count > 0)
        {
            var minSq = MinNodeClearance * MinNodeClearance;
            for (var i = 0; i < nodes.Count; i++)
            {
                var dx = x - nodes[i].X;
                var dy = y - nodes[i].Y;
                if (dx * dx + dy * dy < minSq)
                {
                    reason = "Too close to an active world node.";
                    return false;
                }
            }
        }

        // Callers read an empty reason as success; every rejection path sets a non-empty reason
        // before returning false.
        reason = "";
        return true;
    }

    /// <summary>Try random interior points in a territory until one passes clearance; returns false if polygon is too cluttered.</summary>
    public static bool TryPickInTerritory(
        TerritoryData terr,
        IReadOnlyList<(int X, int Y)> cities,
        IReadOnlyList<(int X, int Y)> nodes,
        Random rng,
        out int x,
        out int y,
        int attempts = 160)
    {
        x = 0;
        y = 0;
        // Fewer than three vertices cannot enclose an area, so such a territory is never sampled.
        if (terr == null || terr.IsDarkRealm || terr.Polygon == null || terr.Polygon.Length < 3)
            return false;

        var width = terr.MaxX - terr.MinX;
        var height = terr.MaxY - terr.MinY;
        if (width <= 0f || height <= 0f)
            return false;

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // Candidates are drawn from the bounding box and rounded to whole units; points
            // outside the polygon are discarded below.
            var candX = (int)MathF.Round(terr.MinX + (float)rng.NextDouble() * width);
            var candY = (int)MathF.Round(terr.MinY + (float)rng.NextDouble() * height);

            if (!WorldMapGenerator.IsPointInPolygon(candX, candY, terr.Polygon))
                continue;

            // Overlapping polygons can claim the same point, so the candidate must also resolve to
            // this territory as its owner.
            var owner = WorldMapGenerator.GetTerritoryAt(candX, candY);
            if (owner == null || owner.Id != terr.Id)
                continue;

            if (!IsValidCitySpot(candX, candY, cities, nodes, out _))
                continue;

            x = candX;
            y = candY;
            return true;
        }

        // Exhausting the attempts counts as failure even if a valid spot exists, so callers must
        // move on to other territories.
        return false;
    }

    /// <summary>
    /// Pick a new-city spawn using policy ordering. Ranks candidates by player-city density (cities ÷ area) so
    /// sparser territories are filled before denser ones, with a small random jitter to avoid a single
    /// deterministic hotspot.
    /// </summary>
    public static bool TryPickSpawn(
        SpawnPolicy policy,
        IReadOnlyList<(int X, int Y)>? cities,
        IReadOnlyList<(int X, int Y)>? nodes,
        Random rng,
        out int x,
        out int y,
        out int territoryId)
    {
        x = 0;
        y = 0;
        territoryId = 0;

        var land = WorldMapGenerator.Territories
            .Where(t => !t.IsDarkRealm && t.Polygon != null && t.Polygon.Length >= 3)
            .ToList();

        if (land.Count == 0)
            return false;

        // Null lists are treated as empty, so a missing city or node list never blocks a spawn.
        var cityList = cities ?? Array.Empty<(int, int)>();
        var nodeList = nodes ?? Array.Empty<(int, int)>();

        // Density: existing player cities per unit of normalized area. Higher density → lower priority.
        var cityCountsByTerritory = new Dictionary<int, int>();
        for (var i = 0; i < cityList.Count; i++)
        {
            var owner = WorldMapGenerator.GetTerritoryAt(cityList[i].X, cityList[i].Y);
            if (owner == null)
                continue;
            // Cities outside every territory are skipped and add to no density count.
            cityCountsByTerritory[owner.Id] = cityCountsByTerritory.TryGetValue(owner.Id, out var cnt) ? cnt + 1 : 1;
        }

        // Tier filters applied in order; each tier picks density-ordered candidates.
        // Default policy → Level 1 land first, then Level ≤ 11, then anywhere.
        // Any other policy → skip tiers 1–2 entirely and start at "any valid land".
        var tiers = policy != default(SpawnPolicy)
            ? new Func<TerritoryData, bool>[]
              {
                  _ => true
              }
            : new Func<TerritoryData, bool>[]
              {
                  t => t.MinLevel == 1,
                  t => t.MinLevel <= 11,
                  _ => true
              };

        var triedTerritories = new HashSet<int>();
        foreach (var tierFilter in tiers)
        {
            // Recompute the ranked list each tier, skipping any territory that already failed in an earlier tier.
            var ranked = land
                .Where(t => !triedTerritories.Contains(t.Id) && tierFilter(t))
                .Select(t =>
                {
                    var count = cityCountsByTerritory.TryGetValue(t.Id, out var c) ? c : 0;
                    // The 0.1 floor keeps tiny or zero areas from dividing by zero: 2 cities in
                    // area 0.05 count as density 20, not 40.
                    var area = MathF.Max(t.AreaNormalized, 0.1f);
                    var density = count / area;
                    // Jitter is drawn once per candidate per tier and only breaks ties among equal
                    // densities.
                    return (territory: t, density, jitter: rng.NextDouble());
                })
                .OrderBy(item => item.density)
                .ThenBy(item => item.jitter)
                .ToList();

            // Try candidates within this tier, least dense first.
            foreach (var item in ranked)
            {
                // Marked before the attempt so a territory that fails here is not retried in a
                // broader tier.
                triedTerritories.Add(item.territory.Id);
                if (TryPickInTerritory(item.territory, cityList, nodeList, rng, out x, out y))
                {
                    territoryId = item.territory.Id;
                    return true;
                }
            }
        }

        return false;
    }
}
