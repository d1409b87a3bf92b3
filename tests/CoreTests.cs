using System.Linq;
using UnityEngine;
using VikingMushrooms.Model;
using VikingMushrooms.Systems;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class CoreTests
    {
        static string State(TestHost t) => t.Player.GetComponent<ZNetView>().GetZDO().GetString("VikingMushrooms.State.v1");

        [Fact]
        public void ItemsResolveWithOverridesAndWarnAboutUnresolvedAndAmbiguousOnes()
        {
            using var t = new TestHost("[Items]", "RedMushroomPrefab = Carrot", "YellowMushroomPrefab = NoSuchItem", "MagecapPrefab = MushroomJotunPuffs");
            Assert.Equal(2, t.Log.Split("Prefab verified: Carrot | $item_carrot -> Berserksgangr").Length - 1);
            Assert.Contains("Prefab YellowMushroom unresolved: 'NoSuchItem'", t.Log);
            Assert.Contains("Ambiguous mapping disabled: MushroomJotunPuffs", t.Log);
            t.Run("eat MushroomJotunPuffs");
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
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == soup);
            Assert.Equal(("piece_cauldron", 5), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            Assert.Equal(new[] { 3, 3, 3, 3, 3, 1, 1 }, recipe.m_resources.Select(r => r.m_amount));
            Assert.Same(soup, ZNetScene.instance.GetPrefab("VM_DeliriumSoup"));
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
            Assert.True(MushroomEffectManager.State.EndsAt - Time.time > 899f);
            Assert.NotEqual(first, State(t));
            t.Run("eat MushroomYellow");
            Assert.StartsWith("2|", State(t));
            t.Run("set General.AllowTranceReplacement false");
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
            t.Run("set CookedFood.Enabled false");
            t.Run("wait 1");
            Assert.StartsWith("0|", State(t));
        }
    }
}
