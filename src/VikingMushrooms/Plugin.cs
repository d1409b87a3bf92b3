/*
 * BepInEx entry point that loads settings, installs the Harmony patches and drives every mod
 * system from Unity's frame callbacks. Gameplay state advances in Update; presentation and HUD
 * code read it in LateUpdate and OnGUI.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using VikingMushrooms.Systems;

namespace VikingMushrooms {
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("caldebex.Vikings_Magic", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("caldebex.Vikings_Summoner", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string PluginGuid = "BrameRio.VikingMushrooms";
        public const string PluginName = "Viking mushrooms";
        public const string PluginVersion = "1.0.0";
        internal static ManualLogSource Log;
        private Harmony harmony;
        private void Awake() {
            // The logger is published first so later steps can log, and settings are bound before
            // patching so patched methods can read them.
            Log = Logger; ModConfig.Bind(Config);
            if (Version.CurrentVersion.ToString() != "1.0.20") Log.LogWarning("Valheim version " + Version.CurrentVersion + " differs from the reference version 1.0.20. Continuing with Harmony patch validation; compatibility with this version is not yet confirmed in-game.");
            harmony = new Harmony(PluginGuid);
            try {
                harmony.PatchAll(typeof(Plugin).Assembly); 
            }
            catch (System.Exception error) { harmony.UnpatchAll(harmony.Id); enabled = false; Log.LogError("Patch installation failed; rolled back: " + error); return; }
            PrefabRegistry.Resolve(ObjectDB.instance, false); Log.LogInfo("Viking mushrooms 1.0.0 loaded. Owner-authoritative gameplay; client-local presentation.");
        }
        private void Update() {
            DeliriumArrival.Tick();
            MushroomEffectManager.Tick(Time.deltaTime);
            VisualFxLab.Tick();
        }
        /// <summary>
        /// Runs after every Update, so HUD and presentation code read trance state already advanced
        /// this frame.
        /// </summary>
        private void LateUpdate() { DeliriumAudioEnvironment.LateTick(); BloodDebtHud.Tick(); TranceStatusHud.Tick(); SecondaryResourceHud.Tick(); BerserkPresentation.LateTick(); HelPresentation.LateTick(); EitrAuras.LateTick(); DeliriumWorldDirector.LateTick(); JotunnPresentation.LateTick(); }
        private void OnGUI() { HudSystem.Draw(); VisualFxLab.Draw(); }
        private void OnDisable() { MushroomEffectManager.Clear(); JotunnCamera.Clear(); HallucinationSystem.Clear(); VisualFxLab.Clear(); TranceStatusHud.Clear(); SecondaryResourceHud.Clear(); BloodDebtHud.Clear(); }
        /// <summary>
        /// Patches are removed only on destruction, not on disable; the null check covers an Awake
        /// that failed before the Harmony instance was created.
        /// </summary>
        private void OnDestroy() { MushroomEffectManager.Clear(); BloodDebtHud.Clear(); harmony?.UnpatchAll(harmony.Id); }
    }
}
