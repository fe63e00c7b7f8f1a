using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Spine.Unity;
using UnityEngine;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        private static readonly FieldInfo LandSlotsField = AccessTools.Field(typeof(DLCLandController), "landSlots");
        private static readonly FieldInfo DLCLandEnabledField = AccessTools.Field(typeof(DLCLandController), "dlcLandEnabled");
        private static readonly FieldInfo DLCLandDisabledField = AccessTools.Field(typeof(DLCLandController), "dlcLandDisabled");
        private static readonly FieldInfo LandIndexField = AccessTools.Field(typeof(Interaction_PurchaseLand), "landIndex");
        private static readonly FieldInfo IsRevealedField = AccessTools.Field(typeof(Interaction_PurchaseLand), "isRevealed");
        private static readonly FieldInfo IntroConvoField = AccessTools.Field(typeof(Interaction_PurchaseLand), "introConvo");
        private static readonly FieldInfo SpineField = AccessTools.Field(typeof(Interaction_PurchaseLand), "spine");
        private static readonly FieldInfo CameraTargetField = AccessTools.Field(typeof(Interaction_PurchaseLand), "cameraTarget");
        private static readonly FieldInfo CostTypeField = AccessTools.Field(typeof(Interaction_PurchaseLand), "costType");
        private static readonly FieldInfo CostField = AccessTools.Field(typeof(Interaction_PurchaseLand), "cost");
        private static readonly FieldInfo GroundValidationColliderField = AccessTools.Field(typeof(BiomeBaseManager), "groundValidationCollider");
        private static readonly MethodInfo SetGroundValidationColliderMethod = AccessTools.Method(typeof(BiomeBaseManager), "SetGroundValidationCollider");
        private static readonly FieldInfo OnboardingDlcBridgeField = AccessTools.Field(typeof(Onboarding), "dlcBridge");
        private static readonly FieldInfo OnboardingBaseExpansionSignField = AccessTools.Field(typeof(Onboarding), "baseExpansionSign");
        private static readonly MethodInfo OnboardingDlcBridgeColliderGetter = AccessTools.PropertyGetter(typeof(Onboarding), "DlcBridgeCollider");

        private static readonly List<SuppressedGameObjectState> SuppressedDlcFreeScenery = new List<SuppressedGameObjectState>();
        private static readonly List<HiddenConnectorColliderState> HiddenConnectorColliders = new List<HiddenConnectorColliderState>();
        private static readonly List<Renderer> HiddenConnectorRenderers = new List<Renderer>();

        /// <summary>
        /// The step count ApplyExpansionToCurrentBase builds for while it runs; -1 means the
        /// stored count is used.
        /// </summary>
        private static int _stepsOverride = -1;
        private static int _extraStepsCacheSaveSlot;
        private static int _extraStepsCacheMaximum;

        internal static void DebugLog(string message)
        {
            if (EvenMoreSpaceConfig.DebugLogging == null || !EvenMoreSpaceConfig.DebugLogging.Value || EvenMoreSpacePlugin.Log == null) return;
            EvenMoreSpacePlugin.Log.LogInfo("[Debug] " + message);
        }

        private static int GetPrivateInt(FieldInfo field, object target, int fallback)
        {
            if (field == null || target == null) return fallback;
            object value = field.GetValue(target);
            return value is int number ? number : fallback;
        }

        private static void SetPrivateBool(FieldInfo field, object target, bool value)
        {
            if (field == null || target == null) return;
            field.SetValue(target, value);
        }

        private static InventoryItem.ITEM_TYPE GetPrivateCostType(Interaction_PurchaseLand interaction)
        {
            if (CostTypeField == null || interaction == null) return InventoryItem.ITEM_TYPE.LOG;
            object value = CostTypeField.GetValue(interaction);
            return value is InventoryItem.ITEM_TYPE type ? type : InventoryItem.ITEM_TYPE.LOG;
        }

        /// <summary>
        /// The price of the next plot: the final vanilla mole's cost with UseVanillaMoleCost, else
        /// ExtraMoleCost, plus CostIncreasePerCompletedRow for every completed row of three.
        /// </summary>
        internal static int GetMoleCostForStep(Interaction_PurchaseLand interaction, int completedSteps)
        {
            int baseCost = EvenMoreSpaceConfig.ExtraMoleCost.Value;
            if (EvenMoreSpaceConfig.UseVanillaMoleCost.Value)
                baseCost = GetPrivateInt(CostField, interaction != null ? interaction : GetFinalVanillaMole(), baseCost);
            int completedRows = Mathf.Max(0, completedSteps) / 3;
            return baseCost + completedRows * EvenMoreSpaceConfig.CostIncreasePerCompletedRow.Value;
        }

        /// <summary>
        /// The template mole in the second-to-last slot's land: the final vanilla mole, whose price
        /// the DLC-free cairn charges when it has no mole of its own to read.
        /// </summary>
        private static Interaction_PurchaseLand GetFinalVanillaMole()
        {
            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length < 2 || slots[slots.Length - 2] == null || slots[slots.Length - 2].Land == null) return null;
            return slots[slots.Length - 2].Land.GetComponentInChildren<Interaction_PurchaseLand>(true);
        }

        private static string FormatPlotPrice(int cost, InventoryItem.ITEM_TYPE costType)
        {
            return cost <= 0 ? "free" : cost + " " + costType;
        }

        private static void UpdateMoleDisplayedCost(Interaction_PurchaseLand interaction, int completedSteps)
        {
            if (interaction == null) return;
            interaction.label = "Purchase extra land (" +
                FormatPlotPrice(GetMoleCostForStep(interaction, completedSteps), GetPrivateCostType(interaction)) + ")";
        }

        internal static string GetDlcFreeExpansionLabel()
        {
            return "Expand the base (" + FormatPlotPrice(GetMoleCostForStep(null, GetExtraSteps()), InventoryItem.ITEM_TYPE.LOG) + ")";
        }

        private static void SetMoleVisibilityForLimit(Interaction_PurchaseLand interaction, bool limitReached)
        {
            if (interaction == null) return;
            interaction.Interactable = !limitReached;
            interaction.ForceShown = !limitReached;
            interaction.gameObject.SetActive(!limitReached);
        }

        /// <summary>The refusal feedback: a short camera shake and the negative sting.</summary>
        private static void ShakePlayer(StateMachine state)
        {
            if (CameraManager.instance != null)
                CameraManager.instance.ShakeCameraForDuration(0.3f, 0.4f, 0.25f, false);
            if (state != null)
                PlayAudio("event:/ui/negative_feedback", state.transform.position);
        }

        private static void PlayAudio(string eventPath, Vector3 position)
        {
            if (AudioManager.Instance != null)
                AudioManager.Instance.PlayOneShot(eventPath, position);
        }

        /// <summary>Brings every player to just below the moved mole or cairn, facing its plot.</summary>
        private static void MovePlayersNear(Vector3 position)
        {
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player != null)
                    player.transform.position = new Vector3(position.x, position.y - 1.5f, player.transform.position.z);
            }
        }

        private static void SafePlayMoleAnimation(SkeletonAnimation spine, string animation, string next)
        {
            if (spine == null || spine.AnimationState == null) return;
            try
            {
                spine.AnimationState.SetAnimation(0, animation, animation == next);
                if (animation != next)
                    spine.AnimationState.AddAnimation(0, next, true, 0f);
            }
            catch (Exception ex)
            {
                DebugLog("Could not play mole animation " + animation + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A flood fill starts from empty tiles, so every base structure is put back on the tile it
        /// stands on.
        /// </summary>
        private static void ReAddStructuresToPlacementGrid()
        {
            PlacementRegion region = PlacementRegion.Instance;
            if (region == null) return;
            List<StructureBrain> structures = StructureManager.Brains;
            for (int i = 0; i < structures.Count; i++)
            {
                if (structures[i] != null && structures[i].Data != null && structures[i].Data.Location == FollowerLocation.Base)
                    region.AddStructureToGrid(structures[i].Data);
            }
        }

        private static void ClearChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// When the base room comes up on load: a collider the game's own combine already
        /// expanded is kept (geometryAlreadyApplied), and plots never populated get their weeds
        /// and rubble.
        /// </summary>
        internal static void ApplyExpansionOnBaseLoad()
        {
            if (EvenMoreSpaceConfig.Enabled.Value && GetExtraSteps() > 0)
                ApplyExpansionToCurrentBase(false, -1, true);
            SchedulePopulationBackfill();
        }

        /// <summary>
        /// The game's own fill stops at its fixed limit, short of the extra plots. With an active
        /// expansion this fills instead, iteratively from the region's centre over every tile
        /// inside its outline, capped at MinimumTileCap but never below the edition's minimum.
        /// Returns false when the game's fill should run.
        /// </summary>
        internal static bool TryExpandedFloodFill(PlacementRegion region)
        {
            if (region == null || region.polygonCollider2D == null || !HasActiveExpansion()) return false;
            int cap = Mathf.Max(EvenMoreSpaceConfig.MinimumTileCap.Value, EvenMoreSpaceConfig.PresetMinimumTileCap);
            List<PlacementRegion.TileGridTile> grid = new List<PlacementRegion.TileGridTile>();
            HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
            Queue<Vector2Int> open = new Queue<Vector2Int>();
            open.Enqueue(new Vector2Int(0, 0));
            while (open.Count > 0 && grid.Count < cap)
            {
                Vector2Int cell = open.Dequeue();
                if (!seen.Add(cell)) continue;
                Vector3 world = region.transform.TransformPoint(new Vector3(cell.x, cell.y, 0f));
                if (!IsWalkableWorldPoint(region.polygonCollider2D, world)) continue;
                grid.Add(new PlacementRegion.TileGridTile { Position = cell, WorldPosition = world });
                open.Enqueue(new Vector2Int(cell.x + 1, cell.y));
                open.Enqueue(new Vector2Int(cell.x - 1, cell.y));
                open.Enqueue(new Vector2Int(cell.x, cell.y + 1));
                open.Enqueue(new Vector2Int(cell.x, cell.y - 1));
            }
            region.Grid = grid;
            LastFloodFillSucceeded = open.Count == 0;
            if (!LastFloodFillSucceeded)
                EvenMoreSpacePlugin.Log.LogWarning("The placement grid reached its cap of " + cap + " tile(s) before covering the expanded base.");
            else
                DebugLog("Flood-filled " + grid.Count + " placement tile(s) over the expanded base.");
            return true;
        }

        /// <summary>
        /// Followers are never sent to a resource the expansion force-removed from a connector
        /// opening, nor, on an expanded base, to one standing outside the room outline.
        /// </summary>
        internal static bool IsResourceTaskAllowed(StructureBrain resource)
        {
            if (resource == null || resource.Data == null || resource.ForceRemoved) return false;
            if (!HasActiveExpansion()) return true;
            return IsWalkableWorldPoint(_lastExpansionCollider, resource.Data.Position);
        }

        /// <summary>
        /// Rubble on an extra plot whose work spot falls off that plot is worked from the rubble's
        /// own position, so the follower is not sent past the plot's edge.
        /// </summary>
        internal static Vector3 GetRubbleWorkPosition(Structures_Rubble rubble, Vector3 destination)
        {
            if (rubble == null || rubble.Data == null || !IsInsideModdedPlot(rubble.Data.Position) || IsInsideModdedPlot(destination))
                return destination;
            return rubble.Data.Position;
        }
    }
}
