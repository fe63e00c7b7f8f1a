/*
 * Runs the base-expansion flow in two ways. One is a free-standing expansion cairn on the DLC-free
 * route, later handed to the vanilla purchase-land mole. The other rebuilds the room collider,
 * placement grid and nearby scenery for the extra plots. RefreshExpansionTrigger is the entry
 * point: it repairs a premature handoff, updates which entrance objects are hidden, then either
 * schedules the handoff, places the cairn, creates the mole or restores scenery.
 * ApplyExpansionToCurrentBase swaps the room collider for the combined DLC collider or an
 * ExpandCollider result, refreshes pathfinding, visuals and the placement grid, and rolls custom
 * geometry back on any exception. Shared static fields record hidden objects and their earlier
 * active flags so release paths can put them back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// Coroutine that waits for the base scene and then writes the vanilla expansion progress.
        /// It ends by handing geometry to ApplyExpansionToCurrentBase. Each exit clears
        /// _dlcFreeMoleHandoffScheduled. The two early exits also clear
        /// _hasDlcFreeMoleHandoffPosition.
        /// </summary>
        private static IEnumerator DlcFreeMoleHandoff()
        {
            var waited = 0;
            // Polls once per frame. waited starts at 0 and is post-incremented, so after 300
            // yields it reads 300 on the next check and the coroutine gives up with an error
            // instead of waiting forever.
            while (HasDlcFreeProgressPendingHandoff() && !IsBaseExpansionSceneReady())
            {
                if (waited++ >= 300)
                {
                    EvenMoreSpacePlugin.Log.LogError("Could not complete the DLC-free expansion handoff because the base scene did not finish loading.");
                    _hasDlcFreeMoleHandoffPosition = false;
                    _dlcFreeMoleHandoffScheduled = false;
                    yield break;
                }

                yield return null;
            }

            // The pending state can vanish during the wait. In that case nothing is written to the
            // save and only the flags are reset.
            if (!HasDlcFreeProgressPendingHandoff())
            {
                _hasDlcFreeMoleHandoffPosition = false;
                _dlcFreeMoleHandoffScheduled = false;
                yield break;
            }

            // Switches the save onto the mole route and resets the vanilla conversation and
            // resource counters to zero. It sets LandPurchased to GetVanillaMaxLandIndex(), so the
            // vanilla purchase logic continues from that index.
            SetDlcFreeMoleRoute(true);
            DataManager.Instance.OnboardedBaseExpansion = true;
            DataManager.Instance.LandConvoProgress = 0;
            DataManager.Instance.LandResourcesGiven = 0;
            DataManager.Instance.LandPurchased = GetVanillaMaxLandIndex();

            // With the EnableLand objective completed and the cairn removed, the mole created
            // below is the only expansion trigger.
            ObjectiveManager.CompleteCustomObjective(Objectives.CustomQuestTypes.EnableLand, -1);
            ClearDlcFreeExpansionMarker();

            // geometryAlreadyApplied lets the apply call reuse the current collider. That happens
            // when the collider is the one ExpandCollider last wrote, the expansion is active and
            // the last expansion succeeded. The steps override pins the step count for this single
            // call.
            var geometryReady = ApplyExpansionToCurrentBase(false, GetExtraSteps(), geometryAlreadyApplied: true);
            if (geometryReady)
            {
                EnsureExtraMoleExists();
                EvenMoreSpacePlugin.Log.LogInfo("Woolhaven activated; preserved the DLC-free terrain and handed future purchases to the vanilla mole.");
            }
            else
            {
                // The save fields above are already written on this path; only the scene geometry
                // failed to apply.
                EvenMoreSpacePlugin.Log.LogWarning("Woolhaven handoff state was saved, but custom terrain restoration will retry when the base scene is ready.");
            }
            _dlcFreeMoleHandoffScheduled = false;
        }

        /// <summary>
        /// Undoes a mole-route flag set too early. It acts only on a save with a DLC-free origin,
        /// extra steps above zero and the route flag set, while Woolhaven is not active. It clears
        /// the route and handoff flags, rolls vanilla land progress back in some cases, and
        /// destroys every object carrying the persistent mole name.
        /// </summary>
        private static void RepairPrematureDlcFreeMoleHandoff()
        {
            if (DataManager.Instance == null || !HasDlcFreeOrigin() || GetExtraSteps() <= 0 ||
                !HasDlcFreeMoleRouteFlag() || IsWoolhavenActive())
            {
                return;
            }

            SetDlcFreeMoleRoute(false);
            _dlcFreeMoleHandoffScheduled = false;
            _hasDlcFreeMoleHandoffPosition = false;
            // Only YngyaOffering values 0 and 1 reset the vanilla land progress. With any other
            // value, including negative ones or 2 and above, the route flag is still cleared but
            // LandPurchased and the onboarding flag are kept.
            if (DataManager.Instance.YngyaOffering >= 0 && DataManager.Instance.YngyaOffering < 2)
            {
                DataManager.Instance.LandPurchased = -1;
                DataManager.Instance.LandConvoProgress = 0;
                DataManager.Instance.LandResourcesGiven = 0;
                DataManager.Instance.OnboardedBaseExpansion = false;
            }

            // Unity's Object.Destroy takes effect later in the frame, so the object is deactivated
            // first to hide it and stop its interaction at once.
            if (_persistentMole != null && _persistentMole.gameObject.name == PersistentMoleName)
            {
                _persistentMole.gameObject.SetActive(false);
                Object.Destroy(_persistentMole.gameObject);
            }
            _persistentMole = null;
            // FindObjectsOfTypeAll also returns inactive objects, so this sweep catches stray or
            // duplicate moles with the persistent name that the cached reference did not point to.
            var moles = Resources.FindObjectsOfTypeAll<Interaction_PurchaseLand>();
            for (var i = 0; i < moles.Length; i++)
            {
                if (moles[i] != null && moles[i].gameObject.name == PersistentMoleName)
                {
                    moles[i].gameObject.SetActive(false);
                    Object.Destroy(moles[i].gameObject);
                }
            }

            // The flag keeps this message to one log line per process, even though the method runs
            // on every refresh.
            if (!_prematureMoleHandoffRepairLogged)
            {
                EvenMoreSpacePlugin.Log.LogInfo("Repaired a premature DLC-free mole handoff; the expansion cairn will remain active until Yngya unlocks vanilla base expansion.");
                _prematureMoleHandoffRepairLogged = true;
            }
        }

        /// <summary>
        /// Hides or restores entrance objects according to the DLC-free state. Each hidden object
        /// is stored in a static field so a later call, or ReleaseTransientDlcFreePresentation, can
        /// bring it back.
        /// </summary>
        private static void UpdateDlcFreeOnboardingPresentation()
        {
            var dlcFreePending = EvenMoreSpaceConfig.Enabled.Value && DataManager.Instance != null &&
                                 HasDlcFreeOrigin() && GetEffectiveExtraSteps() > 0;
            var hideWoolhavenChrome = dlcFreePending && !IsFullWoolhavenWorldActive();
            // Operator precedence groups this as dlcFreePending || (steps > 0 && ready). For
            // example, a save without a DLC-free origin but with extra steps that is ready for
            // extra expansion still counts as having the flow.
            var hasDlcFreeExpansionFlow = dlcFreePending ||
                                          GetEffectiveExtraSteps() > 0 && IsReadyForExtraExpansion();
            // The entrance blocking collider is suppressed only while the expansion flow exists
            // and the player has not onboarded the DLC entrance.
            var suppressEntranceForCustomTerrain = hasDlcFreeExpansionFlow &&
                DataManager.Instance != null && !DataManager.Instance.OnboardedDLCEntrance;
            UpdateDlcEntranceBlockingCollider(suppressEntranceForCustomTerrain);

            var onboarding = Onboarding.Instance;
            // The bridge and the sign are private members read through reflection. If Onboarding
            // or the reflected field is missing, both stay null and only the restore branches can
            // run.
            var dlcBridge = onboarding != null && OnboardingDlcBridgeField != null
                ? OnboardingDlcBridgeField.GetValue(onboarding) as GameObject
                : null;
            var baseExpansionSign = onboarding != null && OnboardingBaseExpansionSignField != null
                ? OnboardingBaseExpansionSignField.GetValue(onboarding) as Interaction_PurchaseLand
                : null;

            if (hideWoolhavenChrome)
            {
                if (dlcBridge != null)
                {
                    // The bridge is remembered even when it is already inactive, so the restore
                    // branch still runs once the chrome no longer needs hiding.
                    _suppressedDlcEntranceBridge = dlcBridge;
                    if (dlcBridge.activeSelf)
                    {
                        dlcBridge.SetActive(false);
                    }
                }
            }
            else if (_suppressedDlcEntranceBridge != null)
            {
                // The restore uses OnboardedDLCEntrance, not the bridge's earlier active flag. A
                // bridge that was visible before stays hidden until the player has onboarded the
                // DLC entrance.
                var vanillaVisible = DataManager.Instance != null && DataManager.Instance.OnboardedDLCEntrance;
                _suppressedDlcEntranceBridge.SetActive(vanillaVisible);
                _suppressedDlcEntranceBridge = null;
            }

            // Hoop suppression is keyed to dlcFreePending alone, not to hideWoolhavenChrome.
            UpdateDlcFreeHoopSuppression(dlcFreePending);

            if (hideWoolhavenChrome && baseExpansionSign != null)
            {
                _suppressedBaseExpansionSign = baseExpansionSign.gameObject;
                // Interaction and ForceShown are turned off along with the active flag.
                baseExpansionSign.Interactable = false;
                baseExpansionSign.ForceShown = false;
                if (baseExpansionSign.gameObject.activeSelf)
                {
                    baseExpansionSign.gameObject.SetActive(false);
                }
            }
            else if (_suppressedBaseExpansionSign != null)
            {
                // The sign returns only before any land is bought and after base-expansion
                // onboarding. For example, LandPurchased = 2 leaves it hidden and not
                // interactable.
                var vanillaVisible = DataManager.Instance != null && DataManager.Instance.LandPurchased <= 0 &&
                                     DataManager.Instance.OnboardedBaseExpansion;
                _suppressedBaseExpansionSign.SetActive(vanillaVisible);
                var sign = _suppressedBaseExpansionSign.GetComponent<Interaction_PurchaseLand>();
                if (sign != null)
                {
                    sign.Interactable = vanillaVisible;
                    sign.ForceShown = vanillaVisible;
                }
                _suppressedBaseExpansionSign = null;
            }
        }

        /// <summary>
        /// Releases every temporary suppression at once, with no conditions. It uses the same
        /// visibility rules as the restore branches of UpdateDlcFreeOnboardingPresentation, then
        /// clears the stored references.
        /// </summary>
        internal static void ReleaseTransientDlcFreePresentation()
        {
            UpdateDlcEntranceBlockingCollider(false);
            UpdateDlcFreeHoopSuppression(false);

            if (_suppressedDlcEntranceBridge != null)
            {
                var vanillaVisible = DataManager.Instance != null && DataManager.Instance.OnboardedDLCEntrance;
                _suppressedDlcEntranceBridge.SetActive(vanillaVisible);
                _suppressedDlcEntranceBridge = null;
            }
            if (_suppressedBaseExpansionSign != null)
            {
                var vanillaVisible = DataManager.Instance != null && DataManager.Instance.LandPurchased <= 0 &&
                                     DataManager.Instance.OnboardedBaseExpansion;
                _suppressedBaseExpansionSign.SetActive(vanillaVisible);
                var sign = _suppressedBaseExpansionSign.GetComponent<Interaction_PurchaseLand>();
                if (sign != null)
                {
                    sign.Interactable = vanillaVisible;
                    sign.ForceShown = vanillaVisible;
                }
                _suppressedBaseExpansionSign = null;
            }
        }

        /// <summary>
        /// Keeps a snapshot of one door blocking collider: the object and whether it was active
        /// when first captured. If the DLC door now holds a different collider object, the previous
        /// one is restored from its snapshot before the new one is recorded. That way a repeated
        /// call never records an already-disabled state as the original.
        /// </summary>
        private static void UpdateDlcEntranceBlockingCollider(bool suppress)
        {
            var door = BaseGoopDoor.DLCDoor;
            var vanillaCollider = door != null ? door.BlockingCollider : null;

            if (suppress)
            {
                if (vanillaCollider != null && _suppressedDlcEntranceBlockingCollider != vanillaCollider)
                {
                    if (_suppressedDlcEntranceBlockingCollider != null)
                    {
                        _suppressedDlcEntranceBlockingCollider.SetActive(_suppressedDlcEntranceBlockingColliderActive);
                    }
                    _suppressedDlcEntranceBlockingCollider = vanillaCollider;
                    _suppressedDlcEntranceBlockingColliderActive = vanillaCollider.activeSelf;
                }

                // This runs on every suppressing call, so a collider that something else
                // re-enabled is turned off again.
                if (vanillaCollider != null && vanillaCollider.activeSelf)
                {
                    vanillaCollider.SetActive(false);
                    EvenMoreSpacePlugin.Log.LogInfo("Disabled the stale Woolhaven entrance blocking collider while the custom expansion route is active.");
                }
                return;
            }

            if (_suppressedDlcEntranceBlockingCollider == null)
            {
                return;
            }

            var vanillaVisible = DataManager.Instance != null && DataManager.Instance.OnboardedDLCEntrance;
            // The collider comes back only if it was active at capture and the DLC entrance is not
            // onboarded. For example, captured active = true with OnboardedDLCEntrance = true
            // leaves it off.
            _suppressedDlcEntranceBlockingCollider.SetActive(!vanillaVisible && _suppressedDlcEntranceBlockingColliderActive);
            _suppressedDlcEntranceBlockingCollider = null;
            _suppressedDlcEntranceBlockingColliderActive = false;
        }

        /// <summary>
        /// Hides the Woolhaven hoop scenery and records each object's earlier activeSelf in
        /// SuppressedDlcFreeScenery. Release writes those flags back and empties the list. A
        /// suppressing call only scans DLCLandController for new roots when the list is empty.
        /// </summary>
        private static void UpdateDlcFreeHoopSuppression(bool suppress)
        {
            if (!suppress)
            {
                // The backwards walk restores entries in reverse order of recording. Destroyed
                // targets compare equal to null in Unity and are skipped.
                for (var i = SuppressedDlcFreeScenery.Count - 1; i >= 0; i--)
                {
                    var state = SuppressedDlcFreeScenery[i];
                    if (state.Target != null)
                    {
                        state.Target.SetActive(state.ActiveSelf);
                    }
                }

                SuppressedDlcFreeScenery.Clear();
                return;
            }

            // Entries whose object was destroyed are pruned. Tracked objects that were re-enabled
            // are hidden again without touching their recorded state.
            for (var i = SuppressedDlcFreeScenery.Count - 1; i >= 0; i--)
            {
                var target = SuppressedDlcFreeScenery[i].Target;
                if (target == null)
                {
                    SuppressedDlcFreeScenery.RemoveAt(i);
                }
                else if (target.activeSelf)
                {
                    target.SetActive(false);
                }
            }

            // Keep one suppression owner until the vanilla DLC transition restores its own disabled
            // snapshot. Re-running detection from an already suppressed array would record these
            // objects as inactive and leave Woolhaven's giant hoops hidden after the takeover.
            if (SuppressedDlcFreeScenery.Count > 0)
            {
                return;
            }

            if (DLCLandController.Instance == null || DLCLandDisabledField == null)
            {
                return;
            }

            // The disabled roots come from a reflected field. A missing controller, a missing
            // field, or a value that is not a GameObject array ends the call with nothing
            // suppressed.
            if (!(DLCLandDisabledField.GetValue(DLCLandController.Instance) is GameObject[] disabled))
            {
                return;
            }

            var suppressedCount = 0;
            foreach (var root in disabled)
            {
                if (root == null)
                {
                    continue;
                }

                // Passing true also returns inactive children, which matters because these roots
                // sit in the controller's disabled set.
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                {
                    // The prefix match is ordinal, so it is exact and case-sensitive. Only
                    // transforms whose names start with WoolhavenHoopRootPrefix are affected.
                    if (transform == null || !transform.name.StartsWith(WoolhavenHoopRootPrefix, System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var target = transform.gameObject;
                    // Overlapping roots can yield the same transform more than once. This linear
                    // check keeps one entry per object, so its original active flag is not
                    // overwritten by false.
                    var alreadyTracked = false;
                    for (var i = 0; i < SuppressedDlcFreeScenery.Count; i++)
                    {
                        if (SuppressedDlcFreeScenery[i].Target == target)
                        {
                            alreadyTracked = true;
                            break;
                        }
                    }
                    if (alreadyTracked)
                    {
                        continue;
                    }

                    // activeSelf is read before SetActive(false); the release path depends on this
                    // order.
                    SuppressedDlcFreeScenery.Add(new SuppressedGameObjectState
                    {
                        Target = target,
                        ActiveSelf = target.activeSelf
                    });
                    target.SetActive(false);
                    suppressedCount++;
                }
            }

            if (suppressedCount > 0)
            {
                DebugLog("Suppressed " + suppressedCount + " dormant Woolhaven wicker-hoop scenery root(s) on the DLC-free plots.");
            }
        }

        /// <summary>
        /// The repair and presentation steps run first so the flags read below reflect the repaired
        /// state. The branches are then tried in priority order: a pending handoff is scheduled;
        /// otherwise an available free expansion gets geometry and a cairn; otherwise the mole
        /// route gets geometry and a mole. When none apply, connector scenery is restored if no
        /// expansion is active, and a mole is created once expansion is ready and the scene has
        /// loaded.
        /// </summary>
        internal static void RefreshExpansionTrigger()
        {
            RepairPrematureDlcFreeMoleHandoff();
            UpdateDlcFreeOnboardingPresentation();

            // With the feature disabled, only the connector scenery is restored and the cairn
            // removed. The repair and presentation steps have already run.
            if (!EvenMoreSpaceConfig.Enabled.Value)
            {
                RestoreConnectorScenery();
                ClearDlcFreeExpansionMarker();
                return;
            }

            if (HasDlcFreeProgressPendingHandoff())
            {
                ScheduleDlcFreeMoleHandoff();
                ClearDlcFreeExpansionMarker();
            }
            else if (IsDlcFreeExpansionAvailable())
            {
                EnsureDlcFreeCustomGeometry();
                EnsureDlcFreeExpansionMarker();
            }
            else if (IsDlcFreeMoleRoute())
            {
                ClearDlcFreeExpansionMarker();
                // On the mole route the mole is created only when EnsureDlcFreeCustomGeometry
                // reports success, so it is never placed without the expanded geometry.
                if (EnsureDlcFreeCustomGeometry())
                {
                    EnsureExtraMoleExists();
                }
            }
            else
            {
                if (!HasActiveExpansion())
                {
                    RestoreConnectorScenery();
                }
                ClearDlcFreeExpansionMarker();

                if (IsReadyForExtraExpansion())
                {
                    if (IsBaseExpansionSceneReady())
                    {
                        EnsureExtraMoleExists();
                    }
                }
            }
        }

        /// <summary>
        /// Creates or moves the cairn trigger. It removes the cairn when the free expansion is
        /// unavailable or the step count has reached MaxExtraSteps; for example, a maximum of 3
        /// with 3 steps bought clears it.
        /// </summary>
        private static void EnsureDlcFreeExpansionMarker()
        {
            if (!IsDlcFreeExpansionAvailable() || GetExtraSteps() >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
            {
                ClearDlcFreeExpansionMarker();
                return;
            }

            MarkDlcFreeOrigin();
            if (_freeExpansionMarker == null)
            {
                // GameObject.Find returns only active objects. This lookup reattaches a cairn left
                // in the scene after the static reference was lost, instead of creating a
                // duplicate.
                var existing = GameObject.Find(FreeExpansionMarkerName);
                if (existing != null)
                {
                    _freeExpansionMarker = existing.GetComponent<FreeExpansionInteraction>();
                }
            }

            if (_freeExpansionMarker == null)
            {
                var markerObject = new GameObject(FreeExpansionMarkerName);
                // The cairn goes under the structure layer, or under the room transform as a
                // fallback, keeping its world position. With neither available it stays at the
                // scene root.
                var parent = BaseLocationManager.Instance != null ? BaseLocationManager.Instance.StructureLayer : null;
                if (parent == null && BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null)
                {
                    parent = BiomeBaseManager.Instance.Room.transform;
                }
                if (parent != null)
                {
                    markerObject.transform.SetParent(parent, true);
                }

                _freeExpansionMarker = markerObject.AddComponent<FreeExpansionInteraction>();
                _freeExpansionMarker.ActivateDistance = 2.25f;
                _freeExpansionMarker.PriorityWeight = 5f;
                _freeExpansionMarker.IgnoreTutorial = true;
                _freeExpansionMarker.Interactable = true;

                var visual = CreateFreeExpansionMarkerVisual(markerObject.transform);
                // The outline falls back to the cairn object itself when no visual could be built.
                _freeExpansionMarker.OutlineTarget = visual != null ? visual.gameObject : markerObject;

                markerObject.SetActive(true);
                EvenMoreSpacePlugin.Log.LogInfo("Created the base-game expansion cairn trigger.");
            }

            // The position is recomputed on every call from the current step count, with a
            // fallback point passed in. The interaction region is then refreshed, since it was set
            // up for the old position.
            var provisionalPosition = GetFreeExpansionFallbackPosition();
            _freeExpansionMarker.transform.position = GetNextMolePosition(GetExtraSteps(), provisionalPosition);
            RefreshInteractionRegion(_freeExpansionMarker);
            _freeExpansionMarker.Interactable = true;
        }

        /// <summary>
        /// Destroys the cached cairn. Only when no cached reference exists does it search by name,
        /// and that search sees active objects only.
        /// </summary>
        private static void ClearDlcFreeExpansionMarker()
        {
            if (_freeExpansionMarker != null)
            {
                Object.Destroy(_freeExpansionMarker.gameObject);
                _freeExpansionMarker = null;
                return;
            }

            var marker = GameObject.Find(FreeExpansionMarkerName);
            if (marker != null)
            {
                Object.Destroy(marker);
            }
        }

        /// <summary>
        /// Binds a purchase-land interaction to the interacting state machine and its
        /// PlayerFarming. It then ends the highlight, stops any heavy-attack routine and fires
        /// CallbackStart. A null interaction or state makes it a no-op. If the state has no
        /// PlayerFarming, the steps that take the player still run with null.
        /// </summary>
        internal static void PrepareExtraInteraction(Interaction_PurchaseLand interaction, StateMachine state)
        {
            if (interaction == null || state == null)
            {
                return;
            }

            interaction.state = state;
            var player = state.GetComponent<PlayerFarming>();
            interaction.playerFarming = player;
            if (interaction.SwitchMainPlayerOnInteract)
            {
                PlayerFarming.SetMainPlayer(state);
            }
            interaction.EndIndicateHighlighted(player);
            if (player != null && player.playerWeapon != null)
            {
                player.playerWeapon.StopHeavyAttackRoutine();
            }
            if (interaction.CallbackStart != null)
            {
                interaction.CallbackStart();
            }
        }

        /// <summary>
        /// Installs the expanded room geometry and returns true on success. It returns false
        /// without doing anything when a call is already in progress or the geometry is not ready.
        /// Every readiness or validation failure throws into the catch, which logs, rolls back the
        /// custom route and returns false. The finally block restores _stepsOverride and clears
        /// _applying on every path, so the override lasts only for this call.
        /// </summary>
        internal static bool ApplyExpansionToCurrentBase(bool rebuildPlacementGrid, int stepsOverride = -1,
            bool geometryAlreadyApplied = false)
        {
            if (_applying || !IsExpansionReadyForGeometry())
            {
                return false;
            }

            _applying = true;
            var previousSteps = _stepsOverride;
            _stepsOverride = stepsOverride;
            PolygonCollider2D originalCollider = null;
            Vector2[] originalColliderPath = null;
            var dlcFreeCustomRoute = false;
            try
            {
                var useDlcGeometry = UsesVanillaDlcGeometry();
                if (BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null ||
                    BiomeBaseManager.Instance.Room.Pieces == null ||
                    BiomeBaseManager.Instance.Room.Pieces.Count == 0 ||
                    BiomeBaseManager.Instance.Room.Pieces[0] == null)
                {
                    throw new System.InvalidOperationException("The base room is not ready.");
                }
                if (BiomeBaseManager.Instance.CachedColliderPoints == null)
                {
                    throw new System.InvalidOperationException("The base collider cache is not ready.");
                }

                var collider = BiomeBaseManager.Instance.Room.Pieces[0].Collider;
                if (collider == null)
                {
                    throw new System.InvalidOperationException("The base room collider is missing.");
                }

                originalCollider = collider;
                // The original outer path is copied before any change so the catch block can roll
                // it back.
                originalColliderPath = collider.GetPath(0);
                // Reuse skips rebuilding only when every condition holds. The key one is that the
                // room collider is the same object ExpandCollider last wrote, so a new room or a
                // cleared record forces a rebuild.
                var reuseCollider = geometryAlreadyApplied &&
                                    HasActiveExpansion() &&
                                    LastGeometryExpansionSucceeded &&
                                    _lastExpansionCollider == collider;
                if (!reuseCollider)
                {
                    if (useDlcGeometry)
                    {
                        // LandPurchased is clamped into range before the DLC controller combines
                        // colliders. For example, an unpurchased value of -1 becomes 0, and values
                        // above the vanilla maximum are capped.
                        var effectiveLand = Mathf.Clamp(
                            DataManager.Instance.LandPurchased, 0, GetVanillaMaxLandIndex());
                        collider = DLCLandController.Instance.CombineColliders(
                            BiomeBaseManager.Instance.CachedColliderPoints, collider, effectiveLand);
                    }
                    else
                    {
                        // This flag enables rollback. It is set just before
                        // RestoreBaseRoomCollider rewrites the collider in place, so rollback runs
                        // only on the custom path.
                        dlcFreeCustomRoute = true;
                        RestoreBaseRoomCollider(collider);
                        collider = ExpandCollider(collider);
                    }

                    // ExpandCollider reports failure through LastGeometryExpansionSucceeded rather
                    // than an exception, so the failure is turned into one here.
                    if (GetEffectiveExtraSteps() > 0 && !LastGeometryExpansionSucceeded)
                    {
                        throw new System.InvalidOperationException("The expanded room polygon could not be generated.");
                    }
                }
                else
                {
                    DebugLog("Reused the expanded collider and vanilla pathfinding pass during base load.");
                }
                var restoredBridge = useDlcGeometry && EnsureDlcEntranceBridgePath(collider);

                // The new collider must be assigned before pathfinding is updated. SyncTransforms
                // then makes 2D physics queries see the new shape at once.
                BiomeBaseManager.Instance.Room.Pieces[0].Collider = collider;
                BiomeBaseManager.Instance.Room.SetColliderAndUpdatePathfinding();
                RefreshGroundValidationCollider();
                Physics2D.SyncTransforms();

                // Custom geometry is checked after installation. A boundary that misses a
                // generated plot throws, and the catch restores the original path.
                if (!useDlcGeometry && HasActiveExpansion() &&
                    !ValidateCustomExpansionGeometry(collider, GetEffectiveExtraSteps()))
                {
                    throw new System.InvalidOperationException("The DLC-free room boundary did not contain every generated plot.");
                }
                if (restoredBridge)
                {
                    EvenMoreSpacePlugin.Log.LogInfo("Restored the Woolhaven portal bridge path in the expanded room geometry.");
                }

                if (!useDlcGeometry && PlacementRegion.Instance != null)
                {
                    SyncPlacementRegionCollider(collider);
                }

                if (EvenMoreSpaceConfig.CreateGroundVisuals.Value)
                {
                    if (useDlcGeometry)
                    {
                        RestoreDlcFreeSpriteShape();
                        RebuildGroundVisual(collider);
                    }
                    else
                    {
                        RebuildDlcFreeGroundVisual(collider);
                    }
                }
                else
                {
                    ClearGroundVisual();
                    RestoreOriginalSpriteShape();
                    RestoreDlcFreeSpriteShape();
                }

                // Both routes rebuild connector scenery, bridges and plot walls. Only the DLC
                // route keeps background decor; the custom route clears it.
                if (useDlcGeometry)
                {
                    UpdateConnectorScenery(collider);
                    RebuildConnectorBridges(collider);
                    RebuildPlotWalls(collider);
                    RebuildBackgroundDecor(collider);
                }
                else
                {
                    // The DLC-free route keeps its connector debris and rebuilds a compact boundary.
                    UpdateConnectorScenery(collider);
                    ClearBackgroundDecor();
                    RebuildConnectorBridges(collider);
                    RebuildPlotWalls(collider);
                }
                // Called while _stepsOverride still holds this call's value; the finally block has
                // not restored it yet.
                UpdateDlcFreeOnboardingPresentation();

                if (rebuildPlacementGrid && PlacementRegion.Instance != null)
                {
                    PlacementRegion.Instance.CreateFloodFill();
                    // A null or empty grid, or a failed flood fill while an expansion is active,
                    // counts as failure and goes to the rollback path.
                    if (PlacementRegion.Instance.Grid == null ||
                        PlacementRegion.Instance.Grid.Count == 0 ||
                        (HasActiveExpansion() && !LastFloodFillSucceeded))
                    {
                        throw new System.InvalidOperationException("The placement grid rebuild did not complete.");
                    }
                    ReAddStructuresToPlacementGrid();
                    if (useDlcGeometry)
                    {
                        Interaction_PurchaseLand.OccupyBridgeArea();
                    }
                }
                else if (rebuildPlacementGrid)
                {
                    throw new System.InvalidOperationException("The placement region is not ready.");
                }
                else
                {
                    // Without an explicit rebuild, the grid is repaired only if it does not reach
                    // the extra plots, and the repair is rate-limited.
                    EnsurePlacementGridCoversExpansion(useDlcGeometry);
                }

                // Follower.Points is reset to an empty array after a successful apply.
                Follower.Points = new Vector2[0];
                return true;
            }
            catch (System.Exception ex)
            {
                if (dlcFreeCustomRoute)
                {
                    RollbackCustomGeometry(originalCollider, originalColliderPath);
                }
                EvenMoreSpacePlugin.Log.LogError("Failed while applying extra Woolhaven expansion: " + ex);
                return false;
            }
            finally
            {
                _stepsOverride = previousSteps;
                _applying = false;
            }
        }

        /// <summary>
        /// A throttled repair for a grid that misses the extra plots. At most five counted attempts
        /// are made, each at least five unscaled seconds after the last; for example, an attempt at
        /// t = 10 allows the next at t = 15.
        /// </summary>
        private static void EnsurePlacementGridCoversExpansion(bool useDlcGeometry)
        {
            var region = PlacementRegion.Instance;
            if (region == null || !HasActiveExpansion() || PlacementGridCoversExpansion(region))
            {
                return;
            }

            if (_placementGridRepairAttempts >= 5 || Time.unscaledTime < _nextPlacementGridRepairAt)
            {
                return;
            }

            _placementGridRepairAttempts++;
            _nextPlacementGridRepairAt = Time.unscaledTime + 5f;

            try
            {
                EnsureExpandedPlacementShape(region);
                region.CreateFloodFill();
                if (region.Grid == null || region.Grid.Count == 0)
                {
                    // An empty flood fill refunds the attempt and retries after two seconds
                    // instead of five, so it does not use up the five-attempt budget.
                    _placementGridRepairAttempts--;
                    _nextPlacementGridRepairAt = Time.unscaledTime + 2f;
                    DebugLog("The placement grid rebuild produced no tiles; the room geometry is probably not ready yet.");
                    return;
                }
                ReAddStructuresToPlacementGrid();
                if (useDlcGeometry)
                {
                    Interaction_PurchaseLand.OccupyBridgeArea();
                }

                int expectedPlots;
                var plotsWithTiles = CountPlotsWithTiles(region, out expectedPlots);
                EvenMoreSpacePlugin.Log.LogInfo("Rebuilt the placement grid with " + region.Grid.Count +
                                " tile(s) because it did not reach the extra plots; now covering " +
                                plotsWithTiles + "/" + expectedPlots + " plot(s).");
            }
            catch (System.Exception ex)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not rebuild the placement grid for the extra plots: " + ex);
            }
        }

        /// <summary>
        /// Zeroes the attempt count and cooldown, allowing a fresh set of five repairs.
        /// </summary>
        internal static void ResetPlacementGridRepairState()
        {
            _placementGridRepairAttempts = 0;
            _nextPlacementGridRepairAt = 0f;
        }

        private static bool PlacementGridCoversExpansion(PlacementRegion region)
        {
            int expectedPlots;
            var actualPlots = CountPlotsWithTiles(region, out expectedPlots);
            // Coverage holds when no plots are expected or every expected plot has tiles. For
            // example, 3 of 4 plots with tiles triggers a repair.
            return expectedPlots == 0 || actualPlots >= expectedPlots;
        }

        /// <summary>
        /// Rewrites the collider's outer path in place to include the repeated land segments. Holes
        /// are kept. LastGeometryExpansionSucceeded reports the outcome, and the last collider,
        /// added segment path and bounds are recorded.
        /// </summary>
        internal static PolygonCollider2D ExpandCollider(PolygonCollider2D collider)
        {
            var effectiveSteps = GetEffectiveExtraSteps();
            if (!IsBaseRoomCollider(collider) || effectiveSteps <= 0 || !IsExpansionReadyForGeometry())
            {
                // Having nothing to expand counts as success, so callers that check the flag do
                // not treat a zero-step or non-room collider as a failure.
                LastGeometryExpansionSucceeded = true;
                return collider;
            }

            // The flag is cleared before work starts, so both early returns below leave it false.
            LastGeometryExpansionSucceeded = false;

            var sourcePath = collider.GetPath(0);
            if (sourcePath == null || sourcePath.Length < 3)
            {
                return collider;
            }

            var preservedHoles = new List<Vector2[]>();
            // Path 0 is the outer boundary; paths 1 and up are holes, copied before the collider
            // is rewritten. Holes with fewer than three points are dropped. For example, three
            // paths with one invalid hole end up as pathCount 2.
            for (var holeIndex = 1; holeIndex < collider.pathCount; holeIndex++)
            {
                var hole = collider.GetPath(holeIndex);
                if (hole == null || hole.Length < 3)
                {
                    continue;
                }
                var copy = new Vector2[hole.Length];
                System.Array.Copy(hole, copy, hole.Length);
                preservedHoles.Add(copy);
            }

            Vector2[] generatedPath;
            Vector2[] addedSegmentPath;
            Bounds addedSegmentWorldBounds;
            // The room collider must describe the whole playable area, not just one new plot.
            if (!TryBuildExpandedPath(
                    collider.transform,
                    sourcePath,
                    effectiveSteps,
                    out generatedPath,
                    out addedSegmentPath,
                    out addedSegmentWorldBounds))
            {
                EvenMoreSpacePlugin.Log.LogError("Could not repeat the vanilla Woolhaven land segments.");
                return collider;
            }

            // pathCount is set before SetPath so the hole indices exist; the new outer path goes
            // back to index 0.
            collider.pathCount = 1 + preservedHoles.Count;
            collider.SetPath(0, generatedPath);
            for (var i = 0; i < preservedHoles.Count; i++)
            {
                collider.SetPath(i + 1, preservedHoles[i]);
            }

            // These records let ApplyExpansionToCurrentBase reuse the collider and let
            // TryAdoptExpandedRoomOutline copy it into the placement region.
            _lastExpansionCollider = collider;
            _lastAddedSegmentLocalPath = addedSegmentPath;
            _lastAddedSegmentWorldBounds = addedSegmentWorldBounds;
            LastGeometryExpansionSucceeded = true;
            DebugLog("Expanded collider with " + effectiveSteps + " repeated vanilla segment(s) and " +
                     generatedPath.Length + " boundary points.");
            return collider;
        }

        /// <summary>
        /// Identity check: true only when this exact object is the first room piece's collider.
        /// </summary>
        private static bool IsBaseRoomCollider(PolygonCollider2D collider)
        {
            return collider != null && BiomeBaseManager.Instance != null &&
                   BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null &&
                   BiomeBaseManager.Instance.Room.Pieces.Count > 0 &&
                   BiomeBaseManager.Instance.Room.Pieces[0] != null &&
                   BiomeBaseManager.Instance.Room.Pieces[0].Collider == collider;
        }

        // The base room cache omits this script's dynamic DLC-free polygon and visual segments.
        // Put the collider back to that cached path before rebuilding, otherwise a same-process
        // restart would expand its own previous geometry instead of the vanilla predecessor.
        private static void RestoreBaseRoomCollider(PolygonCollider2D collider)
        {
            // Clearing these records makes the reuse check and TryAdoptExpandedRoomOutline fail
            // until ExpandCollider runs again.
            if (collider == null || BiomeBaseManager.Instance == null ||
                BiomeBaseManager.Instance.CachedColliderPoints == null)
            {
                return;
            }

            collider.pathCount = 1;
            collider.SetPath(0, BiomeBaseManager.Instance.CachedColliderPoints);
            _lastExpansionCollider = null;
            _lastAddedSegmentLocalPath = null;
            _lastAddedSegmentWorldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Copies every path into the placement collider. Each point goes from source-local to
        /// world to target-local space, so the world outline matches even if the two transforms
        /// differ. pathCount is set first so each SetPath index exists.
        /// </summary>
        private static void SyncPlacementRegionCollider(PolygonCollider2D source)
        {
            if (source == null || PlacementRegion.Instance == null || PlacementRegion.Instance.polygonCollider2D == null)
            {
                return;
            }

            var target = PlacementRegion.Instance.polygonCollider2D;
            target.pathCount = source.pathCount;
            for (var pathIndex = 0; pathIndex < source.pathCount; pathIndex++)
            {
                var sourcePoints = source.GetPath(pathIndex);
                var localPoints = new Vector2[sourcePoints.Length];
                for (var i = 0; i < sourcePoints.Length; i++)
                {
                    localPoints[i] = target.transform.InverseTransformPoint(source.transform.TransformPoint(sourcePoints[i]));
                }
                target.SetPath(pathIndex, localPoints);
            }
        }

        /// <summary>
        /// Widens the placement outline for the current region only, and only when extra steps
        /// exist. It prefers copying the expanded room outline, then falls back to widening the
        /// outline from the land slot segments.
        /// </summary>
        private static bool EnsureExpandedPlacementShape(PlacementRegion region)
        {
            if (region == null || region != PlacementRegion.Instance ||
                region.polygonCollider2D == null || GetEffectiveExtraSteps() <= 0)
            {
                return false;
            }

            if (TryAdoptExpandedRoomOutline(region))
            {
                DebugLog("Adopted the expanded room outline for the placement grid.");
                return true;
            }

            if (TryExpandPlacementOutline(region.polygonCollider2D))
            {
                DebugLog("Widened the placement outline directly from the land slot segments.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the room outline only when the last expansion succeeded and the current room
        /// collider is the same object ExpandCollider wrote. After RestoreBaseRoomCollider, or on a
        /// different room, it returns false.
        /// </summary>
        private static bool TryAdoptExpandedRoomOutline(PlacementRegion region)
        {
            if (!LastGeometryExpansionSucceeded || _lastExpansionCollider == null ||
                BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null ||
                BiomeBaseManager.Instance.Room.Pieces == null || BiomeBaseManager.Instance.Room.Pieces.Count == 0 ||
                BiomeBaseManager.Instance.Room.Pieces[0] == null)
            {
                return false;
            }

            var roomCollider = BiomeBaseManager.Instance.Room.Pieces[0].Collider;
            if (roomCollider == null || roomCollider != _lastExpansionCollider)
            {
                return false;
            }

            SyncPlacementRegionCollider(roomCollider);
            return true;
        }
    }
}
