/*
 * Drives a hotkey-toggled IMGUI panel that previews trance visuals without a real trance. Tick
 * runs each frame: it reads the F8 toggle and tracks when preview mode starts or stops. It also
 * serves one-shot test requests that the GUI queued, then ticks the presentation for the chosen
 * trance. Draw and Contents set the shared static fields, such as Preview, Level, PreviewTrance
 * and the request flags, which Tick reads on its next run. Value, Blend, Saturated and Intensity
 * serve other effect code, reading tuned slider values in preview and config values otherwise.
 */
using System;
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

internal static class VisualFxLab
{
    /// <summary>
    /// The trance whose presentation Tick drives while Preview is on; picked from the type buttons
    /// in Contents.
    /// </summary>
    internal static TranceType PreviewTrance = TranceType.Berserksgangr;
    internal static bool Open;
    internal static bool Preview;
    /// <summary>
    /// Preview strength in the 0..1 range, set by the slider, the preset buttons and the phase
    /// buttons.
    /// </summary>
    private static float Level = 0.5f;
    /// <summary>
    /// Pending one-shot Berserk test: 0 means none, 1 the boar, 2 and 3 the two spirit variants;
    /// Tick consumes and resets it.
    /// </summary>
    private static int BerserkTest;
    private static bool HelFireTest;
    private static Rect Window = new(30f, 80f, 380f, 700f);
    private static Vector2 Scroll;
    /// <summary>
    /// HadPreview holds last frame's Preview so Tick can detect when preview starts or stops.
    /// </summary>
    private static bool HadPreview, JotunnEventRequested;
    /// <summary>
    /// Names, Defaults and Maximum are parallel arrays indexed together, so entries must stay in
    /// the same order and have the same length.
    /// </summary>
    private static readonly string[] Names = ["CameraSway", "CameraRoll", "FOVBreathing", "Distortion", "DistortionSpeed", "DistortionScale", "RadialWarp", "RGBSplit", "Chromatic", "Hue", "Saturation", "Contrast", "Gamma", "DoubleVision", "Afterimage", "Vignette"];
    private static readonly float[] Defaults = [1.2f, .65f, 2.5f, .008f, .18f, 5f, .012f, .002f, .003f, .1f, 1.3f, 1.08f, 1.08f, .12f, .18f, .15f];
    private static readonly float[] Maximum = [3f, 2f, 5f, .025f, 1f, 20f, .04f, .008f, .008f, .5f, 2f, 1.5f, 1.6f, .25f, .3f, .5f];
    /// <summary>
    /// Cloned so slider edits never write into Defaults, which the reset button copies again.
    /// </summary>
    private static float[] Settings = (float[])Defaults.Clone();

    /// <summary>
    /// Unknown keys return 0. In preview the live slider value is used; otherwise the config entry
    /// "VisualFX." + key.
    /// </summary>
    internal static float Value(string key) { int i = Array.IndexOf(Names, key); return i >= 0 ? (Preview ? Settings[i] : ModConfig.F("VisualFX." + key)) : 0f; }
    /// <summary>
    /// Registers one config entry per tunable with its default and range; Gamma's floor is 0.6,
    /// matching the slider floor in Contents.
    /// </summary>
    internal static void BindSettings(Action<string, float, float, float> bind) { for (int i = 0; i < Names.Length; i++) bind("VisualFX." + Names[i], Defaults[i], Names[i] == "Gamma" ? .6f : 0f, Maximum[i]); }
    // The tunable values remain full-strength values. Potency is an additional cap when the player ingested only a fraction.
    internal static float Potency => Preview ? 1f : MushroomEffectManager.State?.Potency ?? 1f;
    /// <summary>
    /// Scales intensity up to full-potency space, interpolates, then caps by potency. Example: low
    /// 0, high 1, intensity 0.25, Potency 0.5 gives Lerp(0,1,0.5)=0.5, then 0.25. Mathf.Lerp clamps
    /// t, so intensity above Potency yields high*Potency.
    /// </summary>
    internal static float Blend(float low, float high, float intensity) => Mathf.Lerp(low, high, intensity / Potency) * Potency;
    /// <summary>
    /// Example with Potency 0.5: intensity 0.8 gives 1.6, clamped to 1, giving 0.5, so the result
    /// never exceeds Potency.
    /// </summary>
    internal static float Saturated(float intensity) => Mathf.Clamp01(intensity / Potency) * Potency;
    internal static float Intensity
    {
        get
        {
            // Disabled mod, a missing local player or a dead player all force zero, including
            // during preview.
            if (!ModConfig.B("General.Enabled") || !Player.m_localPlayer || Player.m_localPlayer.IsDead()) return 0f;
            // Preview ignores any real trance. With Level 0.5 and a config intensity of 2, the
            // result is 1.
            if (Preview) return Level * ModConfig.F("Visual.HallucinationIntensity");
            if (!MushroomEffectManager.TryGet(Player.m_localPlayer, out PlayerTranceState state) || state.ActiveTrance == TranceType.None) return 0f;
            return HallucinationSystem.Strength(state) * ModConfig.F("Visual.HallucinationIntensity");
        }
    }

