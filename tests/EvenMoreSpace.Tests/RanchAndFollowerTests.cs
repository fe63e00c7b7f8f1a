/*
 * Tests cover ranch enclosure scans on an expanded base, how a burst of structure changes is
 * batched into ranch validations and fence refreshes, the fence placement positions, and follower
 * tasks on the extra plots. StartExpandedBase caps ranch scans at 64 tiles, gives every Woolhaven
 * plot and saves three extra steps before the base starts. AddRanch surrounds a rectangle with
 * fences and validates it once, and the tests compare the Validations and FenceRefreshPasses
 * counters before and after changes, using StandInEngine to advance time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class RanchAndFollowerTests : PluginTest
    {
        private static PlacementRegion Region { get { return PlacementRegion.Instance; } }

        private void StartExpandedBase()
        {
            // The 64-tile cap is what puts the far ranch in the first test beyond the scan.
            WriteConfig("[Performance]", "RanchEnclosureScanLimit = 64");
            GiveWoolhavenWithAllPlots();
            // Three steps are saved for slot 0 before StartBase, so the base loads already
            // expanded.
            PlayerPrefs.SetInt(EvenMoreSpaceState.GetPlayerPrefsKey(0), 3);
            StartBase();
        }

        /// <summary>A ranch inside a ring of fences around x0..x1 by y0..y1.</summary>
        private static Interaction_Ranch AddRanch(int x0, int y0, int x1, int y1)
        {
            List<Structures_Ranch.FenceData> fences = new List<Structures_Ranch.FenceData>();
            // The loops run one tile beyond each bound and skip the interior, so for -6..-3 by
            // -8..-5 the ring is a 6 by 6 square minus the 4 by 4 inside, 20 fences.
            for (int x = x0 - 1; x <= x1 + 1; x++)
                for (int y = y0 - 1; y <= y1 + 1; y++)
                {
                    if (x >= x0 && x <= x1 && y >= y0 && y <= y1) continue;
                    StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.RANCH_FENCE, Position = new Vector3(x, y, 0f), GridTilePosition = new Vector2Int(x, y) });
                    // Each fence's Tile is looked up from the region's grid at the same
                    // coordinates as the structure.
                    fences.Add(new Structures_Ranch.FenceData { Tile = Region.GetTileGridTile(new Vector2Int(x, y)) });
                }
            Structures_Ranch brain = (Structures_Ranch)StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.RANCH, Position = new Vector3(x0, y0, 0f), GridTilePosition = new Vector2Int(x0, y0) });
            brain.Fences = fences;
            Interaction_Ranch ranch = new GameObject("Ranch").AddComponent<Interaction_Ranch>();
            ranch.Brain = brain;
            // The ranch is validated once, so its enclosure state is set before a test reads it.
            ranch.CheckValidEnclosure(null);
            return ranch;
        }

        private static void ChangeStructures(int count)
        {
            // Each added fence is one structure change; they stand in a column at x = 15 from y =
            // -10 upward.
            for (int i = 0; i < count; i++)
                StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.RANCH_FENCE, Position = new Vector3(15f, -10f + i, 0f), GridTilePosition = new Vector2Int(15, -10 + i) });
        }

        [Fact]
        public void RanchScansKeepTheirTilesWhileTheScanExtentIsCapped()
        {
            StartExpandedBase();
            Interaction_Ranch ranch = AddRanch(-6, -8, -3, -5);
            Interaction_Ranch far = AddRanch(30, -25, 33, -22);

            // The 4 by 4 interior gives 16 tiles, all inside the rectangle.
            Assert.Equal(16, ranch.Brain.GetRanchingTiles().Count);
            Assert.True(ranch.Brain.GetRanchingTiles().All(t => t.Position.x >= -6 && t.Position.x <= -3 && t.Position.y >= -8 && t.Position.y <= -5));
            // Outside a scan the extent is the whole grid; inside it is capped at 64 tiles, so the
            // ranch beyond the cap reads as open.
            Assert.True(Region.X_Constraints.y > 32f);
            Assert.Empty(far.Brain.GetRanchingTiles());
        }

        [Fact]
        public void AThrownScanStillLeavesTheScope()
        {
            StartExpandedBase();
            Vector2 extent = Region.X_Constraints;
            // A ranch brain at grid (500, 500), far off the grid, makes the scan throw.
            Structures_Ranch lost = new Structures_Ranch { Data = new StructuresData { GridTilePosition = new Vector2Int(500, 500) } };

            Assert.Throws<InvalidOperationException>(() => lost.GetRanchingTiles());

            // Even after the throw, the scan extent is put back to what it was before the scan.
            Assert.Equal(extent, Region.X_Constraints);
        }

        [Fact]
        public void ABurstOfChangesValidatesEachRanchOncePerWindowAndRefreshesFencesInOnePass()
        {
            StartExpandedBase();
            Interaction_Ranch first = AddRanch(-6, -8, -3, -5);
            Interaction_Ranch second = AddRanch(3, -8, 6, -5);
            // Running 3 seconds lets the validations from setup settle before the counters are
            // read.
            StandInEngine.Run(3f);
            int validations = first.Validations;
            int passes = Interaction_Ranch.FenceRefreshPasses;

            // Ten changes in one frame give just one more validation and one fence pass, and the
            // second ranch stays valid.
            ChangeStructures(10);
            StandInEngine.Step();

            Assert.Equal(validations + 1, first.Validations);
            Assert.Equal(passes + 1, Interaction_Ranch.FenceRefreshPasses);
            Assert.True(second.EnclosureValid);

            // After 2.5 more seconds the window has passed, so a single change validates again
            // without a Step.
            StandInEngine.Run(2.5f);
            ChangeStructures(1);
            Assert.Equal(validations + 2, first.Validations);
        }

        [Fact]
        public void ASingleRanchKeepsItsOwnFenceRefresh()
        {
            StartExpandedBase();
            AddRanch(-6, -8, -3, -5);
            int passes = Interaction_Ranch.FenceRefreshPasses;

            // With one ranch, each of the three changes runs its own fence pass, 3 in total.
            ChangeStructures(3);

            Assert.Equal(passes + 3, Interaction_Ranch.FenceRefreshPasses);
        }

        [Fact]
        public void FencePlacementPositionsCoverBothRanchesOnce()
        {
            StartExpandedBase();
            AddRanch(-6, -8, -3, -5);
            AddRanch(3, -8, 6, -5);
            // FARM_PLOT uses the game's own list, which repeats positions; its distinct set serves
            // as the reference.
            Region.StructureType = StructureBrain.TYPES.FARM_PLOT;
            Region.UpdateFenceablePositions();
            HashSet<Vector2Int> game = new HashSet<Vector2Int>(Region.FenceableGridPositions);
            Assert.True(Region.FenceableGridPositions.Count > game.Count, "the game's own list repeats positions");

            Region.StructureType = StructureBrain.TYPES.RANCH_FENCE;
            Region.UpdateFenceablePositions();

            // For RANCH_FENCE the list holds the same positions without repeats, including
            // interior points of both ranches.
            Assert.Equal(game.Count, Region.FenceableGridPositions.Count);
            Assert.True(game.SetEquals(Region.FenceableGridPositions));
            Assert.Contains(new Vector2Int(-4, -6), Region.FenceableGridPositions);
            Assert.Contains(new Vector2Int(5, -6), Region.FenceableGridPositions);
        }

        [Fact]
        public void FollowersWorkTheExtraPlotsResourcesButNotRefusedOnes()
        {
            StartExpandedBase();
            Follower follower = new GameObject("Follower").AddComponent<Follower>();
            // The first tree and rubble found are used; the tree must lie below y -29.6, on an
            // extra plot.
            Structures_Tree tree = (Structures_Tree)StructureManager.GetAllStructuresOfType(StructureBrain.TYPES.TREE, true, true).First();
            Structures_Rubble rubble = (Structures_Rubble)StructureManager.GetAllStructuresOfType(StructureBrain.TYPES.RUBBLE, true, true).First();
            Assert.True(tree.Data.Position.y < -29.6f, "the tree stands on an extra plot");

            List<FollowerTask> tasks = new List<FollowerTask>();
            tree.GetAvailableTasks(tasks);
            rubble.GetAvailableTasks(tasks);
            // Each structure offers exactly one task, and the chop task starts working.
            Assert.Equal(2, tasks.Count);
            ((FollowerTask_ChopTrees)tasks[0]).OnDoingBegin(follower);
            Assert.True(((FollowerTask_ChopTrees)tasks[0]).Working);

            // A tree flagged ForceRemoved after its task was made and a tree at (80, -80) must
            // offer no tasks, and the stale task must not start working.
            Structures_Tree removed = (Structures_Tree)StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.TREE, Position = new Vector3(0f, -35f, 0f) });
            FollowerTask_ChopTrees stale = new FollowerTask_ChopTrees(removed);
            removed.ForceRemoved = true;
            Structures_Tree outside = (Structures_Tree)StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.TREE, Position = new Vector3(80f, -80f, 0f) });
            tasks.Clear();
            removed.GetAvailableTasks(tasks);
            outside.GetAvailableTasks(tasks);
            stale.OnDoingBegin(follower);

            Assert.Empty(tasks);
            Assert.False(stale.Working);
        }

        [Fact]
        public void RubbleAtAnExtraPlotsEdgeIsWorkedFromInsideThePlot()
        {
            StartExpandedBase();
            Follower follower = new GameObject("Follower").AddComponent<Follower>();
            Structures_Rubble edge = (Structures_Rubble)StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.RUBBLE, Position = new Vector3(0f, -43f, 0f) });
            Structures_Rubble middle = (Structures_Rubble)StructureManager.AddStructure(new StructuresData { Type = StructureBrain.TYPES.RUBBLE, Position = new Vector3(0f, -37f, 0f) });
            FollowerTask_ClearRubble atEdge = new FollowerTask_ClearRubble(edge);
            FollowerTask_ClearRubble inMiddle = new FollowerTask_ClearRubble(middle);

            // Rubble at y -43 lies on the plot's edge and rubble at y -37 in its middle; the edge
            // task's destination is the rubble's own position, while the middle one's is 1.5 units
            // below it.
            atEdge.UpdateDestination(follower);
            inMiddle.UpdateDestination(follower);

            Assert.Equal(edge.Data.Position, atEdge.Destination);
            Assert.Equal(new Vector3(0f, -38.5f, 0f), inMiddle.Destination);
        }
    }
}
