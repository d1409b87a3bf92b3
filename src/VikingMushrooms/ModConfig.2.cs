/*
 * Registers the mod's gameplay, visual, audio and HUD settings in one BepInEx config file and
 * keeps each entry in a dictionary keyed by its dotted name. Other code reads values through the
 * typed getters B, F and S and writes strings through Set. Bind(ConfigFile) must run once before
 * any getter, because it stores the file used by both private helpers and fills the dictionary;
 * looking up a key before then, or one that was never bound, throws. Numeric entries carry a range
 * through AcceptableValueRange, while booleans and strings are bound with plain descriptions.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace VikingMushrooms;

internal static class ModConfig
{
    /// <summary>
    /// Shared by the getters and both binders. The key is the full dotted name such as
    /// "Jotunn.MomentumMax" and the value is the untyped entry, so each getter casts back to the
    /// type the entry was bound with, and a type mismatch throws InvalidCastException.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntryBase> Entries = new();
    /// <summary>
    /// Assigned only in Bind(ConfigFile) and null until then, so neither private helper can be
    /// called earlier.
    /// </summary>
    private static ConfigFile File = null!;

    internal static bool B(string key) => ((ConfigEntry<bool>)Entries[key]).Value;
    /// <summary>
    /// Returns the entry's default when the stored float is NaN or infinite, so a "Hud.Scale"
    /// holding NaN yields 1; otherwise the entry's current Value is returned.
    /// </summary>
    internal static float F(string key) { var value = ((ConfigEntry<float>)Entries[key]).Value; return float.IsNaN(value) || float.IsInfinity(value) ? (float)Entries[key].DefaultValue : value; }
    internal static string S(string key) => ((ConfigEntry<string>)Entries[key]).Value;
    /// <summary>
    /// Only string entries can be written this way; the cast throws for bool or float keys.
    /// </summary>
    internal static void Set(string key, string value) => ((ConfigEntry<string>)Entries[key]).Value = value;

    /// <summary>
    /// Binds bools and strings. The text before the first dot becomes the section and the rest
    /// becomes the entry name, so "General.Language" lands in section General as Language. Every
    /// key needs a dot, since an IndexOf result of -1 makes the range slice throw.
    /// </summary>
    private static void Bind<T>(string key, T value, string description = "")
    {
        var separator = key.IndexOf('.'); Entries[key] = File.Bind(key[..separator], key[(separator + 1)..], value, description);
    }
    /// <summary>
    /// Binds floats using the same section split. Min and max default to 0 and 10000 and become an
    /// AcceptableValueRange; for example, "Berserker.HealthFloor" is limited to 0.1 through 10 with
    /// a default of 1. Its signature fits the delegate handed to VisualFxLab.BindSettings.
    /// </summary>
    private static void Number(string key, float value, float min = 0f, float max = 10000f)
    {
        var separator = key.IndexOf('.'); Entries[key] = File.Bind(key[..separator], key[(separator + 1)..], value, new ConfigDescription("See docs/CONFIG_SPEC.md. Changes apply locally; use matching gameplay settings on all clients.", new AcceptableValueRange<float>(min, max)));
    }

    internal static void Bind(ConfigFile config)
    {
        // Must be set first, because both helpers bind through File.
        File = config;
        // Hands the Number helper to VisualFxLab so its numeric settings land in the same file and
        // dictionary as the rest.
        VikingMushrooms.Systems.VisualFxLab.BindSettings(Number);
        Bind("General.Enabled", true); Bind("General.DebugLogging", false); Bind("General.EnableFxLab", false, "Enable the optional F8 visual testing panel. Only released trances are available."); Bind("General.AllowTranceReplacement", true); Bind("General.Language", "es", "HUD language: es or en.");
        Bind("Items.LogUnmappedMushroomLikeItems", true);
        // Adds six string entries named Items.<name>Prefab, such as Items.MagecapPrefab, all
        // defaulting to empty.
        foreach (var key in new[] { "RedMushroom", "YellowMushroom", "Magecap", "JotunPuff", "SmokePuff", "Toadstool" }) Bind("Items." + key + "Prefab", "", "Exact ObjectDB prefab ID. Empty: use the asset-manifest candidate, then validate against ObjectDB. Unknown candidates are never mapped.");
        Bind("Berserker.RequireNoMetalChest", true); Bind("Berserker.RequireRestrictionThroughoutTrance", true);
        // Stored as a single string rather than a list, so whatever reads it must split on the
        // commas itself.
        Bind("Berserker.BlockedChestPrefabs", "ArmorBronzeChest,ArmorIronChest,ArmorWolfChest,ArmorPaddedCuirass,ArmorCarapaceChest,ArmorFlametalChest", "Comma-separated exact chest prefab IDs, verified in the installed asset manifest. Add custom or new metal armor explicitly; no guessed isMetal flag.");
        Number("Berserker.HealthFloor", 1f, .1f, 10f); Number("Berserker.DebtMaxHealthFactor", 1f, .01f, 10f); Number("Berserker.MaxMeleeDamageBonus", .5f, 0f, 5f); Number("Berserker.MaxAttackSpeedBonus", .3f, 0f, 2f); Number("Berserker.MaxMoveSpeedBonus", .1f, 0f, 2f); Number("Berserker.MaxStaggerResistanceBonus", .75f, 0f, 1f); Number("Berserker.HealingDebtEfficiency", .5f, 0f, 1f); Number("Berserker.LastBreathSeconds", 5f, .1f, 60f);
        Number("HelVision.Range", 22f, 1f, 100f); Number("HelVision.PulseInterval", 2f, .2f, 60f); Number("HelVision.HighlightSeconds", .8f, .1f, 5f); Bind("HelVision.RequireLineOfSight", false); Number("HelVision.PhantomRatePerMinute", 8f, 0f, 60f);
        // CapacityMode is a free string with no range check, unlike the Number entries; its
        // description names the two expected values.
        Bind("EitrOverload.CapacityMode", "MaxOf100OrMaxEitr", "Fixed or MaxOf100OrMaxEitr."); Number("EitrOverload.FixedCapacity", 100f, 1f, 10000f); Bind("EitrVisual.CreatureAuras", true); Number("EitrVisual.MaxAuraCreatures", 10f, 1f, 16f); Number("Audio.EitrEchoWetMix", .08f, 0f, .2f); Number("EitrVisual.MinClusters", 2f, 1f, 6f); Number("EitrVisual.MaxClusters", 4f, 1f, 6f); Number("EitrVisual.MinMembers", 2f, 1f, 8f); Number("EitrVisual.MaxMembers", 7f, 1f, 8f); Number("EitrVisual.MaxRunes", 12f, 0f, 18f); Number("EitrVisual.MaxFractures", 6f, 0f, 10f); Number("EitrVisual.MaxAnimals", 2f, 0f, 3f); Number("EitrVisual.MaxRootIllusions", 3f, 0f, 4f); Number("EitrVisual.ViewDistance", 45f, 20f, 65f); Number("EitrOverload.ChargePerEitr", 1f, 0f, 10f); Number("EitrOverload.MagicBonusPerQuarter", .05f, 0f, 1f); Number("EitrOverload.FullChargeMagicBonus", .5f, 0f, .5f); Number("EitrOverload.RuptureChance", .25f, 0f, 1f); Number("EitrOverload.RuptureRegenLockSeconds", 2f, 0f, 30f); Bind("EitrOverload.EnableExtraProjectile", true); Number("EitrOverload.MaxCastSpeedBonus", .2f, 0f, 2f); Number("EitrOverload.MaxEitrRegenBonus", .3f, 0f, 5f);
        Number("Jotunn.CarryWeightBonus", 150f, 0f, 10000f); Number("Jotunn.BaseMoveSpeedPenalty", .05f, 0f, .9f); Number("Jotunn.MomentumMax", 100f, 1f, 10000f); Number("Jotunn.MomentumGainPerSecond", 18f, 0f, 10000f); Number("Jotunn.MomentumDecayDelay", .75f, 0f, 10000f); Number("Jotunn.MomentumDecayPerSecond", 12f, 0f, 10000f); Number("Jotunn.MaxBonusPush", 2f, 0f, 10f); Number("Jotunn.MaxBonusStagger", 1f, 0f, 10f); Number("Jotunn.KnockbackResistance", .75f, 0f, 1f); Number("Jotunn.StaggerResistance", .5f, 0f, 1f);
        Number("AshBody.DensityMax", 100f, 1f, 10000f); Number("AshBody.DamagePreventionFraction", .35f, 0f, 1f); Number("AshBody.DensityCostPerPreventedDamage", 1f, .01f, 100f); Number("AshBody.RegenDelay", 4f, 0f, 10000f); Number("AshBody.RegenPerSecond", 12f, 0f, 10000f); Bind("AshBody.EnableDodgeRestore", false); Number("AshBody.DodgeRestore", 15f, 0f, 10000f);
        Number("Delirium.BenefitMagnitudeScale", 1f, 0f, 3f); Number("Delirium.DrawbackMagnitudeScale", 1f, 0f, 2f); Bind("Delirium.AvoidExactInversePairs", true);
        Bind("Visual.PreferValheimAssets", true, "Read native particle materials and audio clips at runtime; never clone gameplay prefabs."); Number("Audio.Volume", .25f, 0f, 1f); Number("Visual.HallucinationIntensity", 1f, 0f, 1f); Number("Visual.DistortionGain", 4f, 0f, 8f); Bind("Visual.EnablePostProcessing", true, "Local fullscreen shader for Delirium prototype. Does not modify shared postprocessing profiles."); Bind("Visual.EnablePhantomSilhouettes", true); Bind("Visual.EnablePhantomAudio", true); Bind("Visual.EnableFOVEffects", true); Bind("Visual.EnableCameraShake", true); Bind("Visual.EnableCameraSway", true); Bind("Visual.EnableCameraRoll", true); Bind("Visual.EnableScreenDistortion", true); Bind("Visual.EnableColorGrading", true); Bind("Visual.EnableGammaShift", true); Bind("Visual.EnableAfterimages", true); Bind("Visual.EnableDoubleVision", true); Bind("Hud.ShowTranceStatus", true); Bind("Hud.ShowResourceMeters", true); Bind("Visual.EnableChromaticEffects", true, "RGB separation in the Delirium fullscreen shader."); Number("Visual.MaxLocalPhantoms", 6f, 0f, 20f); Number("Hud.Scale", 1f, .5f, 2f); Bind("Hud.Enabled", true);
        Number("Hud.DebtBarGap", 10f, 0f, 200f); Bind("Hud.DebtAvoidOverlap", true, "Keep the debt bar above health, avoiding existing stamina/eitr/adrenaline bars. Does not move vanilla bars.");
    }
}
