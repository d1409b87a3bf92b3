/*
 * Each frame this per-camera component captures render settings, sun, shader globals and cloud
 * properties, blends them toward an environment's values, and on the main camera swaps the local
 * player's body materials for cached ash copies and starts lava water drawing. OnPostRender and
 * the start of the next OnPreCull put everything back, so no changed state outlives one camera's
 * render. Attach adds at most one scope per camera, and ClearAll releases and destroys every scope
 * it recorded. Scan refreshes body renderers and prunes the material cache at most once a second.
 * Any exception sets Failed, which no code here clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    public sealed class AshRenderScope : MonoBehaviour
    {
        /// <summary>
        /// Registry of scopes created by Add, shared by all cameras so ClearAll can reach every
        /// one.
        /// </summary>
        private static readonly List<AshRenderScope> Scopes = [];

        /// <summary>
        /// Maps each source material to its ash copy; this scope owns the copies and destroys them
        /// in Scan or Release.
        /// </summary>
        private readonly Dictionary<Material, Material> BodyMaterials = [];
        /// <summary>
        /// Pooled records reused across frames; only the first SwapCount entries hold live swaps in
        /// the current render.
        /// </summary>
        private readonly List<MaterialSwap> Swaps = [];
        private readonly List<Renderer> Body = [];
        private readonly List<Material> ScanMaterials = [];
        private readonly List<Material> StaleMaterials = [];
        private readonly HashSet<Material> UsedMaterials = [];
        /// <summary>
        /// Ensures each ash copy gets its properties written once per frame even when several
        /// renderers share the source.
        /// </summary>
        private readonly HashSet<Material> UpdatedMaterials = [];
        /// <summary>
        /// Removes duplicates when the same surface comes from both WaterVolume and Water
        /// instances.
        /// </summary>
        private readonly HashSet<Renderer> WaterSet = [];
        private readonly List<Renderer> WaterSurfaces = [];
        private readonly AshNativeLava Lava = new();
        /// <summary>
        /// CloudBefore keeps the cloud block as it was so End can restore it; CloudAfter is the
        /// edited copy.
        /// </summary>
        private readonly MaterialPropertyBlock CloudBefore = new();
        private readonly MaterialPropertyBlock CloudAfter = new();

        private int SwapCount;
        private Camera AttachedCamera;
        private float NextScan;
        private bool Applied, Failed, IsMain;
        private Color Ambient, Fog, SunColor, GlobalSun, GlobalAmbient, GlobalFog;
        private float FogDensity, SunIntensity;
        private bool FogEnabled;
        private FogMode SavedFogMode;
        private UnityEngine.Rendering.AmbientMode SavedAmbientMode;
        private Light Sun;
        private Renderer Clouds;

        private void Awake()
        {
            AttachedCamera = GetComponent<Camera>();
        }

        /// <summary>
        /// The main camera gets body swaps and lava; a distinct sky camera only gets the
        /// environment blend, and passing the same camera twice keeps it main.
        /// </summary>
        internal static void Attach(Camera main, Camera sky)
        {
            if (!AshPresentation.Active) return;
            Add(main, true);
            if (sky && sky != main) Add(sky, false);
        }

        /// <summary>
        /// Reuses an existing component, but IsMain is overwritten on every call, so the latest
        /// Attach decides the camera's role.
        /// </summary>
        private static void Add(Camera camera, bool main)
        {
            if (!camera) return;
            var scope = camera.GetComponent<AshRenderScope>();
            if (!scope)
            {
                scope = camera.gameObject.AddComponent<AshRenderScope>();
                Scopes.Add(scope);
            }

            scope.IsMain = main;
        }

        /// <summary>
        /// Release runs before Destroy so the changes are undone at once; when OnDestroy calls
        /// Release again, End finds no swaps or settings left to restore.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var scope in Scopes)
            {
                if (scope)
                {
                    scope.Release();
                    Destroy(scope);
                }
            }

            Scopes.Clear();
        }

        /// <summary>
        /// Reschedules itself one second ahead, collects the player's active renderers, and drops
        /// cache entries whose source was destroyed or is no longer worn, destroying their copies.
        /// </summary>
        private void Scan()
        {
            NextScan = Time.time + 1f;
            Body.Clear();
            if (Player.m_localPlayer) Player.m_localPlayer.GetComponentsInChildren(false, Body);
            UsedMaterials.Clear();
            foreach (var renderer in Body)
            {
                // Only mesh and skinned mesh renderers are considered; every other renderer type
                // is skipped here and in OnPreCull.
                if (!renderer || renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                renderer.GetSharedMaterials(ScanMaterials);
                foreach (var source in ScanMaterials)
                    if (source) UsedMaterials.Add(source);
            }

            // Stale keys are gathered first and removed afterwards because a Dictionary cannot be
            // changed while it is enumerated.
            StaleMaterials.Clear();
            foreach (var entry in BodyMaterials)
            {
                if (entry.Key && UsedMaterials.Contains(entry.Key)) continue;
                Destroy(entry.Value);
                StaleMaterials.Add(entry.Key);
            }

            foreach (var source in StaleMaterials) BodyMaterials.Remove(source);
            ScanMaterials.Clear();
            StaleMaterials.Clear();
            UsedMaterials.Clear();
        }

        private void OnPreCull()
        {
            // Ending first restores anything left by a previous render, so the values captured
            // below are the originals; without it, blends would build on already-ashed values.
            End();
            Lava.Reset();
            if (Failed || !AshPresentation.Active || VisualFxLab.Intensity <= 0f) return;
            try
            {
                var environment = AshPresentation.Environment;
                if (environment == null) return;
                // Set before any change so End restores settings even if an exception stops this
                // method partway.
                Applied = true;
                Ambient = RenderSettings.ambientLight;
                SavedAmbientMode = RenderSettings.ambientMode;
                Fog = RenderSettings.fogColor;
                FogDensity = RenderSettings.fogDensity;
                FogEnabled = RenderSettings.fog;
                SavedFogMode = RenderSettings.fogMode;
                GlobalSun = Shader.GetGlobalColor("_SunColor");
                GlobalAmbient = Shader.GetGlobalColor("_AmbientColor");
                GlobalFog = Shader.GetGlobalColor("_SunFogColor");
                Sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
                if (Sun) { SunColor = Sun.color; SunIntensity = Sun.intensity; }
                // With color grading off, blend is 0 and every Lerp below returns the original
                // value, while the body swap still runs.
                float blend = ModConfig.B("Visual.EnableColorGrading") ? Mathf.Clamp01(AshPresentation.World * ModConfig.F("AshBody.AshlandsEnvironmentIntensity")) : 0f;
                // Day weight: at fraction 0.5, sin is 1, giving 2.5, which smoothsteps to 1; at 0,
                // sin is -1, giving -1.5, which becomes 0; at 0.25 the input is 0.5, which
                // smoothsteps to 0.5.
                float day = EnvMan.instance ? Mathf.SmoothStep(0f, 1f, Mathf.Sin((EnvMan.instance.GetDayFraction() - 0.25f) * Mathf.PI * 2f) * 2f + 0.5f) : 1f;
                Color ashAmbient = Color.Lerp(environment.m_ambColorNight, environment.m_ambColorDay, day) * 0.42f;
                Color ashFog = Color.Lerp(environment.m_fogColorNight, environment.m_fogColorDay, day);
                Color ashSun = Color.Lerp(environment.m_sunColorNight, environment.m_sunColorDay, day) * 0.7f;
                // Flat ambient mode is forced only past a small blend, so ambientLight takes
                // effect; below it the saved mode stays.
                if (blend > .01f) RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = Color.Lerp(Ambient, ashAmbient, blend);
                RenderSettings.fogColor = Color.Lerp(Fog, ashFog, blend);
                // Example: blend 0.5, current density 0.01, ash target 0.03 gives 0.02.
                RenderSettings.fogDensity = Mathf.Lerp(FogDensity, Mathf.Lerp(environment.m_fogDensityNight, environment.m_fogDensityDay, day), blend);
                if (blend > .01f) { RenderSettings.fog = true; RenderSettings.fogMode = FogMode.ExponentialSquared; }
                if (Sun) { Sun.color = Color.Lerp(SunColor, ashSun, blend); Sun.intensity = Mathf.Lerp(SunIntensity, Mathf.Lerp(environment.m_lightIntensityNight, environment.m_lightIntensityDay, day) * .5f, blend); }
                Shader.SetGlobalColor("_SunColor", Color.Lerp(GlobalSun, ashSun, blend));
                Shader.SetGlobalColor("_AmbientColor", Color.Lerp(GlobalAmbient, ashAmbient, blend));
                Shader.SetGlobalColor("_SunFogColor", Color.Lerp(GlobalFog, Color.Lerp(environment.m_fogColorSunNight, environment.m_fogColorSunDay, day), blend));
                Clouds = EnvMan.instance ? EnvMan.instance.m_clouds : null;
                if (Clouds && Clouds.sharedMaterial)
                {
                    // Both blocks read the current state; only CloudAfter is edited.
                    Clouds.GetPropertyBlock(CloudBefore); Clouds.GetPropertyBlock(CloudAfter);
                    CloudAfter.SetFloat("_Rain", Mathf.Lerp(Clouds.sharedMaterial.GetFloat("_Rain"), environment.m_rainCloudAlpha, blend));
                    CloudAfter.SetFloat("_Opacity", Mathf.Lerp(Clouds.sharedMaterial.GetFloat("_Opacity"), environment.m_cloudOpacityDay, blend));
                    Clouds.SetPropertyBlock(CloudAfter);
                }
                // Non-main cameras stop here with no body swap or lava.
                if (!IsMain) return;
                if (Time.time >= NextScan) Scan();
                // Product of three clamped factors, for example 0.8 times 1 times 0.5 gives 0.4.
                float density = Mathf.Clamp01(AshPresentation.Density * Mathf.Clamp01(VisualFxLab.Intensity) * ModConfig.F("AshBody.AshFormVisualIntensity"));
                UpdatedMaterials.Clear();
                // A transparency of 0.3 gives opacity 0.7.
                float opacity = 1f - ModConfig.F("AshBody.BodyTransparency");
                // Near-zero density skips all swaps, leaving the original materials in place.
                if (density > .001f) foreach (var renderer in Body)
                {
                    if (!renderer || !renderer.enabled || renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                    // The pool grows only when every existing record is already in use this frame.
                    if (SwapCount == Swaps.Count) Swaps.Add(new MaterialSwap());
                    var swap = Swaps[SwapCount++];
                    swap.Renderer = renderer;
                    renderer.GetSharedMaterials(swap.Originals);
                    swap.Replacements.Clear();
                    var used = swap.Originals; var replaced = swap.Replacements;
                    for (int i = 0; i < used.Count; i++)
                    {
                        var source = used[i];
                        // Null slots stay null so each material keeps its submesh index.
                        if (!source) { replaced.Add(source); continue; }
                        // A copy is made once per source material and reused on later frames until
                        // Scan or Release removes it.
                        if (!BodyMaterials.TryGetValue(source, out var target)) { target = AshPresentation.Surface(source); BodyMaterials.Add(source, target); }
                        if (UpdatedMaterials.Add(source)) { target.SetFloat("_Ash", density); target.SetFloat("_Opacity", opacity); target.SetFloat("_Fade", 1f); }
                        replaced.Add(target);
                    }
                    renderer.SetSharedMaterials(replaced);
                }
                WaterSurfaces.Clear(); WaterSet.Clear();
                foreach (var water in WaterVolume.Instances)
                    if (water && water.m_waterSurface && WaterSet.Add(water.m_waterSurface)) WaterSurfaces.Add(water.m_waterSurface);
                foreach (var water in Water.Instances)
                    if (water && water.GetComponent<MeshRenderer>() is var surface && surface && WaterSet.Add(surface)) WaterSurfaces.Add(surface);
                Lava.Begin(AttachedCamera, WaterSurfaces);
            }
            catch (Exception ex)
            {
                End();
                Lava.Reset();
                Failed = true;
                Plugin.Log.LogWarning("Ash camera disabled for this activation: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores right after this camera renders, so other cameras and the next frame see
        /// untouched state.
        /// </summary>
        private void OnPostRender() => End();

        /// <summary>
        /// The Ash Body heat pass runs as this camera's image effect; the sky camera only passes
        /// its image through.
        /// </summary>
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (IsMain) AshPresentation.RenderHeat(AttachedCamera, source, destination);
            else Graphics.Blit(source, destination);
        }

        /// <summary>
        /// Can run many times: swapped renderers get their originals back and the pool records are
        /// emptied, and the settings restore is guarded by Applied.
        /// </summary>
        private void End()
        {
            Lava.End();
            for (int i = 0; i < SwapCount; i++)
            {
                var swap = Swaps[i];
                // A destroyed renderer is skipped, but its record is still cleared.
                if (swap.Renderer) swap.Renderer.SetSharedMaterials(swap.Originals);
                swap.Renderer = null; swap.Originals.Clear(); swap.Replacements.Clear();
            }
            SwapCount = 0;
            if (!Applied) return;
            Applied = false;
            RenderSettings.ambientLight = Ambient;
            RenderSettings.ambientMode = SavedAmbientMode;
            RenderSettings.fogColor = Fog;
            RenderSettings.fogDensity = FogDensity;
            RenderSettings.fog = FogEnabled;
            RenderSettings.fogMode = SavedFogMode;
            if (Sun) { Sun.color = SunColor; Sun.intensity = SunIntensity; }
            if (Clouds) Clouds.SetPropertyBlock(CloudBefore);
            Shader.SetGlobalColor("_SunColor", GlobalSun);
            Shader.SetGlobalColor("_AmbientColor", GlobalAmbient);
            Shader.SetGlobalColor("_SunFogColor", GlobalFog);
            Sun = null; Clouds = null;
        }

        /// <summary>
        /// Beyond End, destroys owned ash copies and empties every cache; NextScan 0 forces a scan
        /// on the next main-camera frame.
        /// </summary>
        private void Release()
        {
            End();
            Lava.Dispose();
            foreach (var material in BodyMaterials.Values) if (material) Destroy(material);
            BodyMaterials.Clear();
            Body.Clear();
            Swaps.Clear(); UpdatedMaterials.Clear(); WaterSet.Clear(); WaterSurfaces.Clear();
            NextScan = 0f;
        }

        private void OnDisable() => Release();
        private void OnDestroy() => Release();

        /// <summary>
        /// One renderer's originals and replacements for the current frame, kept so End can put the
        /// originals back.
        /// </summary>
        private sealed class MaterialSwap
        {
            internal Renderer Renderer;
            internal readonly List<Material> Originals = [];
            internal readonly List<Material> Replacements = [];
        }
    }
}
