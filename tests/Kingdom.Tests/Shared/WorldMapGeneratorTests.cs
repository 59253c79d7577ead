/*
 * Checks WorldMapGenerator's seeded terrain generation, march pathing around rivers, placement and
 * destination blocking, territory and zone lookups, node creation and camp sampling. The
 * determinism tests build results twice from one seed and compare them element by element. The
 * pathing test depends on two helpers that use the generator's own segment intersection and
 * crossing-proximity checks. FindPointsAcrossARiver finds open land on both sides of a river
 * stretch away from any crossing. Crosses then confirms that no leg of the route fords the river
 * except near a crossing.
 */
using Kingdom.Shared;
using Xunit;

namespace Kingdom.Tests.Shared;

public class WorldMapGeneratorTests
{
    [Fact]
    public void TerrainIsDeterministicForASeed()
    {
        // Two builds from seed 77 must match vertex for vertex, and seed 78 must differ.
        var a = WorldMapGenerator.BuildTerrainSnapshot(77);
        var b = WorldMapGenerator.BuildTerrainSnapshot(77);
        var other = WorldMapGenerator.BuildTerrainSnapshot(78);

        // Every river vertex is flattened with its width, in river order, so sequence equality
        // compares whole rivers point by point.
        static IEnumerable<(float, float, float)> Points(WorldTerrainSnapshotDto s) => s.Rivers.SelectMany(r => r.Vertices).Select(v => (v.X, v.Y, v.Width));
        Assert.NotEmpty(a.Rivers);
        Assert.NotEmpty(a.Crossings);
        Assert.Equal(Points(a), Points(b));
        Assert.Equal(a.Crossings.Select(c => (c.X, c.Y, c.RiverId)), b.Crossings.Select(c => (c.X, c.Y, c.RiverId)));
        Assert.NotEqual(Points(a), Points(other));

        // Noise and elevation depend only on their arguments, so repeated calls agree exactly.
        Assert.Equal(WorldMapGenerator.SampleFbm2D(3.5f, 9.25f, 77), WorldMapGenerator.SampleFbm2D(3.5f, 9.25f, 77));
        Assert.Equal(WorldMapGenerator.GetElevationAt(12000, 8000, 77), WorldMapGenerator.GetElevationAt(12000, 8000, 77));
    }

    [Fact]
    public void FindMarchPath_GoesStraightOverOpenLand_AndAroundARiverByACrossing()
    {
        var (start, end) = FindPointsAcrossARiver(out var river);
        Assert.True(Crosses(start, end, river), "the straight line must cut the river");

        // The route comes back with its length and a third item that this test ignores.
        var (route, length, _) = WorldMapGenerator.FindMarchPath(start.X, start.Y, end.X, end.Y);
        Assert.True(route.Count > 2);
        // The route starts and ends exactly on the requested points, with extra waypoints between
        // them.
        Assert.Equal((start.X, start.Y), (route[0].X, route[0].Y));
        Assert.Equal((end.X, end.Y), (route[^1].X, route[^1].Y));
        // Each leg is tested with Crosses, so a leg that meets the river within 200 units of a
        // crossing is allowed.
        for (int i = 0; i < route.Count - 1; i++)
            Assert.False(Crosses((route[i].X, route[i].Y), (route[i + 1].X, route[i + 1].Y), river), $"leg {i} fords the river away from a crossing");
        // The returned length equals ComputeWaypointLength over the same route. Because of the
        // detour it is longer than the straight line.
        Assert.Equal(WorldMapGenerator.ComputeWaypointLength(route), length);
        Assert.True(length > Dist(start, end));

        // Two points on the same bank a short walk apart: a straight two-point route.
        var near = (X: start.X + 40, Y: start.Y + 30);
        // An offset of (40, 30) forms a 3-4-5 triangle, so the distance is exactly 50.
        var straight = WorldMapGenerator.FindMarchPath(start.X, start.Y, near.X, near.Y, out float d);
        Assert.Equal(2, straight.Count);
        Assert.Equal(50f, d, 2);
        // Half-way along the two-point route gives the offset (20, 15).
        Assert.Equal((start.X + 20, start.Y + 15), WorldMapGenerator.InterpolateAlongWaypoints(straight, 0.5f));
    }

