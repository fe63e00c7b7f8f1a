/*
 * Harmony patch classes that hand each hooked game method over to EvenMoreSpaceState,
 * RanchPerformanceState or BuildModePerformanceState. A bool prefix that returns false skips the
 * game's method, so each negated call below means "the mod already did the work". The build-mode
 * patches run in a fixed order: PlaceWindowTiles when placement starts, FollowCursor before each
 * availability pass, RunMouseCameraStep on every step, and ReleaseWindow when the tiles are
 * cleared or the region is destroyed. CallRedirect is the shared tool the transpilers use to swap
 * a call or field read for a static replacement.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreSpace
{
    internal static class DLCLandShowSlotPatch
    {
        /// <summary>
        /// A DLC-free save draws its own plots, so the game's slot must not appear over them.
        /// </summary>
        public static bool Prefix()
        {
            // When suppression is wanted, the helper returns true, so the prefix returns false and
            // the game's slot activation is skipped.
            return !EvenMoreSpaceState.ShouldSuppressVanillaLandSlotActivation();
        }

        /// <summary>
        /// A shown slot may be the last vanilla plot, whose mole must stay to sell the extra plots,
        /// and it redraws vanilla land that the expansion's dressing covers.
        /// </summary>
        public static void Postfix()
        {
            // Harmony runs postfixes even when a prefix skipped the original, so the mole check
            // and the repair happen whether or not the slot was shown.
            EvenMoreSpaceState.EnsureExtraMoleExists();
            EvenMoreSpaceState.ScheduleDelayedVisualRepair();
        }
    }

    internal static class BiomeBaseActivateRoomPatch
    {
        public static void Postfix()
        {
            // Runs after the room is active, so the expansion is applied to the room the game just
            // set up.
            EvenMoreSpaceState.ApplyExpansionOnBaseLoad();
        }
    }

    internal static class LocationPlaceStructuresPatch
    {
        /// <summary>
        /// A DLC-free save's plots must exist before the saved structures are put on the grid, or
        /// those standing on extra plots find no tile.
        /// </summary>
        public static void Prefix()
        {
            EvenMoreSpaceState.EnsureDlcFreeCustomGeometry();
        }
    }

    internal static class WoolhavenDeactivationPatch
    {
        /// <summary>
        /// Hands back what the DLC-free presentation hid, and re-checks whether the runtime
        /// patches still belong to this save.
        /// </summary>
        public static void Postfix()
        {
            EvenMoreSpaceState.ReleaseTransientDlcFreePresentation();
            // The refresh goes through the plugin instance, so it is skipped when there is none.
            if (EvenMoreSpacePlugin.Instance != null)
                EvenMoreSpacePlugin.Instance.RefreshExpansionRuntimePatches();
        }
    }

    internal static class DLCLandCombineCollidersPatch
    {
        public static void Postfix(ref PolygonCollider2D __result)
        {
            // Assigning through the ref replaces the collider that the game's caller receives.
            __result = EvenMoreSpaceState.ExpandCollider(__result);
        }
    }

    internal static class BiomeBaseCombineDlcRoomCollidersPatch
    {
        public static void Postfix()
        {
            EvenMoreSpaceState.RepairDlcEntrancePathAfterNativeColliderRebuild();
        }
    }

    internal static class PlacementRegionCreateFloodFillPatch
    {
        /// <summary>Returning false skips the game's fill when the expanded fill ran instead.</summary>
        public static bool Prefix(PlacementRegion __instance)
        {
            // A true from TryExpandedFloodFill means it filled region.Grid itself. A null region,
            // a missing collider or no active expansion returns false, and the game's own fill
            // runs.
            return !EvenMoreSpaceState.TryExpandedFloodFill(__instance);
        }
    }

    internal static class SaveAndLoadResetPatch
    {
        public static void Prefix(int saveSlot)
        {
            // As a prefix, the slot state is cleared before the game's reset runs.
            EvenMoreSpaceState.ClearSaveSlotState(saveSlot);
        }
    }

    internal static class SaveAndLoadDeletePatch
    {
        public static void Postfix(int saveSlot)
        {
            // As a postfix, the slot state is cleared only after the game's delete has run.
            EvenMoreSpaceState.ClearSaveSlotState(saveSlot);
        }
    }

    internal static class PlacementRegionConstraintsPatch
    {
        public static void XPostfix(ref Vector2 __result)
        {
            // Both axes pass through the same limit.
            RanchPerformanceState.LimitConstraint(ref __result);
        }

        public static void YPostfix(ref Vector2 __result)
        {
            RanchPerformanceState.LimitConstraint(ref __result);
        }
    }

    internal static class RanchTileScanPatch
    {
        public static void Prefix(Structures_Ranch __instance, out RanchPerformanceState.TileScanState __state)
        {
            // Harmony hands the same __state value to the finalizer, so the scope entered here is
            // the one that is left.
            __state = RanchPerformanceState.EnterTileScan(__instance);
        }

        /// <summary>Leaves the scan scope whatever the scan threw, and lets the exception through.</summary>
        public static Exception Finalizer(Exception __exception, RanchPerformanceState.TileScanState __state)
        {
            // A finalizer runs whether or not the scan threw. Returning __exception unchanged
            // rethrows it, and it is null when nothing was thrown.
            RanchPerformanceState.ExitTileScan(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Swaps each matching instruction for a static call that takes the same stack, in place, so
    /// its labels and exception blocks stay where they were.
    /// </summary>
    internal static class CallRedirect
    {
        internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
            Func<CodeInstruction, bool> matches, Type type, string method)
        {
            MethodInfo replacement = AccessTools.Method(type, method);
            foreach (CodeInstruction instruction in instructions)
            {
                if (matches(instruction))
                {
                    // The instruction object is changed rather than replaced, so any label or
                    // block marker on it stays. The stack must line up: a callvirt
                    // list.Contains(tile) leaves [list, tile], which becomes call
                    // ContainsTile(list, tile). An ldfld Grid leaves [region], which becomes
                    // GetAvailabilityTiles(region).
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                // This is lazy: matching and rewriting happen only while Harmony enumerates the
                // result.
                yield return instruction;
            }
        }
    }

    internal static class RanchInnerScanPatch
    {
        private static readonly MethodInfo RanchContainsFence = AccessTools.Method(typeof(Structures_Ranch), "ContainsFence");
        private static readonly MethodInfo TileListContains = AccessTools.Method(typeof(List<PlacementRegion.TileGridTile>), "Contains");
        private static readonly FieldInfo IndestructibleField = AccessTools.Field(typeof(StructureManager), "IndestructibleByRanchStructures");

        /// <summary>
        /// The scan's fence test, tile-list membership test and read of the indestructible types
        /// go through RanchPerformanceState's cached versions.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each Replace wraps the previous sequence, so all three swaps happen in a single pass
            // over the instructions.
            instructions = CallRedirect.Replace(instructions, i => i.Calls(RanchContainsFence), typeof(RanchPerformanceState), "ContainsFence");
            instructions = CallRedirect.Replace(instructions, i => i.Calls(TileListContains), typeof(RanchPerformanceState), "ContainsTile");
            // The value returned by the call takes the place of the field value the scan would
            // have read.
            return CallRedirect.Replace(instructions, i => i.LoadsField(IndestructibleField), typeof(RanchPerformanceState), "GetIndestructibleRanchStructures");
        }
    }

    internal static class RanchValidationPatch
    {
        public static bool Prefix(Interaction_Ranch __instance, StructuresData structure)
        {
            // A false return skips the game's validation for this structure.
            return RanchPerformanceState.ShouldRunValidation(__instance, structure);
        }
    }

    internal static class RanchFenceRefreshPatch
    {
        public static bool Prefix(Interaction_Ranch __instance)
        {
            return RanchPerformanceState.ShouldRunFenceRefresh(__instance);
        }
    }

    internal static class RanchFencePlacementPositionsPatch
    {
        public static bool Prefix(PlacementRegion __instance, List<Vector2Int> ___fenceableGridPositions, List<Vector2Int> ___touchingRanchGridPositions)
        {
            // The triple-underscore parameters are the region's private lists; the rebuild fills
            // them, and its return decides whether the game's version also runs.
            return RanchPerformanceState.RebuildFencePlacementPositions(__instance, ___fenceableGridPositions, ___touchingRanchGridPositions);
        }
    }

    internal static class ExpandedTreeTasksPatch
    {
        public static bool Prefix(Structures_Tree __instance)
        {
            // The same check guards tree and rubble tasks; false skips the game's method for this
            // resource.
            return EvenMoreSpaceState.IsResourceTaskAllowed(__instance);
        }
    }

    internal static class ExpandedRubbleTasksPatch
    {
        public static bool Prefix(Structures_Rubble __instance)
        {
            return EvenMoreSpaceState.IsResourceTaskAllowed(__instance);
        }
    }

    internal static class ExpandedChopTaskPatch
    {
        public static bool Prefix(FollowerTask_ChopTrees __instance)
        {
            // A task whose Tree is null counts as not allowed, because IsResourceTaskAllowed
            // returns false for a null resource.
            return EvenMoreSpaceState.IsResourceTaskAllowed(__instance.Tree);
        }
    }

    internal static class ExpandedRubbleTaskPatch
    {
        public static bool Prefix(FollowerTask_ClearRubble __instance)
        {
            return EvenMoreSpaceState.IsResourceTaskAllowed(__instance.Rubble);
        }
    }

    internal static class ExpandedRubbleDestinationPatch
    {
        public static void Postfix(FollowerTask_ClearRubble __instance)
        {
            // This overwrites the destination the game just computed. It is left unchanged unless
            // the rubble is on an extra plot and the destination is off that plot.
            __instance.Destination = EvenMoreSpaceState.GetRubbleWorkPosition(__instance.Rubble, __instance.Destination);
        }
    }

    internal static class BuildModePlaceTilesPatch
    {
        public static bool Prefix(PlacementRegion __instance)
        {
            // PlaceWindowTiles returns false once the window's overlays are made, which skips the
            // game's one-overlay-per-tile placement.
            return BuildModePerformanceState.PlaceWindowTiles(__instance);
        }
    }

    internal static class BuildModeTileAvailabilityPatch
    {
        private static readonly FieldInfo GridField = AccessTools.Field(typeof(PlacementRegion), "Grid");

        public static void Prefix(PlacementRegion __instance)
        {
            // The window moves to the cursor's cell before the availability loop reads
            // WindowTiles.
            BuildModePerformanceState.FollowCursor(__instance);
        }

        /// <summary>The availability loop reads the window's tiles in place of the whole grid.</summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each Grid read becomes GetAvailabilityTiles(region), which yields the window's tiles
            // for the window's region and the full grid otherwise.
            return CallRedirect.Replace(instructions, i => i.LoadsField(GridField), typeof(BuildModePerformanceState), "GetAvailabilityTiles");
        }
    }

    internal static class BuildModeGetTilePatch
    {
        public static bool Prefix(PlacementRegion __instance, Vector3 worldPosition, ref PlacementRegion.TileGridTile __result)
        {
            // TryGetTile returns true once it has handled the lookup, even when no tile sits there
            // and __result is null. In that case the game's linear search is still skipped.
            return !BuildModePerformanceState.TryGetTile(__instance, worldPosition, out __result);
        }
    }

    internal static class BuildModeGetClosestTilePatch
    {
        public static bool Prefix(PlacementRegion __instance, Vector3 worldPosition, float maxDistance, ref PlacementRegion.TileGridTile __result)
        {
            // Same contract as the tile lookup: a handled search with no tile in reach leaves
            // __result null and skips the game's search.
            return !BuildModePerformanceState.TryGetClosestTile(__instance, worldPosition, maxDistance, out __result);
        }
    }

    internal static class BuildModeMouseCameraGatePatch
    {
        private static readonly MethodInfo MouseAndCameraStep = AccessTools.Method(typeof(PlacementRegion), "UpdateMouseAndCamera");

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Routing every step through RunMouseCameraStep stamps the time that
            // CleanupInterruptedOverlay checks against its one-second limit.
            return CallRedirect.Replace(instructions, i => i.Calls(MouseAndCameraStep), typeof(BuildModePerformanceState), "RunMouseCameraStep");
        }
    }

    internal static class BuildModeClearTilesPatch
    {
        public static void Prefix(PlacementRegion __instance)
        {
            // ReleaseWindow ignores regions that do not own the window, so clearing another
            // region's tiles leaves the window intact.
            BuildModePerformanceState.ReleaseWindow(__instance);
        }
    }

    internal static class BuildModeRegionDestroyPatch
    {
        public static void Prefix(PlacementRegion __instance)
        {
            // As a prefix, this runs before the region is gone, while its overlays can still be
            // destroyed one by one.
            BuildModePerformanceState.ReleaseWindow(__instance);
        }
    }
}
