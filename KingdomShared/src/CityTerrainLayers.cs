/*
 * Data classes for city terrain: cliff plateaus with terraces, waterfalls, rivers with banded edge
 * polygons and bridges, lakes made of rotated elliptical lobes, roads and props. Most are plain
 * property holders whose arrays and lists start empty rather than null. LakeBody holds the only
 * logic. GetDistanceFactor returns a normalised distance, about 1 at the ellipse edge, that blends
 * the lobes with SmoothMin and adds an angular wobble seeded by Id.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared;

public class CliffLayer
{
    public float Height { get; set; }
    public (float X, float Y)[] PlateauPolygon { get; set; } = [];
    public (float X, float Y)[] CliffFacePolygon { get; set; } = [];
    public (float X, float Y)[] ShadowPolygon { get; set; } = [];
}

public class CliffPlateau
{
    public int Id { get; set; }
    /// <summary>
    /// Default height of 24 for a plateau whose height is not set.
    /// </summary>
    public float Height { get; set; } = 24f;
    public (float X, float Y)[] PlateauPolygon { get; set; } = [];
    public (float X, float Y)[] CliffFacePolygon { get; set; } = [];
    public (float X, float Y)[] ShadowPolygon { get; set; } = [];
    public List<CliffLayer> Terraces { get; set; } = [];
    public (float X, float Y) RampStart { get; set; }
    public (float X, float Y) RampEnd { get; set; }
}

public class Waterfall
{
    public (float X, float Y) Position { get; set; }
    public float Width { get; set; }
    public float DropHeight { get; set; }
    public float Angle { get; set; }
}

public class BridgeLocation
{
    public (float X, float Y) Position { get; set; }
    public float Angle { get; set; }
    public float Width { get; set; } = 28f;
    public float Length { get; set; } = 42f;
}

public class RiverPath
{
    public int Id { get; set; }
    public float Width { get; set; } = 28f;
    public (float X, float Y)[] Points { get; set; } = [];
    public float[] PointWidths { get; set; } = [];

    public (float X, float Y)[] BankLeft { get; set; } = [];
    public (float X, float Y)[] BankRight { get; set; } = [];

    public (float X, float Y)[] SandLeft { get; set; } = [];
    public (float X, float Y)[] SandRight { get; set; } = [];

    public (float X, float Y)[] DirtLeft { get; set; } = [];
    public (float X, float Y)[] DirtRight { get; set; } = [];

    public (float X, float Y)[] DeepLeft { get; set; } = [];
    public (float X, float Y)[] DeepRight { get; set; } = [];

    /// <summary>
    /// Each pond is stored as a centre, a radius and an angle.
    /// </summary>
    public List<((float X, float Y) Center, float Radius, float Angle)> OxbowPonds { get; set; } = new();
    public List<BridgeLocation> Bridges { get; set; } = new();
}

public class LakeLobe
{
    public (float X, float Y) Center { get; set; }
    public float RadiusX { get; set; }
    public float RadiusY { get; set; }
    public float Angle { get; set; }
}

public class LakeBody
{
    public int Id { get; set; }
    public (float X, float Y) Center { get; set; }
    public float RadiusX { get; set; }
    public float RadiusY { get; set; }
    public List<LakeLobe> Lobes { get; set; } = new();
    public (float X, float Y)[] SandPolygon { get; set; } = [];
    public (float X, float Y)[] ShorePolygon { get; set; } = [];
    public (float X, float Y)[] DeepPolygon { get; set; } = [];
    public List<(float X, float Y, float Rot)> LilyPads { get; set; } = [];
    public List<(float X, float Y)> Reeds { get; set; } = [];

    /// <summary>
    /// Below 1 is roughly inside the lake and above 1 outside, measured in radii rather than world
    /// units.
    /// </summary>
    public float GetDistanceFactor(float px, float py)
    {
        // With no lobes this is plain ellipse distance from Center, with no radius floor and no
        // wobble. A point at (Center.X+RadiusX, Center.Y) gives exactly 1.
        if (Lobes == null || Lobes.Count == 0)
        {
            var dx = px - Center.X;
            var dy = py - Center.Y;
            return (float)Math.Sqrt((dx * dx) / (RadiusX * RadiusX) + (dy * dy) / (RadiusY * RadiusY));
        }
        
        float minDistance = float.MaxValue;
        for (int i = 0; i < Lobes.Count; i++)
        {
            var lobe = Lobes[i];
            var dx = px - lobe.Center.X;
            var dy = py - lobe.Center.Y;
            // Rotating by -Angle moves the offset into the lobe's frame, so RadiusX lies along the
            // lobe's tilted axis.
            var cos = (float)Math.Cos(-lobe.Angle);
            var sin = (float)Math.Sin(-lobe.Angle);
            var lx = dx * cos - dy * sin;
            var ly = dx * sin + dy * cos;
            
            // Radii are floored at 10 before dividing.
            float rx = Math.Max(10f, lobe.RadiusX);
            float ry = Math.Max(10f, lobe.RadiusY);
            
            float ldist = (float)Math.Sqrt((lx * lx) / (rx * rx) + (ly * ly) / (ry * ry));
            
            // The first lobe sets the starting value, and each later lobe is blended in with a
            // soft union.
            if (i == 0)
            {
                minDistance = ldist;
            }
            else
            {
                // Smooth minimum to create an organic blobby boundary
                float k = 0.35f; // Soft union factor
                minDistance = SmoothMin(minDistance, ldist, k);
            }
        }
        
        // Add a subtle, deterministic irregular sine/cosine wave to make the perimeter organic
        var angle = (float)Math.Atan2(py - Center.Y, px - Center.X);
        // The three amplitudes add up to 0.24, so the wobble shifts the result by at most ±0.24.
        // The angle is measured from the body's Center, and Id sets the phase, so lakes with
        // different Ids get different outlines. The same inputs always give the same value.
        var irregular = 0.12f * (float)Math.Sin(angle * 3d + Id * 1.7) +
                        0.08f * (float)Math.Cos(angle * 5d + Id * 2.3) +
                        0.04f * (float)Math.Sin(angle * 11d + Id * 0.9);
                        
        return minDistance + irregular;
    }

    internal static float SmoothMin(float a, float b, float k)
    {
        // h is 1 when b ≥ a+k (result a) and 0 when b ≤ a−k (result b). Between those, the values
        // are mixed and k*h*(1−h) is subtracted, so the result dips below both. Example: a=b=1,
        // k=0.35 gives h=0.5 and 1 − 0.35*0.25 = 0.9125.
        float h = Math.Clamp(0.5f + 0.5f * (b - a) / k, 0f, 1f);
        return b * (1f - h) + a * h - k * h * (1f - h);
    }
}

public class CityRoadPath
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Roads without a set width are 20 wide.
    /// </summary>
    public float Width { get; set; } = 20f;
    public (float X, float Y)[] Points { get; set; } = [];
}

public class CityTerrainProp
{
    public CityPropType Type { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Scale { get; set; } = 1.0f;
    /// <summary>
    /// Variant starts at 0 and Scale at 1.0 unless set.
    /// </summary>
    public int Variant { get; set; } = 0; 
}
