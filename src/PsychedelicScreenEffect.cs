/*
 * Each frame this code tilts and zooms the game camera and runs a fullscreen shader pass, both
 * shaped by the current trance profile and by config switches. PsychedelicCameraController.Apply
 * takes the camera's current field of view and rotation as a baseline and computes a sway, roll
 * and field-of-view change. It writes the result to the main camera and the sky camera, and keeps
 * before/after pairs so Restore can put the baseline back. Because Apply reads the camera's
 * current state as its baseline, each Apply needs a matching Restore before the next one, or the
 * offsets stack. Apply also attaches PsychedelicImageEffect, which builds its material on first
 * need, feeds it textures and parameters in OnRenderImage, and keeps a previous-frame texture for
 * afterimages.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    internal static class PsychedelicCameraController
    {
        /// <summary>
        /// Cameras from the last Apply that got past its early returns; Restore clears them. Each
        /// Before/After pair holds the baseline and the value Apply wrote.
        /// </summary>
        private static Camera Main;
        private static Camera Sky;
        private static float MainBefore;
        private static float MainAfter;
        private static float SkyBefore;
        private static float SkyAfter;
        private static Quaternion RotationBefore;
        private static Quaternion RotationAfter;
        private static Quaternion SkyRotationBefore;
        private static Quaternion SkyRotationAfter;

        /// <summary>
        /// A camera value is reverted only if it still matches what Apply wrote: the FOV must be
        /// approximately equal and the rotation within 0.001 degrees. So a change made by other
        /// code after Apply is kept. Nulling the cameras afterwards makes a second Restore do
        /// nothing.
        /// </summary>
        internal static void Restore()
        {
            if (Main)
            {
                if (Mathf.Approximately(Main.fieldOfView, MainAfter)) Main.fieldOfView = MainBefore;
                if (Quaternion.Angle(Main.transform.rotation, RotationAfter) < .001f) Main.transform.rotation = RotationBefore;
            }
            if (Sky)
            {
                if (Mathf.Approximately(Sky.fieldOfView, SkyAfter)) Sky.fieldOfView = SkyBefore;
                if (Quaternion.Angle(Sky.transform.rotation, SkyRotationAfter) < .001f) Sky.transform.rotation = SkyRotationBefore;
            }
            Sky = null; Main = null;
        }

        internal static void Apply(Camera camera, Camera sky)
        {
            // With no live camera, nothing runs, and the image effect is not attached either.
            if (!camera) return;
            float intensity = VisualFxLab.Intensity;
            // Attach runs before the intensity and player checks, so the image effect follows the
            // camera even on frames where the camera itself is left untouched.
            PsychedelicImageEffect.Attach(camera);
            bool delirium = TranceScreenProfile.Current == TranceType.Delirium;
            PlayerTranceState state = null;
            // Outside preview, if the local player is in a trance other than Delirium or None, the
            // lab intensity is replaced by the configured intensity times the envelope of elapsed
            // time over total trance duration. Delirium keeps the lab intensity.
            if (!VisualFxLab.Preview && MushroomEffectManager.TryGet(Player.m_localPlayer, out state) && state.ActiveTrance != TranceType.Delirium && state.ActiveTrance != TranceType.None)
                intensity = ModConfig.F("Visual.HallucinationIntensity") *
                    TranceEnvelope.Evaluate(Time.time - state.StartedAt, state.EndsAt - state.StartedAt);
            // Returning here leaves Main and Sky null, as Restore left them, so the next Restore
            // changes nothing.
            if (intensity <= 0 || GameCamera.InFreeFly() || !Player.m_localPlayer ||
                Player.m_localPlayer.InCutscene() || Player.m_localPlayer.IsTeleporting()) return;
            float t = Time.time;
            // Sway and roll start only for Delirium. Hel and Berserksgangr then set sway at 0.55
            // and 0.35 of the base scale, and their roll stays 0.
            float sway = delirium && ModConfig.B("Visual.EnableCameraSway")
                ? VisualFxLab.Value("CameraSway") * intensity : 0f;
            float roll = delirium && ModConfig.B("Visual.EnableCameraRoll")
                ? VisualFxLab.Value("CameraRoll") * intensity : 0f;
            bool berserk = TranceScreenProfile.Current == TranceType.Berserksgangr;
            bool hel = TranceScreenProfile.Current == TranceType.VisionOfHel;
            if (hel && ModConfig.B("Visual.EnableCameraSway")) sway = VisualFxLab.Value("CameraSway") * intensity * .55f;
            if (berserk && ModConfig.B("Visual.EnableCameraSway")) sway = VisualFxLab.Value("CameraSway") * intensity * .35f;
            // Subtracting 0.5 centres the Perlin values, so pitch and yaw stay within plus or
            // minus sway/2 degrees; for example, sway 4 gives at most 2 degrees. The separate
            // seeds (13 and 29) and rates keep the two axes from moving together, and roll is a
            // sine wave of amplitude roll.
            Quaternion offset = Quaternion.Euler(
                (Mathf.PerlinNoise(t * .110f, 13) - .5f) * sway,
                (Mathf.PerlinNoise(29, t * .130f) - .5f) * sway,
                Mathf.Sin(t * .45f) * roll);
            // This default FOV breathing applies only to Delirium: the block below replaces it for
            // every other profile.
            float fov = ModConfig.B("Visual.EnableFOVEffects")
                ? Mathf.Sin(t * .65f) * VisualFxLab.Value("FOVBreathing") * intensity : 0f;
            if (!delirium && ModConfig.B("Visual.EnableFOVEffects"))
            {
                // JotunnBlood gets a steady zoom-in of -3 times intensity. Berserksgangr gets -3
                // plus a fast sine. Other non-Delirium profiles get no FOV change.
                fov = TranceScreenProfile.Current == TranceType.JotunnBlood ? -3 * intensity :
                    TranceScreenProfile.Current == TranceType.Berserksgangr ? (-3 + Mathf.Sin(t * 2f)) * intensity : 0f;
            }
            // Under the same config switch, this replaces the Berserksgangr value from the branch
            // above. It mixes a slow sine with the audio pulse and the crossing stress.
            if (berserk && ModConfig.B("Visual.EnableFOVEffects"))
                fov = (-1.3f + Mathf.Sin(t * .65f) * 1.2f +
                    TranceAudio.BerserkPulse * .7f - BerserkPresentation.CrossingStress * 2.2f) * intensity;
            // Example: with intensity 1, sine 0 and Pressure 1, fov is -5.2, which the clamp below
            // limits to -5.
            if (hel && ModConfig.B("Visual.EnableFOVEffects"))
                fov = (-4f + Mathf.Sin(t * .65f) * 2.4f - HelPresentation.Pressure * 1.2f) * intensity;
            Main = camera;
            Sky = sky;
            MainBefore = camera.fieldOfView;
            // The FOV change is clamped to plus or minus 5 degrees whatever the profile formulas
            // produce.
            MainAfter = MainBefore + Mathf.Clamp(fov, -5f, 5f);
            RotationBefore = camera.transform.rotation;
            // Multiplying on the right applies the offset in the camera's local axes, so the
            // wobble is relative to where the player looks.
            RotationAfter = RotationBefore * offset;
            camera.fieldOfView = MainAfter;
            camera.transform.rotation = RotationAfter;
            // The sky camera gets the same clamped FOV change and offset, so the sky stays aligned
            // with the world view.
            if (sky)
            {
                SkyBefore = sky.fieldOfView;
                SkyAfter = SkyBefore + Mathf.Clamp(fov, -5f, 5f);
                SkyRotationBefore = sky.transform.rotation;
                SkyRotationAfter = SkyRotationBefore * offset;
                sky.fieldOfView = SkyAfter;
                sky.transform.rotation = SkyRotationAfter;
            }
        }
    }

    /// <summary>
    /// One instance at a time lives on the active camera, tracked by the static Instance.
    /// </summary>
    public sealed class PsychedelicImageEffect : MonoBehaviour
    {
        private static PsychedelicImageEffect Instance;
        private Material Material;
        private RenderTexture History;
        private Texture2D Noise;
        /// <summary>
        /// Set once Ensure has tried to build the material, so a failed load is not retried every
        /// frame; OnDisable resets it.
        /// </summary>
        private bool Attempted;
        private string FlowName;
        private string AssetPrefix;
        /// <summary>
        /// -1 never equals a slot computed from the non-negative Time.time, so textures are chosen
        /// on the first rendered frame.
        /// </summary>
        private int AssetSlot = -1;
        private bool LoggedFrame;
        /// <summary>
        /// Names and Parameters are parallel arrays: entry i of Names is the lab value copied into
        /// shader property i of Parameters. Both must keep the same length and order.
        /// </summary>
        private static readonly string[] Names = {
            "Distortion",
            "DistortionSpeed",
            "DistortionScale",
            "RadialWarp",
            "RGBSplit",
            "Chromatic",
            "Hue",
            "Saturation",
            "Contrast",
            "Gamma",
            "DoubleVision",
            "Afterimage",
            "Vignette"
        };
        private static readonly string[] Parameters = {
            "_DistortionStrength",
            "_DistortionSpeed",
            "_DistortionScale",
            "_RadialWarp",
            "_RGBSplit",
            "_ChromaticStrength",
            "_HueShift",
            "_Saturation",
            "_Contrast",
            "_Gamma",
            "_DoubleVisionStrength",
            "_AfterimageStrength",
            "_Vignette"
        };
        private readonly EitrLighting Lighting = new EitrLighting();
        private readonly EitrCelestialSky Sky = new EitrCelestialSky();
        private Camera DepthCamera;
        private bool AddedDepth;
        /// <summary>
        /// Unity calls these three methods on the camera's component. The lighting Begin/End pair
        /// brackets each render, and Release also calls End.
        /// </summary>
        private void OnPreCull()
        {
            Sky.Prepare(GetComponent<Camera>());
        }
        private void OnPreRender()
        {
            Lighting.Begin(EitrPresentation.Day);
        }

        private void OnPostRender()
        {
            Lighting.End();
        }

        internal static string Status = "Fullscreen: pendiente de cámara";

        /// <summary>
        /// A camera change destroys the old instance first. A new one is added only while intensity
        /// is positive or debug logging is on. Depth is re-evaluated on every call.
        /// </summary>
        internal static void Attach(Camera camera)
        {
            if (Instance && Instance.gameObject != camera.gameObject) Clear();
            if (!Instance &&
                (VisualFxLab.Intensity > 0 ||
                 ModConfig.B("General.DebugLogging"))) Instance = camera.gameObject.AddComponent<PsychedelicImageEffect>();
            if (Instance) Instance.UpdateDepth(camera);
        }

        /// <summary>
        /// Depth is needed only for Berserksgangr, VisionOfHel and EitrOverload at positive
        /// intensity. The flag is added only if the camera lacked it, and AddedDepth records that,
        /// so RestoreDepth removes only what this code set.
        /// </summary>
        private void UpdateDepth(Camera camera)
        {
            bool need = (TranceScreenProfile.Current == TranceType.Berserksgangr ||
                         TranceScreenProfile.Current == TranceType.VisionOfHel ||
                         TranceScreenProfile.Current == TranceType.EitrOverload) && VisualFxLab.Intensity > 0;
            if (need && (camera.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                DepthCamera = camera;
                AddedDepth = true;
                camera.depthTextureMode |= DepthTextureMode.Depth;
            }
            if (!need) RestoreDepth();
        }

        private void RestoreDepth()
        {
            if (AddedDepth && DepthCamera)
                DepthCamera.depthTextureMode &= ~DepthTextureMode.Depth;
            AddedDepth = false;
            DepthCamera = null;
        }

        /// <summary>
        /// Release runs right away, because Destroy of the component takes effect later.
        /// </summary>
        internal static void Clear()
        {
            if (Instance)
            {
                Instance.Release();
                UnityEngine.Object.Destroy(Instance);
            }
            Instance = null;
        }

        /// <summary>
        /// Diagnostics only: logs the camera, its components, the render pipeline and a set of
        /// probed shaders with their properties.
        /// </summary>
        private void Awake()
        {
            if (!ModConfig.B("General.DebugLogging")) return;
            var cam = GetComponent<Camera>();
            Plugin.Log.LogInfo("FX camera=" + name + "; main=" + (cam == Camera.main) +
                "; pipeline=" + (GraphicsSettings.currentRenderPipeline ? GraphicsSettings.currentRenderPipeline.name : "Built-in"));
            foreach (var b in GetComponents<MonoBehaviour>()) if (b) Plugin.Log.LogInfo("Camera component: " + b.GetType().FullName);
            string[] names = {
                "Hidden/CameraHeatDistort", "Custom/Distortion", "Hidden/Post FX/Uber Shader",
                "Hidden/Post FX/Lut Generator", "Hidden/Post FX/Motion Blur", "Hidden/Post FX/Blit"
            };
            foreach (string name in names)
            {
                var shader = Shader.Find(name);
                Plugin.Log.LogInfo("Shader probe " + name + ": " +
                    (shader ? "supported=" + shader.isSupported : "missing"));
                if (!shader) continue;
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                    Plugin.Log.LogInfo("  " + shader.GetPropertyName(i) + " " + shader.GetPropertyType(i));
            }
        }

        /// <summary>
        /// Returns true once a material exists; otherwise it tries only once per enable. It refuses
        /// under a scriptable render pipeline, where OnRenderImage is not called.
        /// </summary>
        private bool Ensure()
        {
            if (Material) return true;
            if (Attempted) return false;
            Attempted = true;
            if (GraphicsSettings.currentRenderPipeline)
            {
                Status = "Fullscreen desactivado: pipeline SRP no validado";
                return false;
            }
            var shader = FxBundle.Load<Shader>("Assets/PsychedelicScreen.shader");
            if (!shader || !shader.isSupported)
            {
                Status = "Shader no compatible/cargado; cámara sigue disponible";
                Plugin.Log.LogWarning(Status);
                return false;
            }
            Material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // A 64x64 linear noise texture with two offset Perlin fields in red and green. It is
            // the fallback when the bundle textures are missing. Apply with makeNoLongerReadable
            // drops the CPU copy.
            Noise = new Texture2D(64, 64, TextureFormat.RGBA32, false, true)
            { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = new Color(
                        Mathf.PerlinNoise(x * .13f, y * .13f),
                        Mathf.PerlinNoise(41 + x * .13f, 19 + y * .13f), 0, 1);
            Noise.SetPixels(pixels); Noise.Apply(false, true);
            var flow = FxBundle.Load<Texture2D>("Assets/Textures/VM_Delirium_FlowMap_RG.png");
            var distort = FxBundle.Load<Texture2D>("Assets/Textures/VM_Delirium_DistortionNoise.png");
            Material.SetTexture("_FlowMap", flow ? flow : Noise);
            Material.SetTexture("_NoiseTex", distort ? distort : Noise);
            Status = "Shader cargado; esperando OnRenderImage";
            return true;
        }

        private void DropHistory()
        {
            if (History)
            {
                History.Release(); UnityEngine.Object.Destroy(History); History = null;
            }
        }

        /// <summary>
        /// When intensity or post-processing is off, the frame passes through unchanged, and the
        /// history is dropped so an old frame is not blended in later.
        /// </summary>
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            float strength = VisualFxLab.Intensity;
            if (strength <= 0 || !ModConfig.B("Visual.EnablePostProcessing"))
            {
                DropHistory(); Graphics.Blit(source, destination); return;
            }
            try
            {
                if (!Ensure()) { Graphics.Blit(source, destination); return; }
                Material.SetFloat("_Intensity", strength);
                Material.SetFloat("_TimeScale", Time.time);
                for (int i = 0; i < Names.Length; i++)
                    Material.SetFloat(Parameters[i], VisualFxLab.Value(Names[i]));
                // The profile and presentation calls run after the base values, so they can
                // override them. The config toggles further down override both.
                TranceScreenProfile.Apply(Material);
                EitrPresentation.Screen(Material, GetComponent<Camera>());
                // Textures rotate every 45 seconds. For example, Time.time 100 gives slot 2, and
                // with three flow maps that selects index 2. An empty flow or noise pool makes the
                // modulo throw, and the catch below then turns the effect off. An empty mask pool
                // falls back to white.
                int slot = Mathf.FloorToInt(Time.time / 45f);
                if (AssetPrefix != VisualAssetCatalog.Prefix || AssetSlot != slot)
                {
                    AssetPrefix = VisualAssetCatalog.Prefix;
                    AssetSlot = slot;
                    var flows = VisualAssetCatalog.Pool("flow");
                    var noises = VisualAssetCatalog.Pool("noise");
                    var masks = VisualAssetCatalog.Pool("mask");
                    FlowName = flows[slot % flows.Count];
                    Material.SetTexture("_FlowMap", VisualAssetCatalog.Texture(FlowName));
                    Material.SetTexture("_NoiseTex", VisualAssetCatalog.Texture(noises[slot % noises.Count]));
                    Material.SetTexture("_ArtMask", masks.Count > 0 ? VisualAssetCatalog.Texture(masks[slot % masks.Count]) : Texture2D.whiteTexture);
                    // The Hel override is applied only when the slot or prefix changes. The Eitr
                    // textures below are set again every frame.
                    if (TranceScreenProfile.Current == TranceType.VisionOfHel)
                    {
                        FlowName = "VM_Hel_FlowMap_RG";
                        Material.SetTexture("_FlowMap", VisualAssetCatalog.Texture(FlowName));
                        Material.SetTexture("_NoiseTex", VisualAssetCatalog.Texture("VM_Hel_DistortionNoise"));
                        Material.SetTexture("_ArtMask", VisualAssetCatalog.Texture("VM_Hel_VignetteMask"));
                    }
                }
                if (TranceScreenProfile.Current == TranceType.EitrOverload)
                {
                    Material.SetTexture("_FlowMap", VisualAssetCatalog.Texture("VM_Eitr_FlowMap_RG"));
                    Material.SetTexture("_NoiseTex", VisualAssetCatalog.Texture("VM_Eitr_DistortionNoise"));
                    Material.SetTexture("_ArtMask", VisualAssetCatalog.Texture("VM_Eitr_RadialMask"));
                }
                // These zero or neutral values overwrite whatever the profile calls wrote, so
                // config switches always take priority.
                if (!ModConfig.B("Visual.EnableScreenDistortion"))
                {
                    Material.SetFloat("_DistortionStrength", 0);
                    Material.SetFloat("_RadialWarp", 0);
                    Material.SetFloat("_BreathingStrength", 0);
                }
                if (!ModConfig.B("Visual.EnableChromaticEffects"))
                {
                    Material.SetFloat("_RGBSplit", 0);
                    Material.SetFloat("_ChromaticStrength", 0);
                }
                if (!ModConfig.B("Visual.EnableColorGrading"))
                {
                    Material.SetColor("_Tint", Color.white);
                    Material.SetFloat("_HueShift", 0);
                    Material.SetFloat("_Saturation", 1);
                    Material.SetFloat("_Contrast", 1);
                    Material.SetFloat("_Gamma", 1);
                }
                if (!ModConfig.B("Visual.EnableGammaShift")) Material.SetFloat("_Gamma", 1);
                if (!ModConfig.B("Visual.EnableDoubleVision") || DeliriumWorldDirector.Active)
                    Material.SetFloat("_DoubleVisionStrength", 0);
                // Afterimages need the stored previous frame. VisionOfHel and EitrOverload never
                // use it.
                bool needHistory = TranceScreenProfile.Current != TranceType.VisionOfHel &&
                    TranceScreenProfile.Current != TranceType.EitrOverload &&
                    ModConfig.B("Visual.EnableAfterimages") && VisualFxLab.Value("Afterimage") > 0;
                if (!needHistory) { DropHistory(); Material.SetFloat("_AfterimageStrength", 0); }
                else if (!History || History.width != source.width || History.height != source.height || History.format != source.format)
                {
                    DropHistory();
                    History = new RenderTexture(source.width, source.height, 0, source.format)
                    { name = "VM.PreviousFrame", filterMode = FilterMode.Bilinear };
                    History.Create(); Graphics.Blit(source, History);
                }
                // Without history, the source stands in as the previous frame; in that case the
                // afterimage strength was set to 0.
                Material.SetTexture("_PreviousTex", History ? History : source);
                Graphics.Blit(source, destination, Material);
                // The copy happens after the effect blit, so next frame's _PreviousTex holds this
                // frame's unprocessed image.
                if (History) Graphics.Blit(source, History);
                if (!LoggedFrame)
                {
                    LoggedFrame = true;
                    Plugin.Log.LogInfo("Fullscreen FX activo: " +
                        SystemInfo.graphicsDeviceType + "; Unity " + Application.unityVersion +
                        "; perfil " + TranceScreenProfile.Current + "; flow=" + FlowName);
                }
                Status = "OnRenderImage activo — comprobar aspecto en juego";
            }
            catch (Exception e)
            {
                // After a failure, Attempted stays true so Ensure declines until the component is
                // disabled again, and the frame passes through unchanged.
                Status = "Fullscreen falló; desactivado"; Plugin.Log.LogWarning(Status + ": " + e);
                Release(); Attempted = true; Graphics.Blit(source, destination);
            }
        }

        /// <summary>
        /// Undoes everything this component holds: lighting, sky state, the depth flag, history,
        /// material and noise. It also clears the texture-rotation state so selection restarts.
        /// </summary>
        private void Release()
        {
            Lighting.End();
            Sky.Clear();
            RestoreDepth();
            DropHistory(); if (Material) UnityEngine.Object.Destroy(Material);
            if (Noise) UnityEngine.Object.Destroy(Noise);
            Material = null; Noise = null; FlowName = null; AssetPrefix = null; AssetSlot = -1; LoggedFrame = false;
        }

        private void OnDisable()
        {
            // Resetting Attempted lets the material be built again when the component is
            // re-enabled.
            Release(); Attempted = false;
        }

        private void OnDestroy()
        {
            // The static slot is cleared only if it still points at this instance, so a newer
            // instance is not lost.
            Release(); if (Instance == this) Instance = null;
        }
    }
}
