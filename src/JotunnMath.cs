/*
 * Pure float math for the trance with no Unity types, using System.Math throughout.
 */
namespace VikingMushrooms.Systems;
public static class JotunnMath
{
    public static float Momentum(float value,float max,float gain,float decay,bool moving,float dt)
    {
        if(float.IsNaN(value)||float.IsInfinity(value))value=0;
        // The time step is clamped to 0..0.25 and the result to 0..max. For example, value 5, gain
        // 2 and dt 1 give 5.5.
        return System.Math.Max(0,System.Math.Min(max,value+(moving?gain:-decay)*System.Math.Max(0,System.Math.Min(dt,.25f))));
    }
    /// <summary>
    /// The result is never below the original. With original 10, bonus .3, ratio 1 and no heavy
    /// multiplier, it aims for 15, capped at mass times the chosen cap over 2.5, with mass taken as
    /// at least .1.
    /// </summary>
    public static float Push(float original,float mass,float ratio,bool heavy,bool boss,float bonus,float heavyMultiplier,float speedCap,float bossCap)=>System.Math.Max(original,System.Math.Min(original*(1.2f+bonus*System.Math.Max(0,System.Math.Min(1,ratio)))*(heavy?heavyMultiplier:1),System.Math.Max(.1f,mass)*(boss?bossCap:speedCap)/2.5f));
    public static bool BladeContact(bool armed,float previousY,float currentY,float clearance)=>armed&&currentY<previousY-.0001f&&clearance<=.08f;
    public static bool CanDecay(float speedSquared,float stillSeconds,float delay)=>speedSquared<.0025f&&stillSeconds>=delay;
}
