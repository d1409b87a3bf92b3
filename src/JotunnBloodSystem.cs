/*
 * Builds and drains momentum for a player in the giant-strength trance. Active checks the trance
 * type and both config switches, Ratio maps momentum to 0..1 against the configured maximum, and
 * Tick feeds this frame's motion into JotunnMath.Momentum.
 */
using UnityEngine; using VikingMushrooms.Model;
namespace VikingMushrooms.Systems;
internal static class JotunnBloodSystem
{
    internal static bool Active(Character p,out PlayerTranceState s)=>MushroomEffectManager.TryGet(p,out s)&&s.ActiveTrance==TranceType.JotunnBlood&&ModConfig.B("General.Enabled")&&ModConfig.B("Jotunn.Enabled");
    internal static float Ratio(PlayerTranceState s)=>Mathf.Clamp01(s.Momentum/ModConfig.F("Jotunn.MomentumMax"));
    internal static void Tick(Player p,PlayerTranceState s,float dt)
    {
        var velocity=p.GetVelocity();var flat=velocity;flat.y=0f;
        // The threshold .16 means a horizontal speed above 0.4, and it only counts while grounded,
        // not dodging and not swimming.
        var moving=p.IsOnGround()&&!p.InDodge()&&!p.IsSwimming()&&flat.sqrMagnitude>.16f;
        // Any speed above 0.05 refreshes LastMotion, so decay waits out the configured delay after
        // a full stop. Between 0.05 and 0.4, momentum neither gains nor decays.
        if(!(velocity.sqrMagnitude<.0025f))s.LastMotion=Time.time;
        s.Momentum=JotunnMath.Momentum(s.Momentum,ModConfig.F("Jotunn.MomentumMax"),ModConfig.F(p.IsRunning()?"Jotunn.MomentumRunGain":"Jotunn.MomentumWalkGain"),JotunnMath.CanDecay(velocity.sqrMagnitude,Time.time-s.LastMotion,ModConfig.F("Jotunn.MomentumDecayDelay"))?ModConfig.F("Jotunn.MomentumDecayPerSecond"):0f,moving,dt);
    }
}
