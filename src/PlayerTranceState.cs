/*
 * Mutable trance data shared by the trance systems. Ending a Berserksgangr trance with blood debt
 * starts a last-breath countdown, which AdvanceLastBreath runs down, setting Fatal at zero.
 * ClearTrance keeps blood debt and Fatal; only Reset clears them.
 */
using VikingMushrooms.Model;
using System;

namespace VikingMushrooms.Systems;

public sealed class PlayerTranceState
{
    public TranceType ActiveTrance;
    public double StartedAt, EndsAt;
    public float FoodSecondsRemaining;
    public long NetworkEndsAt;
    public float BloodDebt, BloodDebtMax, LastBreathRemaining;
    public float Overload, OverloadMax;
    public float Momentum, Density, LastMotion, LastDamage, RuptureUntil;
    public bool Fatal;
    public DeliriumBenefit DeliriumBenefit;
    public DeliriumDrawback DeliriumDrawback;
    public DeliriumHallucination DeliriumHallucination;
    public void EndCurrentTrance(float graceSeconds) { if (ActiveTrance == TranceType.Berserksgangr && BloodDebt > 0 && LastBreathRemaining <= 0) LastBreathRemaining = graceSeconds; ClearTrance(); }
    /// <summary>
    /// With no debt the countdown is cancelled. With debt but no countdown, it returns the existing
    /// Fatal. With 0.5 s left and dt 0.7, Fatal is set.
    /// </summary>
    public bool AdvanceLastBreath(float dt) { if (BloodDebt <= 0f) { LastBreathRemaining = 0f; return false; } if (LastBreathRemaining <= 0f) return Fatal; LastBreathRemaining = Math.Max(0f, LastBreathRemaining - Math.Max(0f, dt)); if (LastBreathRemaining <= 0f) Fatal = true; return Fatal; }
    public void ClearTrance() { ActiveTrance = TranceType.None; StartedAt = EndsAt = 0; NetworkEndsAt = 0; Overload = OverloadMax = Momentum = Density = LastMotion = LastDamage = 0; DeliriumBenefit = DeliriumBenefit.None; DeliriumDrawback = DeliriumDrawback.None; DeliriumHallucination = DeliriumHallucination.None; }
    public void Reset() { ClearTrance(); BloodDebt = BloodDebtMax = LastBreathRemaining = RuptureUntil = 0; Fatal = false; }
}
