/*
 * Covers loading and saving an expanded base. A DLC-free expansion must be rebuilt on reload with
 * its saved structures on their tiles. The game's own room-collider combine must keep the expanded
 * Woolhaven room. The flood fill must cover every plot and stop at its cap. Resetting or deleting
 * a slot must clear the plug-in's PlayerPrefs keys.
 */
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class LoadAndSaveTests : PluginTest
    {
        [Fact]
        public void ADlcFreeExpansionIsRebuiltWhenTheBaseLoads()
        {
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, 500, 0);
            Use(Cairn);
            // A farm plot on the DLC-free plot at (0, -24) must find its tile again after the
            // reload.
            StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.FARM_PLOT, Position = new Vector3(0f, -24f, 0f), GridTilePosition = new Vector2Int(0, -24) });

            BaseScene.Reload();
            StandInEngine.Run(1f);

            Assert.True(InRoom(0f, -22f), "the extra plot is part of the loaded room");
            Assert.True(EvenMoreSpaceState.HasActiveExpansion());
            // Every saved structure (the farm plot, the plot's weeds and rubble) found its tile.
            Assert.Contains("[Game] Placed " + StructureManager.Brains.Count + " saved structure(s) on the grid.", Log);
            Assert.True(PlacementRegion.Instance.GetTileGridTile(new Vector2Int(0, -24)).Occupied);
            Assert.NotNull(Cairn);
        }

        [Fact]
        public void TheGamesOwnCombineGivesTheExpandedWoolhavenRoom()
        {
            GiveWoolhavenWithAllPlots();
            PlayerPrefs.SetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0), 4);
            StartBase();

            // With 4 stored under the slot-0 key, rows at y = -37 and -52 lie inside path 0.
            // Running the native combine must leave both rows and the 2 paths intact.
            Assert.True(InRoom(0f, -37f) && InRoom(0f, -52f), "the loaded room holds the extra rows");
            Assert.Equal(2, RoomCollider.pathCount);

            BiomeBaseManager.Instance.CombineDLCRoomColliders();

            Assert.True(InRoom(0f, -37f) && InRoom(0f, -52f));
            Assert.Equal(2, RoomCollider.pathCount);
            Assert.Contains("Reapplied the Woolhaven portal bridge path after the native room-collider rebuild.", Log);
        }

        [Fact]
        public void TheFloodFillReachesEveryPlotAndStopsAtItsCap()
        {
            // A minimum cap of 5000 lets the fill grow past FloodFillLimit on the expanded grid.
            WriteConfig("[Safety]", "MinimumTileCap = 5000");
            GiveWoolhavenWithAllPlots();
            PlayerPrefs.SetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0), 12);
            StartBase();
            PlacementRegion region = PlacementRegion.Instance;

            region.CreateFloodFill();

            Assert.True(EvenMoreSpaceState.LastFloodFillSucceeded);
            Assert.True(region.Grid.Count > PlacementRegion.FloodFillLimit);
            // Row centres come from -22.5 - 14.65·row truncated toward zero: row 1 gives -37.15 →
            // -37 and row 4 gives -81.1 → -81, checked at x = -20, 0 and 20.
            for (int row = 1; row <= 4; row++)
                foreach (int x in new[] { -20, 0, 20 })
                    Assert.NotNull(region.GetTileGridTile(new Vector2Int(x, (int)(-22.5f - 14.65f * row))));

            // Replacing the outline with a 300 × 300 square makes the fill overrun. It then
            // reports failure and the grid is held at PresetMinimumTileCap.
            region.polygonCollider2D.SetPath(0, new[] { new Vector2(-150f, -150f), new Vector2(-150f, 150f), new Vector2(150f, 150f), new Vector2(150f, -150f) });
            region.CreateFloodFill();

            Assert.False(EvenMoreSpaceState.LastFloodFillSucceeded);
            Assert.Equal(EvenMoreSpaceConfig.PresetMinimumTileCap, region.Grid.Count);
        }

        [Fact]
        public void WithoutAnExpansionTheGamesOwnFillRuns()
        {
            StartBase();
            // The same oversized outline without an expansion shows the game's own limit still
            // applies.
            PlacementRegion.Instance.polygonCollider2D.SetPath(0, new[] { new Vector2(-150f, -150f), new Vector2(-150f, 150f), new Vector2(150f, 150f), new Vector2(150f, -150f) });

            PlacementRegion.Instance.CreateFloodFill();

            Assert.Equal(PlacementRegion.FloodFillLimit, PlacementRegion.Instance.Grid.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ResettingOrDeletingASlotClearsItsExpansionKeys(bool reset)
        {
            StartBase();
            // Slot 2 is current. Both the reset of slot 12 and the deletion of slot 2 must clear
            // the slot-2 and slot-12 keys, keep slot 3's key, and zero the cached extra steps.
            SaveAndLoad.SAVE_SLOT = 2;
            EvenMoreSpaceState.SetExtraSteps(5);
            PlayerPrefs.SetInt("EvenMoreSpace.ExtraSteps.SaveSlot.12", 3);
            PlayerPrefs.SetInt("EvenMoreSpace.RightFirstRows.SaveSlot.2", 1);
            PlayerPrefs.SetInt("EvenMoreSpace.ExtraSteps.SaveSlot.3", 4);

            if (reset) SaveAndLoad.ResetSave(12, true);
            else SaveAndLoad.DeleteSaveSlot(2);

            Assert.False(PlayerPrefs.HasKey("EvenMoreSpace.ExtraSteps.SaveSlot.2"));
            Assert.False(PlayerPrefs.HasKey("EvenMoreSpace.ExtraSteps.SaveSlot.12"));
            Assert.False(PlayerPrefs.HasKey("EvenMoreSpace.RightFirstRows.SaveSlot.2"));
            Assert.True(PlayerPrefs.HasKey("EvenMoreSpace.ExtraSteps.SaveSlot.3"));
            Assert.Equal(0, EvenMoreSpaceState.GetExtraSteps());
        }
    }
}
