/*
 * Maps elapsed trance time to a 0..1 intensity through smoothstep-eased phases: a rise from .12 to
 * .30 over the first tenth, a climb to .85 by 60%, two pulses between .85 and .95, then a smooth
 * fall to zero.
 */
using System;

namespace VikingMushrooms.Systems;

/// <summary>Canonical ease-in/peak/breakpoint/descent envelope for a trance.</summary>
public static class TranceEnvelope
{
    /// <summary>Peak begins at 60% and descent at 85% of the configured duration.</summary>
    public const float PeakStart=.60f, DescentStart=.85f;
    static float Smooth(float x)
    {
        x=Math.Max(0,Math.Min(1,x));
        return x*x*(3-2*x);
    }
    /// <summary>Returns 0..1; a gradual ascent, a pulsing peak, and a descent.</summary>
    public static float Evaluate(double elapsed,double duration)
    {
        if(duration<=0||elapsed<0||elapsed>=duration) return 0;
        var progress=(float)(elapsed/duration);
        if(progress<.10f) return .12f+.18f*Smooth(progress/.10f);
        if(progress<PeakStart) return .30f+.55f*Smooth((progress-.10f)/.50f);
        // DescentStart also serves as the .85 floor of the peak, so peak and descent join without
        // a jump.
        if(progress<DescentStart) return DescentStart+.10f*(float)Math.Pow(Math.Sin((progress-PeakStart)/.25f*Math.PI*2),2);
        return DescentStart*(1-Smooth((progress-DescentStart)/(1-DescentStart)));
    }
}
