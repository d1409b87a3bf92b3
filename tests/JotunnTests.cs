/*
 * Jotunn Blood from the example: momentum built by moving and drained standing (with the meter,
 * move speed and camera lift), the combat changes taken and dealt (push, stagger, reach, jump,
 * fall, camera sway), the visions (dust, landing impact, runes, aura, stone relics, the giant's
 * swing), and the momentum and push rules.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class JotunnTests
    {
        static PlayerTranceState State => MushroomEffectManager.State;

        static Vector3 CameraFromPlayer(TestHost t) => t.Player.transform.InverseTransformPoint(t.Host.World.Camera.transform.position);

        static bool Until(TestHost t, Func<bool> done, float seconds)
        {
            for (float waited = 0f; waited < seconds && !done(); waited += .25f) t.Host.Wait(.25f);
            return done();
        }

        [Fact]
        public void MomentumBuildsWalkingAndRunningAndDrainsStanding()
        {
            using var t = new TestHost();
            Assert.Equal("ate MushroomJotunPuffs", t.Run("eat MushroomJotunPuffs"));
            Assert.Equal(TranceType.JotunnBlood, State.ActiveTrance);
            t.Run("move 0 1");
            t.Host.Wait(1f);
            float walked = State.Momentum;
            Assert.InRange(walked, 3f, 4.5f);
            t.Run("run on");
            t.Host.Wait(2f);
            Assert.InRange(State.Momentum - walked, 26f, 29f);
            string status = t.Host.Status();
            // Running at 7 m/s goes 1.2 times as fast; the meter shows the momentum.
            Assert.Contains("motion: 8.4 m/s on the ground, running", status);
            Assert.Contains("hud VikingMushrooms.Resource: Momentum " + State.Momentum.ToString("0"), status);
            // The camera rises, but no higher than Jotunn.CameraHeightOffset.
            float lift = CameraFromPlayer(t).y - GameCamera.instance.m_height;
            Assert.InRange(lift, .2f, .65f);

            t.Run("move 0 0");
            t.Host.Wait(.5f);
            float stopped = State.Momentum;
            Assert.InRange(stopped, walked + 26f, walked + 30f);
            // After .75 s standing it drains at 12 a second.
            t.Host.Wait(1.5f);
            Assert.InRange(stopped - State.Momentum, 13f, 17f);
        }

        [Fact]
        public void CombatIsChangedTakenAndDealt()
        {
            using var t = new TestHost();
            t.Run("eat MushroomJotunPuffs");
            t.Run("move 0 1"); t.Run("run on");
            t.Host.Wait(2f);
            t.Run("move 0 0");
            t.Host.Wait(.2f);
            // Bare hands (a wooden sword, reach 2 m) hit a creature 2.6 m away.
            Character greydwarf = t.Host.World.Spawn("Greydwarf", 2.6f);
            float ratio = State.Momentum / 100f;
            Assert.InRange(ratio, .2f, .4f);
            t.Run("attack");
            t.Host.Wait(.4f);
            Assert.Equal(40f - 8f, greydwarf.GetHealth());
            Assert.Equal(8f * (1f + 4f * ratio), greydwarf.m_lastStagger, .05f);
            float push = 30f * (1.2f + 6f * ratio);
            Assert.Equal(push * 2.5f / greydwarf.GetMass(), greydwarf.m_lastPush.magnitude, .05f);
            // The hit sways the camera sideways.
            Assert.True(JotunnPresentation.Pressure > 0f);
            Assert.Equal(Mathf.Sin(Time.time * 27f) * JotunnPresentation.Pressure * .035f, CameraFromPlayer(t).x, .001f);

            // Taken: a quarter of the push, half the stagger; a higher jump and 40 % of the fall damage.
            Assert.Equal("hit by Greydwarf for 10: health 25 -> 15, pushed 0.13, stagger 5", t.Run("hit 10"));
            Assert.Equal("jumped (0.00, 9.60, 0.00)", t.Run("jump"));
            t.Run("fall 8");
            t.Host.Wait(1f);
            Assert.Equal(15f - 25f * .4f, t.Player.GetHealth(), .01f);
        }

        [Fact]
        public void VisionsShowDustImpactsRunesAuraRelicsAndTheGiant()
        {
            using var t = new TestHost();
            t.Run("eat MushroomJotunPuffs");
            Assert.Contains("Jotunn native location references: 7/7.", t.Log);
            GameObject root = GameObject.Find("VM.Jotunn.LocalMemories");
            ParticleSystem[] particles = root.transform.Cast<Transform>().Select(c => c.GetComponent<ParticleSystem>()).Where(p => p).ToArray();
            Assert.Equal(3, particles.Length);
            ParticleSystem dust = particles[0], impact = particles[1], smoke = particles[2];

            t.Run("move 0 1"); t.Run("run on");
            Assert.True(Until(t, () => dust.particleCount > 0, 5f));
            Assert.True(State.Momentum > 40f);
            t.Run("move 0 0");
            t.Run("fall 3");
            t.Host.Wait(1f);
            Assert.True(impact.particleCount > 0);
            Assert.Equal(1, root.transform.Find("VM.Jotunn.ImpactAudio").GetComponent<AudioSource>().oneShotCount);

            Assert.Contains(Engine.Objects, g => g.name == "VM.Jotunn.StoneRune" && g.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex"));
            Assert.Contains("Jotunn aura: 1 mesh parts, 152 vertices", t.Log);
            CommandBuffer aura = t.Host.World.Camera.GetCommandBuffers(CameraEvent.AfterForwardOpaque).Single(b => b.name == "VM.Jotunn.LocalBody");
            Assert.Equal(2, aura.drawCount);

            // A stone copy of the first location, its lower level of detail left out.
            Assert.True(Until(t, () => GameObject.Find("VM.Jotunn.Mistlands_Giant1"), 10f));
            Assert.Contains("Jotunn relic Mistlands_Giant1: 2 renderers", t.Log);

            // The giant comes at 25 s and its sword strikes the ground in smoke and a crash.
            AudioSource crash = root.transform.Find("VM.Jotunn.GiantCrash").GetComponent<AudioSource>();
            Assert.True(Until(t, () => crash.isPlaying, 30f));
            Assert.Contains("Jotunn giant vision visible at", t.Log);
            Assert.Equal("sledge_demolisher_hit", crash.clip.name);
            Assert.Equal(160, smoke.particleCount);
            Assert.False(GameObject.Find("VM.Hel.Charred_Melee_Dyrnwyn"));
        }

        [Fact]
        public void MomentumRuleGainsDecaysAndClamps()
        {
            Assert.Equal(5.5f, JotunnMath.Momentum(5f, 100f, 2f, 12f, true, .25f));
            // The step is at most .25 s, and the value stays within 0..max; NaN starts from 0.
            Assert.Equal(5.5f, JotunnMath.Momentum(5f, 100f, 2f, 12f, true, 1f));
            Assert.Equal(2f, JotunnMath.Momentum(5f, 100f, 2f, 12f, false, .25f));
            Assert.Equal(0f, JotunnMath.Momentum(1f, 100f, 2f, 12f, false, .25f));
            Assert.Equal(100f, JotunnMath.Momentum(99.9f, 100f, 14f, 12f, true, .25f));
            Assert.Equal(1f, JotunnMath.Momentum(float.NaN, 100f, 4f, 12f, true, .25f));
            Assert.Equal(5f, JotunnMath.Momentum(5f, 100f, 2f, 12f, true, -1f));
            // Decay waits for a stand-still (speed below .05) that lasted the delay.
            Assert.True(JotunnMath.CanDecay(.0024f, .75f, .75f));
            Assert.False(JotunnMath.CanDecay(.0025f, 5f, .75f));
            Assert.False(JotunnMath.CanDecay(0f, .7f, .75f));
        }

        [Fact]
        public void PushRuleBoostsByMomentumUpToTheMassCap()
        {
            // 10 × (1.2 + 6 × ratio), ratio clamped to 0..1, × 1.8 when heavy.
            Assert.Equal(12f, JotunnMath.Push(10f, 50f, 0f, false, false, 6f, 1.8f, 60f, 3f), 3);
            Assert.Equal(42f, JotunnMath.Push(10f, 50f, .5f, false, false, 6f, 1.8f, 60f, 3f), 3);
            Assert.Equal(72f, JotunnMath.Push(10f, 50f, 2f, false, false, 6f, 1.8f, 60f, 3f), 3);
            Assert.Equal(129.6f, JotunnMath.Push(10f, 50f, 1f, true, false, 6f, 1.8f, 60f, 3f), 3);
            // Capped at mass × cap / 2.5 (bosses by their own cap, mass at least .1), never below the original.
            Assert.Equal(24f, JotunnMath.Push(10f, 1f, 1f, false, false, 6f, 1.8f, 60f, 3f), 3);
            Assert.Equal(60f, JotunnMath.Push(10f, 50f, 1f, false, true, 6f, 1.8f, 60f, 3f), 3);
            Assert.Equal(10f, JotunnMath.Push(10f, 0f, 1f, false, false, 6f, 1.8f, 60f, 3f), 3);
            // Only the increase is scaled by potency.
            Assert.Equal(26f, FoodPotency.AddedPush(10f, 42f, .5f));
            Assert.Equal(10f, FoodPotency.AddedPush(10f, 8f, .5f));
        }
    }
}
