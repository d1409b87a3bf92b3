using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class BerserkTests
    {
        static PlayerTranceState State => MushroomEffectManager.State;
        static List<GameObject> Made(string name) => Engine.Objects.Where(g => g.name == name && g.activeInHierarchy).ToList();
        static Character Spawned(TestHost t, string creature) => Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == creature && c != t.Player);

        [Fact]
        public void DebtTakesTheHitHealingRepaysItAndItRaisesEveryBonus()
        {
            using var t = new TestHost();
            Assert.Equal("ate Mushroom", t.Run("eat Mushroom"));
            Assert.Equal(TranceType.Berserksgangr, State.ActiveTrance);
            Assert.Equal(40f, State.BloodDebtMax);
            // 25 health and a hit of 30: health stops at the floor of 1, the other 6 become debt.
            Assert.Contains("health 25 -> 1,", t.Run("hit 30"));
            Assert.Equal(6f, State.BloodDebt, 3);
            // In debt, health is frozen and the whole hit is owed; the stagger it deals shrinks with the debt (1 - .75 * 26/40).
            int staggers = t.Player.m_staggerCount;
            Assert.Contains("health 1 -> 1,", t.Run("hit 20"));
            Assert.Equal(26f, State.BloodDebt, 3);
            Assert.Equal(staggers, t.Player.m_staggerCount);
            Assert.Equal(20f * (1f - .75f * 26f / 40f), (float)AccessTools.Field(typeof(Character), "m_staggerDamage").GetValue(t.Player), 3);
            // Healing repays the debt first, at half efficiency: 10 hp repay 5 and none reaches health.
            t.Run("heal 10");
            Assert.Equal(21f, State.BloodDebt, 3);
            Assert.Equal(1f, t.Player.GetHealth());
            float ratio = 21f / 40f;

            // Once the hits' push has died away, moving for a second covers the walk speed raised by .1 * ratio.
            t.Host.Wait(1.5f);
            Vector3 from = t.Player.transform.position;
            t.Run("move 0 1"); t.Host.Wait(1f); t.Run("move 0 0");
            Vector3 moved = t.Player.transform.position - from; moved.y = 0f;
            Assert.Equal(1.96f * (1f + .1f * ratio), moved.magnitude, .01f);

            // The first swing calls the Bjorn spirit (its bonus is the visions' test); the second, inside its
            // cooldown, deals the sword's 49 raised by .5 * ratio, and the swing runs .3 * ratio faster.
            // (Each swing pushes its target away, so the second one strikes a fresh Bjorn.)
            t.Run("equip SwordIron"); t.Run("spawn Bjorn 1");
            t.Run("attack"); t.Host.Wait(1f);
            t.Run("spawn Bjorn 1");
            Character bjorn = Spawned(t, "Bjorn");
            t.Run("attack"); t.Host.Wait(1f);
            Assert.Equal(49f * (1f + .5f * ratio), 600f - bjorn.GetHealth(), .01f);
            Assert.Equal(1f + .3f * ratio, t.Player.GetComponentInChildren<CharacterAnimEvent>().m_speed, 3);
        }

        [Fact]
        public void BlockedChestRefusesTheMealOrEndsTheTranceIntoALastBreathThatKills()
        {
            using (var t = new TestHost())
            {
                t.Run("equip ArmorIronChest");
                Assert.Equal("ate Mushroom", t.Run("eat Mushroom"));
                Assert.True(State == null || State.ActiveTrance == TranceType.None);
            }
            using (var t = new TestHost())
            {
                t.Run("eat Mushroom"); t.Run("hit 30");
                t.Run("equip ArmorIronChest");
                Assert.Equal(TranceType.None, State.ActiveTrance);
                Assert.Equal(5f, State.LastBreathRemaining, 1);
                Assert.Contains("hud VikingMushrooms.BloodDebt: -6 | Último Aliento 5.0s", t.Host.Status());
                t.Host.Wait(4.5f);
                Assert.False(t.Player.IsDead());
                t.Host.Wait(.6f);
                Assert.True(t.Player.IsDead());
            }
            // Debt reaching its maximum kills at once.
            using (var t = new TestHost())
            {
                t.Run("eat Mushroom"); t.Run("hit 30");
                Assert.Contains("health 1 -> 0,", t.Run("hit 34"));
                Assert.True(t.Player.IsDead());
            }
        }

        [Fact]
        public void DebtBarShowsTheDebtAboveHealthAndClearOfTheEitrBar()
        {
            using var t = new TestHost();
            t.Run("eat SealSoup"); t.Run("eat Mushroom"); t.Run("hit 30");
            Hud hud = Hud.instance;
            Assert.True(hud.m_eitrBarRoot.gameObject.activeInHierarchy);
            Assert.Contains("hud VikingMushrooms.BloodDebt: -6 | Deuda de Sangre", t.Host.Status());
            t.Run("set General.Language en");
            Assert.Contains("hud VikingMushrooms.BloodDebt: -6 | Blood Debt", t.Host.Status());
            RectTransform debt = Made("VikingMushrooms.BloodDebt").Single().GetComponent<RectTransform>();
            // The red fill is the health bar's full width times the debt over its maximum (the soup's health raised it to 80).
            RectTransform fill = debt.GetComponentsInChildren<RectTransform>().First(r => r.name == "VM_bar" && r.parent.name == "VM_FastBar");
            Assert.Equal(80f, State.BloodDebtMax);
            Assert.Equal(200f * 6f / 80f, fill.sizeDelta.x, 2);
            Bounds Box(RectTransform r) => RectTransformUtility.CalculateRelativeRectTransformBounds(debt.parent, r);
            Bounds bar = Box(debt), health = Box(hud.m_healthBarRoot), eitr = Box(hud.m_eitrBarRoot);
            Assert.True(bar.min.y >= health.max.y, $"debt bar {bar} under health {health}");
            Assert.True(bar.min.y >= eitr.max.y + 10f - .01f, $"debt bar {bar} overlaps eitr {eitr}");
            // Bare hands bleed too: one blood effect on each hand bone.
            Assert.Equal(2, Made("VM.Berserk.BloodWeapon").Count(w => w.transform.parent.name.EndsWith("Hand")));
        }

        [Fact]
        public void VisionsAurasEyesRunesBoarsMistBloodWeaponsAndTheBjornSpirit()
        {
            using var t = new TestHost();
            t.Run("equip SwordIron"); t.Run("eat Mushroom"); t.Run("spawn Boar 4"); t.Run("hit 30");
            t.Host.Wait(1f);
            // A crimson aura on each character near, drawn into the camera, and glowing eyes in the boar's sockets.
            Assert.Equal(3, Made("VM.Local.CrimsonAura").Count);
            Assert.Contains(Camera.main.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha), b => b.name == "VikingMushrooms.NativeRendererAura" && b.drawCount > 0);
            Assert.Equal(2, Made("VM.AnatomicalEye").Count);
            Assert.NotEmpty(Made("VM.Local.WarRune"));
            Assert.Single(Made("VM.Berserk.BloodMist"));
            // The blood weapon on the sword in hand: the blood sword's two particle systems, fitted to its blade, and four
            // strands, of which the pair for a second hand's region stays off on a rigid one-handed sword.
            GameObject weapon = Made("VM.Berserk.BloodWeapon").Single();
            Assert.Equal("SwordIron", weapon.transform.parent.parent.name);
            Assert.Equal(new[] { "Swirls", "blood drip" }, weapon.GetComponentsInChildren<ParticleSystem>().Select(p => Utils.GetPrefabName(p.name)).ToArray());
            Assert.All(weapon.GetComponentsInChildren<ParticleSystem>(), p => Assert.True(p.isPlaying));
            Assert.Contains("Weapon emission ready: SwordIron / default", t.Log);
            LineRenderer[] strands = weapon.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(4, strands.Length);
            Assert.Equal(2, strands.Count(l => l.enabled && l.positionCount == 56 && l.bounds.size.y > .5f));

            // The Bjorn spirit comes with a swing while the debt exceeds health, and its light bonus (.5) lands on the hit.
            t.Run("spawn Bjorn 1");
            Character bjorn = Spawned(t, "Bjorn");
            t.Run("attack");
            Assert.Single(Made("VM.Hel.Bjorn"));
            t.Host.Wait(1f);
            Assert.Equal(49f * (1f + .5f * 6f / 40f) * 1.5f, 600f - bjorn.GetHealth(), .01f);
            t.Host.Wait(1f);
            Assert.Empty(Made("VM.Hel.Bjorn"));

            // Spectral boars come once the trance's strength passes .18, some 45 s into a 15-minute meal.
            bool boar = false;
            for (int frame = 0; frame < 30 * 45 && !boar; frame++) { t.Host.Step(); boar = frame % 10 == 0 && Made("VM.Local.SpectralBoar").Count > 0; }
            Assert.True(boar);
        }

        [Fact]
        public void WeaponFxEditorOpensFromTheLabAndItsEditsReachTheStrands()
        {
            using var t = new TestHost("[General]", "EnableFxLab = true");
            t.Run("equip SwordIron"); t.Run("eat Mushroom"); t.Host.Wait(.5f);
            t.Run("key F8");
            Assert.Equal("clicked Editor de efectos de arma", t.Run("click Editor de efectos de arma"));
            t.Host.Step();
            Assert.Contains("Window: Viking mushrooms — Weapon FX", t.Run("gui"));
            LineRenderer[] Strands() => Made("VM.Berserk.BloodWeapon").Single().GetComponentsInChildren<LineRenderer>().Where(l => l.enabled).ToArray();
            Assert.All(Strands(), l => Assert.Equal(.014f * WeaponFxDefaults.SpiralWidth, l.widthMultiplier, 4));
            Assert.Equal("slid", t.Run("slide SwordIron · Berserk · ancho 3"));
            t.Host.Step();
            Assert.All(Strands(), l => Assert.Equal(.014f * 3f, l.widthMultiplier, 4));
            t.Run("click Clonar SwordIron/default / Remolino 1");
            t.Host.Step();
            Assert.Equal(3, Strands().Length);
            // Resetting restores the shipped profile (the editor's profiles outlive one host) and the editor closes.
            // and the cloned strand is gone from the sword and the editor.
            Assert.Equal("clicked Restablecer Berserk", t.Run("click Restablecer Berserk"));
            t.Host.Step();
            Assert.All(Strands(), l => Assert.Equal(.014f * WeaponFxDefaults.SpiralWidth, l.widthMultiplier, 4));
            Assert.Equal(2, Strands().Length);
            Assert.DoesNotContain("Remolino 1 #", t.Run("gui"));

            // Bare hands: the fists' emitters are parts of the unarmed weapon's profile, which the editor edits; an emitter offers no clone.
            t.Player.UnequipItem(t.Player.GetCurrentWeapon()); t.Host.Wait(.5f);
            string gui = t.Run("gui");
            Assert.Contains("PlayerUnarmed · Berserk", gui);
            Assert.DoesNotContain("Clonar", gui);
            ParticleSystem[] swirls = Made("VM.Berserk.BloodWeapon").SelectMany(w => w.GetComponentsInChildren<ParticleSystem>()).Where(p => Utils.GetPrefabName(p.name) == "Swirls").ToArray();
            Assert.Equal(2, swirls.Length);
            Assert.Equal("clicked VM.Berserk.BloodWeapon/Swirls", t.Run("click VM.Berserk.BloodWeapon/Swirls"));
            t.Host.Step();
            Assert.All(swirls, p => Assert.False(p.emission.enabled));
            t.Run("click Restablecer Berserk");
            t.Run("click Cerrar editor de efectos de arma");
        }

        [Fact]
        public void WeaponFxCodecDefaultsMergeAndTransport()
        {
            // Codec: a round trip keeps every field; missing lists come back empty; a cloned part is detached.
            var part = new WeaponFxPart { id = "a/b / Remolino 1", template = "x", deleted = true, width = 2f, opacity = .5f, independentSpiralOpacity = true };
            var file = new WeaponFxFile { profiles = { new WeaponFxProfile { weapon = "SwordIron", effect = "Berserk", width = 3f, gripCut = .4f, parts = { part } } } };
            WeaponFxProfile back = WeaponFxCodec.Decode(WeaponFxCodec.Encode(file)).profiles.Single();
            Assert.Equal(("SwordIron", "Berserk", 3f, .4f), (back.weapon, back.effect, back.width, back.gripCut));
            WeaponFxPart p = back.parts.Single();
            Assert.Equal((part.id, part.template, true, 2f, .5f, true), (p.id, p.template, p.deleted, p.width, p.opacity, p.independentSpiralOpacity));
            Assert.Empty(WeaponFxCodec.Decode("{}").profiles);
            Assert.Empty(WeaponFxCodec.Decode("{\"profiles\":[{\"weapon\":\"X\",\"parts\":null}]}").profiles.Single().parts);
            WeaponFxPart clone = WeaponFxCodec.ClonePart(part); clone.width = 9f;
            Assert.Equal(2f, part.width);

            // CreateProfile: the catalogue's own entry, a bow from BowHuntsman without its parts, else a blank that keeps the automatic grip cut.
            WeaponFxProfile hunts = WeaponFxDefaults.CreateProfile("BowHuntsman", "Berserk", true);
            Assert.Equal((2.016602f, -1f), (hunts.width, hunts.gripCut));
            WeaponFxProfile bow = WeaponFxDefaults.CreateProfile("BowFineWood", "Berserk", true);
            Assert.Equal(("BowFineWood", 2.016602f), (bow.weapon, bow.width));
            Assert.Empty(bow.parts);
            WeaponFxProfile sword = WeaponFxDefaults.CreateProfile("SwordIron", "Berserk", false), hel = WeaponFxDefaults.CreateProfile("SwordIron", "Hel", false);
            Assert.Equal((WeaponFxDefaults.SpiralWidth, 1f), (sword.width, hel.width));
            Assert.True(sword.gripCut < 0f && hel.gripCut < 0f);
            hunts.width = 7f;
            Assert.Equal(2.016602f, WeaponFxDefaults.CreateProfile("BowHuntsman", "Berserk", true).width);

            // CreatePart: Berserk spiral strands get width 1 and the spiral opacity on their own; other parts stay plain.
            WeaponFxPart strand = WeaponFxDefaults.CreatePart(sword, "SwordIron/default / Remolino 3", false);
            Assert.Equal((1f, WeaponFxDefaults.SpiralOpacity, true), (strand.width, strand.opacity, strand.independentSpiralOpacity));
            WeaponFxPart emitter = WeaponFxDefaults.CreatePart(bow, "BowFineWood/default/VM.Berserk.BloodWeapon/Swirls", true);
            Assert.Equal(("BowFineWood/default/VM.Berserk.BloodWeapon/Swirls", 1f, 1f, false), (emitter.id, emitter.width, emitter.opacity, emitter.independentSpiralOpacity));
            Assert.Equal(1f, WeaponFxDefaults.CreatePart(hel, "SwordIron/default / Remolino 1", false).opacity);

            // Merge: a local profile replaces the same weapon and effect, a new one is appended, the later duplicate wins.
            WeaponFxFile merged = WeaponFxDefaults.Fresh();
            int shipped = merged.profiles.Count;
            var local = new WeaponFxFile { profiles = { new WeaponFxProfile { weapon = "BowHuntsman", effect = "Berserk", width = 1.5f }, new WeaponFxProfile { weapon = "SwordIron", effect = "Hel", width = 2f }, new WeaponFxProfile { weapon = "SwordIron", effect = "Hel", width = 3f } } };
            Assert.Same(merged, WeaponFxDefaults.Merge(merged, local));
            Assert.Equal(shipped + 1, merged.profiles.Count);
            Assert.Equal(1.5f, merged.profiles.Single(x => x.weapon == "BowHuntsman").width);
            Assert.Equal(3f, merged.profiles.Single(x => x.weapon == "SwordIron").width);
            Assert.Equal(2.016602f, WeaponFxDefaults.Fresh().profiles.Single(x => x.weapon == "BowHuntsman").width);

            // Transport: a zero frame starts from up; a frame keeps its direction less its part along the axis; an axis along up takes any perpendicular.
            Vector3 axis = new Vector3(1f, 0f, 0f);
            Assert.Equal(Vector3.up, WeaponFxOrientation.Transport(Vector3.zero, axis, Vector3.up));
            Assert.Equal(Vector3.forward, WeaponFxOrientation.Transport(new Vector3(3f, 0f, 2f), axis, Vector3.up));
            Vector3 any = WeaponFxOrientation.Transport(Vector3.zero, Vector3.up, Vector3.up);
            Assert.Equal(1f, any.magnitude, 4);
            Assert.Equal(0f, Vector3.Dot(any, Vector3.up), 4);
        }
    }
}