    [Fact]
    public void PlacementAndMarchChecks_BlockTheSeaAndRiverChannels_ButAllowStoppingOnABridge()
    {
        // (100, 100) is in the outer sea, where building and ending a march are both blocked.
        Assert.True(WorldMapGenerator.IsPlacementBlocked(100, 100, out var sea));
        Assert.Contains("outer sea", sea);
        Assert.True(WorldMapGenerator.IsMarchDestinationBlocked(100, 100, out _));

        var river = WorldMapGenerator.NaturalRivers[0];
        // The middle vertex of the first river is checked only when no crossing lies within 80
        // units, since a crossing there would make the spot passable.
        var v = river.Vertices[river.Vertices.Count / 2];
        if (!WorldMapGenerator.IsNearRiverCrossing(v.X, v.Y, 80f, out _))
        {
            Assert.True(WorldMapGenerator.IsPlacementBlocked(v.X, v.Y, out var water));
            Assert.Contains("channel", water);
            Assert.True(WorldMapGenerator.IsMarchDestinationBlocked(v.X, v.Y, out _));
        }

        var bridge = WorldMapGenerator.RiverCrossings[0];
        // A river crossing's own coordinates are a valid march destination.
        Assert.False(WorldMapGenerator.IsMarchDestinationBlocked(bridge.X, bridge.Y, out _));
        // A point off the map at (-500, -500) is classed as sea.
        Assert.Equal(TerrainCellMask.WaterSea, WorldMapGenerator.GetTerrainCellMask(-500, -500));
    }

    [Fact]
    public void TerritoryAndZoneLookups_PlaceTheDarkCitadelAtTheCentre()
    {
        var centre = WorldMapGenerator.GetTerritoryAt(WorldMapGenerator.MapCenterX, WorldMapGenerator.MapCenterY)!;
        Assert.True(centre.IsDarkRealm);
        // The map centre is zone level 55 and ring 4.
        Assert.Equal(55, WorldMapGenerator.GetZoneLevel(WorldMapGenerator.MapCenterX, WorldMapGenerator.MapCenterY));
        Assert.Equal(4, WorldMapGenerator.GetRingForCoordinates(WorldMapGenerator.MapCenterX, WorldMapGenerator.MapCenterY));

        // For the first ten ordinary territories, a random point resolves back to the same
        // territory object.
        foreach (var t in WorldMapGenerator.Territories.Where(t => !t.IsDarkRealm).Take(10))
        {
            var (x, y) = WorldMapGenerator.GetRandomCoordInTerritory(t);
            Assert.Same(t, WorldMapGenerator.GetTerritoryAt(x, y));
        }

        // Level 60 is named as the level-55 Dark Citadel. Levels 12 and 1 map to their own named
        // zones.
        Assert.Equal("The Dark Citadel (Lv. 55)", WorldMapGenerator.GetZoneName(60));
        Assert.Equal("Outer Borderlands (Lv. 12)", WorldMapGenerator.GetZoneName(12));
        Assert.Equal("Coastal Meadows (Lv. 1)", WorldMapGenerator.GetZoneName(1));
        Assert.Equal(BiomeType.Plains, WorldMapGenerator.GetBiomeForZone(4));
        Assert.Equal(BiomeType.FrostpeakSummit, WorldMapGenerator.GetBiomeForZone(10));
        // Ring 2 holds only territories whose minimum level is between 11 and 20.
        Assert.All(WorldMapGenerator.GetTerritoriesForRingOrZone(2), t => Assert.InRange(t.MinLevel, 11, 20));
    }

    [Fact]
    public void NodeCreation_ScalesWithLevel_AndPlacesNodesInTheirTerritory()
    {
        // An Iron node at level 10 holds 15,000 resources and is named with its level.
        var iron = WorldMapGenerator.CreateResourceNodeAt(10, ResourceType.Iron, 5000, 5000);
        Assert.Equal((WorldNodeType.ResourceNode, 15000.0, "Iron Mountain Vein Lv.10"), (iron.NodeType, iron.MaxResources, iron.Name));
        // A requested level of 99 is capped at 60.
        Assert.Equal(60, WorldMapGenerator.CreateResourceNodeAt(99, ResourceType.Food, 5000, 5000).Level);

        var zone = WorldMapGenerator.Territories.First(t => t.Id > 5 && t.MaxLevel <= 10);
        var monster = WorldMapGenerator.CreateRandomMonsterNodeForTerritory(zone);
        Assert.Equal(WorldNodeType.MonsterCamp, monster.NodeType);
        Assert.InRange(monster.Level, zone.MinLevel, zone.MaxLevel);
        // The unit count is 70 plus 45 per level, so a level-5 camp has 295 units.
        Assert.Equal(70 + monster.Level * 45, monster.UnitCount);
        // The camp is placed inside the territory it was made for.
        Assert.Same(zone, WorldMapGenerator.GetTerritoryAt(monster.WorldX, monster.WorldY));
        Assert.InRange(WorldMapGenerator.CreateRandomResourceNodeForTerritory(zone).Level, zone.MinLevel, zone.MaxLevel);
    }

