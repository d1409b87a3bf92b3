/*
 * The shared interface: the trance status entry and resource meter, the screen effect and camera,
 * the trance audio, the F8 lab and the clean-up, each driven through the example host.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    /// <summary>
    /// Each test builds its own TestHost, eats a mushroom or opens the lab, advances time, then
    /// reads the HUD objects, screen material, audio rig and camera it produced; many checks follow
    /// a set command with no wait, so those switches must take effect at once.
    /// </summary>
    public class InterfaceTests
    {
        /// <summary>
        /// First object with the exact name, active or not; null when there is none.
        /// </summary>
        static GameObject Made(string name) => Engine.Objects.FirstOrDefault(g => g.name == name);
        /// <summary>
        /// A missing object counts as hidden.
        /// </summary>
        static bool Shown(string name) => Made(name)?.activeInHierarchy == true;
        /// <summary>
        /// Collects the text of every TMP label under the object, in hierarchy order; throws if the
        /// object does not exist.
        /// </summary>
        static string[] Texts(string name) => Made(name).GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
        /// <summary>
        /// This frame's material that uses the psychedelic screen shader, found by shader name;
        /// null when no such material is drawn.
        /// </summary>
        static Material Screen => Graphics.frameMaterials.FirstOrDefault(m => m.shader.name == "Assets/PsychedelicScreen.shader");

        [Fact]
        public void StatusEntryAndMeterShowTheTranceAndFollowTheirSwitches()
        {
            using var t = new TestHost();
            t.Run("eat MagicallyStuffedShroom");
            t.Run("wait 1.5");
            Hud hud = Hud.instance;
            RectTransform entry = Made("VikingMushrooms.TranceStatus").GetComponent<RectTransform>();
            // The entry is parented to the HUD's status-effect list.
            Assert.Equal(hud.m_statusEffectListRoot, entry.parent);
            // Just 1.5 s in, the timer reads 24:59 and the second label shows the trance name with
            // 75%.
            Assert.Equal(new[] { "24:59", "Eitr Overload (75%)" }, Texts("VikingMushrooms.TranceStatus"));
            // The icon is the very same sprite object as the Magecap item's icon.
            Assert.Same(ObjectDB.instance.GetItemPrefab("MushroomMagecap").GetComponent<ItemDrop>().m_itemData.GetIcon(), entry.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite);
            Assert.False(entry.Find("Cooldown").gameObject.activeSelf);
            RectTransform meter = Made("VikingMushrooms.Resource").GetComponent<RectTransform>();
            Assert.Equal(hud.m_eitrBarRoot.parent, meter.parent);
            // The meter shares the eitr bar's parent and has a smaller anchored y than the eitr
            // bar root.
            Assert.True(meter.anchoredPosition.y < hud.m_eitrBarRoot.anchoredPosition.y);
            Assert.Equal(new[] { "Sobrecarga 0%" }, Texts("VikingMushrooms.Resource"));

            t.Run("set Hud.Enabled false");
            // Hud.Enabled false hides both the entry and the meter.
            Assert.False(Shown("VikingMushrooms.TranceStatus") || Shown("VikingMushrooms.Resource"));
            t.Run("set Hud.Enabled true");
            t.Run("set Hud.ShowTranceStatus false");
            Assert.False(Shown("VikingMushrooms.TranceStatus"));
            // Each of the two narrower switches hides only its own element.
            Assert.True(Shown("VikingMushrooms.Resource"));
            t.Run("set Hud.ShowTranceStatus true");
            t.Run("set Hud.ShowResourceMeters false");
            Assert.True(Shown("VikingMushrooms.TranceStatus"));
            Assert.False(Shown("VikingMushrooms.Resource"));
        }

        [Fact]
        public void MeterTakesTheBarOfEachTranceAndHidesForOthers()
        {
            using var t = new TestHost("[General]", "Language = en");
            t.Run("eat MushroomJotunPuffs");
            t.Run("wait 0.5");
            // With English text, Jotunn Blood's meter reads Momentum 0.
            Assert.Equal(new[] { "Momentum 0" }, Texts("VikingMushrooms.Resource"));
            // For this trance the meter moves under the second stamina bar's parent.
            Assert.Equal(Hud.instance.m_staminaBar2Root.parent, Made("VikingMushrooms.Resource").transform.parent);
            t.Run("eat MushroomYellow");
            t.Run("wait 0.5");
            Assert.Equal("Vision of Hel", Texts("VikingMushrooms.TranceStatus")[1]);
            // After switching to Vision of Hel, the status entry names it and the meter is hidden.
            Assert.False(Shown("VikingMushrooms.Resource"));
        }

        [Fact]
        public void ScreenEffectAndCameraFollowTheTranceAndTheirSwitches()
        {
            using var t = new TestHost();
            Camera camera = t.Host.World.Camera;
            t.Run("eat Mushroom");
            t.Run("wait 1");
            Assert.NotNull(camera.GetComponent<PsychedelicImageEffect>());
            Material m = Screen;
            float intensity = VisualFxLab.Intensity;
            Assert.True(intensity > 0f);
            // The shader's _Intensity equals the lab's current intensity to four decimals.
            Assert.Equal(intensity, m.GetFloat("_Intensity"), 4);
            // Distortion strength is distortion × gain × 0.62; with distortion at 0.02 this
            // becomes 0.02 × gain × 0.62, as checked further down.
            Assert.Equal(ModConfig.F("VisualFX.Distortion") * ModConfig.F("Visual.DistortionGain") * .62f, m.GetFloat("_DistortionStrength"), 5);
            Assert.Equal(1.22f, m.GetFloat("_Saturation"));
            Assert.Equal(new Color(1.42f, .66f, .46f), m.GetColor("_Tint"));
            Assert.Equal(.55f, m.GetFloat("_VeinStrength"), 4);
            // 65 is the field of view the camera returns to once FOV effects are off or the trance
            // ends.
            Assert.NotEqual(65f, camera.fieldOfView);
            Quaternion view = Quaternion.LookRotation(t.Player.transform.forward);
            // Sums the absolute x, y and z of the rotation from a look along the player's forward
            // to the camera's rotation; zero means the camera points exactly where the player
            // faces.
            Func<float> sway = () => { Quaternion d = Quaternion.Inverse(view) * camera.transform.rotation; return Mathf.Abs(d.x) + Mathf.Abs(d.y) + Mathf.Abs(d.z); };
            Assert.True(sway() > 1e-6f);

            t.Run("set VisualFX.Distortion 0.02");
            t.Run("set Visual.EnableColorGrading false");
            t.Run("set Visual.EnableFOVEffects false");
            t.Run("set Visual.EnableCameraSway false");
            Assert.Equal(.02f * ModConfig.F("Visual.DistortionGain") * .62f, Screen.GetFloat("_DistortionStrength"), 5);
            // A saturation of 1 means colour grading no longer changes saturation.
            Assert.Equal(1f, Screen.GetFloat("_Saturation"));
            Assert.Equal(65f, camera.fieldOfView);
            Assert.True(sway() < 1e-6f);
            t.Run("set Visual.EnablePostProcessing false");
            // With post-processing off, no screen material is drawn at all.
            Assert.Null(Screen);
        }

        [Fact]
        public void PresentationFindsItsArtThroughTheShippedBundleList()
        {
            using var t = new TestHost();
            // The bundle file vikingmushroomsfx must sit next to the plugin's assembly.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "vikingmushroomsfx")));
            t.Run("eat MushroomYellow");
            t.Run("wait 1");
            Material m = Screen;
            Assert.Equal("Assets/PsychedelicScreen.shader", m.shader.name);
            // The three texture slots hold the named bundle textures; ?. turns a missing texture
            // into a null name, so the comparison fails instead of throwing.
            Assert.Equal(new[] { "VM_Hel_FlowMap_RG", "VM_Hel_DistortionNoise", "VM_Hel_VignetteMask" }, new[] { "_FlowMap", "_NoiseTex", "_ArtMask" }.Select(p => m.GetTexture(p)?.name));
            Assert.DoesNotContain("No se pudo cargar vikingmushroomsfx", t.Log);
            // Neither the bundle-load failure message nor the shader message appears in the log.
            Assert.DoesNotContain("Shader no compatible", t.Log);
        }

        [Fact]
        public void TranceAudioPlaysHeartbeatsDrumAndNativeAmbience()
        {
            using var t = new TestHost();
            t.Run("eat Mushroom");
            t.Run("wait 5");
            GameObject rig = Made("VikingMushrooms.LocalAudio");
            AudioSource[] sources = rig.GetComponents<AudioSource>();
            // Sources 0 and 1 are the bed and the ambience; the rest are the four heartbeat
            // layers.
            AudioSource[] beats = sources.Skip(2).ToArray();
            Assert.Equal(new[] { "heartbeat_slow_0", "heartbeat_slow_reverb", "heartbeat_fast_0", "heartbeat_fast_reverb" }, beats.Select(s => s.clip.name));
            Assert.All(beats, s => Assert.True(s.isPlaying && s.loop));
            // At 5 s the slow beat is louder than its reverb, both are audible, and the fast layer
            // is silent.
            Assert.True(beats[0].volume > beats[1].volume && beats[1].volume > 0f && beats[2].volume == 0f);
            AudioSource drum = rig.transform.Find("VM.DeepWarDrum").GetComponent<AudioSource>();
            Assert.Equal("VM_Norse_FrameDrum_Hit", drum.clip.name);
            Assert.True(drum.volume > 0f);
            Assert.Equal("draugr_idle", sources[1].clip.name);
            // Append adds the drum, so every source, the drum included, must route to the SFX
            // mixer group.
            Assert.All(sources.Append(drum), s => Assert.Equal("SFX", s.outputAudioMixerGroup.name));
            t.Run("set Visual.EnablePhantomAudio false");
            // Turning phantom audio off removes the whole rig at once.
            Assert.Null(Made("VikingMushrooms.LocalAudio"));
        }

        [Fact]
        public void HelBedIsTheBundledLoopOnlyWithoutNativeClips()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow");
            t.Run("wait 5");
            AudioSource[] sources = Made("VikingMushrooms.LocalAudio").GetComponents<AudioSource>();
            // With native clips in use, the bed source has no clip and the ambience plays
            // ghosts_idle.
            Assert.Null(sources[0].clip);
            Assert.Equal("ghosts_idle", sources[1].clip.name);
            t.Run("set Visual.PreferValheimAssets false");
            t.Run("wait 0.5");
            // With Valheim assets no longer preferred, the bed plays the bundled loop after half a
            // second.
            Assert.Equal("VM_Hel_AncestorWhisper_Loop", sources[0].clip.name);
            Assert.True(sources[0].isPlaying && sources[0].volume > 0f);
        }

        [Fact]
        public void FxLabOpensPreviewsEachTranceAndFeedsItsSliders()
        {
            using var t = new TestHost("[General]", "EnableFxLab = true");
            // Camera roll relative to a look along the player's forward, wrapped by DeltaAngle
            // into the range -180 to 180.
            Func<float> Roll = () => Mathf.DeltaAngle(0f, (Quaternion.Inverse(Quaternion.LookRotation(t.Player.transform.forward)) * t.Host.World.Camera.transform.rotation).eulerAngles.z);
            t.Run("key F8");
            // gui returns a text dump of the controls drawn this frame.
            Assert.Contains("Window: Viking mushrooms — FX Lab (F8)", t.Run("gui"));
            t.Run("click Vista previa");
            // Each previewed trance is paired with the saturation its screen material must show.
            foreach (var (trance, saturation) in new[] { (TranceType.VisionOfHel, .48f), (TranceType.EitrOverload, 1.18f), (TranceType.JotunnBlood, .68f), (TranceType.AshBody, .18f), (TranceType.Delirium, 1.15f), (TranceType.Berserksgangr, 1.22f) })
            {
                // When the plain click does not report "clicked", the entry is clicked again under
                // a "> " prefixed label.
                if (!t.Run("click " + trance).StartsWith("clicked")) t.Run("click > " + trance);
                Assert.Equal(trance, VisualFxLab.PreviewTrance);
                t.Run("wait 0.1");
                Assert.Equal(saturation, Screen.GetFloat("_Saturation"));
                // Only Delirium is checked for a visible camera roll.
                if (trance == TranceType.Delirium) Assert.True(Math.Abs(Roll()) > .01f);
            }
            // After the last preview, Berserksgangr, the roll is back under 0.001.
            Assert.True(Math.Abs(Roll()) < .001f);
            Assert.Equal("slid", t.Run("slide Distortion 0.02"));
            Assert.Equal(.02f, VisualFxLab.Value("Distortion"));
            // The label shows the slid value with three decimals.
            Assert.Contains("Label: Distortion 0.020", t.Run("gui"));
            // This lab button spawns the spectral boar, which is visible within 0.2 s.
            t.Run("click Probar jabalí desde atrás");
            t.Run("wait 0.2");
            Assert.True(Shown("VM.Local.SpectralBoar"));
            t.Run("click Restablecer / detener preview");
            t.Run("wait 0.1");
            Assert.False(VisualFxLab.Preview);
            Assert.Null(Made("VM.Local.SpectralBoar"));
            // Resetting stops the preview, removes the boar and returns the Distortion slider to
            // the config value.
            Assert.Equal(ModConfig.F("VisualFX.Distortion"), VisualFxLab.Value("Distortion"));
            t.Run("key F8");
            Assert.DoesNotContain("FX Lab", t.Run("gui"));
        }

        [Fact]
        public void DeathRemovalLogoutAndThePluginsEndClearTheTranceAtOnce()
        {
            // Six ways the trance can end: death, destroying the player, both network shutdowns,
            // disabling the plugin and destroying it.
            var ends = new Action<TestHost>[] { t => t.Player.SetHealth(0f), t => UnityEngine.Object.DestroyImmediate(t.Player.gameObject), t => ZNet.instance.Shutdown(),
                t => ZNet.instance.ShutdownWithoutSave(), t => t.Host.Plugin.enabled = false, t => UnityEngine.Object.DestroyImmediate(t.Host.Plugin) };
            for (int i = 0; i < ends.Length; i++)
            {
                // A fresh host for each ending keeps the cases independent.
                using var t = new TestHost();
                Camera camera = t.Host.World.Camera;
                t.Run("eat Mushroom");
                t.Run("wait 1");
                Assert.True(Shown("VikingMushrooms.TranceStatus") && Shown("VikingMushrooms.BloodDebt") && Shown("VikingMushrooms.LocalAudio") && camera.GetComponent<PsychedelicImageEffect>());
                ends[i](t);
                // The trance state is cleared immediately, before any time passes.
                Assert.Null(MushroomEffectManager.State);
                t.Host.Wait(.1f);
                // Since && binds tighter than ||, the VM.FoodPrefabs exception applies only to VM.
                // names; VikingMushrooms. objects must all be gone.
                Assert.Empty(Engine.Objects.Where(g => g.name.StartsWith("VikingMushrooms.") || g.name.StartsWith("VM.") && g.name != "VM.FoodPrefabs").Select(g => g.name));
                Assert.Null(camera.GetComponent<PsychedelicImageEffect>());
                Assert.Equal(65f, camera.fieldOfView);
                // The pattern is true when GetPatchInfo returns null or the plugin no longer owns
                // a patch; only destroying the plugin, index 5, removes the EatFood patch.
                Assert.Equal(i == 5, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "EatFood")) is not { } info || !info.Owners.Contains(Plugin.PluginGuid));
            }
        }
    }
}
