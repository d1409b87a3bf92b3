/*
 * Drives the yellow-mushroom Vision of Hel through TestHost console commands and checks the scene
 * objects, camera command-buffer draws, particle systems, lights and log lines it creates. Each
 * test builds its own TestHost in a using block, so the host is disposed when the test ends.
 * Commands run in order, and "wait" advances game time so that timed effects get the chance to
 * appear. The helpers at the top query Engine.Objects by name, find the nearest non-player
 * character, read the strings recorded in the camera's revelation buffer, and format floats for
 * locale-free comparison. TranceMath's spirit-bonus rule is also called directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    /// <summary>Vision of Hel, each part reached by eating the yellow mushroom (or from the F8 lab).</summary>
    public class HelTests
    {
        /// <summary>
        /// Matches the exact name and keeps only objects active in the hierarchy, so disabled
        /// leftovers are not counted; the list may be empty.
        /// </summary>
        static List<GameObject> Live(string name) => Engine.Objects.Where(g => g.name == name && g.activeInHierarchy).ToList();
        /// <summary>
        /// The nearest non-player character to the given point; the c check drops destroyed Unity
        /// objects, and First throws when none remain, so callers spawn a creature first.
        /// </summary>
        static Character Creature(Vector3 near) => Character.GetAllCharacters().Where(c => c && !c.IsPlayer()).OrderBy(c => Vector3.Distance(c.transform.position, near)).First();
        /// <summary>
        /// Single throws unless exactly one buffer named VM.Hel.Revelation is attached at
        /// AfterForwardAlpha, so any call also asserts it is not duplicated; each recorded string
        /// describes one command, such as "DrawRenderer body ..." or "DrawMesh VM.Hel.Quad ...".
        /// </summary>
        static string[] Revelation() => Camera.main.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == "VM.Hel.Revelation").recorded.ToArray();
        /// <summary>
        /// Rounds to at most three decimals with the invariant culture, so 6f gives "6" and 32.25f
        /// gives "32.25" in any locale; comparing these strings ignores float noise below a
        /// thousandth.
        /// </summary>
        static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        [Fact]
        public void WeaponHitsAddSpiritDamage()
        {
            using var t = new TestHost();
            t.Run("equip SwordWood");
            t.Run("eat MushroomYellow");
            // The greydwarf is spawned 1.5 m from the player so the attack can reach it, and the
            // 1.5 s wait lets the swing land before health is read.
            t.Run("spawn Greydwarf 1.5");
            Character target = Creature(t.Player.transform.position);
            t.Run("attack"); t.Run("wait 1.5");
            // 8 slash plus a tenth of it as spirit, at potency 1.
            Assert.Equal(40f - 8f - .8f, target.GetHealth(), 3);
            // Non-finite and negative damage give no bonus at all; 50 gives 5, a tenth, to four
            // decimals.
            Assert.Equal(0f, TranceMath.HelSpiritBonus(float.NaN)); Assert.Equal(0f, TranceMath.HelSpiritBonus(float.PositiveInfinity));
            Assert.Equal(0f, TranceMath.HelSpiritBonus(-30f)); Assert.Equal(5f, TranceMath.HelSpiritBonus(50f), 4);
        }

        [Fact]
        public void EnemiesGetOutlinesAndHiddenOnesAWatcherEye()
        {
            using var t = new TestHost();
            t.Run("spawn Greydwarf 10"); t.Run("spawn Greydwarf -10");
            t.Run("eat MushroomYellow"); t.Run("wait 1");
            string[] drawn = Revelation();
            // One body outline per spawned greydwarf is recorded in the revelation buffer.
            Assert.Equal(2, drawn.Count(d => d.StartsWith("DrawRenderer body ")));
            // The eye shows only for the enemy out of view, behind the player.
            Assert.Contains("-10.00)", Assert.Single(drawn, d => d.StartsWith("DrawMesh VM.Hel.Quad")));
            // Both greydwarfs carry a live watcher eye object, although only one eye quad is
            // drawn.
            Assert.Equal(2, Live("VM.Hel.WatcherEye").Count);
            // Without loaded-enemy auras, an enemy beyond Range x potency (22 m) is not marked.
            t.Run("set HelVision.LoadedEnemyAuras false"); t.Run("spawn Greydwarf 30"); t.Run("wait 2.2");
            // The greydwarf at 30 m, past 22 m, adds no eye; the 2.2 s wait gives the marking time
            // to update.
            Assert.Equal(2, Live("VM.Hel.WatcherEye").Count);
            t.Run("spawn Greydwarf 20"); t.Run("wait 2.2");
            // At 20 m, inside 22 m, a third eye appears.
            Assert.Equal(3, Live("VM.Hel.WatcherEye").Count);
        }

        [Fact]
        public void GhostAndCrowPhantomsRaisePressure()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow"); t.Run("wait 0.5");
            // Half a second after eating, the presentation pressure is already above zero.
            Assert.True(HelPresentation.Pressure > 0f);
            GameObject ghost = Assert.Single(Live("VM.Hel.Ghost")), crow = Assert.Single(Live("VM.Hel.Crow"));
            // The ghost stands 20 to 34 m along z; each raycast starts 50 m above a phantom and
            // looks down only at the terrain layer for the ground beneath it.
            Assert.InRange(ghost.transform.position.z, 20f, 34f);
            Assert.True(Physics.Raycast(ghost.transform.position + Vector3.up * 50f, Vector3.down, out RaycastHit ground, 100f, LayerMask.GetMask("terrain")));
            // The ghost sits 0.1 m above the terrain hit point, to three decimals.
            Assert.Equal(ground.point.y + .1f, ghost.transform.position.y, 3);
            // Exactly three of the ghost's particle systems are playing.
            Assert.Equal(3, ghost.GetComponentsInChildren<ParticleSystem>().Count(p => p.isPlaying));
            Assert.True(Physics.Raycast(crow.transform.position + Vector3.up * 50f, Vector3.down, out RaycastHit below, 100f, LayerMask.GetMask("terrain")));
            // The crow flies 5 to 8 m above the terrain.
            Assert.InRange(crow.transform.position.y - below.point.y, 5f, 8f);
            Vector3 before = crow.transform.position; t.Run("wait 0.5");
            // In half a second the crow covers about 3 m, to one decimal, so it moves at roughly 6
            // m/s.
            Assert.Equal(3f, Vector3.Distance(before, crow.transform.position), 1);
            Assert.Contains("Native visual: Ghost; clip=Idle", t.Log); Assert.Contains("Native visual: Crow; clip=flying", t.Log);
        }

        [Fact]
        public void RunesAreInscribedOnTheTreeAndTheRock()
        {
            using var t = new TestHost();
            // Two and a half seconds give the inscriptions time to appear.
            t.Run("eat MushroomYellow"); t.Run("wait 2.5");
            List<GameObject> runes = Live("VM.Hel.Inscription");
            // Each sits just off the face turned to the player: the trunk's at x 6.6, the rock's at x -5.5.
            GameObject tree = Assert.Single(runes, r => Mathf.Abs(r.transform.position.x - 6.555f) < .01f);
            GameObject rock = Assert.Single(runes, r => Mathf.Abs(r.transform.position.x + 5.455f) < .01f);
            // Textures are matched by prefix, so any suffixed variant of each column passes.
            Assert.StartsWith("VM_Hel_TreeRuneColumn_", tree.GetComponent<Renderer>().sharedMaterial.GetTexture("_VMHTexture").name);
            Assert.StartsWith("VM_Hel_RockRuneColumn_", rock.GetComponent<Renderer>().sharedMaterial.GetTexture("_VMHTexture").name);
            // The rock's rune is three times as tall as it is wide.
            Assert.Equal(3f, rock.transform.localScale.y / rock.transform.localScale.x, 3);
        }

        [Fact]
        public void DistantChainsRiseAheadAfterSixSeconds()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow"); t.Run("wait 5.5");
            // At 5.5 s no chain exists yet; the further second crosses the six-second mark.
            Assert.Empty(Live("VM.Hel.DistantChain"));
            t.Run("wait 1");
            GameObject chain = Assert.Single(Live("VM.Hel.DistantChain"));
            // Only direct children named Iron are counted; there are 52 of them.
            Assert.Equal(52, chain.transform.Cast<Transform>().Count(c => c.name == "Iron"));
            // The chain is placed 48 m ahead along z and 30 m up.
            Assert.Equal(48f, chain.transform.position.z, 1); Assert.Equal(30f, chain.transform.position.y, 2);
            Assert.Contains("Hel distant chains: 2 vertical columns", t.Log);
        }

        [Fact]
        public void GroundFogFollowsSixMetresAhead()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow"); t.Run("wait 0.5");
            // Of all the native particle objects, the fog is the one whose parent is the local
            // presentation root itself.
            ParticleSystem fog = Assert.Single(Live("VM.Hel.NativeParticles"), g => g.transform.parent.name == "VM.Hel.LocalPresentation").GetComponent<ParticleSystem>();
            // Its emission shape is 18 m wide.
            Assert.True(fog.isPlaying); Assert.Equal(18f, fog.shape.scale.x);
            // It sits 6 m ahead and 32.25 m up, compared after N's rounding.
            Assert.Equal(N(6f), N(fog.transform.position.z)); Assert.Equal(N(32.25f), N(fog.transform.position.y));
            // A start colour with alpha above zero means the fog is not fully transparent.
            Assert.True(fog.main.startColor.color.a > 0f);
        }

        [Fact]
        public void HeldWeaponGetsAuraAndMist()
        {
            using var t = new TestHost();
            t.Run("equip SwordIron"); t.Run("eat MushroomYellow"); t.Run("wait 1");
            // The iron sword's renderer, named default, is outlined in the revelation buffer.
            Assert.Contains(Revelation(), d => d.StartsWith("DrawRenderer default "));
            Renderer blade = t.Player.GetComponent<VisEquipment>().m_rightHand.Find("SwordIron/default").GetComponent<Renderer>();
            // The weapon mist is told apart from the other native particles by its maxParticles of
            // 12.
            ParticleSystem mist = Live("VM.Hel.NativeParticles").Select(g => g.GetComponent<ParticleSystem>()).Single(p => p.main.maxParticles == 12);
            // The mist is placed exactly at the centre of the blade's bounds.
            Assert.True(mist.isPlaying); Assert.Equal(blade.bounds.center, mist.transform.position);
        }

        [Fact]
        public void AttackingLeavesWeaponAfterimages()
        {
            // The section and key lines set the phantom rate to zero before the host starts.
            using var t = new TestHost("[HelVision]", "PhantomRatePerMinute = 0");
            t.Run("equip SwordIron"); t.Run("eat MushroomYellow"); t.Run("wait 0.5");
            // No afterimage exists before the swing.
            Assert.Empty(Live("VM.Hel.FrozenPose"));
            t.Run("attack"); t.Run("wait 0.5");
            Mesh blade = t.Player.GetComponent<VisEquipment>().m_rightHand.Find("SwordIron/default").GetComponent<MeshFilter>().sharedMesh;
            // An afterimage's Rigid child shares the blade's mesh by reference, so it is a copy of
            // the held sword.
            Assert.Contains(Live("VM.Hel.FrozenPose"), e => e.transform.Find("Rigid").GetComponent<MeshFilter>().sharedMesh == blade);
        }

        [Fact]
        public void InnerSkeletonRidesThePlayersBones()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow"); t.Run("wait 0.2");
            GameObject inner = Assert.Single(Live("VM.Hel.InnerSkeleton"));
            // The inner skeleton is parented directly to the player's transform.
            Assert.Equal(t.Player.transform, inner.transform.parent);
            var skin = inner.GetComponent<SkinnedMeshRenderer>();
            SkinnedMeshRenderer body = t.Player.transform.Find("Visual/body").GetComponent<SkinnedMeshRenderer>();
            // The bone list matches the body's, in order, except that Head and Jaw are replaced by
            // the fitted VM.Hel.SkullFit and VM.Hel.JawFit bones.
            Assert.Equal(body.bones.Select(b => b.name == "Head" ? "VM.Hel.SkullFit" : b.name == "Jaw" ? "VM.Hel.JawFit" : b.name), skin.bones.Select(b => b.name));
            // Every other bone is one of the player's own transforms, so the skeleton moves with
            // the player's rig.
            Assert.All(skin.bones.Where(b => !b.name.StartsWith("VM.")), b => Assert.Contains(b, body.bones));
            // The jaw's box (12 triangles) is left out.
            Assert.Equal(body.sharedMesh.triangles.Length - 36, skin.sharedMesh.triangles.Length);
            // The log reports 19 native bones.
            Assert.Contains("Hel inner skeleton: 19 native bones following Player", t.Log);
        }

        [Fact]
        public void PresentationOutlivesASceneUnloadAndFollowsANewPlayer()
        {
            using var t = new TestHost("[General]", "EnableFxLab = true");
            // F8 opens the lab, VisionOfHel selects the trance, and Vista previa starts its
            // preview without eating anything.
            t.Run("key F8"); t.Run("click VisionOfHel"); t.Run("click Vista previa"); t.Run("wait 1");
            // A scene unload destroys the presentation's root: it is built again, whole.
            Object.Destroy(GameObject.Find("VM.Hel.LocalPresentation")); t.Run("wait 1");
            // After the rebuild there is exactly one live root.
            Assert.Single(Live("VM.Hel.LocalPresentation"));
            // The old player goes, and a new one is the local player from the next frame: the inner skeleton moves to it.
            Object.Destroy(t.Player.gameObject); t.Host.Step();
            Player fresh = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            // Setting m_localPlayer makes the new instance the local player; the 0.2 s wait lets
            // the presentation pick it up.
            Player.m_localPlayer = fresh; t.Run("wait 0.2");
            Assert.Equal(fresh.transform, Assert.Single(Live("VM.Hel.InnerSkeleton")).transform.parent);
            // Unloaded with the player, the root is already gone when the clean-up runs; nothing is left.
            Object.Destroy(GameObject.Find("VM.Hel.LocalPresentation")); Object.Destroy(fresh.gameObject); t.Run("wait 0.2");
            // No object whose name starts with VM.Hel. remains, active or not.
            Assert.DoesNotContain(Engine.Objects, g => g.name.StartsWith("VM.Hel."));
            // The stop message is not written on this path.
            Assert.DoesNotContain("Hel presentation stopped", t.Log);
        }

        [Fact]
        public void GroundFireAppearsFarAwayAndFadesAsThePlayerNears()
        {
            using var t = new TestHost();
            t.Run("eat MushroomYellow"); t.Run("wait 1.5");
            // After 1.5 s one ground-fire patch is live.
            GameObject patch = Assert.Single(Live("VM.Hel.FaderGroundFire"));
            // Horizontal distance from the player to the nearest child of the patch; projecting
            // onto the up plane drops the height difference.
            float Nearest() => patch.transform.Cast<Transform>().Min(c => Vector3.ProjectOnPlane(t.Player.transform.position - c.position, Vector3.up).magnitude);
            // The patch first appears 37.9 to 44 m away.
            Assert.InRange(Nearest(), 37.9f, 44f);
            GameObject fire = patch.transform.GetChild(0).gameObject;
            Assert.Equal("VM.Hel.NativeWallOfFire", fire.name);
            // The copied wall of fire carries neither an Aoe nor a ZNetView component.
            Assert.Null(fire.GetComponent<Aoe>()); Assert.Null(fire.GetComponent<ZNetView>());
            Assert.True(fire.transform.Find("Burning").GetComponent<ParticleSystem>().isPlaying);
            Light light = fire.GetComponentInChildren<Light>();
            // The light is green, and its intensity lies within 8% either side of 1.6.
            Assert.Equal(new Color(.5f, 1f, .24f), light.color); Assert.InRange(light.intensity, 1.6f * .92f, 1.6f * 1.08f);
            // Run toward it: inside 26 m it dims, at 22 m it is gone.
            t.Run("run on");
            // Steers toward the patch until it is within 24 m; the patch checks come first, so a
            // destroyed or disabled patch ends the loop before its children are read.
            while (patch && patch.activeSelf && Nearest() > 24f)
            {
                // The flat direction to the patch is rotated by the inverse of the camera's yaw,
                // so the move command, treated here as relative to the camera's heading, points at
                // the patch.
                Vector3 to = Quaternion.Inverse(Quaternion.Euler(0f, Camera.main.transform.eulerAngles.y, 0f)) * Vector3.ProjectOnPlane(patch.transform.position - t.Player.transform.position, Vector3.up).normalized;
                t.Run("move " + N(to.x) + " " + N(to.z)); t.Run("wait 0.1");
            }
            // At 24 m, between 26 and 22, the patch is still active, but its light is below 30% of
            // 1.6.
            Assert.True(patch.activeSelf); Assert.True(light.intensity < 1.6f * .3f);
            t.Run("wait 1");
            // A further second of running brings the player inside 22 m; the patch is destroyed,
            // so its Unity bool is false.
            Assert.False(patch);
        }

        [Fact]
        public void LabButtonLightsAFaderFire()
        {
            // The config lines enable the lab and turn phantom silhouettes off before the host
            // starts.
            using var t = new TestHost("[General]", "EnableFxLab = true", "[Visual]", "EnablePhantomSilhouettes = false");
            t.Run("key F8"); t.Run("click VisionOfHel");
            // Opening the Hel lab page alone lights no fire.
            Assert.Empty(Live("VM.Hel.FaderGroundFire"));
            // The lab button labelled Probar fuego ilusorio de Fader creates the patch within a
            // tenth of a second.
            t.Run("click Probar fuego ilusorio de Fader"); t.Run("wait 0.1");
            Assert.Single(Live("VM.Hel.FaderGroundFire"));
        }

        [Fact]
        public void HeldWeaponsBurnWithFrostFire()
        {
            using var t = new TestHost();
            t.Run("equip SwordIron"); t.Run("eat MushroomYellow"); t.Run("wait 0.5");
            Transform hand = t.Player.GetComponent<VisEquipment>().m_rightHand;
            GameObject surface = Assert.Single(Live("VM.Hel.FrostFireSurface"));
            // The frost-fire surface is parented to the blade's default renderer transform.
            Assert.Equal(hand.Find("SwordIron/default"), surface.transform.parent);
            ParticleSystem flames = surface.GetComponentInChildren<ParticleSystem>();
            Assert.Equal("flames(Clone)", flames.name); Assert.True(flames.isPlaying);
            // The cloned flames play at a constant 150 particles per second.
            Assert.Equal(150f, flames.emission.rateOverTime.constant);
            Assert.NotNull(surface.GetComponent<WeaponFxAdjustment>()); Assert.NotNull(surface.GetComponent<WeaponEmissionGeometry>());
            // A new weapon in hand gets new flames.
            t.Run("equip SledgeIron"); t.Run("wait 0.5");
            // After switching to the sledge, exactly one surface is live, and it sits under the
            // sledge, so the sword's surface was not left behind.
            Assert.Equal(hand.Find("SledgeIron/default"), Assert.Single(Live("VM.Hel.FrostFireSurface")).transform.parent);
        }
    }
}
