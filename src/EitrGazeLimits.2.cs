/*
 * Gaze yaw is clamped to ±30° and pitch to ±12°, both scaled by a smoothstep that is 1 up to |yaw|
 * 65° and 0 from 100°. For example, yaw 82.5° gives 0.5.
 */
using System;
namespace VikingMushrooms.Systems;
internal static class EitrGazeLimits
{
    internal static float Attention(float yaw) { float t = Math.Max(0f,Math.Min(1f,(Math.Abs(yaw)-65f)/35f)); return 1f-t*t*(3f-2f*t); }
    internal static float Yaw(float angle) { return Math.Max(-30f,Math.Min(30f,angle))*Attention(angle); }
    internal static float Pitch(float angle, float yaw) { return Math.Max(-12f,Math.Min(12f,angle))*Attention(yaw); }
}
