/*
 * Clears scenery and generated resources that block the extra connector openings and plot
 * interiors, and fills the extra plot segments with cloned decorative sprites.
 * UpdateConnectorScenery builds two index-aligned lists of corridor boxes with
 * GetConnectorCorridors and removes base trees, rocks, rubble and logs inside the first list. It
 * then filters a scene-wide snapshot of renderers through the name, path and size checks below,
 * ranks the survivors for each corridor, and disables only the top few. Disabled renderers go into
 * HiddenConnectorRenderers so that later passes skip them. Renderers under the roots held in
 * _persistentMole, _connectorBridgeRoot, _backgroundDecorRoot, _freeGroundShapeRoot and
 * _plotWallRoot are never touched, and RebuildBackgroundDecor places its clones under
 * _backgroundDecorRoot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// The bridge scenery pass has three phases in order: resource structures are removed,
        /// renderers are hidden with their colliders suppressed, and connector pathfinding is
        /// refreshed last so it sees both changes.
        /// </summary>
        private static void UpdateConnectorScenery(PolygonCollider2D target)
        {
            // The whole pass is a no-op when the option is off, when there are no extra steps, or
            // when there is no target collider.
            if (!EvenMoreSpaceConfig.ClearConnectorScenery.Value || GetEffectiveExtraSteps() <= 0 || target == null)
            {
                return;
            }

            DLCLandController.LandSlot[] landSlots = GetLandSlots();
            bool vanillaGeometry = UsesVanillaDlcGeometry();
            // In vanilla geometry the last land slot's Land is the root that
            // IsSafeFirstPlotScenery requires, so the pass stops if that slot or its Land is
            // missing.
            if (vanillaGeometry && (landSlots == null || landSlots.Length == 0 || landSlots[landSlots.Length - 1].Land == null))
            {
                return;
            }

            // Both lists come from the same steps, so entry i of protectedCorridors is the
            // stricter box for entry i of corridors. Wall art must hit both boxes to count as an
            // obstruction.
            List<Bounds> corridors = GetConnectorCorridors(target.transform, ConnectorApproachWidth, ConnectorApproachHeight);
            List<Bounds> protectedCorridors = GetConnectorCorridors(target.transform, ConnectorClearWidth, ConnectorClearHeight);
            // With no corridors the pass returns here, so plot-interior clearing is skipped as
            // well.
            if (corridors.Count == 0)
            {
                return;
            }

            int removedBridgeObstructions = RemoveConnectorResourceStructures(corridors);
            if (removedBridgeObstructions > 0)
            {
                EvenMoreSpacePlugin.Log.LogInfo("Removed " + removedBridgeObstructions + " generated resource obstruction(s) from expanded bridge entrances.");
            }

            Bounds firstModdedPlotInterior;
            // The first segment's interior is shrunk by PlotSceneryEdgeReach overall and then
            // grown by the same reach on each side. For a 20-wide segment with a reach of 2 it
            // becomes 18 and then 22, a net gain of one reach.
            bool haveFirstModdedPlotInterior = TryGetFirstModdedPlotInterior(target.transform, out firstModdedPlotInterior);
            if (haveFirstModdedPlotInterior)
            {
                firstModdedPlotInterior = GrowPlotInterior(firstModdedPlotInterior, PlotSceneryEdgeReach);
            }

            List<Bounds> moddedPlotInteriors = GrowPlotInteriors(GetModdedPlotInteriors(target.transform), PlotSceneryEdgeReach);
            Transform vanillaGeometryRoot = vanillaGeometry ? landSlots[landSlots.Length - 1].Land.transform : null;
            // One snapshot is reused for every corridor. A renderer hidden for an earlier corridor
            // is dropped later by both the enabled check and the HiddenConnectorRenderers check.
            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            int hidden = 0;
            List<string> corridorRenderers = new List<string>();
            HashSet<string> hiddenNames = new HashSet<string>();

            for (int corridorIndex = 0; corridorIndex < corridors.Count; corridorIndex++)
            {
                Bounds corridor = corridors[corridorIndex];
                // If the protected list is shorter, the approach box itself is used as the
                // protected box.
                Bounds protectedCorridor = corridorIndex < protectedCorridors.Count ? protectedCorridors[corridorIndex] : corridor;
                List<Renderer> candidates = new List<Renderer>();
                for (int index = 0; index < renderers.Length; index++)
                {
                    Renderer renderer = renderers[index];
                    // Disabled and inactive renderers are skipped, and so are renderers in other
                    // scenes, such as persistent or additive scenes.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.gameObject.scene != target.gameObject.scene)
                    {
                        continue;
                    }

                    // The mod's own visuals, like the mole and the bridge, decor, ground and wall
                    // roots, must never be hidden by this pass.
                    if (_persistentMole != null && renderer.transform.IsChildOf(_persistentMole.transform))
                    {
                        continue;
                    }
                    if (_connectorBridgeRoot != null && renderer.transform.IsChildOf(_connectorBridgeRoot.transform))
                    {
                        continue;
                    }
                    if (_backgroundDecorRoot != null && renderer.transform.IsChildOf(_backgroundDecorRoot.transform))
                    {
                        continue;
                    }
                    if (_freeGroundShapeRoot != null && renderer.transform.IsChildOf(_freeGroundShapeRoot.transform))
                    {
                        continue;
                    }
                    if (_plotWallRoot != null && renderer.transform.IsChildOf(_plotWallRoot.transform))
                    {
                        continue;
                    }
                    // Renderers belonging to a Structure are left alone; base resources are
                    // handled by RemoveConnectorResourceStructures instead.
                    if (renderer.GetComponentInParent<Structure>() != null)
                    {
                        continue;
                    }

                    Bounds bounds = renderer.bounds;
                    string path = GetTransformPath(renderer.transform, null).ToLowerInvariant();
                    string ownName = renderer.gameObject.name.ToLowerInvariant();
                    // Light sources such as candles, torches and lamps are kept even when they sit
                    // in a corridor.
                    if (IsProtectedSceneryName(ownName))
                    {
                        continue;
                    }

                    bool clutterName = IsClutterName(ownName);
                    bool plotEdgeWallArt = IsPlotEdgeWallArt(path);
                    // Ordinary scenery only needs to touch the approach corridor. Wall or top art
                    // must also touch the protected corridor, which keeps the plot edge walls
                    // beside an opening.
                    bool overlapsExpandedBridge = bounds.Intersects(corridor) && (!plotEdgeWallArt || bounds.Intersects(protectedCorridor));
                    // The test point is the sprite's base centre lifted by SceneryBaseLift, so a
                    // tall sprite is judged by where it stands rather than by its canopy.
                    Vector2 rendererPoint = new Vector2(bounds.center.x, bounds.min.y + SceneryBaseLift);
                    bool plotInteriorClutter = false;

                    // Plot-interior clearing is considered only for renderers that are not already
                    // bridge obstructions and are not wall art, and only when the option is on.
                    // The first interior that holds the point and accepts the renderer ends the
                    // search.
                    if (!overlapsExpandedBridge && !plotEdgeWallArt && EvenMoreSpaceConfig.ClearPlotInteriorScenery.Value)
                    {
                        for (int plotIndex = 0; plotIndex < moddedPlotInteriors.Count; plotIndex++)
                        {
                            if (!ContainsPlotPoint(moddedPlotInteriors[plotIndex], rendererPoint))
                            {
                                continue;
                            }

                            plotInteriorClutter = IsPlotInteriorClutter(renderer, vanillaGeometryRoot, path, vanillaGeometry);
                            if (plotInteriorClutter)
                            {
                                break;
                            }
                        }

                        // The grown first-segment interior gets one extra check, and only while
                        // processing corridor 0, so renderers near the first opening can be
                        // cleared even if they fall outside the per-step list.
                        if (!plotInteriorClutter && corridorIndex == 0 && haveFirstModdedPlotInterior &&
                            ContainsPlotPoint(firstModdedPlotInterior, rendererPoint))
                        {
                            plotInteriorClutter = IsPlotInteriorClutter(renderer, vanillaGeometryRoot, path, vanillaGeometry);
                        }
                    }

                    bool safeSceneryCandidate = overlapsExpandedBridge || plotInteriorClutter;
                    // Plot clutter may be up to 40 units on a side and bridge clutter up to 24. At
                    // least one side must reach SceneryBaseLift. A 30 by 5 bush passes only as
                    // plot-interior clutter, and tiny specks are never hidden.
                    float maxSceneryExtent = plotInteriorClutter ? 40.0f : 24.0f;
                    if ((clutterName || plotInteriorClutter) && safeSceneryCandidate &&
                        bounds.size.x <= maxSceneryExtent && bounds.size.y <= maxSceneryExtent &&
                        (bounds.size.x >= SceneryBaseLift || bounds.size.y >= SceneryBaseLift) &&
                        !HiddenConnectorRenderers.Contains(renderer))
                    {
                        candidates.Add(renderer);
                    }
                }

                // Candidates are ordered by obstruction priority (trees, then walls, then bushes,
                // then the rest), and ties go to the one nearer this corridor's centre by squared
                // distance.
                candidates.Sort(delegate(Renderer left, Renderer right)
                {
                    string leftPath = GetTransformPath(left.transform, null).ToLowerInvariant();
                    string rightPath = GetTransformPath(right.transform, null).ToLowerInvariant();
                    int leftPriority = GetConnectorObstructionPriority(leftPath);
                    int rightPriority = GetConnectorObstructionPriority(rightPath);
                    if (leftPriority != rightPriority)
                    {
                        return leftPriority.CompareTo(rightPriority);
                    }

                    Bounds leftBounds = left.bounds;
                    Bounds rightBounds = right.bounds;
                    float leftDistance = (leftBounds.center - corridor.center).sqrMagnitude;
                    float rightDistance = (rightBounds.center - corridor.center).sqrMagnitude;
                    return leftDistance.CompareTo(rightDistance);
                });

                // The first connector has its own cap. Any candidates beyond the cap stay visible.
                int rendererLimit = corridorIndex == 0 ? MaxFirstConnectorSceneryRenderers : MaxConnectorSceneryRenderersPerOpening;
                int renderersFromThisCorridor = Mathf.Min(rendererLimit, candidates.Count);
                for (int candidateIndex = 0; candidateIndex < renderersFromThisCorridor; candidateIndex++)
                {
                    Renderer renderer = candidates[candidateIndex];
                    // Colliders are suppressed along with the renderer so that hidden scenery does
                    // not keep blocking movement.
                    SuppressConnectorColliders(renderer);
                    renderer.enabled = false;
                    HiddenConnectorRenderers.Add(renderer);
                    hidden++;
                    hiddenNames.Add(renderer.gameObject.name);
                    DebugLog("Hid connector scenery renderer " + renderer.gameObject.name + ".");
                }

                // Records how many renderers each corridor hid, in corridor order, for the summary
                // log.
                corridorRenderers.Add(renderersFromThisCorridor.ToString());
            }

            EvenMoreSpacePlugin.Log.LogInfo("Cleared " + hidden + " frontier scenery renderer(s) across " + corridors.Count + " extra connector(s) [" +
                                            (vanillaGeometry ? "vanilla" : "DLC-free") + "; per connector: " + string.Join(", ", corridorRenderers.ToArray()) + "].");
            if (hiddenNames.Count > 0)
            {
                List<string> names = new List<string>(hiddenNames);
                names.Sort();
                // The name log is sorted and cut to the first 20 distinct names to keep the log
                // line bounded.
                if (names.Count > 20)
                {
                    names.RemoveRange(20, names.Count - 20);
                }

                EvenMoreSpacePlugin.Log.LogInfo("Cleared scenery names: " + string.Join(", ", names.ToArray()) + ".");
            }

            // Runs after both resource removal and collider suppression so that pathfinding sees
            // the cleared entrances.
            RefreshConnectorPathfinding();
        }

        /// <summary>
        /// Removes generated trees, rocks, and logs in the base whose
        /// positions fall inside the expanded bridge corridors.
        /// </summary>
        private static int RemoveConnectorResourceStructures(IList<Bounds> corridors)
        {
            if (corridors == null || corridors.Count == 0)
            {
                return 0;
            }

            // Only these four generated resource types are candidates for removal.
            StructureBrain.TYPES[] resourceTypes =
            {
                StructureBrain.TYPES.TREE,
                StructureBrain.TYPES.ROCK,
                StructureBrain.TYPES.RUBBLE_ROCK,
                StructureBrain.TYPES.LOG,
            };

            List<StructureBrain> bridgeResources = new List<StructureBrain>();
            for (int typeIndex = 0; typeIndex < resourceTypes.Length; typeIndex++)
            {
                List<StructureBrain> ofType = StructureManager.GetAllStructuresOfType(resourceTypes[typeIndex], false, true);
                if (ofType != null)
                {
                    bridgeResources.AddRange(ofType);
                }
            }

            int removed = 0;
            // IDs guard against the same structure being returned under more than one type.
            HashSet<int> removedIds = new HashSet<int>();
            for (int resourceIndex = 0; resourceIndex < bridgeResources.Count; resourceIndex++)
            {
                StructureBrain resource = bridgeResources[resourceIndex];
                // Only resources at the base location are considered; structures with missing data
                // are skipped.
                if (resource == null || resource.Data == null || resource.Data.Location != FollowerLocation.Base ||
                    removedIds.Contains(resource.Data.ID))
                {
                    continue;
                }

                // The reach is the larger of the resource's two bounds dimensions, at least 1.
                // Bounds of 2 by 3 give a reach of 3, and each corridor then grows by 5 in x and
                // y, which is 2.5 per side.
                float boundsReach = Mathf.Max(1.0f,
                    Mathf.Max(resource.Data.Bounds.x, resource.Data.Bounds.y));
                bool inBridgeFootprint = false;
                for (int corridorIndex = 0; corridorIndex < corridors.Count; corridorIndex++)
                {
                    Bounds footprint = corridors[corridorIndex];
                    // Bounds is a struct, so the expansion changes only the local copy and never
                    // the caller's list.
                    footprint.Expand(new Vector3(boundsReach + 2.0f, boundsReach + 2.0f, 0.0f));
                    if (footprint.Contains(resource.Data.Position))
                    {
                        inBridgeFootprint = true;
                        break;
                    }
                }
                if (!inBridgeFootprint)
                {
                    continue;
                }

                try
                {
                    // The ID is recorded before Remove, so a structure whose removal throws is not
                    // retried. The counter rises only on success.
                    removedIds.Add(resource.Data.ID);
                    resource.ForceRemoved = true;
                    resource.Remove();
                    removed++;
                }
                catch (Exception ex)
                {
                    DebugLog("Could not remove a generated bridge obstruction: " + ex.Message);
                }
            }

            return removed;
        }

        /// <summary>
        /// Uses the step 1 segment. On failure, interior is left as a zero-size box at the origin
        /// and false is returned.
        /// </summary>
        private static bool TryGetFirstModdedPlotInterior(Transform target, out Bounds interior)
        {
            interior = new Bounds(Vector3.zero, Vector3.zero);
            Vector2[] localPath;
            Bounds bounds;
            if (!TryGetTranslatedSegmentPath(1, target, out localPath, out bounds))
            {
                return false;
            }

            // Each side shrinks by half of PlotSceneryEdgeReach and is never less than 1. The
            // depth of 100 does not matter, because ContainsPlotPoint ignores z.
            float width = Mathf.Max(1.0f, bounds.size.x - PlotSceneryEdgeReach);
            float height = Mathf.Max(1.0f, bounds.size.y - PlotSceneryEdgeReach);
            interior = new Bounds(bounds.center, new Vector3(width, height, 100.0f));
            return true;
        }

        /// <summary>
        /// Builds one shrunken interior box per extra step that has a translated segment path.
        /// Steps without a path are skipped, so list positions need not match step numbers.
        /// </summary>
        private static List<Bounds> GetModdedPlotInteriors(Transform target)
        {
            List<Bounds> interiors = new List<Bounds>();
            for (int step = 1; step <= GetEffectiveExtraSteps(); step++)
            {
                Vector2[] localPath;
                Bounds bounds;
                if (!TryGetTranslatedSegmentPath(step, target, out localPath, out bounds))
                {
                    continue;
                }

                List<Vector2[]> dlcFreePaths;
                Bounds dlcFreeBounds;
                // In DLC-free mode the full template bounds are preferred when they exist;
                // otherwise the segment path bounds are used, as in vanilla mode.
                if (!UsesVanillaDlcGeometry() && TryGetTranslatedDlcFreeFullTemplatePaths(step, target, out dlcFreePaths, out dlcFreeBounds))
                {
                    float dlcFreeWidth = Mathf.Max(1.0f, dlcFreeBounds.size.x - PlotSceneryEdgeReach);
                    float dlcFreeHeight = Mathf.Max(1.0f, dlcFreeBounds.size.y - PlotSceneryEdgeReach);
                    interiors.Add(new Bounds(dlcFreeBounds.center, new Vector3(dlcFreeWidth, dlcFreeHeight, 100.0f)));
                    continue;
                }

                float width = Mathf.Max(1.0f, bounds.size.x - PlotSceneryEdgeReach);
                float height = Mathf.Max(1.0f, bounds.size.y - PlotSceneryEdgeReach);
                interiors.Add(new Bounds(bounds.center, new Vector3(width, height, 100.0f)));
            }

            return interiors;
        }

        private static List<Bounds> GrowPlotInteriors(List<Bounds> interiors, float reach)
        {
            List<Bounds> grown = new List<Bounds>(interiors.Count);
            for (int index = 0; index < interiors.Count; index++)
            {
                grown.Add(GrowPlotInterior(interiors[index], reach));
            }
            return grown;
        }

        /// <summary>
        /// Adds reach on every side, so the size grows by twice reach. Centre and depth are kept.
        /// </summary>
        private static Bounds GrowPlotInterior(Bounds source, float reach)
        {
            return new Bounds(source.center,
                new Vector3(source.size.x + reach * 2.0f, source.size.y + reach * 2.0f, source.size.z));
        }

        /// <summary>
        /// A 2D containment test that includes the edges and ignores z.
        /// </summary>
        private static bool ContainsPlotPoint(Bounds interior, Vector2 point)
        {
            return point.x >= interior.min.x && point.x <= interior.max.x &&
                   point.y >= interior.min.y && point.y <= interior.max.y;
        }

        /// <summary>
        /// In vanilla geometry the broader first-plot rules are tried first. Both modes then fall
        /// back to the custom rules, which also require a clutter name.
        /// </summary>
        private static bool IsPlotInteriorClutter(Renderer renderer, Transform finalLandRoot, string path, bool vanillaGeometry)
        {
            if (vanillaGeometry && IsSafeFirstPlotScenery(renderer, finalLandRoot, path))
            {
                return true;
            }

            return IsSafeCustomPlotScenery(renderer, path);
        }

        /// <summary>
        /// Matches substrings of the lowercased object name, so a name like "wall lantern 2" is
        /// protected too.
        /// </summary>
        private static bool IsProtectedSceneryName(string ownName)
        {
            return ownName.Contains("candle") || ownName.Contains("flame") ||
                   ownName.Contains("torch") || ownName.Contains("lantern") ||
                   ownName.Contains("brazier") || ownName.Contains("lamp");
        }

        /// <summary>
        /// A substring match, so any name containing one of these words counts; "treeline" matches
        /// "tree", for example.
        /// </summary>
        private static bool IsClutterName(string ownName)
        {
            return ownName.Contains("tree") || ownName.Contains("wall") ||
                   ownName.Contains("grass") || ownName.Contains("bush") ||
                   ownName.Contains("plant") || ownName.Contains("shrub") ||
                   ownName.Contains("weed") || ownName.Contains("foliage") ||
                   ownName.Contains("fern") || ownName.Contains("flower") ||
                   ownName.Contains("crook") || ownName.Contains("rock") ||
                   ownName.Contains("stump") || ownName.Contains("log") ||
                   ownName.Contains("boulder");
        }

        /// <summary>
        /// Matches on the full lowercased path. "top (" catches duplicated objects named Top (n),
        /// and the "/top" check catches a leaf named exactly Top.
        /// </summary>
        private static bool IsPlotEdgeWallArt(string path)
        {
            return path.Contains("wall") || path.Contains("top (") || path.EndsWith("/top");
        }

        /// <summary>
        /// Accepts any renderer under the final land root that has no Structure or Interaction
        /// parent and no blocked word in its path. Unlike the custom rule, it does not need a
        /// clutter name.
        /// </summary>
        private static bool IsSafeFirstPlotScenery(Renderer renderer, Transform finalLandRoot, string path)
        {
            string[] blockedPathParts =
            {
                "floor", "ground", "snow", "fog", "mist", "particle", "light", "shadow",
                "mole", "gofer", "purchase", "bridge", "portal", "door", "shrine",
                "sign", "building", "structure", "collider", "spriteshape"
            };

            if (renderer == null || finalLandRoot == null || !renderer.transform.IsChildOf(finalLandRoot) ||
                renderer.GetComponentInParent<Structure>() != null || renderer.GetComponentInParent<Interaction>() != null)
            {
                return false;
            }

            for (int blockIndex = 0; blockIndex < blockedPathParts.Length; blockIndex++)
            {
                if (path.Contains(blockedPathParts[blockIndex]))
                {
                    return false;
                }
            }

            return !IsProtectedSceneryName(renderer.gameObject.name.ToLowerInvariant());
        }

        /// <summary>
        /// The same blocked list as the first-plot rule plus "path". No root is required, but the
        /// object name must be clutter and must not be protected.
        /// </summary>
        private static bool IsSafeCustomPlotScenery(Renderer renderer, string path)
        {
            string[] blockedPathParts =
            {
                "floor", "ground", "snow", "fog", "mist", "particle", "light", "shadow",
                "mole", "gofer", "purchase", "bridge", "portal", "door", "shrine",
                "sign", "building", "structure", "collider", "spriteshape", "path"
            };

            if (renderer == null || renderer.GetComponentInParent<Structure>() != null ||
                renderer.GetComponentInParent<Interaction>() != null)
            {
                return false;
            }

            for (int blockIndex = 0; blockIndex < blockedPathParts.Length; blockIndex++)
            {
                if (path.Contains(blockedPathParts[blockIndex]))
                {
                    return false;
                }
            }

            string ownName = renderer.gameObject.name.ToLowerInvariant();
            return !IsProtectedSceneryName(ownName) && IsClutterName(ownName);
        }

        /// <summary>
        /// Samples every third step, starting at 1. With 7 extra steps it uses steps 1, 4 and 7.
        /// Each sampled step may add several boxes.
        /// </summary>
        private static List<Bounds> GetConnectorCorridors(Transform target, float width, float height)
        {
            List<Bounds> corridors = new List<Bounds>();
            int extraSteps = GetEffectiveExtraSteps();
            if (target == null || extraSteps <= 0)
            {
                return corridors;
            }

            for (int step = 1; step <= extraSteps; step += 3)
            {
                List<Bounds> candidates = GetConnectorCorridorsForStep(step, target, width, height);
                for (int index = 0; index < candidates.Count; index++)
                {
                    corridors.Add(candidates[index]);
                }
            }

            return corridors;
        }

        /// <summary>
        /// Lower values sort first. Checks run in order, so a path holding both "tree" and "wall"
        /// gets 0. Paths with none of these words share the last rank with rocks.
        /// </summary>
        private static int GetConnectorObstructionPriority(string path)
        {
            if (path.Contains("tree"))
            {
                return 0;
            }
            if (path.Contains("wall"))
            {
                return 1;
            }
            if (path.Contains("bush") || path.Contains("plant") || path.Contains("shrub"))
            {
                return 2;
            }
            if (path.Contains("rock") || path.Contains("boulder") || path.Contains("stump") || path.Contains("log"))
            {
                return 3;
            }
            return 3;
        }

        /// <summary>
        /// Existing decor is cleared first, so repeated calls replace the clones instead of
        /// stacking them. Rebuilding needs vanilla geometry, the option, a positive clone budget
        /// and at least three land slots.
        /// </summary>
        private static void RebuildBackgroundDecor(PolygonCollider2D target)
        {
            ClearBackgroundDecor();

            int extraSteps = GetEffectiveExtraSteps();
            int cloneBudget = EvenMoreSpaceConfig.MaxVisualClones.Value;
            DLCLandController.LandSlot[] landSlots = GetLandSlots();
            if (!UsesVanillaDlcGeometry() || !EvenMoreSpaceConfig.DuplicateBackgroundDecor.Value || extraSteps <= 0 || cloneBudget <= 0 ||
                target == null || landSlots == null || landSlots.Length < 3 ||
                landSlots[landSlots.Length - 1].Land == null)
            {
                return;
            }

            GameObject homeLand = landSlots[landSlots.Length - 1].Land;
            // Inactive children are collected too, but IsSafeBackgroundDecor then rejects them.
            SpriteRenderer[] nativeRenderers = homeLand.GetComponentsInChildren<SpriteRenderer>(true);
            List<SpriteRenderer> candidates = new List<SpriteRenderer>();
            for (int index = 0; index < nativeRenderers.Length; index++)
            {
                if (IsSafeBackgroundDecor(nativeRenderers[index], homeLand.transform))
                {
                    candidates.Add(nativeRenderers[index]);
                }
            }

            // Search the whole scene for a safe candidate only when the home
            // land had none.
            if (candidates.Count == 0)
            {
                SpriteRenderer[] allRenderers = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>();
                for (int index = 0; index < allRenderers.Length; index++)
                {
                    if (IsSafeBackgroundDecor(allRenderers[index], null))
                    {
                        candidates.Add(allRenderers[index]);
                    }
                }
            }

            // Largest sprite area first, so low candidate indices favour bigger decor.
            candidates.Sort(delegate(SpriteRenderer left, SpriteRenderer right)
            {
                float leftArea = left.bounds.size.x * left.bounds.size.y;
                float rightArea = right.bounds.size.x * right.bounds.size.y;
                return rightArea.CompareTo(leftArea);
            });

            if (candidates.Count == 0)
            {
                EvenMoreSpacePlugin.Log.LogWarning("No active Woolhaven tree, bush, or plant sprites were available for extra background decor.");
                return;
            }

            Transform parent = homeLand.transform.parent;
            // The root shares the home land's parent, so clones move with the land hierarchy.
            _backgroundDecorRoot = new GameObject(BackgroundDecorRootName);
            if (parent != null)
            {
                _backgroundDecorRoot.transform.SetParent(parent, false);
            }

            int created = 0;
            // At most four clones per step, and the total budget stops both loops early.
            int maxSlots = Mathf.Min(4, candidates.Count);
            for (int step = 1; step <= extraSteps && created < cloneBudget; step++)
            {
                Vector2[] localPath;
                Bounds bounds;
                if (!TryGetTranslatedSegmentPath(step, target.transform, out localPath, out bounds))
                {
                    continue;
                }

                for (int slot = 0; slot < maxSlots && created < cloneBudget; slot++)
                {
                    // Slot 0 cycles through the first 16 candidates by step. Other slots spread
                    // over all of them. With 20 candidates, step 5 gives index 5 for slot 0 and
                    // (55 + 17) % 20 = 12 for slot 1.
                    int sourceIndex = slot == 0
                        ? step % Mathf.Min(candidates.Count, 16)
                        : (step * 11 + slot * 17) % candidates.Count;
                    SpriteRenderer source = candidates[sourceIndex];
                    Vector3 position;
                    if (!TryGetDecorPosition(step, slot, bounds, localPath, target.transform, out position))
                    {
                        continue;
                    }

                    // Keeping the source's z keeps the clone's depth relative to the rest of the
                    // scene.
                    position.z = source.transform.position.z;
                    CreateSpriteVisual(source, position, _backgroundDecorRoot.transform,
                        "EvenMoreSpace decor " + step + " " + slot);
                    created++;
                }
            }

            EvenMoreSpacePlugin.Log.LogInfo("Added " + created + " bare SpriteRenderer Woolhaven background decor clone(s) from " + candidates.Count + " active candidate(s).");
        }

        /// <summary>
        /// Accepts only visible sprites with an area from 0.12 to 45, a width of at most 9 and a
        /// height of at most 11. The path is taken relative to root when root is given. Blocked
        /// words win over allowed words, so a path holding both "tree" and "wall" is rejected.
        /// </summary>
        private static bool IsSafeBackgroundDecor(SpriteRenderer renderer, Transform root)
        {
            if (renderer == null || renderer.sprite == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                return false;
            }

            Bounds bounds = renderer.bounds;
            float area = bounds.size.x * bounds.size.y;
            if (area < 0.12f || area > 45.0f || bounds.size.x > 9.0f || bounds.size.y > 11.0f)
            {
                return false;
            }

            string path = GetTransformPath(renderer.transform, root).ToLowerInvariant();
            string[] blocked = { "wall", "floor", "ground", "border", "collider", "sign", "portal", "door", "mole", "gofer", "light", "particle", "mist", "fog", "bridge", "shrine", "building", "structure", "purchase", "resource", "shadow", "size guide", "spriteshape", "path" };
            for (int index = 0; index < blocked.Length; index++)
            {
                if (path.Contains(blocked[index]))
                {
                    return false;
                }
            }

            string[] allowed = { "tree", "bush", "grass", "flower", "rock", "shrub", "plant", "stump", "log", "fern", "weed", "foliage", "crook" };
            for (int index = 0; index < allowed.Length; index++)
            {
                if (path.Contains(allowed[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries eight fixed offsets as fractions of the segment size, starting from an index that
        /// rotates with step and slot. Step 1, slot 0 starts at index 3: 0.32 of the width right
        /// and 0.12 of the height down.
        /// </summary>
        private static bool TryGetDecorPosition(int step, int decorIndex, Bounds bounds, Vector2[] localPath, Transform target, out Vector3 position)
        {
            float[] xRatios = { -0.28f, 0.24f, -0.08f, 0.32f, -0.34f, 0.12f, 0.02f, -0.18f };
            float[] yRatios = { 0.12f, 0.18f, -0.20f, -0.12f, -0.28f, 0.30f, -0.04f, 0.26f };
            for (int offset = 0; offset < xRatios.Length; offset++)
            {
                int index = (step * 3 + decorIndex * 2 + offset) % xRatios.Length;
                Vector3 candidate = new Vector3(
                    bounds.center.x + bounds.size.x * xRatios[index],
                    bounds.center.y + bounds.size.y * yRatios[index],
                    0.0f);
                // The polygon test runs in the target's local space, because localPath is in that
                // space.
                Vector2 local = target.InverseTransformPoint(candidate);
                if (IsPointInPolygon(local, localPath))
                {
                    position = candidate;
                    return true;
                }
            }

            // Falls back to the segment centre, reporting failure if even the centre lies outside
            // the polygon.
            position = bounds.center;
            return IsPointInPolygon(target.InverseTransformPoint(position), localPath);
        }

        /// <summary>
        /// Returns the style of the snapshot point nearest to point by squared distance; on ties
        /// the first such point wins. With no snapshot it returns a linear, non-corner default of
        /// height 1 that uses sprite 0.
        /// </summary>
        private static SpriteShapePointSnapshot GetNearestOriginalPointStyle(Vector2 point)
        {
            SpriteShapePointSnapshot fallback = new SpriteShapePointSnapshot
            {
                Height = 1.0f,
                SpriteIndex = 0,
                Corner = false,
                TangentMode = ShapeTangentMode.Linear
            };

            if (_originalSpriteShapePoints == null || _originalSpriteShapePoints.Count == 0)
            {
                return fallback;
            }

            int nearestIndex = -1;
            float nearestDistance = float.MaxValue;
            for (int index = 0; index < _originalSpriteShapePoints.Count; index++)
            {
                Vector2 original = _originalSpriteShapePoints[index].Position;
                float distance = (original - point).sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = index;
                }
            }

            return nearestIndex >= 0 ? _originalSpriteShapePoints[nearestIndex] : fallback;
        }
    }
}