    [Fact]
    public void SampleCampPositions_StayInTheTerritory_ApartFromCitiesAndEachOther_AndRepeatForASeed()
    {
        var zone = WorldMapGenerator.Territories.First(t => t.Id > 5 && t.MaxLevel <= 10);
        (int X, int Y)[] cities = [((int)zone.CenterX + 400, (int)zone.CenterY)];
        // Seed 9 makes the sampling repeatable, which the second call checks by comparing the
        // whole list.
        var camps = WorldMapGenerator.SampleCampPositionsInTerritory(zone, 4, [], cities, 320, 340, deterministicSeed: 9);

        Assert.NotEmpty(camps);
        Assert.Equal(camps, WorldMapGenerator.SampleCampPositionsInTerritory(zone, 4, [], cities, 320, 340, deterministicSeed: 9));
        foreach (var c in camps)
        {
            Assert.Same(zone, WorldMapGenerator.GetTerritoryAt(c.X, c.Y));
            // Every camp is at least 320 units from the city and at least 175 units from every
            // other camp.
            Assert.True(Dist(c, cities[0]) >= 320);
            Assert.All(camps.Where(o => o != c), o => Assert.True(Dist(c, o) >= 175));
        }

        // The Dark Realm gets no camps. An ordinary zone's target stays between 3 and 20, and it
        // grows when the second argument rises from 0 to 10.
        Assert.Equal(0, WorldMapGenerator.CalculateTerritoryCampTarget(WorldMapGenerator.DarkRealmTerritory!, 5, 3));
        Assert.InRange(WorldMapGenerator.CalculateTerritoryCampTarget(zone, 0, 3), 3, 20);
        Assert.True(WorldMapGenerator.CalculateTerritoryCampTarget(zone, 10, 3) > WorldMapGenerator.CalculateTerritoryCampTarget(zone, 0, 3));
    }

    private static float Dist((float X, float Y) a, (float X, float Y) b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>True when the leg cuts the river somewhere other than at a crossing.</summary>
    private static bool Crosses((float X, float Y) p, (float X, float Y) q, WorldRiverData river)
    {
        // Each consecutive pair of river vertices is tested as a segment against the leg.
        for (int i = 0; i < river.Vertices.Count - 1; i++)
        {
            var a = river.Vertices[i];
            var b = river.Vertices[i + 1];
            // A hit counts only if it lies more than 200 units from every crossing.
            if (WorldMapGenerator.TrySegmentIntersection(p.X, p.Y, q.X, q.Y, a.X, a.Y, b.X, b.Y, out var ix, out var iy, out _)
                && !WorldMapGenerator.IsNearRiverCrossing(ix, iy, 200f, out _))
                return true;
        }
        return false;
    }

    /// <summary>Two open points on either side of a river, far from any crossing.</summary>
    private static ((float X, float Y), (float X, float Y)) FindPointsAcrossARiver(out WorldRiverData river)
    {
        foreach (var r in WorldMapGenerator.NaturalRivers)
        {
            // Only interior segments are tried, from index 2 up to three before the end.
            for (int i = 2; i < r.Vertices.Count - 3; i++)
            {
                var a = r.Vertices[i];
                var b = r.Vertices[i + 1];
                float dx = b.X - a.X, dy = b.Y - a.Y, len = MathF.Sqrt(dx * dx + dy * dy);
                // Segments shorter than one unit are skipped because the division by their length
                // below would be unstable.
                if (len < 1) continue;
                var mid = ((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // The midpoint must be at least 1500 units from any crossing, so the route has to
                // detour to one.
                if (WorldMapGenerator.IsNearRiverCrossing(mid.Item1, mid.Item2, 1500f, out _)) continue;
                // Each point is placed perpendicular to the segment, half the river width plus 400
                // units from the midpoint. (-dy, dx)/len is the unit normal, and its negation
                // gives the far bank. The points are rounded to whole units.
                float off = a.Width / 2 + 400;
                var p = (MathF.Round(mid.Item1 - dy / len * off), MathF.Round(mid.Item2 + dx / len * off));
                var q = (MathF.Round(mid.Item1 + dy / len * off), MathF.Round(mid.Item2 - dx / len * off));
                // Both points must be open ground with the extra 120 argument, so the route starts
                // and ends on land.
                if (WorldMapGenerator.IsPlacementBlocked(p.Item1, p.Item2, out _, 120f) || WorldMapGenerator.IsPlacementBlocked(q.Item1, q.Item2, out _, 120f)) continue;
                river = r;
                return (p, q);
            }
        }
        // If no river has a suitable stretch, the test fails here rather than checking nothing.
        throw new InvalidOperationException("no river stretch away from crossings");
    }
}
