/*
 * Tints ambient light, fog, the environment's directional light and three global shader colours
 * while the Eitr trance with colour grading is active. Begin first ends any earlier tint, captures
 * fresh originals and applies the tinted values. End restores each original only if the value
 * still equals what Begin set, so changes made by others stay in place.
 */
using UnityEngine;
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems
{
    // Temporary local presentation only.
    internal sealed class EitrLighting
    {
        private static readonly int SunId = Shader.PropertyToID("_SunColor");
        private static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
        private static readonly int FogId = Shader.PropertyToID("_SunFogColor");
        private bool Applied;
        private Light Sun;
        private Color Ambient, Fog, SunColor, GlobalSun, GlobalAmbient, GlobalFog;
        private Color TintAmbient, TintFog, TintSun, TintGlobalSun, TintGlobalAmbient, TintGlobalFog;

        internal void Begin(float day)
        {
            End();
            if (TranceScreenProfile.Current != TranceType.EitrOverload || !ModConfig.B("Visual.EnableColorGrading") || VisualFxLab.Intensity <= 0f) return;
            // The blend is at most half: at full intensity with day 0, an ambient grey of 0.4
            // becomes (0.364, 0.316, 0.476).
            float amount = Mathf.Clamp01(VisualFxLab.Intensity) * .5f;
            // Lerp clamps day to 0..1, where 0 picks the first tint and 1 the second.
            Color tint = Color.Lerp(new Color(.82f, .58f, 1.38f), new Color(.58f, .85f, 1.25f), day);
            Ambient = RenderSettings.ambientLight; Fog = RenderSettings.fogColor;
            // Globals are read before tinting so that End can compare against them and restore
            // them.
            GlobalSun = Shader.GetGlobalColor(SunId); GlobalAmbient = Shader.GetGlobalColor(AmbientId); GlobalFog = Shader.GetGlobalColor(FogId);
            TintAmbient = Color.Lerp(Ambient, Ambient * tint, amount); TintFog = Color.Lerp(Fog, Fog * tint, amount);
            TintGlobalSun = Color.Lerp(GlobalSun, GlobalSun * tint, amount); TintGlobalAmbient = Color.Lerp(GlobalAmbient, GlobalAmbient * tint, amount); TintGlobalFog = Color.Lerp(GlobalFog, GlobalFog * tint, amount);
            RenderSettings.ambientLight = TintAmbient;
            RenderSettings.fogColor = TintFog;
            Sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
            // Without a directional light, only the render settings and the globals are tinted.
            if (Sun) { SunColor = Sun.color; TintSun = Color.Lerp(SunColor, SunColor * tint, amount); Sun.color = TintSun; }
            Shader.SetGlobalColor(SunId, TintGlobalSun); Shader.SetGlobalColor(AmbientId, TintGlobalAmbient); Shader.SetGlobalColor(FogId, TintGlobalFog);
            Applied = true;
        }
        internal void End()
        {
            // Applied makes End a no-op when nothing is tinted, which lets Begin call it
            // unconditionally.
            if (!Applied) return;
            Applied = false;
            if (RenderSettings.ambientLight == TintAmbient) RenderSettings.ambientLight = Ambient;
            if (RenderSettings.fogColor == TintFog) RenderSettings.fogColor = Fog;
            if (Sun && Sun.color == TintSun) Sun.color = SunColor;
            if (Shader.GetGlobalColor(SunId) == TintGlobalSun) Shader.SetGlobalColor(SunId, GlobalSun);
            if (Shader.GetGlobalColor(AmbientId) == TintGlobalAmbient) Shader.SetGlobalColor(AmbientId, GlobalAmbient);
            if (Shader.GetGlobalColor(FogId) == TintGlobalFog) Shader.SetGlobalColor(FogId, GlobalFog);
            Sun = null;
        }
    }
}
