// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

/// <summary>
/// Noise gives 0 for every point, and FastNoiseLite replaces Sample with seeded fractal noise.
/// </summary>
public class Noise : Resource
{
    public float GetNoise2D(float x, float y) => Sample(x, y);

    internal virtual float Sample(float x, float y) => 0;
}

// Deterministic gradient noise in [-1, 1] from the seed: Perlin or 2D simplex with five octaves of
// fractal Brownian motion, as Godot's defaults; the values are not Godot's own.
public class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum : long
    {
        SimplexSmooth = 1,
        Perlin = 3,
    }

    private const int PrimeX = 501125321;
    private const int PrimeY = 1136930381;
    private const int Octaves = 5;
    private static readonly float[] GradX = { 1, -1, 0, 0, 0.70710678f, -0.70710678f, 0.70710678f, -0.70710678f };
    private static readonly float[] GradY = { 0, 0, 1, -1, 0.70710678f, 0.70710678f, -0.70710678f, -0.70710678f };

    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;

    internal override float Sample(float x, float y)
    {
        x *= Frequency;
        y *= Frequency;
        float sum = 0, amplitude = 1, bounding = 0;
        for (int octave = 0; octave < Octaves; octave++)
        {
            int seed = Seed + octave;
            // Five octaves, gain 0.5 and lacunarity 2 are fixed here, where Godot exposes them as
            // fractal properties. Every NoiseType other than Perlin gives simplex noise.
            sum += amplitude * (NoiseType == NoiseTypeEnum.Perlin ? Perlin(seed, x, y) : Simplex(seed, x, y));
            bounding += amplitude;
            amplitude *= 0.5f;
            x *= 2;
            y *= 2;
        }
        return Math.Clamp(sum / bounding, -1f, 1f);
    }

    private static float Gradient(int seed, int xPrimed, int yPrimed, float dx, float dy)
    {
        int hash = (seed ^ xPrimed ^ yPrimed) * 0x27d4eb2d;
        hash ^= hash >> 15;
        int g = hash & 7;
        return dx * GradX[g] + dy * GradY[g];
    }

    private static float Perlin(int seed, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float dx0 = x - x0, dy0 = y - y0, dx1 = dx0 - 1, dy1 = dy0 - 1;
        float u = dx0 * dx0 * dx0 * (dx0 * (dx0 * 6 - 15) + 10);
        float v = dy0 * dy0 * dy0 * (dy0 * (dy0 * 6 - 15) + 10);
        int xp0 = x0 * PrimeX, yp0 = y0 * PrimeY, xp1 = xp0 + PrimeX, yp1 = yp0 + PrimeY;
        float a = Lerp(Gradient(seed, xp0, yp0, dx0, dy0), Gradient(seed, xp1, yp0, dx1, dy0), u);
        float b = Lerp(Gradient(seed, xp0, yp1, dx0, dy1), Gradient(seed, xp1, yp1, dx1, dy1), u);
        return Lerp(a, b, v) * 1.4142135f;
    }

    private static float Simplex(int seed, float x, float y)
    {
        const float F2 = 0.36602540f, G2 = 0.21132487f;
        float s = (x + y) * F2;
        int i = (int)MathF.Floor(x + s), j = (int)MathF.Floor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t), y0 = y - (j - t);
        int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
        float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
        float x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
        int ip = i * PrimeX, jp = j * PrimeY;
        float n = Corner(seed, ip, jp, x0, y0)
            + Corner(seed, ip + i1 * PrimeX, jp + j1 * PrimeY, x1, y1)
            + Corner(seed, ip + PrimeX, jp + PrimeY, x2, y2);
        return n * 70f;
    }

    private static float Corner(int seed, int xPrimed, int yPrimed, float dx, float dy)
    {
        float a = 0.5f - dx * dx - dy * dy;
        return a <= 0 ? 0 : a * a * a * a * Gradient(seed, xPrimed, yPrimed, dx, dy);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
