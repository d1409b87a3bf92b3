/*
 * Holds the single trance state of the local player and drives it. Eating a mapped item starts,
 * refreshes or replaces a trance, Tick advances it each frame, and Publish writes a compact
 * snapshot into the player's ZDO. Owner and State are shared. A change of owner, death or loss of
 * ownership leads to Clear, which blanks the ZDO entry and resets the related HUD and effect
 * systems.
 */
using System.Globalization;
using VikingMushrooms.Model;
using UnityEngine;

namespace VikingMushrooms.Systems;

internal static class MushroomEffectManager
{
    internal static Player Owner;
    internal static PlayerTranceState State;
    private static float NextPublish;
    private static string LastPublished;

    internal static bool TryGet(Character character, out PlayerTranceState state)
    {
        state = State;
        // Requires the stored Owner to be the current local player, still owned and alive, with a
        // non-fatal state; state is handed out even when this returns false.
        return character && ReferenceEquals(character, Owner) && ReferenceEquals(character, Player.m_localPlayer) && character.IsOwner() && !character.IsDead() && character.GetHealth() > 0f && state != null && !state.Fatal;
    }

    internal static void TryActivateFromConsumedItem(Player player, ItemDrop.ItemData item)
    {
        if (!ModConfig.B("General.Enabled") || !ReferenceEquals(player, Player.m_localPlayer) ||
            !player.IsOwner() || player.IsDead() || player.GetHealth() <= 0f) return;
        if (!PrefabRegistry.TryGet(item, out var trance)) return;
        // A different player object starts from a fresh state, and Clear first blanks the previous
        // owner's published entry.
        if (!ReferenceEquals(Owner, player)) { Clear(); Owner = player; State = new PlayerTranceState(); }
        var s = State; if (s.Fatal) return;
        // Berserksgangr is refused while the chest check fails or a last-breath countdown is
        // running.
        if (trance == TranceType.Berserksgangr && (!BerserkerSystem.ChestAllowed(player) || s.LastBreathRemaining > 0f)) return;

        // Eating the same trance again only resets its timer from the new item.
        if (s.ActiveTrance == trance) { SetExpiry(s, trance, item); return; }
        if (s.ActiveTrance != TranceType.None && !ModConfig.B("General.AllowTranceReplacement")) return;

        // Ending the old trance first lets EndCurrentTrance start a last-breath countdown if blood
        // debt remains.
        EndTrance();
        s.ActiveTrance = trance; s.StartedAt = Time.time; SetExpiry(s, trance, item);
        if (trance == TranceType.Berserksgangr) s.BloodDebtMax = player.GetMaxHealth() * ModConfig.F("Berserker.DebtMaxHealthFactor");
        // Fixed mode uses the configured capacity; otherwise max eitr is used with a floor of 100,
        // so 60 eitr gives 100.
        if (trance == TranceType.EitrOverload) s.OverloadMax = ModConfig.S("EitrOverload.CapacityMode") == "Fixed" ? ModConfig.F("EitrOverload.FixedCapacity") : Mathf.Max(100f, player.GetMaxEitr());
        if (trance == TranceType.AshBody) s.Density = ModConfig.F("AshBody.DensityMax");
        if (trance == TranceType.Delirium) DeliriumSystem.Roll(s);
        HallucinationSystem.Clear();
        HelVisionSystem.Clear();
        // Forced, so the new trance is written at once, bypassing the half-second throttle.
        Publish(true);
        if (ModConfig.B("General.DebugLogging")) Plugin.Log.LogInfo("Trance activated: " + trance);
    }

    internal static void EndTrance()
    {
        if (State == null) return;
        State.EndCurrentTrance(ModConfig.F("Berserker.LastBreathSeconds"));
        HallucinationSystem.Clear();
        HelVisionSystem.Clear();
    }

    private static void SetExpiry(PlayerTranceState s, TranceType trance, ItemDrop.ItemData item)
    {
        // The duration comes from the item's food burn time, at least one second.
        float seconds = Mathf.Max(1f, item.m_shared.m_foodBurnTime);
        s.StartedAt = Time.time; s.EndsAt = Time.time + seconds; s.FoodSecondsRemaining = seconds;
        // NetworkEndsAt is in ZNet time ticks, or 0 when no ZNet instance exists.
        s.NetworkEndsAt = ZNet.instance ? ZNet.instance.GetTime().AddSeconds(seconds).Ticks : 0L;
    }

