/*
 * Holds side-effect-free formulas for the trance trades: spirit and damage bonuses, a distance
 * fade, rupture rolls, and the health-debt, healing and Density exchanges, which update a value
 * the caller owns through ref. Callers pass current values in and apply the results themselves.
 */
using System;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

/// <summary>Pure decisions for the mushroom gameplay exchanges.</summary>
public static class TranceMath
{
    /// <summary>Spirit chance once debt exceeds health: full for heavy hits, half otherwise, scaled by potency.</summary>
    public static float BerserkSpiritBonus(float health,float debt,bool heavy,float potency)
    {
        // Zero unless debt is strictly larger than health; potency is clamped to 0..1, so a light
        // hit at potency 1.4 yields .5.
        if(float.IsNaN(health)||float.IsNaN(debt)||float.IsNaN(potency)||float.IsInfinity(debt)||float.IsInfinity(potency)||debt<=health) return 0;
        return (heavy?1f:.5f)*Math.Max(0,Math.Min(1,potency));
    }
    /// <summary>Smoothly fades the final 12 configured metres to zero.</summary>
    public static float EitrDistanceFade(float distance,float range)
    {
        if(float.IsNaN(distance)||float.IsInfinity(distance)||range<=0) return 0;
        // With range 30 and distance 24 the input is .5, smoothstep gives .5, so the fade is .5;
        // at 18 or closer it is 1, and from 30 on it is 0.
        var outer=Math.Max(0,Math.Min(1,(distance-(range-12))/12)); return 1-outer*outer*(3-2*outer);
    }
    public static float EitrDamageBonus(float ratio,float perQuarter=.05f,float fullBonus=.5f)
    {
        if(float.IsNaN(ratio)||float.IsInfinity(ratio)) return 0;
        // Below full, each whole quarter adds perQuarter, up to fullBonus: a ratio of .8 gives 3
        // quarters, so .15.
        return ratio>=1?Math.Max(0,fullBonus):Math.Min(Math.Max(0,fullBonus),(float)Math.Floor(Math.Max(0,ratio)*4)*Math.Max(0,perQuarter));
    }
    public static bool RollRupture(bool full,float roll,float chance) => full && roll>=0 && roll<Math.Max(0,Math.Min(1,chance));
    /// <summary>Ten Hel Spirit points per hundred direct damage taken.</summary>
    public static float HelSpiritBonus(float damage)=>float.IsNaN(damage)||float.IsInfinity(damage)?0:Math.Max(0,damage)*.1f;
    /// <summary>Absorb then floor; every remainder becomes a fully repayable debt.</summary>
    public static float Damage(float health,float damage,float floor,ref float debt)
    {
        damage=Math.Max(0,damage);
        // Once in debt, health stays frozen and all further damage is added to the debt.
        if(debt>0) { debt+=damage; return health; }
        var result=health-damage;
        // Health 20, damage 30, floor 5: the result is -10, so 15 becomes debt and health stays at
        // 5.
        if(result<floor) { debt+=floor-result; return floor; }
        return result;
    }
    /// <summary>Only healing while in debt is affected; it repays the debt at the given efficiency first.</summary>
    public static float Heal(float amount,float efficiency,ref float debt)
    {
        if(amount<=0||debt<=0) return Math.Max(0,amount);
        if(efficiency<=0) return 0;
        // Amount 10, efficiency .5, debt 3: the debt of 3 is repaid using 6 of the healing,
        // leaving 4 to apply.
        var repay=Math.Min(debt,amount*efficiency);
        debt=Math.Max(0,debt-repay);
        return Math.Max(0,amount-repay/efficiency);
    }
    /// <summary>Averts a fraction of the damage by spending Density.</summary>
    public static float Prevent(float damage,float fraction,float cost,ref float density)
    {
        // Spend only the Density needed for the averted amount; insufficient Density prevents less.
        var averted=Math.Min(Math.Max(0,damage)*fraction,density/cost);
        // Damage 40, fraction .5, cost 2, density 10: only 5 can be averted, Density drops to 0
        // and 35 damage remains.
        density=Math.Max(0,density-averted*cost);
        return damage-averted;
    }
    public static float Shortfall(float current,float cost)=>Math.Max(0,cost-current);
    /// <summary>
    /// Borrowing is allowed when the missing amount fits in the capacity not yet used.
    /// </summary>
    public static bool CanBorrow(float current,float cost,float used,float capacity)=>Shortfall(current,cost)<=Math.Max(0,capacity-used);
    public static bool Inverse(DeliriumBenefit benefit,DeliriumDrawback drawback)
        =>(benefit==DeliriumBenefit.IronLungs&&drawback==DeliriumDrawback.DryVeins)
        ||(benefit==DeliriumBenefit.ArcaneBloom&&drawback==DeliriumDrawback.ArcaneDrought);
}
