using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class EitrTests
    {
        static PlayerTranceState State => MushroomEffectManager.State;
        static float RegenTimer(Player p) => (float)AccessTools.Field(typeof(Player), "m_eitrRegenTimer").GetValue(p);
        static Projectile[] Shots(string name) => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p.name.StartsWith(name)).ToArray();
        static string Meter => GameObject.Find("VikingMushrooms.Resource").GetComponentInChildren<TMPro.TMP_Text>().text;

        [Fact]
        public void CastsBorrowIntoTheChargeWhichRaisesDamageSpeedAndRegen()
        {
            using var t = new TestHost("[EitrOverload]", "RuptureChance = 0");
            t.Run("eat MushroomMagecap");
            t.Run("equip StaffFireball");
            Assert.True(t.Player.GetEitr() < 25f);
            t.Run("cast");
            // The whole cost was spent though eitr was short; it all became charge.
            Assert.Equal(25f, State.Overload);
            Assert.Equal(0f, t.Player.GetEitr());
            t.Run("wait 1");
            Assert.Contains("25%", Meter);
            Assert.Equal(60f * 1.05f, Shots("staff_fireball_projectile").Single().GetHitData().m_damage.m_fire, 2);
            // Eitr regenerates 2 a second, up to 30 % faster as the charge grows.
            float before = t.Player.GetEitr(); t.Run("wait 1");
            Assert.Equal(2f * (1f + .3f * .25f), t.Player.GetEitr() - before, .05f);
            t.Run("cast"); t.Run("wait 1"); t.Run("cast"); t.Run("wait .2");
            Assert.Equal(75f, State.Overload);
            Assert.Equal(1f + .2f * .75f, t.Player.GetComponentInChildren<CharacterAnimEvent>().m_speed, 3);
            t.Run("wait 1"); t.Run("cast"); t.Run("wait .5");
            Assert.Equal(100f, State.Overload);
            Assert.Equal(90f, Shots("staff_fireball_projectile").Max(p => p.GetHitData().m_damage.m_fire), 2);
            t.Run("wait 1.5");
            before = t.Player.GetEitr(); t.Run("wait 1");
            Assert.Equal(2f * 1.3f, t.Player.GetEitr() - before, .05f);
            // With no charge room left, a cast needs the whole cost in eitr and is refused.
            t.Run("cast");
            Assert.False(t.Player.InAttack());
        }

        [Fact]
        public void FullChargeEchoesTheProjectileAndRuptures()
        {
            using var t = new TestHost("[EitrOverload]", "RuptureChance = 1", "ChargePerEitr = 10");
            t.Run("eat MushroomMagecap");
            t.Run("equip StaffLightning"); t.Run("wait 7");
            Assert.True(t.Player.GetEitr() > 10f);
            t.Run("cast");
            Assert.Equal(100f, State.Overload);
            Assert.True(t.Player.GetEitr() > 0f);
            t.Run("wait .4");
            Projectile[] shots = Shots("staff_lightning_projectile");
            Projectile echo = shots.Single(p => p.GetComponent<EitrEchoVisual>()), shot = shots.Single(p => p != echo);
            Assert.NotNull(echo.GetComponent<TrailRenderer>());
            Assert.Equal(3f, Vector3.Angle(Vector3.ProjectOnPlane(shot.transform.forward, Vector3.up), Vector3.ProjectOnPlane(echo.transform.forward, Vector3.up)), 2);
            Assert.Equal(60f, shot.GetHitData().m_damage.m_lightning, 2);
            Assert.Equal(60f, echo.GetHitData().m_damage.m_lightning, 2);
            Assert.NotSame(shot.GetHitData(), echo.GetHitData());
            // The rupture empties the charge and the eitr, and locks regen for 2 s.
            Assert.Equal(0f, State.Overload);
            Assert.Equal(0f, t.Player.GetEitr());
            Assert.Contains("Ruptur", Meter);
            Assert.True(EitrPresentation.Burst > 0f);
            Assert.Equal("sfx_lightningstaff_hit", GameObject.Find("VikingMushrooms.LocalAudio").GetComponentsInChildren<AudioSource>().Select(a => a.clip ? a.clip.name : "").Single(n => n.StartsWith("sfx")));
            Transform arcanum = GameObject.Find("VM.Eitr.LocalArcanum").transform;
            Assert.Equal(3, arcanum.GetComponentsInChildren<LineRenderer>().Count(l => l.enabled));
            t.Run("wait 1.2");
            Assert.Equal(0f, t.Player.GetEitr());
            t.Run("wait 1");
            Assert.True(t.Player.GetEitr() > 0f);
            Assert.DoesNotContain("Ruptur", Meter);
        }

        /// <summary>Reads the light while the camera renders, between the plug-in's Begin and End.</summary>
        sealed class LightProbe : MonoBehaviour
        {
            internal Color Ambient, Sun;
            void OnRenderImage(RenderTexture source, RenderTexture destination) { Ambient = RenderSettings.ambientLight; Sun = EnvMan.instance.m_dirLight.color; }
        }

        [Fact]
        public void ArcanumContoursSkySealLightingRefractionAndEcho()
        {
            using var t = new TestHost("[EitrOverload]", "RuptureChance = 0", "ChargePerEitr = 10");
            Camera camera = t.Host.World.Camera;
            LightProbe probe = camera.gameObject.AddComponent<LightProbe>();
            Color ambient = RenderSettings.ambientLight, sun = EnvMan.instance.m_dirLight.color;
            t.Run("eat MagicallyStuffedShroom"); t.Run("equip StaffLightning"); t.Run("cast"); t.Run("wait .5");
            // A cooked meal's trance (potency .75) gives an echo that hits for .75 of the shot.
            Projectile[] shots = Shots("staff_lightning_projectile");
            Assert.Equal(shots.Single(p => !p.GetComponent<EitrEchoVisual>()).GetHitData().m_damage.m_lightning * .75f, shots.Single(p => p.GetComponent<EitrEchoVisual>()).GetHitData().m_damage.m_lightning, 2);
            t.Run("spawn Greydwarf 5"); t.Run("wait 2");
            Assert.Equal(1f, EitrPresentation.Ratio);
            Transform arcanum = GameObject.Find("VM.Eitr.LocalArcanum").transform;
            string[] parts = arcanum.Cast<Transform>().Where(c => c.gameObject.activeSelf).Select(c => c.name).ToArray();
            Assert.Contains(parts, n => n == "VM.Eitr.Rune" || n == "VM.Eitr.Fracture");
            Assert.Contains(arcanum.Cast<Transform>(), c => c.name == "VM.Eitr.FungalCluster" && c.GetComponentsInChildren<MeshRenderer>().Length > 0);
            Assert.Contains("VM.Eitr.Greydwarf_Root", parts);
            Assert.Contains("Eitr root variants: 3 native Greydwarf_camp1 root placements", t.Log);
            Assert.Equal(8, arcanum.GetComponentsInChildren<ParticleSystem>(true).Length);
            Assert.True(camera.GetComponent<AudioEchoFilter>().wetMix > 0f);
            // The player's body and staff and the greydwarf's body get contours; the seal is drawn after the sky.
            CommandBuffer contours = camera.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == "VM.Eitr.CreatureContours");
            Assert.Equal(3, contours.drawCount);
            CommandBuffer sky = camera.GetCommandBuffers(CameraEvent.AfterSkybox).Single(b => b.name == "VM.Eitr.CelestialBeforeClouds");
            Assert.StartsWith("DrawMesh VM.Eitr.CelestialQuad", sky.recorded.Single());
            // The light is tinted while the camera renders and given back after.
            Assert.NotEqual(ambient, probe.Ambient); Assert.NotEqual(sun, probe.Sun);
            Assert.Equal(ambient, RenderSettings.ambientLight); Assert.Equal(sun, EnvMan.instance.m_dirLight.color);
            Material screen = Graphics.frameMaterials.First(m => m.shader.name == "Assets/PsychedelicScreen.shader");
            Assert.Equal(1f, screen.GetFloat("_EitrCharge"));
            Assert.StartsWith("VM_Eitr_RefractionMap", screen.GetTexture("_EitrMapA").name);
            Assert.NotEqual(screen.GetTexture("_EitrMapA"), screen.GetTexture("_EitrMapB"));
        }

        [Fact]
        public void BurstsEachGetTheirGateAndASummonCountsAsEmitted()
        {
            using var t = new TestHost("[EitrOverload]", "RuptureChance = 1", "ChargePerEitr = 10");
            t.Run("eat MushroomMagecap"); t.Run("equip StaffIceShards"); t.Run("cast"); t.Run("wait .8");
            // Each of the four bursts pays 4 and charges 40: the third fills the charge, echoes and
            // ruptures; the fourth charges again.
            Projectile[] shots = Shots("staff_iceshard_projectile");
            Assert.Equal(5, shots.Length);
            Assert.Single(shots, p => p.GetComponent<EitrEchoVisual>());
            Assert.Equal(40f, State.Overload);
            Assert.True(State.RuptureUntil > Time.time);
            // The summon's spawn is the emitted spell: at full charge it ruptures, with no echo.
            t.Run("equip StaffSkeleton"); t.Run("cast");
            Assert.Equal(100f, State.Overload);
            t.Run("wait .5");
            Assert.Equal(0f, State.Overload);
        }

        [Fact]
        public void BorrowingChargeAndRuptureRules()
        {
            // A cast may borrow what eitr lacks from the free room; the ratio is clamped.
            Assert.True(TranceMath.CanBorrow(5f, 25f, 0f, 20f));
            Assert.False(TranceMath.CanBorrow(5f, 25f, 0f, 19.9f));
            Assert.True(TranceMath.CanBorrow(30f, 25f, 0f, 0f));
            Assert.Equal(0f, EitrOverloadSystem.Ratio(new PlayerTranceState { Overload = 5f, OverloadMax = 0f }));
            Assert.Equal(1f, EitrOverloadSystem.Ratio(new PlayerTranceState { Overload = 150f, OverloadMax = 100f }));
            // Only a full charge ruptures, below the chance, which is clamped to 1.
            Assert.False(TranceMath.RollRupture(false, 0f, 1f));
            Assert.True(TranceMath.RollRupture(true, .99f, 2f));
            Assert.False(TranceMath.RollRupture(true, .5f, .5f));
            // The first projectile of a cast decides: a later one finds the gate used.
            var gate = new EitrCastGate();
            Assert.False(gate.TryConsume(false));
            Assert.False(gate.TryConsume(true));
            // The vanilla staff projectiles echo from any weapon, a third-party one only from its staff.
            Assert.True(EitrCompatibility.CanEcho(null, "staff_iceshard_projectile"));
            Assert.True(EitrCompatibility.CanEcho("RDM_staff_meadows", "projectile_meadows"));
            Assert.False(EitrCompatibility.CanEcho("RDM_staff_plains", "projectile_meadows"));
            Assert.True(EitrCompatibility.FullStaffDamage("RDM_staff_meadows"));
            Assert.False(EitrCompatibility.FullStaffDamage("StaffFireball"));
            // The magic bonus grows by whole quarters and jumps to the full bonus at 100 %.
            Assert.Equal(.15f, TranceMath.EitrDamageBonus(.8f, .05f, .5f), 4);
            Assert.Equal(.5f, TranceMath.EitrDamageBonus(1f, .05f, .5f));
            Assert.Equal(0f, TranceMath.EitrDamageBonus(float.NaN));
            // Potency scales the borrowing room, the eitr a rupture takes and its regen lock.
            using var t = new TestHost();
            t.Run("eat MushroomMagecap"); t.Run("wait 3");
            var weak = new PlayerTranceState { Overload = 60f, OverloadMax = 100f, Potency = .75f };
            float eitr = t.Player.GetEitr();
            Assert.True(EitrOverloadSystem.Allowed(t.Player, weak, eitr + 29.9f));
            Assert.False(EitrOverloadSystem.Allowed(t.Player, weak, eitr + 30.1f));
            EitrOverloadSystem.Rupture(t.Player, weak);
            Assert.Equal(0f, weak.Overload);
            Assert.Equal(eitr * .25f, t.Player.GetEitr(), 3);
            Assert.Equal(1.5f, RegenTimer(t.Player), 3);
            Assert.Equal(Time.time + 1.5f, weak.RuptureUntil, 3);
        }
    }
}
