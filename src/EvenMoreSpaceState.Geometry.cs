/*
 * Enlarges the base room's walkable outline. It takes the room polygon in path 0 of a
 * `PolygonCollider2D` and unions it with one extra segment polygon per expansion step, then writes
 * the result back into the collider. Segment polygons come from the land-slot segment or full
 * colliders when `UsesVanillaDlcGeometry` is true. Otherwise they are taken from those templates
 * re-anchored below the current room, or, as a last resort, from rectangles derived from the
 * room's cached outline. Steps are laid out in rows of three: step 1 is column 0 of the first row
 * and step 4 starts the next row down. Other methods here merge a bridge collider's paths into the
 * room, check rebuilt geometry against the expected segments and roll it back, and sample tiles
 * inside each added plot. The `_last…` fields record the latest expansion, which
 * `RollbackCustomGeometry` clears and `GetExpansionCameraPosition` reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Pathfinding.ClipperLib;
using UnityEngine;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// Replaces path 0 of the collider with the expanded union outline and keeps every other
        /// path that has at least three points, in its original order. Paths with fewer points are
        /// dropped. Returns false and leaves the collider untouched when there are no steps, the
        /// base path is degenerate, or the union cannot be built.
        /// </summary>
        private static bool TryExpandPlacementOutline(PolygonCollider2D collider)
        {
            int steps = GetEffectiveExtraSteps();
            if (collider == null || collider.pathCount <= 0 || steps <= 0)
            {
                return false;
            }

            Vector2[] basePath = collider.GetPath(0);
            if (basePath == null || basePath.Length < 3)
            {
                return false;
            }

            // Copies the secondary paths before the collider is resized, so they can be written
            // back after path 0 is replaced.
            List<Vector2[]> availablePaths = new List<Vector2[]>();
            for (int i = 1; i < collider.pathCount; i++)
            {
                Vector2[] existing = collider.GetPath(i);
                if (existing == null || existing.Length < 3)
                {
                    continue;
                }

                Vector2[] copy = new Vector2[existing.Length];
                Array.Copy(existing, copy, existing.Length);
                availablePaths.Add(copy);
            }

            if (!TryBuildExpandedPath(collider.transform, basePath, steps, out Vector2[] expandedPath, out Vector2[] candidateSegment, out Bounds candidateBounds))
            {
                return false;
            }

            // Resizing first makes indices 0 through availablePaths.Count valid for the SetPath
            // calls that follow.
            collider.pathCount = 1 + availablePaths.Count;
            collider.SetPath(0, expandedPath);
            for (int i = 0; i < availablePaths.Count; i++)
            {
                collider.SetPath(i + 1, availablePaths[i]);
            }

            return true;
        }

        /// <summary>
        /// Returns how many step plots contain at least one tile, and reports through totalPlots
        /// how many step plots resolved to geometry at all. Steps whose segment cannot be computed
        /// count toward neither number. A null region gives 0 and 0.
        /// </summary>
        private static int CountPlotsWithTiles(PlacementRegion region, out int totalPlots)
        {
            totalPlots = 0;
            int plotsWithTiles = 0;
            if (region == null)
            {
                return 0;
            }

            int steps = GetEffectiveExtraSteps();
            for (int step = 1; step <= steps; step++)
            {
                if (!TryGetTranslatedSegmentPath(step, region.transform, out _, out Bounds plotBounds))
                {
                    continue;
                }

                totalPlots++;
                if (PlotHasTiles(region, plotBounds))
                {
                    plotsWithTiles++;
                }
            }

            return plotsWithTiles;
        }

        /// <summary>
        /// Treats the rounded region-local coordinates of each sample as tile-grid cells and stops
        /// at the first non-null tile. At most 5 samples × 9 cells = 45 lookups are made. For
        /// example, with centre (10, 5) and size (20, 12), the second sample lies at (10 − 5, 5 −
        /// 3) = (5, 2) in world space.
        /// </summary>
        private static bool PlotHasTiles(PlacementRegion region, Bounds segmentBounds)
        {
            // Sample the plot's centre and four quarter points.
            float[] xRatios = { 0f, -0.25f, 0.25f, -0.25f, 0.25f };
            float[] yRatios = { 0f, -0.25f, -0.25f, 0.25f, 0.25f };
            for (int sample = 0; sample < xRatios.Length; sample++)
            {
                Vector3 worldSample = new Vector3(segmentBounds.center.x + segmentBounds.size.x * xRatios[sample], segmentBounds.center.y + segmentBounds.size.y * yRatios[sample], 0f);
                Vector3 local = region.transform.InverseTransformPoint(worldSample);
                int rx = Mathf.RoundToInt(local.x);
                int ry = Mathf.RoundToInt(local.y);
                // Coordinate rounding has sub-tile error, so accept a
                // neighbour cell of each sample as well.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (region.GetTileGridTile(new Vector2Int(rx + dx, ry + dy)) != null)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Calls the game's ground-validation refresh through reflection with no arguments. If the
        /// method was not resolved or there is no manager instance, nothing happens. Exceptions are
        /// logged and swallowed, so callers carry on whether or not the refresh worked.
        /// </summary>
        private static void RefreshGroundValidationCollider()
        {
            if (SetGroundValidationColliderMethod == null || BiomeBaseManager.Instance == null)
            {
                return;
            }

            try
            {
                SetGroundValidationColliderMethod.Invoke(BiomeBaseManager.Instance, null);
            }
            catch (Exception ex)
            {
                DebugLog("Could not refresh the game's ground-validation collider: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every path of the bridge collider into the target collider's local space,
        /// converting through world space. The converted paths are appended after the target's
        /// existing paths. A converted path is skipped if it matches a path already on the target
        /// or one converted earlier in this call. As a result, a second call finds only duplicates
        /// and returns false. Returns true only when at least one path was appended.
        /// </summary>
        private static bool EnsureDlcEntranceBridgePath(PolygonCollider2D target)
        {
            if (target == null || Onboarding.Instance == null || OnboardingDlcBridgeColliderGetter == null)
            {
                return false;
            }

            // The bridge collider is read through a reflected getter; a throw or a
            // non-`PolygonCollider2D` result ends the merge with false.
            PolygonCollider2D bridgeCollider = null;
            try
            {
                bridgeCollider = OnboardingDlcBridgeColliderGetter.Invoke(Onboarding.Instance, null) as PolygonCollider2D;
            }
            catch (Exception ex)
            {
                DebugLog("Could not read the Woolhaven portal bridge collider: " + ex.Message);
                return false;
            }

            if (bridgeCollider == null || bridgeCollider.pathCount <= 0)
            {
                return false;
            }

            List<Vector2[]> convertedPaths = new List<Vector2[]>();
            for (int source = 0; source < bridgeCollider.pathCount; source++)
            {
                Vector2[] sourcePath = bridgeCollider.GetPath(source);
                if (sourcePath == null || sourcePath.Length < 3)
                {
                    continue;
                }

                Vector2[] targetPath = new Vector2[sourcePath.Length];
                for (int point = 0; point < sourcePath.Length; point++)
                {
                    Vector3 world = bridgeCollider.transform.TransformPoint(sourcePath[point]);
                    Vector3 local = target.transform.InverseTransformPoint(world);
                    targetPath[point] = new Vector2(local.x, local.y);
                }

                bool duplicate = false;
                for (int existing = 0; existing < target.pathCount; existing++)
                {
                    if (AreEquivalentColliderPaths(target.GetPath(existing), targetPath))
                    {
                        duplicate = true;
                        break;
                    }
                }
                for (int converted = 0; !duplicate && converted < convertedPaths.Count; converted++)
                {
                    if (AreEquivalentColliderPaths(convertedPaths[converted], targetPath))
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                {
                    convertedPaths.Add(targetPath);
                }
            }

            if (convertedPaths.Count == 0)
            {
                return false;
            }

            // New paths go after all existing ones, so path 0, the room outline, and its indices
            // stay unchanged.
            int bridgePathIndex = target.pathCount;
            target.pathCount = bridgePathIndex + convertedPaths.Count;
            for (int i = 0; i < convertedPaths.Count; i++)
            {
                target.SetPath(bridgePathIndex + i, convertedPaths[i]);
            }

            DebugLog("Merged " + convertedPaths.Count + " Woolhaven portal bridge collider path(s) into the expanded room.");
            return true;
        }

        /// <summary>
        /// Runs only for the template-based geometry with at least one step, and only when room
        /// piece 0 exists. If the bridge paths are already present, the merge returns false and the
        /// room is not rebuilt again. Otherwise the room collider and pathfinding are rebuilt, the
        /// ground-validation collider is refreshed, and transforms are synced so physics queries
        /// see the merged outline.
        /// </summary>
        internal static void RepairDlcEntrancePathAfterNativeColliderRebuild()
        {
            if (!UsesVanillaDlcGeometry() || GetEffectiveExtraSteps() <= 0 || BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null || BiomeBaseManager.Instance.Room.Pieces == null || BiomeBaseManager.Instance.Room.Pieces.Count == 0 || BiomeBaseManager.Instance.Room.Pieces[0] == null)
            {
                return;
            }

            PolygonCollider2D target = BiomeBaseManager.Instance.Room.Pieces[0].Collider;
            if (!EnsureDlcEntranceBridgePath(target))
            {
                return;
            }

            BiomeBaseManager.Instance.Room.SetColliderAndUpdatePathfinding();
            RefreshGroundValidationCollider();
            Physics2D.SyncTransforms();
            EvenMoreSpacePlugin.Log.LogInfo("Reapplied the Woolhaven portal bridge path after the native room-collider rebuild.");
        }

        /// <summary>
        /// Compares two paths point by point in the same order. Each pair must lie within 0.01
        /// units, because the squared distance is checked against 0.0001. Paths with different
        /// lengths, fewer than three points, or the same points starting at a different index count
        /// as different.
        /// </summary>
        private static bool AreEquivalentColliderPaths(Vector2[] left, Vector2[] right)
        {
            if (left == null || right == null || left.Length != right.Length || left.Length < 3)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if ((left[i] - right[i]).sqrMagnitude > 0.0001f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks that, for every step, the world-bounds centre of the expected segment falls
        /// inside the collider's path 0 once converted to the collider's local space. Returns false
        /// on the first step whose segment cannot be computed or whose centre lies outside. Only
        /// the outside case is logged.
        /// </summary>
        private static bool ValidateCustomExpansionGeometry(PolygonCollider2D collider, int steps)
        {
            if (collider == null || steps <= 0 || collider.pathCount <= 0)
            {
                return false;
            }

            Vector2[] basePath = collider.GetPath(0);
            if (basePath == null || basePath.Length < 3)
            {
                return false;
            }

            for (int step = 1; step <= steps; step++)
            {
                if (!TryGetTranslatedSegmentPath(step, collider.transform, out Vector2[] segmentPath, out Bounds segmentBounds) || segmentPath == null || segmentPath.Length < 3)
                {
                    return false;
                }

                Vector2 centreLocal = collider.transform.InverseTransformPoint(segmentBounds.center);
                if (!IsPointInPolygon(centreLocal, basePath))
                {
                    EvenMoreSpacePlugin.Log.LogError("DLC-free boundary validation rejected generated segment " + step + ".");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Puts the collider back to the single original path and rebuilds the room's pathfinding
        /// and ground validation from it. It then syncs the placement region, clears the recorded
        /// expansion state, removes the ground visual and restores the sprite shape. The state
        /// reset runs even when the collider or path is unusable. Any exception inside the block is
        /// logged with its full text and not rethrown, and it skips whatever steps remain after it.
        /// </summary>
        private static void RollbackCustomGeometry(PolygonCollider2D collider, Vector2[] originalPath)
        {
            try
            {
                if (collider != null && originalPath != null && originalPath.Length >= 3)
                {
                    collider.pathCount = 1;
                    collider.SetPath(0, originalPath);
                    if (BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0)
                    {
                        BiomeBaseManager.Instance.Room.Pieces[0].Collider = collider;
                        BiomeBaseManager.Instance.Room.SetColliderAndUpdatePathfinding();
                        RefreshGroundValidationCollider();
                    }

                    SyncPlacementRegionCollider(collider);
                    Physics2D.SyncTransforms();
                }

                _lastExpansionCollider = null;
                _lastAddedSegmentLocalPath = null;
                _lastAddedSegmentWorldBounds = new Bounds(Vector3.zero, Vector3.zero);
                LastGeometryExpansionSucceeded = false;
                ClearGroundVisual();
                RestoreDlcFreeSpriteShape();
            }
            catch (Exception ex)
            {
                EvenMoreSpacePlugin.Log.LogError("Could not roll back the failed DLC-free room rebuild: " + ex);
            }
        }

        /// <summary>
        /// Builds the Clipper subject list: a copy of the base path, then, for each step in order,
        /// either all full-template paths or the single segment path. All subjects are passed to
        /// `TryUnionPaths`. `latestSegment` and `latestBounds` always describe the last step's
        /// segment path, even when the full template supplied that step's geometry.
        /// </summary>
        private static bool TryBuildExpandedPath(Transform target, IList<Vector2> basePath, int steps, out Vector2[] expandedPath, out Vector2[] latestSegment, out Bounds latestBounds)
        {
            expandedPath = null;
            latestSegment = null;
            latestBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (target == null || basePath == null || basePath.Count < 3)
            {
                return false;
            }

            List<List<IntPoint>> subjects = new List<List<IntPoint>>();
            Vector2[] basePathCopy = new Vector2[basePath.Count];
            for (int i = 0; i < basePath.Count; i++)
            {
                basePathCopy[i] = basePath[i];
            }
            subjects.Add(ToClipperPath(basePathCopy));
            for (int step = 1; step <= steps; step++)
            {
                // The segment path is required even when the full template will be used, so a step
                // without it fails the whole expansion.
                if (!TryGetTranslatedSegmentPath(step, target, out Vector2[] vanillaSegmentPath, out Bounds segmentBounds))
                {
                    return false;
                }

                // The full template is tried only without the template-based geometry mode, and
                // only counts when it yields at least one path.
                bool usedFullColliderTemplate = false;
                if (!UsesVanillaDlcGeometry() && TryGetTranslatedDlcFreeFullTemplatePaths(step, target, out List<Vector2[]> fullSegmentPaths, out _))
                {
                    for (int pathIndex = 0; pathIndex < fullSegmentPaths.Count; pathIndex++)
                    {
                        subjects.Add(ToClipperPath(fullSegmentPaths[pathIndex]));
                    }

                    usedFullColliderTemplate = fullSegmentPaths.Count > 0;
                }

                if (!usedFullColliderTemplate)
                {
                    subjects.Add(ToClipperPath(vanillaSegmentPath));
                }
                latestSegment = vanillaSegmentPath;
                latestBounds = segmentBounds;
            }

            if (!TryUnionPaths(subjects, out List<IntPoint> largestPath))
            {
                return false;
            }

            expandedPath = FromClipperPath(largestPath);
            return expandedPath.Length >= 3;
        }

        /// <summary>
        /// Returns a step's segment polygon in the target's local space together with its world
        /// bounds. The template-based mode takes path 0 of the slot's segment collider and shifts
        /// it vertically by one row offset per row. Rows start at 1 here, so steps 1–3 move one
        /// offset and steps 4–6 move two. The other mode delegates to `TryGetDlcFreeSegmentPath`.
        /// </summary>
        private static bool TryGetTranslatedSegmentPath(int step, Transform target, out Vector2[] path, out Bounds worldBounds)
        {
            path = null;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (step <= 0 || target == null)
            {
                return false;
            }

            if (!UsesVanillaDlcGeometry())
            {
                return TryGetDlcFreeSegmentPath(step, target, out path, out worldBounds);
            }

            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length == 0)
            {
                return false;
            }

            int segmentIndex = GetSegmentIndexForStep(step, slots.Length);
            int row = (step - 1) / 3 + 1;
            PolygonCollider2D template = slots[segmentIndex].SegmentCollider;
            if (template == null || template.pathCount == 0)
            {
                return false;
            }

            Vector2[] templatePath = template.GetPath(0);
            if (templatePath == null || templatePath.Length < 3)
            {
                return false;
            }

            // `GetVanillaRowOffset` is normally negative, so each later row sits further down in
            // world y.
            float rowOffset = GetVanillaRowOffset() * row;
            path = new Vector2[templatePath.Length];
            bool initialized = false;
            for (int point = 0; point < templatePath.Length; point++)
            {
                Vector3 world = template.transform.TransformPoint(templatePath[point]);
                world.y += rowOffset;
                path[point] = target.InverseTransformPoint(world);
                if (!initialized)
                {
                    worldBounds = new Bounds(world, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    worldBounds.Encapsulate(world);
                }
            }

            return initialized;
        }

        /// <summary>
        /// Tries the re-anchored slot template first. Failing that, it builds an axis-aligned
        /// rectangle from the cached room outline's world bounds. Example: a room 30 wide gives
        /// plotWidth 23.4, and with overlap 0.75 columns 1 and 2 sit 22.65 either side of the room
        /// centre. Which side comes first depends on `IsRightFirstRow`.
        /// </summary>
        private static bool TryGetDlcFreeSegmentPath(int step, Transform target, out Vector2[] path, out Bounds worldBounds)
        {
            path = null;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);

            if (TryGetDlcFreeVanillaTemplatePath(step, target, out path, out worldBounds))
            {
                return true;
            }

            PolygonCollider2D currentRoomCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0 ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
            if (currentRoomCollider == null || BiomeBaseManager.Instance.CachedColliderPoints == null)
            {
                return false;
            }

            if (!TryGetCachedColliderWorldBounds(currentRoomCollider.transform, out Bounds currentWorldBounds))
            {
                return false;
            }

            // Use the current vanilla room as a coordinate seed and space
            // the added territory like blocks in a repeating wrap order.
            float plotWidth = Mathf.Clamp(currentWorldBounds.size.x * 0.78f, 16f, 32f);
            float plotHeight = Mathf.Clamp(currentWorldBounds.size.y * 0.58f, 10f, 18f);
            float overlap = Mathf.Max(SegmentJoinOverlap, 0.75f);
            int column = (step - 1) % 3;
            int row = (step - 1) / 3;
            bool rightFirst = IsRightFirstRow(row);

            float horizontalOffset = column == 0 ? 0f : column == 1 ? (rightFirst ? (plotWidth - overlap) : -(plotWidth - overlap)) : (rightFirst ? -(plotWidth - overlap) : (plotWidth - overlap));
            // Row 0's top sits one overlap above the room's lowest point, so the union joins the
            // rectangle to the room instead of leaving a gap.
            float rowTop = currentWorldBounds.min.y - row * GetDlcFreeRowPitch(plotHeight) + overlap;
            float rowBottom = rowTop - plotHeight;
            float segmentCentreX = currentWorldBounds.center.x + horizontalOffset;
            float left = segmentCentreX - plotWidth * 0.5f;
            float right = segmentCentreX + plotWidth * 0.5f;

            // Clockwise from the bottom-left.
            Vector3[] worldPath =
            {
                new Vector3(left, rowBottom, 0f),
                new Vector3(left, rowTop, 0f),
                new Vector3(right, rowTop, 0f),
                new Vector3(right, rowBottom, 0f),
            };

            path = new Vector2[worldPath.Length];
            for (int i = 0; i < worldPath.Length; i++)
            {
                path[i] = target.InverseTransformPoint(worldPath[i]);
            }

            worldBounds = new Bounds(worldPath[0], Vector3.zero);
            for (int i = 1; i < worldPath.Length; i++)
            {
                worldBounds.Encapsulate(worldPath[i]);
            }

            return true;
        }

        /// <summary>
        /// Uses the measured row spacing when it lies between 4 and 48. Otherwise it falls back to
        /// the plot height minus the join overlap, never below 4. Example: a row offset of −60 is
        /// rejected, and with height 14 and overlap 0.75 the pitch is 13.25.
        /// </summary>
        private static float GetDlcFreeRowPitch(float fallbackHeight)
        {
            float vanillaOffset = -GetVanillaRowOffset();
            if (vanillaOffset >= 4f && vanillaOffset <= 48f)
            {
                return vanillaOffset;
            }

            return Mathf.Max(4f, fallbackHeight - Mathf.Max(SegmentJoinOverlap, 0.75f));
        }

        /// <summary>
        /// Measures how far a slot's segment collider sits horizontally from slot 0's. Index 0 is
        /// always offset 0. Otherwise at least three slots are required, and the offset is accepted
        /// only if its size is between 0.5 and max(64, 4 × the slot's width). Example: a slot 20
        /// wide allows up to 80.
        /// </summary>
        private static bool TryGetDlcFreeSegmentHorizontalOffset(int segmentIndex, out float offset)
        {
            offset = 0f;
            if (segmentIndex == 0)
            {
                return true;
            }

            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length < 3 || slots[0] == null || slots[segmentIndex] == null || slots[0].SegmentCollider == null || slots[segmentIndex].SegmentCollider == null)
            {
                return false;
            }

            Bounds first = GetColliderWorldBounds(slots[0].SegmentCollider);
            Bounds target = GetColliderWorldBounds(slots[segmentIndex].SegmentCollider);
            offset = target.center.x - first.center.x;
            float maximumOffset = Mathf.Max(64f, target.size.x * 4f);
            return Mathf.Abs(offset) >= 0.5f && Mathf.Abs(offset) <= maximumOffset;
        }

        /// <summary>
        /// Translates every path of the slot's full collider as one block. The top edge of the full
        /// template is moved to one overlap below… rather, one overlap above the room's lowest
        /// point, lowered by the row pitch for later rows. Its horizontal anchor is slot 0's
        /// segment centre, moved onto the room centre, so a slot lying 22 units right of slot 0
        /// lands 22 units right of the room centre. Templates smaller than 4 or larger than 96 × 48
        /// are refused.
        /// </summary>
        private static bool TryGetTranslatedDlcFreeFullTemplatePaths(int step, Transform target, out List<Vector2[]> paths, out Bounds worldBounds)
        {
            paths = new List<Vector2[]>();
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (step <= 0 || target == null)
            {
                return false;
            }

            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length < 3)
            {
                return false;
            }

            int segmentIndex = GetSegmentIndexForStep(step, slots.Length);
            if (segmentIndex < 0 || segmentIndex >= slots.Length || slots[segmentIndex] == null || slots[segmentIndex].FullCollider == null || slots[segmentIndex].FullCollider.pathCount == 0)
            {
                return false;
            }

            PolygonCollider2D fullTemplate = slots[segmentIndex].FullCollider;
            Vector2[] fullPath = fullTemplate.GetPath(0);
            if (fullPath == null || fullPath.Length < 3)
            {
                return false;
            }

            Bounds fullBounds = GetColliderWorldBounds(fullTemplate);
            if (fullBounds.size.x < 4f || fullBounds.size.y < 4f || fullBounds.size.x > 96f || fullBounds.size.y > 48f)
            {
                return false;
            }

            PolygonCollider2D currentRoomCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0 ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
            if (currentRoomCollider == null || !TryGetCachedColliderWorldBounds(currentRoomCollider.transform, out Bounds currentWorldBounds))
            {
                return false;
            }

            if (slots[0] == null || slots[0].SegmentCollider == null)
            {
                return false;
            }

            Bounds firstSegmentBounds = GetColliderWorldBounds(slots[0].SegmentCollider);
            float overlap = Mathf.Max(SegmentJoinOverlap, 0.75f);
            int row = (step - 1) / 3;
            float fullTop = currentWorldBounds.min.y - row * GetDlcFreeRowPitch(fullBounds.size.y) + overlap;
            Vector3 sourceTopCentre = new Vector3(firstSegmentBounds.center.x, fullBounds.max.y, 0f);
            Vector3 targetTopCentre = new Vector3(currentWorldBounds.center.x, fullTop, 0f);
            Vector3 worldDelta = targetTopCentre - sourceTopCentre;

            bool initialized = false;
            for (int path = 0; path < fullTemplate.pathCount; path++)
            {
                Vector2[] localFullPath = fullTemplate.GetPath(path);
                if (localFullPath == null || localFullPath.Length < 3)
                {
                    continue;
                }

                Vector2[] translatedPath = new Vector2[localFullPath.Length];
                for (int point = 0; point < localFullPath.Length; point++)
                {
                    Vector3 world = fullTemplate.transform.TransformPoint(localFullPath[point]) + worldDelta;
                    translatedPath[point] = target.InverseTransformPoint(world);
                    if (!initialized)
                    {
                        worldBounds = new Bounds(world, Vector3.zero);
                        initialized = true;
                    }
                    else
                    {
                        worldBounds.Encapsulate(world);
                    }
                }
                paths.Add(translatedPath);
            }

            return initialized && paths.Count > 0;
        }

        /// <summary>
        /// Moves the slot's segment template so its top sits one overlap above the room's lowest
        /// point, lowered by the row pitch for each further row. It is shifted sideways by the
        /// measured slot offset, or, if that cannot be measured, by the template width minus the
        /// overlap: left for slot 1 and right otherwise, with column 0 always centred. Example:
        /// room min y 0, row 0, overlap 0.75 and height 12 give a top of 0.75 and a centre y of
        /// −5.25.
        /// </summary>
        private static bool TryGetDlcFreeVanillaTemplatePath(int step, Transform target, out Vector2[] path, out Bounds worldBounds)
        {
            path = null;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (step <= 0 || target == null)
            {
                return false;
            }

            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length < 3)
            {
                return false;
            }

            int segmentIndex = GetSegmentIndexForStep(step, slots.Length);
            if (segmentIndex < 0 || segmentIndex >= slots.Length || slots[segmentIndex] == null || slots[segmentIndex].SegmentCollider == null || slots[segmentIndex].SegmentCollider.pathCount == 0)
            {
                return false;
            }

            PolygonCollider2D template = slots[segmentIndex].SegmentCollider;
            Vector2[] templatePath = template.GetPath(0);
            if (templatePath == null || templatePath.Length < 3)
            {
                return false;
            }

            Bounds templateBounds = GetColliderWorldBounds(template);
            // Reject templates outside the expected segment size range.
            if (templateBounds.size.x < 4f || templateBounds.size.y < 4f || templateBounds.size.x > 48f || templateBounds.size.y > 32f)
            {
                return false;
            }

            PolygonCollider2D currentRoomCollider = BiomeBaseManager.Instance != null && BiomeBaseManager.Instance.Room != null && BiomeBaseManager.Instance.Room.Pieces != null && BiomeBaseManager.Instance.Room.Pieces.Count > 0 ? BiomeBaseManager.Instance.Room.Pieces[0].Collider : null;
            if (currentRoomCollider == null || !TryGetCachedColliderWorldBounds(currentRoomCollider.transform, out Bounds currentWorldBounds))
            {
                return false;
            }

            float overlap = Mathf.Max(SegmentJoinOverlap, 0.75f);
            int column = (step - 1) % 3;
            int row = (step - 1) / 3;
            float attachedTerritoryOffset = templateBounds.size.x - overlap;
            if (!TryGetDlcFreeSegmentHorizontalOffset(segmentIndex, out float segmentOffset))
            {
                segmentOffset = column == 0 ? 0f : segmentIndex == 1 ? -attachedTerritoryOffset : attachedTerritoryOffset;
            }
            float targetTop = currentWorldBounds.min.y - row * GetDlcFreeRowPitch(templateBounds.size.y) + overlap;
            // The target keeps the template's own z, so the translation has no depth component.
            Vector3 targetCenter = new Vector3(currentWorldBounds.center.x + segmentOffset, targetTop - templateBounds.size.y * 0.5f, templateBounds.center.z);
            Vector3 worldDelta = targetCenter - templateBounds.center;
            path = new Vector2[templatePath.Length];
            bool initialized = false;
            for (int point = 0; point < templatePath.Length; point++)
            {
                Vector3 world = template.transform.TransformPoint(templatePath[point]) + worldDelta;
                path[point] = target.InverseTransformPoint(world);
                if (!initialized)
                {
                    worldBounds = new Bounds(world, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    worldBounds.Encapsulate(world);
                }
            }

            return initialized;
        }

        /// <summary>
        /// Treats the manager's cached collider points as local to the given transform and returns
        /// the world bounds that contain all of them. It returns false when there are no points.
        /// </summary>
        private static bool TryGetCachedColliderWorldBounds(Transform target, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (target == null || BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.CachedColliderPoints == null || BiomeBaseManager.Instance.CachedColliderPoints.Length == 0)
            {
                return false;
            }

            Vector3 first = target.TransformPoint(BiomeBaseManager.Instance.CachedColliderPoints[0]);
            bounds = new Bounds(first, Vector3.zero);
            for (int i = 1; i < BiomeBaseManager.Instance.CachedColliderPoints.Length; i++)
            {
                bounds.Encapsulate(target.TransformPoint(BiomeBaseManager.Instance.CachedColliderPoints[i]));
            }

            return true;
        }

        /// <summary>
        /// Returns the vertical distance between rows, normally negative. It measures from the top
        /// of slot 0's segment collider to the bottom of the last slot's full collider, adding back
        /// the join overlap. Example: a top of 10, a bottom of −15 and an overlap of 1 give −24. A
        /// measurement of −4 or higher is replaced by −max(4, segment height − overlap).
        /// </summary>
        private static float GetVanillaRowOffset()
        {
            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length == 0 || slots[0].SegmentCollider == null || slots[slots.Length - 1].FullCollider == null)
            {
                return -23f;
            }

            Bounds firstSegmentBounds = GetColliderWorldBounds(slots[0].SegmentCollider);
            Bounds finalFullBounds = GetColliderWorldBounds(slots[slots.Length - 1].FullCollider);
            float measuredOffset = finalFullBounds.min.y - firstSegmentBounds.max.y + SegmentJoinOverlap;
            if (measuredOffset >= -4f)
            {
                return -Mathf.Max(4f, firstSegmentBounds.size.y - SegmentJoinOverlap);
            }

            return measuredOffset;
        }

        /// <summary>
        /// Returns the world-space bounds of all points in every path. A collider with no points
        /// gives zero-size bounds at its transform position.
        /// </summary>
        private static Bounds GetColliderWorldBounds(PolygonCollider2D collider)
        {
            Bounds bounds = new Bounds(collider.transform.position, Vector3.zero);
            bool initialized = false;
            for (int path = 0; path < collider.pathCount; path++)
            {
                Vector2[] points = collider.GetPath(path);
                for (int point = 0; point < points.Length; point++)
                {
                    Vector3 world = collider.transform.TransformPoint(points[point]);
                    if (!initialized)
                    {
                        bounds = new Bounds(world, Vector3.zero);
                        initialized = true;
                    }
                    else
                    {
                        bounds.Encapsulate(world);
                    }
                }
            }

            return bounds;
        }

        /// <summary>
        /// Unions all subjects with non-zero filling and keeps only the piece with the largest
        /// absolute area, so disconnected parts are dropped. The largest piece is passed through
        /// `CloseOutlineNotches` and then turned to match the base path's orientation.
        /// </summary>
        private static bool TryUnionPaths(List<List<IntPoint>> subjects, out List<IntPoint> largest)
        {
            largest = null;
            if (subjects == null || subjects.Count == 0 || subjects[0].Count < 3)
            {
                return false;
            }

            // Every subject is turned to the base path's orientation. Under non-zero filling, an
            // overlap of opposite windings sums to zero and would be cut out as a hole.
            bool targetOrientation = Clipper.Orientation(subjects[0]);
            for (int i = 1; i < subjects.Count; i++)
            {
                if (Clipper.Orientation(subjects[i]) != targetOrientation)
                {
                    subjects[i].Reverse();
                }
            }

            Clipper clipper = new Clipper();
            // Strictly simple output avoids touching vertices, and collinear points along joined
            // edges are kept in the outline.
            clipper.StrictlySimple = true;
            clipper.PreserveCollinear = true;
            clipper.AddPaths(subjects, PolyType.ptSubject, true);
            List<List<IntPoint>> union = new List<List<IntPoint>>();
            if (!clipper.Execute(ClipType.ctUnion, union, PolyFillType.pftNonZero, PolyFillType.pftNonZero) || union.Count == 0)
            {
                return false;
            }

            largest = union[0];
            // The sign of the area depends on winding, so the comparison uses absolute values.
            double largestArea = Math.Abs(GetClipperArea(largest));
            for (int i = 1; i < union.Count; i++)
            {
                double area = Math.Abs(GetClipperArea(union[i]));
                if (area > largestArea)
                {
                    largest = union[i];
                    largestArea = area;
                }
            }

            largest = CloseOutlineNotches(largest);
            if (largest == null || largest.Count < 3)
            {
                return false;
            }

            if (Clipper.Orientation(largest) != targetOrientation)
            {
                largest.Reverse();
            }

            return true;
        }

        /// <summary>
        /// Returns the centre of the last added segment, keeping the fallback's depth so the
        /// camera's z plane does not change. The fallback is returned when no expansion collider is
        /// recorded, or when the squared size of the recorded bounds does not exceed
        /// `SuppressedConnectorBorderHeight`.
        /// </summary>
        internal static Vector3 GetExpansionCameraPosition(Vector3 fallback)
        {
            if (_lastExpansionCollider == null || _lastAddedSegmentWorldBounds.size.sqrMagnitude <= SuppressedConnectorBorderHeight)
            {
                return fallback;
            }

            Vector3 target = _lastAddedSegmentWorldBounds.center;
            target.z = fallback.z;
            return target;
        }
    }
}
