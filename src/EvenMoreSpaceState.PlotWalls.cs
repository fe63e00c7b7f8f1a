/*
 * Copies decorative sprites from the source land slots onto each extra plot of the expanded room,
 * and copies connector trim sprites onto every third extra plot. RebuildPlotWalls maps each extra
 * step to a source slot and offsets that slot's wall sprites and nearby backdrop clutter onto the
 * step's plot. Backdrop copies are filtered by connector corridors, walkable ground and the plot
 * span, and a lopsided backdrop can be reflected across the span's centre. RebuildConnectorBridges
 * does the same for one land's trim sprites. Clones live under static root objects parented to the
 * room collider, which are found by name or created, and emptied before each rebuild.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        private static void RebuildPlotWalls(PolygonCollider2D target)
        {
            // Number of extra plots to fill; zero or less turns the whole rebuild into a clear.
            int extraSteps = GetEffectiveExtraSteps();
            DLCLandController.LandSlot[] slots = GetLandSlots();
            bool generateWalls = EvenMoreSpaceConfig.GenerateVanillaPlotWalls.Value;
            bool generateBackdrop = EvenMoreSpaceConfig.GenerateVanillaPlotBackdrop.Value;
            // Every early-out still clears earlier clones, so turning both toggles off, dropping
            // to zero steps or leaving the vanilla geometry leaves no stale sprites behind.
            if ((!generateWalls && !generateBackdrop) || extraSteps <= 0 ||
                target == null || !UsesVanillaDlcGeometry() ||
                slots == null || slots.Length == 0)
            {
                ClearPlotWalls();
                return;
            }

            // Clearing before building keeps repeated rebuilds from stacking duplicate copies
            // under the same root.
            ClearPlotWalls();

            if (_plotWallRoot == null)
            {
                // Re-binds the static field to a root left in the scene. Unity objects that were
                // destroyed compare equal to null, and GameObject.Find only returns active
                // objects.
                _plotWallRoot = GameObject.Find(PlotWallRootName);
            }
            if (_plotWallRoot == null)
            {
                _plotWallRoot = new GameObject(PlotWallRootName);
            }
            // Passing false keeps the root's local transform, so the root and every clone follow
            // the room collider's transform.
            _plotWallRoot.transform.SetParent(target.transform, false);

            // Two corridor sets are built. The narrower clear size is tested against wall
            // positions, and the wider approach size is tested against whole backdrop bounds.
            List<Bounds> corridors = GetConnectorCorridors(target.transform, ConnectorClearWidth, ConnectorClearHeight);
            List<Bounds> corridorMargins = GetConnectorCorridors(target.transform, ConnectorApproachWidth, ConnectorApproachHeight);

            // Work out, once, whether the vanilla backdrop leans to one side of the plots, so an empty half can
            // be mirrored onto from the other.
            Bounds plotSpan;
            bool havePlotSpan = TryGetPlotSpan(slots, out plotSpan);
            float backdropAxisX = 0f;
            float backdropSourceSign = 0f;
            // The out values stay at 0 unless every condition holds, and they are only read when
            // mirrorBackdrop is true.
            bool mirrorBackdrop = havePlotSpan && generateBackdrop && EvenMoreSpaceConfig.MirrorPlotBackdrop.Value &&
                TryGetBackdropMirror(slots, plotSpan, out backdropAxisX, out backdropSourceSign);

            // Holds source paths relative to the land root, only for the log. The same piece
            // copied on many steps counts once.
            HashSet<string> usedNames = new HashSet<string>();
            int wallClones = 0;
            int backdropClones = 0;
            int backdropMirrors = 0;
            // Steps are 1-based, and each one is mapped to a source slot index.
            for (int step = 1; step <= extraSteps; step++)
            {
                int segmentIndex = GetSegmentIndexForStep(step, slots.Length);
                // An index outside the slot array skips the step instead of throwing.
                if (segmentIndex < 0 || segmentIndex >= slots.Length)
                {
                    continue;
                }

                DLCLandController.LandSlot slot = slots[segmentIndex];
                if (slot == null || slot.Land == null || slot.SegmentCollider == null)
                {
                    continue;
                }

                Vector2[] translatedPath;
                Bounds sourceSegment;
                // Yields the world bounds of the translated plot for this step; a step with no
                // translated plot gets no copies.
                if (!TryGetTranslatedSegmentPath(step, target.transform, out translatedPath, out sourceSegment))
                {
                    continue;
                }

                Bounds sourceLandBounds = GetSegmentWorldBounds(slot.SegmentCollider);

                // Each sprite is moved by the distance between the source land's centre and the
                // target plot's centre. For example, a source centre at (10,0) and a target at
                // (40,0) give (30,0), so a wall at (8,2) is placed at (38,2).
                Vector3 landToPlotOffset = sourceSegment.center - sourceLandBounds.center;
                // Inactive children are included here, but IsUsablePlotSourceSprite later rejects
                // those that are not active in the hierarchy.
                SpriteRenderer[] sourceRenderers = slot.Land.GetComponentsInChildren<SpriteRenderer>(true);
                for (int rendererIndex = 0; rendererIndex < sourceRenderers.Length; rendererIndex++)
                {
                    SpriteRenderer source = sourceRenderers[rendererIndex];
                    bool isWall = IsPlotWallSprite(source, slot.Land.transform);
                    bool isWallClone = generateWalls && isWall;
                    // Only non-wall sprites are tested as backdrop, and only while walls plus
                    // backdrop are under MaxPlotWallClones. Wall copies are not held back by this
                    // cap.
                    bool isBackdropClone = !isWall && generateBackdrop &&
                        wallClones + backdropClones < MaxPlotWallClones &&
                        IsPlotBackdropSprite(source, slot.Land.transform, sourceLandBounds);
                    if (!isWallClone && !isBackdropClone)
                    {
                        continue;
                    }

                    // Walls are tested by their transform position; backdrop is tested by its
                    // shifted renderer bounds in the checks that follow.
                    Vector3 placedPosition = source.transform.position + landToPlotOffset;
                    // Walls that would land inside a connector corridor are skipped.
                    if (!isBackdropClone && IsInsideAnyCorridor(placedPosition, corridors))
                    {
                        continue;
                    }

                    // A backdrop object whose footprint reaches into a corridor margin would show up in the walkway
                    // even though its centre is outside it.
                    if (isBackdropClone && OverlapsAnyCorridor(source.bounds, landToPlotOffset, corridorMargins))
                    {
                        continue;
                    }

                    // Backdrop scenery is kept off walkable ground.
                    if (isBackdropClone && LandsOnWalkableGround(target, source.bounds, landToPlotOffset))
                    {
                        continue;
                    }

                    // Inside the horizontal span of the source plots, only small plant-like
                    // backdrop may be placed. The test uses the shifted bounds centre.
                    if (isBackdropClone && havePlotSpan && !IsBackdropAllowedHere(source, source.bounds.center.x + landToPlotOffset.x, plotSpan))
                    {
                        continue;
                    }

                    // Larger backdrop pieces must not cover walkable ground at their placed position.
                    if (isBackdropClone && CoversWalkableGround(target, new Bounds(source.bounds.center + landToPlotOffset, source.bounds.size)))
                    {
                        continue;
                    }

                    // Step and renderer index keep each clone's name distinct within one rebuild.
                    // The prefix comes from isWall, which is false on this path for every backdrop
                    // clone.
                    string cloneName = (isWall ? "EvenMoreSpace plot wall " : "EvenMoreSpace plot backdrop ") + step + " " + rendererIndex;
                    CreateSpriteVisual(source, source.transform.position + landToPlotOffset,
                        _plotWallRoot.transform,
                        cloneName);
                    // Records the piece's path below the land root, not the clone's name.
                    usedNames.Add(GetTransformPath(source.transform, slot.Land.transform));
                    if (isWallClone)
                    {
                        wallClones++;
                    }
                    else
                    {
                        // Withhold a mirrored sprite where it would clip a corridor, sit on walkable ground or cover it.
                        backdropClones++;
                        // A mirror also needs room under the cap, and it counts as backdrop, so it
                        // uses up the cap too.
                        if (mirrorBackdrop && wallClones + backdropClones < MaxPlotWallClones)
                        {
                            Vector3 mirroredPosition;
                            Bounds mirroredBounds;
                            // The mirrored bounds are already in placed world space, so the
                            // corridor and ground tests get a zero offset.
                            if (TryMirrorPlotBackdrop(source, source.transform.position + landToPlotOffset,
                                    backdropAxisX, backdropSourceSign,
                                    out mirroredPosition, out mirroredBounds) &&
                                !OverlapsAnyCorridor(mirroredBounds, Vector3.zero, corridorMargins) &&
                                !LandsOnWalkableGround(target, mirroredBounds, Vector3.zero) &&
                                !CoversWalkableGround(target, mirroredBounds) &&
                                IsBackdropAllowedHere(source, mirroredBounds.center.x, plotSpan))
                            {
                                SpriteRenderer mirroredSprite = CreateSpriteVisual(source, mirroredPosition,
                                    _plotWallRoot.transform,
                                    "EvenMoreSpace plot backdrop mirror " + step + " " + rendererIndex);
                                // CreateSpriteVisual copied the source's flipX, so toggling it
                                // here makes the copy read as a reflection whatever the source's
                                // own flip was.
                                mirroredSprite.flipX = !mirroredSprite.flipX;
                                backdropClones++;
                                backdropMirrors++;
                            }
                        }
                    }
                }
            }

            EvenMoreSpacePlugin.Log.LogInfo("Rebuilt " + wallClones + " vanilla plot wall sprite(s) and " + backdropClones + " backdrop sprite(s), " +
                backdropMirrors + " of them reflected, across " + extraSteps + " extra plot(s) from " + usedNames.Count +
                " distinct source path(s).");
            // Walls are not capped, so the total can pass the ceiling. In that case the warning
            // fires as well.
            if (wallClones + backdropClones >= MaxPlotWallClones)
            {
                EvenMoreSpacePlugin.Log.LogWarning("The plot art ceiling of " + MaxPlotWallClones +
                    " sprite(s) was reached, so the furthest plots are missing some backdrop.");
            }

            // The source list is sorted so the log is stable between runs, and it is cut to the
            // first 24 names to keep the line short.
            if (usedNames.Count > 0)
            {
                List<string> names = new List<string>(usedNames);
                names.Sort();
                if (names.Count > 24)
                {
                    names.RemoveRange(24, names.Count - 24);
                }
                EvenMoreSpacePlugin.Log.LogInfo("Plot wall sources: " + string.Join(", ", names.ToArray()));
            }
        }

        // A sprite counts as a plot wall when its path names a wall, edge, fence or similar structural piece.
        private static bool IsPlotWallSprite(SpriteRenderer renderer, Transform root)
        {
            // Wall candidates may be up to 20 units on either side; backdrop candidates allow 24.
            if (!IsUsablePlotSourceSprite(renderer, 20f))
            {
                return false;
            }
            string path = GetTransformPath(renderer.transform, root).ToLowerInvariant();
            // Exclusions are checked before keywords, so a path such as "wall light" is rejected
            // because it contains "light".
            if (IsExcludedPlotSourcePath(path))
            {
                return false;
            }
            if (path.Contains("hoop") || IsProtectedSceneryName(renderer.gameObject.name.ToLowerInvariant()))
            {
                return false;
            }
            // Matches substrings of the lowercased path below the land root. "top" only matches as
            // a whole name, a last segment or a numbered "top (" variant. For example "cliffs/top
            // (3)" matches and "rocks/stone" does not.
            return path.Contains("wall") ||
                path.Contains("top (") || path.EndsWith("/top") || path == "top" ||
                path.Contains("bridge") || path.Contains("cliff") || path.Contains("edge") ||
                path.Contains("border") || path.Contains("fence") || path.Contains("rail") ||
                path.Contains("post") || path.Contains("plank") || path.Contains("pillar") ||
                path.Contains("rope");
        }

        // A plot backdrop item is free-standing clutter whose foot lies outside the source plot but within a
        // margin around it.
        private static bool IsPlotBackdropSprite(SpriteRenderer renderer, Transform root, Bounds sourceSegment)
        {
            if (!IsUsablePlotSourceSprite(renderer, 24f))
            {
                return false;
            }

            Bounds bounds = renderer.bounds;
            // The foot is the bottom centre of the sprite's bounds, lifted by SceneryBaseLift, so
            // the test uses where the item stands rather than how tall it is.
            Vector2 footCentre = new Vector2(bounds.center.x, bounds.min.y + SceneryBaseLift);
            // Items standing inside the source plot are plot content, not surrounding backdrop.
            if (ContainsPlotPoint(sourceSegment, footCentre))
            {
                return false;
            }
            // The margin grows the segment by PlotBackdropReach on every side: a 10 by 8 segment
            // becomes (10 + 2R) by (8 + 2R). Its depth is kept at least 1.
            Bounds sourceMargin = new Bounds(sourceSegment.center,
                new Vector3(sourceSegment.size.x + 2f * PlotBackdropReach, sourceSegment.size.y + 2f * PlotBackdropReach, Mathf.Max(1f, sourceSegment.size.z)));
            if (!ContainsPlotPoint(sourceMargin, footCentre))
            {
                return false;
            }

            string path = GetTransformPath(renderer.transform, root).ToLowerInvariant();
            if (IsExcludedPlotSourcePath(path))
            {
                return false;
            }
            string name = renderer.gameObject.name.ToLowerInvariant();
            if (IsProtectedSceneryName(name))
            {
                return false;
            }
            // Past the position and path filters, the object's own name decides whether it counts
            // as clutter.
            return IsClutterName(name);
        }

        private static Bounds GetSegmentWorldBounds(PolygonCollider2D segment)
        {
            // The collider's own bounds are only the fallback when there is no usable first path.
            Bounds bounds = segment.bounds;
            if (segment.pathCount == 0)
            {
                return bounds;
            }
            Vector2[] path = segment.GetPath(0);
            if (path == null || path.Length == 0)
            {
                return bounds;
            }
            // Builds world bounds from the points of path 0 alone, starting as a zero-size box at
            // the first point and growing it to each later point after moving it into world space.
            bounds = new Bounds(segment.transform.TransformPoint(path[0]), Vector3.zero);
            for (int i = 1; i < path.Length; i++)
            {
                bounds.Encapsulate(segment.transform.TransformPoint(path[i]));
            }
            return bounds;
        }

        private static bool CoversWalkableGround(PolygonCollider2D roomCollider, Bounds placed)
        {
            // Pieces no larger than 6 units on both axes are never treated as covering ground;
            // only larger ones are probed.
            if (placed.size.x <= 6f && placed.size.y <= 6f)
            {
                return false;
            }
            // Probes four points: the centre, and a row 20% of the height below the top edge at
            // the centre and 25% in from each side. For bounds spanning 0..10 on both axes, these
            // are (5,5), (5,8), (2.5,8) and (7.5,8).
            float footY = placed.max.y - placed.size.y * 0.2f;
            float inset = placed.size.x * 0.25f;
            return IsWalkableWorldPoint(roomCollider, placed.center) ||
                IsWalkableWorldPoint(roomCollider, new Vector3(placed.center.x, footY, 0f)) ||
                IsWalkableWorldPoint(roomCollider, new Vector3(placed.min.x + inset, footY, 0f)) ||
                IsWalkableWorldPoint(roomCollider, new Vector3(placed.max.x - inset, footY, 0f));
        }

        private static bool IsWalkableWorldPoint(PolygonCollider2D roomCollider, Vector3 world)
        {
            if (roomCollider == null || roomCollider.pathCount <= 0)
            {
                return false;
            }
            // Collider paths are stored in the collider's local space, so the world point is moved
            // into that space first, with z flattened to 0.
            Vector2 point = roomCollider.transform.InverseTransformPoint(new Vector3(world.x, world.y, 0f));
            // A point counts as walkable if it falls inside any one path.
            for (int path = 0; path < roomCollider.pathCount; path++)
            {
                if (IsPointInPolygon(point, roomCollider.GetPath(path)))
                {
                    return true;
                }
            }
            return false;
        }

        // World-space bounds of every source plot.
        private static bool TryGetPlotSpan(DLCLandController.LandSlot[] slots, out Bounds plotSpan)
        {
            // The result starts from the first valid slot's bounds rather than a zero box, so the
            // world origin is not pulled into the span. The method returns false when no slot has
            // a collider.
            plotSpan = new Bounds(Vector3.zero, Vector3.zero);
            bool found = false;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null || slots[i].SegmentCollider == null)
                {
                    continue;
                }
                Bounds bounds = GetSegmentWorldBounds(slots[i].SegmentCollider);
                if (!found)
                {
                    plotSpan = bounds;
                    found = true;
                }
                else
                {
                    plotSpan.Encapsulate(bounds);
                }
            }
            return found;
        }

        // Outside the plot span anything is allowed; inside it only small plant-like sprites are.
        private static bool IsBackdropAllowedHere(SpriteRenderer source, float centreX, Bounds plotSpan)
        {
            // Only x is compared, so anything left or right of the span is allowed at any height.
            if (centreX < plotSpan.min.x || centreX > plotSpan.max.x)
            {
                return true;
            }
            Bounds bounds = source.bounds;
            // Uses the source renderer's size, which the offset does not change, against
            // InteriorBackdropMaxSize.
            if (bounds.size.x > InteriorBackdropMaxSize || bounds.size.y > InteriorBackdropMaxSize)
            {
                return false;
            }
            string name = source.gameObject.name.ToLowerInvariant();
            return name.Contains("tree") || name.Contains("grass") || name.Contains("bush") ||
                name.Contains("plant") || name.Contains("shrub") || name.Contains("weed") ||
                name.Contains("foliage") || name.Contains("fern") || name.Contains("flower");
        }

        // Counts backdrop sprites on each side of the plot span's centre; when one side clearly dominates, that
        // side becomes the mirror source.
        private static bool TryGetBackdropMirror(DLCLandController.LandSlot[] slots, Bounds plotSpan,
            out float axisX, out float sourceSign)
        {
            // The axis is the span's centre x. Sprites are counted at their source positions in
            // the lands, before any step offset.
            axisX = plotSpan.center.x;
            sourceSign = 0f;
            int left = 0;
            int right = 0;
            for (int slotIndex = 0; slotIndex < slots.Length; slotIndex++)
            {
                DLCLandController.LandSlot slot = slots[slotIndex];
                if (slot == null || slot.Land == null || slot.SegmentCollider == null)
                {
                    continue;
                }
                Bounds sourceSegment = GetSegmentWorldBounds(slot.SegmentCollider);
                SpriteRenderer[] renderers = slot.Land.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    // Uses the same wall and backdrop tests as the rebuild loop, so only sprites
                    // that could become backdrop clones are counted.
                    if (IsPlotWallSprite(renderers[i], slot.Land.transform) ||
                        !IsPlotBackdropSprite(renderers[i], slot.Land.transform, sourceSegment))
                    {
                        continue;
                    }
                    if (renderers[i].bounds.center.x < axisX)
                    {
                        left++;
                    }
                    else
                    {
                        right++;
                    }
                }
            }
            // One side must hold at least twice the other plus BackdropMirrorMargin. For example,
            // with a margin of 2, left 3 and right 10 give 10 >= 8, so the right side becomes the
            // source with sign +1. Left 5 and right 10 are too even, so nothing is mirrored.
            if (right >= left * 2 + BackdropMirrorMargin)
            {
                sourceSign = 1f;
            }
            else if (left >= right * 2 + BackdropMirrorMargin)
            {
                sourceSign = -1f;
            }
            else
            {
                return false;
            }
            EvenMoreSpacePlugin.Log.LogInfo("Backdrop scenery is one-sided (" + left + " left of centre, " + right +
                " right), so the fuller half will be reflected onto the other.");
            return true;
        }

        private static bool TryMirrorPlotBackdrop(SpriteRenderer source, Vector3 position, float axisX,
            float sourceSign, out Vector3 mirroredPosition, out Bounds mirroredBounds)
        {
            mirroredPosition = position;
            mirroredBounds = source.bounds;
            // The gap between the pivot and the bounds centre. It is needed because the placed
            // position is a pivot, while side tests and the resulting bounds use the centre.
            Vector3 offset = source.bounds.center - source.transform.position;
            float sourceCenterX = position.x + offset.x;
            // Multiplying by the sign measures the distance on the source side. With axis 0, sign
            // +1 and half-width 2, a centre at 5 gives 5 > 2 and is mirrored, while a centre at 1
            // straddles the axis and is skipped.
            if ((sourceCenterX - axisX) * sourceSign <= source.bounds.extents.x)
            {
                // Only sprites wholly on the source side are mirrored.
                return false;
            }
            // Reflects the pivot across the axis: with axis 0, a pivot at 6 goes to -6; with axis
            // 10, it goes to 14. Height and depth are unchanged.
            mirroredPosition = new Vector3(2f * axisX - position.x, position.y, position.z);
            // The flipped sprite's centre sits on the other side of its pivot, so the
            // pivot-to-centre offset is subtracted in x. The size is copied as is.
            mirroredBounds = new Bounds(new Vector3(mirroredPosition.x - offset.x, position.y + offset.y, source.bounds.center.z),
                source.bounds.size);
            return true;
        }

        // A copy has to be an active, reasonably sized sprite that is not part of a structure or interaction.
        private static bool IsUsablePlotSourceSprite(SpriteRenderer renderer, float maximumSize)
        {
            if (renderer == null || renderer.sprite == null || !renderer.gameObject.activeInHierarchy)
            {
                return false;
            }
            // Anything under a Structure or Interaction component belongs to gameplay objects, and
            // copying it would leave a visual with no behaviour.
            if (renderer.GetComponentInParent<Structure>() != null || renderer.GetComponentInParent<Interaction>() != null)
            {
                return false;
            }
            Bounds bounds = renderer.bounds;
            // At least one side must reach 0.1 units, so a 0.05 by 0.05 sprite is rejected. Both
            // sides must fit within the given maximum.
            return bounds.size.x <= maximumSize && bounds.size.y <= maximumSize && (bounds.size.x >= 0.1f || bounds.size.y >= 0.1f);
        }

        private static bool IsExcludedPlotSourcePath(string path)
        {
            // Plain substring matches on the lowercased path, so any path containing one of these
            // words, such as "sign" inside "signpost", is excluded.
            string[] exclusions = { "floor", "ground", "spriteshape", "collider", "mole", "gofer", "purchase", "sign",
                "shrine", "portal", "door", "light", "particle", "fog", "mist", "shadow", "resource", "size guide" };
            for (int i = 0; i < exclusions.Length; i++)
            {
                if (path.Contains(exclusions[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool OverlapsAnyCorridor(Bounds sourceBounds, Vector3 offset, List<Bounds> corridors)
        {
            Vector2 min = new Vector2(sourceBounds.min.x + offset.x, sourceBounds.min.y + offset.y);
            Vector2 max = new Vector2(sourceBounds.max.x + offset.x, sourceBounds.max.y + offset.y);
            for (int i = 0; i < corridors.Count; i++)
            {
                Bounds corridor = corridors[i];
                // Axis-aligned overlap in x and y only. Boxes that merely touch at an edge count
                // as overlapping because the comparisons are strict.
                if (max.x < corridor.min.x || min.x > corridor.max.x || max.y < corridor.min.y || min.y > corridor.max.y)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        // A sprite lands on walkable ground when the point just above its base lies inside the room collider.
        private static bool LandsOnWalkableGround(PolygonCollider2D roomCollider, Bounds sourceBounds, Vector3 offset)
        {
            Vector2 footprintProbe = new Vector2(sourceBounds.center.x + offset.x, sourceBounds.min.y + offset.y + SceneryBaseLift);
            return IsWalkableWorldPoint(roomCollider, footprintProbe);
        }
        private static bool IsInsideAnyCorridor(Vector3 position, List<Bounds> corridors)
        {
            for (int i = 0; i < corridors.Count; i++)
            {
                Bounds corridor = corridors[i];
                // The probe takes the corridor's own z so that Bounds.Contains decides only on x
                // and y.
                if (corridor.Contains(new Vector3(position.x, position.y, corridor.center.z)))
                {
                    return true;
                }
            }
            return false;
        }

        private static void ClearPlotWalls()
        {
            if (_plotWallRoot == null)
            {
                _plotWallRoot = GameObject.Find(PlotWallRootName);
            }
            if (_plotWallRoot == null)
            {
                return;
            }
            // Iterates from the last child down while destroying. The root itself is kept, unlike
            // the connector and ground roots, which are destroyed whole. Object.Destroy takes
            // effect at the end of the frame.
            for (int childIndex = _plotWallRoot.transform.childCount - 1; childIndex >= 0; childIndex--)
            {
                UnityEngine.Object.Destroy(_plotWallRoot.transform.GetChild(childIndex).gameObject);
            }
        }

        private static void RebuildConnectorBridges(PolygonCollider2D target)
        {
            int extraSteps = GetEffectiveExtraSteps();
            // Any early exit removes the whole connector root, not just its children.
            if (!EvenMoreSpaceConfig.DuplicateConnectorBridge.Value ||
                extraSteps <= 0 ||
                target == null ||
                DLCLandController.Instance == null)
            {
                ClearConnectorBridges();
                return;
            }

            GameObject sourceLand = null;
            // The enabled-land array is searched before the disabled one. The first land with a
            // SpriteShapeRenderer anywhere below it becomes the source, and the outer loop stops
            // as soon as one is found.
            FieldInfo[] fields = new FieldInfo[] { DLCLandEnabledField, DLCLandDisabledField };
            for (int fieldIndex = 0; fieldIndex < fields.Length && sourceLand == null; fieldIndex++)
            {
                if (fields[fieldIndex] == null)
                {
                    continue;
                }

                // Reads the controller's array through reflection; a field that does not hold a
                // GameObject array yields null and is skipped.
                GameObject[] lands = fields[fieldIndex].GetValue(DLCLandController.Instance) as GameObject[];
                if (lands == null)
                {
                    continue;
                }

                for (int landIndex = 0; landIndex < lands.Length; landIndex++)
                {
                    if (lands[landIndex] != null &&
                        lands[landIndex].GetComponentInChildren<SpriteShapeRenderer>(true) != null)
                    {
                        sourceLand = lands[landIndex];
                        break;
                    }
                }
            }

            if (sourceLand == null)
            {
                EvenMoreSpacePlugin.Log.LogWarning("Woolhaven's SHOW DLC connector visuals were not found; extra bridge copies were skipped.");
                return;
            }

            SpriteShapeRenderer sourceRenderer = sourceLand.GetComponentInChildren<SpriteShapeRenderer>(true);
            if (sourceRenderer == null)
            {
                return;
            }
            // Only children are removed here, because the root is reused and reparented below.
            ClearConnectorBridgeChildren();
            Bounds sourceBounds = sourceRenderer.bounds;
            // The source anchor is the top centre of the sprite shape's bounds, matching the
            // top-centre target anchor below.
            Vector3 sourceAnchor = new Vector3(sourceBounds.center.x, sourceBounds.max.y, sourceBounds.center.z);
            SpriteRenderer[] sourceVisuals = sourceLand.GetComponentsInChildren<SpriteRenderer>(true);
            if (_connectorBridgeRoot == null)
            {
                _connectorBridgeRoot = GameObject.Find(ConnectorBridgeRootName);
            }
            if (_connectorBridgeRoot == null)
            {
                _connectorBridgeRoot = new GameObject(ConnectorBridgeRootName);
            }
            _connectorBridgeRoot.transform.SetParent(target.transform, false);

            int duplicates = 0;

            // One set of connector trim is laid down for every third extra plot.
            for (int step = 1; step <= extraSteps; step += 3)
            {
                Vector2[] translatedPath;
                Bounds plotBounds;
                if (!TryGetTranslatedSegmentPath(step, target.transform, out translatedPath, out plotBounds))
                {
                    continue;
                }
                // Each copy is anchored to the top edge of its translated plot.
                Vector3 targetBridgeAnchor = new Vector3(plotBounds.center.x, plotBounds.max.y, sourceBounds.center.z);
                // One offset moves every trim piece of this set, so the pieces keep their
                // positions relative to each other.
                Vector3 bridgeOffset = targetBridgeAnchor - sourceAnchor;
                for (int rendererIndex = 0; rendererIndex < sourceVisuals.Length; rendererIndex++)
                {
                    SpriteRenderer sourceVisual = sourceVisuals[rendererIndex];
                    if (sourceVisual == null || sourceVisual.sprite == null)
                    {
                        continue;
                    }
                    string sourcePath = GetTransformPath(sourceVisual.transform, sourceLand.transform).ToLowerInvariant();
                    if (!IsConnectorTrimPath(sourcePath))
                    {
                        continue;
                    }
                    // Only small trim pieces are copied.
                    Bounds visualBounds = sourceVisual.bounds;
                    if (visualBounds.size.x > 20f || visualBounds.size.y > 20f)
                    {
                        continue;
                    }
                    // (step - 1) / 3 + 1 numbers the sets 1, 2, 3 for steps 1, 4, 7.
                    SpriteRenderer clone = CreateSpriteVisual(sourceVisual,
                        sourceVisual.transform.position + bridgeOffset,
                        _connectorBridgeRoot.transform,
                        "EvenMoreSpace connector " + ((step - 1) / 3 + 1) + " " + rendererIndex);
                    // Each trim copy is drawn two sorting orders above its source piece.
                    clone.sortingOrder = sourceVisual.sortingOrder + 2;
                    duplicates++;
                }
            }
            EvenMoreSpacePlugin.Log.LogInfo("Added " + duplicates + " bare SpriteRenderer Woolhaven connector-trim sprite(s) for the " + (UsesVanillaDlcGeometry() ? "vanilla" : "DLC-free") + " expansion; no SpriteShape was cloned.");
        }

        private static bool IsConnectorTrimPath(string path)
        {
            // "wall (1)" and "wall (2)" match as the root-level name, as a first segment, or as
            // any middle segment. "top (2)" and "top (3)" match only as the whole path or its last
            // segment, so "wall (1)/brick" matches while "x/top (2)/y" does not.
            return path == "wall (1)" || path.StartsWith("wall (1)/") || path.Contains("/wall (1)/") ||
                path == "wall (2)" || path.StartsWith("wall (2)/") || path.Contains("/wall (2)/") ||
                path == "top (2)" || path.EndsWith("/top (2)") ||
                path == "top (3)" || path.EndsWith("/top (3)");
        }

        private static void ClearConnectorBridges()
        {
            if (_connectorBridgeRoot == null)
            {
                _connectorBridgeRoot = GameObject.Find(ConnectorBridgeRootName);
            }
            if (_connectorBridgeRoot != null)
            {
                // The field is cleared as well, so the next rebuild finds or creates a fresh root.
                UnityEngine.Object.Destroy(_connectorBridgeRoot);
                _connectorBridgeRoot = null;
            }
        }

        private static void ClearConnectorBridgeChildren()
        {
            if (_connectorBridgeRoot == null)
            {
                _connectorBridgeRoot = GameObject.Find(ConnectorBridgeRootName);
            }
            if (_connectorBridgeRoot != null)
            {
                ClearChildren(_connectorBridgeRoot.transform);
            }
        }

        private static bool IsPointInPolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            // Even-odd ray casting: j trails i so that each edge joins a vertex to the one before
            // it, starting with last-to-first. An empty array returns false.
            int j = polygon.Length - 1;
            for (int i = 0; i < polygon.Length; j = i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[j];
                // The edge must straddle the point's height, which also rules out a zero divisor,
                // and the crossing must lie to the right of the point. For the square (0,0)-(2,2)
                // and the point (1,1), only the x = 2 edge qualifies, so there is one flip and the
                // point is inside.
                if ((a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static SpriteRenderer CreateSpriteVisual(SpriteRenderer source, Vector3 worldPosition,
            Transform parent, string name)
        {
            GameObject visual = new GameObject(name);
            visual.layer = source.gameObject.layer;
            // The parent is attached first, then world position and rotation are set, so the
            // placement is independent of the parent's transform.
            visual.transform.SetParent(parent, false);
            visual.transform.position = worldPosition;
            visual.transform.rotation = source.transform.rotation;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            Vector3 sourceScale = source.transform.lossyScale;
            // Sets the local scale so the clone's world scale matches the source. For example, a
            // source at (2,2,1) under a parent at (0.5,0.5,1) gives (4,4,1). Near-zero parent axes
            // are not divided by.
            visual.transform.localScale = new Vector3(
                Mathf.Abs(parentScale.x) > 0.0001f ? sourceScale.x / parentScale.x : sourceScale.x,
                Mathf.Abs(parentScale.y) > 0.0001f ? sourceScale.y / parentScale.y : sourceScale.y,
                Mathf.Abs(parentScale.z) > 0.0001f ? sourceScale.z / parentScale.z : sourceScale.z);
            // Only the sprite, colour, flips, material and sorting settings are copied. The copy
            // is a bare SpriteRenderer with no colliders or scripts.
            SpriteRenderer copy = visual.AddComponent<SpriteRenderer>();
            copy.sprite = source.sprite;
            copy.color = source.color;
            copy.flipX = source.flipX;
            copy.flipY = source.flipY;
            copy.sharedMaterial = source.sharedMaterial;
            copy.sortingLayerID = source.sortingLayerID;
            copy.sortingOrder = source.sortingOrder;
            copy.enabled = true;
            return copy;
        }

        private static string GetTransformPath(Transform transform, Transform root)
        {
            // Builds "parent/child" names upward, stopping before root, so the root's own name
            // never appears. If root is not an ancestor, the path runs to the top of the
            // hierarchy. A null transform gives an empty path.
            string path = transform != null ? transform.name : string.Empty;
            Transform parent = transform != null ? transform.parent : null;
            while (parent != null && parent != root)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        private static void ClearBackgroundDecor()
        {
            if (_backgroundDecorRoot == null)
            {
                _backgroundDecorRoot = GameObject.Find(BackgroundDecorRootName);
            }
            if (_backgroundDecorRoot != null)
            {
                // The whole decor root goes and the field is cleared, so a later build has to find
                // or create it again.
                UnityEngine.Object.Destroy(_backgroundDecorRoot);
                _backgroundDecorRoot = null;
            }
        }

        private static void ClearGroundVisual()
        {
            if (_groundRoot == null)
            {
                _groundRoot = GameObject.Find(GroundRootName);
            }
            if (_groundRoot != null)
            {
                UnityEngine.Object.Destroy(_groundRoot);
                _groundRoot = null;
            }
            if (_freeGroundShapeRoot == null)
            {
                _freeGroundShapeRoot = GameObject.Find(FreeGroundShapeRootName);
            }
            if (_freeGroundShapeRoot != null)
            {
                UnityEngine.Object.Destroy(_freeGroundShapeRoot);
                _freeGroundShapeRoot = null;
            }
        }
    }
}
