/*
 * Checks how land purchases pass to the plug-in's persistent mole. The first two tests buy the
 * final vanilla plot from Gofer 3, with and without the DLC licence, and look for a scheduled
 * handoff. The third builds a DLC-free plot through the cairn, then turns Woolhaven on and checks
 * that the terrain and mole position carry over.
 */
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class HandoffTests : PluginTest
    {
        private static Interaction_PurchaseLand FinalVanillaMole
        {
            get { return GameObject.Find("Gofer 3").GetComponent<Interaction_PurchaseLand>(); }
        }

        /// <summary>
        /// LandPurchased = 2 leaves one vanilla plot for Gofer 3 to sell, and 1000 stone pays for
        /// it.
        /// </summary>
        private void BuyTheLastVanillaPlot()
        {
            GiveWoolhavenWithAllPlots();
            DataManager.Instance.LandPurchased = 2;
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.STONE, 1000, 0);
            Use(FinalVanillaMole, 3f);
        }

        [Fact]
        public void BuyingTheLastVanillaPlotHandsTheNextPurchasesToTheKeptMole()
        {
            GameManager.SetMajorDlcOwnedForTest(true);
            BuyTheLastVanillaPlot();

            Assert.Equal(3, DataManager.Instance.LandPurchased);
            // Stone goes 1000 → 800 for the vanilla plot and then 800 → 600 for the first extra
            // step through the kept mole.
            Assert.Equal(800, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.STONE));
            Assert.Equal(1, PlayerPrefs.GetInt("EvenMoreSpace.DlcFreeMoleRoute.SaveSlot.0"));
            Interaction_PurchaseLand mole = PersistentMole;
            Assert.True(mole.Interactable);

            Use(mole, 3f);

            Assert.Equal(1, EvenMoreSpaceState.GetExtraSteps());
            Assert.Equal(600, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.STONE));
        }

        [Fact]
        public void WithoutTheDlcLicenceNoHandoffIsScheduled()
        {
            BuyTheLastVanillaPlot();

            Assert.Equal(3, DataManager.Instance.LandPurchased);
            Assert.False(PlayerPrefs.HasKey("EvenMoreSpace.DlcFreeMoleRoute.SaveSlot.0"));
        }

        [Fact]
        public void ADlcFreeBaseHandsItsPlotsToTheWoolhavenMoleKeepingItsTerrain()
        {
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 500, 0);
            Use(Cairn);
            Vector3 cairnPosition = Cairn.transform.position;

            // The DLC flags are set after the base is running, so the 2-second run must detect
            // Woolhaven activating mid-session.
            DataManager.Instance.MAJOR_DLC = true;
            DataManager.Instance.YngyaOffering = 2;
            StandInEngine.Run(2f);

            Assert.Contains("Woolhaven activated; preserved the DLC-free terrain and handed future purchases to the vanilla mole.", Log);
            Assert.Null(Cairn);
            Assert.Equal(3, DataManager.Instance.LandPurchased);
            Assert.True(InRoom(0f, -22f), "the DLC-free plot stays");
            Interaction_PurchaseLand mole = PersistentMole;
            // The mole takes the cairn's former position, and the first child of "DLC Land" is
            // left inactive.
            Assert.Equal(cairnPosition, mole.transform.position);
            Assert.False(GameObject.Find("DLC Land").transform.GetChild(0).gameObject.activeSelf);
        }
    }
}
