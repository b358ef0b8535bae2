// Stand-in for the game engine's Mathf and Random: float helpers as the engine defines them; Random.Range's int form excludes its top.
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;

    public static float Abs(float f) => MathF.Abs(f);
    public static int Abs(int i) => Math.Abs(i);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static bool Approximately(float a, float b)
        => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);

    public static float DeltaAngle(float current, float target)
    {
        var d = Repeat(target - current, 360);
        return d > 180 ? d - 360 : d;
    }

    // A critically damped spring toward the target, its speed capped at maxSpeed.
    public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        smoothTime = Max(0.0001f, smoothTime);
        var omega = 2f / smoothTime;
        var x = omega * deltaTime;
        var decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        var goal = target;
        var maxChange = maxSpeed * smoothTime;
        var change = Clamp(current - target, -maxChange, maxChange);
        target = current - change;
        var temp = (currentVelocity + omega * change) * deltaTime;
        currentVelocity = (currentVelocity - omega * temp) * decay;
        var result = target + (change + temp) * decay;
        if (goal - current > 0 == result > goal)
        {
            result = goal;
            currentVelocity = 0;
        }
        return result;
    }

    public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        => SmoothDamp(current, current + DeltaAngle(current, target), ref currentVelocity, smoothTime, maxSpeed, deltaTime);

    // Smooth gradient noise in 0..1.
    public static float PerlinNoise(float x, float y)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi, u = Fade(fx), v = Fade(fy);
        var a = Lerp(Grad(xi, yi, fx, fy), Grad(xi + 1, yi, fx - 1, fy), u);
        var b = Lerp(Grad(xi, yi + 1, fx, fy - 1), Grad(xi + 1, yi + 1, fx - 1, fy - 1), u);
        return Clamp01(0.5f + Lerp(a, b, v) * 0.7f);
    }

    static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    static float Grad(int ix, int iy, float dx, float dy)
    {
        var h = (uint)(ix * 374761393 + iy * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        var angle = (h & 0xffff) / 65536f * 2 * PI;
        return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
    }
}

public static class Random
{
    // Seeded the same on every start, so a run can be repeated.
    static readonly System.Random rng = new(1);

    /// <summary>
    /// NextDouble stays below 1, so value and the float Range never reach their top here. Unity
    /// documents both as inclusive of 1 and of max.
    /// </summary>
    public static float value => (float)rng.NextDouble();
    public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
}
