/*
 * Builds the visuals that show the extra base area when the DLC ground is not used. It first tries
 * to stretch the room's own ground SpriteShape in place over the expanded collider outline. If
 * that fails, it falls back to tiled sprite patches per extra segment plus a perimeter line.
 * Static fields hold a snapshot of the original spline points and sorting order, so the in-place
 * edit can be undone. CaptureDlcFreeSpriteShape must run before the edit, and
 * RestoreDlcFreeSpriteShape reverts it. The file also draws a procedural ground tile and a cairn
 * marker used when the room has no suitable sprites. It holds Clipper helpers that close small
 * notches in outlines and compute signed polygon areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Pathfinding.ClipperLib;
using UnityEngine;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// Rebuilds the ground visual for the current collider outline after clearing any previous
        /// generated visual. There are two routes: an in-place SpriteShape expansion that returns
        /// early on success, and a fallback that builds children under a new ground root parented
        /// to the collider.
        /// </summary>
        private static void RebuildDlcFreeGroundVisual(PolygonCollider2D collider)
        {
            ClearGroundVisual();

            // Read before the null check because the later fallback and restore decisions both
            // depend on it; zero or fewer extra steps means no expansion visual is built.
            int extra = GetEffectiveExtraSteps();
            if (collider == null)
            {
                return;
            }

            var baseGroundShape = GetDlcFreeGroundShape();
            if (baseGroundShape != null && extra > 0)
            {
                // Only the first collider path is used, and it needs at least three points to form
                // an area.
                var sourcePath = collider.GetPath(0);
                if (sourcePath != null && sourcePath.Length >= 3)
                {
                    // Snapshots the original spline before anything edits it, so every later
                    // restore has the base-game points to return to.
                    CaptureDlcFreeSpriteShape(baseGroundShape);
                    // Collider points are converted from collider space through world space into
                    // the SpriteShape's local space, because the spline positions are stored in
                    // that space.
                    var localPath = new Vector2[sourcePath.Length];
                    for (int i = 0; i < sourcePath.Length; i++)
                    {
                        var world = collider.transform.TransformPoint(sourcePath[i]);
                        var local = baseGroundShape.transform.InverseTransformPoint(world);
                        localPath[i] = new Vector2(local.x, local.y);
                    }
                    // The same controller is passed as source and target, so the original spline
                    // winding is compared with the new path in one space; the array may be
                    // reversed in place before it is applied.
                    NormalizeDlcFreeSpriteShapeWinding(baseGroundShape, baseGroundShape, localPath);

                    var expandedRenderer = baseGroundShape.GetComponent<SpriteShapeRenderer>();
                    if (expandedRenderer != null)
                    {
                        expandedRenderer.enabled = true;
                    }

                    // Set before the apply call because RestoreDlcFreeSpriteShape does nothing
                    // unless this flag is true; that lets the catch block roll back a partly
                    // applied spline.
                    _freeBaseSpriteShapeExpanded = true;
                    try
                    {
                        ApplyExpandedSpriteShape(baseGroundShape, localPath, true);
                        if (_freeBaseSpriteShapeSortingCaptured && expandedRenderer != null)
                        {
                            // Drops the stretched shape one order below its original value, so
                            // anything that drew just above the original ground still draws above
                            // the larger fill.
                            expandedRenderer.sortingOrder = _originalFreeSpriteShapeSortingOrder - 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        RestoreDlcFreeSpriteShape();
                        DebugLog("Could not bake the in-place DLC-free SpriteShape: " + ex.Message);
                    }

                    // The result is accepted only if the renderer is still enabled and its bounds
                    // roughly cover the collider bounds; otherwise the original shape is restored
                    // and the sprite fallback runs.
                    if (_freeBaseSpriteShapeExpanded && expandedRenderer != null && IsSpriteShapeVisualUsable(expandedRenderer, collider.bounds))
                    {
                        EvenMoreSpacePlugin.Log.LogInfo("Extended the original base-game SpriteShape across " + extra + " DLC-free extra segment(s) without creating a second floor layer.");
                        return;
                    }

                    RestoreDlcFreeSpriteShape();
                    EvenMoreSpacePlugin.Log.LogWarning("The DLC-free SpriteShape baked without a usable expanded renderer; using the segment ground fallback.");
                }
            }

            // Reached when no SpriteShape was found, when there are no extra steps, or when the
            // in-place expansion was rejected. With no extra steps, any earlier expansion is
            // undone and nothing new is built.
            if (extra <= 0)
            {
                RestoreDlcFreeSpriteShape();
                return;
            }

            _groundRoot = new GameObject(GroundRootName);
            _groundRoot.transform.SetParent(collider.transform, false);

            // Fallback patches reuse the room's ground sprite, material, color and sorting layer
            // when such a renderer exists. Otherwise they use the procedural tile on layer 0 at
            // order -20.
            var baseGround = GetBaseGroundRenderer();
            var sprite = baseGround != null && baseGround.sprite != null
                ? baseGround.sprite
                : GetOrCreateFreeGroundSprite();
            var sortingLayerId = baseGround != null ? baseGround.sortingLayerID : 0;
            var sortingOrder = baseGround != null ? baseGround.sortingOrder - 1 : -20;

            // Steps run from 1 to extra inclusive; a step whose translated segment path cannot be
            // resolved is skipped, so fewer patches than steps can exist.
            for (int step = 1; step <= extra; step++)
            {
                Vector2[] extensionPath;
                Bounds extensionBounds;
                if (!TryGetTranslatedSegmentPath(step, collider.transform, out extensionPath, out extensionBounds))
                {
                    continue;
                }

                var groundObject = new GameObject("EvenMoreSpace base extension ground " + step);
                groundObject.transform.SetParent(_groundRoot.transform, true);
                groundObject.transform.position = extensionBounds.center;

                var renderer = groundObject.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.drawMode = SpriteDrawMode.Tiled;
                // Each tiled patch is padded by half a unit on both axes so neighbouring patches
                // overlap, and it is at least 1 by 1; for example, a 12 by 0.3 segment gives a
                // 12.5 by 1 patch.
                renderer.size = new Vector2(
                    Mathf.Max(1f, extensionBounds.size.x + 0.5f),
                    Mathf.Max(1f, extensionBounds.size.y + 0.5f));
                renderer.sortingLayerID = sortingLayerId;
                renderer.sortingOrder = sortingOrder;

                if (baseGround != null)
                {
                    renderer.sharedMaterial = baseGround.sharedMaterial;
                    renderer.color = baseGround.color;
                }
            }

            // The perimeter outlines the full collider path, not only the extra segments, and sits
            // two sorting orders above the patches so it draws over their edges.
            var path = collider.GetPath(0);
            if (path != null && path.Length >= 3)
            {
                var perimeterObject = new GameObject("EvenMoreSpace base extension perimeter");
                perimeterObject.transform.SetParent(_groundRoot.transform, true);
                var line = perimeterObject.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                line.positionCount = path.Length;
                line.startWidth = 0.32f;
                line.endWidth = 0.32f;
                line.numCapVertices = 2;
                line.numCornerVertices = 2;
                line.startColor = new Color(0.16f, 0.20f, 0.12f, 0.90f);
                line.endColor = line.startColor;
                // The material is only assigned if the Sprites/Default shader is found; otherwise
                // the LineRenderer keeps its default material.
                var spriteShader = Shader.Find("Sprites/Default");
                if (spriteShader != null)
                {
                    line.material = new Material(spriteShader);
                }
                line.sortingLayerID = sortingLayerId;
                line.sortingOrder = sortingOrder + 2;
                for (int point = 0; point < path.Length; point++)
                {
                    var world = collider.transform.TransformPoint(path[point]);
                    // Z is pulled slightly toward the camera so the outline is in front of ground
                    // at z 0.
                    world.z = -0.05f;
                    line.SetPosition(point, world);
                }
            }
        }

        /// <summary>
        /// Rejects a baked shape whose renderer is disabled or smaller than one unit on either
        /// axis. It then requires the rendered size to reach the expected size times
        /// SegmentJoinOverlap on each axis; expected sizes below 1 are raised to 1 first.
        /// </summary>
        private static bool IsSpriteShapeVisualUsable(SpriteShapeRenderer renderer, Bounds expectedBounds)
        {
            if (renderer == null || !renderer.enabled)
            {
                return false;
            }

            var rendered = renderer.bounds;
            if (rendered.size.x < 1f || rendered.size.y < 1f)
            {
                return false;
            }

            float minWidth = Mathf.Max(1f, expectedBounds.size.x);
            float minHeight = Mathf.Max(1f, expectedBounds.size.y);
            return rendered.size.x >= minWidth * SegmentJoinOverlap &&
                   rendered.size.y >= minHeight * SegmentJoinOverlap;
        }

        /// <summary>
        /// Makes the expanded path wind the same way as the existing spline by comparing the signs
        /// of their shoelace areas, reversing expandedPath in place when they differ. Degenerate
        /// inputs, and areas whose magnitude is at or below SuppressedConnectorBorderHeight, leave
        /// the path untouched, since a near-zero area has no reliable sign.
        /// </summary>
        private static void NormalizeDlcFreeSpriteShapeWinding(SpriteShapeController source, SpriteShapeController expanded, Vector2[] expandedPath)
        {
            if (source == null || expanded == null || expandedPath == null || expandedPath.Length < 3 || source.spline == null || source.spline.GetPointCount() < 3)
            {
                return;
            }

            // Spline points are mapped through world space into the expanded controller's local
            // space, so both areas are measured in the same coordinates.
            var sourcePath = new Vector2[source.spline.GetPointCount()];
            for (int i = 0; i < sourcePath.Length; i++)
            {
                var world = source.transform.TransformPoint(source.spline.GetPosition(i));
                var local = expanded.transform.InverseTransformPoint(world);
                sourcePath[i] = new Vector2(local.x, local.y);
            }

            float sourceArea = GetSignedPolygonArea(sourcePath);
            float expandedArea = GetSignedPolygonArea(expandedPath);

            if (Mathf.Abs(sourceArea) > SuppressedConnectorBorderHeight &&
                Mathf.Abs(expandedArea) > SuppressedConnectorBorderHeight &&
                Mathf.Sign(sourceArea) != Mathf.Sign(expandedArea))
            {
                Array.Reverse(expandedPath);
                DebugLog("Reversed the DLC-free SpriteShape path to match the base room fill winding.");
            }
        }

        /// <summary>
        /// Picks the room's main ground SpriteShape by score, skipping inactive objects, disabled
        /// renderers and splines with fewer than three points. A transform path containing "sprite
        /// shape" adds 1000, the Ground sorting layer adds 500, and the point count adds up to 200.
        /// For example, a Ground-layer shape under a "sprite shape" path with 40 points scores
        /// 1540, which no shape lacking the path term can reach.
        /// </summary>
        private static SpriteShapeController GetDlcFreeGroundShape()
        {
            if (BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null)
            {
                return null;
            }

            var shapes = BiomeBaseManager.Instance.Room.GetComponentsInChildren<SpriteShapeController>(true);
            SpriteShapeController best = null;
            int bestScore = int.MinValue;
            for (int i = 0; i < shapes.Length; i++)
            {
                var shape = shapes[i];
                if (shape == null || shape.spline == null || shape.spline.GetPointCount() < 3 || !shape.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var renderer = shape.GetComponent<SpriteShapeRenderer>();
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                var path = GetTransformPath(shape.transform, BiomeBaseManager.Instance.Room.transform).ToLowerInvariant();
                int score = 0;
                if (path.Contains("sprite shape"))
                {
                    score += 1000;
                }
                if (renderer.sortingLayerName == "Ground")
                {
                    score += 500;
                }
                score += Mathf.Clamp(shape.spline.GetPointCount(), 0, 200);

                // Equal scores are broken by the larger rendered bounds, judged by the squared
                // diagonal of the bounds size.
                if (best == null || score > bestScore || (score == bestScore && renderer.bounds.size.sqrMagnitude > best.GetComponent<SpriteShapeRenderer>().bounds.size.sqrMagnitude))
                {
                    best = shape;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Records the controller, its renderer sorting order and every spline point's position,
        /// tangents, tangent mode, height, sprite index and corner into static state. It also
        /// resets the expanded flag.
        /// </summary>
        private static void CaptureDlcFreeSpriteShape(SpriteShapeController controller)
        {
            // If this controller already has a snapshot, the first one is kept, so a second
            // rebuild does not replace the base-game points with points that may already be
            // expanded.
            if (_freeBaseSpriteShape == controller && _originalFreeSpriteShapePoints != null && _originalFreeSpriteShapePoints.Count > 0)
            {
                return;
            }

            // When a different controller is chosen, the previous one is returned to its original
            // shape first, because its snapshot is overwritten below.
            if (_freeBaseSpriteShape != null && _freeBaseSpriteShape != controller)
            {
                RestoreDlcFreeSpriteShape();
            }

            _freeBaseSpriteShape = controller;
            _freeBaseSpriteShapeExpanded = false;
            var renderer = controller != null ? controller.GetComponent<SpriteShapeRenderer>() : null;
            _freeBaseSpriteShapeSortingCaptured = renderer != null;
            _originalFreeSpriteShapeSortingOrder = renderer != null ? renderer.sortingOrder : 0;
            _originalFreeSpriteShapePoints = new List<SpriteShapePointSnapshot>();
            var spline = controller.spline;
            for (int i = 0; i < spline.GetPointCount(); i++)
            {
                _originalFreeSpriteShapePoints.Add(new SpriteShapePointSnapshot
                {
                    Position = spline.GetPosition(i),
                    LeftTangent = spline.GetLeftTangent(i),
                    RightTangent = spline.GetRightTangent(i),
                    TangentMode = spline.GetTangentMode(i),
                    Height = spline.GetHeight(i),
                    SpriteIndex = spline.GetSpriteIndex(i),
                    Corner = spline.GetCorner(i)
                });
            }
        }

        /// <summary>
        /// Undoes the in-place expansion only while the expanded flag is set and a non-empty
        /// snapshot exists, so extra calls do nothing. The snapshot is kept after a restore, so a
        /// later capture for the same controller reuses it.
        /// </summary>
        private static void RestoreDlcFreeSpriteShape()
        {
            if (!_freeBaseSpriteShapeExpanded || _freeBaseSpriteShape == null || _originalFreeSpriteShapePoints == null || _originalFreeSpriteShapePoints.Count == 0)
            {
                return;
            }

            RestoreSpriteShapeSnapshot(_freeBaseSpriteShape, _originalFreeSpriteShapePoints);
            if (_freeBaseSpriteShapeSortingCaptured)
            {
                var renderer = _freeBaseSpriteShape.GetComponent<SpriteShapeRenderer>();
                if (renderer != null)
                {
                    renderer.sortingOrder = _originalFreeSpriteShapeSortingOrder;
                }
            }

            _freeBaseSpriteShapeExpanded = false;
        }

        /// <summary>
        /// Chooses the active sprite renderer with the largest bounds whose transform path,
        /// lower-cased, contains ground, floor or base. Unlike the marker search, disabled
        /// renderers are not skipped here. It returns null when nothing matches.
        /// </summary>
        private static SpriteRenderer GetBaseGroundRenderer()
        {
            if (BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null)
            {
                return null;
            }

            var renderers = BiomeBaseManager.Instance.Room.GetComponentsInChildren<SpriteRenderer>(true);
            SpriteRenderer best = null;
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || renderer.sprite == null || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var path = GetTransformPath(renderer.transform, BiomeBaseManager.Instance.Room.transform).ToLowerInvariant();
                if (!path.Contains("ground") && !path.Contains("floor") && !path.Contains("base"))
                {
                    continue;
                }

                if (best == null || renderer.bounds.size.sqrMagnitude > best.bounds.size.sqrMagnitude)
                {
                    best = renderer;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds and caches a 32 by 32 greenish tile once; later calls return the cached sprite.
        /// Repeat wrapping and one pixel per unit let a tiled SpriteRenderer cover any size, with
        /// each texel spanning one world unit.
        /// </summary>
        private static Sprite GetOrCreateFreeGroundSprite()
        {
            if (_freeGroundSprite != null)
            {
                return _freeGroundSprite;
            }

            const int size = 32;
            _freeGroundTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _freeGroundTexture.name = "EvenMoreSpace Base Ground Texture";
            _freeGroundTexture.wrapMode = TextureWrapMode.Repeat;
            _freeGroundTexture.filterMode = FilterMode.Bilinear;

            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A cheap integer hash gives values 0 to 15, which map to a shade offset of
                    // about ±0.045; for example, x 1 and y 1 give 47 & 15 = 15, so the shade is
                    // +0.045 and the color is (0.425, 0.535, 0.335).
                    int noise = (x * 13 + y * 29 + x * y * 5) & 15;
                    float shade = (noise - 7.5f) * 0.006f;
                    pixels[y * size + x] = new Color(0.38f + shade, 0.49f + shade, 0.29f + shade, 1f);
                }
            }

            _freeGroundTexture.SetPixels(pixels);
            // Passing true for the second argument drops the CPU-side copy after upload, so the
            // texture cannot be read or edited later.
            _freeGroundTexture.Apply(false, true);
            _freeGroundSprite = Sprite.Create(
                _freeGroundTexture,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f),
                1f,
                0,
                SpriteMeshType.FullRect);
            _freeGroundSprite.name = "EvenMoreSpace Base Ground Sprite";
            return _freeGroundSprite;
        }

        /// <summary>
        /// Places an expansion marker under parent. It prefers a copy of a stone-like sprite
        /// already in the room, and otherwise uses the procedural cairn at a local offset of 0.45
        /// up.
        /// </summary>
        private static SpriteRenderer CreateFreeExpansionMarkerVisual(Transform parent)
        {
            var source = GetDlcFreeMarkerSource();
            if (source != null)
            {
                // The copy sits SegmentJoinOverlap units above the parent and slightly toward the
                // camera; its sorting order is at least 20 and at least 20 above the source.
                var baseOffset = parent.position + new Vector3(0f, SegmentJoinOverlap, -0.1f);
                var sprite = CreateSpriteVisual(source, baseOffset, parent, "EvenMoreSpace expansion stone visual");
                sprite.sortingOrder = Mathf.Max(20, source.sortingOrder + 20);
                float sourceHeight = sprite.bounds.size.y;
                if (sourceHeight > 0.01f)
                {
                    // Scales toward a height of 2.35 units within the range 0.68 to 1.2; for
                    // example, a 4-unit source gives 0.5875, which is clamped to 0.68, and a
                    // 2-unit source gives 1.175.
                    float scale = Mathf.Clamp(2.35f / sourceHeight, 0.68f, 1.20f);
                    sprite.transform.localScale *= scale;
                }
                return sprite;
            }

            var go = new GameObject("EvenMoreSpace expansion cairn visual");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.45f, -0.1f);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = GetOrCreateFreeMarkerSprite();
            renderer.sortingOrder = 20;
            return renderer;
        }

        /// <summary>
        /// Searches active, enabled room sprites between 0.2 and 5.5 units wide and 0.2 and 6.5
        /// units tall. It drops any whose path, object name or sprite name contains an excluded
        /// word, then keeps the highest scorer. It returns null if none pass.
        /// </summary>
        private static SpriteRenderer GetDlcFreeMarkerSource()
        {
            if (BiomeBaseManager.Instance == null || BiomeBaseManager.Instance.Room == null)
            {
                return null;
            }

            var renderers = BiomeBaseManager.Instance.Room.GetComponentsInChildren<SpriteRenderer>(true);
            SpriteRenderer best = null;
            int bestScore = int.MinValue;
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || renderer.sprite == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var bounds = renderer.bounds;
                if (bounds.size.x < 0.2f || bounds.size.y < 0.2f || bounds.size.x > 5.5f || bounds.size.y > 6.5f)
                {
                    continue;
                }

                var path = GetTransformPath(renderer.transform, BiomeBaseManager.Instance.Room.transform).ToLowerInvariant();
                var identity = path + " " + renderer.gameObject.name.ToLowerInvariant() + " " + renderer.sprite.name.ToLowerInvariant();

                string[] rejectedTerms =
                {
                    "ground", "floor", "border", "wall", "tree", "grass", "bush", "plant",
                    "flower", "fog", "mist", "particle", "shadow", "light", "bridge",
                    "portal", "door", "shrine", "sign", "building", "structure", "purchase",
                    "mole", "gofer", "connector", "spriteshape"
                };
                bool rejected = false;
                for (int j = 0; j < rejectedTerms.Length; j++)
                {
                    if (identity.Contains(rejectedTerms[j]))
                    {
                        rejected = true;
                        break;
                    }
                }

                if (rejected)
                {
                    continue;
                }

                string[] markerTerms = { "cairn", "obelisk", "statue", "stone", "rock", "rubble" };
                int score = 0;
                for (int j = 0; j < markerTerms.Length; j++)
                {
                    if (identity.Contains(markerTerms[j]))
                    {
                        // Earlier marker words weigh more: cairn adds 100 and rubble adds 50; for
                        // example, a sprite named only "stone" gets 70 from this loop.
                        score += 100 - j * 10;
                    }
                }

                // Adds up to 50 for heights near PlotSceneryEdgeReach: an exact match gives 50,
                // each unit of difference takes off 10, and a difference of 5 or more adds
                // nothing. Ties keep the earlier renderer.
                score += Mathf.Clamp(Mathf.RoundToInt((5f - Mathf.Abs(bounds.size.y - PlotSceneryEdgeReach)) * 10f), 0, 50);

                if (best == null || score > bestScore)
                {
                    best = renderer;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Draws and caches a 96 by 112 cairn once. At 32 pixels per unit it is 3 by 3.5 world
        /// units, and its pivot at 12 percent height is close to the shadow ellipse centred at row
        /// 13, so the cairn stands on its anchor.
        /// </summary>
        private static Sprite GetOrCreateFreeMarkerSprite()
        {
            if (_freeMarkerSprite != null)
            {
                return _freeMarkerSprite;
            }

            const int width = 96;
            const int height = 112;
            _freeMarkerTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            _freeMarkerTexture.name = "EvenMoreSpace Base Expansion Cairn Texture";
            _freeMarkerTexture.filterMode = FilterMode.Point;

            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Clears every pixel to transparent first, because the ellipses only write
                    // inside their own shapes.
                    pixels[y * width + x] = new Color(0f, 0f, 0f, 0f);
                }
            }

            // Layers are painted bottom to top and later fills overwrite earlier ones where they
            // overlap: a translucent shadow, three stones that shrink upward, and a flat cap at
            // row 101.
            FillMarkerEllipse(pixels, width, height, 48, 13, 34, 8, new Color(0.08f, 0.07f, 0.06f, 0.75f), new Color(0.08f, 0.07f, 0.06f, 0.75f));
            FillMarkerEllipse(pixels, width, height, 48, 32, 31, 18, new Color(0.22f, 0.20f, 0.16f, 1f), new Color(0.08f, 0.07f, 0.06f, 1f));
            FillMarkerEllipse(pixels, width, height, 48, 57, 25, 18, new Color(0.36f, 0.34f, 0.28f, 1f), new Color(0.10f, 0.09f, 0.07f, 1f));
            FillMarkerEllipse(pixels, width, height, 48, 80, 18, 16, new Color(0.48f, 0.45f, 0.36f, 1f), new Color(0.12f, 0.10f, 0.08f, 1f));
            FillMarkerEllipse(pixels, width, height, 48, 101, 23, 6, new Color(0.12f, 0.10f, 0.08f, 1f), new Color(0.12f, 0.10f, 0.08f, 1f));
            // The rune is centred on the top stone at row 84.
            DrawMarkerRune(pixels, width, height, 48, 84);

            _freeMarkerTexture.SetPixels(pixels);
            _freeMarkerTexture.Apply(false, true);
            _freeMarkerSprite = Sprite.Create(_freeMarkerTexture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.12f), 32f, 0, SpriteMeshType.FullRect);
            _freeMarkerSprite.name = "EvenMoreSpace Base Expansion Cairn Sprite";
            return _freeMarkerSprite;
        }

        /// <summary>
        /// Fills the pixels inside an axis-aligned ellipse, clipped to the texture. Points at a
        /// normalized squared distance of 0.72 or more get the edge color, which gives an outline
        /// ring. For example, with center (48,13) and radii 34 by 8, pixel (48,20) has distance
        /// 0.766, so it takes the edge color. Radii are floored at 1 to avoid division by zero.
        /// </summary>
        private static void FillMarkerEllipse(Color[] pixels, int width, int height, int centerX, int centerY, int radiusX, int radiusY, Color fill, Color edge)
        {
            for (int y = Mathf.Max(0, centerY - radiusY); y <= Mathf.Min(height - 1, centerY + radiusY); y++)
            {
                for (int x = Mathf.Max(0, centerX - radiusX); x <= Mathf.Min(width - 1, centerX + radiusX); x++)
                {
                    float dx = (x - centerX) / (float)Mathf.Max(1, radiusX);
                    float dy = (y - centerY) / (float)Mathf.Max(1, radiusY);
                    float distance = dx * dx + dy * dy;
                    if (distance <= 1f)
                    {
                        pixels[y * width + x] = distance >= 0.72f ? edge : fill;
                    }
                }
            }
        }

        /// <summary>
        /// Draws a gold glyph 19 pixels wide: two shallow V strokes, one opening up and one down,
        /// meeting at the center (integer halving makes offset 9 rise 4 rows), plus a 17-pixel
        /// vertical bar. Every write is bounds-checked.
        /// </summary>
        private static void DrawMarkerRune(Color[] pixels, int width, int height, int centerX, int centerY)
        {
            var gold = new Color(0.91f, 0.66f, 0.22f, 1f);

            for (int offset = -9; offset <= 9; offset++)
            {
                int x = centerX + offset;
                int y = centerY + Mathf.Abs(offset) / 2;
                if (x >= 0 && x < width && y >= 0 && y < height)
                {
                    pixels[y * width + x] = gold;
                }

                y = centerY - Mathf.Abs(offset) / 2;
                if (x >= 0 && x < width && y >= 0 && y < height)
                {
                    pixels[y * width + x] = gold;
                }
            }

            for (int y = centerY - 8; y <= centerY + 8; y++)
            {
                int x = centerX;
                if (x >= 0 && x < width && y >= 0 && y < height)
                {
                    pixels[y * width + x] = gold;
                }
            }
        }

        /// <summary>
        /// Closes narrow inward notches by offsetting the outline outward by a radius, then inward
        /// by the same radius; gaps narrower than about twice the radius stay filled. The radius is
        /// the configured smoothing distance in Clipper units. A zero or negative radius, an empty
        /// result or an exception all fall back to simply cleaning the input.
        /// </summary>
        private static List<IntPoint> CloseOutlineNotches(List<IntPoint> path)
        {
            if (path == null || path.Count < 3)
            {
                return path;
            }

            double radius = EvenMoreSpaceConfig.PlotEdgeSmoothing.Value * ClipperScale;
            if (radius <= 0.0)
            {
                return Clipper.CleanPolygon(path, 1.0);
            }

            try
            {
                var input = new List<List<IntPoint>> { path };
                var expanded = Clipper.OffsetPaths(input, radius, JoinType.jtMiter, EndType.etClosedPolygon, 2.0);
                if (expanded == null || expanded.Count == 0)
                {
                    return Clipper.CleanPolygon(path, 1.0);
                }

                var contracted = Clipper.OffsetPaths(expanded, -radius, JoinType.jtMiter, EndType.etClosedPolygon, 2.0);
                if (contracted == null || contracted.Count == 0)
                {
                    return Clipper.CleanPolygon(path, 1.0);
                }

                // Closing can produce several loops, so the one with the largest absolute area is
                // kept as the outline.
                var best = contracted[0];
                double bestArea = Math.Abs(GetClipperArea(best));
                for (int i = 1; i < contracted.Count; i++)
                {
                    double area = Math.Abs(GetClipperArea(contracted[i]));
                    if (area > bestArea)
                    {
                        best = contracted[i];
                        bestArea = area;
                    }
                }

                return Clipper.CleanPolygon(best, 1.0);
            }
            catch (Exception ex)
            {
                DebugLog("Could not close the expanded outline notches: " + ex.Message);
                return Clipper.CleanPolygon(path, 1.0);
            }
        }

        /// <summary>
        /// Scales by ClipperScale and rounds to integer points, because Clipper works on integer
        /// coordinates; FromClipperPath divides by the same factor to reverse this.
        /// </summary>
        private static List<IntPoint> ToClipperPath(Vector2[] points)
        {
            var path = new List<IntPoint>(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                path.Add(new IntPoint(
                    (long)Math.Round(points[i].x * ClipperScale),
                    (long)Math.Round(points[i].y * ClipperScale)));
            }
            return path;
        }

        private static Vector2[] FromClipperPath(List<IntPoint> path)
        {
            var points = new Vector2[path.Count];
            for (int i = 0; i < path.Count; i++)
            {
                points[i] = new Vector2(path[i].X / ClipperScale, path[i].Y / ClipperScale);
            }
            return points;
        }

        /// <summary>
        /// Shoelace formula on integer points in double precision; the sign shows winding
        /// direction. For example, the unit square (0,0),(1,0),(1,1),(0,1) gives +1 in y-up axes.
        /// </summary>
        private static double GetClipperArea(List<IntPoint> path)
        {
            double area = 0.0;
            for (int i = 0; i < path.Count; i++)
            {
                var current = path[i];
                var next = path[(i + 1) % path.Count];
                area += (double)current.X * next.Y - (double)next.X * current.Y;
            }
            return area * 0.5;
        }

        /// <summary>
        /// Same shoelace formula for float paths, summed in double to limit rounding. Fewer than
        /// three points gives 0, which NormalizeDlcFreeSpriteShapeWinding treats as having no
        /// usable sign.
        /// </summary>
        private static float GetSignedPolygonArea(Vector2[] path)
        {
            if (path == null || path.Length < 3)
            {
                return 0f;
            }

            double area = 0.0;
            for (int i = 0; i < path.Length; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Length];
                area += (double)a.x * b.y - (double)b.x * a.y;
            }
            return (float)(area * 0.5);
        }
    }
}
