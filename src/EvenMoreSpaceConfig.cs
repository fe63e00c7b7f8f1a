/*
 * Declares every user setting of the mod as a BepInEx config entry and binds them all to a config
 * file in one pass. The static fields stay null until Bind runs, so Bind must be called before any
 * entry's Value is read. Each entry is grouped by section (General, Expansion, Safety, Population,
 * Visuals, Mole Trigger, Remote Build Station, Performance, Debug). Numeric entries that carry an
 * AcceptableValueRange are limited by BepInEx to that range.
 */
using BepInEx.Configuration;

namespace EvenMoreSpace
{
    internal static class EvenMoreSpaceConfig
    {
        /// <summary>
        /// Default for BuildTileWindowRadius, and also spliced into the MaxExtraSteps description
        /// text, which then reads "20-plot edition".
        /// </summary>
        internal const int PresetPlotLimit = 20;
        /// <summary>
        /// Serves as both the default and the upper bound of MaxExtraSteps; at three purchases per
        /// row, 60 purchases give 20 rows.
        /// </summary>
        internal const int PresetStepLimit = 60;
        /// <summary>
        /// Default for MinimumTileCap; it must stay inside that entry's 5000 to 250000 range.
        /// </summary>
        internal const int PresetMinimumTileCap = 40000;

        /// <summary>
        /// Null until Bind assigns it, like every field below.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxExtraSteps, MinimumTileCap;
        internal static ConfigEntry<int> ExtraSegmentWeedCount;
        internal static ConfigEntry<bool> CreateGroundVisuals, ClearConnectorScenery;
        internal static ConfigEntry<bool> GenerateVanillaPlotWalls, GenerateVanillaPlotBackdrop, MirrorPlotBackdrop;
        internal static ConfigEntry<float> PlotEdgeSmoothing;
        internal static ConfigEntry<bool> ClearPlotInteriorScenery;
        internal static ConfigEntry<bool> DuplicateConnectorBridge, DuplicateBackgroundDecor;
        internal static ConfigEntry<int> MaxVisualClones;
        internal static ConfigEntry<bool> UseVanillaMoleCost;
        internal static ConfigEntry<int> ExtraMoleCost, CostIncreasePerCompletedRow;
        internal static ConfigEntry<bool> EnableRemoteBuildStation;
        internal static ConfigEntry<int> RanchEnclosureScanLimit;
        internal static ConfigEntry<bool> OptimizeExpandedBuildMode;
        internal static ConfigEntry<int> BuildTileWindowRadius;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Each ConfigFile.Bind call registers a section and key pair with a default and a
        /// description. It returns an entry whose Value comes from the saved file when that file
        /// already holds the key, or from the default otherwise.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Enable extra Woolhaven base expansion.");
            // The description is built by concatenation, and the range's upper bound tracks
            // PresetStepLimit, so raising that constant also widens the allowed value.
            MaxExtraSteps = config.Bind("Expansion", "MaxExtraSteps", PresetStepLimit,
                new ConfigDescription("Maximum extra mole purchases for the installed " + PresetPlotLimit + "-plot edition. Each three purchases add one complete plot row.",
                    new AcceptableValueRange<int>(0, PresetStepLimit)));
            MinimumTileCap = config.Bind("Safety", "MinimumTileCap", PresetMinimumTileCap,
                new ConfigDescription("Maximum iterative placement-grid tiles available to an expanded base. The installed plot edition enforces its own safe minimum.",
                    new AcceptableValueRange<int>(5000, 250000)));
            // By the description's rule, the default of 36 gives side segments a target of 27.
            ExtraSegmentWeedCount = config.Bind("Population", "ExtraSegmentWeedCount", 36,
                new ConfigDescription("Target weed count for each new center segment; side segments use 75 percent. Existing populated segments are not changed.",
                    new AcceptableValueRange<int>(0, 150)));
            CreateGroundVisuals = config.Bind("Visuals", "CreateGroundVisuals", true,
                "Extend Woolhaven's own SpriteShape fill and border over purchased extra segments.");
            ClearPlotInteriorScenery = config.Bind("Visuals", "ClearPlotInteriorScenery", true,
                "Clear scenery that stands on an extra plot, including village background trees and grass the new ground was built over. Connector openings are cleared regardless.");
            ClearConnectorScenery = config.Bind("Visuals", "ClearConnectorScenery", true,
                "Hide named trees, walls, bushes, and tall grass where generated center connectors open.");
            GenerateVanillaPlotWalls = config.Bind("Visuals", "GenerateVanillaPlotWalls", true,
                "Rebuild Woolhaven's own plot wall and cap sprites around every purchased extra plot. Turn this off to leave plots open for custom walls.");
            GenerateVanillaPlotBackdrop = config.Bind("Visuals", "GenerateVanillaPlotBackdrop", true,
                "Continue the trees and scenery that stand behind a vanilla plot into the space around every purchased extra plot, instead of leaving empty void.");
            MirrorPlotBackdrop = config.Bind("Visuals", "MirrorPlotBackdrop", true,
                "When only one side of the base has scenery beside it to copy, reflect that side across the middle of the plots so both flanks of an expanded base are dressed alike.");
            // No range is attached, so any float, including a negative one, is accepted as
            // written.
            PlotEdgeSmoothing = config.Bind("Visuals", "PlotEdgeSmoothing", 0.35f,
                "World units of notch closing applied to the expanded boundary. Raise it if the player catches on a plot edge; set 0 to leave the boundary exactly as the union produced it.");
            DuplicateConnectorBridge = config.Bind("Visuals", "DuplicateConnectorBridge", true,
                "Add a filtered set of vanilla SHOW DLC wall-cap sprites around each generated center walkway.");
            // This is the only Visuals toggle that defaults to false.
            DuplicateBackgroundDecor = config.Bind("Visuals", "DuplicateBackgroundDecor", false,
                "Experimental collision-free scenery copies. Disabled by default so Woolhaven's existing fog/weather remains uncluttered.");
            MaxVisualClones = config.Bind("Visuals", "MaxVisualClones", 48,
                new ConfigDescription("Maximum cloned land visual objects to create.",
                    new AcceptableValueRange<int>(0, 160)));

