/*
 * Loads and caches effect textures and audio embedded in the plugin assembly. When the
 * Visual.PreferValheimAssets setting is on, it also looks up particle materials and sounds on game
 * prefabs to reuse. MakeMaterial builds a tinted material, either from such a native material or
 * from a built-in alpha-blended particle shader with an embedded fog texture. FxBundle loads the
 * asset bundle file beside the plugin once and serves typed assets from it. FxAssets.Clear
 * destroys every cached texture and clip and also unloads the bundle; HelVisionSystem.Clear only
 * forwards to HelPresentation.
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
        /// The caches also store null for names that failed to load, so a missing resource is tried
        /// only once until Clear.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static Texture2D Texture(string name)
        {
            if (Textures.TryGetValue(name, out var cached)) return cached;
            Texture2D texture = null;
            try
            {
                // The resource name is the given name wrapped as VikingMushrooms.FX.<name>.png.
                using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("VikingMushrooms.FX." + name + ".png"))
                {
                    if (stream != null)
                    {
                        using (var memory = new MemoryStream())
                        {
                            // The 2x2 size is a placeholder: LoadImage replaces it with the PNG's
                            // size, and its true argument frees the CPU-side copy.
                            stream.CopyTo(memory); texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            // A failed decode destroys the placeholder, so null is cached rather
                            // than a blank texture.
                            if (!texture.LoadImage(memory.ToArray(), true)) { UnityEngine.Object.Destroy(texture); texture = null; }
                            if (texture) { texture.name = name; texture.wrapMode = TextureWrapMode.Clamp; }
                        }
                    }
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("FX texture unavailable: " + name + ": " + exception.Message); if (texture) UnityEngine.Object.Destroy(texture); texture = null; }
            Textures[name] = texture;
            return texture;
        }

        internal static AudioClip Wave(string name)
        {
            if (Clips.TryGetValue(name, out var cached)) return cached;
            AudioClip clip = null;
            try
            {
                using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("VikingMushrooms.FX." + name + ".wav"))
                {
                    if (stream != null)
                    {
                        var pcm = PcmWave.Read(stream);
                        // Clip length is Samples.Length divided by the channel count. For example,
                        // 88200 entries in 2 channels give a clip 44100 samples long.
                        clip = AudioClip.Create(name, pcm.Samples.Length / pcm.Channels, pcm.Channels, pcm.SampleRate, false);
                        clip.SetData(pcm.Samples, 0);
                    }
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("FX audio unavailable: " + name + ": " + exception.Message); if (clip) UnityEngine.Object.Destroy(clip); clip = null; }
            Clips[name] = clip;
            return clip;
        }

        private static GameObject Prefab(string id) { return ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null; }

        internal static Material NativeMaterial(TranceType trance)
        {
            if (!ModConfig.B("Visual.PreferValheimAssets")) return null;
            // Candidate prefab ids are ordered per trance, and the first usable match wins, so the
            // order sets priority.
            var ids = trance == TranceType.JotunnBlood || trance == TranceType.AshBody
                ? new[] { "vfx_stonegolem_footstep", "vfx_ghost_spawn" }
                : trance == TranceType.EitrOverload ? new[] { "vfx_Potion_eitr_minor", "vfx_ghost_spawn" }
                : new[] { "vfx_ghost_spawn", "vfx_Potion_eitr_minor" };
            foreach (var id in ids)
            {
                var prefab = Prefab(id);
                if (!prefab) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var material = renderer.sharedMaterial;
                    // Skips materials whose shader is missing or unsupported and those with a
                    // render queue below 2500, leaving transparent-range ones.
                    if (!material || !material.shader || !material.shader.isSupported || material.renderQueue < 2500) continue;
                    Report("material", id + "/" + material.name);
                    // Returns the prefab's shared material. MakeMaterial copies it before tinting,
                    // so the prefab itself is not changed.
                    return material;
                }
            }
            return null;
        }

        internal static AudioClip NativeSound(TranceType trance, string eventName = null)
        {
            if (!ModConfig.B("Visual.PreferValheimAssets")) return null;
            var ids = trance == TranceType.JotunnBlood ? new[] { "sfx_stonegolem_idle" }
                : trance == TranceType.EitrOverload ? new[] { "sfx_Potion_eitr_minor" }
                : trance == TranceType.Berserksgangr ? new[] { "sfx_draugr_idle" } : new[] { "sfx_ghosts_idle", "sfx_ghost_idle", "sfx_wraith_idle" };
            // A recognised event name replaces the trance's list entirely.
            if (eventName == "VM_Jotunn_Momentum_Impact") ids = new[] { "sfx_stonegolem_attack_hit" };
            if (eventName == "VM_Ash_SpiritPhase") ids = new[] { "sfx_ghost_death" };
            if (eventName == "VM_Hel_Crow") ids = new[] { "sfx_crow_idle" };
            foreach (var id in ids)
            {
                var prefab = Prefab(id);
                if (!prefab) continue;
                // Returns the first non-null clip from any ZSFX on the first candidate prefab that
                // exists and has one.
                foreach (var source in prefab.GetComponentsInChildren<ZSFX>(true))
                    foreach (var clip in source.m_audioClips)
                        if (clip) { Report("audio", id + "/" + clip.name); return clip; }
            }
            return null;
        }

        private static void Report(string type, string id)
        {
            // The key is added even when debug logging is off. So each type and id is logged at
            // most once, and not at all if logging is turned on later, until Clear.
            if (Logged.Add(type + id) && ModConfig.B("General.DebugLogging")) Plugin.Log.LogInfo("Local FX native " + type + ": " + id);
        }

        internal static Material MakeMaterial(TranceType trance, Color color)
        {
            var native = NativeMaterial(trance); Material material;
            if (native) material = new Material(native);
            else
            {
                // Fallback material: an alpha-blended particle shader with no depth writes,
                // transparent queue 3000 and the embedded fog texture.
                var shader = Shader.Find("Particles/Standard Unlit");
                if (!shader || !shader.isSupported) return null;
                material = new Material(shader);
                material.SetFloat("_Mode", 2f); material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_ALPHABLEND_ON"); material.renderQueue = 3000; material.mainTexture = Texture("VM_Hel_FogCloud");
            }
            SetColor(material, color); return material;
        }
        internal static void SetColor(Material material, Color color)
        {
            // _TintColor is preferred over _Color; a material with neither is left unchanged.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            else if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }
        internal static void Clear()
        {
            foreach (var texture in Textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
            foreach (var clip in Clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
            // The caches are emptied after their assets are destroyed, so the next request reloads
            // from the embedded resources.
            Textures.Clear(); Clips.Clear(); Logged.Clear(); FxBundle.Clear();
        }
    }

    internal static class FxBundle
    {
        private static AssetBundle Bundle;
        /// <summary>
        /// Makes the load happen only once, even when it fails, until Clear.
        /// </summary>
        private static bool Attempted;

        internal static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!Attempted)
            {
                Attempted = true;
                var location = typeof(Plugin).Assembly.Location;
                var file = Path.Combine(Path.GetDirectoryName(location), "vikingmushroomsfx");
                // The bundle file must sit beside the plugin assembly. If it is missing or fails
                // to load, every Load returns null.
                if (File.Exists(file)) Bundle = AssetBundle.LoadFromFile(file);
                if (!Bundle) Plugin.Log.LogWarning("No se pudo cargar vikingmushroomsfx junto a VikingMushrooms.dll. Fullscreen/runas desactivados.");
            }
            return Bundle ? Bundle.LoadAsset<T>(path) : null;
        }
        internal static void Clear()
        {
            // Unload(true) also destroys objects loaded from the bundle, so callers must not keep
            // using them after Clear.
            if (Bundle) Bundle.Unload(true);
            Bundle = null; Attempted = false;
        }
    }
    internal static class HelVisionSystem
    {
        internal static void Clear() { HelPresentation.Clear(); }
        internal static void Tick(Player player, PlayerTranceState state) { }
        internal static void Draw() { }
    }
}
