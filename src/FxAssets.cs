/*
 * Loads textures and sounds for trance effects. PNG and WAV files come from resources embedded in
 * the plugin assembly, cached by name. When the config prefers game assets, it searches game
 * prefabs for particle materials and sound clips. MakeMaterial builds a tinted material, copying a
 * game material or falling back to an unlit particle shader. FxBundle loads an asset bundle next
 * to the plugin once. Clear destroys all cached objects and unloads the bundle, so later calls
 * load them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    internal static class FxAssets
    {
        /// <summary>
        /// Failed loads are cached as null too, so a missing resource is looked up only once until
        /// Clear.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        internal static Texture2D Texture(string name)
        {
            if (Textures.TryGetValue(name, out Texture2D cached)) return cached;
            Texture2D texture = null;
            try
            {
                // The resource name is "VikingMushrooms.FX." plus the name plus ".png". A missing
                // resource leaves the texture null.
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("VikingMushrooms.FX." + name + ".png"))
                    if (stream != null)
                    {
                        using (var ms = new MemoryStream()) { stream.CopyTo(ms);
                            // The 2x2 size is only a starting size, because LoadImage resizes the
                            // texture to the image. Passing true makes it non-readable after
                            // upload.
                            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if (!ImageConversion.LoadImage(texture, ms.ToArray(), true))
                            { UnityEngine.Object.Destroy(texture); texture = null; }
                            // Clamp wrap keeps edge pixels from bleeding across when the texture
                            // is sampled near its borders.
                            if (texture) { texture.name = name; texture.wrapMode = TextureWrapMode.Clamp; } }
                    }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"FX texture unavailable: {name}: {exception.Message}");
                if (texture) UnityEngine.Object.Destroy(texture);
                texture = null;
            }
            Textures[name] = texture;
            return texture;
        }
        internal static AudioClip Wave(string name)
        {
            if (Clips.TryGetValue(name, out AudioClip cached)) return cached;
            AudioClip clip = null;
            try
            {
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("VikingMushrooms.FX." + name + ".wav"))
                    if (stream != null)
                    {
                        PcmWave wave = PcmWave.Read(stream);
                        // The clip length is in sample frames, so the interleaved sample count is
                        // divided by the channel count. 88200 stereo samples give 44100 frames.
                        clip = AudioClip.Create(name, wave.Samples.Length / wave.Channels, wave.Channels, wave.SampleRate, false);
                        clip.SetData(wave.Samples, 0);
                    }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"FX audio unavailable: {name}: {exception.Message}");
                if (clip) UnityEngine.Object.Destroy(clip);
                clip = null;
            }
            Clips[name] = clip;
            return clip;
        }
        private static GameObject Prefab(string id) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null;
        // Exact native material supplies shader, keywords, render queue, and depth/blend state.
        internal static Material NativeMaterial(TranceType trance)
        {
            // Tries the prefabs in a per-trance order and returns the first particle material that
            // has a supported shader and a render queue of at least 2500. The material returned is
            // the prefab's shared one, which MakeMaterial copies before tinting.
            if (!ModConfig.B("Visual.PreferValheimAssets")) return null;
            string[] ids = trance == TranceType.JotunnBlood || trance == TranceType.AshBody
                ? new[] { "vfx_stonegolem_footstep", "vfx_ghost_spawn" }
                : trance == TranceType.EitrOverload ? new[] { "vfx_Potion_eitr_minor", "vfx_ghost_spawn" }
                : new[] { "vfx_ghost_spawn", "vfx_Potion_eitr_minor" };
            foreach (string id in ids)
            {
                GameObject prefab = Prefab(id);
                if (prefab) foreach (ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material material = renderer.sharedMaterial;
                    if (material && material.shader && material.shader.isSupported && material.renderQueue >= 2500)
                    { Report("material", id + "/" + material.name); return material; }
                }
            }
            return null;
        }
        /// <summary>
        /// Picks candidate sound prefabs by trance. Certain event names replace the list outright.
        /// It returns the first non-null clip from any ZSFX on the first prefab that has one.
        /// </summary>
        internal static AudioClip NativeSound(TranceType trance, string eventName = null)
        {
            if (!ModConfig.B("Visual.PreferValheimAssets")) return null;
            string[] ids = trance == TranceType.JotunnBlood ? new[] { "sfx_stonegolem_idle"}
                : trance == TranceType.EitrOverload ? new[] { "sfx_Potion_eitr_minor" }
                : trance == TranceType.Berserksgangr ? new[] { "sfx_draugr_idle" }
                : new[] { "sfx_ghosts_idle", "sfx_ghost_idle", "sfx_wraith_idle" };
            if (eventName == "VM_Jotunn_Momentum_Impact") ids = new[] { "sfx_stonegolem_attack_hit" };
            if (eventName == "VM_Ash_SpiritPhase") ids = new[] { "sfx_ghost_death" };
            if (eventName == "VM_Hel_Crow") ids = new[] { "sfx_crow_idle" };
            foreach (string id in ids)
            {
                GameObject prefab = Prefab(id);
                if (!prefab) continue;
                foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
                    foreach (AudioClip clip in sfx.m_audioClips) if (clip) { Report("audio", id + "/" + clip.name); return clip; }
            }
            return null;
        }
        /// <summary>
        /// Logs each type and id pair at most once until Clear, and only when debug logging is on.
        /// </summary>
        private static void Report(string type, string id) { if (Logged.Add(type + id) && ModConfig.B("General.DebugLogging")) Plugin.Log.LogInfo($"Local FX native {type}: {id}"); }
        internal static Material MakeMaterial(TranceType trance, Color color)
        {
            Material material = NativeMaterial(trance);
            if (material)
            {
                // The copy keeps SetColor from changing the material the game prefab itself uses.
                material = new Material(material);
            }
            else
            {
                // If the fallback shader is missing or unsupported, the result is null, so callers
                // must handle having no material.
                Shader shader = Shader.Find("Particles/Standard Unlit");
                if (!shader || !shader.isSupported) return null;
                material = new Material(shader);
                material.SetFloat("_Mode", 2);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_ALPHABLEND_ON");
                // Sets alpha blending with no depth writes and queue 3000, so the fallback draws
                // as a transparent effect with the FogCloud texture.
                material.renderQueue = 3000;
                material.mainTexture = Texture("VM_Hel_FogCloud");
            }
            SetColor(material, color);
            return material;
        }
        internal static void SetColor(Material material, Color color)
        {
            // _TintColor is preferred over _Color. If the material has neither, it is left
            // untouched.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            else if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }
        internal static void Clear()
        {
            foreach (Texture2D texture in Textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
            foreach (AudioClip clip in Clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
            Textures.Clear(); Clips.Clear(); Logged.Clear(); FxBundle.Clear();
        }
    }
    internal static class FxBundle
    {
        private static AssetBundle Bundle;
        private static bool Attempted;
        internal static T Load<T>(string path) where T : UnityEngine.Object
        {
            // The bundle load is attempted only once, even if it fails, until Clear resets
            // Attempted.
            if (!Attempted)
            {
                Attempted = true;
                string plugin = typeof(Plugin).Assembly.Location;
                // The bundle file must sit next to the plugin assembly. If it is missing, the
                // warning is logged and every Load returns null.
                string file = Path.Combine(Path.GetDirectoryName(plugin), "vikingmushroomsfx");
                if (File.Exists(file)) Bundle = AssetBundle.LoadFromFile(file);
                if (!Bundle)
                    Plugin.Log.LogWarning("No se pudo cargar vikingmushroomsfx junto a VikingMushrooms.dll. Fullscreen/runas desactivados.");
            }
            return Bundle ? Bundle.LoadAsset<T>(path) : null;
        }
        /// <summary>
        /// Unload(true) also destroys assets already loaded from the bundle, such as shaders that
        /// materials still use.
        /// </summary>
        internal static void Clear() { if (Bundle) Bundle.Unload(true); Bundle = null; Attempted = false; }
    }
}
