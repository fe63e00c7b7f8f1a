using System.Collections.Generic;
using UnityEngine;

namespace EvenMoreSpace
{
    /// <summary>
    /// Build mode on an expanded base: an index of the placement grid for tile look-ups, and a
    /// moving window of overlay tiles around the placement cursor in place of one overlay object
    /// per grid tile. With OptimizeExpandedBuildMode off, or no active expansion, every entry point
    /// leaves the game's own code to run.
    /// </summary>
    internal static class BuildModePerformanceState
    {
        private static readonly Dictionary<Vector2Int, int> TileIndex = new Dictionary<Vector2Int, int>();
        private static readonly List<PlacementRegion.TileGridTile> WindowTiles = new List<PlacementRegion.TileGridTile>();
        private static List<PlacementRegion.TileGridTile> _indexedGrid;
        private static int _indexedCount;
        private static bool _gridDirty = true;
        private static PlacementRegion _windowRegion;
        private static Vector2Int _windowCentre;
        private static float _lastPlacementStepAt;

        private static bool Optimizing
        {
            get
            {
                return EvenMoreSpaceConfig.OptimizeExpandedBuildMode != null &&
                    EvenMoreSpaceConfig.OptimizeExpandedBuildMode.Value &&
                    EvenMoreSpaceState.HasActiveExpansion();
            }
        }

        /// <summary>Structures changed, so the index is rebuilt before its next use.</summary>
        internal static void MarkGridDirty()
        {
            _gridDirty = true;
        }

        private static void EnsureIndex(PlacementRegion region)
        {
            // A new fill replaces the grid list, so a different list or length also makes the
            // index stale.
            if (!_gridDirty && ReferenceEquals(_indexedGrid, region.Grid) && _indexedCount == region.Grid.Count) return;
            TileIndex.Clear();
            for (int i = 0; i < region.Grid.Count; i++)
            {
                // The first tile at a position wins, as in the game's front-to-back search.
                if (!TileIndex.ContainsKey(region.Grid[i].Position))
                    TileIndex[region.Grid[i].Position] = i;
            }
            _indexedGrid = region.Grid;
            _indexedCount = region.Grid.Count;
            _gridDirty = false;
        }

        private static Vector2Int ToCell(PlacementRegion region, Vector3 worldPosition)
        {
            Vector3 local = region.transform.InverseTransformPoint(worldPosition);
            return new Vector2Int(Mathf.RoundToInt(local.x), Mathf.RoundToInt(local.y));
        }

        internal static bool TryGetTile(PlacementRegion region, Vector3 worldPosition, out PlacementRegion.TileGridTile tile)
        {
            tile = null;
            if (!Optimizing || region == null || region.Grid == null) return false;
            EnsureIndex(region);
            if (TileIndex.TryGetValue(ToCell(region, worldPosition), out int index))
                tile = region.Grid[index];
            return true;
        }

