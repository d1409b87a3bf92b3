/*
 * Runs the local player's single mushroom trance. A consumed food is mapped to a trance and
 * potency, then activated or refreshed. Each frame the trance is kept alive only while the
 * matching food still has time left, and it ends when that food runs out or a setting forbids it.
 * Owner and State are shared with every trance system, which reach them through TryGet and the
 * Tick calls fanned out from here. Ending a berserk trance with blood debt still owed starts a
 * last-breath countdown that kills the player when it expires. A compact text snapshot is written
 * to the player's network object for other clients; writes are throttled and skipped when nothing
 * changed.
 */
using System.Globalization;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class MushroomEffectManager
{
    /// <summary>
    /// The only player whose trance is tracked; a different local player replaces the whole state.
    /// </summary>
    internal static Player Owner;
    internal static PlayerTranceState State;
    private static float NextPublish;
    private static string LastPublished;

    internal static bool TryGet(Character character, out PlayerTranceState state)
    {
        state = State;
        // Hands out State even when returning false, so callers must check the result. A fatal
        // state counts as no trance.
        return character && character == Owner && character == Player.m_localPlayer && character.IsOwner() && !character.IsDead() && character.GetHealth() > 0f && state != null && !state.Fatal;
    }

    internal static void TryActivateFromConsumedItem(Player player, ItemDrop.ItemData item)
    {
        if (!ModConfig.B("General.Enabled") || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.GetHealth() <= 0f) return;
        if (!PrefabRegistry.TryChooseFood(item, out TranceType trance, out float potency)) return;
        // Any pending delirium arrival from an earlier meal is dropped before this food is
        // handled.
        DeliriumArrival.Clear();
        if (trance == TranceType.Delirium)
        {
            // Delirium first plays an arrival sequence and activates from its callback; if that
            // throws, the trance starts at once instead.
            try { DeliriumArrival.Begin(player, item, () => ActivateSelected(player, item, trance, potency)); }
            catch (System.Exception e) { DeliriumArrival.Clear(); Plugin.Log.LogWarning($"Astral arrival unavailable: {e.Message}"); ActivateSelected(player, item, trance, potency); }
            return;
        }
        ActivateSelected(player, item, trance, potency);
    }

    private static void ActivateSelected(Player player, ItemDrop.ItemData item, TranceType trance, float potency)
    {
        // These checks repeat because the delirium callback may run later, when the player may
        // have died or settings may have changed.
        if (!ModConfig.B("General.Enabled") || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.GetHealth() <= 0f) return;
        if (trance == TranceType.JotunnBlood && !ModConfig.B("Jotunn.Enabled")) return;
        if (trance == TranceType.AshBody && !ModConfig.B("AshBody.Enabled")) return;
        // Switching owner clears the old player's visuals and network state before fresh state is
        // created.
        if (Owner != player) { ClearState(); Owner = player; State = new PlayerTranceState(); }
        PlayerTranceState s = State;
        if (s.Fatal) return;
        if (trance == TranceType.Berserksgangr && (!BerserkerSystem.ChestAllowed(player) || s.LastBreathRemaining > 0f)) return;
        // Eating the same trance food again refreshes potency and expiry without ending the
        // trance, so blood debt and last-breath state carry over.
        if (s.ActiveTrance == trance)
        {
            if (trance == TranceType.Delirium) { DeliriumAstral.Clear(); HallucinationSystem.Clear(); }
            s.Potency = potency;
            if (trance == TranceType.Berserksgangr) s.BloodDebtMax = s.BloodDebtBaseMax * potency;
            SetExpiry(player, s, item);
            Publish(true);
            return;
        }
        // Another running trance is replaced only when replacement is allowed or the food is
        // delirium food; otherwise the meal is ignored.
        if (s.ActiveTrance != TranceType.None && !ModConfig.B("General.AllowTranceReplacement") && !DeliriumFood.Is(item)) return;
        EndTrance();
        s.ActiveTrance = trance;
        s.Potency = potency;
        s.StartedAt = Time.time;
        SetExpiry(player, s, item);
        if (trance == TranceType.Berserksgangr)
        {
            s.BloodDebtBaseMax = player.GetMaxHealth() * ModConfig.F("Berserker.DebtMaxHealthFactor");
            s.BloodDebtMax = s.BloodDebtBaseMax * potency;
            // Debt potency is fixed when a debt starts, so a later, stronger meal does not change
            // the grace period of a debt already owed.
            if (s.BloodDebt <= 0f) s.DebtPotency = potency;
        }
        if (trance == TranceType.EitrOverload)
            s.OverloadMax = ModConfig.S("EitrOverload.CapacityMode") == "Fixed" ? ModConfig.F("EitrOverload.FixedCapacity") : Mathf.Max(100f, player.GetMaxEitr());
        if (trance == TranceType.AshBody) { s.Density = ModConfig.F("AshBody.DensityMax"); s.LastDamage = Time.time; }
        if (trance == TranceType.Delirium) DeliriumSystem.Roll(s);
        HallucinationSystem.Clear();
        HelVisionSystem.Clear();
        Publish(true);
        if (ModConfig.B("General.DebugLogging")) Plugin.Log.LogInfo($"Trance activated: {trance} | food={s.SourceFood} | potency={potency}");
    }

    internal static void EndTrance()
    {
        DeliriumAstral.Clear();
        if (State == null) return;
        // Grace time shrinks as debt potency grows: 30 configured seconds at debt potency 1.5 give
        // 20 s. Only a berserk trance with debt owed starts it.
        State.EndCurrentTrance(ModConfig.F("Berserker.LastBreathSeconds") / State.DebtPotency);
        HallucinationSystem.Clear();
        HelVisionSystem.Clear();
    }

    private static void SetExpiry(Player player, PlayerTranceState s, ItemDrop.ItemData item)
    {
        // Falls back to the item's burn time, at least 1 s, when no active food slot matches by
        // name.
        float duration = Mathf.Max(1f, item.m_shared.m_foodBurnTime);
        s.SourceFood = item.m_dropPrefab.name;
        foreach (Player.Food food in player.GetFoods())
        {
            if (food.m_item?.m_shared.m_name == item.m_shared.m_name && food.m_item.m_dropPrefab)
            {
                s.SourceFood = food.m_item.m_dropPrefab.name;
                duration = food.m_time;
                break;
            }
        }
        s.StartedAt = Time.time;
        s.EndsAt = Time.time + duration;
        s.FoodSecondsRemaining = duration;
        // The network end time is server time plus the duration, in ticks, so other clients can
        // count down on their own; it is 0 when there is no network instance.
        s.NetworkEndsAt = ZNet.instance ? ZNet.instance.GetTime().AddSeconds(duration).Ticks : 0L;
    }

    internal static void Tick(float dt)
    {
        if (State == null) return;
        // Losing the owner, ownership or life drops all trance state and visuals.
        if (!Owner || Owner != Player.m_localPlayer || !Owner.IsOwner() || Owner.IsDead() || Owner.GetHealth() <= 0f) { Clear(); return; }
        PlayerTranceState s = State;
        if (s.ActiveTrance != TranceType.None && s.Potency < 1f && !ModConfig.B("CookedFood.Enabled")) EndTrance();
        if (s.ActiveTrance == TranceType.AshBody && !ModConfig.B("AshBody.Enabled")) EndTrance();

        if (s.ActiveTrance != TranceType.None)
        {
            float remaining = 0f;
            // Remaining time is the largest left on any food slot whose drop prefab matches
            // SourceFood exactly, so the trance lasts as long as that food does.
            foreach (Player.Food food in Owner.GetFoods())
                if (food.m_item?.m_dropPrefab && string.Equals(food.m_item.m_dropPrefab.name, s.SourceFood, System.StringComparison.Ordinal))
                    remaining = Mathf.Max(remaining, food.m_time);
            s.EndsAt = Time.time + remaining;
            s.FoodSecondsRemaining = remaining;
            s.NetworkEndsAt = ZNet.instance ? ZNet.instance.GetTime().AddSeconds(remaining).Ticks : 0L;
            if (remaining <= 0f) EndTrance();
        }
        // These checks can end the trance again in the same frame; a later call finds no active
        // trance and leaves any countdown already started alone.
        if (s.ActiveTrance != TranceType.None && (!ModConfig.B("General.Enabled") || (s.ActiveTrance == TranceType.JotunnBlood && !ModConfig.B("Jotunn.Enabled")) || Time.time >= s.EndsAt ||
            (s.ActiveTrance == TranceType.Berserksgangr && ModConfig.B("Berserker.RequireRestrictionThroughoutTrance") && !BerserkerSystem.ChestAllowed(Owner)))) EndTrance();
        // Runs after the trance ends so a grace period started this frame is counted. When the
        // grace runs out the player is killed and publishing is skipped.
        if (s.AdvanceLastBreath(dt)) { Owner.SetHealth(0); HallucinationSystem.Clear(); HelVisionSystem.Clear(); return; }
        if (s.ActiveTrance == TranceType.JotunnBlood) JotunnBloodSystem.Tick(Owner, s, dt);
        if (s.ActiveTrance == TranceType.AshBody) AshBodySystem.Tick(s, dt);
        DeliriumAstral.Tick(Owner, s);
        HelVisionSystem.Tick(Owner, s);
        HallucinationSystem.Tick(Owner, s);
        Publish(false);
    }

    private static void Publish(bool force)
    {
        // Unforced publishes run at most once every half second.
        if (!Owner || !Owner.IsOwner() || State == null || (!force && Time.time < NextPublish)) return;
        NextPublish = Time.time + .5f;
        PlayerTranceState s = State;
        // Field order is trance, network end ticks, debt, delirium benefit, drawback and
        // hallucination, debt max, last breath, overload, a constant 0, and density. Decimals use
        // two places and the invariant culture so every client parses the same text.
        string payload = string.Join("|", new[] { ((int)s.ActiveTrance).ToString(), s.NetworkEndsAt.ToString(CultureInfo.InvariantCulture),
            s.BloodDebt.ToString("F2", CultureInfo.InvariantCulture), ((int)s.DeliriumBenefit).ToString(), ((int)s.DeliriumDrawback).ToString(), ((int)s.DeliriumHallucination).ToString(),
            s.BloodDebtMax.ToString("F2", CultureInfo.InvariantCulture), s.LastBreathRemaining.ToString("F2", CultureInfo.InvariantCulture), s.Overload.ToString("F2", CultureInfo.InvariantCulture), "0", s.Density.ToString("F2", CultureInfo.InvariantCulture) });
        // Unchanged text is not written again, which avoids needless network updates.
        if (payload == LastPublished) return;
        Owner.GetComponent<ZNetView>()?.GetZDO()?.Set("VikingMushrooms.State.v1", payload);
        LastPublished = payload;
    }

    internal static void Clear()
    {
        // Unlike ClearState, this also cancels a pending delirium arrival.
        DeliriumArrival.Clear();
        ClearState();
    }

    private static void ClearState()
    {
        DeliriumAstral.Clear();
        // An empty string tells other clients this player has no trance.
        if (Owner && Owner.IsOwner()) Owner.GetComponent<ZNetView>()?.GetZDO()?.Set("VikingMushrooms.State.v1", "");
        JotunnCamera.Clear();
        Owner = null;
        State = null;
        LastPublished = null;
        NextPublish = 0f;
        BloodDebtHud.Clear();
        TranceStatusHud.Clear();
        SecondaryResourceHud.Clear();
        VisualFxLab.Clear();
        HallucinationSystem.Clear();
        HelVisionSystem.Clear();
        FxAssets.Clear();
    }
}
