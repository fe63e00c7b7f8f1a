/*
 * Manages the ground of the extended base once extra segments are bought. It places the next
 * purchase marker, fills new segments with weeds and rubble, stretches the final land SpriteShape
 * over the added area, and hides or restores connector scenery colliders. Two geometry modes share
 * these entry points, chosen by UsesVanillaDlcGeometry: one works from the DLC land slots and
 * their last SpriteShape, the other from the room's first piece collider. Deferred work runs as
 * coroutines on the plugin instance, and the flags _populationBackfillScheduled and
 * _delayedVisualRepairScheduled stop a second one from being started while one is pending.
 * Suppressed colliders record their prior state and grow one dirty box, which
 * RefreshConnectorPathfinding hands to the A* graphs in a single update.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// Gives a spot at the horizontal center of the room's first piece collider, 1.5 units
        /// above its bottom, with z 0. If the room, its pieces or the cached bounds are
        /// unavailable, it returns Vector3.zero.
        /// </summary>
        private static Vector3 GetFreeExpansionFallbackPosition()
        {
            var activeRegionCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                ? BiomeBaseManager.Instance.Room.Pieces[0].Collider
                : null;
            Bounds activeBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (activeRegionCollider != null && TryGetCachedColliderWorldBounds(activeRegionCollider.transform, out activeBounds))
            {
                return new Vector3(activeBounds.center.x, activeBounds.min.y + 1.5f, 0f);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Picks the next purchase marker position from the segment path of a chosen step. offset
        /// is purchasedSteps % 3. When offset is 0 and the cap is not reached, the following step
        /// is used and the marker sits 1.5 above that segment's top. Otherwise the first step of
        /// the current group of three is used and the marker sits at its vertical center. Example:
        /// purchasedSteps 3 gives step 4 with the marker above it; purchasedSteps 4 or 5 give step
        /// 4 with the marker centered.
        /// </summary>
        private static Vector3 GetNextMolePosition(int purchasedSteps, Vector3 fallback)
        {
            Transform anchor;
            PolygonCollider2D regionCollider;
            DLCLandController.LandSlot[] slots;
            // The DLC-free mode has no land slots, so the anchor falls back from the last
            // expansion collider to the room's first piece collider, or to null if neither exists.
            if (!UsesVanillaDlcGeometry())
            {
                regionCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                    ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
                anchor = _lastExpansionCollider != null ? _lastExpansionCollider.transform : regionCollider != null ? regionCollider.transform : null;
            }
            else
            {
                // In the vanilla mode an empty or missing slot array leaves nothing to measure, so
                // the caller's fallback is returned. Otherwise the anchor is the last expansion
                // collider, or else the final slot's full collider.
                slots = GetLandSlots();
                if (slots == null || slots.Length == 0)
                {
                    return fallback;
                }
                anchor = _lastExpansionCollider != null ? _lastExpansionCollider.transform : slots[slots.Length - 1].FullCollider.transform;
            }
            if (anchor == null)
            {
                return fallback;
            }
            Vector2[] points;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            int offset = purchasedSteps % 3;
            bool finalAttachedSegment = purchasedSteps >= EvenMoreSpaceConfig.MaxExtraSteps.Value;
            // Example with a cap of 6: purchasedSteps 5 gives offset 2 and nextStep 5 - 2 + 1 = 4.
            int nextStep = offset == 0 && !finalAttachedSegment ? purchasedSteps + 1 : purchasedSteps - offset + 1;
            // At the cap with offset 0 there is no following segment, so the marker moves back
            // into the last group and is centered. Example with a cap of 6: purchasedSteps 6 gives
            // nextStep 4 and offset 1. Mathf.Max keeps the step at 1 when the cap and
            // purchasedSteps are both 0.
            if (finalAttachedSegment && offset == 0)
            {
                nextStep = Mathf.Max(1, purchasedSteps - 2);
                offset = 1;
            }
            if (!TryGetTranslatedSegmentPath(nextStep, anchor, out points, out bounds))
            {
                return fallback;
            }

            Vector3 position = bounds.center;
            if (offset == 0)
            {
                position.y = bounds.max.y + 1.5f;
            }
            else
            {
                position.y = bounds.center.y;
            }
            // The caller's depth is kept, so the marker stays on the same z plane as the fallback.
            position.z = fallback.z;
            return position;
        }

        /// <summary>
        /// Schedules a backfill only when more steps are owned than populated, none is already
        /// pending, and the plugin instance exists to host the coroutine.
        /// </summary>
        internal static void SchedulePopulationBackfill()
        {
            if (_populationBackfillScheduled || EvenMoreSpacePlugin.Instance == null || GetExtraSteps() <= GetPopulatedSteps())
            {
                return;
            }
            _populationBackfillScheduled = true;
            EvenMoreSpacePlugin.Instance.StartCoroutine(PopulationBackfillRoutine());
        }

        private static IEnumerator PopulationBackfillRoutine()
        {
            // Population runs on the next frame rather than inside the caller.
            yield return null;
            try
            {
                PopulatePendingSegments();
            }
            finally
            {
                _populationBackfillScheduled = false;
            }
        }

        /// <summary>
        /// Populates owned but unpopulated steps in ascending order and saves the populated count
        /// after each success. Nothing happens until the placement region and its structure brain
        /// exist.
        /// </summary>
        private static void PopulatePendingSegments()
        {
            if (PlacementRegion.Instance == null || PlacementRegion.Instance.structureBrain == null)
            {
                return;
            }

            int populated = GetPopulatedSteps();
            int desired = GetExtraSteps();
            if (!UsesVanillaDlcGeometry())
            {
                // In the DLC-free mode, counts saved under an older population revision are
                // discarded. Population restarts from step 1, and the revision is stamped so this
                // reset happens only once.
                if (GetPopulationRevision() < DlcFreePopulationRevision)
                {
                    populated = 0;
                    SetPopulatedSteps(0);
                    SetPopulationRevision(DlcFreePopulationRevision);
                }
                // The loop stops at the first failing step, so the saved count never skips a
                // segment and the next backfill retries from there. Example: populated 1, desired
                // 4, step 3 fails, and the count stays at 2.
                for (int step = populated + 1; step <= desired; step++)
                {
                    if (!PopulateSegment(step))
                    {
                        break;
                    }
                    SetPopulatedSteps(step);
                }
                ScheduleDelayedVisualRepair();
                return;
            }

            for (int step = populated + 1; step <= desired; step++)
            {
                if (!PopulateSegment(step))
                {
                    break;
                }
                SetPopulatedSteps(step);
            }
            // The vanilla mode also refreshes connector scenery for the current expansion collider
            // after populating.
            if (_lastExpansionCollider != null)
            {
                UpdateConnectorScenery(_lastExpansionCollider);
            }
            ScheduleDelayedVisualRepair();
        }

        internal static void ScheduleDelayedVisualRepair()
        {
            // Nothing is scheduled without an active expansion or while a repair is already
            // pending.
            if (_delayedVisualRepairScheduled || EvenMoreSpacePlugin.Instance == null || !HasActiveExpansion())
            {
                return;
            }
            _delayedVisualRepairScheduled = true;
            EvenMoreSpacePlugin.Instance.StartCoroutine(RunDelayedConnectorVisualRepair());
        }

        /// <summary>
        /// Runs up to six repair passes that re-apply ground and connector fixes while the scene
        /// settles. It stops early once the ground SpriteShape is active.
        /// </summary>
        private static IEnumerator DelayedVisualRepairRoutine()
        {
            for (int pass = 0; pass < 6; pass++)
            {
                // Realtime waits ignore Time.timeScale. The passes run at about 0.25, 1.25, 2.25,
                // 3.25, 4.25 and 5.25 seconds.
                yield return new WaitForSecondsRealtime(pass == 0 ? 0.25f : 1.0f);
                try
                {
                    // The cached SpriteShape is preferred; otherwise the final slot's land is
                    // searched, including inactive children.
                    SpriteShapeController activeSpriteShape = _landSpriteShape;
                    if (activeSpriteShape == null)
                    {
                        DLCLandController.LandSlot[] currentSlots = GetLandSlots();
                        if (currentSlots != null && currentSlots.Length > 0 && currentSlots[currentSlots.Length - 1].Land != null)
                        {
                            activeSpriteShape = currentSlots[currentSlots.Length - 1].Land.GetComponentInChildren<SpriteShapeController>(true);
                        }
                    }
                    // From the second pass on, an active ground SpriteShape ends the routine and
                    // frees the flag. The first pass always performs the repair.
                    if (pass > 0 && activeSpriteShape != null && activeSpriteShape.gameObject.activeInHierarchy)
                    {
                        _delayedVisualRepairScheduled = false;
                        yield break;
                    }
                    // The vanilla mode re-applies connector scenery. The DLC-free mode re-applies
                    // the ground collider, but only after a successful geometry expansion.
                    if (UsesVanillaDlcGeometry())
                    {
                        if (_lastExpansionCollider != null)
                        {
                            UpdateConnectorScenery(_lastExpansionCollider);
                        }
                    }
                    else if (_lastExpansionCollider != null && LastGeometryExpansionSucceeded)
                    {
                        BiomeBaseManager.Instance.UpdateGroundCol(_lastExpansionCollider);
                    }
                }
                catch
                {
                    // A pass that throws ends the routine, so the flag is freed for the next
                    // request.
                    _delayedVisualRepairScheduled = false;
                    throw;
                }
                finally
                {
                    // The sixth pass is the last loop iteration, so the flag is freed here when no
                    // early exit happened.
                    if (pass == 5)
                    {
                        _delayedVisualRepairScheduled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a temporary trigger polygon matching the step's segment and uses it as the area
        /// for vanilla weed creation and rubble placement. Returns false, with no placement, when a
        /// required object is missing, the step maps to no valid slot, or the segment path cannot
        /// be built. Exceptions are logged and also reported as false.
        /// </summary>
        private static bool PopulateSegment(int step)
        {
            DLCLandController.LandSlot[] slots = GetLandSlots();
            PolygonCollider2D region = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
            if (slots == null || slots.Length == 0 || region == null || PlacementRegion.Instance == null || PlacementRegion.Instance.structureBrain == null)
            {
                return false;
            }

            // The step's slot supplies the rubble through its ResourcesToPlace. An index out of
            // range or a null slot fails the step.
            int slotIndex = GetSegmentIndexForStep(step, slots.Length);
            if (slotIndex < 0 || slotIndex >= slots.Length || slots[slotIndex] == null)
            {
                return false;
            }

            GameObject maskObject = new GameObject("EvenMoreSpace Segment Population Mask");
            try
            {
                // Because worldPositionStays is false, the mask sits at the region's local origin,
                // and the segment path is translated into the mask's own frame.
                maskObject.transform.SetParent(region.transform, false);
                PolygonCollider2D maskCollider = maskObject.AddComponent<PolygonCollider2D>();
                if (!TryGetTranslatedSegmentPath(step, maskObject.transform, out Vector2[] maskPath, out Bounds _))
                {
                    return false;
                }
                maskCollider.pathCount = 1;
                maskCollider.SetPath(0, maskPath);
                maskCollider.isTrigger = true;

                // The first slot gets the full weed amount and later slots get three quarters of
                // it. Example with ExtraSegmentWeedCount 10: slot 0 gives the range 8 to 13, and
                // other slots give 6 to 10.
                float weedScale = slotIndex == 0 ? 1f : 0.75f;
                int extraWeedCount = EvenMoreSpaceConfig.ExtraSegmentWeedCount.Value;
                if (extraWeedCount > 0)
                {
                    int weedMinimum = Mathf.Max(1, Mathf.RoundToInt(extraWeedCount * 0.8f * weedScale));
                    // The integer Random.Range excludes its upper bound, so the +1 makes the
                    // rounded maximum reachable and weedMinimum + 1 keeps the range non-empty.
                    // Example with a count of 1: the range is 1 to 2, which always gives one weed.
                    int weedMaximum = Mathf.Max(weedMinimum + 1, Mathf.RoundToInt(extraWeedCount * 1.2f * weedScale) + 1);
                    StructureManager.CreateWeeds(FollowerLocation.Base, new List<Structures_PlacementRegion> { PlacementRegion.Instance.structureBrain }, maskCollider, UnityEngine.Random.Range(weedMinimum, weedMaximum));
                }
                if (slots[slotIndex].ResourcesToPlace != null)
                {
                    StructureManager.PlaceRubble(FollowerLocation.Base, slots[slotIndex].ResourcesToPlace, PlacementRegion.Instance.structureBrain, maskCollider);
                }
                EvenMoreSpacePlugin.Log.LogInfo("Populated extra Woolhaven segment " + step + " with vanilla weeds and rubble.");
                return true;
            }
            catch (Exception exception)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not populate extra Woolhaven segment " + step + ": " + exception);
                return false;
            }
            finally
            {
                // The mask is destroyed on every exit path. Unity performs Destroy at the end of
                // the frame, after the placement calls above have used the collider.
                UnityEngine.Object.Destroy(maskObject);
            }
        }

        /// <summary>
        /// Rebuilds the vanilla-mode ground by stretching the final land slot's SpriteShape over
        /// the active extra steps. With no active steps it restores the captured original shape
        /// instead.
        /// </summary>
        private static void RebuildGroundVisual(PolygonCollider2D collider)
        {
            ClearGroundVisual();
            int activeSteps = GetEffectiveExtraSteps();
            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (collider == null || slots == null || slots.Length == 0 || slots[slots.Length - 1].Land == null)
            {
                return;
            }

            SpriteShapeController controller = slots[slots.Length - 1].Land.GetComponentInChildren<SpriteShapeController>(true);
            if (controller == null)
            {
                EvenMoreSpacePlugin.Log.LogError("The final Woolhaven land SpriteShape was not found.");
                return;
            }
            // The snapshot is taken before any edit, so the first shape seen for this controller
            // becomes the restore point.
            CaptureOriginalSpriteShape(controller);

            if (activeSteps <= 0)
            {
                RestoreOriginalSpriteShape();
                return;
            }
            // Only the current expansion collider drives an expansion. Calls for any other
            // collider stop after clearing and capturing.
            if (collider != _lastExpansionCollider)
            {
                return;
            }
            // Expansion starts from the snapshot positions, not the current spline, so repeated
            // rebuilds do not stack one extension on another.
            Vector2[] original = new Vector2[_originalSpriteShapePoints.Count];
            for (int index = 0; index < original.Length; index++)
            {
                original[index] = _originalSpriteShapePoints[index].Position;
            }
            if (!TryBuildExpandedPath(controller.transform, original, activeSteps, out Vector2[] expanded, out _, out _))
            {
                EvenMoreSpacePlugin.Log.LogError("Could not extend the Woolhaven SpriteShape over the extra segments.");
                return;
            }
            ApplyExpandedSpriteShape(controller, expanded, true);
            DebugLog("Extended the vanilla Woolhaven SpriteShape across " + activeSteps + " extra segment(s).");
        }

        /// <summary>
        /// Keeps the existing snapshot when the same controller is seen again, while a different
        /// controller replaces both the cache and the snapshot. Records each spline point's
        /// position, tangents, tangent mode, height, sprite index and corner.
        /// </summary>
        private static void CaptureOriginalSpriteShape(SpriteShapeController controller)
        {
            if (_landSpriteShape == controller && _originalSpriteShapePoints != null && _originalSpriteShapePoints.Count > 0)
            {
                return;
            }
            _landSpriteShape = controller;
            _originalSpriteShapePoints = new List<SpriteShapePointSnapshot>();
            Spline spline = controller.spline;
            for (int index = 0; index < spline.GetPointCount(); index++)
            {
                _originalSpriteShapePoints.Add(new SpriteShapePointSnapshot
                {
                    Position = spline.GetPosition(index),
                    LeftTangent = spline.GetLeftTangent(index),
                    RightTangent = spline.GetRightTangent(index),
                    TangentMode = spline.GetTangentMode(index),
                    Height = spline.GetHeight(index),
                    SpriteIndex = spline.GetSpriteIndex(index),
                    Corner = spline.GetCorner(index)
                });
            }
        }

        /// <summary>
        /// Rewrites the spline as a closed loop of linear points. Each point borrows height, sprite
        /// index and corner from the nearest original point. Points whose adjacent edges touch a
        /// connector corridor get SuppressedConnectorBorderHeight instead of the borrowed height,
        /// which removes the border where the ground meets a connector.
        /// </summary>
        private static void ApplyExpandedSpriteShape(SpriteShapeController controller, Vector2[] points, bool suppressConnectorBorders)
        {
            Spline spline = controller.spline;
            // Corridors are computed once for all points, from the controller's transform.
            List<Bounds> connectorCorridors = suppressConnectorBorders
                ? GetConnectorCorridors(controller.transform, ConnectorClearWidth, ConnectorClearHeight)
                : new List<Bounds>();
            int suppressedBorderPoints = 0;
            spline.Clear();
            spline.isOpenEnded = false;
            for (int index = 0; index < points.Length; index++)
            {
                spline.InsertPointAt(index, new Vector3(points[index].x, points[index].y, 0f));
                spline.SetTangentMode(index, ShapeTangentMode.Linear);
                bool suppressBorder = suppressConnectorBorders
                    && ShouldSuppressConnectorBorder(points, index, controller.transform, connectorCorridors);
                SpriteShapePointSnapshot style = GetNearestOriginalPointStyle(points[index]);
                spline.SetHeight(index, suppressBorder ? SuppressedConnectorBorderHeight : style.Height);
                spline.SetSpriteIndex(index, style.SpriteIndex);
                spline.SetCorner(index, style.Corner);
                if (suppressBorder)
                {
                    suppressedBorderPoints++;
                }
            }
            // The shape is refreshed before baking. The vanilla mode goes through
            // ForceBakeExpandedGround, which bakes only when ground visuals are enabled and the
            // controller is active. The DLC-free mode bakes directly and then warms the renderer.
            controller.RefreshSpriteShape();
            if (UsesVanillaDlcGeometry())
            {
                ForceBakeExpandedGround();
            }
            else
            {
                controller.BakeMesh();
                WarmSpriteShapeRenderer(controller.GetComponent<SpriteShapeRenderer>());
            }
            DebugLog("Suppressed the expanded SpriteShape border at " + suppressedBorderPoints + " connector boundary point(s).");
        }

        /// <summary>
        /// For a renderer no camera currently sees, draws it once into a temporary 256×256 render
        /// target through a command buffer, so its mesh and material are used before it scrolls
        /// into view. Renderers that are visible or lack a shared material are skipped, and
        /// failures are only logged.
        /// </summary>
        private static void WarmSpriteShapeRenderer(SpriteShapeRenderer renderer)
        {
            if (renderer == null || renderer.sharedMaterial == null || renderer.isVisible)
            {
                return;
            }
            try
            {
                var warmUp = new UnityEngine.Rendering.CommandBuffer();
                warmUp.name = "EvenMoreSpace offscreen ground warm-up";
                warmUp.GetTemporaryRT(0, 256, 256, 0);
                warmUp.SetRenderTarget(0);
                warmUp.DrawRenderer(renderer, renderer.sharedMaterial);
                // The temporary target is released inside the buffer after the draw, and the
                // buffer itself is released after it runs.
                warmUp.ReleaseTemporaryRT(0);
                Graphics.ExecuteCommandBuffer(warmUp);
                warmUp.Release();
            }
            catch (Exception exception)
            {
                DebugLog("Could not warm the expanded SpriteShape renderer: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns whether the expanded ground was rebuilt or baked. Both modes require the
        /// ground-visual setting and an active expansion. The DLC-free mode also requires that the
        /// last geometry expansion succeeded.
        /// </summary>
        internal static bool ForceBakeExpandedGround()
        {
            if (!EvenMoreSpaceConfig.CreateGroundVisuals.Value || !HasActiveExpansion())
            {
                return false;
            }
            if (!UsesVanillaDlcGeometry() && (_lastExpansionCollider == null || !LastGeometryExpansionSucceeded))
            {
                return false;
            }
            if (!UsesVanillaDlcGeometry())
            {
                PolygonCollider2D freeCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                    ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
                RebuildDlcFreeGroundVisual(freeCollider);
                // In the DLC-free mode, success means a ground root object or an expanded base
                // SpriteShape exists after the rebuild.
                return _groundRoot != null || _freeBaseSpriteShapeExpanded;
            }
            SpriteShapeController controller = _landSpriteShape;
            if (controller == null)
            {
                DLCLandController.LandSlot[] slots = GetLandSlots();
                if (slots == null || slots.Length == 0 || slots[slots.Length - 1].Land == null)
                {
                    return false;
                }
                controller = slots[slots.Length - 1].Land.GetComponentInChildren<SpriteShapeController>(true);
            }
            // An inactive controller is not baked and reports false.
            if (controller == null || !controller.gameObject.activeInHierarchy)
            {
                return false;
            }
            try
            {
                controller.RefreshSpriteShape();
                controller.BakeMesh();
                SpriteShapeRenderer renderer = controller.GetComponent<SpriteShapeRenderer>();
                WarmSpriteShapeRenderer(renderer);
                DebugLog("Force-baked the expanded Woolhaven ground while its vanilla source bounds were offscreen.");
                return true;
            }
            catch (Exception exception)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not force-bake the expanded Woolhaven ground: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Tells whether either edge touching a point crosses a connector corridor. Neighbours wrap
        /// around because the spline is closed, so point 0's previous point is the last one. Points
        /// are moved to world space through target before testing, so corridors are compared as
        /// world-space boxes. Missing input or fewer than two points gives false.
        /// </summary>
        private static bool ShouldSuppressConnectorBorder(Vector2[] points, int index, Transform target, List<Bounds> corridors)
        {
            if (points == null || points.Length < 2 || target == null || corridors == null || corridors.Count == 0)
            {
                return false;
            }
            Vector3 current = target.TransformPoint(points[index]);
            Vector3 previous = target.TransformPoint(points[(index + points.Length - 1) % points.Length]);
            Vector3 next = target.TransformPoint(points[(index + 1) % points.Length]);
            for (int corridorIndex = 0; corridorIndex < corridors.Count; corridorIndex++)
            {
                Bounds corridor = corridors[corridorIndex];
                if (LineSegmentIntersectsBounds(previous, current, corridor) || LineSegmentIntersectsBounds(current, next, corridor))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the segment's own axis-aligned box with the bounds on x and y only, ignoring z,
        /// and counts touching edges as overlap. A diagonal edge counts whenever its box overlaps.
        /// Example: (0,0) to (10,10) against x 8 to 9 and y 0 to 1 gives true, though the line is
        /// at y 8 to 9 there.
        /// </summary>
        private static bool LineSegmentIntersectsBounds(Vector3 start, Vector3 end, Bounds bounds)
        {
            float minimumX = Mathf.Min(start.x, end.x);
            float maximumX = Mathf.Max(start.x, end.x);
            float minimumY = Mathf.Min(start.y, end.y);
            float maximumY = Mathf.Max(start.y, end.y);
            return maximumX >= bounds.min.x && minimumX <= bounds.max.x && maximumY >= bounds.min.y && minimumY <= bounds.max.y;
        }

        private static void RestoreOriginalSpriteShape()
        {
            // This does nothing until a snapshot has been captured.
            if (_landSpriteShape == null || _originalSpriteShapePoints == null || _originalSpriteShapePoints.Count == 0)
            {
                return;
            }
            RestoreSpriteShapeSnapshot(_landSpriteShape, _originalSpriteShapePoints);
        }

        /// <summary>
        /// Unlike ApplyExpandedSpriteShape, this restores each point's tangent mode and both
        /// tangents, so curved points come back as they were. A bake failure is only logged; the
        /// spline stays restored.
        /// </summary>
        private static void RestoreSpriteShapeSnapshot(SpriteShapeController controller, List<SpriteShapePointSnapshot> points)
        {
            if (controller == null || points == null || points.Count == 0)
            {
                return;
            }
            Spline spline = controller.spline;
            spline.Clear();
            spline.isOpenEnded = false;
            for (int index = 0; index < points.Count; index++)
            {
                SpriteShapePointSnapshot point = points[index];
                spline.InsertPointAt(index, point.Position);
                spline.SetTangentMode(index, point.TangentMode);
                spline.SetLeftTangent(index, point.LeftTangent);
                spline.SetRightTangent(index, point.RightTangent);
                spline.SetHeight(index, point.Height);
                spline.SetSpriteIndex(index, point.SpriteIndex);
                spline.SetCorner(index, point.Corner);
            }
            controller.RefreshSpriteShape();
            try
            {
                controller.BakeMesh();
            }
            catch (Exception exception)
            {
                DebugLog("Could not rebake the restored SpriteShape: " + exception.Message);
            }
        }

        /// <summary>
        /// Undoes connector suppression. Colliders get back their recorded enabled state, and
        /// tracked renderers are set enabled. Both lists are emptied, then pathfinding is refreshed
        /// once over the union of the touched collider bounds.
        /// </summary>
        private static void RestoreConnectorScenery()
        {
            for (int index = HiddenConnectorColliders.Count - 1; index >= 0; index--)
            {
                HiddenConnectorColliderState state = HiddenConnectorColliders[index];
                // Colliders destroyed since suppression compare equal to null and are skipped, but
                // Clear still drops their entries.
                if (state.Collider != null)
                {
                    state.Collider.enabled = state.Enabled;
                    MarkConnectorColliderGraphDirty(state.Collider);
                }
            }
            HiddenConnectorColliders.Clear();
            for (int index = 0; index < HiddenConnectorRenderers.Count; index++)
            {
                if (HiddenConnectorRenderers[index] != null)
                {
                    HiddenConnectorRenderers[index].enabled = true;
                }
            }
            HiddenConnectorRenderers.Clear();
            RefreshConnectorPathfinding();
        }

        /// <summary>
        /// Disables colliders on the renderer's object and its parents, including inactive ones,
        /// skipping colliders that are already disabled or protected. The recorded state is always
        /// true, since disabled colliders are skipped. Pathfinding is not updated here; the dirty
        /// bounds wait for RefreshConnectorPathfinding.
        /// </summary>
        private static void SuppressConnectorColliders(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }
            Collider2D[] colliders = renderer.GetComponentsInParent<Collider2D>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                if (collider == null || !collider.enabled || IsProtectedConnectorCollider(collider))
                {
                    continue;
                }

                // The linear search records a collider only once. A collider shared by several
                // renderers' parents therefore keeps its first recorded state instead of gaining a
                // second entry.
                bool alreadyTracked = false;
                for (int tracked = 0; tracked < HiddenConnectorColliders.Count; tracked++)
                {
                    if (HiddenConnectorColliders[tracked].Collider == collider)
                    {
                        alreadyTracked = true;
                        break;
                    }
                }
                if (!alreadyTracked)
                {
                    HiddenConnectorColliders.Add(new HiddenConnectorColliderState { Collider = collider, Enabled = collider.enabled });
                    collider.enabled = false;
                    MarkConnectorColliderGraphDirty(collider);
                }
            }
        }

        /// <summary>
        /// Grows one union box of colliders whose pathfinding footprint changed. The first collider
        /// sets the box and later ones extend it. Example: x 0 to 2, then x 5 to 6, gives x 0 to 6.
        /// </summary>
        private static void MarkConnectorColliderGraphDirty(Collider2D collider)
        {
            if (collider == null)
            {
                return;
            }
            Bounds bounds = collider.bounds;
            if (!_connectorColliderGraphDirty)
            {
                _connectorColliderGraphBounds = bounds;
                _connectorColliderGraphDirty = true;
            }
            else
            {
                _connectorColliderGraphBounds.Encapsulate(bounds);
            }
        }

        /// <summary>
        /// Sends the accumulated dirty box to the active A* graphs in one update, then starts a
        /// fresh box. If no A* instance is active, the bounds are dropped.
        /// </summary>
        private static void RefreshConnectorPathfinding()
        {
            if (!_connectorColliderGraphDirty)
            {
                return;
            }
            Bounds dirtyBounds = _connectorColliderGraphBounds;
            // The flag is cleared before the update, so a throwing update is logged once and not
            // repeated on the next call.
            _connectorColliderGraphDirty = false;
            try
            {
                if (AstarPath.active != null)
                {
                    AstarPath.active.UpdateGraphs(dirtyBounds);
                }
            }
            catch (Exception exception)
            {
                DebugLog("Could not refresh pathfinding after connector scenery cleanup: " + exception.Message);
            }
        }

        /// <summary>
        /// Decides which colliders connector suppression must leave alone. Null counts as
        /// protected, so callers skip it.
        /// </summary>
        private static bool IsProtectedConnectorCollider(Collider2D collider)
        {
            if (collider == null)
            {
                return true;
            }
            if (BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null
                && BiomeBaseManager.Instance.Room.Pieces.Count > 0 && BiomeBaseManager.Instance.Room.Pieces[0] != null
                && BiomeBaseManager.Instance.Room.Pieces[0].Collider == collider)
            {
                return true;
            }
            if (PlacementRegion.Instance != null && PlacementRegion.Instance.polygonCollider2D == collider)
            {
                return true;
            }
            // The ground validation collider is read through a reflection field on the manager.
            // This check is skipped when the field was not found.
            if (GroundValidationColliderField != null && BiomeBaseManager.Instance != null && GroundValidationColliderField.GetValue(BiomeBaseManager.Instance) as Collider2D == collider)
            {
                return true;
            }
            // Anything belonging to a Structure or Interaction stays enabled.
            if (collider.GetComponentInParent<Structure>() != null || collider.GetComponentInParent<Interaction>() != null)
            {
                return true;
            }
            Bounds bounds = collider.bounds;
            // Colliders wider or taller than 32 units are kept. Example: a 40×2 collider is
            // protected and a 10×10 one is not.
            return bounds.size.x > 32f || bounds.size.y > 32f;
        }

        /// <summary>
        /// Returns one box centered horizontally on the step's segment bounds and straddling its
        /// top edge, with half the height above and half below. The depth of 100 keeps z from
        /// excluding points. The list is empty when the segment path cannot be built.
        /// </summary>
        private static List<Bounds> GetConnectorCorridorsForStep(int step, Transform target, float width, float height)
        {
            List<Bounds> corridors = new List<Bounds>();
            if (!TryGetTranslatedSegmentPath(step, target, out Vector2[] path, out Bounds landBounds))
            {
                return corridors;
            }
            corridors.Add(new Bounds(
                new Vector3(landBounds.center.x, landBounds.max.y, 0f),
                new Vector3(width, height, 100f)));
            return corridors;
        }

        /// <summary>
        /// True only when an expansion is active and the position lies in one of the interior boxes
        /// around the last expansion collider. Bounds.Contains checks z as well and counts points
        /// on the faces as inside.
        /// </summary>
        internal static bool IsInsideModdedPlot(Vector3 worldPosition)
        {
            if (!HasActiveExpansion() || _lastExpansionCollider == null)
            {
                return false;
            }
            List<Bounds> interiors = GetModdedPlotInteriors(_lastExpansionCollider.transform);
            for (int index = 0; index < interiors.Count; index++)
            {
                if (interiors[index].Contains(worldPosition))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
