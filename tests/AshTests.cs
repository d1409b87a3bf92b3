using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class AshTests
    {
        static float Density => MushroomEffectManager.State.Density;
        static GameObject Made(string name) => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        static bool InBay(Vector3 p) => p.x > 4f && p.z > 4f;

        [Fact]
        public void DensityAvoidsCreatureHitsByChanceRegeneratesAndDodgesForFree()
        {
            using var t = new TestHost();
            t.Run("eat MushroomSmokePuff");
            Assert.Equal(100f, Density);
            // A hit without an attacker (a fall) is not the pool's to avoid.
            float health = t.Player.GetHealth();
            t.Run("fall 5"); t.Run("wait .5");
            Assert.True(t.Player.GetHealth() < health);
            Assert.Equal(100f, Density);
            health = t.Player.GetHealth();
            // Full density avoids for sure, and every try pays a tenth of the pool.
            t.Run("hit 1"); t.Run("hit 1");
            Assert.Equal(health, t.Player.GetHealth());
            Assert.Equal(80f, Density, 3);
            // A dodge avoids at no cost.
            t.Run("dodge"); t.Run("hit 1"); t.Run("wait .8");
            Assert.Equal(80f, Density, 3);
            for (int i = 0; i < 8; i++) t.Run("hit 1");
            Assert.Equal(0f, Density);
            Assert.Contains("hud VikingMushrooms.Resource: Density 0% · Agotada", t.Host.Status());
            Transform root = Made("VM.Ash.LocalPresentation").transform;
            ParticleSystem collapse = root.Cast<Transform>().First(c => c.name == "VM.Hel.NativeParticles").GetComponent<ParticleSystem>();
            Assert.Equal(16, collapse.particleCount);
            // An empty pool avoids nothing.
            health = t.Player.GetHealth();
            t.Run("hit 1");
            Assert.True(t.Player.GetHealth() < health);
            // Regeneration waits AshBody.RegenDelay after the last try, then refills; a dodge pauses it.
            t.Run("wait 3.9");
            Assert.Equal(0f, Density);
            t.Run("wait 1");
            float regenerated = Density;
            Assert.InRange(regenerated, 8f, 13f);
            Assert.EndsWith(" +", t.Host.Status().Split('\n').First(l => l.StartsWith("hud VikingMushrooms.Resource")).TrimEnd());
            t.Run("dodge"); t.Run("wait .5");
            Assert.Equal(regenerated, Density, 1);
            t.Run("wait 1");
            Assert.True(Density > regenerated + 5f);
        }

        [Fact]
        public void WorldIllusionsAndSoundscapeRunFromTheTrance()
        {
            using var t = new TestHost("[AshBody]", "SurtlingInterval = 3", "CharredStoneInterval = 5");
            Random.InitState(7);
            t.Run("eat MushroomSmokePuff");
            t.Run("wait 16.5");
            Assert.Contains("Ash Body: 12 native particle systems copied", t.Log);
            Assert.Contains("Ash Body: native Ashlands environment, render-only illusions and local body phase ready.", t.Log);
            Assert.Contains("Ash soundscape: environment=ashlands_ambient_loop; native lava=lava_loop", t.Log);
            Assert.DoesNotContain("unavailable", t.Log);
            Vector3 player = t.Player.transform.position;
            // Ash rain, cinders, body smoke and embers follow the player and keep emitting.
            foreach (string name in new[] { "Ashlands_AshRain", "falling embers fast", "evil_smoke _world (1)", "fx_charred_chestglow" })
            {
                GameObject group = Made("VM.Ash.Native." + name);
                Assert.True(Vector3.Distance(group.transform.position, player) < 9f, name);
                Assert.True(group.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount) > 0, name);
            }
            Assert.True(Made("VM.Ash.Native.fx_charred_chestglow").GetComponentInChildren<ParticleSystem>().emission.rateOverTimeMultiplier > 1f);
            // Lava bursts over the sea, and cliff silhouettes rise from deep water.
            Assert.True(InBay(Made("VM.Ash.Native.fx_lavasplash_medium").transform.position));
            Assert.Contains(Engine.Objects, g => g.name == "VM.Ash.Native.fx_lavabubbling" && g.activeSelf && InBay(g.transform.position));
            Assert.True(InBay(Made("VM.Hel.cliff_ashlands4").transform.position));
            // Surtlings, remains and charred stones stand on dry land; smoke columns rise far off.
            foreach (string name in new[] { "Surtling", "Pickable_Charredskull", "crypt_skeleton_laying", "Spawner_CharredStone" })
                Assert.True(Made("VM.Hel." + name).transform.position.y > 31f, name);
            Transform root = Made("VM.Ash.LocalPresentation").transform;
            Assert.Contains(root.Cast<Transform>(), c => c.GetComponent<ParticleSystem>() is ParticleSystem p && p.main.maxParticles == 28 && Vector3.Distance(c.position, player) > 50f);
            // The soundscape replaces the game's ambient and ocean loops and plays Ashlands events.
            AudioSource Source(string name) => Made(name).GetComponent<AudioSource>();
            Assert.True(Source("VM.Ash.Ambient").isPlaying && Source("VM.Ash.LavaLoop").isPlaying && Source("VM.Ash.Ambient").volume > 0f);
            Assert.True(Source("ambient_loop").mute && Source("ocean_ambient_loop").mute);
            Assert.NotNull(Source("VM.Ash.AmbientEvent").clip);
            Assert.Contains("VM.Ash.Soundscape", t.Host.Status());
        }

        sealed class Probe : MonoBehaviour
        {
            internal readonly List<string> Seen = new List<string>();
            void OnPreRender()
            {
                Material body = Player.m_localPlayer.transform.Find("Visual/body").GetComponent<Renderer>().sharedMaterial;
                bool water = WaterVolume.Instances[0].m_waterSurface.forceRenderingOff;
                Seen.Add($"{name} fog {RenderSettings.fogColor} body {body.name} {body.GetFloat("_Opacity"):0.00} water {(water ? "hidden" : "shown")}");
            }
        }

        [Fact]
        public void RenderScopeBlendsBothCamerasSwapsTheBodyDrawsLavaAndHeat()
        {
            using var t = new TestHost("[AshBody]", "BodyTransparency = 0.3", "HeatDistortionIntensity = 1");
            Camera main = t.Host.World.Camera, sky = GameCamera.instance.m_skyCamera;
            Color fog = RenderSettings.fogColor;
            Probe onMain = main.gameObject.AddComponent<Probe>(), onSky = sky.gameObject.AddComponent<Probe>();
            t.Run("eat MushroomSmokePuff");
            t.Run("wait 1");
            Assert.NotNull(main.GetComponent<AshRenderScope>());
            Assert.NotNull(sky.GetComponent<AshRenderScope>());
            // While each camera renders, the Ashlands fog is blended in; only the main camera gets the
            // ash body (opacity 1 - BodyTransparency) and the lava sea in place of the water.
            string during = onMain.Seen.Last(), skyDuring = onSky.Seen.Last();
            Assert.DoesNotContain("fog " + fog, during);
            Assert.Contains("body Assets/AshSurface.shader 0.70 water hidden", during);
            Assert.DoesNotContain("fog " + fog, skyDuring);
            Assert.Contains("body Player_skin 0.00 water shown", skyDuring);
            CommandBuffer lava = main.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single(b => b.name == "VM.Ash.VanillaLava");
            Assert.Contains(lava.recorded, c => c.StartsWith("DrawMesh VM.Ash.VisualSea at (0.00, 29.20, 0.00) with VM.Ash.NativeHeightmapLava"));
            // The heat pass is the main camera's last image effect, at HeatDistortionIntensity.
            Material heat = Graphics.frameMaterials.Last();
            Assert.Equal("Assets/AshHeat.shader", heat.shader.name);
            Assert.Equal(Mathf.Clamp01(VisualFxLab.Intensity), heat.GetFloat("_Strength"), 3);
            // Everything is put back after the frame.
            Assert.Equal(fog, RenderSettings.fogColor);
            Assert.Equal("Player_skin", t.Player.transform.Find("Visual/body").GetComponent<Renderer>().sharedMaterial.name);
            Assert.False(WaterVolume.Instances[0].m_waterSurface.forceRenderingOff);
        }

        [Fact]
        public void DensityMeterTakesTheFirstSlotClearOfTheHud()
        {
            using var t = new TestHost();
            t.Run("eat MushroomSmokePuff");
            RectTransform meter = Made("VikingMushrooms.Resource").GetComponent<RectTransform>();
            Assert.Contains("hud VikingMushrooms.Resource: Density 100%", t.Host.Status());
            Assert.Equal(new Vector2(0f, 160f), meter.anchoredPosition);
            // Lowered onto the bars' row, the centre (stamina) and left (health, eitr) slots are taken.
            t.Run("set Hud.DensityBottomOffset 80");
            Assert.Equal(new Vector2(304f, 80f), meter.anchoredPosition);
            Assert.True(meter.gameObject.activeSelf);
        }

        [Fact]
        public void AvoidanceAndRegenerationRules()
        {
            // Chance falls in fifths of the pool, scaled by potency; an empty pool gives none.
            Assert.Equal(1f, AshMath.AvoidChance(90, 100, 1));
            Assert.Equal(.8f, AshMath.AvoidChance(80, 100, 1), 4);
            Assert.Equal(.6f, AshMath.AvoidChance(50, 100, 1), 4);
            Assert.Equal(.2f, AshMath.AvoidChance(10, 100, 1), 4);
            Assert.Equal(.3f, AshMath.AvoidChance(50, 100, .5f), 4);
            Assert.Equal(0f, AshMath.AvoidChance(0, 100, 1));
            Assert.Equal(0f, AshMath.AvoidChance(50, 0, 1));
            // Each try costs a tenth of the pool times potency, never below zero; a dodge costs nothing.
            float d = 50;
            Assert.True(AshMath.AvoidAttack(ref d, 100, 1, false, .59f)); Assert.Equal(40f, d);
            d = 50;
            Assert.False(AshMath.AvoidAttack(ref d, 100, 1, false, .61f));
            d = 50;
            AshMath.AvoidAttack(ref d, 100, .5f, false, 0f); Assert.Equal(45f, d);
            d = 5;
            AshMath.AvoidAttack(ref d, 100, 1, false, 0f); Assert.Equal(0f, d);
            d = 0;
            Assert.False(AshMath.AvoidAttack(ref d, 100, 1, false, 0f)); Assert.Equal(0f, d);
            Assert.True(AshMath.AvoidAttack(ref d, 100, 1, true, .99f)); Assert.Equal(0f, d);
            Assert.Equal(1f, AshMath.EffectiveRatio(0, 100, true));
            // Regeneration waits delay x potency, then adds rate x potency per second (a second at most
            // per step), up to the pool's size.
            Assert.Equal(50f, AshMath.Regenerate(50, 100, 3.9f, 4, 12, .5f, 1));
            Assert.Equal(56f, AshMath.Regenerate(50, 100, 4f, 4, 12, .5f, 1), 3);
            Assert.Equal(54.5f, AshMath.Regenerate(50, 100, 3f, 4, 12, .5f, .75f), 3);
            Assert.Equal(62f, AshMath.Regenerate(50, 100, 9f, 4, 12, 5f, 1), 3);
            Assert.Equal(100f, AshMath.Regenerate(95, 100, 9f, 4, 12, 1f, 1));
            Assert.Equal(12f, AshMath.Regenerate(float.NaN, 100, 9f, 4, 12, 1f, 1));
            Assert.Equal(.65f, AshMath.WorldPresence(0)); Assert.Equal(1f, AshMath.WorldPresence(1));
        }
    }
}