    internal static void Tick(float dt)
    {
        if (State == null) return;
        if (!Owner || !ReferenceEquals(Owner, Player.m_localPlayer) || !Owner.IsOwner() || Owner.IsDead() || Owner.GetHealth() <= 0f) { Clear(); return; }
        var s = State;
        if (s.ActiveTrance != TranceType.None)
        {
            float remaining = 0f;
            // Expiry follows the longest-lasting matching food still in the player's food list, so
            // the trance ends when that food is gone.
            foreach (var food in Owner.GetFoods())
                if (PrefabRegistry.TryGet(food.m_item, out var foodTrance) && foodTrance == s.ActiveTrance)
                    remaining = Mathf.Max(remaining, food.m_time);
            s.EndsAt = Time.time + remaining; s.FoodSecondsRemaining = remaining; s.NetworkEndsAt = ZNet.instance ? ZNet.instance.GetTime().AddSeconds(remaining).Ticks : 0L;
            if (remaining <= 0f) EndTrance();
        }
        if (s.ActiveTrance != TranceType.None && (!ModConfig.B("General.Enabled") || Time.time >= s.EndsAt ||
                (s.ActiveTrance == TranceType.Berserksgangr && ModConfig.B("Berserker.RequireRestrictionThroughoutTrance") && !BerserkerSystem.ChestAllowed(Owner))))
            EndTrance();
        // Checked after the trance may have ended. When the countdown has run out, health is set
        // to zero and the per-trance ticks and Publish are skipped.
        if (s.AdvanceLastBreath(dt)) { Owner.SetHealth(0f); HallucinationSystem.Clear(); HelVisionSystem.Clear(); return; }
        if (s.ActiveTrance == TranceType.JotunnBlood) JotunnBloodSystem.Tick(Owner, s, dt);
        if (s.ActiveTrance == TranceType.AshBody) AshBodySystem.Tick(s, dt);
        HelVisionSystem.Tick(Owner, s);
        HallucinationSystem.Tick(Owner, s);
        Publish(false);
    }

    private static void Publish(bool force)
    {
        // At most one write per half second unless forced; an unchanged snapshot is not rewritten.
        if (!Owner || !Owner.IsOwner() || State == null || !force && Time.time < NextPublish) return;
        NextPublish = Time.time + .5f;
        var s = State;
        // Fields are pipe-separated in a fixed order with invariant culture, so readers can split
        // and parse them regardless of locale.
        string value = string.Join("|", ((int)s.ActiveTrance).ToString(), s.NetworkEndsAt.ToString(CultureInfo.InvariantCulture),
            s.BloodDebt.ToString("F2", CultureInfo.InvariantCulture), ((int)s.DeliriumBenefit).ToString(),
            ((int)s.DeliriumDrawback).ToString(), ((int)s.DeliriumHallucination).ToString(),
            s.BloodDebtMax.ToString("F2", CultureInfo.InvariantCulture), s.LastBreathRemaining.ToString("F2", CultureInfo.InvariantCulture),
            s.Overload.ToString("F2", CultureInfo.InvariantCulture), s.Momentum.ToString("F2", CultureInfo.InvariantCulture),
            s.Density.ToString("F2", CultureInfo.InvariantCulture));
        if (value == LastPublished) return;
        Owner.GetComponent<ZNetView>()?.GetZDO()?.Set("VikingMushrooms.State.v1", value);
        LastPublished = value;
    }

    internal static void Clear()
    {
        // Blanks the published entry while Owner is still known.
        if (Owner && Owner.IsOwner()) Owner.GetComponent<ZNetView>()?.GetZDO()?.Set("VikingMushrooms.State.v1", "");
        Owner = null; State = null; LastPublished = null; NextPublish = 0f;
        BloodDebtHud.Clear();
        TranceStatusHud.Clear(); SecondaryResourceHud.Clear();
        VisualFxLab.Clear(); HallucinationSystem.Clear(); HelVisionSystem.Clear(); FxAssets.Clear();
    }
}
