/*
 * Tests cover the remote construction totem, a Woolhaven statue type that gains a
 * RemoteBuildStationInteraction when placed at the base and opens the build menu from there.
 * StartExpandedBase sets DLC ownership, can turn the station off in config, gives every Woolhaven
 * plot and saves one extra step before the base starts. The tests check the menu entries, whether
 * the interaction is attached, the time scale, the player state and the HUD while the menu is open
 * and after a choice, a failed choice or a cancel, and that placement starts where the totem was
 * used.
 */
using Lamb.UI;
using Lamb.UI.BuildMenu;
using src.Extensions;
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class RemoteBuildStationTests : PluginTest
    {
        /// <summary>
        /// The totem reuses this statue type, so every check is made against it.
        /// </summary>
        private const StructureBrain.TYPES Totem = StructureBrain.TYPES.WOOLHAVEN_SMALL_STATUE_2;

        private void StartExpandedBase(bool ownDlc = true, bool stationEnabled = true)
        {
            // Config is written before StartBase so it is in effect when the base starts.
            if (!stationEnabled) WriteConfig("[Remote Build Station]", "Enabled = false");
            GameManager.SetMajorDlcOwnedForTest(ownDlc);
            GiveWoolhavenWithAllPlots();
            PlayerPrefs.SetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0), 1);
            StartBase();
        }

        private static UIBuildMenuController OpenBuildMenu()
        {
            return MonoSingleton<UIManager>.Instance.BuildMenuTemplate.Instantiate();
        }

        private static GameObject PlaceTotem(FollowerLocation location = FollowerLocation.Base)
        {
            // The location parameter lets a test place the totem outside the base.
            StructuresData data = new StructuresData { Type = Totem, Location = location, ID = 77, Position = new Vector3(5f, -5f, 0f) };
            return BaseLocationManager.Instance.PlaceStructure(data, new GameObject("Totem"));
        }

        /// <summary>The player uses the totem from (2, -8); the menu comes up a frame later.</summary>
        private static UIBuildMenuController UseTotem(GameObject totem)
        {
            // This fixed position is where placement is later expected to start.
            BaseScene.Player.transform.position = new Vector3(2f, -8f, 0f);
            totem.GetComponent<Interaction>().OnInteract(BaseScene.Player);
            // The menu opens a frame after the interaction, so a Step is needed before it can be
            // found.
            StandInEngine.Step();
            return Object.FindObjectsOfType<UIBuildMenuController>()[0];
        }

        [Fact]
        public void TheTotemIsOfferedPlacedAndOpensTheBuildMenuWherePlacementStartsAtThePlayer()
        {
            StartExpandedBase();

            UIBuildMenuController offered = OpenBuildMenu();
            Assert.Contains("Remote Construction Totem: Opens the normal construction menu from wherever this totem is placed.", offered.Entries);
            Assert.Contains("Structure/FARM_PLOT: Structure/FARM_PLOT/Description", offered.Entries);
            Object.Destroy(offered.gameObject);

            GameObject totem = PlaceTotem();
            // Placing the same structure a second time must still leave exactly one interaction.
            BaseLocationManager.Instance.PlaceStructure(totem.GetComponent<Structure>().Data, totem);
            Assert.Single(totem.GetComponentsInChildren<RemoteBuildStationInteraction>(true));

            UIBuildMenuController menu = UseTotem(totem);
            Assert.True(menu.Showing);
            // While the menu shows, time is paused and the player is inactive.
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(StateMachine.State.InActive, BaseScene.Player.CURRENT_STATE);
            // The player is moved after the menu opens; placement must still start at (2, -8),
            // where the totem was used.
            BaseScene.Player.transform.position = new Vector3(-9f, -9f, 0f);

            menu.Choose(StructureBrain.TYPES.FARM_PLOT);

            PlacementRegion region = PlacementRegion.Instance;
            Assert.True(region.IsPlacing);
            Assert.Equal(StructureBrain.TYPES.FARM_PLOT, region.StructureType);
            Assert.Equal(new Vector3(2f, -8f, 0f), region.PlacementPosition);
        }

        [Fact]
        public void WithoutTheDlcTheTotemIsNotOffered()
        {
            StartExpandedBase(ownDlc: false);

            Assert.DoesNotContain(OpenBuildMenu().Entries, e => e.StartsWith("Remote Construction Totem"));
            Assert.DoesNotContain(Totem, DataManager.Instance.UnlockedStructures);
        }

        [Fact]
        public void WithTheEntryOffNoneOfItHappens()
        {
            StartExpandedBase(stationEnabled: false);

            Assert.DoesNotContain(OpenBuildMenu().Entries, e => e.StartsWith("Remote Construction Totem"));
            Assert.Empty(PlaceTotem().GetComponentsInChildren<RemoteBuildStationInteraction>(true));
            // With the entry off, the name falls back to the raw localization key.
            Assert.Equal("Structure/" + Totem, StructuresData.LocalizedName(Totem));
        }

        [Fact]
        public void ATotemPlacedOutsideTheBaseGetsNoInteraction()
        {
            StartExpandedBase();

            Assert.Empty(PlaceTotem(FollowerLocation.Dungeon).GetComponentsInChildren<RemoteBuildStationInteraction>(true));
        }

        [Fact]
        public void ABuildingWithoutPlacementDataGivesThePlayerBackControl()
        {
            StartExpandedBase();
            UIBuildMenuController menu = UseTotem(PlaceTotem());

            // TEMPLE has no placement data, so choosing it must give control back, restore time
            // and log the failure.
            menu.Choose(StructureBrain.TYPES.TEMPLE);

            Assert.False(PlacementRegion.Instance.IsPlacing);
            Assert.Equal(StateMachine.State.Idle, BaseScene.Player.CURRENT_STATE);
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("Remote construction could not resolve placement data for TEMPLE.", Log);
        }

        [Fact]
        public void CancellingGivesThePlayerBackControlWithTimeRunning()
        {
            StartExpandedBase();
            UIBuildMenuController menu = UseTotem(PlaceTotem());

            menu.Cancel();

            Assert.False(PlacementRegion.Instance.IsPlacing);
            Assert.Equal(StateMachine.State.Idle, BaseScene.Player.CURRENT_STATE);
            Assert.Equal(1f, Time.timeScale);
            // Cancelling must also show the HUD again.
            Assert.False(HUD_Manager.Instance.Hidden);
        }
    }
}