            // When this is true, ExtraMoleCost below is ignored, as its description states.
            UseVanillaMoleCost = config.Bind("Mole Trigger", "UseVanillaMoleCost", true,
                "Use the final vanilla mole's resource cost for extra expansions.");
            ExtraMoleCost = config.Bind("Mole Trigger", "ExtraMoleCost", 150,
                new ConfigDescription("Resource cost when UseVanillaMoleCost is false.",
                    new AcceptableValueRange<int>(0, 10000)));
            // By the description, with an ExtraMoleCost of 150 and the default step of 25, a plot
            // bought after two completed rows costs 150 + 2 × 25 = 200. A value of 0 keeps pricing
            // flat.
            CostIncreasePerCompletedRow = config.Bind("Mole Trigger", "CostIncreasePerCompletedRow", 25,
                new ConfigDescription("Amount added to each plot price after every completed three-plot row. Set to 0 for flat pricing.",
                    new AcceptableValueRange<int>(0, 10000)));
            // The key "Enabled" repeats the General section's key. The entries stay separate
            // because BepInEx identifies an entry by its section and key together.
            EnableRemoteBuildStation = config.Bind("Remote Build Station", "Enabled", true,
                "Turn Woolhaven Small Statue 2 into a placeable Remote Construction Totem that opens the normal build menu.");
            // Values below 64 or above 512 are not accepted.
            RanchEnclosureScanLimit = config.Bind("Performance", "RanchEnclosureScanLimit", 128,
                new ConfigDescription("Maximum horizontal or vertical tiles checked by Woolhaven ranch enclosure searches while extra land is active.",
                    new AcceptableValueRange<int>(64, 512)));
            OptimizeExpandedBuildMode = config.Bind("Performance", "OptimizeExpandedBuildMode", true,
                "Use a moving window of placement overlay tiles instead of creating and updating one overlay object for every expanded-map tile.");
            // The default comes from PresetPlotLimit, so that constant must stay within 12 to 40,
            // or the default would fall outside this entry's own range.
            BuildTileWindowRadius = config.Bind("Performance", "BuildTileWindowRadius", PresetPlotLimit,
                new ConfigDescription("Radius of the visible build-overlay window around the placement cursor. Increase only if placement squares disappear at unusually wide camera zooms.",
                    new AcceptableValueRange<int>(12, 40)));
            // Defaults to false, so verbose logging is off unless the user turns it on in the
            // file.
            DebugLogging = config.Bind("Debug", "DebugLogging", false, "Write verbose EvenMoreSpace logs.");
        }
    }
}
