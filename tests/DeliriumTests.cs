/*
 * Tests for the delirium soup and the effects it sets off: the arrival strike, the astral
 * projection and its spirit, echo strikes, dodging, world hallucinations, enemy reveal and
 * filtered sound, plus the pure DeliriumRules functions. Scene objects are found by name through
 * Engine.Objects, and creatures by their "(Clone)" name. Host seeds UnityEngine.Random after the
 * TestHost is built, so the soup's roll is the same on every run. Most checks are timed by "wait"
 * commands, so their order and durations carry the assertions.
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
    public class DeliriumTests
    {
        /// <summary>
        /// Ordinal prefix match, so culture settings cannot change the count.
        /// </summary>
        static int Count(string prefix) => Engine.Objects.Count(g => g.name.StartsWith(prefix, StringComparison.Ordinal));
        /// <summary>
        /// Returns null when no object has the name, which tests use to check that an effect was
        /// destroyed.
        /// </summary>
        static GameObject Named(string name) => Engine.Objects.FirstOrDefault(g => g.name == name);
        /// <summary>
        /// Spawned creatures carry Unity's "(Clone)" suffix; First throws if none is found, and the
        /// bool check skips destroyed characters.
        /// </summary>
        static Character Creature(string name) => Character.GetAllCharacters().First(c => c && c.name == name + "(Clone)");
        /// <summary>
        /// True only when all three position axes are frozen, since the masked value must equal the
        /// whole FreezePosition mask.
        /// </summary>
        static bool Held(Character c) => (c.GetComponent<Rigidbody>().constraints & RigidbodyConstraints.FreezePosition) == RigidbodyConstraints.FreezePosition;

        /// <summary>A fresh host whose next random roll is the given seed's first, so the soup's trance is known.</summary>
        static TestHost Host(int seed = 1) { var t = new TestHost(); UnityEngine.Random.InitState(seed); return t; }

        [Fact]
        public void SoupArrivalStrikesAtOneSecondThenStartsTheTrance()
        {
            using var t = Host();
            t.Run("eat VM_DeliriumSoup");
            t.Run("wait 0.5");
            // Half a second in, the state line is still empty; "\r" is stripped so the match does
            // not depend on line endings.
            Assert.Contains("state: \n", t.Run("status").Replace("\r", ""));
            Assert.NotNull(Named("VM.Delirio.AstralArrival").transform.Find("Halo"));
            t.Run("wait 0.6");
            // By 1.1 s the strike has landed and the second status line holds the "6|" state.
            Assert.StartsWith("state: 6|", t.Run("status").Split('\n')[1]);
            Transform root = Named("VM.Delirio.AstralArrival").transform;
            // The arrival root holds 15 bolts, a flash light, 12 particle systems and its own
            // audio.
            Assert.Equal(15, root.Cast<Transform>().Count(c => c.name.StartsWith("AstralBolt.")));
            Assert.True(root.Find("AstralFlash").GetComponent<Light>());
            Assert.Equal(12, root.GetComponentsInChildren<ParticleSystem>().Length);
            Assert.NotEmpty(root.GetComponents<AudioSource>());
            t.Run("wait 5");
            // Within 5 more seconds the arrival object has been destroyed and the Delirium trance
            // is running.
            Assert.Null(Named("VM.Delirio.AstralArrival"));
            Assert.Equal(TranceType.Delirium, MushroomEffectManager.State.ActiveTrance);
        }

        [Fact]
        public void ProjectionSleepsRisesFliesUnderControlAndReturnsAtItsDeadline()
        {
            using var t = Host();
            t.Run("eat VM_DeliriumSoup");
            t.Run("wait 1.2");
            // At about 900.2 s after eating, the projection has not started; one more second
            // starts it.
            t.Run("wait 899 1");
            Assert.False(DeliriumAstral.Active);
            t.Run("wait 1 1");
            Player p = t.Player;
            Assert.True(DeliriumAstral.Active);
            // The body is attached to an anchor object while the spirit is out.
            Assert.Equal("VM.Delirio.PhysicalAnchor", p.GetAttachPoint().name);
            Assert.NotNull(Named("VM.Delirio.Narration"));
            Assert.Contains("\nmessage: ", t.Run("look"));
            GameObject spirit = Named("VM.Hel.Visual");
            Assert.False(spirit.activeSelf);
            // The body lies down; the spirit rises once the sleeping clip (4 s) has played, before the 8 s fallback.
            t.Run("wait 2");
            Assert.Equal("Laying Sleeping", p.GetVisual().GetComponentInChildren<Animator>().GetCurrentAnimatorClipInfo(0)[0].clip.name);
            Assert.False(spirit.activeSelf);
            t.Run("wait 2");
            Assert.True(spirit.activeSelf);
            t.Run("wait 3");
            // Body and camera positions are saved before the flight so the offset can be compared
            // afterwards.
            Vector3 body = p.transform.position, camera = t.Host.World.Camera.transform.position;
            t.Run("move 0 1");
            t.Run("wait 0.5");
            t.Run("move 0 0");
            t.Run("wait 1");
            Vector3 flown = DeliriumAstral.Position - body;
            Assert.True(flown.z > 4f, "spirit flew " + flown);
            Assert.Equal(body, p.transform.position);
            // The camera moved by the same offset as the spirit, within .01, while the body stayed
            // where it was.
            Assert.True(Vector3.Distance(camera + flown, t.Host.World.Camera.transform.position) < .01f);
            // The projection is still active after 1025 more seconds and has ended within the next
            // 10.
            t.Run("wait 1025 1");
            Assert.True(DeliriumAstral.Active);
            t.Run("wait 10 1");
            Assert.False(DeliriumAstral.Active);
            Assert.False(p.IsAttached());
            Assert.Null(Named("VM.Delirio.PhysicalAnchor"));
            // On return the body is detached, the anchor is destroyed and the player gets the Puke
            // effect.
            Assert.Contains("effects: Puke", t.Run("look"));
        }

        [Fact]
        public void HotbarSwapsTheSpiritsWeaponAndTeleportingEndsTheProjection()
        {
            using var t = Host();
            // Equipping the sledge and then the sword leaves "hotbar 1" pointing at the sledge.
            t.Run("equip SledgeIron"); t.Run("equip SwordIron");
            t.Run("eat VM_DeliriumSoup");
            t.Run("wait 1.2");
            t.Run("wait 900 1");
            t.Run("wait 12");
            Assert.True(DeliriumAstral.Active);
            t.Run("hotbar 1");
            Assert.Equal("SledgeIron", t.Player.GetCurrentWeapon().m_dropPrefab.name);
            // A teleport ends the projection within 0.2 s and detaches the body.
            t.Run("teleport 0 -20");
            t.Run("wait 0.2");
            Assert.False(DeliriumAstral.Active);
            Assert.False(t.Player.IsAttached());
            t.Run("wait 1");
            // A second later the body is at the teleport target, checked to three decimals.
            Assert.Equal(-20f, t.Player.transform.position.z, 3);
        }

        [Fact]
        public void SpiritStrikeCommitsTheEchoRingOnAHeldTarget()
        {
            using var t = Host();
            t.Run("eat VM_DeliriumSoup");
            t.Run("wait 1.2");
            t.Run("wait 900 1");
            t.Run("wait 12");
            t.Run("spawn Greydwarf 1.5");
            Character target = Creature("Greydwarf");
            var body = t.Player.GetComponent<ZSyncAnimation>();
            // The body's animation trigger count is saved so the test can show the body did not
            // swing.
            int triggers = body.m_triggers.Count;
            t.Run("attack");
            t.Run("wait 0.6");
            // The spirit's own swing lands with the unarmed weapon; the body does not swing.
            Assert.Equal(32f, target.GetHealth(), 3);
            Assert.Equal(triggers, body.m_triggers.Count);
            Assert.True(Held(target));
            Vector3 held = target.transform.position;
            t.Run("wait 2");
            Transform view = t.Host.World.Camera.transform;
            // While the target is held, the camera faces it within 30 degrees, and extra spirit
            // visuals exist for the ring.
            Assert.True(Vector3.Angle(view.forward, target.GetCenterPoint() - view.position) < 30f);
            Assert.True(Count("VM.Hel.Visual") > 1);
            t.Run("wait 10");
            // Seven ring strikes, each a quarter of the triggering hit, then the spirit's final attack.
            Assert.Equal(32f - 7 * 2f - 8f, target.GetHealth(), 3);
            // A held target does not move during the ring.
            Assert.Equal(held, target.transform.position);
            Assert.False(DeliriumAstral.Active);
            Assert.False(t.Player.IsAttached());
            Assert.False(Held(target));
            t.Run("wait 2");
            // Two seconds later the projection has not restarted.
            Assert.False(DeliriumAstral.Active);
        }

        [Fact]
        public void HitOutsideTheProjectionSendsLooseEchoes()
        {
            using var t = Host();
            t.Run("eat MushroomBzerker");
            t.Run("wait 1.2");
            t.Run("spawn Greydwarf 1.5");
            t.Run("attack");
            t.Run("wait 1.5");
            // The own hit of 8, then one echo at 60 % or two at 30 %.
            Assert.Equal(40f - 8f - 4.8f, Creature("Greydwarf").GetHealth(), 3);
        }

        [Fact]
        public void DodgeAvoidsEnemyHitsAndRecoloursTheBody()
        {
            using var t = Host();
            t.Run("eat MushroomBzerker");
            t.Run("wait 1.2");
            Assert.Contains("player drawn with: Player_skin", t.Run("look"));
            // A dodge swaps the body's material to the spectral shader.
            t.Run("dodge");
            Assert.Contains("player drawn with: Assets/DeliriumSpectral.shader", t.Run("look"));
            t.Run("wait 0.5");
            // Half a second after the dodge, a hit of 10 leaves health at 25; at 1.5 s the skin is
            // back and the same hit takes 25 to 15.
            Assert.Contains("health 25 -> 25,", t.Run("hit 10"));
            t.Run("wait 1");
            Assert.Contains("player drawn with: Player_skin", t.Run("look"));
            Assert.Contains("health 25 -> 15,", t.Run("hit 10"));
        }

        [Fact]
        public void WorldHallucinationsGrowAroundThePlayer()
        {
            using var t = Host();
            t.Run("eat MushroomBzerker");
            t.Run("wait 10");
            // A rune every 1.8 s; the mushrooms grow one a frame up to 26, in clusters, and the fog drifts.
            Assert.InRange(Engine.Objects.Count(g => g.name == "VM.Delirio.Rune"), 5, 7);
            // A scene unload that destroys the runes' root leaves the rest standing, and the runes start over.
            UnityEngine.Object.Destroy(Named("VM.Delirio.Runes")); t.Run("wait 2");
            // Two seconds after the root is destroyed, two runes exist again.
            Assert.Equal(2, Engine.Objects.Count(g => g.name == "VM.Delirio.Rune"));
            Transform root = Named("VM.Delirio.LocalVisuals").transform;
            Assert.Equal(26, root.Cast<Transform>().Count(c => c.name.StartsWith("VM.Hel.Mushroom") || c.name.StartsWith("VM.Hel.Pickable_")));
            Assert.Contains(root.Cast<Transform>(), c => c.GetComponent<ParticleSystem>());
            // Crouching brings one crow within 0.2 s.
            t.Run("crouch");
            t.Run("wait 0.2");
            Assert.Equal(1, Count("VM.Hel.Crow"));
            // Waits up to 60 rounds of "wait 10 2" and stops as soon as a Dverger mage appears.
            for (int i = 0; i < 60 && Count("VM.Hel.DvergerMage") == 0; i++) t.Run("wait 10 2");
            Assert.NotEqual(0, Count("VM.Hel.DvergerMage"));
            Assert.NotEqual(0, Count("VM.Hel.DvergerSuit"));
        }

        [Fact]
        public void EnemiesNearbyAreRedrawnAndRevealedWhileCrouching()
        {
            using var t = Host();
            t.Run("eat MushroomBzerker");
            t.Run("wait 1.2");
            t.Run("spawn Greydwarf 5");
            t.Run("wait 1");
            // Single finds exactly one buffer by name; with a greydwarf 5 m away it draws once,
            // and after crouching it draws twice.
            CommandBuffer buffer = t.Host.World.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Single(b => b.name == "VM.Delirio.Clairvoyance");
            Assert.Equal(1, buffer.drawCount);
            t.Run("crouch");
            t.Run("wait 1");
            Assert.Equal(2, buffer.drawCount);
        }

        [Fact]
        public void WorldSoundIsSlowedAndFilteredUntilTheTranceEnds()
        {
            using var t = Host();
            t.Run("eat MushroomBzerker");
            t.Run("wait 1.5");
            Assert.Contains("sound ambient_loop: pitch 0.62, low-pass 1500 Hz, echo 320 ms", t.Run("look"));
            // Turning the mod off resets the pitch at once; the appended newline lets the line
            // match even when it is last in the output.
            t.Run("set General.Enabled false");
            Assert.Contains("sound ambient_loop: pitch 1\n", t.Run("look") + "\n");
        }

        [Fact]
        public void RulesBucketTheSoupAndSizeTheEchoes()
        {
            // Sample rolls across [0, 1] map to the six trances in this order; NaN and values
            // above 1 throw.
            Assert.Equal(TranceType.Delirium, DeliriumRules.Choose(0));
            Assert.Equal(TranceType.Delirium, DeliriumRules.Choose(.7499));
            Assert.Equal(TranceType.Berserksgangr, DeliriumRules.Choose(.77));
            Assert.Equal(TranceType.VisionOfHel, DeliriumRules.Choose(.8));
            Assert.Equal(TranceType.EitrOverload, DeliriumRules.Choose(.89));
            Assert.Equal(TranceType.JotunnBlood, DeliriumRules.Choose(.9));
            Assert.Equal(TranceType.AshBody, DeliriumRules.Choose(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeliriumRules.Choose(double.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeliriumRules.Choose(1.01));
            // Echo sizes for one and two echoes match the 60 % and 30 % used above; three echoes
            // throws.
            Assert.Equal(.6f, DeliriumRules.EchoFraction(1));
            Assert.Equal(.3f, DeliriumRules.EchoFraction(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeliriumRules.EchoFraction(3));
            Assert.Equal(2.8f, DeliriumRules.EchoRadius(1.5f, 1f), 4);
            Assert.Equal(2f, DeliriumRules.EchoRadius(.5f, .4f));
            // A narrower aspect ratio pulls the sequence camera farther back.
            Assert.Equal(6.53f, DeliriumRules.SequenceCameraDistance(3, 2, 90, 1.77f), 2);
            Assert.True(DeliriumRules.SequenceCameraDistance(3, 2, 90, .5f) > DeliriumRules.SequenceCameraDistance(3, 2, 90, 1f));
            // Below some threshold the reveal is fully transparent: .3 gives 0, while .7 gives .5.
            Assert.Equal(.5f, DeliriumRules.RevealOpacity(.7f, 6f), 4);
            Assert.Equal(0f, DeliriumRules.RevealOpacity(.3f, 6f));
            // Worked number: (.28, true) gives 1 − e^−1 ≈ .632; a negative time with false gives
            // 0.
            Assert.Equal(1f - (float)Math.Exp(-1), DeliriumRules.FlightBlend(.28f, true), 4);
            Assert.Equal(0f, DeliriumRules.FlightBlend(-1f, false));
            Assert.True(DeliriumRules.IsTrainingWeapon("SwordWood") && !DeliriumRules.IsTrainingWeapon("SwordIron"));
            Assert.True(DeliriumRules.IsImpactEvent("Hit") && DeliriumRules.IsImpactEvent("OnAttackTrigger") && !DeliriumRules.IsImpactEvent("Chain"));
        }
    }
}
