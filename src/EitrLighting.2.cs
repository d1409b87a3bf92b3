/*
 * Ambient light, fog, the directional sun light and three global shader colours are tinted toward
 * a violet-to-cyan colour chosen by day. Begin stores every original value and every tinted value
 * it writes. End puts each original back only if the current value still equals what Begin wrote,
 * so changes made by others in between survive. Begin calls End first, so repeated Begins never
 * stack tints.
 */
using UnityEngine;
namespace VikingMushrooms.Systems;
internal sealed class EitrLighting
{
    private static readonly int SunId = Shader.PropertyToID("_SunColor"), AmbientId = Shader.PropertyToID("_AmbientColor"), FogId = Shader.PropertyToID("_SunFogColor");
    private bool Applied; private Light Sun;
    private Color Ambient, Fog, SunColor, GlobalSun, GlobalAmbient, GlobalFog, TintAmbient, TintFog, TintSun, TintGlobalSun, TintGlobalAmbient, TintGlobalFog;
    internal void Begin(float day)
    {
        End();
        if (TranceScreenProfile.Current != Model.TranceType.EitrOverload || !ModConfig.B("Visual.EnableColorGrading") || VisualFxLab.Intensity <= 0f) return;
        // Strength tops out at 0.5, so at full intensity each colour lands halfway between its
        // original and original × target.
        float strength = Mathf.Clamp01(VisualFxLab.Intensity) * .5f;
        // Day 0 gives (0.82, 0.58, 1.38) and day 1 gives (0.58, 0.85, 1.25). The blue channel
        // above 1 brightens blue when multiplied.
        Color targetColor = Color.Lerp(new Color(.82f, .58f, 1.38f), new Color(.58f, .85f, 1.25f), day);
        Ambient = RenderSettings.ambientLight; Fog = RenderSettings.fogColor;
        GlobalSun = Shader.GetGlobalColor(SunId); GlobalAmbient = Shader.GetGlobalColor(AmbientId); GlobalFog = Shader.GetGlobalColor(FogId);
        TintAmbient = Color.Lerp(Ambient, Ambient * targetColor, strength); TintFog = Color.Lerp(Fog, Fog * targetColor, strength);
        TintGlobalSun = Color.Lerp(GlobalSun, GlobalSun * targetColor, strength);
        TintGlobalAmbient = Color.Lerp(GlobalAmbient, GlobalAmbient * targetColor, strength);
        TintGlobalFog = Color.Lerp(GlobalFog, GlobalFog * targetColor, strength);
        RenderSettings.ambientLight = TintAmbient;
        RenderSettings.fogColor = TintFog;
        Sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
        // The sun light's colour is captured and tinted only when EnvMan provides one; End checks
        // Sun again before restoring.
        if (Sun) { SunColor = Sun.color; TintSun = Color.Lerp(SunColor, SunColor * targetColor, strength); Sun.color = TintSun; }
        Shader.SetGlobalColor(SunId, TintGlobalSun);
        Shader.SetGlobalColor(AmbientId, TintGlobalAmbient);
        Shader.SetGlobalColor(FogId, TintGlobalFog);
        Applied = true;
    }
    internal void End()
    {
        if (!Applied) return; Applied = false;
        // Exact equality with the stored tint means only this class's own write is undone.
        if (RenderSettings.ambientLight == TintAmbient) RenderSettings.ambientLight = Ambient;
        if (RenderSettings.fogColor == TintFog) RenderSettings.fogColor = Fog;
        if (Sun && Sun.color == TintSun) Sun.color = SunColor;
        if (Shader.GetGlobalColor(SunId) == TintGlobalSun) Shader.SetGlobalColor(SunId, GlobalSun);
        if (Shader.GetGlobalColor(AmbientId) == TintGlobalAmbient) Shader.SetGlobalColor(AmbientId, GlobalAmbient);
        if (Shader.GetGlobalColor(FogId) == TintGlobalFog) Shader.SetGlobalColor(FogId, GlobalFog);
        Sun = null;
    }
}
