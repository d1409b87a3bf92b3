/*
 * Holds stateless numeric rules for trances: eitr distance fade and damage bonus, rupture rolls, a
 * health floor whose overflow becomes debt repaid by healing, damage prevention paid from density,
 * and borrow checks.
 */
using System;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

public static class TranceMath
{
    public static float EitrDistanceFade(float distance, float range)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || range <= 0f)
            return 0f;
        // The fade covers the last 12 units of range: with range 30, distance 24 gives x .5 and
        // 0.5; 18 or less gives 1, and 30 or more gives 0.
        float x = Math.Max(0, Math.Min(1, (distance - (range - 12)) / 12));
        return 1 - x * x * (3 - 2 * x);
    }

    public static float EitrDamageBonus(float ratio, float perQuarter = 0.05f, float fullBonus = 0.50f)
    {
        if (float.IsNaN(ratio) || float.IsInfinity(ratio))
            return 0f;
        // Counts full quarters only: ratio .6 gives floor(2.4) = 2, so .10, capped at fullBonus; a
        // ratio of 1 or more gives fullBonus.
        return ratio < 1
            ? Math.Min(Math.Max(0, fullBonus), (float)Math.Floor(Math.Max(0, ratio) * 4) * Math.Max(0, perQuarter))
            : Math.Max(0, fullBonus);
    }

    public static bool RollRupture(bool full, float roll, float chance)
        => full && roll >= 0 && roll < Math.Max(0, Math.Min(1, chance));

    public static float HelSpiritBonus(float damage)
    {
        if (float.IsNaN(damage) || float.IsInfinity(damage))
            return 0f;
        return Math.Max(0, damage) * .10f;
    }

    public static float Damage(float health, float damage, float floor, ref float debt)
    {
        damage = Math.Max(0, damage);
        // While any debt is outstanding, health is frozen and all new damage adds to the debt.
        if (debt > 0) { debt += damage; return health; }
        float next = health - damage;
        // Health 20, damage 30, floor 5: next is -10, so debt grows by 15 and 5 is returned.
        if (next < floor) { debt += floor - next; return floor; }
        return next;
    }

    public static float Heal(float amount, float efficiency, ref float debt)
    {
        if (amount <= 0 || debt <= 0) return Math.Max(0, amount);
        if (efficiency <= 0) return 0;
        // Amount 10, efficiency .5, debt 3: 3 is repaid, debt becomes 0, and 10 - 3/.5 = 4 healing
        // remains.
        float healingNeeded = Math.Min(debt, amount * efficiency);
        debt = Math.Max(0, debt - healingNeeded);
        return Math.Max(0, amount - healingNeeded / efficiency);
    }

    public static float Prevent(float damage, float fraction, float cost, ref float density)
    {
        // The prevented amount is capped by how much the remaining density can pay at the given
        // cost.
        float amount = Math.Min(Math.Max(0, damage) * fraction, density / cost);
        density = Math.Max(0, density - amount * cost);
        return damage - amount;
    }

    public static float Shortfall(float current, float cost) => Math.Max(0, cost - current);

    public static bool CanBorrow(float current, float cost, float used, float capacity)
        => Shortfall(current, cost) <= Math.Max(0, capacity - used);

    public static bool Inverse(DeliriumBenefit benefit, DeliriumDrawback drawback)
    {
        return (benefit == DeliriumBenefit.IronLungs && drawback == DeliriumDrawback.DryVeins)
            || (benefit == DeliriumBenefit.ArcaneBloom && drawback == DeliriumDrawback.ArcaneDrought);
    }
}
