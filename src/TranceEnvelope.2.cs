/*
 * Maps time elapsed in a trance to an intensity: a rise from .12 to .30, a climb to .85, a pulsing
 * plateau up to .95, then a fade to 0.
 */
using System;

namespace VikingMushrooms.Systems;

public static class TranceEnvelope
{
    private static float Smooth(float x)
    {
        x = Math.Max(0, Math.Min(1, x));
        // Smoothstep of x after clamping it to 0..1.
        return x * x * (3 - 2 * x);
    }

    public static float Evaluate(double elapsed, double duration)
    {
        if (duration <= 0 || elapsed < 0 || elapsed >= duration) return 0;
        float t = (float)(elapsed / duration);
        if (t < .10f) return .12f + .18f * Smooth(t / .10f);
        if (t < .60f) return .30f + .55f * Smooth((t - .10f) / .50f);
        if (t < .85f) return .85f + .10f * (float)Math.Pow(Math.Sin((t - .60f) / .25f * Math.PI * 2), 2);
        return .85f * (1 - Smooth((t - .85f) / .15f));
    }
}
