/*
 * Keeps state and helpers that cut ranch work while an expansion is active. EnterTileScan and
 * ExitTileScan must be called in pairs. Between them, thread-static caches of fence tiles and
 * tile-list membership let ContainsFence and ContainsTile answer from hash sets, and
 * LimitConstraint caps the scan span. ShouldRunValidation throttles validations per ranch in
 * two-second windows. ShouldRunFenceRefresh folds fence refresh requests from several active
 * ranches into one coroutine, which calls UpdateAllFences by reflection a frame later.
 * RebuildFencePlacementPositions recomputes fence positions directly, and Reset stops pending work
 * and clears the throttles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreSpace
{
    internal static class RanchPerformanceState
    {
        /// <summary>
        /// Throttle state per ranch, keyed by the ranch brain's data ID; entries persist until
        /// Reset.
        /// </summary>
        private static readonly Dictionary<int, ValidationThrottleState> PendingValidations =
            new Dictionary<int, ValidationThrottleState>();
        /// <summary>
        /// Resolved once by reflection; if this is null, ShouldRunFenceRefresh never coalesces and
        /// always returns true.
        /// </summary>
        private static readonly MethodInfo UpdateAllFencesMethod = AccessTools.Method(
            typeof(Interaction_Ranch), "UpdateAllFences");

        /// <summary>
        /// A value above zero means a tile scan is open on this thread; each thread sees its own
        /// copies of these four fields.
        /// </summary>
        [System.ThreadStatic] private static int _scanDepth;
        [System.ThreadStatic] private static Structures_Ranch _scanRanch;
        [System.ThreadStatic] private static HashSet<PlacementRegion.TileGridTile> _scanFenceTiles;
        /// <summary>
        /// Keyed by list instance, since List uses reference equality, so two lists with equal
        /// contents get separate entries.
        /// </summary>
        [System.ThreadStatic] private static Dictionary<List<PlacementRegion.TileGridTile>, TileListMembershipState> _scanTileListMembership;
        /// <summary>
        /// Fetched from StructureManager on first use and reused afterwards.
        /// </summary>
        private static List<StructureBrain.TYPES> _indestructibleRanchStructures;
        /// <summary>
        /// The last usable ranch that asked for a refresh; FindFenceRefreshExecutor falls back to
        /// any usable ranch.
        /// </summary>
        private static Interaction_Ranch _coalescedFenceRefreshExecutor;
        private static Coroutine _coalescedFenceRefreshCoroutine;
        /// <summary>
        /// True from the moment the coroutine starts until it resumes one frame later, so repeated
        /// requests in that frame only bump the count.
        /// </summary>
        private static bool _coalescedFenceRefreshScheduled;
        /// <summary>
        /// True only while UpdateAllFences is being invoked, so requests made during the pass go
        /// straight through instead of being queued again.
        /// </summary>
        private static bool _coalescedFenceRefreshRunning;
        private static int _coalescedFenceRefreshRequestCount;

        /// <summary>
        /// Snapshot of the four thread-static scan fields, returned by EnterTileScan so
        /// ExitTileScan can restore the outer scan.
        /// </summary>
        internal struct TileScanState
        {
            internal int Depth;
            internal Structures_Ranch Ranch;
            internal HashSet<PlacementRegion.TileGridTile> FenceTiles;
            internal Dictionary<List<PlacementRegion.TileGridTile>, TileListMembershipState> TileListMembership;
        }

        internal sealed class TileListMembershipState
        {
            /// <summary>
            /// How many leading entries of the list have already been folded into Tiles.
            /// </summary>
            internal int Count;
            internal HashSet<PlacementRegion.TileGridTile> Tiles;
        }

        private sealed class ValidationThrottleState
        {
            internal float SuppressUntil;
            /// <summary>
            /// Set to -1 by every ranching structure change, which marks that no validation without
            /// a changed structure has run since.
            /// </summary>
            internal float LastValidationAt = -1f;
        }

        /// <summary>
        /// Saves the current scan, then installs fresh caches for this ranch. Nested scans each get
        /// their own sets, and ExitTileScan with the returned value restores the outer one, so the
        /// caller should exit even on failure.
        /// </summary>
        internal static TileScanState EnterTileScan(Structures_Ranch ranch)
        {
            TileScanState previous = new TileScanState
            {
                Depth = _scanDepth,
                Ranch = _scanRanch,
                FenceTiles = _scanFenceTiles,
                TileListMembership = _scanTileListMembership
            };

            _scanDepth++;
            _scanRanch = ranch;
            // The fence set is a snapshot taken here, so fences added later during the scan are
            // not seen by ContainsFence.
            _scanFenceTiles = new HashSet<PlacementRegion.TileGridTile>();
            _scanTileListMembership = new Dictionary<List<PlacementRegion.TileGridTile>, TileListMembershipState>();
            if (ranch?.Fences != null)
            {
                for (int i = 0; i < ranch.Fences.Count; i++)
                {
                    Structures_Ranch.FenceData fence = ranch.Fences[i];
                    if (fence?.Tile != null)
                        _scanFenceTiles.Add(fence.Tile);
                }
            }

            return previous;
        }

        internal static void ExitTileScan(TileScanState previous)
        {
            _scanDepth = previous.Depth;
            _scanRanch = previous.Ranch;
            _scanFenceTiles = previous.FenceTiles;
            _scanTileListMembership = previous.TileListMembership;
        }

        internal static List<StructureBrain.TYPES> GetIndestructibleRanchStructures()
        {
            if (_indestructibleRanchStructures == null)
                _indestructibleRanchStructures = StructureManager.IndestructibleByRanchStructures;
            return _indestructibleRanchStructures;
        }

        internal static bool ContainsFence(Structures_Ranch ranch, PlacementRegion.TileGridTile tile)
        {
            if (ranch == null || tile == null) return false;
            // The cached set is used only for the exact ranch instance the scan was opened for;
            // other ranches, and calls outside a scan, use ranch.ContainsFence.
            if (_scanDepth > 0 && ReferenceEquals(_scanRanch, ranch) && _scanFenceTiles != null)
                return _scanFenceTiles.Contains(tile);
            return ranch.ContainsFence(tile);
        }

        /// <summary>
        /// Inside a scan, caches a HashSet per list on the assumption that lists only grow by
        /// appending. Example: cached at Count 3, the list grows to 5, so only indices 3 and 4 are
        /// added; if it shrinks to 2, the set is rebuilt.
        /// </summary>
        internal static bool ContainsTile(List<PlacementRegion.TileGridTile> tiles, PlacementRegion.TileGridTile tile)
        {
            if (_scanDepth <= 0 || _scanTileListMembership == null)
                return tiles != null && tiles.Contains(tile);
            if (tiles == null) return false;
            // An empty list drops its cache entry, so a later refill is rebuilt from scratch.
            if (tiles.Count == 0)
            {
                _scanTileListMembership.Remove(tiles);
                return false;
            }

            TileListMembershipState state;
            if (!_scanTileListMembership.TryGetValue(tiles, out state) || state == null ||
                state.Tiles == null || tiles.Count < state.Count)
            {
                state = new TileListMembershipState
                {
                    Count = tiles.Count,
                    Tiles = new HashSet<PlacementRegion.TileGridTile>(tiles)
                };
                _scanTileListMembership[tiles] = state;
            }
            else if (tiles.Count > state.Count)
            {
                for (int i = state.Count; i < tiles.Count; i++)
                {
                    if (tiles[i] != null)
                        state.Tiles.Add(tiles[i]);
                }
                state.Count = tiles.Count;
            }

            return state.Tiles.Contains(tile);
        }

        internal static void LimitConstraint(ref Vector2 result)
        {
            // Has no effect outside a scan or when no expansion is active.
            if (_scanDepth <= 0 || !EvenMoreSpaceState.HasActiveExpansion()) return;

            // The configured limit is clamped to 64..512, so a setting of 1000 acts as 512.
            int limit = Mathf.Clamp(EvenMoreSpaceConfig.RanchEnclosureScanLimit.Value, 64, 512);
            float span = Mathf.Abs(result.x) + Mathf.Abs(result.y);
            // The span is |x| + |y|. Example: with limit 256, (-300, 300) has span 600 and becomes
            // (-128, 128); (-100, 100) has span 200 and is kept.
            if (span <= limit) return;

            float halfLimit = limit * 0.5f;
            result = new Vector2(-halfLimit, halfLimit);
        }

        /// <summary>
        /// Returns true when validation should run. Missing data and changes to non-ranching
        /// structures always run. A ranching change runs once and then suppresses further ranching
        /// changes for two seconds.
        /// </summary>
        internal static bool ShouldRunValidation(Interaction_Ranch ranch, StructuresData changedStructure)
        {
            if (ranch == null || !EvenMoreSpaceState.HasActiveExpansion()) return true;
            StructureBrain brain = ranch.Brain as StructureBrain;
            // Without brain data there is no ID to key the throttle, so validation runs.
            if (brain?.Data == null) return true;

            if (changedStructure != null && !StructureManager.RanchingStructures.Contains(changedStructure.Type))
                return true;

            int id = brain.Data.ID;
            float now = Time.realtimeSinceStartup;
            if (!PendingValidations.TryGetValue(id, out ValidationThrottleState state) || state == null)
            {
                state = new ValidationThrottleState();
                PendingValidations[id] = state;
            }

            if (changedStructure != null)
            {
                // Placement/removal is relevant, but a destroy call can emit
                // the same game event repeatedly. Force one validation at the
                // edge of a two-second window instead of revalidating during
                // every animal callback in between.
                if (now < state.SuppressUntil) return false;
                state.SuppressUntil = now + 2f;
                state.LastValidationAt = -1f;
                return true;
            }

            // Calls without a changed structure run once per window. Example: a change at t=0 sets
            // the window to 2 and resets LastValidationAt, so a call at 0.5 runs, a call at 1.0 is
            // skipped, and a call at 2.1 runs and opens a window until 4.1.
            if (now < state.SuppressUntil && state.LastValidationAt >= 0f) return false;
            state.LastValidationAt = now;
            // A call inside a window opened by a change does not extend that window.
            if (now >= state.SuppressUntil)
                state.SuppressUntil = now + 2f;
            return true;
        }

        /// <summary>
        /// Returns false when the request was folded into the shared coroutine, and true when the
        /// caller should refresh itself: a single active ranch, no plugin, a missing method, or a
        /// pass already running.
        /// </summary>
        internal static bool ShouldRunFenceRefresh(Interaction_Ranch ranch)
        {
            if (_coalescedFenceRefreshRunning || !EvenMoreSpaceState.HasActiveExpansion() ||
                UpdateAllFencesMethod == null || !HasMultipleActiveRanches())
                return true;

            EvenMoreSpacePlugin plugin = EvenMoreSpacePlugin.Instance;
            if (plugin == null) return true;
            // An unusable requester still counts toward the request total but is not chosen as
            // executor.
            if (IsUsableRanch(ranch))
                _coalescedFenceRefreshExecutor = ranch;
            _coalescedFenceRefreshRequestCount++;
            if (!_coalescedFenceRefreshScheduled)
            {
                _coalescedFenceRefreshScheduled = true;
                // Existing per-ranch coroutines must run first so every ranch
                // finishes its build or demolition queue. One recalculation at
                // this end event then covers all same-frame requests.
                _coalescedFenceRefreshCoroutine = plugin.StartCoroutine(RunCoalescedFenceRefresh());
            }
            return false;
        }

        /// <summary>
        /// Returns false after filling both lists itself, and true to leave the calculation to the
        /// caller. Fenceable covers every ranch's tiles and surrounding tiles, plus each fence tile
        /// and its four orthogonal neighbours. Touching covers only the surrounding tiles. Both are
        /// de-duplicated by position in first-seen order.
        /// </summary>
        internal static bool RebuildFencePlacementPositions(PlacementRegion region,
            List<Vector2Int> fenceableGridPositions, List<Vector2Int> touchingRanchGridPositions)
        {
            if (region == null ||
                region.StructureType != StructureBrain.TYPES.RANCH_FENCE ||
                !EvenMoreSpaceState.HasActiveExpansion() ||
                fenceableGridPositions == null ||
                touchingRanchGridPositions == null)
            {
                return true;
            }

            long started = Stopwatch.GetTimestamp();
            try
            {
                // Results go into local lists first, so an exception leaves the caller's lists
                // untouched before returning true.
                List<Vector2Int> fenceable = new List<Vector2Int>();
                List<Vector2Int> touching = new List<Vector2Int>();
                HashSet<Vector2Int> fenceableSeen = new HashSet<Vector2Int>();
                HashSet<Vector2Int> touchingSeen = new HashSet<Vector2Int>();

                List<Structures_Ranch> ranches = StructureManager.GetAllStructuresOfType<Structures_Ranch>();
                for (int i = 0; i < ranches.Count; i++)
                {
                    Structures_Ranch ranch = ranches[i];
                    if (ranch == null) continue;
                    AddUniqueTilePositions(ranch.GetRanchTiles(), fenceable, fenceableSeen);
                    List<PlacementRegion.TileGridTile> surrounding = ranch.GetSurroundingRanchTiles();
                    AddUniqueTilePositions(surrounding, fenceable, fenceableSeen);
                    AddUniqueTilePositions(surrounding, touching, touchingSeen);
                }

                int fenceCount = 0;
                // With no ranches the fence pass is skipped, so fenceCount stays 0 and both lists
                // end up empty.
                if (ranches.Count > 0)
                {
                    List<StructureBrain> fences = StructureManager.GetAllStructuresOfType(
                        StructureBrain.TYPES.RANCH_FENCE, true, false);
                    fenceCount = fences.Count;
                    for (int i = 0; i < fences.Count; i++)
                    {
                        StructureBrain fence = fences[i];
                        if (fence == null || fence.Data == null) continue;
                        PlacementRegion.TileGridTile tile =
                            region.GetTileGridTile(fence.Data.GridTilePosition);
                        AddUniqueTilePosition(tile, fenceable, fenceableSeen);
                        // A fence whose position maps to no tile adds nothing;
                        // AddUniqueTilePosition already ignores the null.
                        if (tile == null) continue;

                        // Any neighbour lookup that returns null is skipped by
                        // AddUniqueTilePosition.
                        Vector2Int position = tile.Position;
                        AddUniqueTilePosition(region.GetTileGridTile(
                            new Vector2Int(position.x - 1, position.y)), fenceable, fenceableSeen);
                        AddUniqueTilePosition(region.GetTileGridTile(
                            new Vector2Int(position.x, position.y - 1)), fenceable, fenceableSeen);
                        AddUniqueTilePosition(region.GetTileGridTile(
                            new Vector2Int(position.x, position.y + 1)), fenceable, fenceableSeen);
                        AddUniqueTilePosition(region.GetTileGridTile(
                            new Vector2Int(position.x + 1, position.y)), fenceable, fenceableSeen);
                    }
                }

                // The caller's lists are replaced in place, not reassigned, so references held
                // elsewhere see the new positions.
                fenceableGridPositions.Clear();
                fenceableGridPositions.AddRange(fenceable);
                touchingRanchGridPositions.Clear();
                touchingRanchGridPositions.AddRange(touching);

                // Converts ticks to milliseconds; 20,000 ticks at 10,000,000 ticks per second logs
                // 2.00 ms.
                double duration = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                EvenMoreSpaceState.DebugLog("Rebuilt " + fenceable.Count +
                    " fence placement position(s) for " + ranches.Count + " ranch(es) and " +
                    fenceCount + " fence(s) in " + duration.ToString("0.00") + " ms.");
                return false;
            }
            catch (System.Exception ex)
            {
                if (EvenMoreSpacePlugin.Log != null)
                    EvenMoreSpacePlugin.Log.LogError("Optimized ranch fence position rebuild failed; using the vanilla calculation: " + ex);

                return true;
            }
        }

        private static void AddUniqueTilePositions(List<PlacementRegion.TileGridTile> tiles,
            List<Vector2Int> positions, HashSet<Vector2Int> seen)
        {
            if (tiles == null) return;
            for (int i = 0; i < tiles.Count; i++)
                AddUniqueTilePosition(tiles[i], positions, seen);
        }

        private static void AddUniqueTilePosition(PlacementRegion.TileGridTile tile,
            List<Vector2Int> positions, HashSet<Vector2Int> seen)
        {
            // HashSet.Add returns false for a position already seen, so only the first tile at
            // each position is appended.
            if (tile != null && seen.Add(tile.Position))
                positions.Add(tile.Position);
        }

        private static IEnumerator RunCoalescedFenceRefresh()
        {
            // Let every ranch coroutine from the same event run first. They add
            // structures, flush placement queues, and then each used to run a
            // complete fence recalculation.
            yield return null;

            // The flags and count are cleared before invoking, so any request after this pass ends
            // schedules a new coroutine.
            _coalescedFenceRefreshCoroutine = null;
            _coalescedFenceRefreshScheduled = false;
            int requests = _coalescedFenceRefreshRequestCount;
            _coalescedFenceRefreshRequestCount = 0;
            // The executor is looked up again after the frame delay, because the recorded ranch
            // may have been disabled or unloaded meanwhile.
            Interaction_Ranch ranch = FindFenceRefreshExecutor();
            _coalescedFenceRefreshExecutor = null;
            if (ranch == null)
            {
                EvenMoreSpaceState.DebugLog("Skipped a coalesced ranch fence refresh because the ranch scene unloaded.");
                yield break;
            }

            long started = Stopwatch.GetTimestamp();
            // Set around the invoke so refresh requests made during it are let through; the
            // finally clears it even when the call throws.
            _coalescedFenceRefreshRunning = true;
            try
            {
                UpdateAllFencesMethod.Invoke(ranch, null);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps the method's own exception, so the inner one is logged when
                // present.
                Exception inner = ex.InnerException ?? ex;
                if (EvenMoreSpacePlugin.Log != null)
                    EvenMoreSpacePlugin.Log.LogError("Coalesced ranch fence refresh failed: " + inner);
            }
            catch (Exception ex)
            {
                if (EvenMoreSpacePlugin.Log != null)
                    EvenMoreSpacePlugin.Log.LogError("Coalesced ranch fence refresh failed: " + ex);
            }
            finally
            {
                _coalescedFenceRefreshRunning = false;
            }

            double duration = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            EvenMoreSpaceState.DebugLog("Coalesced " + requests +
                " ranch fence refresh request(s) into one pass (" +
                duration.ToString("0.00") + " ms).");
        }

        /// <summary>
        /// Stops at the second usable ranch; a single usable ranch returns false.
        /// </summary>
        private static bool HasMultipleActiveRanches()
        {
            int count = 0;
            List<Interaction_Ranch> ranches = Interaction_Ranch.Ranches;
            if (ranches == null) return false;
            for (int i = 0; i < ranches.Count; i++)
            {
                if (IsUsableRanch(ranches[i]) && ++count > 1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the recorded requester, then the first usable entry in
        /// Interaction_Ranch.Ranches, and returns null if none is usable.
        /// </summary>
        private static Interaction_Ranch FindFenceRefreshExecutor()
        {
            if (IsUsableRanch(_coalescedFenceRefreshExecutor))
                return _coalescedFenceRefreshExecutor;

            List<Interaction_Ranch> ranches = Interaction_Ranch.Ranches;
            if (ranches != null)
            {
                for (int i = 0; i < ranches.Count; i++)
                {
                    if (IsUsableRanch(ranches[i]))
                        return ranches[i];
                }
            }

            return null;
        }

        private static bool IsUsableRanch(Interaction_Ranch ranch)
        {
            // Usable means active in the hierarchy and holding a brain with data, which
            // ShouldRunValidation and the refresh path both depend on.
            return ranch != null && ranch.gameObject != null && ranch.gameObject.activeInHierarchy &&
                ranch.Brain != null && ((StructureBrain)ranch.Brain).Data != null;
        }

        /// <summary>
        /// The coroutine is stopped only when the plugin instance still exists, but the flags are
        /// cleared regardless so the next request schedules a fresh pass. Thread-static scan state
        /// is not touched.
        /// </summary>
        internal static void Reset()
        {
            EvenMoreSpacePlugin plugin = EvenMoreSpacePlugin.Instance;
            if (_coalescedFenceRefreshCoroutine != null && plugin != null)
                plugin.StopCoroutine(_coalescedFenceRefreshCoroutine);
            _coalescedFenceRefreshExecutor = null;
            _coalescedFenceRefreshCoroutine = null;
            _coalescedFenceRefreshScheduled = false;
            _coalescedFenceRefreshRunning = false;
            _coalescedFenceRefreshRequestCount = 0;
            PendingValidations.Clear();
        }
    }
}
