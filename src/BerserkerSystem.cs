/*
 * Holds the berserker rules: the debt fill fraction, whether the worn chest item permits the
 * trance, starting the Last Breath timer and turning incoming damage into blood debt. Damage
 * updates the debt's potency before the damage maths and marks the state fatal once the debt
 * reaches its maximum.
 */
using HarmonyLib;

namespace VikingMushrooms.Systems;

internal static class BerserkerSystem
{
    /// <summary>
    /// Written as !(max &gt; 0), so a zero or NaN maximum yields 0 instead of dividing.
    /// </summary>
    internal static float Ratio(PlayerTranceState s) =>
        !(s.BloodDebtMax > 0f) ? 0f : UnityEngine.Mathf.Clamp01(s.BloodDebt / s.BloodDebtMax);

    internal static bool ChestAllowed(Player player)
    {
        if (!ModConfig.B("Berserker.RequireNoMetalChest"))
            return true;
        // Reads the equipped chest slot by reflection on every call.
        ItemDrop.ItemData chest = AccessTools.Field(typeof(Humanoid), "m_chestItem").GetValue(player) as ItemDrop.ItemData;
        if (chest == null)
            return true;
        string prefab = chest.m_dropPrefab ? chest.m_dropPrefab.name : "";
        // A chest item with no drop prefab name counts as blocked.
        if (prefab.Length == 0)
            return false;
        // The blocked list is comma-separated, and each entry is trimmed and compared with exact
        // case.
        foreach (string blocked in ModConfig.S("Berserker.BlockedChestPrefabs").Split(','))
            if (string.Equals(prefab, blocked.Trim(), System.StringComparison.Ordinal))
                return false;
        return true;
    }

    internal static void End(PlayerTranceState s)
    {
        // The timer starts only if debt remains and no countdown is already running. Higher debt
        // potency shortens it.
        if (s.BloodDebt > 0f && s.LastBreathRemaining <= 0f)
            s.LastBreathRemaining = ModConfig.F("Berserker.LastBreathSeconds") / s.DebtPotency;
    }

    internal static float Damage(Player player, PlayerTranceState s, float damage)
    {
        // The floor never exceeds the player's maximum health.
        float floor = UnityEngine.Mathf.Min(player.GetMaxHealth(), ModConfig.F("Berserker.HealthFloor"));
        float previousDebt = s.BloodDebt;
        // Fresh debt takes the current potency, while existing debt keeps the strongest potency
        // seen so far.
        if (previousDebt <= 0f) s.DebtPotency = s.Potency;
        else s.DebtPotency = UnityEngine.Mathf.Max(s.DebtPotency, s.Potency);
        float applied = TranceMath.Damage(
            player.GetHealth(),
            damage,
            floor,
            ref s.BloodDebt);
        s.BloodDebt = FoodPotency.DebtAfterDamage(previousDebt, s.BloodDebt, s.Potency);
        // Reaching the cap flags the state as fatal and cancels the hit's health damage.
        if (s.BloodDebt >= s.BloodDebtMax)
        {
            s.Fatal = true;
            return 0f;
        }
        return applied;
    }
}
