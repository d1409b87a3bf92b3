/*
 * Tests that drive a TestHost with text commands such as "eat", "equip", "hit", "wait" and "set",
 * then check the host's log, the trance state saved on the player's ZDO, and item, recipe and
 * combat numbers. Each test builds its own host in a using declaration or block, so it is disposed
 * when the test ends, and some pass config lines to the constructor. Results are read both from
 * the static MushroomEffectManager.State and from the synced state string.
 */
using System.Linq;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Reads the trance state string saved on the player's ZDO; tests check only the number
        /// before the first '|', which changes with the trance and returns to "0|" once it ends.
        /// </summary>
        static string State(TestHost t) => t.Player.GetComponent<ZNetView>().GetZDO().GetString("VikingMushrooms.State.v1");

        [Fact]
        public void ItemsResolveWithOverridesAndWarnAboutUnresolvedAndAmbiguousOnes()
        {
            // Config lines in section-then-key form: the red mushroom maps to Carrot, the yellow
            // one to an item that does not exist, and Magecap to another mushroom's prefab.
            using var t = new TestHost("[Items]", "RedMushroomPrefab = Carrot", "YellowMushroomPrefab = NoSuchItem", "MagecapPrefab = MushroomJotunPuffs");
            // Split returns one more piece than there are matches, so subtracting 1 counts the
            // lines; exactly two must be logged for Carrot.
            Assert.Equal(2, t.Log.Split("Prefab verified: Carrot | $item_carrot -> Berserksgangr").Length - 1);
            Assert.Contains("Prefab YellowMushroom unresolved: 'NoSuchItem'", t.Log);
            Assert.Contains("Ambiguous mapping disabled: MushroomJotunPuffs", t.Log);
            t.Run("eat MushroomJotunPuffs");
            // State may still be null because no trance has started, so the null checks make "no
            // state" read as TranceType.None.
            Assert.Equal(TranceType.None, MushroomEffectManager.State?.ActiveTrance ?? TranceType.None);
            t.Run("eat Carrot");
            Assert.StartsWith("1|", State(t));
        }

        [Fact]
        public void DeliriumSoupIsRegisteredWithItsRecipeAndNetworkPrefab()
        {
            using var t = new TestHost();
            GameObject soup = ObjectDB.instance.GetItemPrefab("VM_DeliriumSoup");
            ItemDrop.ItemData.SharedData data = soup.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((70f, 70f, 70f, 2100f), (data.m_food, data.m_foodStamina, data.m_foodEitr, data.m_foodBurnTime));
            Assert.Equal("$item_sealsoup", ObjectDB.instance.GetItemPrefab("SealSoup").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Single throws unless exactly one recipe makes the soup; the Unity bool conversion of
            // m_item skips recipes with no item.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == soup);
            Assert.Equal(("piece_cauldron", 5), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            // Resource amounts are compared in recipe order.
            Assert.Equal(new[] { 3, 3, 3, 3, 3, 1, 1 }, recipe.m_resources.Select(r => r.m_amount));
            Assert.Same(soup, ZNetScene.instance.GetPrefab("VM_DeliriumSoup"));
        }

        [Fact]
        public void SecondaryAttackIsTheHeavySwingOfTheBerserkSpiritAndTheJotunnPush()
        {
            // A separate host for each case keeps the first trance and debt from leaking into the
            // second.
            using (var t = new TestHost())
            {
                // In debt, the Bjorn spirit's slam doubles the sword's 49 (raised by .5 * the debt ratio 6/40); a light swing adds half.
                t.Run("equip SwordIron"); t.Run("eat Mushroom"); t.Run("hit 30");
                Character bjorn = t.Host.World.Spawn("Bjorn", 1f);
                t.Run("attack secondary"); t.Host.Wait(1f);
                // Worked number: 49 × (1 + .5 × .15) × 2 = 105.35 damage, measured as what the
                // 600-health Bjorn lost.
                Assert.Equal(49f * (1f + .5f * 6f / 40f) * 2f, 600f - bjorn.GetHealth(), .01f);
            }
            using (var t = new TestHost())
            {
                // With momentum, a heavy swing pushes 1.8 times as hard and staggers with 1.5 times the bonus.
                t.Run("equip SwordIron"); t.Run("eat MushroomJotunPuffs");
                // Running forward for 2 s builds momentum; the attack comes after stopping.
                t.Run("move 0 1"); t.Run("run on"); t.Host.Wait(2f); t.Run("move 0 0"); t.Host.Wait(.2f);
                Character greydwarf = t.Host.World.Spawn("Greydwarf", 2.6f);
                // Momentum is a percentage, read before the swing that the formulas below use.
                float ratio = MushroomEffectManager.State.Momentum / 100f;
                t.Run("attack secondary"); t.Host.Wait(.4f);
                Assert.Equal(49f * (1f + 4f * ratio * 1.5f), greydwarf.m_lastStagger, .05f);
                // Knockback is scaled by 1/mass, so the expected push divides by the greydwarf's
                // mass.
                Assert.Equal(30f * (1.2f + 6f * ratio) * 1.8f * 2.5f / greydwarf.GetMass(), greydwarf.m_lastPush.magnitude, .05f);
            }
        }

        [Fact]
        public void EatingStartsRefreshesReplacesAndEndsWithTheFood()
        {
            using var t = new TestHost();
            t.Run("eat Mushroom");
            Assert.StartsWith("1|", State(t));
            Assert.Equal(1f, MushroomEffectManager.State.Potency);
            string first = State(t);
            t.Run("wait 460 5");
            t.Run("eat Mushroom");
            // Eating the same mushroom again resets the end time to more than 899 s away, and the
            // state string changes with it.
            Assert.True(MushroomEffectManager.State.EndsAt - Time.time > 899f);
            Assert.NotEqual(first, State(t));
            t.Run("eat MushroomYellow");
            Assert.StartsWith("2|", State(t));
            t.Run("set General.AllowTranceReplacement false");
            // With replacement off, Magecap leaves the running "2|" trance in place.
            t.Run("eat MushroomMagecap");
            Assert.StartsWith("2|", State(t));
            t.Run("wait 601 5");
            Assert.StartsWith("0|", State(t));
        }

        [Fact]
        public void CookedFoodStartsATranceAtThreeQuartersUntilTurnedOff()
        {
            using var t = new TestHost();
            t.Run("eat MagicallyStuffedShroom");
            Assert.Equal((TranceType.EitrOverload, .75f), (MushroomEffectManager.State.ActiveTrance, MushroomEffectManager.State.Potency));
            Assert.Contains("Eitr Overload (75%)", t.Host.Status());
            // An item setting changes the mushrooms behind the cooked foods: with Carrot as the red mushroom, the seal soup is Berserk.
            t.Run("set Items.RedMushroomPrefab Carrot");
            t.Run("eat SealSoup");
            Assert.Equal((TranceType.Berserksgangr, .75f), (MushroomEffectManager.State.ActiveTrance, MushroomEffectManager.State.Potency));
            // Turning cooked food off ends a trance started by cooked food within a second.
            t.Run("set CookedFood.Enabled false");
            t.Run("wait 1");
            Assert.StartsWith("0|", State(t));
        }
    }
}
