/*
 * Hooks into the game through BepInEx and Harmony in two layers. Awake binds the config, installs
 * a fixed set of patches for the whole session and subscribes state handlers to StructureManager
 * events. Update then polls twice per real-time second and, through
 * RefreshExpansionRuntimePatches, installs or removes a second set of build, ranch and
 * follower-task patches depending on EvenMoreSpaceState.HasActiveExpansion. The static Instance,
 * Log and HarmonyInstance fields are shared with the other patch classes.
 * _expansionRuntimePatchesInstalled records which layer state is in effect. OnDestroy undoes the
 * subscriptions, the runtime set and finally every patch this plugin owns.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreSpace
{
    /// <summary>
    /// The GUID given to BepInEx here is also the Harmony ID and the owner filter used when
    /// unpatching, so all three stay in step through the one constant.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class EvenMoreSpacePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the Harmony instance ID in Awake and as the owner argument to Unpatch, so
        /// runtime unpatching removes only patches created under this ID.
        /// </summary>
        public const string PluginGuid = "com.cotl.evenmorespace";
        public const string PluginName = "EvenMoreSpace";
        public const string PluginVersion = "0.3.76";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        internal static EvenMoreSpacePlugin Instance;
        /// <summary>
        /// Copied from the BepInEx Logger so static patch classes can log without a plugin
        /// reference.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Null until Awake runs; RefreshExpansionRuntimePatches, UnpatchRuntimeMethod and
        /// OnDestroy all check for null before using it.
        /// </summary>
        internal static Harmony HarmonyInstance;

        /// <summary>
        /// Starts false, so the first refresh installs the runtime set only if the save already has
        /// active expansion, and does nothing otherwise.
        /// </summary>
        private bool _expansionRuntimePatchesInstalled;
        /// <summary>
        /// Next Time.unscaledTime at which Update may poll; it starts at zero, so the first Update
        /// call polls at once.
        /// </summary>
        private float _nextRuntimePatchCheck;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Binding comes before any patch is installed and before the load message reads
            // EvenMoreSpaceConfig.PresetPlotLimit.
            EvenMoreSpaceConfig.Bind(Config);

            // Every patch below is registered under PluginGuid, which is what lets UnpatchSelf and
            // the owner-filtered Unpatch find them again.
            HarmonyInstance = new Harmony(PluginGuid);
            // These patches stay in place for the whole session, whatever save is loaded; only
            // UnpatchSelf in OnDestroy removes them.
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(Interaction_PurchaseLand), "Start"),
                prefix: new HarmonyMethod(typeof(PurchaseLandStartPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(Interaction_PurchaseLand), "OnInteract"),
                prefix: new HarmonyMethod(typeof(PurchaseLandInteractPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(DLCLandController), "ShowSlot"),
                prefix: new HarmonyMethod(typeof(DLCLandShowSlotPatch), "Prefix"),
                postfix: new HarmonyMethod(typeof(DLCLandShowSlotPatch), "Postfix"));
            // The parameter-type array selects the ActivateRoom overload that takes a single bool.
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(BiomeBaseManager), "ActivateRoom", new Type[] { typeof(bool) }),
                postfix: new HarmonyMethod(typeof(BiomeBaseActivateRoomPatch), "Postfix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(LocationManager), "PlaceStructures"),
                prefix: new HarmonyMethod(typeof(LocationPlaceStructuresPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(DataManager), "DeactivateWoolhavenDLC"),
                postfix: new HarmonyMethod(typeof(WoolhavenDeactivationPatch), "Postfix"));
            // The explicit Vector2[], PolygonCollider2D, int signature selects one
            // CombineColliders overload by its parameters.
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(DLCLandController), "CombineColliders",
                    new Type[] { typeof(Vector2[]), typeof(PolygonCollider2D), typeof(int) }),
                postfix: new HarmonyMethod(typeof(DLCLandCombineCollidersPatch), "Postfix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(BiomeBaseManager), "CombineDLCRoomColliders"),
                postfix: new HarmonyMethod(typeof(BiomeBaseCombineDlcRoomCollidersPatch), "Postfix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(PlacementRegion), "CreateFloodFill"),
                prefix: new HarmonyMethod(typeof(PlacementRegionCreateFloodFillPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(SaveAndLoad), "ResetSave"),
                prefix: new HarmonyMethod(typeof(SaveAndLoadResetPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(SaveAndLoad), "DeleteSaveSlot"),
                postfix: new HarmonyMethod(typeof(SaveAndLoadDeletePatch), "Postfix"));
            // Only the PlaceStructure overload taking StructuresData and GameObject gets the
            // postfix.
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(LocationManager), "PlaceStructure",
                    new Type[] { typeof(StructuresData), typeof(GameObject) }),
                postfix: new HarmonyMethod(typeof(RemoteBuildStationPlacePatch), "Postfix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(Lamb.UI.BuildMenu.UIBuildMenuController), "Awake"),
                prefix: new HarmonyMethod(typeof(RemoteBuildStationMenuPatch), "Prefix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(StructuresData), "LocalizedName"),
                postfix: new HarmonyMethod(typeof(RemoteBuildStationNamePatch), "Postfix"));
            HarmonyInstance.Patch(
                AccessTools.Method(typeof(StructuresData), "LocalizedDescription"),
                postfix: new HarmonyMethod(typeof(RemoteBuildStationDescriptionPatch), "Postfix"));
            // Each subscription here has a matching unsubscription in OnDestroy; MarkGridDirty
            // listens to four separate structure events.
            StructureManager.OnStructuresPlaced += EvenMoreSpaceState.ScheduleDelayedVisualRepair;
            StructureManager.OnStructuresPlaced += BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureAddedToGrid += BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureMoved += BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureRemoved += BuildModePerformanceState.MarkGridDirty;

            Log.LogInfo("EvenMoreSpace (walled-plot edition) loaded with the " +
                EvenMoreSpaceConfig.PresetPlotLimit + "-plot preset.");
            // Called once here so a save that is already expanded gets its runtime patches before
            // the first Update poll.
            RefreshExpansionRuntimePatches();
        }

        private void Update()
        {
            // Unscaled time keeps polling going while the game's time scale is zero; for example a
            // check at 10.2 seconds sets the next one for 10.7.
            if (Time.unscaledTime < _nextRuntimePatchCheck) return;
            // The next check time is stored before the work runs, so an exception below still
            // delays the retry by half a second.
            _nextRuntimePatchCheck = Time.unscaledTime + 0.5f;
            RefreshExpansionRuntimePatches();
            // Runs after the patch refresh, so the overlay cleanup and trigger refresh see the
            // patch state just chosen for this tick.
            BuildModePerformanceState.CleanupInterruptedOverlay();
            EvenMoreSpaceState.RefreshExpansionTrigger();
        }

        /// <summary>
        /// Compares the save's expansion state with the flag and acts only when they differ: it
        /// installs the runtime set on a switch to active and unpatches and resets caches on a
        /// switch to inactive.
        /// </summary>
        internal void RefreshExpansionRuntimePatches()
        {
            bool active = EvenMoreSpaceState.HasActiveExpansion();
            // Equal states mean the right set is already in place, so repeated polls cost only the
            // HasActiveExpansion call.
            if (active == _expansionRuntimePatchesInstalled || HarmonyInstance == null) return;
            if (active)
            {
                // Postfixes on the X_Constraints and Y_Constraints property getters, found through
                // AccessTools.PropertyGetter.
                HarmonyInstance.Patch(
                    AccessTools.PropertyGetter(typeof(PlacementRegion), "X_Constraints"),
                    postfix: new HarmonyMethod(typeof(PlacementRegionConstraintsPatch), "XPostfix"));
                HarmonyInstance.Patch(
                    AccessTools.PropertyGetter(typeof(PlacementRegion), "Y_Constraints"),
                    postfix: new HarmonyMethod(typeof(PlacementRegionConstraintsPatch), "YPostfix"));
                // Prefix and finalizer are paired on GetRanchingTiles; the finalizer runs even
                // when the original or the prefix throws.
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Structures_Ranch), "GetRanchingTiles"),
                    prefix: new HarmonyMethod(typeof(RanchTileScanPatch), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(RanchTileScanPatch), "Finalizer"));
                // One transpiler class rewrites both GetValidRanchingTiles and WillHitFence.
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Structures_Ranch), "GetValidRanchingTiles"),
                    transpiler: new HarmonyMethod(typeof(RanchInnerScanPatch), "Transpiler"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Structures_Ranch), "WillHitFence"),
                    transpiler: new HarmonyMethod(typeof(RanchInnerScanPatch), "Transpiler"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Interaction_Ranch), "CheckValidEnclosure",
                        new Type[] { typeof(StructuresData) }),
                    prefix: new HarmonyMethod(typeof(RanchValidationPatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(Interaction_Ranch), "UpdateAllFences"),
                    prefix: new HarmonyMethod(typeof(RanchFenceRefreshPatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "UpdateFenceablePositions"),
                    prefix: new HarmonyMethod(typeof(RanchFencePlacementPositionsPatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "PlaceTiles"),
                    prefix: new HarmonyMethod(typeof(BuildModePlaceTilesPatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "GetTile", new Type[] { typeof(Vector3) }),
                    prefix: new HarmonyMethod(typeof(BuildModeGetTilePatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "GetClosestTileAtWorldPosition",
                        new Type[] { typeof(Vector3), typeof(float) }),
                    prefix: new HarmonyMethod(typeof(BuildModeGetClosestTilePatch), "Prefix"));
                // If any Patch call in this branch throws, the exception leaves the method before
                // the flag is set, so the next poll tries the whole install again.
                PatchBuildMouseRuntimeMethods();
                // UpdateTileAvailability gets a prefix and a transpiler in a single Patch call.
                MethodBase tileAvailability = AccessTools.Method(typeof(PlacementRegion), "UpdateTileAvailability");
                HarmonyInstance.Patch(
                    tileAvailability,
                    prefix: new HarmonyMethod(typeof(BuildModeTileAvailabilityPatch), "Prefix"),
                    transpiler: new HarmonyMethod(typeof(BuildModeTileAvailabilityPatch), "Transpiler"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "ClearTilesIE"),
                    prefix: new HarmonyMethod(typeof(BuildModeClearTilesPatch), "Prefix"));
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlacementRegion), "OnDestroy"),
                    prefix: new HarmonyMethod(typeof(BuildModeRegionDestroyPatch), "Prefix"));
                // Resource-task patches run last and catch their own exceptions, so a failure
                // there does not stop the flag from being set to true.
                PatchResourceTaskRuntimeMethods();
                Log.LogInfo("Enabled expanded-map build and ranch patches for an active extra-land save.");
            }
            else
            {
                // Unpatching comes first; the three performance and repair states are then reset
                // so cached data does not outlive the expanded save.
                UnpatchExpansionRuntimeMethods();
                RanchPerformanceState.Reset();
                BuildModePerformanceState.Reset();
                EvenMoreSpaceState.ResetPlacementGridRepairState();
                Log.LogInfo("Disabled expanded-map build and ranch patches because this save has no active extra land.");
            }
            // Reached only when the chosen branch returned normally, keeping the flag in line with
            // what was actually installed.
            _expansionRuntimePatchesInstalled = active;
        }

        /// <summary>
        /// Looks up five follower and resource-task methods and patches each one that exists. If
        /// any Patch call throws, all five are unpatched again, so this group is installed
        /// completely or not at all for the current activation.
        /// </summary>
        private void PatchResourceTaskRuntimeMethods()
        {
            var treeAvailableTasks = AccessTools.Method(typeof(Structures_Tree), "GetAvailableTasks");
            var rubbleAvailableTasks = AccessTools.Method(typeof(Structures_Rubble), "GetAvailableTasks");
            var chopBegin = AccessTools.Method(typeof(FollowerTask_ChopTrees), "OnDoingBegin",
                new Type[] { typeof(Follower) });
            var rubbleBegin = AccessTools.Method(typeof(FollowerTask_ClearRubble), "OnDoingBegin",
                new Type[] { typeof(Follower) });
            var rubbleDestination = AccessTools.Method(typeof(FollowerTask_ClearRubble), "UpdateDestination",
                new Type[] { typeof(Follower) });
            try
            {
                // A null lookup only skips that method; the other four are still patched.
                if (treeAvailableTasks != null)
                    HarmonyInstance.Patch(treeAvailableTasks, prefix: new HarmonyMethod(typeof(ExpandedTreeTasksPatch), "Prefix"));
                if (rubbleAvailableTasks != null)
                    HarmonyInstance.Patch(rubbleAvailableTasks, prefix: new HarmonyMethod(typeof(ExpandedRubbleTasksPatch), "Prefix"));
                if (chopBegin != null)
                    HarmonyInstance.Patch(chopBegin, prefix: new HarmonyMethod(typeof(ExpandedChopTaskPatch), "Prefix"));
                if (rubbleBegin != null)
                    HarmonyInstance.Patch(rubbleBegin, prefix: new HarmonyMethod(typeof(ExpandedRubbleTaskPatch), "Prefix"));
                if (rubbleDestination != null)
                    HarmonyInstance.Patch(rubbleDestination, postfix: new HarmonyMethod(typeof(ExpandedRubbleDestinationPatch), "Postfix"));
            }
            catch (Exception ex)
            {
                // Unpatching filters on PluginGuid, so methods from this group that were never
                // patched, or that other mods patched, are left as they were.
                UnpatchRuntimeMethod(treeAvailableTasks);
                UnpatchRuntimeMethod(rubbleAvailableTasks);
                UnpatchRuntimeMethod(chopBegin);
                UnpatchRuntimeMethod(rubbleBegin);
                UnpatchRuntimeMethod(rubbleDestination);
                Log.LogError("Could not install expanded resource-task guards; they were disabled for this session: " + ex.Message);
            }
        }

        /// <summary>
        /// PlaceObject and PlaceObject_o are enumerator methods, so the shared mouse-gate
        /// transpiler is applied to the MoveNext that runs their bodies, not to the methods
        /// themselves.
        /// </summary>
        private void PatchBuildMouseRuntimeMethods()
        {
            var placeObjectMoveNext = GetPlacementEnumeratorMoveNext("PlaceObject");
            var placeObjectOtherMoveNext = GetPlacementEnumeratorMoveNext("PlaceObject_o");
            // One HarmonyMethod instance serves both targets, since the same transpiler applies to
            // each.
            var mouseGate = new HarmonyMethod(typeof(BuildModeMouseCameraGatePatch), "Transpiler");
            if (placeObjectMoveNext != null)
                HarmonyInstance.Patch(placeObjectMoveNext, transpiler: mouseGate);
            if (placeObjectOtherMoveNext != null)
                HarmonyInstance.Patch(placeObjectOtherMoveNext, transpiler: mouseGate);
        }

        /// <summary>
        /// Returns null when PlacementRegion has no method of that name, and every caller checks
        /// for null before patching or unpatching.
        /// </summary>
        private static MethodBase GetPlacementEnumeratorMoveNext(string methodName)
        {
            MethodBase method = AccessTools.Method(typeof(PlacementRegion), methodName);
            if (method == null) return null;
            // AccessTools.EnumeratorMoveNext resolves the MoveNext of the enumerator type the
            // method returns, which is where the iterator code executes.
            return AccessTools.EnumeratorMoveNext(method);
        }

        /// <summary>
        /// Lists the same targets, with the same signatures, as the install branch and
        /// PatchResourceTaskRuntimeMethods; a method added there must also be added here, or its
        /// patch survives deactivation.
        /// </summary>
        private void UnpatchExpansionRuntimeMethods()
        {
            UnpatchRuntimeMethod(AccessTools.PropertyGetter(typeof(PlacementRegion), "X_Constraints"));
            UnpatchRuntimeMethod(AccessTools.PropertyGetter(typeof(PlacementRegion), "Y_Constraints"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Structures_Ranch), "GetRanchingTiles"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Structures_Ranch), "GetValidRanchingTiles"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Structures_Ranch), "WillHitFence"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Interaction_Ranch), "CheckValidEnclosure",
                new Type[] { typeof(StructuresData) }));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Interaction_Ranch), "UpdateAllFences"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "UpdateFenceablePositions"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "PlaceTiles"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "GetTile", new Type[] { typeof(Vector3) }));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "GetClosestTileAtWorldPosition",
                new Type[] { typeof(Vector3), typeof(float) }));
            UnpatchRuntimeMethod(GetPlacementEnumeratorMoveNext("PlaceObject"));
            UnpatchRuntimeMethod(GetPlacementEnumeratorMoveNext("PlaceObject_o"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "UpdateTileAvailability"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "ClearTilesIE"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(PlacementRegion), "OnDestroy"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Structures_Tree), "GetAvailableTasks"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(Structures_Rubble), "GetAvailableTasks"));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(FollowerTask_ChopTrees), "OnDoingBegin",
                new Type[] { typeof(Follower) }));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(FollowerTask_ClearRubble), "OnDoingBegin",
                new Type[] { typeof(Follower) }));
            UnpatchRuntimeMethod(AccessTools.Method(typeof(FollowerTask_ClearRubble), "UpdateDestination",
                new Type[] { typeof(Follower) }));
        }

        /// <summary>
        /// Removes every patch kind this plugin placed on the method, filtered by owner PluginGuid,
        /// so other mods' patches on it stay; null methods and a missing Harmony instance are
        /// ignored.
        /// </summary>
        private void UnpatchRuntimeMethod(MethodBase method)
        {
            if (method != null && HarmonyInstance != null)
                HarmonyInstance.Unpatch(method, HarmonyPatchType.All, PluginGuid);
        }

        /// <summary>
        /// Tears down in reverse: event handlers first, then the runtime patch set, cached state
        /// and finally every remaining patch.
        /// </summary>
        private void OnDestroy()
        {
            StructureManager.OnStructuresPlaced -= EvenMoreSpaceState.ScheduleDelayedVisualRepair;
            StructureManager.OnStructuresPlaced -= BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureAddedToGrid -= BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureMoved -= BuildModePerformanceState.MarkGridDirty;
            StructureManager.OnStructureRemoved -= BuildModePerformanceState.MarkGridDirty;
            // The runtime set is removed explicitly, and the flag cleared, before UnpatchSelf.
            if (_expansionRuntimePatchesInstalled)
            {
                UnpatchExpansionRuntimeMethods();
                _expansionRuntimePatchesInstalled = false;
            }
            RanchPerformanceState.Reset();
            BuildModePerformanceState.Reset();
            // Handled here and not in the runtime-patch branch, so it runs whenever the plugin is
            // destroyed.
            EvenMoreSpaceState.ReleaseTransientDlcFreePresentation();
            if (HarmonyInstance != null)
                HarmonyInstance.UnpatchSelf();
            // The identity check keeps a newer plugin instance that has already taken over
            // Instance from being cleared.
            if (Instance == this)
                Instance = null;
        }
    }
}
