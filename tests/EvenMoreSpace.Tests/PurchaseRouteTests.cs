/*
 * Tests drive the base-expansion purchase through the game's own interaction objects: a cairn that
 * charges logs on a base without Woolhaven, and the kept mole that charges stone once every
 * Woolhaven plot is owned. Each test writes any config before StartBase, stocks the inventory,
 * uses the seller and then checks the inventory, the extra-step count and its PlayerPrefs copy,
 * the room collider's outline and the log. Refused or failed purchases are expected to shake the
 * camera or log a message while leaving the items, the step count and the outline unchanged.
 */
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class PurchaseRouteTests : PluginTest
    {
        [Fact]
        public void TheCairnSellsOnePlotForLogsOnABaseWithoutWoolhaven()
        {
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 500, 0);
            Bounds before = RoomCollider.bounds;
            Vector3 cairnBefore = Cairn.transform.position;
            // The label shows the 200 LOG price, so with 500 logs one purchase leaves the 300
            // checked below.
            Assert.Equal("Expand the base (200 LOG)", Cairn.label);

            Use(Cairn);

            Assert.Equal(300, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG));
            Assert.Equal(1, EvenMoreSpaceState.GetExtraSteps());
            // The new step count is also saved under the slot-0 key, so the stored value must
            // match GetExtraSteps.
            Assert.Equal(1, PlayerPrefs.GetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0)));
            Bounds after = RoomCollider.bounds;
            // The plot grows the room downward by more than 10 units, while the top edge stays
            // equal to two decimal places.
            Assert.True(after.min.y < before.min.y - 10f, "the room reaches down over the new plot");
            Assert.Equal(before.max.y, after.max.y, 2);
            Assert.True(Count(StructureBrain.TYPES.WEEDS) > 0);
            Assert.Equal(2, Count(StructureBrain.TYPES.RUBBLE));
            Assert.NotEqual(cairnBefore, Cairn.transform.position);
            Assert.Contains("Added DLC-free base expansion step 1.", Log);
        }

        [Fact]
        public void TooFewLogsShakesThePlayerAndChangesNothing()
        {
            StartBase();
            // 199 is one log short of the 200 price, so the purchase must be refused.
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 199, 0);
            Vector2[] outline = RoomCollider.GetPath(0);
            int shakes = CameraManager.instance.Shakes;

            Use(Cairn);

            Assert.Equal(shakes + 1, CameraManager.instance.Shakes);
            Assert.Equal(199, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG));
            Assert.Equal(0, EvenMoreSpaceState.GetExtraSteps());
            // The outline is compared point by point to prove the collider was not rebuilt.
            Assert.Equal(outline, RoomCollider.GetPath(0));
        }

        [Fact]
        public void AtTheLimitTheCairnIsGoneAndAStaleUseIsRefused()
        {
            WriteConfig("[Expansion]", "MaxExtraSteps = 1");
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 1000, 0);
            // The reference is kept because the Cairn property reads null once the single allowed
            // step is bought.
            FreeExpansionInteraction cairn = Cairn;
            Use(cairn);
            Assert.Null(Cairn);
            Vector2[] outline = RoomCollider.GetPath(0);
            int shakes = CameraManager.instance.Shakes;

            // Running the expansion directly with the removed cairn must still be refused; 1000
            // logs minus the one 200 purchase stay at 800.
            Plugin.StartCoroutine(EvenMoreSpaceState.RunDlcFreeExpansion(cairn, BaseScene.Player));
            StandInEngine.Run(1f);

            Assert.Equal(shakes + 1, CameraManager.instance.Shakes);
            Assert.Equal(800, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG));
            Assert.Equal(1, EvenMoreSpaceState.GetExtraSteps());
            Assert.Equal(outline, RoomCollider.GetPath(0));
        }

        [Fact]
        public void AFailedRebuildChargesNothingAndRollsBack()
        {
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 500, 0);
            Vector2[] outline = RoomCollider.GetPath(0);
            // Destroying the placement region makes the rebuild fail; the Step lets the
            // destruction take effect before the cairn is used.
            Object.Destroy(PlacementRegion.Instance.gameObject);
            StandInEngine.Step();

            Use(Cairn);

            Assert.Contains("DLC-free expansion was not charged because the base rebuild failed.", Log);
            Assert.Equal(500, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG));
            Assert.Equal(0, EvenMoreSpaceState.GetExtraSteps());
            Assert.Equal(outline, RoomCollider.GetPath(0));
            // Besides refunding nothing and rolling back, the player must be returned to Idle.
            Assert.Equal(StateMachine.State.Idle, BaseScene.Player.CURRENT_STATE);
        }

        [Fact]
        public void PricesRiseByTheIncreaseForEveryCompletedRow()
        {
            WriteConfig("[Mole Trigger]", "UseVanillaMoleCost = false", "ExtraMoleCost = 150", "CostIncreasePerCompletedRow = 25");
            StartBase();

            // With a base of 150 and 25 per completed row, step 2 costs 150, step 3 costs 175, and
            // steps 9 and 11 both cost 225, three increases.
            Assert.Equal(150, EvenMoreSpaceState.GetMoleCostForStep(null, 2));
            Assert.Equal(175, EvenMoreSpaceState.GetMoleCostForStep(null, 3));
            Assert.Equal(225, EvenMoreSpaceState.GetMoleCostForStep(null, 9));
            Assert.Equal(225, EvenMoreSpaceState.GetMoleCostForStep(null, 11));

            // The vanilla price replaces the 150 base; at step 6 the expected 250 is that price
            // plus two 25 increases.
            EvenMoreSpaceConfig.UseVanillaMoleCost.Value = true;
            // The final vanilla mole (slot 2's land) charges 200; the cairn has no mole of its own.
            Assert.Equal(250, EvenMoreSpaceState.GetMoleCostForStep(null, 6));
        }

        [Fact]
        public void TheKeptMoleSellsPlotsInItsOwnItemAndHidesAtTheLimit()
        {
            WriteConfig("[Expansion]", "MaxExtraSteps = 2");
            // With all Woolhaven plots owned, the cairn is absent and the kept mole sells the
            // steps instead.
            GiveWoolhavenWithAllPlots();
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.STONE, 1000, 0);
            Interaction_PurchaseLand mole = PersistentMole;
            Assert.Null(Cairn);
            Assert.Equal("Purchase extra land (200 STONE)", mole.label);
            Bounds before = RoomCollider.bounds;
            Vector3 moleBefore = mole.transform.position;

            Use(mole, 3f);

            Assert.Equal(800, Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.STONE));
            Assert.Equal(1, EvenMoreSpaceState.GetExtraSteps());
            Assert.True(RoomCollider.bounds.min.y < before.min.y - 10f);
            Assert.NotEqual(moleBefore, mole.transform.position);
            // After the first of two allowed steps the mole has moved and is still usable; after
            // the second it is deactivated.
            Assert.True(mole.Interactable);

            Use(mole, 3f);

            Assert.Equal(2, EvenMoreSpaceState.GetExtraSteps());
            Assert.False(mole.gameObject.activeSelf);
        }

        [Theory]
        [InlineData(10f, true)]
        [InlineData(-10f, false)]
        public void TheSecondPlotOfARowGoesToTheSideThePlayerStandsOn(float playerOffset, bool right)
        {
            GiveWoolhavenWithAllPlots();
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.STONE, 1000, 0);
            Interaction_PurchaseLand mole = PersistentMole;
            Use(mole, 3f);
            // The player stands 10 units to one side of the moved mole before the second purchase
            // of row 1; the next line confirms neither side at y -37 is room yet.
            BaseScene.Player.transform.position = mole.transform.position + new Vector3(playerOffset, 0f, 0f);
            Assert.False(InRoom(20f, -37f) || InRoom(-20f, -37f));

            Use(mole, 3f);

            Assert.Contains("Selected " + (right ? "right" : "left") + " as the first wing for extra Woolhaven row 1.", Log);
            // Only the side the player stood on becomes part of the room.
            Assert.Equal(right, InRoom(20f, -37f));
            Assert.Equal(!right, InRoom(-20f, -37f));
            Assert.Equal(2, EvenMoreSpaceState.GetExtraSteps());
        }
    }
}
