/*
 * Drives the extra base-expansion purchases, a standalone expansion marker, a remote construction
 * totem and the Harmony prefix and postfix hooks that route game calls into them. Both expansion
 * coroutines first check the saved step count against the configured maximum and the cost against
 * the inventory. They then rebuild the base at the next step before taking payment, save the new
 * step count and move the interaction to its next position; a finally block rolls the rebuild back
 * whenever the step was not saved. The totem is unlocked and attached through the patches, and its
 * interaction opens the vanilla build menu with time paused, then hands the chosen type to the
 * placement region.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.BuildMenu;
using Spine.Unity;
using src.Extensions;
using UnityEngine;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        private struct SpriteShapePointSnapshot
        {
            internal Vector3 Position;
            internal Vector3 LeftTangent;
            internal Vector3 RightTangent;
            internal ShapeTangentMode TangentMode;
            internal float Height;
            internal int SpriteIndex;
            internal bool Corner;
        }

        private struct SuppressedGameObjectState
        {
            internal GameObject Target;
            internal bool ActiveSelf;
        }

        private struct HiddenConnectorColliderState
        {
            internal Collider2D Collider;
            internal bool Enabled;
        }

        /// <summary>
        /// Purchases one expansion step through the free marker. Payment is always in LOG items,
        /// and the base is rebuilt before anything is charged. Example: 2 completed steps and a
        /// maximum of 5 give a target of 3; a maximum of 2 would shake the player and stop.
        /// </summary>
        internal static IEnumerator RunDlcFreeExpansion(FreeExpansionInteraction marker, StateMachine state)
        {
            int completedSteps = GetExtraSteps();
            if (marker == null || completedSteps >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
            {
                ShakePlayer(state);
                yield break;
            }

            // A null interaction is passed because this path has no purchase-land object to read a
            // cost from.
            int moleCost = GetMoleCostForStep(null, completedSteps);
            if (moleCost > 0 && Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG) < moleCost)
            {
                ShakePlayer(state);
                yield break;
            }

            // The finally block reads both flags. "committed" becomes true only after the step
            // count is saved, and "charged" only after the items are removed, so a refund happens
            // only when something was actually taken.
            bool committed = false;
            bool charged = false;
            try
            {
                if (state != null)
                    state.CURRENT_STATE = StateMachine.State.CustomAnimation;

                marker.Interactable = false;

                int targetSteps = completedSteps + 1;
                // If the rebuild fails, the yield break still runs the finally block. Because
                // committed is false, that block restores the old step count and rebuilds the base
                // at completedSteps.
                if (!ApplyExpansionToCurrentBase(true, targetSteps, false))
                {
                    ShakePlayer(state);
                    EvenMoreSpacePlugin.Log.LogError("DLC-free expansion was not charged because the base rebuild failed.");
                    yield break;
                }

                yield return new WaitForSeconds(0.2f);

                PlayAudio("event:/ui/open_menu", marker.transform.position);
                if (CameraManager.instance != null)
                    CameraManager.instance.ShakeCameraForDuration(SceneryBaseLift, SegmentJoinOverlap, 1.5f, true);

                if (moleCost > 0)
                {
                    Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, -moleCost, 0);
                    charged = true;
                }

                // The step count is saved only after payment succeeds. If ChangeItemQuantity
                // throws, charged stays false and the rollback restores the step count without
                // refunding.
                SetExtraSteps(targetSteps);
                committed = true;
                PopulatePendingSegments();

                // The marker moves to the position for the new step count and its interaction
                // region is refreshed, so the next purchase starts from the new edge. Nearby
                // players are then moved next to it.
                marker.transform.position = GetNextMolePosition(targetSteps, marker.transform.position);
                RefreshInteractionRegion(marker);
                MovePlayersNear(marker.transform.position);

                yield return new WaitForSeconds(0.15f);
            }
            finally
            {
                // This runs on an early yield break or an exception before commit. It refunds only
                // what was charged and rebuilds the base at the original count.
                if (!committed)
                {
                    if (charged)
                        Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, moleCost, 0);
                    SetExtraSteps(completedSteps);
                    ApplyExpansionToCurrentBase(true, completedSteps, false);
                }

                // The state is reset only while it is still CustomAnimation, so a state that
                // something else set during the wait is not overwritten.
                if (state != null && state.CURRENT_STATE == StateMachine.State.CustomAnimation)
                    state.CURRENT_STATE = StateMachine.State.Idle;

                if (marker != null)
                    marker.Interactable = true;

                // Called on every exit, successful or not, so the marker is re-checked after each
                // attempt.
                EnsureDlcFreeExpansionMarker();
            }

            if (committed)
                EvenMoreSpacePlugin.Log.LogInfo("Added DLC-free base expansion step " + GetExtraSteps().ToString() + ".");
        }

        /// <summary>
        /// Purchases one extra step through a purchase-land interaction. The cost type and amount
        /// come from that interaction. It adds a first-wing choice for each new row, a temporary
        /// camera target and mole animations to the same rebuild-then-charge-then-commit order used
        /// above.
        /// </summary>
        internal static IEnumerator RunExtraMoleExpansion(Interaction_PurchaseLand interaction, StateMachine state)
        {
            int oldSteps = GetExtraSteps();
            if (oldSteps >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
            {
                ShakePlayer(state);
                EvenMoreSpacePlugin.Log.LogInfo("Extra Woolhaven expansion is already at the configured max.");
                yield break;
            }

            // The cost type is read from a private field of the interaction rather than fixed,
            // unlike the LOG cost of the free marker.
            InventoryItem.ITEM_TYPE costType = GetPrivateCostType(interaction);
            int moleCost = GetMoleCostForStep(interaction, oldSteps);

            if (moleCost > 0 && Inventory.GetItemQuantity(costType) < moleCost)
            {
                ShakePlayer(state);
                yield break;
            }

            PrepareExtraInteraction(interaction, state);

            interaction.Interactable = false;
            SkeletonAnimation sourceSpine = SpineField != null ? SpineField.GetValue(interaction) as SkeletonAnimation : null;
            GameManager gameManager = GameManager.GetInstance();
            GameObject cameraTarget = null;
            bool conversationStarted = false;

            bool rebuildCommitted = false;
            // Both wing-order values are captured before any change, so the finally block can
            // restore them exactly if the step is not committed.
            int previousRightFirstRows = GetRightFirstRows();
            int previousRightFirstRowsHigh = GetRightFirstRowsHigh();
            bool rightFirstRowToggled = false;

            try
            {
                if (state != null)
                    state.CURRENT_STATE = StateMachine.State.CustomAnimation;

                if (sourceSpine != null)
                {
                    sourceSpine.gameObject.SetActive(true);
                    SafePlayMoleAnimation(sourceSpine, "dig_up", "idle");
                }

                int targetSteps = oldSteps + 1;

                // Steps come in groups of three, and the second step of each group (old counts 1,
                // 4, 7, …) picks which wing of that row is built first. Example: oldSteps 4 gives
                // row 1, logged as row 2. Right is chosen when the player stands at or to the
                // right of the interaction's x position.
                if (oldSteps % 3 == 1)
                {
                    int row = oldSteps / 3;
                    bool right = state != null && state.transform.position.x >= interaction.transform.position.x;
                    SetRightFirstRow(row, right);
                    rightFirstRowToggled = true;
                    EvenMoreSpacePlugin.Log.LogInfo("Selected " + (right ? "right" : "left") + " as the first wing for extra Woolhaven row " + (row + 1).ToString() + ".");
                }

                // The rebuild happens before payment. On failure, the finally block restores the
                // wing choice and rebuilds at oldSteps.
                if (!ApplyExpansionToCurrentBase(true, targetSteps, false))
                {
                    ShakePlayer(state);
                    EvenMoreSpacePlugin.Log.LogError("Extra Woolhaven expansion was not charged because the map rebuild failed.");
                    yield break;
                }

                GameObject sourceCameraTarget = CameraTargetField != null ? CameraTargetField.GetValue(interaction) as GameObject : null;
                // A temporary object holds the camera position. It is destroyed in the finally
                // block, and the conversation is ended only if it was started.
                cameraTarget = new GameObject("EvenMoreSpace Expansion Camera Target");
                cameraTarget.transform.position = GetExpansionCameraPosition(sourceCameraTarget != null ? sourceCameraTarget.transform.position : interaction.transform.position);

                if (cameraTarget != null && gameManager != null)
                {
                    gameManager.OnConversationNew(true, true, null);
                    gameManager.OnConversationNext(cameraTarget, 15f);
                    conversationStarted = true;
                }

                yield return new WaitForSeconds(SegmentJoinOverlap);

                PlayAudio("event:/dlc/env/gofernon/base_expand", interaction.transform.position);
                if (CameraManager.instance != null)
                    CameraManager.instance.ShakeCameraForDuration(0.4f, 0.55f, 2f, true);

                // "charged" means the cost was taken and decides the refund; rebuildCommitted
                // tracks the saved step count.
                bool charged = false;
                // The outer try has only a finally, which lets it contain yields. The commit
                // therefore gets its own small try/catch with no yield inside, and it stores any
                // exception so the rollback and early exit can run after the catch.
                Exception commitException = null;
                try
                {
                    if (moleCost > 0)
                    {
                        Inventory.ChangeItemQuantity(costType, -moleCost, 0);
                        charged = true;
                    }

                    SetExtraSteps(targetSteps);
                    rebuildCommitted = true;
                    PopulatePendingSegments();
                }
                catch (Exception exception)
                {
                    commitException = exception;
                }

                // On commit failure, this refunds the cost if it was taken, restores the saved
                // count and clears rebuildCommitted. The finally block then also restores the wing
                // choice and rebuilds at oldSteps.
                if (commitException != null)
                {
                    if (charged)
                        Inventory.ChangeItemQuantity(costType, moleCost, 0);
                    SetExtraSteps(oldSteps);
                    rebuildCommitted = false;
                    ShakePlayer(state);
                    EvenMoreSpacePlugin.Log.LogError("Rolled back extra Woolhaven expansion after commit failure: " + commitException);
                    yield break;
                }

                interaction.transform.position = GetNextMolePosition(targetSteps, interaction.transform.position);
                RefreshInteractionRegion(interaction);
                MovePlayersNear(interaction.transform.position);

                yield return new WaitForSeconds(0.4f);

                if (sourceSpine != null)
                {
                    sourceSpine.gameObject.SetActive(true);
                    SafePlayMoleAnimation(sourceSpine, "idle", "idle");
                }

                // Marks the interaction as shown and revealed so it stays visible at its new
                // position.
                interaction.ForceShown = true;
                SetPrivateBool(IsRevealedField, interaction, true);
            }
            finally
            {
                // Runs on every path where the new count was not kept, including a failed rebuild
                // and a commit failure. It undoes the wing toggle only if this call made one.
                if (!rebuildCommitted)
                {
                    if (rightFirstRowToggled)
                    {
                        SetRightFirstRows(previousRightFirstRows);
                        SetRightFirstRowsHigh(previousRightFirstRowsHigh);
                    }

                    ApplyExpansionToCurrentBase(true, oldSteps, false);
                }

                if (state != null && state.CURRENT_STATE == StateMachine.State.CustomAnimation)
                    state.CURRENT_STATE = StateMachine.State.Idle;

                if (conversationStarted && gameManager != null)
                    gameManager.OnConversationEnd(true, true);

                if (cameraTarget != null)
                    UnityEngine.Object.Destroy(cameraTarget);

                interaction.Interactable = true;

                // Called on every exit, so the final mole's state is re-applied whether or not the
                // step succeeded.
                KeepFinalMoleAlive(interaction);
            }

            if (rebuildCommitted)
                EvenMoreSpacePlugin.Log.LogInfo("Added extra Woolhaven expansion step " + GetExtraSteps().ToString() + ".");
        }

        /// <summary>
        /// Re-runs the ground, grid, connector, bridge, wall and onboarding rebuilds several times
        /// after a base loads. It first waits one frame, then waits 0.5, 1.5, 3, 6, 12 and 20 real
        /// seconds between passes, which gives passes at about 0.5, 2, 5, 11, 23 and 43 seconds
        /// after the start.
        /// </summary>
        private static IEnumerator RunDelayedConnectorVisualRepair()
        {
            yield return null;

            float[] delays = new float[] { 0.5f, 1.5f, 3f, 6f, 12f, 20f };
            for (int pass = 0; pass < delays.Length; pass++)
            {
                // Realtime waits keep the passes running even while Time.timeScale is 0.
                yield return new WaitForSecondsRealtime(delays[pass]);

                // Each pass has its own try, so one failing pass is logged and the later passes
                // still run.
                try
                {
                    // The collider from the last expansion is preferred. Otherwise the first room
                    // piece's collider is used, and a pass with neither does nothing.
                    PolygonCollider2D collider = _lastExpansionCollider;
                    if (collider == null &&
                        BiomeBaseManager.Instance != null &&
                        BiomeBaseManager.Instance.Room != null &&
                        BiomeBaseManager.Instance.Room.Pieces != null &&
                        BiomeBaseManager.Instance.Room.Pieces.Count > 0)
                    {
                        collider = BiomeBaseManager.Instance.Room.Pieces[0].Collider;
                    }

                    if (collider != null)
                    {
                        ForceBakeExpandedGround();
                        EnsurePlacementGridCoversExpansion(UsesVanillaDlcGeometry());
                        UpdateConnectorScenery(collider);
                        RebuildConnectorBridges(collider);
                        RebuildPlotWalls(collider);
                        UpdateDlcFreeOnboardingPresentation();
                    }
                }
                catch (Exception exception)
                {
                    EvenMoreSpacePlugin.Log.LogError("Delayed connector visual repair pass " + (pass + 1).ToString() + " failed: " + exception);
                }
            }

            // Cleared only after all six passes, whatever each pass did.
            _delayedVisualRepairScheduled = false;
            EvenMoreSpacePlugin.Log.LogInfo("Completed delayed connector cleanup and wall-trim repair for the loaded expanded base.");
        }
    }

    /// <summary>
    /// An interaction on the free expansion marker that runs RunDlcFreeExpansion and refreshes its
    /// label when the run ends.
    /// </summary>
    internal sealed class FreeExpansionInteraction : Interaction
    {
        private bool _purchaseRunning;

        private void Awake()
        {
            UpdateLocalisation();
        }

        public override void UpdateLocalisation()
        {
            base.UpdateLocalisation();
            label = EvenMoreSpaceState.GetDlcFreeExpansionLabel();
        }

        public override void GetLabel()
        {
            label = EvenMoreSpaceState.GetDlcFreeExpansionLabel();
        }

        public override void OnInteract(StateMachine interactionState)
        {
            // The _purchaseRunning guard blocks a second purchase while one coroutine is still in
            // progress, and nothing starts when expansion is not available.
            if (_purchaseRunning || interactionState == null || !EvenMoreSpaceState.IsDlcFreeExpansionAvailable())
                return;

            base.OnInteract(interactionState);
            _purchaseRunning = true;
            StartCoroutine(RunPurchase(interactionState));
        }

        private IEnumerator RunPurchase(StateMachine interactionState)
        {
            // Waits for the nested coroutine to finish before clearing the guard, so the guard
            // covers every yield of the purchase.
            yield return StartCoroutine(EvenMoreSpaceState.RunDlcFreeExpansion(this, interactionState));
            _purchaseRunning = false;
            UpdateLocalisation();
        }
    }

    /// <summary>
    /// Unlocks, names, describes and attaches the interaction for the construction totem.
    /// StationType is the single type value compared in every check here and in the name and
    /// description patches.
    /// </summary>
    internal static class RemoteBuildStationFeature
    {
        internal const string StationName = "Remote Construction Totem";
        internal const string StationDescription = "Opens the normal construction menu from wherever this totem is placed.";
        internal const StructureBrain.TYPES StationType = (StructureBrain.TYPES)481;

        internal static bool Enabled
        {
            get
            {
                // A missing config entry counts as disabled.
                return EvenMoreSpaceConfig.EnableRemoteBuildStation != null && EvenMoreSpaceConfig.EnableRemoteBuildStation.Value;
            }
        }

        internal static void EnsureUnlocked()
        {
            // The unlock needs the feature enabled, an active expansion, the authenticated major
            // DLC and a loaded unlock list.
            if (!Enabled || !EvenMoreSpaceState.HasActiveExpansion() || DataManager.Instance == null || !EvenMoreSpaceState.IsAuthenticatedMajorDlc() || DataManager.Instance.UnlockedStructures == null)
                return;

            // The Contains check keeps repeated calls from adding duplicate entries.
            if (!DataManager.Instance.UnlockedStructures.Contains(StationType))
            {
                DataManager.Instance.UnlockedStructures.Add(StationType);
                EvenMoreSpacePlugin.Log.LogInfo("Unlocked the Remote Construction Totem build-menu entry.");
            }
        }

        internal static void Attach(StructuresData data, GameObject structureObject)
        {
            // Only totems of this type placed at the base location get the interaction.
            if (!Enabled || data == null || structureObject == null || data.Type != StationType || data.Location != FollowerLocation.Base)
                return;

            // The true argument includes inactive children, so an object that already has the
            // interaction anywhere in its hierarchy is left unchanged.
            if (structureObject.GetComponentInChildren<RemoteBuildStationInteraction>(true) != null)
                return;

            Structure structure = structureObject.GetComponent<Structure>();
            if (structure == null)
                structure = structureObject.GetComponentInChildren<Structure>(true);

            RemoteBuildStationInteraction interaction = structureObject.AddComponent<RemoteBuildStationInteraction>();
            // The outline falls back to the root object when no Structure component is found.
            interaction.OutlineTarget = structure != null ? structure.gameObject : structureObject;
            interaction.ActivateDistance = 2.25f;
            interaction.PriorityWeight = 5f;
            interaction.IgnoreTutorial = true;
            EvenMoreSpacePlugin.Log.LogInfo("Attached remote build-menu interaction to construction totem " + data.ID.ToString() + ".");
        }
    }

    /// <summary>
    /// Opens the vanilla build menu from the totem and starts placement of the chosen building from
    /// where the player stood when they interacted.
    /// </summary>
    internal sealed class RemoteBuildStationInteraction : Interaction
    {
        /// <summary>
        /// The player's position, captured when they interact, is used as the starting point for
        /// PlacementRegion.Play.
        /// </summary>
        private Vector3 _placementOrigin;
        private bool _openingMenu;

        private void Awake()
        {
            UpdateLocalisation();
        }

        public override void UpdateLocalisation()
        {
            base.UpdateLocalisation();
            label = I2.Loc.ScriptLocalization.Interactions.Build;
        }

        public override void OnInteract(StateMachine interactionState)
        {
            // Refuses to open when building is not allowed, when a temple is under construction on
            // either kind of plot, when wolves are active or while a menu is already opening.
            if (_openingMenu ||
                interactionState == null ||
                PlacementRegion.Instance == null ||
                DataManager.Instance == null ||
                !DataManager.Instance.AllowBuilding ||
                BuildSitePlot.StructureOfTypeUnderConstruction(StructureBrain.TYPES.TEMPLE) ||
                BuildSitePlotProject.StructureOfTypeUnderConstruction(StructureBrain.TYPES.TEMPLE) ||
                Interaction_WolfBase.WolvesActive)
                return;

            base.OnInteract(interactionState);
            state.CURRENT_STATE = StateMachine.State.InActive;
            DataManager.Instance.NewBuildings = false;
            _placementOrigin = interactionState.transform.position;
            _openingMenu = true;
            StartCoroutine(OpenBuildMenu());
        }

        /// <summary>
        /// Instantiates the menu, waits one frame, then shows it and wires its events. Each failure
        /// tears down what was set up and restores time, HUD, weather, audio and player state.
        /// </summary>
        private IEnumerator OpenBuildMenu()
        {
            UIBuildMenuController buildMenuInstance = null;
            try
            {
                if (MonoSingleton<Lamb.UI.UIManager>.Instance == null || MonoSingleton<Lamb.UI.UIManager>.Instance.BuildMenuTemplate == null)
                    throw new InvalidOperationException("The vanilla build-menu template is unavailable.");

                buildMenuInstance = MonoSingleton<Lamb.UI.UIManager>.Instance.BuildMenuTemplate.Instantiate();
            }
            catch (Exception exception)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not create the remote build menu: " + exception);
                RestoreAfterFailure();
                yield break;
            }

            yield return null;

            try
            {
                buildMenuInstance.Show(false);
                // A chosen building goes to PlaceBuilding. Hiding the menu turns off the build
                // audio snapshot and brings the weather back only after a cancel. Cancelling
                // restores the HUD, time and player state.
                buildMenuInstance.OnBuildingChosen += PlaceBuilding;
                buildMenuInstance.OnHide += () =>
                {
                    if (buildMenuInstance != null && buildMenuInstance.DidCancel && WeatherSystemController.Instance != null)
                        WeatherSystemController.Instance.ShowWeather(false, false);
                    if (AudioManager.Instance != null)
                        AudioManager.Instance.SetBuildSnapshotEnabled(false);
                };
                buildMenuInstance.OnCancel += OnBuildMenuCancelled;

                if (HUD_Manager.Instance != null)
                    HUD_Manager.Instance.Hide(false, 0, false);
                if (HUD_DisplayName.Instance != null)
                    HUD_DisplayName.Instance.HideText();
                if (WeatherSystemController.Instance != null)
                    WeatherSystemController.Instance.HideWeather(false, false);

                // Time is paused while the menu is open. It is reset to 1 in RestoreAfterFailure
                // and OnBuildMenuCancelled.
                Time.timeScale = 0f;
                // The guard is cleared once the menu is up, so it only blocks interactions during
                // the opening frame.
                _openingMenu = false;
            }
            catch (Exception exception)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not open the remote build menu: " + exception);
                if (buildMenuInstance != null)
                    UnityEngine.Object.Destroy(buildMenuInstance.gameObject);
                RestoreAfterFailure();
            }
        }

        /// <summary>
        /// Resolves the placement object for the chosen type. If either that or the region is
        /// missing, it restores the normal game state instead of starting placement.
        /// </summary>
        private void PlaceBuilding(StructureBrain.TYPES structureType)
        {
            PlacementRegion placementRegion = PlacementRegion.Instance;
            TypeAndPlacementObject placement = TypeAndPlacementObjects.GetByType(structureType);
            if (placementRegion == null || placement == null || placement.PlacementObject == null)
            {
                EvenMoreSpacePlugin.Log.LogWarning("Remote construction could not resolve placement data for " + structureType.ToString() + ".");
                RestoreAfterFailure();
                return;
            }

            if (NotificationCentreScreen.Instance != null)
                NotificationCentreScreen.Instance.Stop();
            if (AudioManager.Instance != null)
                AudioManager.Instance.SetBuildSnapshotEnabled(true);

            placementRegion.PlacementGameObject = placement.PlacementObject;
            placementRegion.StructureType = structureType;
            placementRegion.Play(_placementOrigin);
        }

        private void Cancel()
        {
            _openingMenu = false;
            if (state != null)
                state.CURRENT_STATE = StateMachine.State.Idle;
        }

        /// <summary>
        /// Undoes every change OpenBuildMenu can make before it fails: time scale, HUD, weather,
        /// build audio and the player's state.
        /// </summary>
        private void RestoreAfterFailure()
        {
            _openingMenu = false;
            Time.timeScale = 1f;
            if (HUD_Manager.Instance != null)
                HUD_Manager.Instance.Show(0, false);
            if (WeatherSystemController.Instance != null)
                WeatherSystemController.Instance.ShowWeather(false, false);
            if (AudioManager.Instance != null)
                AudioManager.Instance.SetBuildSnapshotEnabled(false);
            if (state != null)
                state.CURRENT_STATE = StateMachine.State.Idle;
        }

        /// <summary>
        /// Weather is not restored here because the menu's OnHide handler does that when DidCancel
        /// is set.
        /// </summary>
        private void OnBuildMenuCancelled()
        {
            if (HUD_Manager.Instance != null)
                HUD_Manager.Instance.Show(0, false);
            Time.timeScale = 1f;
            if (AudioManager.Instance != null)
                AudioManager.Instance.SetBuildSnapshotEnabled(false);
            Cancel();
        }
    }

    internal static class RemoteBuildStationPlacePatch
    {
        /// <summary>
        /// A Harmony postfix that receives the placed structure's data and the resulting object,
        /// and attaches the totem interaction.
        /// </summary>
        public static void Postfix(StructuresData structure, ref GameObject __result)
        {
            RemoteBuildStationFeature.Attach(structure, __result);
        }
    }

    internal static class RemoteBuildStationMenuPatch
    {
        /// <summary>
        /// A Harmony prefix that makes sure the totem is in the unlock list before the patched
        /// method runs.
        /// </summary>
        public static void Prefix()
        {
            RemoteBuildStationFeature.EnsureUnlocked();
        }
    }

    internal static class RemoteBuildStationNamePatch
    {
        /// <summary>
        /// Replaces the returned name only for the totem type, and only while the feature is
        /// enabled.
        /// </summary>
        public static void Postfix(StructureBrain.TYPES Type, ref string __result)
        {
            if (RemoteBuildStationFeature.Enabled && Type == RemoteBuildStationFeature.StationType)
                __result = RemoteBuildStationFeature.StationName;
        }
    }

    internal static class RemoteBuildStationDescriptionPatch
    {
        /// <summary>
        /// Replaces the returned description only for the totem type, and only while the feature is
        /// enabled.
        /// </summary>
        public static void Postfix(StructureBrain.TYPES Type, ref string __result)
        {
            if (RemoteBuildStationFeature.Enabled && Type == RemoteBuildStationFeature.StationType)
                __result = RemoteBuildStationFeature.StationDescription;
        }
    }

    internal static class PurchaseLandStartPatch
    {
        /// <summary>
        /// Returning false skips the original method. For extra moles, the original start is
        /// skipped and the final mole is kept alive instead.
        /// </summary>
        public static bool Prefix(Interaction_PurchaseLand __instance)
        {
            if (EvenMoreSpaceState.IsExtraMole(__instance))
            {
                EvenMoreSpaceState.KeepFinalMoleAlive(__instance);
                return false;
            }

            return true;
        }
    }

    internal static class PurchaseLandInteractPatch
    {
        /// <summary>
        /// Vanilla moles schedule the handoff and then run the original interaction. Extra moles
        /// run RunExtraMoleExpansion and skip the original.
        /// </summary>
        public static bool Prefix(Interaction_PurchaseLand __instance, StateMachine state)
        {
            if (!EvenMoreSpaceState.IsExtraMole(__instance))
            {
                EvenMoreSpaceState.ScheduleFinalMoleHandoff(__instance);
                return true;
            }

            __instance.StartCoroutine(EvenMoreSpaceState.RunExtraMoleExpansion(__instance, state));
            return false;
        }
    }
}
