/*
 * Clamps yaw to 30 and pitch to 12 degrees either way, smoothstep-fading both to zero as absolute
 * yaw goes from 65 to 100.
 */
using System;

namespace VikingMushrooms.Systems
{
    internal static class EitrGazeLimits
    {
        internal static float Attention(float yaw) { float t = Math.Max(0, Math.Min(1, (Math.Abs(yaw)-65)/35)); return 1-t*t*(3-2*t); }
        internal static float Yaw(float angle) { return Math.Max(-30, Math.Min(30, angle))*Attention(angle); }
        internal static float Pitch(float angle, float yaw) { return Math.Max(-12, Math.Min(12, angle))*Attention(yaw); }
    }
}
