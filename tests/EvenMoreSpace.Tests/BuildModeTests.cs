/*
 * Checks the overlay window build mode uses on an expanded Woolhaven base. Each test starts
 * farm-plot placement through StartBuildMode, steps StandInEngine, and then inspects the overlay
 * sprites in the scene and the region's tile state. Overlay counts are bounded by
 * BuildTileWindowRadius and must stay below the full grid size. Tile look-ups must give the same
 * answers with OptimizeExpandedBuildMode on and off. Two further tests cover a placement whose
 * region goes inactive and the switch turned off, where every grid tile gets its own overlay.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class BuildModeTests : PluginTest
    {
        /// <summary>
        /// The config file is written before StartBase loads the plug-in, so the switch takes
        /// effect on load. The value 6 is stored under the slot-0 key from GetPlayerPrefsKey before
        /// the base loads. One engine step after Play lets placement begin before the region is
        /// returned.
        /// </summary>
        private PlacementRegion StartBuildMode(bool optimize = true)
        {
            if (!optimize) WriteConfig("[Performance]", "OptimizeExpandedBuildMode = false");
            GiveWoolhavenWithAllPlots();
            PlayerPrefs.SetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0), 6);
            StartBase();
            PlacementRegion region = PlacementRegion.Instance;
            region.StructureType = StructureBrain.TYPES.FARM_PLOT;
            region.Play(BaseScene.Player.transform.position);
            StandInEngine.Step();
            return region;
        }

        /// <summary>
        /// Counts overlay sprites by name prefix across the whole scene rather than through
        /// TileObjects, so overlays the region no longer tracks still count.
        /// </summary>
        private static int Overlays()
        {
            return Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.name.StartsWith("Placement Tile"));
        }

        /// <summary>
        /// Compares squared distances against (radius + 1)², which allows one tile of slack at the
        /// window edge. With the default radius of 20, a tile passes up to 21² = 441, a distance of
        /// 21.
        /// </summary>
        private static bool AllOverlaysNear(PlacementRegion region, Vector3 cursor)
        {
            int radius = EvenMoreSpaceConfig.BuildTileWindowRadius.Value;
            return region.TileObjects.Keys.All(t => (t.WorldPosition - cursor).sqrMagnitude <= (radius + 1) * (radius + 1));
        }

        [Fact]
        public void OverlaysFollowTheCursorAcrossTheExtraPlotsAndLeaveWithBuildMode()
        {
            PlacementRegion region = StartBuildMode();
            int radius = EvenMoreSpaceConfig.BuildTileWindowRadius.Value;
            // 4·r² caps the window, for example 1600 overlays for radius 20, and at least one
            // overlay must exist around the player.
            Assert.InRange(Overlays(), 1, 4 * radius * radius);
            Assert.True(Overlays() < region.Grid.Count);
            Assert.True(AllOverlaysNear(region, BaseScene.Player.transform.position));

            // A free tile at y ≤ -50 lies away from where placement starts, so the later proximity
            // check shows the window moved with the pointer.
            PlacementRegion.TileGridTile chosen = region.Grid.First(t => t.Position.y <= -50 && !t.Occupied);
            Vector3 extraPlot = chosen.WorldPosition;
            region.PointerPosition = extraPlot;
            // Placement runs on past the interrupted-placement timeout without losing its window.
            StandInEngine.Run(2f);

            Assert.True(AllOverlaysNear(region, extraPlot));
            Assert.InRange(Overlays(), 1, 4 * radius * radius);

            // The request must finish placement within 0.2 s. The chosen tile ends occupied, the
            // new object sits exactly on it, and ending build mode removes every overlay.
            region.PlaceRequested = true;
            StandInEngine.Run(0.2f);

            Assert.False(region.IsPlacing);
            Assert.True(chosen.Occupied);
            Assert.Equal(extraPlot, region.LastPlacedObject.transform.position);
            Assert.Equal(0, Overlays());
        }

        [Fact]
        public void TileLookUpsAnswerAsTheGamesOwnBeforeAndAfterAStructureChange()
        {
            PlacementRegion region = StartBuildMode();
            // The probes include points far outside the room and near its origin, so both hits and
            // misses are compared.
            Vector3[] probes = { new Vector3(0.4f, -51.6f, 0f), new Vector3(19.5f, -40.5f, 0f), new Vector3(100f, 100f, 0f), new Vector3(-30.6f, -20f, 0f), new Vector3(0.5f, 0.5f, 0f) };

            // The second pass runs after a farm plot is added at (0, -52) and the flood fill is
            // rebuilt, so the optimised look-ups must also follow grid changes.
            for (int pass = 0; pass < 2; pass++)
            {
                EvenMoreSpaceConfig.OptimizeExpandedBuildMode.Value = false;
                var expected = probes.Select(p => (region.GetTile(p), region.GetClosestTileAtWorldPosition(p, 1.5f), region.GetClosestTileAtWorldPosition(p, 0.3f))).ToArray();
                EvenMoreSpaceConfig.OptimizeExpandedBuildMode.Value = true;
                var actual = probes.Select(p => (region.GetTile(p), region.GetClosestTileAtWorldPosition(p, 1.5f), region.GetClosestTileAtWorldPosition(p, 0.3f))).ToArray();
                Assert.Equal(expected, actual);
                // This keeps the test from passing only because every probe missed in both modes.
                Assert.Contains(actual, a => a.Item1 != null);

                StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.FARM_PLOT, Position = new Vector3(0f, -52f, 0f), GridTilePosition = new Vector2Int(0, -52) });
                region.CreateFloodFill();
            }
        }

        [Fact]
        public void AnInterruptedPlacementLeavesNoOverlayBehind()
        {
            PlacementRegion region = StartBuildMode();
            Assert.True(Overlays() > 0);

            // The region goes inactive mid-placement: its coroutine stops without clearing tiles.
            region.gameObject.SetActive(false);
            // Two seconds is long enough for the interrupted-placement cleanup to run, empty
            // TileObjects and log its message.
            StandInEngine.Run(2f);

            Assert.Empty(region.TileObjects);
            Assert.Contains("Removed the build overlay window of an interrupted placement.", Log);
        }

        [Fact]
        public void WithTheSwitchOffTheGamePlacesOneOverlayPerTile()
        {
            PlacementRegion region = StartBuildMode(false);

            Assert.Equal(region.Grid.Count, Overlays());
        }
    }
}
