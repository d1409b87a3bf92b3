/*
 * Registers every mod setting with the BepInEx config file under "Section.Key" names and keeps
 * each entry in a dictionary, so the rest of the program reads values by that full dotted name.
 * Bind(ConfigFile) must run once before any accessor, because the helpers write through the stored
 * file and the accessors only find what was registered. Boolean and string settings take a plain
 * description. Numeric settings always carry a shared description and an allowed range that
 * BepInEx enforces. Accessors cast to the entry's declared type, so each key must be read with the
 * matching B, F or S call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using VikingMushrooms.Systems;

namespace VikingMushrooms {
    internal static class ModConfig {
        /// <summary>
        /// Set by Bind(ConfigFile); both Bind helpers dereference it, so calling them before that
        /// assignment throws a NullReferenceException.
        /// </summary>
        static ConfigFile File;
        /// <summary>
        /// Keyed by the full dotted name, for example "AshBody.DensityMax"; the indexer assignment
        /// means a key bound twice keeps only the later entry here.
        /// </summary>
        static readonly Dictionary<string, ConfigEntryBase> Entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Throws KeyNotFoundException for an unregistered key and InvalidCastException if the key
        /// was bound with another type.
        /// </summary>
        internal static bool B(string key) { return ((ConfigEntry<bool>)Entries[key]).Value; }
        /// <summary>
        /// A NaN or infinite stored value falls back to the entry's declared default, so callers
        /// never receive a non-finite number; a corrupted Audio.Volume reads back as 0.25.
        /// </summary>
        internal static float F(string key) { float v = ((ConfigEntry<float>)Entries[key]).Value; return float.IsNaN(v) || float.IsInfinity(v) ? (float)Entries[key].DefaultValue : v; }
        internal static string S(string key) { return ((ConfigEntry<string>)Entries[key]).Value; }
        /// <summary>
        /// Only string entries can be written; a bool or float key here throws
        /// InvalidCastException.
        /// </summary>
        internal static void Set(string key, string value) { ((ConfigEntry<string>)Entries[key]).Value = value; }
        static void Bind<T>(string key, T value, string description = "") {
            // The section is the text before the first dot and the key is the rest, so
            // "General.DebugLogging" becomes section General, key DebugLogging; a name without a
            // dot makes IndexOf return -1 and Substring throw.
            int split = key.IndexOf('.');
            Entries[key] = File.Bind(key.Substring(0, split), key.Substring(split + 1), value, description);
        }
        /// <summary>
        /// Bounds default to 0 and 10000 when omitted; BepInEx clamps values into the range, so
        /// HelVision.MaxMarkedEnemies set to 200 reads back as 128.
        /// </summary>
        static void Number(string key, float value, float min = 0f, float max = 10000f) {
            int split = key.IndexOf('.');
            Entries[key] = File.Bind(key.Substring(0, split), key.Substring(split + 1), value, new ConfigDescription("See docs/CONFIG_SPEC.md. Changes apply locally; use matching gameplay settings on all clients.", new AcceptableValueRange<float>(min, max)));
        }
        internal static void Bind(ConfigFile config) {
            // Assigned first because both helpers, including the Number delegate handed out next,
            // bind through this field.
            File = config;
            // Passing Number as a delegate lets VisualFxLab register its own numeric settings into
            // the same dictionary, with the same description and clamping.
            VisualFxLab.BindSettings(Number);
            Bind("General.Enabled", true); Bind("General.DebugLogging", false);
            Bind("General.EnableFxLab", false, "Enable the optional F8 visual testing panel. Only released trances are available.");
            // Language is a free string; the description lists es and en, but no value is checked
            // here.
            Bind("General.AllowTranceReplacement", true); Bind("General.Language", "es", "HUD language: es or en.");
            Bind("CookedFood.Enabled", true, "Enable 75%-potency trances from cooked mushroom foods. Disabling ends active cooked-food trances; raw mushrooms are unaffected. Outstanding blood debt is preserved. Re-enabling requires eating again.");
            Bind("Items.LogUnmappedMushroomLikeItems", true);
            // Six string settings named Items.<mushroom>Prefab, all defaulting to empty; how empty
            // is handled is decided by the code that reads them.
            foreach (string item in new[] { "RedMushroom","YellowMushroom","Magecap","JotunPuff","SmokePuff","Toadstool" }) Bind("Items."+item+"Prefab", "", "Exact ObjectDB prefab ID. Empty: use the asset-manifest candidate, then validate against ObjectDB. Unknown candidates are never mapped.");
            Bind("Berserker.RequireNoMetalChest", true);
            Bind("Berserker.RequireRestrictionThroughoutTrance", true);
            // Stored as one comma-separated string; splitting and matching happen wherever this
            // key is read.
            Bind("Berserker.BlockedChestPrefabs", "ArmorBronzeChest,ArmorIronChest,ArmorWolfChest,ArmorPaddedCuirass,ArmorCarapaceChest,ArmorFlametalChest", "Comma-separated exact chest prefab IDs, verified in the installed asset manifest. Add custom or new metal armor explicitly; no guessed isMetal flag.");
            Number("Berserker.HealthFloor", 1f, .1f, 10f); Number("Berserker.DebtMaxHealthFactor", 1f, .01f, 10f);
            Number("Berserker.MaxMeleeDamageBonus", .5f, 0f, 5f); Number("Berserker.MaxAttackSpeedBonus", .3f, 0f, 2f); Number("Berserker.MaxMoveSpeedBonus", .1f, 0f, 2f); Number("Berserker.MaxStaggerResistanceBonus", .75f, 0f, 1f); Number("Berserker.HealingDebtEfficiency", .5f, 0f, 1f);
            Number("Berserker.LastBreathSeconds", 5f, .1f, 60f);
            Number("HelVision.Range", 22f, 1f, 100f); Bind("HelVision.LoadedEnemyAuras", true, "Reveal already loaded enemies beyond the fixed pulse radius."); Number("HelVision.MaxMarkedEnemies", 64f, 12f, 128f); Number("HelVision.PulseInterval", 2f, .2f, 60f); Number("HelVision.HighlightSeconds", .8f, .1f, 5f);
            Bind("HelVision.RequireLineOfSight", false); Number("HelVision.PhantomRatePerMinute", 8f, 0f, 60f);
            // Any text is accepted for the capacity mode; the description names Fixed and
            // MaxOf100OrMaxEitr.
            Bind("EitrOverload.CapacityMode", "MaxOf100OrMaxEitr", "Fixed or MaxOf100OrMaxEitr."); Number("EitrOverload.FixedCapacity", 100f, 1f, 10000f);
            Bind("EitrVisual.CreatureAuras", true); Number("EitrVisual.MaxAuraCreatures", 10f, 1f, 16f);
            Number("Audio.EitrEchoWetMix", 0.08f, 0f, 0.2f);
            // Each minimum and maximum is range-checked on its own, independently of its partner.
            Number("EitrVisual.MinClusters", 2f, 1f, 6f); Number("EitrVisual.MaxClusters", 4f, 1f, 6f); Number("EitrVisual.MinMembers", 2f, 1f, 8f); Number("EitrVisual.MaxMembers", 7f, 1f, 8f);
            Number("EitrVisual.MaxRunes", 12f, 0f, 18f); Number("EitrVisual.MaxFractures", 6f, 0f, 10f); Number("EitrVisual.MaxAnimals", 2f, 0f, 3f);
            Number("EitrVisual.MaxRootIllusions", 3f, 0f, 4f); Number("EitrVisual.ViewDistance", 45f, 20f, 65f);
            Number("EitrOverload.ChargePerEitr", 1f, 0f, 10f); Number("EitrOverload.MagicBonusPerQuarter", .05f, 0f, 1f); Number("EitrOverload.FullChargeMagicBonus", .5f, 0f, .5f); Number("EitrOverload.RuptureChance", .25f, 0f, 1f); Number("EitrOverload.RuptureRegenLockSeconds", 2f, 0f, 30f); Bind("EitrOverload.EnableExtraProjectile", true); Number("EitrOverload.MaxCastSpeedBonus", .2f, 0f, 2f); Number("EitrOverload.MaxEitrRegenBonus", .3f, 0f, 5f);
            Bind("Jotunn.Enabled", true, "Experimental Jotunn Blood; numeric defaults are provisional tuning values.");
            Number("Jotunn.AuraExtraHeads", 4f, 0f, 4f); Number("Jotunn.TiltShiftBlurPixels", 12f, 0f, 24f);
            Number("Jotunn.TiltShiftFocusBand", .16f, .08f, .35f); Number("Jotunn.CameraHeightOffset", .65f, 0f, 1.2f);
            Number("Jotunn.MovementSpeedMultiplier", 1.2f, 1f, 1.3f); Number("Jotunn.JumpVelocityMultiplier", 1.2f, 1f, 1.4f); Number("Jotunn.MomentumWalkGain", 4f, 0f, 50f); Number("Jotunn.MomentumRunGain", 14f, 0f, 80f); Number("Jotunn.HeavyPushMultiplier", 1.8f, 1f, 3f); Number("Jotunn.MaxPushSpeed", 60f, 1f, 100f); Number("Jotunn.BossMaxPushSpeed", 3f, 0f, 8f);
            Number("Jotunn.HallucinationInterval", 40f, 15f, 300f); Number("Jotunn.MaxLocalHallucinations", 2f, 0f, 3f); Number("Jotunn.GiantVisionInterval", 240f, 120f, 1200f); Number("Jotunn.GiantImpactVolumeMultiplier", 3f, 0f, 4f); Number("Jotunn.CoastalVisionRange", 100f, 30f, 160f);
            Number("Jotunn.MomentumMax", 100f, 1f, 10000f); Number("Jotunn.MomentumDecayDelay", .75f, 0f, 10000f); Number("Jotunn.MomentumDecayPerSecond", 12f, 0f, 10000f); Number("Jotunn.MaxBonusPush", 6f, 0f, 10f); Number("Jotunn.MaxBonusStagger", 4f, 0f, 10f);
            Number("Jotunn.FallDamageReduction", .6f, 0f, 1f); Number("Jotunn.KnockbackResistance", .75f, 0f, 1f); Number("Jotunn.StaggerResistance", .5f, 0f, 1f);
            Bind("AshBody.Enabled", true, "Enable Smoke Puff / Ash Body. Initial tuning values are configurable; presentation is local.");
            Number("AshBody.DensityMax", 100f, 1f, 10000f); Number("Hud.DensityWidth", 280f, 160f, 600f); Number("Hud.DensityBottomOffset", 160f, 40f, 600f); Number("AshBody.RegenDelay", 4f, 0f, 10000f); Number("AshBody.RegenPerSecond", 12f, 0f, 10000f);
            Number("AshBody.AshFormVisualIntensity", 1f, 0f, 2f); Number("AshBody.BodyTransparency", .45f, 0f, .9f); Number("AshBody.SmokeIntensity", 1f, 0f, 2f);
            Number("AshBody.WorldHallucinationIntensity", 1f, 0f, 2f); Number("AshBody.AshlandsEnvironmentIntensity", .8f, 0f, 1f); Number("AshBody.WaterLavaIntensity", .9f, 0f, 1f);
            Number("AshBody.SurtlingInterval", 18f, 3f, 300f); Number("AshBody.MaxSurtlingHallucinations", 2f, 0f, 4f); Number("AshBody.SurtlingMinDistance", 22f, 12f, 80f); Number("AshBody.SurtlingMaxDistance", 48f, 15f, 120f);
            Number("AshBody.CorpseInterval", 3f, 1f, 300f); Number("AshBody.MaxCorpseHallucinations", 10f, 0f, 16f); Number("AshBody.CharredStoneInterval", 35f, 5f, 600f); Number("AshBody.MaxCharredStoneHallucinations", 2f, 0f, 3f);
            Number("AshBody.HeatDistortionIntensity", .55f, 0f, 2f); Number("AshBody.AudioVolume", .45f, 0f, 1f);
            Bind("Visual.PreferValheimAssets", true, "Read native particle materials and audio clips at runtime; never clone gameplay prefabs.");

            Number("Audio.Volume", 0.25f, 0f, 1f);
            Number("Visual.HallucinationIntensity", 1f, 0f, 1f);
            Number("Visual.DistortionGain", 4f, 0f, 8f);
            Bind("Visual.EnablePostProcessing", true, "Local fullscreen shader for Delirium prototype. Does not modify shared postprocessing profiles.");
            Bind("Visual.EnablePhantomSilhouettes", true); Bind("Visual.EnablePhantomAudio", true); Bind("Visual.EnableFOVEffects", true); Bind("Visual.EnableCameraShake", true); Bind("Visual.EnableCameraSway", true); Bind("Visual.EnableCameraRoll", true); Bind("Visual.EnableScreenDistortion", true); Bind("Visual.EnableColorGrading", true); Bind("Visual.EnableGammaShift", true); Bind("Visual.EnableAfterimages", true); Bind("Visual.EnableDoubleVision", true);
            Bind("Hud.ShowTranceStatus", true); Bind("Hud.ShowResourceMeters", true);
            Bind("Visual.EnableChromaticEffects", true, "RGB separation in the Delirium fullscreen shader.");
            Number("Visual.MaxLocalPhantoms", 6f, 0f, 20f);
            Number("Hud.Scale", 1.0f, 0.5f, 2.0f);
            Bind("Hud.Enabled", true);
            Number("Hud.DebtBarGap", 10f, 0f, 200f);
            Bind("Hud.DebtAvoidOverlap", true, "Keep the debt bar above health, avoiding existing stamina/eitr/adrenaline bars. Does not move vanilla bars.");
        }
    }
}
