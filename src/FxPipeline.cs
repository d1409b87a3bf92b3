/*
 * Tunes a screen-effect material, a status-bar entry and a texture lookup to whichever trance is
 * active. TranceScreenProfile.Current decides that trance, and Apply, Flow, Noise and
 * VisualAssetCatalog.Prefix all read it, so a preview in VisualFxLab changes every one of them
 * together. Apply takes base values from VisualFxLab and ModConfig, scales them by per-trance
 * multipliers and writes them into the material. TranceStatusHud clones the game's own
 * status-effect template once, then on each Tick places it after the existing effects and
 * refreshes its title, icon and timer. VisualAssetCatalog loads textures on demand and sorts the
 * fixed name list into roles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

/// <summary>
/// Picks per-trance shader values and texture names, keyed by the trance in Current.
/// </summary>
internal static class TranceScreenProfile
{
    /// <summary>
    /// While a preview is on, the preview trance wins over the player's real state; with no state
    /// the result is None.
    /// </summary>
    internal static TranceType Current => VisualFxLab.Preview
        ? VisualFxLab.PreviewTrance
        : MushroomEffectManager.State?.ActiveTrance ?? TranceType.None;

    /// <summary>
    /// Writes every shader property on each call, so the material always shows the latest trance
    /// and settings.
    /// </summary>
    internal static void Apply(Material m)
    {
        // These defaults of 1 and the VisualFxLab hue and saturation remain for None and for any
        // trance without a case below, and the tint stays white.
        float blur = 1f, visual = 1f, afterimage = 1f,
              sat = VisualFxLab.Value("Saturation"), hue = VisualFxLab.Value("Hue");
        Color tint = Color.white;
        switch (Current)
        {
            case TranceType.Berserksgangr:
                blur = 0.62f; visual = 0.12f; afterimage = 0.30f; hue = -0.018f; sat = 1.22f;
                tint = new Color(1.42f, 0.66f, 0.46f); break;
            case TranceType.VisionOfHel:
                blur = 0.65f; visual = 3.2f; afterimage = 0f; hue = 0f; sat = 0.48f;
                tint = new Color(0.68f, 0.88f, 0.57f); break;
            case TranceType.EitrOverload:
                // Grows with the eitr ratio and bursts, e.g. Ratio 0.5 and Burst 0.25 give 0.7 +
                // 0.75 + 0.5 = 1.95.
                blur = 0f; visual = .7f+EitrPresentation.Ratio*1.5f+EitrPresentation.Burst*2f; afterimage = 0f; hue = 0f; sat = 1.18f;
                tint = Color.white; break;
            case TranceType.JotunnBlood:
                blur = 0.15f; visual = 0.08f; afterimage = 0.1f; hue = 0f; sat = 0.68f;
                tint = new Color(0.98f, 1f, 0.94f); break;
            case TranceType.AshBody:
                blur = 0.45f; visual = 0.25f; afterimage = 1.4f; hue = 0f; sat = 0.18f;
                tint = new Color(0.68f, 0.85f, 1.15f); break;
            case TranceType.Delirium:
                blur = 1.25f; visual = 4.5f; afterimage = 0.25f;
                sat = 1.15f; hue = Mathf.Sin(Time.time * 0.12f) * 0.06f; tint = Color.white; break;
        }
        // Only Jotunn Blood gets tilt-shift, and only when ModConfig.B returns true for the
        // distortion key; the pixel value is scaled by the saturated intensity times 4.
        m.SetFloat("_JotunnTiltShift", Current == TranceType.JotunnBlood && ModConfig.B("Visual.EnableScreenDistortion")
            ? ModConfig.F("Jotunn.TiltShiftBlurPixels") * VisualFxLab.Saturated(VisualFxLab.Intensity * 4f) : 0f);
        m.SetFloat("_JotunnFocusBand", ModConfig.F("Jotunn.TiltShiftFocusBand"));
        float distortionGain = ModConfig.F("Visual.DistortionGain");
        float blood = 0f;
        PlayerTranceState state = MushroomEffectManager.State;
        // The BloodDebtMax > 0 check keeps the division from dividing by zero; the ratio is
        // clamped to 0..1.
        if (Current == TranceType.Berserksgangr && state != null && state.BloodDebtMax > 0f)
            blood = Mathf.Clamp01(state.BloodDebt / state.BloodDebtMax);

        m.SetFloat("_DistortionStrength", VisualFxLab.Value("Distortion") * distortionGain * blur);
        m.SetFloat("_RadialWarp", VisualFxLab.Value("RadialWarp") * distortionGain * blur);
        // The 0.2 floor keeps some breathing even when blur is 0, as in Eitr Overload.
        m.SetFloat("_BreathingStrength", VisualFxLab.Value("RadialWarp") * distortionGain * Mathf.Max(0.2f, blur));
        m.SetFloat("_RGBSplit", VisualFxLab.Value("RGBSplit") * 3f * visual);
        m.SetFloat("_ChromaticStrength", VisualFxLab.Value("Chromatic") * 3f * visual);
        // Capped at 0.4, e.g. Value 0.5 * 1.5 * Ash Body's 1.4 = 1.05, which is written as 0.4.
        m.SetFloat("_AfterimageStrength", Mathf.Min(.4f, VisualFxLab.Value("Afterimage") * 1.5f * afterimage));
        m.SetFloat("_DoubleVisionStrength", VisualFxLab.Value("DoubleVision") * afterimage);
        bool berserk = Current == TranceType.Berserksgangr;
        bool hel = Current == TranceType.VisionOfHel;
        m.SetFloat("_HelPressure", hel && ModConfig.B("Visual.EnableScreenDistortion")
            ? 1f + HelPresentation.Pressure * 0.5f : 0f);
        m.SetFloat("_HelSky", hel && ModConfig.B("Visual.EnableColorGrading") ? 1f : 0f);
        // This runs after the general double-vision write and overrides it with 0 for Vision of
        // Hel. Trances other than Hel and Berserksgangr leave _Contrast and _Gamma as they already
        // were on the material.
        if (hel) { m.SetFloat("_Contrast", 1f); m.SetFloat("_Gamma", 0.92f);
            m.SetFloat("_DoubleVisionStrength", 0f); }
        if (berserk)
        {
            m.SetFloat("_Contrast", 1f);
            // Gamma is never below 1 during Berserksgangr.
            m.SetFloat("_Gamma", Mathf.Max(1f, VisualFxLab.Value("Gamma")));
        }
        float stress = berserk ? BerserkPresentation.CrossingStress : 0f;
        // Stress only adds during Berserksgangr, e.g. base 0.6 plus stress 1 * 0.35 clamps to 1.
        m.SetFloat("_Vignette", Mathf.Clamp01(VisualFxLab.Value("Vignette") + stress * 0.35f));
        // Veins range from 0.55 with no blood debt up to 0.9 at full debt.
        m.SetFloat("_VeinStrength", berserk ? Mathf.Clamp01(0.55f + blood * 0.35f) : 0f);
        m.SetFloat("_BerserkWaves", berserk && ModConfig.B("Visual.EnableScreenDistortion")
            ? 0.025f + stress * 0.018f : 0f);
        m.SetFloat("_BloodSky", berserk && ModConfig.B("Visual.EnableColorGrading") ? 1f : 0f);
        // Written for every trance, not only Berserksgangr.
        m.SetFloat("_Heartbeat", TranceAudio.BerserkPulse);
        m.SetFloat("_Saturation", sat);
        m.SetFloat("_HueShift", hue);
        m.SetColor("_Tint", tint);
    }

    /// <summary>
    /// Both None and Delirium fall through to the Delirium map, and Jotunn Blood borrows a shared
    /// flow texture.
    /// </summary>
    internal static string Flow => Current switch
    {
        TranceType.Berserksgangr => "VM_Berserk_FlowMap_RG",
        TranceType.VisionOfHel => "VM_Hel_FlowMap_RG",
        TranceType.EitrOverload => "VM_Eitr_FlowMap_RG",
        TranceType.JotunnBlood => "VM_Shared_FlowWaves_RG",
        TranceType.AshBody => "VM_Ash_SoftFlowMap_RG",
        _ => "VM_Delirium_FlowMap_RG"
    };
    internal static string Noise => Current switch
    {
        TranceType.Berserksgangr => "VM_Berserk_DistortionNoise",
        TranceType.VisionOfHel => "VM_Hel_DistortionNoise",
        TranceType.EitrOverload => "VM_Eitr_DistortionNoise",
        TranceType.JotunnBlood => "VM_Jotunn_GrainNoise",
        TranceType.AshBody => "VM_Ash_DistortionNoise",
        _ => "VM_Delirium_DistortionNoise"
    };
}

/// <summary>
/// Shows the active trance as an extra entry in the game's status-effect list, built from a copy of
/// that list's template.
/// </summary>
internal static class TranceStatusHud
{
    /// <summary>
    /// LastSeconds and LastStart let the timer text be rebuilt only when the whole second or the
    /// trance start time changes.
    /// </summary>
    private static int LastSeconds = -1;
    private static double LastStart = -1;
    private static RectTransform Root, Template;
    private static UnityEngine.UI.Image Icon;
    private static TMPro.TMP_Text Timer, Title;
    /// <summary>
    /// The game's list of shown status entries is read through reflection so this entry can be
    /// placed after them.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Effects = AccessTools.Field(typeof(Hud), "m_statusEffects");

    /// <summary>
    /// Destroys the clone and drops every cached reference, so the next Tick rebuilds it from
    /// scratch.
    /// </summary>
    internal static void Clear()
    {
        if (Root) UnityEngine.Object.Destroy(Root.gameObject);
        Template = null; Root = null; Icon = null; Title = null; Timer = null;
        LastSeconds = -1; LastStart = -1;
    }

    internal static void Tick()
    {
        Hud hud = Hud.instance;
        // When the HUD, settings or trance say not to show, the clone is only hidden and kept for
        // reuse.
        if (!hud ||
            !ModConfig.B("Hud.Enabled") ||
            !ModConfig.B("Hud.ShowTranceStatus") ||
            !MushroomEffectManager.TryGet(Player.m_localPlayer, out PlayerTranceState state) ||
            state.ActiveTrance == TranceType.None
        ) { if (Root) Root.gameObject.SetActive(false); return; }
        // Without a template or list root there is nothing to clone or place under, so the clone
        // keeps its current visibility.
        if (!hud.m_statusEffectTemplate || !hud.m_statusEffectListRoot) return;
        // Rebuilds when the clone is gone or the HUD now uses a different template object.
        if (!Root || Template != hud.m_statusEffectTemplate)
        {
            Clear(); Template = hud.m_statusEffectTemplate;
            Root = UnityEngine.Object.Instantiate(Template, hud.m_statusEffectListRoot);
            Root.name = "VikingMushrooms.TranceStatus";
            // Animators copied from the template are disabled and destroyed, and graphics stop
            // catching raycasts.
            foreach (Animator a in Root.GetComponentsInChildren<Animator>(true)) { a.enabled = false; UnityEngine.Object.Destroy(a); }
            foreach (UnityEngine.UI.Graphic graphic in Root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                graphic.raycastTarget = false;
            foreach (TMPro.TMP_Text text in Root.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.text = "";
            Icon = Root.Find("Icon")?.GetComponent<UnityEngine.UI.Image>();
            Timer = Root.Find("TimeText")?.GetComponent<TMPro.TMP_Text>();
            // Title is the first text found, in hierarchy order, that is not the timer.
            foreach (TMPro.TMP_Text text in Root.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (text != Timer) { Title = text; break; }
            Transform cooldown = Root.Find("Cooldown"); if (cooldown) cooldown.gameObject.SetActive(false);
        }
        if (Root.parent != hud.m_statusEffectListRoot) Root.SetParent(hud.m_statusEffectListRoot, false);
        Root.gameObject.SetActive(hud.m_statusEffectListRoot.gameObject.activeInHierarchy);
        var list = Effects.GetValue(hud) as List<RectTransform>;
        int count = list?.Count ?? 0;
        // Fills the slot after the existing effects, e.g. 5 effects at 4 per row give row 1,
        // column 1. Max(1, …) keeps a zero row size from dividing by zero.
        int row = count / Mathf.Max(1, hud.m_effectsPerRow);
        int column = count % Mathf.Max(1, hud.m_effectsPerRow);
        Root.anchoredPosition = new Vector2(-4 - column * hud.m_statusEffectSpacing, -row * hud.m_statusEffectSpacing);
        // Within a row that is already started, the entry sits one spacing left of the last live
        // entry, replacing the computed grid position.
        if (count > 0 && column > 0 && list[count - 1])
            Root.anchoredPosition = list[count - 1].anchoredPosition + Vector2.left * hud.m_statusEffectSpacing;
        Root.localScale = Template.localScale;
        if (Title)
        {
            // Only Vision of Hel changes with the language setting: "en" gives English, any other
            // value the Spanish label.
            string label = state.ActiveTrance == TranceType.Berserksgangr ? "Berserksgangr" :
                state.ActiveTrance == TranceType.EitrOverload ? "Eitr Overload" :
                state.ActiveTrance == TranceType.JotunnBlood ? "Jotunn Blood" :
                state.ActiveTrance == TranceType.AshBody ? "Ash Body" :
                state.ActiveTrance == TranceType.VisionOfHel ? (ModConfig.S("General.Language") == "en" ? "Vision of Hel" : "Visión de Hel") :
                state.ActiveTrance.ToString();
            // A potency below 1 appends " (75%)" to the title.
            Title.text = label + (state.Potency < 1f ? " (75%)" : "");
        }
        // The trance's enum value minus 1 indexes PrefabRegistry; None has already returned above,
        // so the index is never -1.
        int index = (int)state.ActiveTrance - 1;
        string prefabName = ModConfig.S("Items." + PrefabRegistry.Keys[index] + "Prefab");
        if (string.IsNullOrWhiteSpace(prefabName)) prefabName = PrefabRegistry.Defaults[index];
        // Delirium always uses this fixed prefab, whatever was configured.
        if (state.ActiveTrance == TranceType.Delirium) prefabName = "VM_DeliriumSoup";
        GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
        if (Icon && drop) { Icon.sprite = drop.m_itemData.GetIcon(); Icon.color = Color.white; }
        // Rounds up and never goes below 0, e.g. 61.2 seconds show as "1:02".
        int seconds = Mathf.CeilToInt(Mathf.Max(0, state.FoodSecondsRemaining));
        // A new StartedAt value means a new trance, so the cached seconds are reset and the text
        // is rewritten.
        if (LastStart != state.StartedAt) { LastSeconds = -1; LastStart = state.StartedAt; }
        if (Timer)
        {
            Timer.gameObject.SetActive(true);
            Timer.enableAutoSizing = false;
            Timer.fontSize = Mathf.Max(14f, Timer.fontSize);
            Timer.alpha = 1f;
            if (seconds != LastSeconds)
                Timer.text = $"{seconds / 60}:{seconds % 60:00}";
            LastSeconds = seconds;
        }
    }
}

internal static class VisualAssetCatalog
{
    /// <summary>
    /// The name prefix marks the trance each texture belongs to, or VM_Shared_ for textures used by
    /// all; Prefix and Pool filter on it.
    /// </summary>
    internal static readonly string[] Names =
    {
        "VM_Ash_DistortionNoise","VM_Ash_GhostMask","VM_Ash_ParticleAtlas","VM_Ash_Smoke_01","VM_Ash_Smoke_02","VM_Ash_SmokeCurl","VM_Ash_SoftFlowMap_RG","VM_Ash_SpectralStreak","VM_Ash_VignetteMask",
        "VM_Berserk_DistortionNoise","VM_Berserk_EmberAtlas","VM_Berserk_EyesGlow","VM_Berserk_FlowMap_RG","VM_Berserk_RedStreak","VM_Berserk_RuneStrength","VM_Berserk_RuneWar","VM_Berserk_VignetteMask",
        "VM_Delirium_DistortionNoise","VM_Delirium_FlowMap_RG","VM_Delirium_ImpossibleShape","VM_Delirium_KaleidoMask","VM_Delirium_LightOrb","VM_Delirium_ParticleAtlas","VM_Delirium_RadialMask","VM_Delirium_Rune_01","VM_Delirium_Rune_02","VM_Delirium_Rune_03","VM_Delirium_RuneCluster","VM_Delirium_SpiralMask",
        "VM_Eitr_Arc","VM_Eitr_DistortionNoise","VM_Eitr_FlowMap_RG","VM_Eitr_Fracture","VM_Eitr_ParticleAtlas","VM_Eitr_RadialMask","VM_Eitr_Rune_01","VM_Eitr_Rune_02","VM_Eitr_Rune_03","VM_Eitr_RuneCircle_01","VM_Eitr_RuneCircle_02","VM_Eitr_SpectralMushroom",
        "VM_Jotunn_DebrisAtlas","VM_Jotunn_DistantGiantSilhouette","VM_Jotunn_DustAtlas","VM_Jotunn_GrainNoise","VM_Jotunn_GroundCracks","VM_Jotunn_RadialMask","VM_Jotunn_StoneRune_01","VM_Jotunn_StoneRune_02","VM_Jotunn_StoneRune_03",
        "VM_Shared_CloudNoise_01","VM_Shared_FlowSoftSwirl_RG","VM_Shared_FlowWaves_RG","VM_Shared_GlowOrb","VM_Shared_OrganicNoise_01","VM_Shared_OrganicNoise_02","VM_Shared_RadialMask","VM_Shared_SoftMotesAtlas","VM_Shared_VignetteSoft",
        "VM_Hel_DistortionNoise","VM_Hel_EyesCluster","VM_Hel_EyesMedium","VM_Hel_EyesSmall","VM_Hel_FlowMap_RG","VM_Hel_FogSoft_01","VM_Hel_FogSoft_02","VM_Hel_RuneDeath","VM_Hel_RunePassage","VM_Hel_SpectralDustAtlas","VM_Hel_VignetteMask","VM_Hel_Wisp"
    };

    /// <summary>
    /// Maps texture names to loaded textures, including failed loads.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

    internal static Texture2D Texture(string name)
    {
        Texture2D tex;
        // A destroyed texture tests false, as does a missing one, so either case triggers a fresh
        // load.
        if (Cache.TryGetValue(name, out tex) && tex) return tex;
        tex = FxBundle.Load<Texture2D>("Assets/Textures/" + name + ".png");
        Cache[name] = tex; return tex;
    }

    internal static string Prefix => TranceScreenProfile.Current switch
    {
        TranceType.VisionOfHel => "VM_Hel_",
        TranceType.Berserksgangr => "VM_Berserk_",
        TranceType.EitrOverload => "VM_Eitr_",
        TranceType.JotunnBlood => "VM_Jotunn_",
        TranceType.AshBody => "VM_Ash_",
        _ => "VM_Delirium_"
    };
    /// <summary>
    /// The checks run in order, so a name with both "Flow" and "Noise" counts as flow.
    /// VM_Shared_VignetteSoft counts as mask, and any name matching no check, such as VM_Hel_Wisp,
    /// counts as apparition.
    /// </summary>
    internal static string Role(string name)
    {
        if (name.Contains("Flow")) return "flow";
        if (name.Contains("Noise")) return "noise";
        if (name.Contains("Mask") || name.Contains("Vignette")) return "mask";
        if (name.Contains("Atlas")) return "atlas";
        return "apparition";
    }
    /// <summary>
    /// Returns the current trance's names plus the shared ones for a role, in list order, e.g.
    /// Pool("flow") during Jotunn Blood gives only VM_Shared_FlowSoftSwirl_RG and
    /// VM_Shared_FlowWaves_RG.
    /// </summary>
    internal static List<string> Pool(string role)
    {
        var result = new List<string>();
        foreach (string name in Names)
            if ((name.StartsWith(Prefix) || name.StartsWith("VM_Shared_")) && Role(name) == role)
                result.Add(name);
        return result;
    }
}
