/*
 * Builds a CityTerrainData from one integer seed: an island outline, ground color patches, three
 * or four multi-lobe lakes, one or two rivers, up to thirteen terraced cliff plateaus with
 * waterfalls, and scattered props. Generate creates one Random from the seed and passes it through
 * every stage, so the same seed and capital flag reproduce the same terrain. The stages run in a
 * fixed order, and later stages read what earlier ones wrote into the shared data object. Rivers
 * attach to lakes and trim their reeds, and cliffs keep clear of lake centres and add waterfalls
 * where rivers cross them. Props are filtered against a central rectangle, the lakes and the
 * rivers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared;

/// <summary>
/// Produces procedural terrain for a city map: an island contour, ground color patches, multi-lobe lakes,
/// rivers flowing into or out of lakes, terraced cliffs with waterfalls where rivers cross them,
/// and scattered vegetation, logs, boulders and animal herds chosen per biome.
/// </summary>
public static class CityTerrainGenerator
{
    /// <summary>
    /// Generates organic terrain data based on a deterministic seed.
    /// </summary>
    public static CityTerrainData Generate(int seed, bool isCapital = false)
    {
        // Every stage draws from the same rng in sequence, so adding or removing a single draw in
        // any stage changes all later stages for a given seed. The call order below is also a data
        // dependency: GenerateRivers needs data.Lakes to pick a target lake, and GenerateCliffs
        // and GenerateProps read both data.Lakes and data.Rivers.
        var data = new CityTerrainData { Seed = seed };
        // The biome chosen just below comes from the seed itself, not from rng, so it does not
        // shift the random sequence. Math.Abs throws OverflowException for int.MinValue, and seeds
        // 4 and -4 share a biome.
        var rng = new Random(seed);

        // Select atmospheric biome based on seed
        data.Biome = (CityBiomeType)(Math.Abs(seed) % 11);

        // 1. Generate organic central island polygon contour
        data.IslandPerimeter = GenerateIslandContour(data.MinX, data.MinY, data.MaxX, data.MaxY, rng);

        // 2. Generate dynamic, multi-tone patchy ground layers breaking visual flatness
        GenerateBasePatches(data, rng);

        // 3. Generate dynamic, flowing lakes (blue water strokes)
        GenerateLakes(data, rng);

        // 4. Generate river systems connecting to lakes
        GenerateRivers(data, rng, isCapital);

        // 5. Generate terraced, multi-layer cliff plateaus
        GenerateCliffs(data, rng);

        // 6. Forest clutter: trees, logs, boulders, bushes, cattails, animals
        GenerateProps(data, rng);

        // A new data object is built on every call; the class keeps no static state between calls.
        return data;
    }

    // ------------------------------------------------------------------ Base terrain color patches

    private static (float X, float Y)[] GenerateIslandContour(float minX, float minY, float maxX, float maxY, Random rng)
    {
        // Walks 48 evenly spaced angles around the centre of the given box and emits one vertex
        // per angle in angular order, so the array forms a closed polygon whose last vertex
        // connects back to the first.
        var points = new List<(float, float)>();
        float cx = (minX + maxX) / 2f;
        float cy = (minY + maxY) / 2f;
        float radiusX = (maxX - minX) / 2f;
        float radiusY = (maxY - minY) / 2f;

        int steps = 48;
        for (int i = 0; i < steps; i++)
        {
            float angle = (float)(i * 2.0 * Math.PI / steps);
            float cosAngle = (float)Math.Cos(angle);
            float sinAngle = (float)Math.Sin(angle);

            // Subtle cosine modulation of the radius to avoid a perfect ellipse
            float noiseR = radiusX * (0.92f + 0.08f * (float)Math.Cos(angle * 2.0));
            // The factor 0.92 + 0.08·cos(2θ) is 1.0 at 0° and 180° and 0.84 at 90° and 270°. The
            // outline therefore reaches the full horizontal half-width but only 84% of the
            // vertical half-height.
            float noiseY = radiusY * (0.92f + 0.08f * (float)Math.Cos(angle * 2.0));

            // Random jitter
            float jitter = 0.95f + (float)rng.NextDouble() * 0.1f;
            
            // Jitter of 0.95–1.05 scales both coordinates of a vertex together, keeping it on the
            // same ray from the centre. At θ = 0 with jitter 1.05 the vertex would land 5% past
            // the box edge, and the clamp below pulls it back.
            float x = cx + cosAngle * noiseR * jitter;
            float y = cy + sinAngle * noiseY * jitter;

            // Clamp within bounds
            x = Math.Clamp(x, minX + 25, maxX - 25);
            // Both coordinates are kept at least 25 units inside the box, so vertices near the
            // widest points can be flattened onto a line parallel to the edge.
            y = Math.Clamp(y, minY + 25, maxY - 25);

            points.Add((x, y));
        }

        return points.ToArray();
    }

    /// <summary>
    /// Scatters 280 elliptical color patches over the whole realm rather than the island box.
    /// Centres stay 200 units in from each realm edge, and radii of 240–620 by 180–480 make the
    /// patches overlap heavily and reach past the realm bounds.
    /// </summary>
    private static void GenerateBasePatches(CityTerrainData data, Random rng)
    {
        int patchCount = 280;
        float minX = data.RealmMinX;
        float maxX = data.RealmMaxX;
        float minY = data.RealmMinY;
        float maxY = data.RealmMaxY;

        for (int i = 0; i < patchCount; i++)
        {
            float px = (float)(minX + 200 + rng.NextDouble() * (maxX - minX - 400));
            float py = (float)(minY + 200 + rng.NextDouble() * (maxY - minY - 400));

            // Elliptical/irregular patches
            float rx = 240 + (float)rng.NextDouble() * 380f;
            float ry = 180 + (float)rng.NextDouble() * 300f;

            // Random.Next excludes its upper bound, so the index is one of -2, -1, 0, 1 or 2.
            int colorIndex = rng.Next(-2, 3); // from dark to bright grass
            data.BasePatches.Add(((px, py), rx, ry, colorIndex));
        }
    }

    // ------------------------------------------------------------------ Cliffs

    private static void GenerateCliffs(CityTerrainData data, Random rng)
    {
        // Candidate regions for cliff placement
        var placements = new List<(float minX, float maxX, float minY, float maxY)>
        {
            (data.MinX + 250f, -500f, data.MinY + 250f, -400f),     // Frame NW
            (1800f, data.MaxX - 250f, data.MinY + 250f, -400f),     // Frame NE
            (data.MinX + 250f, -500f, 1100f, data.MaxY - 250f),     // Frame SW
            (1800f, data.MaxX - 250f, 1100f, data.MaxY - 250f),     // Frame SE
            (data.MinX + 200f, -600f, -100f, 900f),                // Frame West
            (1900f, data.MaxX - 200f, -100f, 900f),                // Frame East
            (-600f, 1800f, data.MinY + 200f, -1000f),              // Frame North
            (-600f, 1800f, 1700f, data.MaxY - 200f),               // Frame South
            // Outside the frame, inside the realm:
            (data.RealmMinX + 1000f, data.MinX - 800f, data.RealmMinY + 1000f, -1200f), // Outside NW
            (data.MaxX + 800f, data.RealmMaxX - 1000f, data.RealmMinY + 1000f, -1200f), // Outside NE
            (data.RealmMinX + 1000f, data.MinX - 800f, 1500f, data.RealmMaxY - 1000f),  // Outside SW
            (data.MaxX + 800f, data.RealmMaxX - 1000f, 1500f, data.RealmMaxY - 1000f),  // Outside SE
            (data.RealmMinX + 1000f, data.MinX - 600f, -1200f, 1500f),                 // Outside W
            (data.MaxX + 600f, data.RealmMaxX - 1000f, -1200f, 1500f),                 // Outside E
            (-1200f, 2400f, data.RealmMinY + 1000f, data.MinY - 800f),                 // Outside N
            (-1200f, 2400f, data.MaxY + 800f, data.RealmMaxY - 1000f)                  // Outside S
        };

        // Randomize placement order
        for (int i = 0; i < placements.Count; i++)
        {
            // Each position swaps with an index drawn from the whole list, not only from the
            // unvisited tail. The list is then consumed in order, so the first count entries
            // decide which of the 16 regions get cliffs, and no region gets two.
            int swapIdx = rng.Next(placements.Count);
            var temp = placements[i];
            placements[i] = placements[swapIdx];
            placements[swapIdx] = temp;
        }

        // Next(8, 14) gives 8–13 tries. A cliff that fails its lake check is skipped rather than
        // moved to another region, so fewer plateaus can result, and their Ids (i + 1) can have
        // gaps.
        int count = rng.Next(8, 14); // 8 to 13 cliffs in the open world
        for (int i = 0; i < count; i++)
        {
            // Each tuple is (minX, maxX, minY, maxY). The centre is drawn linearly between each
            // pair of bounds, so a pair given in descending order still yields a value between the
            // two.
            var bounds = placements[i];

            // Place cliff away from lakes so it reads as rocky ridges separate from water/riverbanks
            bool isClear = false;
            int attempts = 0;
            float bx = 0, by = 0, widthX = 0, widthY = 0;

            // Up to 15 tries redraw the centre and both half-sizes together. A candidate is
            // rejected when its centre is closer to any lake centre than the sum of both largest
            // radii plus 60. This circle-to-circle test ignores lake lobes and shore bands.
            while (!isClear && attempts < 15)
            {
                bx = (float)(bounds.minX + rng.NextDouble() * (bounds.maxX - bounds.minX));
                by = (float)(bounds.minY + rng.NextDouble() * (bounds.maxY - bounds.minY));
                // Half-sizes are 180–320 horizontally and 110–200 vertically, and they serve as
                // the radii of the contour below.
                widthX = 180f + (float)rng.NextDouble() * 140f;
                widthY = 110f + (float)rng.NextDouble() * 90f;

                float maxR = Math.Max(widthX, widthY);
                bool bumpsLake = false;
                foreach (var lake in data.Lakes)
                {
                    float lakeMaxR = Math.Max(lake.RadiusX, lake.RadiusY);
                    // Example: widthX 300 and widthY 150 give maxR 300. Against a lake with radii
                    // 400 and 280, the cliff centre must then be at least 760 units from the lake
                    // centre.
                    if (Distance((bx, by), lake.Center) < maxR + lakeMaxR + 60f)
                    {
                        bumpsLake = true;
                        break;
                    }
                }

                if (bumpsLake) attempts++;
                else isClear = true;
            }

            // When all 15 tries collide, bx, by and the widths still hold the last rejected
            // values; skipping here keeps them from being used.
            if (!isClear) continue;

            // Organic polygon radial noise contour for plateau
            int segments = 120;
            // Three random phases shift the 2nd, 4th and 7th harmonics, so each plateau gets its
            // own silhouette. The radial factor ranges from 0.66 to 1.14 of the half-sizes and
            // never drops to zero or below.
            float paramA = (float)(rng.NextDouble() * Math.PI * 2);
            float paramB = (float)(rng.NextDouble() * Math.PI * 2);
            float paramC = (float)(rng.NextDouble() * Math.PI * 2);

            var topPoly = new List<(float X, float Y)>();
            // The 120 vertices, in angular order, form a closed polygon, and the first tier's
            // plateau uses exactly these points.
            for (int j = 0; j < segments; j++)
            {
                float angle = (float)(j * 2.0 * Math.PI / segments);
                // High-frequency multi-harmonic noise
                float noise = 0.9f 
                              + 0.12f * (float)Math.Sin(angle * 2f + paramA)
                              + 0.08f * (float)Math.Cos(angle * 4f + paramB)
                              + 0.04f * (float)Math.Sin(angle * 7f + paramC);

                float px = bx + (float)Math.Cos(angle) * widthX * noise;
                float py = by + (float)Math.Sin(angle) * widthY * noise;
                topPoly.Add((px, py));
            }

            // Build elevation terraces
            var cliffLayers = new List<CliffLayer>();
            float currentHeight = 0f;
            var currentPoly = new List<(float X, float Y)>(topPoly);

            // Each tier raises the running height by 24–34, so one to three tiers give a total
            // height between 24 and 102.
            int tierCount = rng.Next(1, 4); // 1 to 3 terraces
            for (int t = 0; t < tierCount; t++)
            {
                float elevation = 24f + (float)rng.NextDouble() * 10f;
                currentHeight += elevation;

                var facePoly = new List<(float X, float Y)>();
                var shadowPoly = new List<(float X, float Y)>();

                // The face polygon is the plateau outline shifted by +Y by the cumulative height,
                // giving the base of the wall below the top. The shadow is that base moved a
                // further 14 in X and 16 in Y.
                for (int j = 0; j < currentPoly.Count; j++)
                {
                    facePoly.Add((currentPoly[j].X, currentPoly[j].Y + currentHeight));
                    shadowPoly.Add((currentPoly[j].X + 14f, currentPoly[j].Y + currentHeight + 16f));
                }

                cliffLayers.Add(new CliffLayer
                {
                    Height = currentHeight,
                    PlateauPolygon = currentPoly.ToArray(),
                    CliffFacePolygon = facePoly.ToArray(),
                    ShadowPolygon = shadowPoly.ToArray()
                });

                // Each inner tier scales every vertex toward (bx, by) by its own random 0.55–0.70,
                // so a tier is roughly 55–70% the size of the one below and has a more ragged
                // edge. For example, a vertex 200 units out with factor 0.6 moves to 120. No inner
                // polygon is built after the last tier.
                if (t < tierCount - 1)
                {
                    var nextPoly = new List<(float X, float Y)>();
                    for (int j = 0; j < currentPoly.Count; j++)
                    {
                        float dx = currentPoly[j].X - bx;
                        float dy = currentPoly[j].Y - by;
                        float cosR = 0.55f + (float)rng.NextDouble() * 0.15f;
                        nextPoly.Add((bx + dx * cosR, by + dy * cosR));
                    }
                    currentPoly = nextPoly;
                }
            }

            // Layer 0 is the outermost and lowest tier; it becomes the plateau itself. The
            // remaining layers, each smaller and higher, stay in Terraces in rising order, and
            // with one tier Terraces is empty.
            var topLayer = cliffLayers[0];
            cliffLayers.RemoveAt(0);

            // The ramp starts left of and below the centre, pushed down by the tier height plus 10
            // so it begins at the foot of the face, and ends inside the outline. Example: centre
            // (0,0), widthX 200, widthY 100 and height 30 give RampStart (-120, 80) and RampEnd
            // (-60, 10).
            var plateau = new CliffPlateau
            {
                Id = i + 1,
                Height = topLayer.Height,
                PlateauPolygon = topLayer.PlateauPolygon,
                CliffFacePolygon = topLayer.CliffFacePolygon,
                ShadowPolygon = topLayer.ShadowPolygon,
                RampStart = (bx - widthX * 0.6f, by + widthY * 0.4f + topLayer.Height + 10f),
                RampEnd = (bx - widthX * 0.3f, by + widthY * 0.1f),
                Terraces = cliffLayers
            };
            data.Cliffs.Add(plateau);

            // Generate waterfall cliffs across any rivers crossing this plateau
            foreach (var river in data.Rivers)
            {
                // Every river already in data.Rivers is checked; GenerateRivers runs before
                // GenerateCliffs, so all rivers are present by this point.
                for (int j = 0; j < river.Points.Length - 1; j++)
                {
                    var p1 = river.Points[j];
                    var p2 = river.Points[j + 1];

                    float d1 = Distance((bx, by), p1);
                    float d2 = Distance((bx, by), p2);

                    // The plateau is approximated by a circle whose radius is 90% of the mean
                    // half-size: widthX 250 and widthY 150 give 180. A segment whose endpoints
                    // fall on opposite sides of that circle counts as a crossing, so a river
                    // passing straight through yields two waterfalls, one entering and one
                    // leaving.
                    float pRadius = (widthX + widthY) * 0.5f * 0.9f;

                    if ((d1 > pRadius && d2 <= pRadius) || (d1 <= pRadius && d2 > pRadius))
                    {
                        float dirX = p2.X - p1.X;
                        float dirY = p2.Y - p1.Y;
                        float angle = MathF.Atan2(dirY, dirX);

                        // The waterfall sits at the segment's first point and takes that point's
                        // river width. It faces along the segment (atan2, in radians) and drops
                        // the full stacked height of all tiers, not only the outer tier's.
                        data.Waterfalls.Add(new Waterfall
                        {
                            Position = p1,
                            Width = river.PointWidths[j],
                            DropHeight = currentHeight,
                            Angle = angle
                        });
                    }
                }
            }
        }
    }

    // ------------------------------------------------------------------ Lakes (organic flowing bodies)

    private static void GenerateLakes(CityTerrainData data, Random rng)
    {
        // Predefined candidate lake locations scattered in the wide open world
        var candidates = new List<(float X, float Y, bool IsKnee)>
        {
            (2200f, -750f, true),  // Far Outside NE (Island's Flowing Knee!)
            (-1400f, 1300f, true), // Far Outside SW (Swamp Confluence Knee)
            (2300f, 1400f, false), // Far Outside SE
            (-1500f, -800f, false),// Far Outside NW
            (1700f, 350f, true),   // Water-Cut Knee near Island
            (-950f, 500f, false)   // Isolated Hydrology West
        };

        if (candidates.Count == 0) return;

        // Next(3, 5) excludes its upper bound, so three or four of the six fixed candidates are
        // used. Each is drawn without replacement, so no two lakes share a centre, and Ids follow
        // draw order starting at 1.
        int numLakes = Math.Min(candidates.Count, rng.Next(3, 5));
        for (int l = 0; l < numLakes; l++)
        {
            var pos = candidates[rng.Next(candidates.Count)];
            candidates.Remove(pos);

            // Candidates flagged IsKnee get larger base radii, 340–470 by 240–340, against 230–320
            // by 160–230 for the others. IsForbidden and the cliff clearance test use only these
            // base radii.
            float radiusX = pos.IsKnee ? 340f + (float)rng.NextDouble() * 130f : 230f + (float)rng.NextDouble() * 90f;
            float radiusY = pos.IsKnee ? 240f + (float)rng.NextDouble() * 100f : 160f + (float)rng.NextDouble() * 70f;

            var lake = new LakeBody
            {
                Id = l + 1,
                Center = (pos.X, pos.Y),
                RadiusX = radiusX,
                RadiusY = radiusY
            };

            // ------------------------------------------------------------------ Multi-lobe Composition
            // Lobe 0: Main central body
            lake.Lobes.Add(new LakeLobe
            {
                Center = (pos.X, pos.Y),
                RadiusX = radiusX * (0.85f + (float)rng.NextDouble() * 0.25f),
                RadiusY = radiusY * (0.8f + (float)rng.NextDouble() * 0.25f),
                Angle = (float)(rng.NextDouble() * Math.PI)
            });

            // Lobe 1: Second main lobe (offset 75% radius)
            float offAng1 = (float)(rng.NextDouble() * Math.PI * 2);
            // The second lobe's centre lies 60–95% of radiusX from the lake centre in a random
            // direction. Its ellipse is tilted within about ±0.4 radians of that direction, so it
            // points away from the main body.
            float offDist1 = radiusX * (0.6f + (float)rng.NextDouble() * 0.35f);
            lake.Lobes.Add(new LakeLobe
            {
                Center = (pos.X + (float)Math.Cos(offAng1) * offDist1, pos.Y + (float)Math.Sin(offAng1) * offDist1),
                RadiusX = radiusX * (0.55f + (float)rng.NextDouble() * 0.30f),
                RadiusY = radiusY * (0.45f + (float)rng.NextDouble() * 0.25f),
                Angle = offAng1 + ((float)rng.NextDouble() - 0.5f) * 0.8f
            });

            // Lobe 2: Third main lobe on the opposite side (99° to 180° from Lobe 1)
            float offAng2 = offAng1 + (float)(Math.PI * (0.55 + rng.NextDouble() * 0.45));
            // The third lobe is turned 0.55π–π from the second lobe's direction and placed 65–100%
            // of radiusY out, which puts it on the far side of the main body.
            float offDist2 = radiusY * (0.65f + (float)rng.NextDouble() * 0.35f);
            lake.Lobes.Add(new LakeLobe
            {
                Center = (pos.X + (float)Math.Cos(offAng2) * offDist2, pos.Y + (float)Math.Sin(offAng2) * offDist2),
                RadiusX = radiusX * (0.45f + (float)rng.NextDouble() * 0.30f),
                RadiusY = radiusY * (0.5f + (float)rng.NextDouble() * 0.30f),
                Angle = offAng2 + ((float)rng.NextDouble() - 0.5f) * 0.8f
            });

            // Optional Lobe 3: Fourth branch lobe diverging outward
            if (rng.NextDouble() < 0.75)
            {
                // The optional fourth lobe, drawn with 75% chance, is turned 0.4π–0.85π backward
                // from the second lobe and set 70–105% of the smaller base radius out. Its tilt is
                // fully random in 0–π.
                float offAng3 = offAng1 - (float)(Math.PI * (0.4 + rng.NextDouble() * 0.45));
                float offDist3 = Math.Min(radiusX, radiusY) * (0.7f + (float)rng.NextDouble() * 0.35f);
                lake.Lobes.Add(new LakeLobe
                {
                    Center = (pos.X + (float)Math.Cos(offAng3) * offDist3, pos.Y + (float)Math.Sin(offAng3) * offDist3),
                    RadiusX = radiusX * (0.4f + (float)rng.NextDouble() * 0.25f),
                    RadiusY = radiusY * (0.4f + (float)rng.NextDouble() * 0.25f),
                    Angle = (float)(rng.NextDouble() * Math.PI)
                });
            }

            // ------------------------------------------------------------------ Smooth Freehand Band Polygons
            int numVertices = 160;
            // Each band polygon gets one vertex per ray, 160 rays in angular order from the lake
            // centre, so the three rings match vertex for vertex.
            var sandPts = new List<(float X, float Y)>(numVertices);
            var shorePts = new List<(float X, float Y)>(numVertices);
            var deepPts = new List<(float X, float Y)>(numVertices);

            // This is the farthest point along any ray that the band search below can return: for
            // radii 400 and 280 it is 1120.
            float maxR = Math.Max(radiusX, radiusY) * 2.8f;


            for (int i = 0; i < numVertices; i++)
            {
                float angle = (float)(i * 2.0 * Math.PI / numVertices);
                var cos = (float)Math.Cos(angle);
                var sin = (float)Math.Sin(angle);

                // Bisects the distance along the current ray, between 20 and maxR, for the point
                // where lake.GetDistanceFactor reaches targetDist, treating the factor as growing
                // outward. Nine halvings leave an interval (maxR − 20)/512 wide, about 2.1 units
                // when maxR is 1120, and the midpoint is returned. A target never reached gives a
                // result near maxR; one already exceeded at 20 gives a result near 20.
                float CalcBoundaryRadius(float targetDist)
                {
                    float rMin = 20f, rMax = maxR; // Safe physical bounds
                    for (int b = 0; b < 9; b++) // 9 bisection iterations
                    {
                        float mid = (rMin + rMax) * 0.5f;
                        float factor = lake.GetDistanceFactor(pos.X + cos * mid, pos.Y + sin * mid);
                        if (factor < targetDist) rMin = mid; else rMax = mid;
                    }
                    return (rMin + rMax) * 0.5f;
                }

                // Larger targets are found farther out, so when the factor rises outward along a
                // ray, sand encloses shore and shore encloses deep water on that ray.
                float sandR = CalcBoundaryRadius(1.25f);     // Outer wet sand extends wide
                float shoreR = CalcBoundaryRadius(1.00f);    // Clean pebble/sand contour line
                float deepR = CalcBoundaryRadius(0.60f);     // Darker core bottom

                sandPts.Add((pos.X + cos * sandR, pos.Y + sin * sandR));
                shorePts.Add((pos.X + cos * shoreR, pos.Y + sin * shoreR));
                deepPts.Add((pos.X + cos * deepR, pos.Y + sin * deepR));
            }

            lake.SandPolygon = sandPts.ToArray();
            lake.ShorePolygon = shorePts.ToArray();
            lake.DeepPolygon = deepPts.ToArray();

            // Generate wetland reeds on the shoreline
            int reedCount = rng.Next(20, 36);
            // Each of the 20–35 reeds copies a random shore vertex, and the same vertex can be
            // picked twice. GenerateRivers later removes reeds within 140 units of this lake's
            // centre when a river ends or starts here.
            for (int r = 0; r < reedCount; r++)
            {
                int index = rng.Next(shorePts.Count);
                lake.Reeds.Add(shorePts[index]);
            }

            // Generate overlapping green lily pads dispersed on the water
            int padCount = rng.Next(10, 20);
            for (int p = 0; p < padCount; p++)
            {
                float randAng = (float)(rng.NextDouble() * Math.PI * 2);
                float fracDist = (float)rng.NextDouble() * 0.65f; // confined to lake interior
                
                // Find matching vertex parameter on the shore polygon
                int shoreIdx = (int)((randAng / (2.0 * Math.PI)) * shorePts.Count) % shorePts.Count;
                // The random angle picks the shore vertex on the ray at or just below it (angle/2π
                // × 160, truncated), and the pad lies a fraction 0–0.65 of the way from the centre
                // to that vertex. Example: angle π picks vertex 80, on the ray toward negative X,
                // and a fraction of 0.5 puts the pad halfway there.
                float padX = pos.X + (shorePts[shoreIdx].X - pos.X) * fracDist;
                float padY = pos.Y + (shorePts[shoreIdx].Y - pos.Y) * fracDist;
                
                // Pad radius is 7–13, and pads are not checked against each other, so they may
                // overlap.
                float padRadius = 7f + (float)rng.NextDouble() * 6f;
                lake.LilyPads.Add((padX, padY, padRadius));
            }

            data.Lakes.Add(lake);
        }
    }

    // ------------------------------------------------------------------ Rivers

    private static List<(float X, float Y)> CentripetalCatmullRom(List<(float X, float Y)> pts, int samplesPerSeg = 22)
    {
        // Fewer than four points cannot form a segment, so the input comes back as a copy;
        // GenerateRivers then drops that river through its own four-point check.
        if (pts.Count < 4) return new List<(float, float)>(pts);
        // Alpha 0.5 makes each knot spacing the square root of the chord length (centripetal
        // parameterisation), which keeps the curve from forming loops or cusps at unevenly spaced
        // control points.
        float alpha = 0.5f;
        var final = new List<(float, float)>();

        // Each window of four consecutive points yields only the stretch between its middle two
        // points, so the first and last control points never lie on the output. Callers add a
        // guide point at each end so the real start and end are reached.
        for (int seg = 0; seg < pts.Count - 3; seg++)
        {
            var p0 = pts[seg];
            var p1 = pts[seg + 1];
            var p2 = pts[seg + 2];
            var p3 = pts[seg + 3];

            float t0 = 0f;
            float t1 = CatmullT(t0, p0, p1, alpha);
            float t2 = CatmullT(t1, p1, p2, alpha);
            float t3 = CatmullT(t2, p2, p3, alpha);

            // t runs from t1 inclusive to t2 exclusive in 22 equal steps. s = 0 gives exactly p1,
            // so consecutive windows join without duplicated points.
            for (int s = 0; s < samplesPerSeg; s++)
            {
                float t = t1 + (t2 - t1) * (s / (float)samplesPerSeg);
                // Three layers of linear blends, three then two then one, evaluate the curve at t.
                // Each blend divides by its own knot interval, and CatmullT keeps those intervals
                // nonzero.
                float a1x = (t1 - t) / (t1 - t0) * p0.X + (t - t0) / (t1 - t0) * p1.X;
                float a1y = (t1 - t) / (t1 - t0) * p0.Y + (t - t0) / (t1 - t0) * p1.Y;
                float a2x = (t2 - t) / (t2 - t1) * p1.X + (t - t1) / (t2 - t1) * p2.X;
                float a2y = (t2 - t) / (t2 - t1) * p1.Y + (t - t1) / (t2 - t1) * p2.Y;
                float a3x = (t3 - t) / (t3 - t2) * p2.X + (t - t2) / (t3 - t2) * p3.X;
                float a3y = (t3 - t) / (t3 - t2) * p2.Y + (t - t2) / (t3 - t2) * p3.Y;

                float b1x = (t2 - t) / (t2 - t0) * a1x + (t - t0) / (t2 - t0) * a2x;
                float b1y = (t2 - t) / (t2 - t0) * a1y + (t - t0) / (t2 - t0) * a2y;
                float b2x = (t3 - t) / (t3 - t1) * a2x + (t - t1) / (t3 - t1) * a3x;
                float b2y = (t3 - t) / (t3 - t1) * a2y + (t - t1) / (t3 - t1) * a3y;

                float cx = (t2 - t) / (t2 - t1) * b1x + (t - t1) / (t2 - t1) * b2x;
                float cy = (t2 - t) / (t2 - t1) * b1y + (t - t1) / (t2 - t1) * b2y;

                final.Add((cx, cy));
            }
        }
        // The window loop never emits the final end point of the last window, so the
        // second-to-last control point is appended here. The output has (n − 3) × 22 + 1 points;
        // for example, 6 control points give 67.
        final.Add(pts[pts.Count - 2]);
        return final;
    }

    private static void GenerateRivers(CityTerrainData data, Random rng, bool isCapital = false)
    {
        // One or two rivers are built. When lakes exist, a river is tied to a lake with chance 6
        // in 10, split evenly between one that ends at the lake centre (isSource) and one that
        // starts there (isMouth).
        int numRivers = rng.Next(1, 3);
        for (int i = 0; i < numRivers; i++)
        {
            bool isSource = false;
            bool isMouth = false;
            LakeBody targetLake = null;

            if (data.Lakes.Count > 0 && rng.Next(10) < 6)
            {
                targetLake = data.Lakes[rng.Next(data.Lakes.Count)];
                if (rng.Next(2) == 0) isSource = true;
                else isMouth = true;
            }

            var wps = new List<(float X, float Y)>();

            // Free river ends lie on a rectangle 800 units outside the island box on every side.
            float expMinX = data.MinX - 800f;
            float expMaxX = data.MaxX + 800f;
            float expMinY = data.MinY - 800f;
            float expMaxY = data.MaxY + 800f;

            if (isSource && targetLake != null)
            {
                int edge = rng.Next(4);
                (float X, float Y) start = GetPointOnEdge(edge, rng, expMinX, expMaxX, expMinY, expMaxY);
                (float X, float Y) end = targetLake.Center;

                // A guide point is placed 10% of the chord before the start and another 10% past
                // the end, because the spline only runs between its inner control points. Example:
                // start (0,0) and end (1000,0) get guides at (-100,0) and (1100,0). All three
                // branches follow this pattern.
                wps.Add((start.X - (end.X - start.X) * 0.1f, start.Y - (end.Y - start.Y) * 0.1f));
                GenerateRiverPath(wps, start, end, rng, data, isCapital);
                wps.Add((end.X + (end.X - start.X) * 0.1f, end.Y + (end.Y - start.Y) * 0.1f));
            }
            else if (isMouth && targetLake != null)
            {
                (float X, float Y) start = targetLake.Center;
                int edge = rng.Next(4);
                (float X, float Y) end = GetPointOnEdge(edge, rng, expMinX, expMaxX, expMinY, expMaxY);

                wps.Add((start.X - (end.X - start.X) * 0.1f, start.Y - (end.Y - start.Y) * 0.1f));
                GenerateRiverPath(wps, start, end, rng, data, isCapital);
                wps.Add((end.X + (end.X - start.X) * 0.1f, end.Y + (end.Y - start.Y) * 0.1f));
            }
            else
            {
                int startEdge = rng.Next(4);
                // Adding 1–3 modulo 4 ensures the end edge differs from the start edge, so a free
                // river crosses from one side to another.
                int endEdge = (startEdge + rng.Next(1, 4)) % 4;

                (float X, float Y) start = GetPointOnEdge(startEdge, rng, expMinX, expMaxX, expMinY, expMaxY);
                (float X, float Y) end = GetPointOnEdge(endEdge, rng, expMinX, expMaxX, expMinY, expMaxY);

                wps.Add((start.X - (end.X - start.X) * 0.1f, start.Y - (end.Y - start.Y) * 0.1f));
                GenerateRiverPath(wps, start, end, rng, data, isCapital);
                wps.Add((end.X + (end.X - start.X) * 0.1f, end.Y + (end.Y - start.Y) * 0.1f));
            }

            // Interpolate control waypoints into smooth, fluid curved tracks using Centripetal Catmull-Rom Splines
            var fluidPts = CentripetalCatmullRom(wps, 22);

            // This case arises when GenerateRiverPath returns early for a start and end under 0.1
            // apart, leaving three control points. The river is skipped, and its Id number goes
            // unused.
            if (fluidPts.Count < 4) continue;

            // Compute offset directions
            var directions = new (float DX, float DY)[fluidPts.Count];
            var leftNormals = new (float NX, float NY)[fluidPts.Count];
            // Tangents use central differences inside the polyline and one-sided differences at
            // the two ends, and the left normal is the tangent rotated +90° as (-dy, dx). A
            // zero-length difference sets mag to 1, leaving a zero direction instead of a division
            // by zero.
            for (int j = 0; j < fluidPts.Count; j++)
            {
                float dx, dy;
                if (j == 0)
                {
                    dx = fluidPts[1].X - fluidPts[0].X;
                    dy = fluidPts[1].Y - fluidPts[0].Y;
                }
                else if (j == fluidPts.Count - 1)
                {
                    dx = fluidPts[fluidPts.Count - 1].X - fluidPts[fluidPts.Count - 2].X;
                    dy = fluidPts[fluidPts.Count - 1].Y - fluidPts[fluidPts.Count - 2].Y;
                }
                else
                {
                    dx = fluidPts[j + 1].X - fluidPts[j - 1].X;
                    dy = fluidPts[j + 1].Y - fluidPts[j - 1].Y;
                }

                float mag = MathF.Sqrt(dx * dx + dy * dy);
                if (mag < 0.001f) mag = 1f;

                directions[j] = (dx / mag, dy / mag);
                leftNormals[j] = (-dy / mag, dx / mag);
            }

            // Curvature analysis (cross products indicating directional turns)
            var curvature = new float[fluidPts.Count];
            for (int j = 0; j < fluidPts.Count - 1; j++)
            {
                // The 2D cross product of consecutive unit tangents equals the sine of the turn
                // between them: positive when turning toward the left normal, negative toward the
                // right, and near zero on straights. The last sample copies its neighbour because
                // it has no successor.
                curvature[j] = directions[j].DX * directions[j + 1].DY - directions[j].DY * directions[j + 1].DX;
            }
            curvature[fluidPts.Count - 1] = curvature[fluidPts.Count - 2];

            // Smooth curvature to prevent hard-edged ribbon kinks
            var smoothedCurvature = new float[fluidPts.Count];
            // A centred box average over up to 25 samples (12 on each side) smooths the curvature,
            // with the window shortened at the array ends. For example, j = 3 averages indices
            // 0–15, which is 16 values.
            int kWindow = 12;
            for (int j = 0; j < fluidPts.Count; j++)
            {
                int start = Math.Max(0, j - kWindow);
                int end = Math.Min(fluidPts.Count, j + kWindow + 1);
                float sum = 0;
                for (int k = start; k < end; k++) sum += curvature[k];
                smoothedCurvature[j] = sum / (end - start);
            }

            // Widths and bank offsets
            var pointWidths = new float[fluidPts.Count];
            var bankLeft = new (float X, float Y)[fluidPts.Count];
            var bankRight = new (float X, float Y)[fluidPts.Count];
            var sandLeft = new (float X, float Y)[fluidPts.Count];
            var sandRight = new (float X, float Y)[fluidPts.Count];
            var dirtLeft = new (float X, float Y)[fluidPts.Count];
            var dirtRight = new (float X, float Y)[fluidPts.Count];
            var deepLeft = new (float X, float Y)[fluidPts.Count];
            var deepRight = new (float X, float Y)[fluidPts.Count];

            var oxbowPonds = new List<((float X, float Y) Position, float Width, float Height)>();

            // Dynamic base width per seed
            float baseRiverWidth = 32.0f + (float)rng.NextDouble() * 4f; // 32 - 36px width


            // Width grows with bend strength as base + 36t, where t = min(|curvature| × 450, 1). A
            // smoothed curvature of 0.001 adds 16.2, and anything from about 0.0022 up adds the
            // full 36, for at most 72 before lake widening.
            for (int j = 0; j < fluidPts.Count; j++)
            {
                var pt = fluidPts[j];
                var n = leftNormals[j];
                float curv = smoothedCurvature[j];
                float cV = Math.Abs(curv);
                float t = Math.Min(cV * 450f, 1f);

                float width = baseRiverWidth + t * 36f;

                // Widen up to 65px at source end / estuary end for expansive connections
                if (isSource && j > fluidPts.Count - 24)
                {
                    // A river ending at a lake widens over its last 23 samples, from 65/24 up to
                    // about 62.3 at the final point. A river leaving a lake widens over its first
                    // 24 samples, from the full 65 at j = 0 down to 65/24 at j = 23.
                    float tExp = (j - (fluidPts.Count - 24)) / 24f;
                    width += tExp * 65f;
                }
                else if (isMouth && j < 24)
                {
                    float tExp = (24 - j) / 24f;
                    width += tExp * 65f;
                }

                pointWidths[j] = width;
                float halfW = width * 0.5f;

                float sandL, sandR, dirtL, dirtR;
                // Outside a ±0.002 dead zone, the outer bank of a bend gets the wider strips: sand
                // of 8 + min(curvature × 500, 44), so 0.02 gives 18 and the 52 maximum is reached
                // at 0.088, with dirt reaching 16 beyond the sand. The inner bank gets 6 of sand
                // and dirt 9 beyond it, and straight stretches get 7 and 14 on both sides.
                if (curv > 0.002f) // Left Turn (Outer bank is LEFT, inner bank is RIGHT)
                {
                    sandL = 8f + Math.Min(curv * 500f, 44f);
                    sandR = 6f;
                    dirtL = sandL + 16f;
                    dirtR = sandR + 9f;
                }
                else if (curv < -0.002f) // Right Turn (Outer bank is RIGHT, inner bank is LEFT)
                {
                    sandL = 6f;
                    sandR = 8f + Math.Min(-curv * 500f, 44f);
                    dirtL = sandL + 9f;
                    dirtR = sandR + 16f;
                }
                else
                {
                    sandL = 7f;
                    sandR = 7f;
                    dirtL = 14f;
                    dirtR = 14f;
                }

                // All bank points are offset along the left normal from the centreline, positive
                // for left strips and negative for right, with each strip measured outward from
                // the half-width water edge.
                bankLeft[j] = (pt.X + n.NX * halfW, pt.Y + n.NY * halfW);
                bankRight[j] = (pt.X - n.NX * halfW, pt.Y - n.NY * halfW);

                sandLeft[j] = (pt.X + n.NX * (halfW + sandL), pt.Y + n.NY * (halfW + sandL));
                sandRight[j] = (pt.X - n.NX * (halfW + sandR), pt.Y - n.NY * (halfW + sandR));

                dirtLeft[j] = (pt.X + n.NX * (halfW + dirtL), pt.Y + n.NY * (halfW + dirtL));
                dirtRight[j] = (pt.X - n.NX * (halfW + dirtR), pt.Y - n.NY * (halfW + dirtR));

                // Point-bar asymmetry
                float pBar = Math.Clamp(-curv * 150f, -halfW * 0.3f, halfW * 0.3f);
                // The deep channel is a strip 1.04 × half-width wide whose centre shifts along the
                // left normal by −curvature × 150, clamped to 30% of the half-width. Example:
                // half-width 20 and curvature 0.02 give a shift of −3 (limit ±6), so deepLeft sits
                // at +7.4 and deepRight at −13.4.
                float barR = halfW * 0.52f;
                deepLeft[j] = (pt.X + n.NX * (pBar + barR), pt.Y + n.NY * (pBar + barR));
                deepRight[j] = (pt.X + n.NX * (pBar - barR), pt.Y + n.NY * (pBar - barR));
            }

            // Oxbow ponds on the outside of strong bends
            for (int j = 25; j < fluidPts.Count - 25; j += 40)
            {
                // Every 40th sample from index 25, stopping 25 before the end, is tested. A
                // smoothed curvature beyond ±0.0035 places a pond 90–125 units out on the side the
                // river turns toward, with at most three ponds per river.
                float curv = smoothedCurvature[j];
                if (Math.Abs(curv) > 0.0035f && oxbowPonds.Count < 3)
                {
                    float side = curv > 0f ? 1f : -1f;
                    float offset = 90f + (float)rng.NextDouble() * 35f;
                    float opX = fluidPts[j].X + leftNormals[j].NX * side * offset;
                    float opY = fluidPts[j].Y + leftNormals[j].NY * side * offset;

                    // Reject oxbow ponds that underlap inner habitable margins
                    if (opX > 300f && opX < 980f && opY > 140f && opY < 580f)
                    {
                        // A pond landing in the central rectangle (300–980 by 140–580) is dropped
                        // after its offset has already used a random draw, and the loop moves to
                        // the next tested sample.
                        continue;
                    }

                    // Pond width is 24–38 and height is 15–23.
                    float opW = 24f + (float)rng.NextDouble() * 14f;
                    float opH = 15f + (float)rng.NextDouble() * 8f;
                    oxbowPonds.Add(((opX, opY), opW, opH));
                }
            }

            // Clear cattails/reeds near estuary mouth to avoid overlap
            if (targetLake != null)
            {
                // The spline's first sample equals its start, and its last point is its end, so
                // mouthPos is the target lake's centre in both cases. Only reeds within 140 units
                // of that centre are removed.
                var mouthPos = isSource ? fluidPts[fluidPts.Count - 1] : fluidPts[0];
                targetLake.Reeds.RemoveAll(r => Distance(r, mouthPos) < 140f);
            }

            // Width holds only the base width; per-sample widths, including bend and lake
            // widening, are in PointWidths, and every bank array shares the indexing of Points.
            // Bridges starts empty.
            data.Rivers.Add(new RiverPath
            {
                Id = i + 1,
                Width = baseRiverWidth,
                Points = fluidPts.ToArray(),
                PointWidths = pointWidths,
                BankLeft = bankLeft,
                BankRight = bankRight,
                SandLeft = sandLeft,
                SandRight = sandRight,
                DirtLeft = dirtLeft,
                DirtRight = dirtRight,
                DeepLeft = deepLeft,
                DeepRight = deepRight,
                OxbowPonds = oxbowPonds,
                Bridges = new()
            });
        }
    }

    private static void GenerateRiverPath(List<(float X, float Y)> wps, (float X, float Y) startPt, (float X, float Y) endPt, Random rng, CityTerrainData data, bool isCapital = false)
    {
        // Appends the start, the meander control points and the end to wps, which already holds
        // the leading guide point. If start and end nearly coincide, only the start is appended
        // before returning.
        wps.Add(startPt);
        float totalDist = Distance(startPt, endPt);
        if (totalDist < 0.1f) return;

        // One interior point is added per 600 units of straight distance, clamped to 1–6. For
        // example, 2400 units give 4 points at 1/5, 2/5, 3/5 and 4/5 of the chord.
        int segments = Math.Max(1, Math.Min(6, (int)(totalDist / 600f)));
        
        float dxSeg = (endPt.X - startPt.X) / (segments + 1);
        float dySeg = (endPt.Y - startPt.Y) / (segments + 1);
        
        float dir = rng.Next(2) == 0 ? 1f : -1f;
        
        for (int j = 1; j <= segments; j++)
        {
            float linearX = startPt.X + dxSeg * j;
            float linearY = startPt.Y + dySeg * j;
            
            // dxSeg and dySeg form one step of the chord, so this perpendicular has length
            // 1/(segments + 1), and the sideways shift applied is offsetDist divided by segments +
            // 1. With 2400 units and 4 points, an offsetDist of 100–500 moves each point 20–100
            // units off the chord.
            float normalX = -dySeg / totalDist;
            float normalY = dxSeg / totalDist;
            
            // The offset amplitude is capped at 400 and the jitter at 80 (±40 per axis); for short
            // chords both shrink with the distance.
            float offsetAmp = Math.Min(400f, totalDist * 0.25f);
            float offsetDist = (100f + (float)rng.NextDouble() * offsetAmp) * dir;
            float jitter = Math.Min(80f, totalDist * 0.05f);
            
            float meanderX = linearX + normalX * offsetDist + (float)(rng.NextDouble() - 0.5) * jitter;
            float meanderY = linearY + normalY * offsetDist + (float)(rng.NextDouble() - 0.5) * jitter;
            
            // Avoid crossing central arenas
            float safeLeft = isCapital ? 140f : 240f;
            // Meander points inside a central rectangle, which is wider and taller when isCapital
            // is set, are moved to its top edge if above y = 540 and to its bottom edge otherwise.
            // Only these control points are tested, not the interpolated curve between them.
            float safeRight = isCapital ? 1140f : 1040f;
            float safeTop = isCapital ? 40f : 180f;
            float safeBottom = isCapital ? 980f : 900f;
            if (meanderX > safeLeft && meanderX < safeRight && meanderY > safeTop && meanderY < safeBottom)
            {
                if (meanderY < 540f)
                    meanderY = Math.Min(meanderY, safeTop);
                else
                    meanderY = Math.Max(meanderY, safeBottom);
            }
            
            wps.Add((meanderX, meanderY));
            
            // The side flips with 80% chance after each point, giving mostly alternating bends.
            if (rng.NextDouble() > 0.2) dir = -dir;
        }
        
        wps.Add(endPt);
    }

    /// <summary>
    /// Rebuilds data.Props; clearing it first means a second call on the same data replaces the
    /// props rather than adding to them. Scatter areas are the realm shrunk by 500 per side.
    /// Candidates rejected by IsForbidden are dropped without retry, so the counts below are upper
    /// bounds, and rejections still consume random draws.
    /// </summary>
    private static void GenerateProps(CityTerrainData data, Random rng)
    {
        // 1. Clear existing props
        data.Props.Clear();

        // 2. Dense, stratified forest
        float minX = data.RealmMinX + 500f;
        float maxX = data.RealmMaxX - 500f;
        float minY = data.RealmMinY + 500f;
        float maxY = data.RealmMaxY - 500f;

        // A. Forest clusters (420)
        int pineClusters = 420;
        for (int c = 0; c < pineClusters; c++)
        {
            float cx = (float)(minX + rng.NextDouble() * (maxX - minX));
            float cy = (float)(minY + rng.NextDouble() * (maxY - minY));

            // Skip excluding radius
            if (IsForbidden(cx, cy, 20f, data, rng)) continue;

            // A cluster centre must pass with a 20-unit buffer. Its 2–4 trees are then scattered
            // within ±65 per axis and each is checked with no buffer, so single trees can stand
            // nearer water than their centre.
            int cluster = rng.Next(2, 5); // 2 to 4 per cluster (420 * 3.0 = ~1260)
            for (int i = 0; i < cluster; i++)
            {
                float offX = (float)((rng.NextDouble() * 2.0 - 1.0) * 65.0);
                float offY = (float)((rng.NextDouble() * 2.0 - 1.0) * 65.0);

                float px = cx + offX;
                float py = cy + offY;

                if (IsForbidden(px, py, 0f, data, rng)) continue;

                data.Props.Add(new CityTerrainProp
                {
                    Type = GetTreeType(data.Biome, rng),
                    X = px,
                    Y = py,
                    Scale = 0.85f + (float)rng.NextDouble() * 0.35f,
                    Variant = rng.Next(4)
                });
            }

            // Occasional shrub or bush
            if (rng.NextDouble() < 0.4)
            {
                // 40% of clusters also add one shrub or bush within ±75 of the centre.
                var ox = cx + (float)((rng.NextDouble() * 2.0 - 1.0) * 75.0);
                var oy = cy + (float)((rng.NextDouble() * 2.0 - 1.0) * 75.0);
                if (!IsForbidden(ox, oy, 0f, data, rng))
                {
                    data.Props.Add(new CityTerrainProp
                    {
                        Type = rng.Next(2) == 0 ? CityPropType.Shrub : CityPropType.Bush,
                        X = ox,
                        Y = oy,
                        Scale = 0.85f + (float)rng.NextDouble() * 0.3f,
                        Variant = rng.Next(4)
                    });
                }
            }
        }

        // C. Isolated large trees across open world (140)
        int isolatedTrees = 140;
        for (int i = 0; i < isolatedTrees; i++)
        {
            var px = (float)(minX + rng.NextDouble() * (maxX - minX));
            var py = (float)(minY + rng.NextDouble() * (maxY - minY));
            // Isolated trees need a 30-unit buffer and are larger, at scale 1.05–1.45 against
            // 0.85–1.20 in clusters.
            if (IsForbidden(px, py, 30f, data, rng)) continue;

            data.Props.Add(new CityTerrainProp
            {
                Type = GetTreeType(data.Biome, rng),
                X = px,
                Y = py,
                Scale = 1.05f + (float)rng.NextDouble() * 0.4f,
                Variant = rng.Next(4)
            });
        }

        // D. Animal herds and packs (95)
        int herds = 95;
        for (int h = 0; h < herds; h++)
        {
            var cx = (float)(minX + rng.NextDouble() * (maxX - minX));
            var cy = (float)(minY + rng.NextDouble() * (maxY - minY));
            // Herd centres need a 40-unit buffer. Members scatter within ±45 and are checked one
            // by one, so a herd can come out smaller than its drawn size, or empty.
            if (IsForbidden(cx, cy, 40f, data, rng)) continue;

            var herdType = GetHerdAnimal(data.Biome, rng);
            // Upper bounds are exclusive, giving sheep 3–6, deer 2–4, wild horses and boars 2–3,
            // and rabbits 3–5; any other type gets 2.
            int herdSize = herdType switch
            {
                CityPropType.Sheep => rng.Next(3, 7),
                CityPropType.Deer => rng.Next(2, 5),
                CityPropType.WildHorse => rng.Next(2, 4),
                CityPropType.WildBoar => rng.Next(2, 4),
                CityPropType.Rabbit => rng.Next(3, 6),
                _ => 2
            };

            for (int i = 0; i < herdSize; i++)
            {
                var dx = (float)((rng.NextDouble() * 2.0 - 1.0) * 45.0);
                var dy = (float)((rng.NextDouble() * 2.0 - 1.0) * 45.0);
                
                float px = cx + dx;
                float py = cy + dy;
                if (IsForbidden(px, py, 0f, data, rng)) continue;

                data.Props.Add(new CityTerrainProp
                {
                    Type = herdType,
                    X = px,
                    Y = py,
                    Scale = 0.85f + (float)rng.NextDouble() * 0.25f,
                    Variant = rng.Next(4)
                });
            }
        }

        // E. Boulders (360)
        int brushes = 360;
        // Boulders, logs, saplings and ferns are placed singly with no buffer and are kept only
        // out of the forbidden areas themselves.
        for (int b = 0; b < brushes; b++)
        {
            var px = (float)(minX + rng.NextDouble() * (maxX - minX));
            var py = (float)(minY + rng.NextDouble() * (maxY - minY));
            if (IsForbidden(px, py, 0f, data, rng)) continue;

            data.Props.Add(new CityTerrainProp
            {
                Type = CityPropType.Boulder,
                X = px,
                Y = py,
                Scale = 0.8f + (float)rng.NextDouble() * 0.5f,
                Variant = rng.Next(4)
            });
        }

        // F. Fallen logs (150)
        int logs = 150;
        for (int i = 0; i < logs; i++)
        {
            var px = (float)(minX + rng.NextDouble() * (maxX - minX));
            var py = (float)(minY + rng.NextDouble() * (maxY - minY));
            if (IsForbidden(px, py, 0f, data, rng)) continue;

            data.Props.Add(new CityTerrainProp
            {
                Type = CityPropType.FallenLog,
                X = px,
                Y = py,
                Scale = 0.9f + (float)rng.NextDouble() * 0.35f,
                Variant = rng.Next(4)
            });
        }

        // G. Saplings and ferns (320)
        int shrubs = 320;
        for (int s = 0; s < shrubs; s++)
        {
            var px = (float)(minX + rng.NextDouble() * (maxX - minX));
            var py = (float)(minY + rng.NextDouble() * (maxY - minY));
            if (IsForbidden(px, py, 0f, data, rng)) continue;

            data.Props.Add(new CityTerrainProp
            {
                Type = rng.Next(2) == 0 ? CityPropType.Sapling : CityPropType.Fern,
                X = px,
                Y = py,
                Scale = 0.8f + (float)rng.NextDouble() * 0.35f,
                Variant = rng.Next(4)
            });
        }

        // 3. River-bank cattails, bushes and flowers
        foreach (var river in data.Rivers)
        {
            // Bank props skip rivers with fewer than 10 points, start at index 5 and stride 12–21
            // samples, so they stay at least five samples from each end. They do not go through
            // IsForbidden and avoid only a central rectangle, so they can land near lakes or other
            // props.
            if (river.Points.Length < 10) continue;
            for (int i = 5; i < river.Points.Length - 5; i += rng.Next(12, 22))
            {
                var pt = river.Points[i];
                var halfW = (i < river.PointWidths.Length ? river.PointWidths[i] : river.Width) * 0.5f;
                
                // Estimate a normal direction vector for offset placement
                float dx = 0f, dy = 0f;
                if (i < river.Points.Length - 1)
                {
                    dx = river.Points[i + 1].X - pt.X;
                    dy = river.Points[i + 1].Y - pt.Y;
                }
                else
                {
                    dx = pt.X - river.Points[i - 1].X;
                    dy = pt.Y - river.Points[i - 1].Y;
                }
                // The normal comes from the forward difference to the next sample; i stays below
                // Length − 5, so that sample always exists.
                float mag = (float)Math.Sqrt(dx * dx + dy * dy);
                if (mag < 0.001f) mag = 1f;
                float nx = -dy / mag;
                float ny = dx / mag;

                // Place bank props just outside the water line on either side
                int side = rng.Next(2);
                // An offset of 1.05 × half-width puts the prop just past the water edge on a
                // random side; for example, width 40 places it 21 units from the centreline.
                float offset = side == 0 ? halfW * 1.05f : -halfW * 1.05f;
                
                float finalX = pt.X + nx * offset;
                float finalY = pt.Y + ny * offset;

                // Skip center of arenas
                if (finalX > 240f && finalX < 1040f && finalY > 120f && finalY < 620f) continue;

                // Chance for taller cattails, bushes, or flowers
                int r = rng.Next(100);
                // On a 0–99 roll, the split is 55% cattail, 25% bush and 20% flower.
                var pType = r < 55 ? CityPropType.Cattail : (r < 80 ? CityPropType.Bush : CityPropType.Flower);

                data.Props.Add(new CityTerrainProp
                {
                    Type = pType,
                    X = finalX,
                    Y = finalY,
                    Scale = 0.85f + (float)rng.NextDouble() * 0.35f,
                    Variant = rng.Next(4)
                });
            }
        }

        // 4. Lake shoreline cattails, bushes and flowers
        foreach (var lake in data.Lakes)
        {
            // Lakes without a computed shore polygon are skipped.
            if (lake.ShorePolygon == null || lake.ShorePolygon.Length == 0) continue;

            // Each lake gets 16–27 shore props, each placed at a random ShorePolygon vertex nudged
            // up to 20 units per axis, so some can end up on sand or over water. The split is 50%
            // cattail, 30% bush and 20% flower.
            int lakeProps = rng.Next(16, 28);
            for (int l = 0; l < lakeProps; l++)
            {
                int idx = rng.Next(lake.ShorePolygon.Length);
                var pt = lake.ShorePolygon[idx];
                
                float offsetX = (float)((rng.NextDouble() * 2.0 - 1.0) * 20.0);
                float offsetY = (float)((rng.NextDouble() * 2.0 - 1.0) * 20.0);
                
                float finalX = pt.X + offsetX;
                float finalY = pt.Y + offsetY;

                if (finalX > 240f && finalX < 1040f && finalY > 120f && finalY < 620f) continue;

                int r = rng.Next(100);
                var pType = r < 50 ? CityPropType.Cattail : (r < 80 ? CityPropType.Bush : CityPropType.Flower);

                data.Props.Add(new CityTerrainProp
                {
                    Type = pType,
                    X = finalX,
                    Y = finalY,
                    Scale = 0.85f + (float)rng.NextDouble() * 0.35f,
                    Variant = rng.Next(4)
                });
            }
        }
    }

    /// <summary>
    /// Calculates distance between two points.
    /// </summary>
    private static float Distance((float X, float Y) a, (float X, float Y) b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        // Euclidean distance, computed in double by Math.Sqrt and narrowed to float.
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Intersects two line segments p1-p2 and p3-p4 to find the intersection coordinates.
    /// </summary>
    private static bool LinesIntersect((float X, float Y) p1, (float X, float Y) p2,
                                       (float X, float Y) p3, (float X, float Y) p4,
                                       out (float X, float Y) intersection)
    {
        intersection = (0, 0);
        // det is the cross product of the two direction vectors. Near zero means parallel or
        // collinear segments, which are reported as no intersection even when they overlap.
        float det = (p2.X - p1.X) * (p4.Y - p3.Y) - (p2.Y - p1.Y) * (p4.X - p3.X);
        if (Math.Abs(det) < 0.0001f) return false;

        // t1 and t2 are positions along p1→p2 and p3→p4, and both must lie in 0–1 with the ends
        // included. Example: (0,0)→(2,2) against (0,2)→(2,0) gives det −8, t1 = t2 = 0.5, and
        // intersection (1,1).
        float t1 = ((p3.X - p1.X) * (p4.Y - p3.Y) - (p3.Y - p1.Y) * (p4.X - p3.X)) / det;
        float t2 = ((p3.X - p1.X) * (p2.Y - p1.Y) - (p3.Y - p1.Y) * (p2.X - p1.X)) / det;

        if (t1 >= 0 && t1 <= 1 && t2 >= 0 && t2 <= 1)
        {
            intersection = (p1.X + t1 * (p2.X - p1.X), p1.Y + t1 * (p2.Y - p1.Y));
            return true;
        }

        return false;
    }

    private static float CatmullT(float tPrev, (float X, float Y) pA, (float X, float Y) pB, float alpha)
    {
        float dist = Distance(pA, pB);
        // Adds the chord length raised to alpha to the previous knot; points under 0.001 apart add
        // 1 instead, so no knot interval is zero. For example, points 100 apart with alpha 0.5 add
        // 10.
        return tPrev + (dist > 0.001f ? MathF.Pow(dist, alpha) : 1f);
    }

    private static (float X, float Y) GetPointOnEdge(int edge, Random rng, float minX, float maxX, float minY, float maxY)
    {
        // Edge 0 is the minY side, 1 the maxX side, 2 the maxY side, and any other value the minX
        // side, each with a uniform position along it.
        switch (edge)
        {
            case 0: return (minX + (float)rng.NextDouble() * (maxX - minX), minY);
            case 1: return (maxX, minY + (float)rng.NextDouble() * (maxY - minY));
            case 2: return (minX + (float)rng.NextDouble() * (maxX - minX), maxY);
            default: return (minX, minY + (float)rng.NextDouble() * (maxY - minY));
        }
    }

    private static bool IsForbidden(float px, float py, float buffer, CityTerrainData data, Random rng)
    {
        // The central rectangle, 240–1060 by 120–620, grows by buffer on every side; for example,
        // buffer 40 rejects x from 200 to 1100 within the widened Y range.
        if (px > 240f - buffer && px < 1060f + buffer && py > 120f - buffer && py < 620f + buffer) return true;
        foreach (var l in data.Lakes)
        {
            // The lake test uses only the base ellipse, with both radii grown by buffer, and
            // compares the normalised squared distance to 1.05. This extends the ellipse by about
            // 2.5%, and lobes reaching past it are not covered.
            float dx = (px - l.Center.Item1) / (l.RadiusX + buffer);
            float dy = (py - l.Center.Item2) / (l.RadiusY + buffer);
            if (dx * dx + dy * dy < 1.05f) return true;
        }
        foreach (var r in data.Rivers)
        {
            if (r.Points == null || r.Points.Length == 0) continue;
            // Every second river sample is tested against half its width plus 16 plus buffer;
            // width 40 with buffer 20 rejects points closer than 56 units.
            for (int i = 0; i < r.Points.Length; i += 2)
            {
                var rw = i < r.PointWidths.Length ? r.PointWidths[i] : r.Width;
                if (Distance((px, py), r.Points[i]) < (rw * 0.5f + 16f + buffer)) return true;
            }
        }
        return false;
    }

    private static CityPropType GetTreeType(CityBiomeType biome, Random rng)
    {
        // r is 0–99, so each threshold is a percentage: FantasyForest, for example, yields 40%
        // fantasy trees, 35% pines and 25% willows. Some biomes return shrubs, stumps or fallen
        // logs, which callers place like trees, and biomes without a case fall to 45% pine, 30%
        // oak and 25% green pine.
        int r = rng.Next(100);
        switch (biome)
        {
            case CityBiomeType.FantasyForest:
                return r < 40 ? CityPropType.TreeFantasy : (r < 75 ? CityPropType.TreePine : CityPropType.TreeWillow);
            case CityBiomeType.SnowMountains:
                return r < 75 ? CityPropType.TreeSnowPine : CityPropType.TreePineGreen;
            case CityBiomeType.Desert:
                return r < 65 ? CityPropType.PalmTree : CityPropType.Shrub;
            case CityBiomeType.AridSteppe:
                return r < 60 ? CityPropType.TreePineGreen : CityPropType.Shrub;
            case CityBiomeType.SciFiCity:
                return r < 50 ? CityPropType.LogStump : CityPropType.FallenLog;
            case CityBiomeType.AutumnValley:
                return r < 55 ? CityPropType.TreeAutumn : CityPropType.TreeOak;
            case CityBiomeType.EmeraldGlade:
                return r < 50 ? CityPropType.TreeFantasy : CityPropType.TreePine;
            case CityBiomeType.HighlandRidge:
                return r < 65 ? CityPropType.TreePineGreen : CityPropType.TreeOak;
            case CityBiomeType.SunlitPlateau:
                return r < 55 ? CityPropType.TreePine : CityPropType.TreePineGreen;
            case CityBiomeType.DarkRealm:
                return r < 60 ? CityPropType.TreeDark : CityPropType.DeadTree;
            default:
                return r < 45 ? CityPropType.TreePine : (r < 75 ? CityPropType.TreeOak : CityPropType.TreePineGreen);
        }
    }

    private static CityPropType GetHerdAnimal(CityBiomeType biome, Random rng)
    {
        // The same percentage scheme applies here: AutumnValley and AridSteppe share 55% horses,
        // 25% boars and 20% rabbits. Unlisted biomes get 45% sheep, 30% deer, 15% horses and 10%
        // rabbits.
        int r = rng.Next(100);
        switch (biome)
        {
            case CityBiomeType.HighlandRidge:
                return r < 50 ? CityPropType.Deer : (r < 80 ? CityPropType.Sheep : CityPropType.WildBoar);
            case CityBiomeType.SnowMountains:
                return r < 50 ? CityPropType.Sheep : (r < 80 ? CityPropType.Deer : CityPropType.WildBoar);
            case CityBiomeType.AutumnValley:
            case CityBiomeType.AridSteppe:
                return r < 55 ? CityPropType.WildHorse : (r < 80 ? CityPropType.WildBoar : CityPropType.Rabbit);
            default:
                return r < 45 ? CityPropType.Sheep : (r < 75 ? CityPropType.Deer : (r < 90 ? CityPropType.WildHorse : CityPropType.Rabbit));
        }
    }
}