    internal static void Tick()
    {
        // Turning the lab off in config tears down any open panel or running preview and skips the
        // rest.
        if (!ModConfig.B("General.EnableFxLab")) { if (Open || Preview) Clear(); return; }
        // Closing the panel also ends preview; the leaving-preview branch below cleans up on this
        // same call.
        if (Input.GetKeyDown(KeyCode.F8)) { Open = !Open; if (!Open) Preview = false; }
        // Clear also closes the panel, so it shuts when the player dies or the mod is disabled.
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !ModConfig.B("General.Enabled")) Clear();
        // On entering preview, the real hallucination state is cleared so it does not mix with the
        // preview.
        if (!HadPreview && Preview) HallucinationSystem.Clear();
        // On leaving preview, every presentation and the trance audio are cleared so no preview
        // visuals remain.
        if (HadPreview && !Preview)
        {
            LocalPhantoms.Clear(); DeliriumWorldDirector.Clear(); BerserkPresentation.Clear(); HelPresentation.Clear(); EitrPresentation.Clear(); JotunnPresentation.Clear(); AshPresentation.Clear(); TranceAudio.Clear(); }
        HadPreview = Preview;
        // One-shot requests run only while Preview is on, and each flag is reset so it fires once.
        if (Preview && HelFireTest) { HelFireTest = false; HelNativeFire.Spawn(Player.m_localPlayer); }
        // Code 3 passes true to BerserkSpirit.Show and code 2 passes false; the flag is copied and
        // zeroed before the spawn runs.
        if (Preview && BerserkTest != 0) { int test = BerserkTest; BerserkTest = 0; if (test == 1) BerserkPresentation.SpawnBoar(Player.m_localPlayer); else BerserkSpirit.Show(Player.m_localPlayer, test == 3, null); }
        if (Preview && JotunnEventRequested) { JotunnPresentation.PreviewEvent(); JotunnEventRequested = false; }
        // Exactly one presentation is ticked per frame, chosen by PreviewTrance; any trance not
        // listed falls through to DeliriumWorldDirector.
        if (Preview && PreviewTrance == TranceType.Berserksgangr) { BerserkPresentation.Tick(Player.m_localPlayer, Intensity); TranceAudio.TickPreview(PreviewTrance, Intensity); }
        else if (Preview && PreviewTrance == TranceType.VisionOfHel) { BerserkPresentation.Clear(); HelPresentation.Tick(Player.m_localPlayer, Intensity); TranceAudio.TickPreview(PreviewTrance, Intensity); }
        else if (Preview && PreviewTrance == TranceType.EitrOverload) { EitrPresentation.Tick(Player.m_localPlayer, Intensity); TranceAudio.TickPreview(PreviewTrance, Intensity); }
        else if (Preview && PreviewTrance == TranceType.JotunnBlood) JotunnPresentation.Tick(Player.m_localPlayer, Intensity);
        else if (Preview && PreviewTrance == TranceType.AshBody) AshPresentation.Tick(Player.m_localPlayer, Intensity);
        else if (Preview) { BerserkPresentation.Clear(); DeliriumWorldDirector.Tick(Player.m_localPlayer, Intensity); TranceAudio.TickPreview(PreviewTrance, Intensity); }
    }

    internal static void Clear()
    {
        // Resets the flags as well as the visuals, so HadPreview matches Preview and the next Tick
        // detects no transition.
        JotunnEventRequested = HadPreview = Preview = Open = false;
        LocalPhantoms.Clear(); DeliriumWorldDirector.Clear(); BerserkPresentation.Clear(); HelPresentation.Clear(); EitrPresentation.Clear(); JotunnPresentation.Clear(); AshPresentation.Clear(); TranceAudio.Clear(); PsychedelicCameraController.Restore(); PsychedelicImageEffect.Clear();
    }
    internal static void Draw()
    {
        if (!Open) return;
        // Keeps the window inside shorter screens: at a screen height of 700 it becomes 600; at
        // 1080 it is capped at 760.
        Window.height = Mathf.Min(760, Screen.height - 100);
        // The returned rect is stored back so dragging the window persists between frames; 764219
        // is the window id.
        Window = GUI.Window(764219, Window, Contents, "Viking mushrooms — FX Lab (F8)");
        WeaponFxEditor.Draw();
    }
    private static void Contents(int id)
    {
        GUILayout.Label("Prototipo visual local; no activa gameplay.\nAbre el menú de pausa para usar el cursor.");
        WeaponFxEditor.Button();
        Preview = GUILayout.Toggle(Preview, "Vista previa");
        // Only released trance types get a button; switching clears all presentations and audio so
        // the previous trance's visuals do not linger.
        foreach (TranceType type in Enum.GetValues(typeof(TranceType)))
            if (PrefabRegistry.IsReleased(type) && GUILayout.Button((PreviewTrance == type ? "> " : "") + type)) { PreviewTrance = type; DeliriumWorldDirector.Clear(); BerserkPresentation.Clear(); HelPresentation.Clear(); EitrPresentation.Clear(); JotunnPresentation.Clear(); AshPresentation.Clear(); TranceAudio.Clear(); }
        GUILayout.Label("Intensidad " + Level.ToString("0.00"));
        Level = GUILayout.HorizontalSlider(Level, 0f, 1f);
        GUILayout.BeginHorizontal();
        // Preset buttons set Level and turn preview on in one click.
        foreach (float value in new[] { 0f, .25f, .5f, .75f, 1f }) if (GUILayout.Button(value.ToString("0.00"))) { Level = value; Preview = true; }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        string[] phaseNames = { "Inicio", "Ascenso", "Pico", "Descenso" };
        // Phase buttons map Inicio, Ascenso, Pico and Descenso to fixed levels; AshBody uses its
        // own set, so Pico gives 1 for AshBody and 0.9 for the others.
        float[] phaseIntensities = PreviewTrance == TranceType.AshBody ? new[]{.9f,.95f,1f,.2f} : new[]{.15f,.45f,.9f,.2f};
        for (int i = 0; i < phaseNames.Length; i++) if (GUILayout.Button(phaseNames[i])) { Level = phaseIntensities[i]; Preview = true; }
        GUILayout.EndHorizontal();
        // Raises Level to at least 0.5 and queues the fire spawn, which Tick runs on its next
        // call.
        if (PreviewTrance == TranceType.VisionOfHel && GUILayout.Button("Probar fuego ilusorio de Fader")) { Preview = true; Level = Mathf.Max(Level,.5f); HelFireTest = true; }
        if (PreviewTrance == TranceType.Berserksgangr)
        {
            // Preview deliberately does not spawn a real ally / boss target; it only tests clone motion and rendering.
            if (GUILayout.Button("Probar jabalí desde atrás")) { Preview = true; Level = Mathf.Max(Level,.5f); BerserkTest = 1; }
            if (GUILayout.Button("Probar Bjorn ligero (solo visual)")) { Preview = true; Level = Mathf.Max(Level,.5f); BerserkTest = 2; }
            if (GUILayout.Button("Probar Bjorn pesado (solo visual)")) { Preview = true; Level = Mathf.Max(Level,.5f); BerserkTest = 3; }
            BerserkSpirit.PreviewFog = GUILayout.Toggle(BerserkSpirit.PreviewFog, "Neblina sangrienta de prueba");
            GUILayout.Label("Cooldown de Bjorn: " + BerserkSpirit.Cooldown.ToString("0.0") + " s");
            if (GUILayout.Button("Reiniciar cooldown de Bjorn")) BerserkSpirit.ResetCooldown();
        }
        if (PreviewTrance == TranceType.JotunnBlood)
        {
            GUILayout.Label("Momentum de prueba");
            JotunnPresentation.PreviewMomentum = GUILayout.HorizontalSlider(JotunnPresentation.PreviewMomentum, 0f, 1f);
            if (GUILayout.Button("Probar visión colosal / restos")) { Preview = true; JotunnEventRequested = true; }
        }
        if (PreviewTrance == TranceType.Delirium)
        {
            // Leaving preview here means the next Tick takes the leaving-preview branch and clears
            // the preview presentations before the ascension test runs alongside them.
            if (GUILayout.Button("Probar ascensión ahora (Delirio activo)")) { Preview = false; DeliriumAstral.TestAscension(); }
            if (DeliriumAstral.Active && GUILayout.Button("Volver al cuerpo (prueba)")) DeliriumAstral.Return();
        }
        if (PreviewTrance == TranceType.Delirium && GUILayout.Button("Mostrar dvergr de prueba")) { Preview = true; DeliriumWorldDirector.PreviewGnomes(); }
        if (PreviewTrance == TranceType.AshBody)
        {
            GUILayout.Label("Density " + (AshPresentation.PreviewDensity * 100f).ToString("0") + "%");
            AshPresentation.PreviewDensity = GUILayout.HorizontalSlider(AshPresentation.PreviewDensity, 0f, 1f);
            if (GUILayout.Button("Agotar Density")) AshPresentation.PreviewDensity = 0f;
            if (GUILayout.Button("Restaurar Density")) AshPresentation.PreviewDensity = 1f;
        }
        if (PreviewTrance == TranceType.EitrOverload)
        {
            GUILayout.Label("Sobrecarga " + (EitrPresentation.PreviewOverload * 100f).ToString("0") + "%");
            EitrPresentation.PreviewOverload = GUILayout.HorizontalSlider(EitrPresentation.PreviewOverload, 0f, 1f);
            GUILayout.Label("Refracción " + EitrPresentation.PreviewRefraction.ToString("0.00"));
            EitrPresentation.PreviewRefraction = GUILayout.HorizontalSlider(EitrPresentation.PreviewRefraction, 0f, 2f);
            GUILayout.Label("Opacidad del cielo " + EitrPresentation.PreviewSkyOpacity.ToString("0.00"));
            EitrPresentation.PreviewSkyOpacity = GUILayout.HorizontalSlider(EitrPresentation.PreviewSkyOpacity, 0f, 2f);
            GUILayout.Label("Frecuencia de runas/fracturas " + EitrPresentation.PreviewRuneDensity.ToString("0.00"));
            EitrPresentation.PreviewRuneDensity = GUILayout.HorizontalSlider(EitrPresentation.PreviewRuneDensity, .1f, 2f);
            EitrPresentation.PreviewSky = GUILayout.Toggle(EitrPresentation.PreviewSky, "Círculos del cielo");
            EitrPresentation.PreviewMarks = GUILayout.Toggle(EitrPresentation.PreviewMarks, "Runas y fracturas");
            EitrPresentation.PreviewMushrooms = GUILayout.Toggle(EitrPresentation.PreviewMushrooms, "Setas nativas");
            EitrPresentation.PreviewAnimals = GUILayout.Toggle(EitrPresentation.PreviewAnimals, "Animales ilusorios");
            // Triggers the rupture, then zeroes the preview overload.
            if (GUILayout.Button("Probar ruptura")) { EitrPresentation.Rupture(); EitrPresentation.PreviewOverload = 0f; }
        }
        GUILayout.Label(PsychedelicImageEffect.Status);
        Scroll = GUILayout.BeginScrollView(Scroll);
        for (int i = 0; i < Names.Length; i++)
        {
            GUILayout.Label(Names[i] + " " + Settings[i].ToString("0.000"));
            // Slider bounds match the ranges registered in BindSettings, including the 0.6 floor
            // for Gamma.
            Settings[i] = GUILayout.HorizontalSlider(Settings[i], Names[i] == "Gamma" ? .6f : 0f, Maximum[i]);
        }
        GUILayout.EndScrollView();
        // Restores the tuned values from a fresh copy of Defaults and ends preview, which triggers
        // cleanup on the next Tick.
        if (GUILayout.Button("Restablecer / detener preview")) { Settings = (float[])Defaults.Clone(); Preview = false; }
        // Only the top 25 pixels act as a drag handle, so the sliders and buttons below still
        // receive input.
        GUI.DragWindow(new Rect(0, 0, Window.width, 25));
    }
}
