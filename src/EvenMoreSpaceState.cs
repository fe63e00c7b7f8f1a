/*
 * Decides, for each save slot, whether the base can grow past the game's own land slots, which
 * route sells the extra plots, and how many plots exist. Per-slot counters and flags live in
 * PlayerPrefs under keys built from a canonical slot number. The extra-step count is also cached
 * in memory until the slot or the configured maximum changes. Predicates read DataManager fields
 * plus these flags to choose between extending the vanilla land slots and building custom
 * geometry. A mole purchase interaction is cloned, moved and kept usable until the cap is reached,
 * then hidden, while handoffs run as plugin coroutines guarded by scheduled flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;

namespace EvenMoreSpace
{
    internal static partial class EvenMoreSpaceState
    {
        /// <summary>
        /// Returned by GetVanillaMaxLandIndex when no land slot array can be read from the
        /// controller.
        /// </summary>
        private const int FallbackVanillaMaxLandIndex = 2;
        private const int DlcFreePopulationRevision = 1;

        private const string GroundRootName = "EvenMoreSpace Ground";
        private const string FreeGroundShapeRootName = "EvenMoreSpace DLC-Free Ground Shape";
        /// <summary>
        /// EnsureExtraMoleExists searches loaded objects for this name, so a clone made earlier is
        /// reused instead of being cloned again.
        /// </summary>
        private const string PersistentMoleName = "EvenMoreSpace Persistent Mole";
        private const string FreeExpansionMarkerName = "EvenMoreSpace Base Expansion Cairn";
        private const string BackgroundDecorRootName = "EvenMoreSpace Background Decor";
        private const string PlotWallRootName = "EvenMoreSpace Plot Walls";
        private const float PlotBackdropReach = 16f;
        private const int MaxPlotWallClones = 4000;
        private const int BackdropMirrorMargin = 8;
        private const float InteriorBackdropMaxSize = 6f;
        private const string ConnectorBridgeRootName = "EvenMoreSpace Connector Bridges";
        private const string WoolhavenHoopRootPrefix = "Hoop_Pillar_Symbol_1";
        private const float ClipperScale = 1000f;
        private const float SegmentJoinOverlap = 0.35f;
        private const float ConnectorClearWidth = 6f;
        private const float ConnectorClearHeight = 6f;
        private const float SuppressedConnectorBorderHeight = 0.01f;
        private const float ConnectorApproachWidth = 9f;
        private const float ConnectorApproachHeight = 16f;
        private const float SceneryBaseLift = 0.25f;
        private const float PlotSceneryEdgeReach = 2.5f;
        private const int MaxFirstConnectorSceneryRenderers = 1024;
        private const int MaxConnectorSceneryRenderersPerOpening = 128;

        private static bool _applying;
        /// <summary>
        /// Set while FinalMoleHandoff is running. It blocks a second schedule and stops
        /// EnsureExtraMoleExists from restoring a mole in the middle of the handoff.
        /// </summary>
        private static bool _finalMoleHandoffScheduled;
        private static bool _populationBackfillScheduled;
        private static bool _delayedVisualRepairScheduled;
        /// <summary>
        /// Guards ScheduleDlcFreeMoleHandoff so only one handoff coroutine is started at a time.
        /// </summary>
        private static bool _dlcFreeMoleHandoffScheduled;
        /// <summary>
        /// Makes each missing-template error log once, until a template is found again and the flag
        /// is reset.
        /// </summary>
        private static bool _moleTemplateWarningLogged;
        private static bool _prematureMoleHandoffRepairLogged;
        private static int _placementGridRepairAttempts;
        private static float _nextPlacementGridRepairAt;
        /// <summary>
        /// Marks _dlcFreeMoleHandoffPosition as a one-shot target. KeepFinalMoleAlive uses it once
        /// and then clears this flag.
        /// </summary>
        private static bool _hasDlcFreeMoleHandoffPosition;
        private static Vector3 _dlcFreeMoleHandoffPosition;
        /// <summary>
        /// Cached result of GetExtraSteps. It is only trusted while the cached save slot and
        /// maximum still match, and ClearSaveSlotState invalidates it.
        /// </summary>
        private static int _extraStepsCacheValue;
        private static bool _extraStepsCacheValid;
        /// <summary>
        /// DLC authentication result, cached for two seconds of unscaled time by
        /// HasAuthenticatedMajorDlc.
        /// </summary>
        private static bool _majorDlcAuthenticationCacheValid;
        private static bool _majorDlcAuthenticationCacheValue;
        private static float _majorDlcAuthenticationCacheExpiresAt;
        /// <summary>
        /// HasActiveExpansion needs this to be non-null, in addition to
        /// LastGeometryExpansionSucceeded.
        /// </summary>
        private static PolygonCollider2D _lastExpansionCollider;
        private static Vector2[] _lastAddedSegmentLocalPath;
        private static Bounds _lastAddedSegmentWorldBounds;
        /// <summary>
        /// The single mole interaction the mod keeps alive, hides or repositions.
        /// KeepFinalMoleAlive and HideExtraMole both record the mole here.
        /// </summary>
        private static Interaction_PurchaseLand _persistentMole;
        private static FreeExpansionInteraction _freeExpansionMarker;
        private static GameObject _suppressedDlcEntranceBridge;
        private static GameObject _suppressedDlcEntranceBlockingCollider;
        private static bool _suppressedDlcEntranceBlockingColliderActive;
        private static GameObject _suppressedBaseExpansionSign;
        private static bool _connectorColliderGraphDirty;
        private static Bounds _connectorColliderGraphBounds;
        private static SpriteShapeController _landSpriteShape;
        private static List<SpriteShapePointSnapshot> _originalSpriteShapePoints;
        private static Texture2D _freeGroundTexture;
        private static Sprite _freeGroundSprite;
        private static Texture2D _freeMarkerTexture;
        private static Sprite _freeMarkerSprite;
        private static SpriteShapeController _freeBaseSpriteShape;
        private static List<SpriteShapePointSnapshot> _originalFreeSpriteShapePoints;
        private static bool _freeBaseSpriteShapeExpanded;
        private static int _originalFreeSpriteShapeSortingOrder;
        private static bool _freeBaseSpriteShapeSortingCaptured;
        private static GameObject _freeGroundShapeRoot;

        private static GameObject _groundRoot;
        private static GameObject _backgroundDecorRoot;
        private static GameObject _plotWallRoot;
        private static GameObject _connectorBridgeRoot;

        internal static bool LastFloodFillSucceeded { get; private set; }
        internal static bool LastGeometryExpansionSucceeded { get; private set; }

        /// <summary>
        /// Requires the mod to be enabled and IsWoolhavenActive. It is then true once onboarding is
        /// done, any land has been purchased, or the offering value is 2 or more or negative.
        /// Example: offering 1, LandPurchased -1 and not onboarded gives false.
        /// </summary>
        internal static bool IsVanillaBaseExpansionEventActive()
        {
            if (!EvenMoreSpaceConfig.Enabled.Value || !IsWoolhavenActive()) return false;
            if (DataManager.Instance.OnboardedBaseExpansion || DataManager.Instance.LandPurchased >= 0)
                return true;
            int yngyaOffering = DataManager.Instance.YngyaOffering;
            return yngyaOffering >= 2 || yngyaOffering < 0;
        }

        /// <summary>
        /// MAJOR_DLC is required. An offering of 2 or more, or a negative one, is enough on its
        /// own. Otherwise the slot must not carry the DLC-free origin flag, so a slot that began on
        /// the DLC-free route stays inactive until the offering reaches 2.
        /// </summary>
        private static bool IsWoolhavenActive()
        {
            if (DataManager.Instance == null || !DataManager.Instance.MAJOR_DLC) return false;
            int yngyaOffering = DataManager.Instance.YngyaOffering;
            if (yngyaOffering >= 2 || yngyaOffering < 0)
                return true;
            return !HasDlcFreeOrigin()
                && (DataManager.Instance.OnboardedBaseExpansion || DataManager.Instance.LandPurchased >= 0);
        }

        /// <summary>
        /// Only a negative offering counts here, which is narrower than IsWoolhavenActive.
        /// </summary>
        private static bool IsFullWoolhavenWorldActive()
        {
            return DataManager.Instance != null
                && DataManager.Instance.MAJOR_DLC
                && DataManager.Instance.YngyaOffering < 0;
        }

        /// <summary>
        /// Uses the canonical slot, so slots 3 and 13 share one flag.
        /// </summary>
        private static string GetDlcFreeOriginKey(int saveSlot)
        {
            return "EvenMoreSpace.DlcFreeOrigin.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        /// <summary>
        /// Only a stored value of exactly 1 counts; a missing key reads as 0.
        /// </summary>
        private static bool HasDlcFreeOrigin()
        {
            return PlayerPrefs.GetInt(GetDlcFreeOriginKey(SaveAndLoad.SAVE_SLOT), 0) == 1;
        }

        /// <summary>
        /// Write-once. When the flag is already set, it returns without writing or saving.
        /// </summary>
        private static void MarkDlcFreeOrigin()
        {
            if (HasDlcFreeOrigin()) return;
            PlayerPrefs.SetInt(GetDlcFreeOriginKey(SaveAndLoad.SAVE_SLOT), 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// True when Woolhaven is active, extra plots already exist, the mole route has not been
        /// switched on, and the slot either began DLC-free or has no vanilla land purchase
        /// (LandPurchased below 0).
        /// </summary>
        private static bool HasDlcFreeProgressPendingHandoff()
        {
            return IsWoolhavenActive()
                && GetExtraSteps() > 0
                && !IsDlcFreeMoleRoute()
                && (HasDlcFreeOrigin() || DataManager.Instance.LandPurchased < 0);
        }

        private static bool HasDlcFreeMoleRouteFlag()
        {
            return PlayerPrefs.GetInt(GetDlcFreeMoleRouteKey(SaveAndLoad.SAVE_SLOT), 0) == 1;
        }

        /// <summary>
        /// The stored flag alone is not enough. If the extra steps drop to 0 or Woolhaven is
        /// inactive, the route reads false even though the key remains.
        /// </summary>
        internal static bool IsDlcFreeMoleRoute()
        {
            return IsWoolhavenActive() && GetExtraSteps() > 0 && HasDlcFreeMoleRouteFlag();
        }

        /// <summary>
        /// The mole route short-circuits to true. Otherwise the vanilla event must be active and
        /// LandPurchased must reach the last slot index. Example: with four land slots the max
        /// index is 3, so LandPurchased 3 means ready.
        /// </summary>
        internal static bool IsReadyForExtraExpansion()
        {
            if (!EvenMoreSpaceConfig.Enabled.Value || DataManager.Instance == null) return false;
            if (IsDlcFreeMoleRoute()) return true;
            if (!IsVanillaBaseExpansionEventActive()) return false;
            return DataManager.Instance.LandPurchased >= GetVanillaMaxLandIndex();
        }

        /// <summary>
        /// Only offered while Woolhaven is not active. It also needs the base room's first piece to
        /// exist, because that piece is what the custom geometry extends.
        /// </summary>
        internal static bool IsDlcFreeExpansionAvailable()
        {
            if (!EvenMoreSpaceConfig.Enabled.Value || DataManager.Instance == null || IsWoolhavenActive()) return false;
            return BiomeBaseManager.Instance != null
                && BiomeBaseManager.Instance.Room != null
                && BiomeBaseManager.Instance.Room.Pieces != null
                && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                && BiomeBaseManager.Instance.Room.Pieces[0] != null;
        }

        /// <summary>
        /// True on any of three routes: the DLC-free marker is available, the slot has switched to
        /// the mole route, or DLC-free progress is still waiting for its handoff.
        /// </summary>
        internal static bool UsesDlcFreeCustomGeometry()
        {
            return IsDlcFreeExpansionAvailable()
                || IsDlcFreeMoleRoute()
                || HasDlcFreeProgressPendingHandoff();
        }

        /// <summary>
        /// Needs at least one extra step and the DLC-free origin flag. It also needs either a
        /// custom-geometry route or the raw mole-route flag, so a slot that started DLC-free is not
        /// also given vanilla land slots.
        /// </summary>
        internal static bool ShouldSuppressVanillaLandSlotActivation()
        {
            return EvenMoreSpaceConfig.Enabled.Value
                && GetExtraSteps() > 0
                && HasDlcFreeOrigin()
                && (UsesDlcFreeCustomGeometry() || HasDlcFreeMoleRouteFlag());
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits in order, so each later member access only runs
        /// after the earlier null checks have passed. Ends by requiring the land slot array to be
        /// readable.
        /// </summary>
        private static bool IsBaseExpansionSceneReady()
        {
            return BiomeBaseManager.Instance != null
                && BiomeBaseManager.Instance.Room != null
                && BiomeBaseManager.Instance.Room.Pieces != null
                && BiomeBaseManager.Instance.Room.Pieces.Count > 0
                && BiomeBaseManager.Instance.Room.Pieces[0] != null
                && BiomeBaseManager.Instance.Room.Pieces[0].Collider != null
                && BiomeBaseManager.Instance.CachedColliderPoints != null
                && DLCLandController.Instance != null
                && GetLandSlots() != null;
        }

        /// <summary>
        /// Returns true when there is nothing to do: no custom geometry, no extra steps, or an
        /// expansion already active. Returns false while the scene is not ready, so the caller can
        /// try again. Otherwise it returns whether applying the expansion succeeded.
        /// </summary>
        internal static bool EnsureDlcFreeCustomGeometry()
        {
            if (!UsesDlcFreeCustomGeometry() || GetExtraSteps() <= 0 || HasActiveExpansion()) return true;
            if (!IsBaseExpansionSceneReady()) return false;
            return ApplyExpansionToCurrentBase(false, -1, false);
        }

        /// <summary>
        /// Custom geometry takes priority. The vanilla DLC path applies only when it is not in use,
        /// the expansion is ready, and at least one land slot exists.
        /// </summary>
        private static bool UsesVanillaDlcGeometry()
        {
            if (UsesDlcFreeCustomGeometry()) return false;
            if (!IsReadyForExtraExpansion() || DLCLandController.Instance == null) return false;
            DLCLandController.LandSlot[] slots = GetLandSlots();
            return slots != null && slots.Length > 0;
        }

        private static bool IsExpansionReadyForGeometry()
        {
            return IsReadyForExtraExpansion() || IsDlcFreeExpansionAvailable();
        }

        /// <summary>
        /// Never true while the DLC-free marker route is available. The land index is read by
        /// reflection, and the -999 default keeps an unreadable index from ever reaching the
        /// threshold.
        /// </summary>
        internal static bool IsExtraMole(Interaction_PurchaseLand interaction)
        {
            if (IsDlcFreeExpansionAvailable()) return false;
            if (!IsReadyForExtraExpansion() || interaction == null) return false;
            return GetPrivateInt(LandIndexField, interaction, -999) >= GetVanillaMaxLandIndex();
        }

        /// <summary>
        /// Example: four slots give max index 3. A mole with index 3 clicked while LandPurchased is
        /// 2 is the final vanilla purchase; at LandPurchased 3 it is not.
        /// </summary>
        internal static bool IsFinalVanillaMolePurchase(Interaction_PurchaseLand interaction)
        {
            if (!EvenMoreSpaceConfig.Enabled.Value || IsDlcFreeExpansionAvailable()
                || !IsVanillaBaseExpansionEventActive() || interaction == null
                || DataManager.Instance == null) return false;
            // Checked last because it may call into the game's authentication, which is cached for
            // two seconds.
            if (!HasAuthenticatedMajorDlc()) return false;

            // Wait until vanilla's own purchase counter is one step short of the last slot.
            int maxDlcIndex = GetVanillaMaxLandIndex();
            int interactionLandIndex = GetPrivateInt(LandIndexField, interaction, -999);
            return interactionLandIndex >= maxDlcIndex
                && DataManager.Instance.LandPurchased == maxDlcIndex - 1;
        }

        /// <summary>
        /// Ignores the call if a handoff is already pending, if this is not the final purchase, or
        /// if there is no plugin instance to run the coroutine.
        /// </summary>
        internal static void ScheduleFinalMoleHandoff(Interaction_PurchaseLand interaction)
        {
            if (_finalMoleHandoffScheduled || !IsFinalVanillaMolePurchase(interaction)
                || EvenMoreSpacePlugin.Instance == null) return;

            _finalMoleHandoffScheduled = true;
            EvenMoreSpacePlugin.Instance.StartCoroutine(FinalMoleHandoff(interaction));
            DebugLog("Scheduled final vanilla mole handoff.");
        }

        private static IEnumerator FinalMoleHandoff(Interaction_PurchaseLand original)
        {
            // Preserve the vanilla payment/replace presentation before materializing an extra
            // plot. Only after it reaches that vanilla's completion branch do we route the work.
            // This starts inside the OnInteract prefix, before vanilla's own body has begun the
            // purchase, so one frame passes before the flag is read.
            yield return null;
            // Waits for as long as the vanilla purchase is still in progress. The loop also ends
            // if the interaction is destroyed, which the next check handles.
            while (original != null && original.IsPushedNotFinished)
                yield return null;
            // If the interaction was destroyed, the flag is cleared so a later purchase can
            // schedule again.
            if (original == null)
            {
                _finalMoleHandoffScheduled = false;
                yield break;
            }

            // Asks the geometry code for one step more than the current stored count.
            bool addedExpansion = ApplyExpansionToCurrentBase(false, GetExtraSteps() + 1, false);
            // On failure the mole route is not switched on and the flag is cleared, so a later
            // purchase can retry.
            if (!addedExpansion)
            {
                _finalMoleHandoffScheduled = false;
                EvenMoreSpacePlugin.Log.LogWarning("Could not create the extra plot after vanilla finished the yard purchase; leaving the vanilla sequence untouched.");
                yield break;
            }

            // From here on, IsDlcFreeMoleRoute reads true whenever extra steps are above 0.
            SetDlcFreeMoleRoute(true);

            // Give the mod's sign/plot one render frame before dismissing the last vanilla clone.
            // This avoids a brief world-edge frame while the player is still at the base door.
            yield return new WaitForSecondsRealtime(0.45f);
            // Read before HideExtraMole so the landed state is known before the deactivation
            // scheduled for the next frame.
            bool finalPlotAlreadyLanded = _persistentMole != null && _persistentMole.Landed;
            HideExtraMole(_persistentMole);
            if (finalPlotAlreadyLanded && GetExtraSteps() >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
                SetMoleVisibilityForLimit(_persistentMole, true);
            // Cleared only after the wait, so EnsureExtraMoleExists does not restore a mole during
            // the delay.
            _finalMoleHandoffScheduled = false;
        }

        /// <summary>
        /// The last slot index. Example: three slots give 2, the same value as the fallback.
        /// </summary>
        internal static int GetVanillaMaxLandIndex()
        {
            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots != null && slots.Length > 0) return slots.Length - 1;
            return FallbackVanillaMaxLandIndex;
        }

        /// <summary>
        /// The field is read by reflection. The `as` cast yields null if the value is not a
        /// LandSlot array.
        /// </summary>
        internal static DLCLandController.LandSlot[] GetLandSlots()
        {
            if (DLCLandController.Instance == null || LandSlotsField == null) return null;
            return LandSlotsField.GetValue(DLCLandController.Instance) as DLCLandController.LandSlot[];
        }

        /// <summary>
        /// A cache hit requires the same save slot and the same configured maximum. The cached
        /// value is clamped again anyway.
        /// </summary>
        internal static int GetExtraSteps()
        {
            int maximum = EvenMoreSpaceConfig.MaxExtraSteps.Value;
            int saveSlot = SaveAndLoad.SAVE_SLOT;
            if (_extraStepsCacheValid
                && _extraStepsCacheSaveSlot == saveSlot
                && _extraStepsCacheMaximum == maximum)
                return Mathf.Clamp(_extraStepsCacheValue, 0, maximum);

            string key = GetPlayerPrefsKey(SaveAndLoad.SAVE_SLOT);
            int steps = PlayerPrefs.GetInt(key, 0);
            // Migration for slots 10 and above. If the canonical key is missing but the raw-slot
            // key exists, its value is copied and the old key deleted. Example: slot 12 moves from
            // "...SaveSlot.12" to "...SaveSlot.2".
            if (!PlayerPrefs.HasKey(key) && SaveAndLoad.SAVE_SLOT >= 10)
            {
                string legacyKey = GetLegacyPlayerPrefsKey(SaveAndLoad.SAVE_SLOT);
                if (PlayerPrefs.HasKey(legacyKey))
                {
                    steps = PlayerPrefs.GetInt(legacyKey, 0);
                    PlayerPrefs.SetInt(key, steps);
                    PlayerPrefs.DeleteKey(legacyKey);
                    PlayerPrefs.Save();
                }
            }
            // The stored value is clamped to the range 0 to the maximum for the cache and the
            // return value only; PlayerPrefs keeps whatever was stored.
            if (steps < 0) steps = 0;
            if (steps > maximum) steps = maximum;
            _extraStepsCacheSaveSlot = saveSlot;
            _extraStepsCacheMaximum = maximum;
            _extraStepsCacheValue = steps;
            _extraStepsCacheValid = true;
            return steps;
        }

        /// <summary>
        /// Writes the clamped value and fills the cache directly, so the next GetExtraSteps needs
        /// no PlayerPrefs read. Runtime patches are refreshed because their state depends on the
        /// step count.
        /// </summary>
        internal static void SetExtraSteps(int steps)
        {
            int clamped = Mathf.Clamp(steps, 0, EvenMoreSpaceConfig.MaxExtraSteps.Value);
            PlayerPrefs.SetInt(GetPlayerPrefsKey(SaveAndLoad.SAVE_SLOT), clamped);
            PlayerPrefs.Save();
            _extraStepsCacheSaveSlot = SaveAndLoad.SAVE_SLOT;
            _extraStepsCacheMaximum = EvenMoreSpaceConfig.MaxExtraSteps.Value;
            _extraStepsCacheValue = clamped;
            _extraStepsCacheValid = true;
            if (EvenMoreSpacePlugin.Instance != null) EvenMoreSpacePlugin.Instance.RefreshExpansionRuntimePatches();
        }

        /// <summary>
        /// A non-negative override takes priority over the stored count.
        /// </summary>
        internal static int GetEffectiveExtraSteps()
        {
            if (_stepsOverride >= 0) return _stepsOverride;
            return GetExtraSteps();
        }

        /// <summary>
        /// Requires the expansion to be ready and the last geometry pass to have both succeeded and
        /// left a collider.
        /// </summary>
        internal static bool HasActiveExpansion()
        {
            if (!EvenMoreSpaceConfig.Enabled.Value || GetEffectiveExtraSteps() <= 0) return false;
            return IsExpansionReadyForGeometry()
                && LastGeometryExpansionSucceeded
                && _lastExpansionCollider != null;
        }

        /// <summary>
        /// MAJOR_DLC is checked on every call, before the cache. The authentication call runs again
        /// once two seconds of unscaled time have passed.
        /// </summary>
        private static bool HasAuthenticatedMajorDlc()
        {
            if (DataManager.Instance == null || !DataManager.Instance.MAJOR_DLC) return false;
            float now = UnityEngine.Time.unscaledTime;
            if (!_majorDlcAuthenticationCacheValid || now >= _majorDlcAuthenticationCacheExpiresAt)
            {
                _majorDlcAuthenticationCacheValue = GameManager.AuthenticateMajorDLC();
                _majorDlcAuthenticationCacheExpiresAt = now + 2f;
                _majorDlcAuthenticationCacheValid = true;
            }
            return _majorDlcAuthenticationCacheValue;
        }

        internal static bool IsAuthenticatedMajorDlc()
        {
            return HasAuthenticatedMajorDlc();
        }

        internal static string GetPlayerPrefsKey(int saveSlot)
        {
            return "EvenMoreSpace.ExtraSteps.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        private static string GetDlcFreeMoleRouteKey(int saveSlot)
        {
            return "EvenMoreSpace.DlcFreeMoleRoute.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        /// <summary>
        /// Disabling deletes the key instead of writing 0; HasDlcFreeMoleRouteFlag treats a missing
        /// key as off.
        /// </summary>
        private static void SetDlcFreeMoleRoute(bool enabled)
        {
            string key = GetDlcFreeMoleRouteKey(SaveAndLoad.SAVE_SLOT);
            if (enabled) PlayerPrefs.SetInt(key, 1);
            else PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }

        internal static void ClearSaveSlotState(int saveSlot)
        {
            // New games can reuse a PlayerPrefs save slot before the previous run is condemned.
            // Clear every per-slot expansion preference up front.
            int canonicalSlot = GetCanonicalSaveSlot(saveSlot);
            PlayerPrefs.DeleteKey(GetPlayerPrefsKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetPopulatedStepsKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetPopulationRevisionKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetRightFirstRowsKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetRightFirstRowsHighKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetDlcFreeMoleRouteKey(canonicalSlot));
            PlayerPrefs.DeleteKey(GetDlcFreeOriginKey(canonicalSlot));
            // Also removes the legacy raw-slot key. Example: canonical slot 2 deletes
            // "...SaveSlot.12".
            PlayerPrefs.DeleteKey(GetLegacyPlayerPrefsKey(canonicalSlot + 10));
            PlayerPrefs.Save();
            // Invalidates the cache so the next GetExtraSteps reads the now-missing key as 0.
            _extraStepsCacheValid = false;
            if (EvenMoreSpacePlugin.Instance != null) EvenMoreSpacePlugin.Instance.RefreshExpansionRuntimePatches();
            DebugLog("Cleared expansion state for save slot " + canonicalSlot + ".");
        }

        /// <summary>
        /// Slots 10 and up map down by ten; example: 13 becomes 3. Values below 10, including
        /// negative ones, pass through unchanged.
        /// </summary>
        private static int GetCanonicalSaveSlot(int saveSlot)
        {
            return saveSlot < 10 ? saveSlot : saveSlot - 10;
        }

        private static string GetLegacyPlayerPrefsKey(int saveSlot)
        {
            return "EvenMoreSpace.ExtraSteps.SaveSlot." + saveSlot;
        }

        private static string GetPopulatedStepsKey(int saveSlot)
        {
            return "EvenMoreSpace.PopulatedSteps.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        private static string GetPopulationRevisionKey(int saveSlot)
        {
            return "EvenMoreSpace.PopulationRevision.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        private static string GetRightFirstRowsKey(int saveSlot)
        {
            return "EvenMoreSpace.RightFirstRows.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        private static string GetRightFirstRowsHighKey(int saveSlot)
        {
            return "EvenMoreSpace.RightFirstRowsHigh.SaveSlot." + GetCanonicalSaveSlot(saveSlot);
        }

        private static int GetRightFirstRows()
        {
            return PlayerPrefs.GetInt(GetRightFirstRowsKey(SaveAndLoad.SAVE_SLOT), 0);
        }

        private static void SetRightFirstRows(int rows)
        {
            PlayerPrefs.SetInt(GetRightFirstRowsKey(SaveAndLoad.SAVE_SLOT), rows);
            PlayerPrefs.Save();
        }

        private static int GetRightFirstRowsHigh()
        {
            return PlayerPrefs.GetInt(GetRightFirstRowsHighKey(SaveAndLoad.SAVE_SLOT), 0);
        }

        private static void SetRightFirstRowsHigh(int rows)
        {
            PlayerPrefs.SetInt(GetRightFirstRowsHighKey(SaveAndLoad.SAVE_SLOT), rows);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Rows 0–29 use bits of the low int and rows 30–59 use bits of the high int. Example: row
        /// 33 tests bit 3 of the high value. Rows outside 0–59 read false.
        /// </summary>
        private static bool IsRightFirstRow(int row)
        {
            if (row < 0 || row >= 60) return false;
            if (row >= 30)
                return (GetRightFirstRowsHigh() & (1 << (row - 30))) != 0;
            return (GetRightFirstRows() & (1 << row)) != 0;
        }

        /// <summary>
        /// Each call reads the stored mask, sets or clears one bit and saves at once. Out-of-range
        /// rows are ignored.
        /// </summary>
        private static void SetRightFirstRow(int row, bool rightFirst)
        {
            if (row < 0 || row >= 60) return;
            if (row < 30)
            {
                int rows = GetRightFirstRows();
                int mask = 1 << row;
                SetRightFirstRows(rightFirst ? rows | mask : rows & ~mask);
            }
            else
            {
                int rows = GetRightFirstRowsHigh();
                int mask = 1 << (row - 30);
                SetRightFirstRowsHigh(rightFirst ? rows | mask : rows & ~mask);
            }
        }

        /// <summary>
        /// Steps are 1-based. With fewer than three slots they cycle: for two slots, step 3 gives
        /// (3-1)%2 = 0. With three or more slots, steps form rows of three. The first column is
        /// always segment 0; the other two are 1 then 2, or 2 then 1 when the row is marked
        /// right-first. Example: step 5 is row 1, column 1, giving 2 if row 1 is right-first.
        /// Segments above 2 are never returned.
        /// </summary>
        private static int GetSegmentIndexForStep(int step, int slotCount)
        {
            if (step <= 0 || slotCount < 3)
                return step <= 0 || slotCount <= 0 ? 0 : (step - 1) % slotCount;

            int column = (step - 1) % 3;
            if (column == 0) return 0;
            bool rightFirst = IsRightFirstRow((step - 1) / 3);
            if (column == 1) return rightFirst ? 2 : 1;
            return rightFirst ? 1 : 2;
        }

        /// <summary>
        /// Clamped to the current extra steps, so lowering the plot count also lowers the populated
        /// count that is reported.
        /// </summary>
        private static int GetPopulatedSteps()
        {
            return Mathf.Clamp(PlayerPrefs.GetInt(GetPopulatedStepsKey(SaveAndLoad.SAVE_SLOT), 0), 0, GetExtraSteps());
        }

        /// <summary>
        /// Clamped the same way before storing, so the saved value never exceeds the extra steps at
        /// write time.
        /// </summary>
        private static void SetPopulatedSteps(int steps)
        {
            PlayerPrefs.SetInt(GetPopulatedStepsKey(SaveAndLoad.SAVE_SLOT), Mathf.Clamp(steps, 0, GetExtraSteps()));
            PlayerPrefs.Save();
        }

        private static int GetPopulationRevision()
        {
            return PlayerPrefs.GetInt(GetPopulationRevisionKey(SaveAndLoad.SAVE_SLOT), 0);
        }

        private static void SetPopulationRevision(int revision)
        {
            PlayerPrefs.SetInt(GetPopulationRevisionKey(SaveAndLoad.SAVE_SLOT), revision);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Removes every occurrence from all regions, iterating backwards so RemoveAt does not skip
        /// entries. It then re-adds the interaction at its current transform position, so the
        /// region matches where it was just moved.
        /// </summary>
        private static void RefreshInteractionRegion(Interaction interaction)
        {
            if (interaction == null) return;
            if (Interactor.InteractionRegions != null)
            {
                foreach (List<Interaction> region in Interactor.InteractionRegions.Values)
                {
                    for (int i = region.Count - 1; i >= 0; i--)
                        if (region[i] == interaction) region.RemoveAt(i);
                }
            }
            interaction.Position = interaction.transform.position;
            Interactor.AddToRegion(interaction);
        }

        /// <summary>
        /// At the cap, the mole is hidden instead. Otherwise the intro conversation is turned off,
        /// the spine plays idle, and the mole is unparented while keeping its world position. It is
        /// then moved to the one-shot handoff position, or else to the position for the current
        /// step. Finally it is shown, revealed, made interactable and priced for the current step.
        /// </summary>
        internal static void KeepFinalMoleAlive(Interaction_PurchaseLand interaction)
        {
            if (!IsExtraMole(interaction)) return;
            if (GetExtraSteps() >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
            {
                HideExtraMole(interaction);
                return;
            }

            Interaction_SimpleConversation intro = IntroConvoField != null ? IntroConvoField.GetValue(interaction) as Interaction_SimpleConversation : null;
            if (intro != null) intro.gameObject.SetActive(false);
            SkeletonAnimation spine = SpineField != null ? SpineField.GetValue(interaction) as SkeletonAnimation : null;
            if (spine != null)
            {
                spine.gameObject.SetActive(true);
                SafePlayMoleAnimation(spine, "idle", "idle");
            }

            interaction.transform.SetParent(null, true);
            if (_hasDlcFreeMoleHandoffPosition)
            {
                interaction.transform.position = _dlcFreeMoleHandoffPosition;
                _hasDlcFreeMoleHandoffPosition = false;
            }
            else
            {
                interaction.transform.position = GetNextMolePosition(GetExtraSteps(), interaction.transform.position);
            }
            interaction.ActivatorOffset = Vector3.zero;
            // Raises the activation range to at least 3 but never lowers a larger value.
            interaction.ActivateDistance = Mathf.Max(3f, interaction.ActivateDistance);
            // Must follow the move, because the region lookup uses the position captured here.
            RefreshInteractionRegion(interaction);
            interaction.ForceShown = true;
            // The revealed flag is private, so it is set by reflection.
            SetPrivateBool(IsRevealedField, interaction, true);
            interaction.Interactable = true;
            UpdateMoleDisplayedCost(interaction, GetExtraSteps());
            _persistentMole = interaction;
            DebugLog("Kept final mole interaction alive for extra expansion.");
        }

        /// <summary>
        /// Still records the mole as _persistentMole, so later calls find the same object.
        /// Deactivation is deferred one frame when a plugin instance exists, and done immediately
        /// otherwise.
        /// </summary>
        private static void HideExtraMole(Interaction_PurchaseLand interaction)
        {
            if (interaction == null) return;
            interaction.Interactable = false;
            interaction.ForceShown = false;
            _persistentMole = interaction;
            if (EvenMoreSpacePlugin.Instance != null)
            {
                EvenMoreSpacePlugin.Instance.StartCoroutine(DeactivateMoleNextFrame(interaction.gameObject));
            }
            else
            {
                interaction.gameObject.SetActive(false);
            }
            DebugLog("Hid the expansion mole because the configured plot limit was reached.");
        }

        /// <summary>
        /// Rechecks the cap after the frame, so if the steps were lowered in the meantime the mole
        /// stays active.
        /// </summary>
        private static IEnumerator DeactivateMoleNextFrame(GameObject mole)
        {
            yield return null;
            if (mole != null && GetExtraSteps() >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
                mole.SetActive(false);
        }

        /// <summary>
        /// Order matters: the DLC-free marker route returns first; nothing happens during a final
        /// handoff or before the scene is ready. At the cap, every extra mole is hidden. Below it,
        /// the known mole is reused, then an object carrying the persistent name, and only then is
        /// a new clone made from the vanilla template.
        /// </summary>
        internal static void EnsureExtraMoleExists()
        {
            RemoteBuildStationFeature.EnsureUnlocked();

            if (IsDlcFreeExpansionAvailable())
            {
                EnsureDlcFreeExpansionMarker();
                return;
            }

            // Skipped while the final handoff is pending, so that coroutine controls the mole
            // during the vanilla presentation.
            if (!IsReadyForExtraExpansion() || _finalMoleHandoffScheduled) return;
            if (!IsBaseExpansionSceneReady()) return;

            // Once the configured cap is reached, hide every extra mole instead of restoring one.
            if (GetExtraSteps() >= EvenMoreSpaceConfig.MaxExtraSteps.Value)
            {
                // FindObjectsOfTypeAll also returns inactive objects, so moles that were already
                // hidden are covered too.
                Interaction_PurchaseLand[] capped = Resources.FindObjectsOfTypeAll<Interaction_PurchaseLand>();
                for (int i = 0; i < capped.Length; i++)
                    if (IsExtraMole(capped[i])) HideExtraMole(capped[i]);
                return;
            }

            if (_persistentMole != null)
            {
                KeepFinalMoleAlive(_persistentMole);
                return;
            }

            // Finds a clone from an earlier call even when the static reference was lost, for
            // example when the object was inactive.
            Interaction_PurchaseLand[] cached = Resources.FindObjectsOfTypeAll<Interaction_PurchaseLand>();
            for (int i = 0; i < cached.Length; i++)
            {
                if (cached[i] != null && cached[i].gameObject.name == PersistentMoleName)
                {
                    _persistentMole = cached[i];
                    KeepFinalMoleAlive(cached[i]);
                    return;
                }
            }

            // The template comes from the second-to-last slot's land, so at least two slots are
            // required.
            DLCLandController.LandSlot[] slots = GetLandSlots();
            if (slots == null || slots.Length < 2 || slots[slots.Length - 2] == null
                || slots[slots.Length - 2].Land == null)
            {
                if (!_moleTemplateWarningLogged)
                {
                    EvenMoreSpacePlugin.Log.LogError("Could not find the vanilla final-mole land slot after the base scene finished loading.");
                    _moleTemplateWarningLogged = true;
                }
                return;
            }

            Interaction_PurchaseLand template = slots[slots.Length - 2].Land.GetComponentInChildren<Interaction_PurchaseLand>(true);
            if (template == null)
            {
                if (!_moleTemplateWarningLogged)
                {
                    EvenMoreSpacePlugin.Log.LogError("Could not find the vanilla final-mole template after the base scene finished loading.");
                    _moleTemplateWarningLogged = true;
                }
                return;
            }

            _moleTemplateWarningLogged = false;
            // The clone is renamed so later searches by PersistentMoleName find it, and it is
            // detached from the slot hierarchy before being activated.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject);
            clone.name = PersistentMoleName;
            clone.transform.SetParent(null, true);
            clone.SetActive(true);
            _persistentMole = clone.GetComponent<Interaction_PurchaseLand>();
            KeepFinalMoleAlive(_persistentMole);
            EvenMoreSpacePlugin.Log.LogInfo("Restored the persistent Woolhaven expansion mole from the vanilla template.");
        }

        /// <summary>
        /// Records where the mole should appear: the marker's position if it exists, otherwise the
        /// fallback position. KeepFinalMoleAlive consumes this position once when it places the
        /// mole.
        /// </summary>
        internal static void ScheduleDlcFreeMoleHandoff()
        {
            if (_dlcFreeMoleHandoffScheduled || !HasDlcFreeProgressPendingHandoff()
                || EvenMoreSpacePlugin.Instance == null) return;

            if (_freeExpansionMarker != null)
                _dlcFreeMoleHandoffPosition = _freeExpansionMarker.transform.position;
            else
                _dlcFreeMoleHandoffPosition = GetFreeExpansionFallbackPosition();
            _hasDlcFreeMoleHandoffPosition = true;

            _dlcFreeMoleHandoffScheduled = true;
            EvenMoreSpacePlugin.Instance.StartCoroutine(DlcFreeMoleHandoff());
            DebugLog("Scheduled the automatic DLC-free marker to Woolhaven mole handoff.");
        }

    }
}