        /// <summary>
        /// Searches only the cells within maxDistance of the position; ties go to the tile earlier
        /// in the grid, as the game's linear search keeps the first it finds.
        /// </summary>
        internal static bool TryGetClosestTile(PlacementRegion region, Vector3 worldPosition, float maxDistance, out PlacementRegion.TileGridTile tile)
        {
            tile = null;
            if (!Optimizing || region == null || region.Grid == null) return false;
            EnsureIndex(region);
            Vector3 scale = region.transform.lossyScale;
            int reach = Mathf.FloorToInt(maxDistance / Mathf.Max(0.0001f, Mathf.Min(Mathf.Abs(scale.x), Mathf.Abs(scale.y)))) + 1;
            Vector2Int centre = ToCell(region, worldPosition);
            float best = maxDistance * maxDistance;
            int bestIndex = -1;
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dy = -reach; dy <= reach; dy++)
                {
                    if (!TileIndex.TryGetValue(new Vector2Int(centre.x + dx, centre.y + dy), out int index)) continue;
                    Vector3 offset = region.Grid[index].WorldPosition - worldPosition;
                    float distance = offset.x * offset.x + offset.y * offset.y;
                    if (distance < best || (distance == best && (bestIndex < 0 || index < bestIndex)))
                    {
                        best = distance;
                        bestIndex = index;
                    }
                }
            }
            if (bestIndex >= 0) tile = region.Grid[bestIndex];
            return true;
        }

        /// <summary>Returns false when the window's overlays replaced the game's per-tile ones.</summary>
        internal static bool PlaceWindowTiles(PlacementRegion region)
        {
            if (!Optimizing || region == null) return true;
            _windowRegion = region;
            _lastPlacementStepAt = Time.unscaledTime;
            MoveWindow(region, ToCell(region, region.PlacementPosition));
            return false;
        }

        internal static void FollowCursor(PlacementRegion region)
        {
            if (!Optimizing || region == null || region != _windowRegion) return;
            Vector2Int cell = ToCell(region, region.PlacementPosition);
            if (cell != _windowCentre) MoveWindow(region, cell);
        }

        /// <summary>
        /// Overlays leaving the window are destroyed and those entering it are made, so the overlay
        /// count never exceeds the tiles within BuildTileWindowRadius of the cursor.
        /// </summary>
        private static void MoveWindow(PlacementRegion region, Vector2Int centre)
        {
            EnsureIndex(region);
            _windowCentre = centre;
            int radius = EvenMoreSpaceConfig.BuildTileWindowRadius.Value;
            WindowTiles.Clear();
            HashSet<PlacementRegion.TileGridTile> inWindow = new HashSet<PlacementRegion.TileGridTile>();
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    if (dx * dx + dy * dy > radius * radius) continue;
                    if (TileIndex.TryGetValue(new Vector2Int(centre.x + dx, centre.y + dy), out int index))
                    {
                        WindowTiles.Add(region.Grid[index]);
                        inWindow.Add(region.Grid[index]);
                    }
                }
            }

            List<PlacementRegion.TileGridTile> leaving = new List<PlacementRegion.TileGridTile>();
            foreach (KeyValuePair<PlacementRegion.TileGridTile, GameObject> overlay in region.TileObjects)
            {
                if (!inWindow.Contains(overlay.Key)) leaving.Add(overlay.Key);
            }
            for (int i = 0; i < leaving.Count; i++)
            {
                if (region.TileObjects[leaving[i]] != null) Object.Destroy(region.TileObjects[leaving[i]]);
                region.TileObjects.Remove(leaving[i]);
            }
            for (int i = 0; i < WindowTiles.Count; i++)
            {
                if (!region.TileObjects.ContainsKey(WindowTiles[i]))
                    region.TileObjects[WindowTiles[i]] = region.CreateTileObject(WindowTiles[i]);
            }
        }

        internal static List<PlacementRegion.TileGridTile> GetAvailabilityTiles(PlacementRegion region)
        {
            return Optimizing && region != null && region == _windowRegion ? WindowTiles : region.Grid;
        }

        /// <summary>
        /// Every placement step passes through here, which is how CleanupInterruptedOverlay knows
        /// that placement is still running.
        /// </summary>
        internal static void RunMouseCameraStep(PlacementRegion region)
        {
            if (region == _windowRegion) _lastPlacementStepAt = Time.unscaledTime;
            region.UpdateMouseAndCamera();
        }

        internal static void ReleaseWindow(PlacementRegion region)
        {
            if (ReferenceEquals(_windowRegion, null) || (region != null && region != _windowRegion)) return;
            // A destroyed region took its overlays with it; only the window's own record is left.
            if (_windowRegion != null)
            {
                foreach (GameObject overlay in _windowRegion.TileObjects.Values)
                {
                    if (overlay != null) Object.Destroy(overlay);
                }
                _windowRegion.TileObjects.Clear();
            }
            _windowRegion = null;
            WindowTiles.Clear();
        }

        /// <summary>
        /// A placement that stopped without leaving build mode (its coroutine ended with the
        /// scene, or the region went inactive) takes no steps; after a second its window goes.
        /// </summary>
        internal static void CleanupInterruptedOverlay()
        {
            if (ReferenceEquals(_windowRegion, null) || Time.unscaledTime - _lastPlacementStepAt <= 1f) return;
            EvenMoreSpacePlugin.Log.LogInfo("Removed the build overlay window of an interrupted placement.");
            ReleaseWindow(null);
        }

        internal static void Reset()
        {
            ReleaseWindow(null);
            TileIndex.Clear();
            _indexedGrid = null;
            _indexedCount = 0;
            _gridDirty = true;
        }
    }
}
