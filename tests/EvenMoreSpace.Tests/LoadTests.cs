/*
 * Checks loading and unloading the plug-in through the chainloader, along with its config file.
 * Loading must write every default entry and install 15 Harmony patches owned by the plug-in GUID.
 * Destroying the plug-in's GameObject must remove those patches and the handlers on
 * StructureManager's events. A second test checks that out-of-range values read as their limits
 * and that the file is rewritten.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class LoadTests : PluginTest
    {
        /// <summary>
        /// These are the key-value lines expected in the generated file, including the step limit
        /// of 60 and the window radius of 20.
        /// </summary>
        private static readonly string[] Entries =
        {
            "Enabled = true", "MaxExtraSteps = 60", "MinimumTileCap = 40000", "ExtraSegmentWeedCount = 36",
            "CreateGroundVisuals = true", "ClearPlotInteriorScenery = true", "ClearConnectorScenery = true",
            "GenerateVanillaPlotWalls = true", "GenerateVanillaPlotBackdrop = true", "MirrorPlotBackdrop = true",
            "PlotEdgeSmoothing = 0.35", "DuplicateConnectorBridge = true", "DuplicateBackgroundDecor = false",
            "MaxVisualClones = 48", "UseVanillaMoleCost = true", "ExtraMoleCost = 150", "CostIncreasePerCompletedRow = 25",
            "RanchEnclosureScanLimit = 128", "OptimizeExpandedBuildMode = true", "BuildTileWindowRadius = 20",
            "DebugLogging = false",
        };

        private static string ConfigPath(string folder)
        {
            return Path.Combine(folder, EvenMoreSpacePlugin.PluginGuid + ".cfg");
        }

        [Fact]
        public void LoadingWritesEveryDefaultInstallsThePatchesAndUnloadingRemovesThem()
        {
            LoadPlugin();

            string config = File.ReadAllText(ConfigPath(ConfigFolder));
            foreach (string entry in Entries)
                Assert.Contains(entry, config);
            // The section header is followed by a blank line and a "## " description line.
            Assert.Contains("[Remote Build Station]" + System.Environment.NewLine + System.Environment.NewLine + "## Turn", config);
            Assert.Contains("loaded with the 20-plot preset.", Log);
            Assert.Equal(15, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(EvenMoreSpacePlugin.PluginGuid)));

            Object.Destroy(Plugin.gameObject);
            // FlushDestroys runs the pending destroy now, so the unload finishes before the
            // checks.
            StandInEngine.FlushDestroys();

            Assert.False(Harmony.HasAnyPatches(EvenMoreSpacePlugin.PluginGuid));
            // The structure events hold no handler of the plug-in any more.
            Assert.Null(typeof(StructureManager).GetField("OnStructuresPlaced", AccessTools.all).GetValue(null));
            Assert.Null(typeof(StructureManager).GetField("OnStructureRemoved", AccessTools.all).GetValue(null));
        }

        [Fact]
        public void AValueOutsideItsRangeReadsAsItsCap()
        {
            Directory.CreateDirectory(ConfigFolder);
            // MaxExtraSteps = 99 is above its range and reads as PresetStepLimit, which is 60 in
            // the file. BuildTileWindowRadius = 3 is below its range and reads as 12.
            File.WriteAllText(ConfigPath(ConfigFolder), "[Expansion]\nMaxExtraSteps = 99\n[Performance]\nBuildTileWindowRadius = 3\n");

            LoadPlugin();

            Assert.Equal(EvenMoreSpaceConfig.PresetStepLimit, EvenMoreSpaceConfig.MaxExtraSteps.Value);
            Assert.Equal(12, EvenMoreSpaceConfig.BuildTileWindowRadius.Value);
            Assert.Contains("MaxExtraSteps = 60", File.ReadAllText(ConfigPath(ConfigFolder)));
        }
    }
}
