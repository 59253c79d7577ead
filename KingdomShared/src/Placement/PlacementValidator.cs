/*
 * Checks a proposed site for an alliance capital, banner or relocated city and collects every rule
 * it breaks instead of stopping at the first. Validate derives a square footprint from the target
 * type, then runs map-bound, territory, terrain, collision, city-distance, rank and
 * capital-prerequisite checks in that order. Map data comes from WorldMapGenerator, ZoneRules and
 * CitySpawnPlanner. The result carries every failure message, the first one as the primary reason,
 * the zone found and the nearest city distance in tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Territory;

namespace Kingdom.Shared.Placement
{
    /// <summary>
    /// IsValid is true exactly when FailedReasons is empty, and PrimaryFailureReason is its first
    /// entry or an empty string. ZoneId is 0 and ZoneName is empty when no territory was found.
    /// NearestCityDistanceTiles is 999 when no city obstacle was seen.
    /// </summary>
    public record PlacementValidationResult(
        bool IsValid,
        IReadOnlyList<string> FailedReasons,
        string PrimaryFailureReason,
        int ZoneId,
        string ZoneName,
        double NearestCityDistanceTiles
    );

    public static class PlacementValidator
    {
        /// <summary>
        /// This is world units per tile. Distances are divided by it to get tiles, and footprints
        /// are multiplied by it.
        /// </summary>
        public const float TileSizeWorld = 70f;
        public const float MinCityDistanceTiles = 10.0f; // Enforce 10-tile distance rule
        
        // Validates target against territory grid, mountains, rivers, forts, and distance laws.
        public static PlacementValidationResult Validate(PlacementValidationContext ctx)
        {
            // Messages are added in check order, and that order decides which one becomes the
            // primary reason.
            var failures = new List<string>();
            int tx = ctx.WorldX;
            int ty = ctx.WorldY;

            // Footprint tile counts: Banners = 1 tile, Capitals = 3x3 tiles!
            float tileCount = ctx.TargetType switch
            {
                PlacementTargetType.AllianceCapital => 3.0f,
                PlacementTargetType.AllianceBanner => 1.0f,
                PlacementTargetType.CityRelocation => 1.0f,
                _ => 1.0f
            };
            
            // This is half the footprint's side in world units: 3 × 70 × 0.5 = 105 for a capital
            // and 35 for the other types.
            float halfW = (tileCount * TileSizeWorld) * 0.5f;
            // Compute map limits with margins
            float minX = 500f + halfW, maxX = 47500f - halfW;
            // The footprint must fit inside a 500-unit margin. For a capital, x must lie in [605,
            // 47395] and y in [605, 26395], with both ends inclusive.
            float minY = 500f + halfW, maxY = 26500f - halfW;
            if (tx < minX || tx > maxX || ty < minY || ty > maxY)
            {
                failures.Add("Target coordinates are in the outer sea or outside playable realm bounds.");
            }

            // 2. Check Zone Ownership
            var tile = WorldMapGenerator.GetTerritoryAt(tx, ty);
            // A missing tile gives zone id 0 and an empty name, which are also reported in the
            // result.
            int zoneId = tile?.Id ?? 0;
            string zoneName = tile?.Name ?? string.Empty;

            // The Dark Realm, corruption and ownership checks run only when a tile with a positive
            // id was found.
            if (tile == null || zoneId <= 0)
            {
                failures.Add("Target location is outside any territory zone.");
            }
            else
            {
                // 3. Forbidden Dark Realm
                if (tile.IsDarkRealm || ZoneRules.IsInnermostDarkRealmZone(tile.Id, tile.ZoneLevel, tile.IsDarkRealm))
                {
                    failures.Add("Cannot place structures inside the forbidden Dark Realm.");
                }

                // 4. Forbidden Corrupted Zones
                if (ctx.CorruptedZoneIds != null && ctx.CorruptedZoneIds.Contains(zoneId))
                {
                    failures.Add($"Target zone '{zoneName}' is Corrupted by Dark Realm forces. Destroy all 💔 Corruption Hearts in this zone to cleanse it before founding a Capital.");
                }

                // 5. Strict Ownership (zone must be owned by the alliance) for Capitals ONLY
                if (ctx.TargetType == PlacementTargetType.AllianceCapital)
                {
                    // A null OwnedZoneIds counts as owning nothing.
                    bool ownsZone = ctx.OwnedZoneIds != null && ctx.OwnedZoneIds.Contains(zoneId);
                    if (!ownsZone)
                    {
                        failures.Add("Target site must lie inside a territory zone owned by your alliance.");
                    }
                }
            }

            // 4. Terrain Checks: Rivers (35f), Mountain Peaks (25f), Crossings (+40f)
            var pointsToCheck = new List<(float x, float y)> {
                ((float)tx, (float)ty)
            };
            
            // If structure occupies multiple tiles (3x3 capital), check corners too
            if (tileCount > 1.0f)
            {
                // Only capitals sample corners: 105 × 0.75 = 78.75, so four extra points lie at
                // ±78.75 from the center.
                float offset = halfW * 0.75f; // 75% of footprint half-width
                pointsToCheck.Add((tx - offset, ty - offset));
                pointsToCheck.Add((tx + offset, ty - offset));
                pointsToCheck.Add((tx - offset, ty + offset));
                pointsToCheck.Add((tx + offset, ty + offset));
            }

            bool isRiver = false;
            string riverName = string.Empty;
            bool isPeak = false;

            // Once a river or peak is found, that test is skipped for the remaining points. Each
            // message is added at most once, and only the first river's name is reported.
            foreach (var corner in pointsToCheck)
            {
                float cx = corner.x;
                float cy = corner.y;

                if (!isRiver && WorldMapGenerator.IsInRiverChannel(cx, cy, 35f, WorldMapGenerator.NaturalRivers, out var riverHit))
                {
                    isRiver = true;
                    riverName = riverHit?.Name ?? "river";
                }

                if (!isPeak && WorldMapGenerator.IsOnMountainPeak(cx, cy, 25f, null))
                {
                    isPeak = true;
                }
            }

            if (isRiver)
            {
                failures.Add($"Target footprint is blocked by the {riverName} channel (water is impassable).");
            }

            if (isPeak)
            {
                failures.Add("Target footprint sits on impassable 3D mountain peaks.");
            }

            // The crossing check uses only the center, with a radius of 105 + 40 = 145 for
            // capitals and 35 + 40 = 75 otherwise.
            if (WorldMapGenerator.IsNearRiverCrossing(tx, ty, halfW + 40f, out _))
            {
                failures.Add("Target footprint overlaps a river bridge crossing.");
            }

            // This runs only when a tile exists, because the clearance test needs the tile.
            if (tile != null && WorldMapGenerator.IsInsideLabelClearance(tx, ty, tile, CitySpawnPlanner.LabelClearance))
            {
                failures.Add("Target location overlaps a territory fortress pin or landmark.");
            }

            // 6. Collision & Distance Rules
            double minCityDist = 999999.0;
            // With no obstacles, there is no collision check and the distance stays at its
            // sentinel.
            if (ctx.Obstacles != null)
            {
                foreach (var obs in ctx.Obstacles)
                {
                    // The ignored node is skipped, so a structure being moved does not collide
                    // with its own current position.
                    if (ctx.IgnoreNodeId.HasValue && obs.Id == ctx.IgnoreNodeId.Value) continue;

                    float ox = obs.WorldX;
                    float oy = obs.WorldY;
                    float dx = Math.Abs(tx - ox);
                    float dy = Math.Abs(ty - oy);

                    // Footprint overlap check
                    bool isOverlap = dx <= halfW && dy <= halfW;

                    // Overlap is axis-aligned and uses only the target's half-width, not the
                    // obstacle's size. For a capital at (1000,1000), an obstacle at (1100,950)
                    // gives dx 100 ≤ 105 and dy 50, so it collides.
                    if (isOverlap)
                    {
                        string oname = !string.IsNullOrWhiteSpace(obs.Name) ? obs.Name : "another structure or camp";
                        failures.Add($"Target footprint collides with {oname}.");
                    }

                    // Distance check to cities/capitals
                    bool isCity = obs.IsPlayerCity || obs.IsCapital || obs.NodeType == (int)WorldNodeType.PlayerCity;
                    // Only cities and capitals count toward distance, and the same obstacle can
                    // both collide and set the nearest distance.
                    if (isCity)
                    {
                        // This is the straight-line distance in world units from the target center
                        // to the obstacle.
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        if (dist < minCityDist) minCityDist = dist;
                    }
                }
            }

            // An untouched sentinel reports 999 tiles. Otherwise world units are divided by 70, so
            // 630 units gives 9.0 tiles, which fails the capital rule.
            double nearestTiles = minCityDist >= 999990.0 ? 999.0 : minCityDist / TileSizeWorld;

            if (ctx.TargetType == PlacementTargetType.AllianceCapital)
            {
                if (nearestTiles < MinCityDistanceTiles)
                {
                    failures.Add($"Capital site must be at least {MinCityDistanceTiles:0} tiles from any other city or capital (nearest: {nearestTiles:0.0} tiles).");
                }
            }
            else if (ctx.TargetType == PlacementTargetType.CityRelocation)
            {
                // A relocated city needs 3 tiles (210 units). Banners have no distance rule.
                if (nearestTiles < 3.0)
                {
                    failures.Add($"Relocated city must be at least 3 tiles from other cities (nearest: {nearestTiles:0.0} tiles).");
                }
            }

            // 7. Rank permissions & Resource prerequisites
            if (ctx.TargetType == PlacementTargetType.AllianceCapital || ctx.TargetType == PlacementTargetType.AllianceBanner)
            {
                // King (5) or Marshal (4)
                bool hasRank = ctx.PlayerRankId == (int)AllianceRank.King ||
                               ctx.PlayerRankId == (int)AllianceRank.Marshal;
                // Rank is checked only for capitals and banners. City relocation has no rank
                // requirement here.
                if (!hasRank)
                {
                    failures.Add("Only the Alliance King or a Marshal has permission for this action.");
                }
            }

            if (ctx.TargetType == PlacementTargetType.AllianceCapital)
            {
                if (ctx.AllianceLevel < CapitalRules.MinAllianceLevelToFound)
                {
                    failures.Add($"Alliance Level 5+ is required (current: Lv.{ctx.AllianceLevel}).");
                }

                // A null OwnedZoneIds counts as zero owned zones.
                int ownedCount = ctx.OwnedZoneIds?.Count ?? 0;
                if (ownedCount < CapitalRules.MinOwnedZonesToFound)
                {
                    failures.Add($"At least 2 owned territory zones are required (current: {ownedCount}).");
                }

                if (ctx.HasActiveWar)
                {
                    failures.Add("Cannot place or move an Alliance Capital while an Alliance War is preparing or active.");
                }

                // IsRelocating chooses between the move cost and the founding cost.
                long costFunds = ctx.IsRelocating ? CapitalRules.MoveCapitalAllianceFundsCost : CapitalRules.FoundCapitalAllianceFundsCost;
                if (ctx.AllianceFunds < costFunds)
                {
                    string action = ctx.IsRelocating ? "Relocating" : "Founding";
                    failures.Add($"{action} an Alliance Capital requires {costFunds:N0} Alliance Funds (current: {ctx.AllianceFunds:N0}).");
                }

                // The two checks below keep IsRelocating consistent with HasExistingCapital in
                // both directions.
                if (!ctx.IsRelocating && ctx.HasExistingCapital)
                {
                    failures.Add("Your alliance already has an established Capital. Use Relocate Capital to move it.");
                }
                
                if (ctx.IsRelocating && !ctx.HasExistingCapital)
                {
                    failures.Add("Your alliance does not have a Capital to relocate. Found a Capital first.");
                }
            }

            // The result is valid only when no check added a message.
            bool valid = failures.Count == 0;
            string primary = failures.FirstOrDefault() ?? string.Empty;

            return new PlacementValidationResult(valid, failures, primary, zoneId, zoneName, nearestTiles);
        }
    }
}
