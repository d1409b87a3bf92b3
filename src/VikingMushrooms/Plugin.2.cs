/*
 * Loads configuration, installs every Harmony patch in the assembly and then drives the mod's
 * systems from Unity's per-frame callbacks: gameplay ticks in Update, HUD and presentation in
 * LateUpdate, immediate-mode drawing in OnGUI, and cleanup when the component is disabled or
 * destroyed.
 */
using BepInEx; using BepInEx.Logging; using HarmonyLib; using UnityEngine;
namespace VikingMushrooms;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid="BrameRio.VikingMushrooms", PluginName="Viking mushrooms", PluginVersion="0.7.0";
    internal static ManualLogSource Log = null!; Harmony? harmony;
    private void Awake()
    {
        // Config is bound before patching so that patched code and systems can read settings from
        // the start.
        Log=Logger; ModConfig.Bind(Config);
        // A mismatched game version only logs a warning, and loading continues.
        if(Version.CurrentVersion.ToString()!="1.0.16") Log.LogWarning("Valheim version "+Version.CurrentVersion.ToString()+" differs from the reference version 1.0.16. Continuing with Harmony patch validation; compatibility with this version is not yet confirmed in-game.");
        // On any patch failure, every patch from this instance is removed and the component is
        // disabled, which stops its frame callbacks, and Awake returns before the prefab registry
        // is resolved.
        harmony=new(PluginGuid); try { harmony.PatchAll(typeof(Plugin).Assembly); } catch(System.Exception e){ harmony.UnpatchSelf(); enabled=false; Log.LogError("Patch installation failed; rolled back: "+e); return; }
        VikingMushrooms.Systems.PrefabRegistry.Resolve(ObjectDB.instance,false); Log.LogInfo("Viking mushrooms 0.7.0 loaded. Owner-authoritative gameplay; client-local presentation.");
    }
    private void Update() { VikingMushrooms.Systems.MushroomEffectManager.Tick(Time.deltaTime); VikingMushrooms.Systems.VisualFxLab.Tick(); }
    private void LateUpdate() { VikingMushrooms.Systems.BloodDebtHud.Tick(); VikingMushrooms.Systems.TranceStatusHud.Tick(); VikingMushrooms.Systems.SecondaryResourceHud.Tick(); VikingMushrooms.Systems.BerserkPresentation.LateTick(); VikingMushrooms.Systems.HelPresentation.LateTick(); VikingMushrooms.Systems.EitrAuras.LateTick(); }
    private void OnGUI() { VikingMushrooms.Systems.HudSystem.Draw(); VikingMushrooms.Systems.VisualFxLab.Draw(); }
    private void OnDisable() { VikingMushrooms.Systems.HallucinationSystem.Clear(); VikingMushrooms.Systems.VisualFxLab.Clear(); VikingMushrooms.Systems.TranceStatusHud.Clear(); VikingMushrooms.Systems.SecondaryResourceHud.Clear(); VikingMushrooms.Systems.BloodDebtHud.Clear(); }
    private void OnDestroy() { VikingMushrooms.Systems.MushroomEffectManager.Clear(); VikingMushrooms.Systems.BloodDebtHud.Clear(); harmony?.UnpatchSelf(); }
}
