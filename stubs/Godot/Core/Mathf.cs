// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

/// <summary>
/// Static int, float and double helpers: some pass straight to System.Math or MathF, while Clamp,
/// Min, Max, Lerp, DegToRad and SmoothStep are written out in full, and the approximate tests
/// compare against the fixed 1e-6 Epsilon, which IsEqualApprox scales by the size of its first
/// argument.
/// </summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);

    public static float Ceil(float s) => MathF.Ceiling(s);
    public static double Ceil(double s) => Math.Ceiling(s);

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);

    public static float DegToRad(float deg) => deg * (MathF.PI / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);

    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
    public static bool IsZeroApprox(double s) => Math.Abs(s) < Epsilon;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Math.Max(Epsilon * Math.Abs(a), Epsilon);
        return Math.Abs(a - b) < tolerance;
    }

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;

    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);

    public static float Round(float s) => MathF.Round(s);
    public static double Round(double s) => Math.Round(s);

    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static int RoundToInt(double s) => (int)Math.Round(s);

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3 - 2 * x);
    }

    public static double SmoothStep(double from, double to, double weight)
    {
        if (Math.Abs(from - to) < Epsilon) return from;
        double x = Clamp((weight - from) / (to - from), 0.0, 1.0);
        return x * x * (3 - 2 * x);
    }

    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
}
