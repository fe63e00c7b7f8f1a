// Stand-in for the game the plug-in is loaded into (global namespace, Lamb.UI, Lamb.UI.BuildMenu,
// src.Extensions, I2.Loc, Spine, Spine.Unity): a plain stand-in with the members the plug-in calls
// and a plain body for every method it patches, so that each patch has something to change.
// Private members the plug-in reaches by reflection carry the names its handles use.
// GameManager.AuthenticateMajorDLC is the game's DLC licence check: it answers false, and only a
// test's own call may set it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathfinding.ClipperLib;
using Spine.Unity;
using UnityEngine;

public enum FollowerLocation { Base, Dungeon }

public static class InventoryItem
{
    public enum ITEM_TYPE { NONE, LOG, STONE, BERRY }
}

public static class Inventory
{
    private static readonly Dictionary<InventoryItem.ITEM_TYPE, int> Items = new Dictionary<InventoryItem.ITEM_TYPE, int>();

    public static int GetItemQuantity(InventoryItem.ITEM_TYPE type)
    {
        return Items.TryGetValue(type, out int quantity) ? quantity : 0;
    }

    public static void ChangeItemQuantity(InventoryItem.ITEM_TYPE type, int delta, int unused)
    {
        Items[type] = GetItemQuantity(type) + delta;
    }

    public static void Clear() { Items.Clear(); }
}

public sealed class DataManager
{
    public static DataManager Instance;
    public bool MAJOR_DLC;
    public int YngyaOffering;
    public bool OnboardedBaseExpansion;
    public bool OnboardedDLCEntrance;
    public int LandPurchased = -1;
    public int LandConvoProgress;
    public int LandResourcesGiven;
    public bool AllowBuilding = true;
    public bool NewBuildings;
    public List<StructureBrain.TYPES> UnlockedStructures = new List<StructureBrain.TYPES> { StructureBrain.TYPES.FARM_PLOT, StructureBrain.TYPES.RANCH };

    /// <summary>The game turns Woolhaven off again: the offering and its land progress go back.</summary>
    public void DeactivateWoolhavenDLC()
    {
        YngyaOffering = 0;
        LandPurchased = -1;
        OnboardedBaseExpansion = false;
        if (DLCLandController.Instance != null) DLCLandController.Instance.HideAllSlots();
    }
}

public static class SaveAndLoad
{
    public static int SAVE_SLOT;

    public static void ResetSave(int saveSlot, bool newGame)
    {
        SAVE_SLOT = saveSlot;
    }

    public static void DeleteSaveSlot(int saveSlot)
    {
        Console.WriteLine("[Game] Deleted save slot " + saveSlot + ".");
    }
}

public class GameManager : MonoBehaviour
{
    private static GameManager _instance;
    private static bool _majorDlcOwned;

    private void Awake() { _instance = this; }

    public static GameManager GetInstance() { return _instance; }

    /// <summary>The DLC licence check; it answers false unless a test grants the DLC.</summary>
    public static bool AuthenticateMajorDLC() { return _majorDlcOwned; }

    /// <summary>For tests only: the stand-in has no store to ask.</summary>
    public static void SetMajorDlcOwnedForTest(bool owned) { _majorDlcOwned = owned; }

    public void OnConversationNew(bool letterbox, bool hideHud, PlayerFarming player) { }
    public void OnConversationNext(GameObject target, float zoom) { }
    public void OnConversationEnd(bool letterbox, bool showHud) { }
}

public class CameraManager : MonoBehaviour
{
    public static CameraManager instance;
    public int Shakes;
    private void Awake() { instance = this; }
    public void ShakeCameraForDuration(float intensityMin, float intensityMax, float duration, bool stackShakes) { Shakes++; }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    private void Awake() { Instance = this; }
    public void PlayOneShot(string path, Vector3 position) { }
    public void SetBuildSnapshotEnabled(bool enabled) { }
}

public class HUD_Manager : MonoBehaviour
{
    public static HUD_Manager Instance;
    public bool Hidden;
    private void Awake() { Instance = this; }
    public void Hide(bool snap, int delay = 0, bool both = false) { Hidden = true; }
    public void Show(int delay = 0, bool force = false) { Hidden = false; }
}

public class HUD_DisplayName : MonoBehaviour
{
    public static HUD_DisplayName Instance;
    public void HideText() { }
}

public class WeatherSystemController : MonoBehaviour
{
    public static WeatherSystemController Instance;
    public void ShowWeather(bool snap, bool force) { }
    public void HideWeather(bool snap, bool force) { }
}

public class NotificationCentreScreen : MonoBehaviour
{
    public static NotificationCentreScreen Instance;
    public void Stop() { }
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance;
    protected virtual void Awake() { Instance = (T)this; }
}

public static class ObjectiveManager
{
    public static void CompleteCustomObjective(Objectives.CustomQuestTypes type, int targetId) { }
}

public static class Objectives
{
    public enum CustomQuestTypes { None, EnableLand }
}

public static class BuildSitePlot
{
    public static readonly List<StructureBrain.TYPES> UnderConstruction = new List<StructureBrain.TYPES>();
    public static bool StructureOfTypeUnderConstruction(StructureBrain.TYPES type) { return UnderConstruction.Contains(type); }
}

public static class BuildSitePlotProject
{
    public static bool StructureOfTypeUnderConstruction(StructureBrain.TYPES type) { return BuildSitePlot.UnderConstruction.Contains(type); }
}

public class Interaction_WolfBase : MonoBehaviour
{
    public static bool WolvesActive;
}

public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    private void Awake() { active = this; }
    public void UpdateGraphs(Bounds bounds) { }
}

// ---- Structures -------------------------------------------------------------------------------

public class StructuresData
{
    public StructureBrain.TYPES Type;
    public FollowerLocation Location;
    public int ID;
    public Vector2Int Bounds = new Vector2Int(1, 1);
    public Vector3 Position;
    public Vector2Int GridTilePosition;

    public static string LocalizedName(StructureBrain.TYPES Type)
    {
        return "Structure/" + Type;
    }

    public static string LocalizedDescription(StructureBrain.TYPES Type)
    {
        return "Structure/" + Type + "/Description";
    }
}

public class StructureBrain
{
    public enum TYPES
    {
        NONE = 0,
        TEMPLE = 1,
        TREE = 2,
        ROCK = 3,
        RUBBLE_ROCK = 4,
        LOG = 5,
        WEEDS = 6,
        RUBBLE = 7,
        FARM_PLOT = 8,
        RANCH = 9,
        RANCH_FENCE = 10,
        WOOLHAVEN_SMALL_STATUE_2 = 481,
    }

    public StructuresData Data;
    public bool ForceRemoved;

    public void Remove() { StructureManager.RemoveStructure(this); }
}

public class Structures_PlacementRegion : StructureBrain { }

public class Structures_Tree : StructureBrain
{
    public void GetAvailableTasks(List<FollowerTask> tasks) { tasks.Add(new FollowerTask_ChopTrees(this)); }
}

public class Structures_Rubble : StructureBrain
{
    public void GetAvailableTasks(List<FollowerTask> tasks) { tasks.Add(new FollowerTask_ClearRubble(this)); }
}

public class Structures_Ranch : StructureBrain
{
    public class FenceData
    {
        public PlacementRegion.TileGridTile Tile;
    }

    public List<FenceData> Fences = new List<FenceData>();
    public List<PlacementRegion.TileGridTile> RanchingTiles = new List<PlacementRegion.TileGridTile>();

    public bool ContainsFence(PlacementRegion.TileGridTile tile)
    {
        for (int i = 0; i < Fences.Count; i++)
            if (Fences[i].Tile == tile) return true;
        return false;
    }

    /// <summary>The enclosure: empty when the fences leave it open.</summary>
    public List<PlacementRegion.TileGridTile> GetRanchingTiles()
    {
        PlacementRegion region = PlacementRegion.Instance;
        PlacementRegion.TileGridTile start = region.GetTileGridTile(Data.GridTilePosition);
        List<PlacementRegion.TileGridTile> result = new List<PlacementRegion.TileGridTile>();
        if (start == null) throw new InvalidOperationException("The ranch stands on no grid tile.");
        Vector2Int[] directions = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
        foreach (Vector2Int direction in directions)
            if (!WillHitFence(start, direction)) return result;
        GetValidRanchingTiles(start, result);
        return result;
    }

    public void GetValidRanchingTiles(PlacementRegion.TileGridTile start, List<PlacementRegion.TileGridTile> result)
    {
        PlacementRegion region = PlacementRegion.Instance;
        Vector2 xRange = region.X_Constraints;
        Vector2 yRange = region.Y_Constraints;
        Queue<PlacementRegion.TileGridTile> open = new Queue<PlacementRegion.TileGridTile>();
        open.Enqueue(start);
        while (open.Count > 0)
        {
            PlacementRegion.TileGridTile tile = open.Dequeue();
            if (tile == null || result.Contains(tile) || ContainsFence(tile)) continue;
            if (tile.ObjectType != TYPES.NONE && StructureManager.IndestructibleByRanchStructures.Contains(tile.ObjectType)) continue;
            if (tile.Position.x <= xRange.x || tile.Position.x >= xRange.y || tile.Position.y <= yRange.x || tile.Position.y >= yRange.y)
            {
                // The fill ran to the edge of the scan: the enclosure is open.
                result.Clear();
                return;
            }
            result.Add(tile);
            open.Enqueue(region.GetTileGridTile(new Vector2Int(tile.Position.x + 1, tile.Position.y)));
            open.Enqueue(region.GetTileGridTile(new Vector2Int(tile.Position.x - 1, tile.Position.y)));
            open.Enqueue(region.GetTileGridTile(new Vector2Int(tile.Position.x, tile.Position.y + 1)));
            open.Enqueue(region.GetTileGridTile(new Vector2Int(tile.Position.x, tile.Position.y - 1)));
        }
    }

    public bool WillHitFence(PlacementRegion.TileGridTile tile, Vector2Int direction)
    {
        PlacementRegion region = PlacementRegion.Instance;
        Vector2 xRange = region.X_Constraints;
        Vector2 yRange = region.Y_Constraints;
        while (tile != null && tile.Position.x > xRange.x && tile.Position.x < xRange.y && tile.Position.y > yRange.x && tile.Position.y < yRange.y)
        {
            if (ContainsFence(tile)) return true;
            tile = region.GetTileGridTile(new Vector2Int(tile.Position.x + direction.x, tile.Position.y + direction.y));
        }
        return false;
    }

    public List<PlacementRegion.TileGridTile> GetRanchTiles() { return RanchingTiles; }

    public List<PlacementRegion.TileGridTile> GetSurroundingRanchTiles()
    {
        List<PlacementRegion.TileGridTile> surrounding = new List<PlacementRegion.TileGridTile>();
        foreach (PlacementRegion.TileGridTile tile in RanchingTiles)
        {
            foreach (Vector2Int offset in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
            {
                PlacementRegion.TileGridTile next = PlacementRegion.Instance.GetTileGridTile(new Vector2Int(tile.Position.x + offset.x, tile.Position.y + offset.y));
                if (next != null && !RanchingTiles.Contains(next)) surrounding.Add(next);
            }
        }
        return surrounding;
    }
}

public static class StructureManager
{
    public static event Action OnStructuresPlaced;
    public static event Action OnStructureAddedToGrid;
    public static event Action OnStructureMoved;
    public static event Action OnStructureRemoved;

    public static List<StructureBrain.TYPES> IndestructibleByRanchStructures = new List<StructureBrain.TYPES> { StructureBrain.TYPES.TEMPLE, StructureBrain.TYPES.ROCK };
    public static List<StructureBrain.TYPES> RanchingStructures = new List<StructureBrain.TYPES> { StructureBrain.TYPES.RANCH, StructureBrain.TYPES.RANCH_FENCE };

    public static readonly List<StructureBrain> Brains = new List<StructureBrain>();
    private static int _nextId = 1;

    public static StructureBrain AddStructure(StructuresData data)
    {
        if (data.ID == 0) data.ID = _nextId++;
        StructureBrain brain;
        switch (data.Type)
        {
            case StructureBrain.TYPES.TREE: brain = new Structures_Tree(); break;
            case StructureBrain.TYPES.RUBBLE:
            case StructureBrain.TYPES.RUBBLE_ROCK: brain = new Structures_Rubble(); break;
            case StructureBrain.TYPES.RANCH: brain = new Structures_Ranch(); break;
            default: brain = new StructureBrain(); break;
        }
        brain.Data = data;
        Brains.Add(brain);
        if (PlacementRegion.Instance != null) PlacementRegion.Instance.AddStructureToGrid(data);
        OnStructureAddedToGrid?.Invoke();
        // Every ranch re-checks its enclosure and fences when the base changes.
        foreach (Interaction_Ranch ranch in Interaction_Ranch.Ranches.ToArray())
        {
            ranch.CheckValidEnclosure(data);
            ranch.UpdateAllFences();
        }
        return brain;
    }

    public static void RemoveStructure(StructureBrain brain)
    {
        if (!Brains.Remove(brain)) return;
        if (PlacementRegion.Instance != null) PlacementRegion.Instance.RemoveStructureFromGrid(brain.Data);
        OnStructureRemoved?.Invoke();
        foreach (Interaction_Ranch ranch in Interaction_Ranch.Ranches.ToArray())
        {
            ranch.CheckValidEnclosure(brain.Data);
            ranch.UpdateAllFences();
        }
    }

    internal static void RaiseStructuresPlaced() { OnStructuresPlaced?.Invoke(); }

    public static void Clear()
    {
        Brains.Clear();
        _nextId = 1;
    }

    public static List<StructureBrain> GetAllStructuresOfType(StructureBrain.TYPES type, bool includeUnderConstruction, bool includeRemoved)
    {
        return Brains.Where(b => b.Data.Type == type && (includeRemoved || !b.ForceRemoved)).ToList();
    }

    public static List<T> GetAllStructuresOfType<T>() where T : StructureBrain
    {
        return Brains.OfType<T>().ToList();
    }

    public static void CreateWeeds(FollowerLocation location, List<Structures_PlacementRegion> regions, PolygonCollider2D area, int count)
    {
        for (int i = 0; i < count; i++)
            PlaceInArea(StructureBrain.TYPES.WEEDS, location, area);
    }

    public static void PlaceRubble(FollowerLocation location, List<StructureBrain.TYPES> resources, Structures_PlacementRegion region, PolygonCollider2D area)
    {
        foreach (StructureBrain.TYPES type in resources)
            PlaceInArea(type, location, area);
    }

    private static void PlaceInArea(StructureBrain.TYPES type, FollowerLocation location, PolygonCollider2D area)
    {
        Vector2[] path = area.GetPath(0);
        Bounds bounds = area.bounds;
        for (int attempt = 0; attempt < 100; attempt++)
        {
            Vector3 world = new Vector3(UnityEngine.Random.Range(bounds.min.x, bounds.max.x), UnityEngine.Random.Range(bounds.min.y, bounds.max.y), 0f);
            if (!GameGeometry.IsPointInPolygon(area.transform.InverseTransformPoint(world), path)) continue;
            AddStructure(new StructuresData { Type = type, Location = location, Position = world, GridTilePosition = PlacementRegion.ToGridPosition(world) });
            return;
        }
    }
}

internal static class GameGeometry
{
    internal static bool IsPointInPolygon(Vector2 point, Vector2[] polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if ((polygon[i].y > point.y) != (polygon[j].y > point.y) &&
                point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                inside = !inside;
        }
        return inside;
    }

    internal static bool IsInsideAnyPath(PolygonCollider2D collider, Vector3 world)
    {
        Vector2 local = collider.transform.InverseTransformPoint(world);
        for (int i = 0; i < collider.pathCount; i++)
            if (IsPointInPolygon(local, collider.GetPath(i))) return true;
        return false;
    }
}

public class Structure : MonoBehaviour
{
    public StructuresData Data;
}

// ---- Followers --------------------------------------------------------------------------------

public class Follower : MonoBehaviour
{
    public static Vector2[] Points = new Vector2[0];
    public FollowerTask CurrentTask;
}

public abstract class FollowerTask { }

public class FollowerTask_ChopTrees : FollowerTask
{
    public readonly Structures_Tree Tree;
    public bool Working;
    public FollowerTask_ChopTrees(Structures_Tree tree) { Tree = tree; }

    public void OnDoingBegin(Follower follower)
    {
        Working = true;
        follower.CurrentTask = this;
    }
}

public class FollowerTask_ClearRubble : FollowerTask
{
    public readonly Structures_Rubble Rubble;
    public Vector3 Destination;
    public bool Working;
    public FollowerTask_ClearRubble(Structures_Rubble rubble) { Rubble = rubble; }

    public void OnDoingBegin(Follower follower)
    {
        Working = true;
        follower.CurrentTask = this;
    }

    /// <summary>The follower works the rubble from just below it.</summary>
    public void UpdateDestination(Follower follower)
    {
        Destination = Rubble.Data.Position + new Vector3(0f, -1.5f, 0f);
    }
}

// ---- Player, interactions ---------------------------------------------------------------------

public class StateMachine : MonoBehaviour
{
    public enum State { Idle, Moving, CustomAnimation, InActive }
    public State CURRENT_STATE;
}

public class PlayerWeapon
{
    public void StopHeavyAttackRoutine() { }
}

public class PlayerFarming : MonoBehaviour
{
    public static readonly List<PlayerFarming> players = new List<PlayerFarming>();
    public static StateMachine MainPlayer;
    public PlayerWeapon playerWeapon = new PlayerWeapon();
    private void Awake() { players.Add(this); }
    private void OnDestroy() { players.Remove(this); }
    public static void SetMainPlayer(StateMachine state) { MainPlayer = state; }
}

public static class Interactor
{
    public static Dictionary<Vector2Int, List<Interaction>> InteractionRegions = new Dictionary<Vector2Int, List<Interaction>>();

    public static void AddToRegion(Interaction interaction)
    {
        Vector2Int key = new Vector2Int(Mathf.FloorToInt(interaction.Position.x / 10f), Mathf.FloorToInt(interaction.Position.y / 10f));
        if (!InteractionRegions.TryGetValue(key, out List<Interaction> region))
            InteractionRegions[key] = region = new List<Interaction>();
        region.Add(interaction);
    }
}

public class Interaction : MonoBehaviour
{
    public string label = string.Empty;
    public bool Interactable = true;
    public float ActivateDistance = 1.5f;
    public float PriorityWeight = 1f;
    public bool IgnoreTutorial;
    public GameObject OutlineTarget;
    public StateMachine state;
    public PlayerFarming playerFarming;
    public bool SwitchMainPlayerOnInteract;
    public Action CallbackStart;
    public bool ForceShown;
    public Vector3 Position;
    public Vector3 ActivatorOffset;

    public virtual void UpdateLocalisation() { }
    public virtual void GetLabel() { }

    public virtual void OnInteract(StateMachine state)
    {
        this.state = state;
        playerFarming = state != null ? state.GetComponent<PlayerFarming>() : null;
    }

    public void EndIndicateHighlighted(PlayerFarming player) { }
}

public class Interaction_SimpleConversation : Interaction { }

public class Interaction_PurchaseLand : Interaction
{
    private int landIndex;
    private bool isRevealed;
    private Interaction_SimpleConversation introConvo;
    private SkeletonAnimation spine;
    private GameObject cameraTarget;
    private InventoryItem.ITEM_TYPE costType = InventoryItem.ITEM_TYPE.STONE;
    private int cost = 100;

    public bool IsPushedNotFinished;
    public bool Landed;

    /// <summary>Sets up a mole (or the sign) that sells one land slot.</summary>
    internal void Configure(int index, InventoryItem.ITEM_TYPE itemType, int price, SkeletonAnimation spineAnimation, Interaction_SimpleConversation conversation, GameObject cameraTargetObject)
    {
        landIndex = index;
        costType = itemType;
        cost = price;
        spine = spineAnimation;
        introConvo = conversation;
        cameraTarget = cameraTargetObject;
    }

    /// <summary>A mole whose land is already bought goes away; the others show their price.</summary>
    private void Start()
    {
        if (DataManager.Instance != null && DataManager.Instance.LandPurchased >= landIndex)
        {
            gameObject.SetActive(false);
            return;
        }
        isRevealed = true;
        label = "Purchase land (" + cost + " " + costType + ")";
    }

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (!Interactable || Inventory.GetItemQuantity(costType) < cost) return;
        StartCoroutine(Purchase());
    }

    private IEnumerator Purchase()
    {
        Interactable = false;
        IsPushedNotFinished = true;
        Inventory.ChangeItemQuantity(costType, -cost, 0);
        yield return new WaitForSeconds(0.5f);
        DataManager.Instance.LandPurchased = landIndex;
        DLCLandController.Instance.ShowSlot(landIndex);
        if (BiomeBaseManager.Instance != null) BiomeBaseManager.Instance.CombineDLCRoomColliders();
        Landed = true;
        IsPushedNotFinished = false;
        yield return null;
        gameObject.SetActive(false);
    }

    public static void OccupyBridgeArea() { }
}

public class Interaction_Ranch : Interaction
{
    public static readonly List<Interaction_Ranch> Ranches = new List<Interaction_Ranch>();
    public static int FenceRefreshPasses;
    public Structures_Ranch Brain;
    public int Validations;
    public bool EnclosureValid;

    private void Awake() { Ranches.Add(this); }
    private void OnDestroy() { Ranches.Remove(this); }

    public void CheckValidEnclosure(StructuresData structure)
    {
        Validations++;
        Brain.RanchingTiles = Brain.GetRanchingTiles();
        EnclosureValid = Brain.RanchingTiles.Count > 0;
    }

    /// <summary>Recalculates the fences of every ranch in one pass.</summary>
    public void UpdateAllFences()
    {
        FenceRefreshPasses++;
        foreach (Interaction_Ranch ranch in Ranches)
            ranch.Brain.GetSurroundingRanchTiles();
    }
}

public class Onboarding : MonoBehaviour
{
    public static Onboarding Instance;
    private GameObject dlcBridge;
    private Interaction_PurchaseLand baseExpansionSign;
    private PolygonCollider2D dlcBridgeCollider;

    private PolygonCollider2D DlcBridgeCollider { get { return dlcBridgeCollider; } }

    internal void Configure(GameObject bridge, PolygonCollider2D bridgeCollider, Interaction_PurchaseLand sign)
    {
        Instance = this;
        dlcBridge = bridge;
        dlcBridgeCollider = bridgeCollider;
        baseExpansionSign = sign;
    }
}

public class BaseGoopDoor : MonoBehaviour
{
    public static BaseGoopDoor DLCDoor;
    public GameObject BlockingCollider;
}

// ---- Base room, land slots, placement ---------------------------------------------------------

public class BaseRoomPiece
{
    public PolygonCollider2D Collider;
}

public class BaseRoom : MonoBehaviour
{
    public List<BaseRoomPiece> Pieces = new List<BaseRoomPiece>();

    public void SetColliderAndUpdatePathfinding()
    {
        if (AstarPath.active != null && Pieces.Count > 0) AstarPath.active.UpdateGraphs(Pieces[0].Collider.bounds);
    }
}

public class BiomeBaseManager : MonoBehaviour
{
    public static BiomeBaseManager Instance;
    public BaseRoom Room;
    public Vector2[] CachedColliderPoints;
    private PolygonCollider2D groundValidationCollider;

    private void Awake() { Instance = this; }

    internal void SetUp(BaseRoom room, PolygonCollider2D groundValidation)
    {
        Instance = this;
        Room = room;
        groundValidationCollider = groundValidation;
        CachedColliderPoints = room.Pieces[0].Collider.GetPath(0);
    }

    /// <summary>The room comes up on load: bought DLC land is shown and joined to the room.</summary>
    public void ActivateRoom(bool changeMusic)
    {
        Room.gameObject.SetActive(true);
        if (DataManager.Instance.MAJOR_DLC && DataManager.Instance.LandPurchased >= 0)
        {
            for (int i = 0; i <= DataManager.Instance.LandPurchased; i++)
                DLCLandController.Instance.ShowSlot(i);
            CombineDLCRoomColliders();
        }
        SetGroundValidationCollider();
    }

    public void CombineDLCRoomColliders()
    {
        BaseRoomPiece piece = Room.Pieces[0];
        piece.Collider = DLCLandController.Instance.CombineColliders(CachedColliderPoints, piece.Collider, DataManager.Instance.LandPurchased);
        Room.SetColliderAndUpdatePathfinding();
    }

    private void SetGroundValidationCollider()
    {
        UpdateGroundCol(Room.Pieces[0].Collider);
    }

    public void UpdateGroundCol(PolygonCollider2D source)
    {
        if (groundValidationCollider is PolygonCollider2D target && source != null)
        {
            target.pathCount = 1;
            target.SetPath(0, source.GetPath(0));
        }
    }
}

public class DLCLandController : MonoBehaviour
{
    public static DLCLandController Instance;

    public class LandSlot
    {
        public GameObject Land;
        public PolygonCollider2D SegmentCollider;
        public PolygonCollider2D FullCollider;
        public List<StructureBrain.TYPES> ResourcesToPlace;
    }

    private LandSlot[] landSlots;
    private GameObject[] dlcLandEnabled;
    private GameObject[] dlcLandDisabled;

    internal void SetUp(LandSlot[] slots, GameObject[] enabledLand, GameObject[] disabledLand)
    {
        Instance = this;
        landSlots = slots;
        dlcLandEnabled = enabledLand;
        dlcLandDisabled = disabledLand;
    }

    public void ShowSlot(int index)
    {
        if (index < 0 || index >= landSlots.Length) return;
        landSlots[index].Land.SetActive(true);
    }

    public void HideAllSlots()
    {
        foreach (LandSlot slot in landSlots) slot.Land.SetActive(false);
    }

    /// <summary>
    /// The room outline for the bought DLC land: the cached base outline joined with the full
    /// collider of every slot up to landIndex.
    /// </summary>
    public PolygonCollider2D CombineColliders(Vector2[] cachedPoints, PolygonCollider2D collider, int landIndex)
    {
        List<List<IntPoint>> subjects = new List<List<IntPoint>> { ToIntPath(cachedPoints) };
        for (int i = 0; i <= landIndex && i < landSlots.Length; i++)
        {
            PolygonCollider2D full = landSlots[i].FullCollider;
            Vector2[] local = full.GetPath(0).Select(p => (Vector2)collider.transform.InverseTransformPoint(full.transform.TransformPoint(p))).ToArray();
            subjects.Add(ToIntPath(local));
        }
        Clipper clipper = new Clipper();
        clipper.AddPaths(subjects, PolyType.ptSubject, true);
        List<List<IntPoint>> union = new List<List<IntPoint>>();
        clipper.Execute(ClipType.ctUnion, union, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
        List<IntPoint> largest = union.OrderByDescending(p => Math.Abs(Area(p))).First();
        collider.pathCount = 1;
        collider.SetPath(0, largest.Select(p => new Vector2(p.X / 1000f, p.Y / 1000f)).ToArray());
        return collider;
    }

    private static List<IntPoint> ToIntPath(Vector2[] points)
    {
        return points.Select(p => new IntPoint((long)Math.Round(p.x * 1000.0), (long)Math.Round(p.y * 1000.0))).ToList();
    }

    private static double Area(List<IntPoint> path)
    {
        double area = 0;
        for (int i = 0; i < path.Count; i++)
        {
            IntPoint a = path[i], b = path[(i + 1) % path.Count];
            area += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        return area / 2;
    }
}

public class LocationManager : MonoBehaviour
{
    /// <summary>Puts the saved structures of the location on the placement grid.</summary>
    public void PlaceStructures()
    {
        int placed = 0;
        foreach (StructureBrain brain in StructureManager.Brains.Where(b => b.Data.Location == FollowerLocation.Base))
        {
            if (PlacementRegion.Instance != null && PlacementRegion.Instance.AddStructureToGrid(brain.Data)) placed++;
        }
        Console.WriteLine("[Game] Placed " + placed + " saved structure(s) on the grid.");
        StructureManager.RaiseStructuresPlaced();
    }

    /// <summary>Makes a structure object of the data and returns it.</summary>
    public GameObject PlaceStructure(StructuresData structure, GameObject structureObject)
    {
        Structure component = structureObject.GetComponent<Structure>();
        if (component == null) component = structureObject.AddComponent<Structure>();
        component.Data = structure;
        structureObject.transform.position = structure.Position;
        return structureObject;
    }
}

public class BaseLocationManager : LocationManager
{
    public static BaseLocationManager Instance;
    public Transform StructureLayer;
    private void Awake() { Instance = this; }
}

public sealed class TypeAndPlacementObject
{
    public StructureBrain.TYPES Type;
    public GameObject PlacementObject;
}

public static class TypeAndPlacementObjects
{
    public static readonly List<TypeAndPlacementObject> Entries = new List<TypeAndPlacementObject>();

    public static TypeAndPlacementObject GetByType(StructureBrain.TYPES type)
    {
        return Entries.FirstOrDefault(e => e.Type == type);
    }
}

public class PlacementRegion : MonoBehaviour
{
    public static PlacementRegion Instance;

    /// <summary>The game's recursive fill stops at this many tiles.</summary>
    public const int FloodFillLimit = 5000;

    public class TileGridTile
    {
        public Vector2Int Position;
        public Vector3 WorldPosition;
        public int ObjectID = -1;
        public StructureBrain.TYPES ObjectType;
        public bool Occupied { get { return ObjectID >= 0; } }
    }

    public PolygonCollider2D polygonCollider2D;
    public Structures_PlacementRegion structureBrain;
    public List<TileGridTile> Grid = new List<TileGridTile>();
    public StructureBrain.TYPES StructureType;
    public GameObject PlacementGameObject;
    public readonly Dictionary<TileGridTile, GameObject> TileObjects = new Dictionary<TileGridTile, GameObject>();

    /// <summary>Where the player's pointer is; the host moves it.</summary>
    public Vector3 PointerPosition;
    public Vector3 PlacementPosition;
    public TileGridTile CurrentTile;
    public bool IsPlacing;
    public bool PlaceRequested;
    public GameObject LastPlacedObject;
    private List<Vector2Int> fenceableGridPositions = new List<Vector2Int>();
    private List<Vector2Int> touchingRanchGridPositions = new List<Vector2Int>();

    public List<Vector2Int> FenceableGridPositions { get { return fenceableGridPositions; } }

    private void Awake() { Instance = this; }

    public static Vector2Int ToGridPosition(Vector3 world)
    {
        Vector3 local = Instance != null ? Instance.transform.InverseTransformPoint(world) : world;
        return new Vector2Int(Mathf.RoundToInt(local.x), Mathf.RoundToInt(local.y));
    }

    /// <summary>Fills the grid from the region's centre over every tile inside its outline.</summary>
    public void CreateFloodFill()
    {
        Grid = new List<TileGridTile>();
        HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        Stack<Vector2Int> open = new Stack<Vector2Int>();
        open.Push(new Vector2Int(0, 0));
        while (open.Count > 0 && Grid.Count < FloodFillLimit)
        {
            Vector2Int cell = open.Pop();
            if (!seen.Add(cell) || !GameGeometry.IsInsideAnyPath(polygonCollider2D, transform.TransformPoint(new Vector3(cell.x, cell.y, 0f)))) continue;
            Grid.Add(new TileGridTile { Position = cell, WorldPosition = transform.TransformPoint(new Vector3(cell.x, cell.y, 0f)) });
            open.Push(new Vector2Int(cell.x + 1, cell.y));
            open.Push(new Vector2Int(cell.x - 1, cell.y));
            open.Push(new Vector2Int(cell.x, cell.y + 1));
            open.Push(new Vector2Int(cell.x, cell.y - 1));
        }
    }

    public TileGridTile GetTileGridTile(Vector2Int position)
    {
        for (int i = 0; i < Grid.Count; i++)
            if (Grid[i].Position == position) return Grid[i];
        return null;
    }

    public TileGridTile GetTile(Vector3 worldPosition)
    {
        Vector3 local = transform.InverseTransformPoint(worldPosition);
        return GetTileGridTile(new Vector2Int(Mathf.RoundToInt(local.x), Mathf.RoundToInt(local.y)));
    }

    public TileGridTile GetClosestTileAtWorldPosition(Vector3 worldPosition, float maxDistance)
    {
        TileGridTile closest = null;
        float best = maxDistance * maxDistance;
        for (int i = 0; i < Grid.Count; i++)
        {
            Vector3 d = Grid[i].WorldPosition - worldPosition;
            float distance = d.x * d.x + d.y * d.y;
            if (distance <= best && (closest == null || distance < best))
            {
                best = distance;
                closest = Grid[i];
            }
        }
        return closest;
    }

    public bool AddStructureToGrid(StructuresData data)
    {
        TileGridTile tile = GetTileGridTile(data.GridTilePosition);
        if (tile == null) return false;
        tile.ObjectID = data.ID;
        tile.ObjectType = data.Type;
        return true;
    }

    public void RemoveStructureFromGrid(StructuresData data)
    {
        TileGridTile tile = GetTileGridTile(data.GridTilePosition);
        if (tile != null && tile.ObjectID == data.ID)
        {
            tile.ObjectID = -1;
            tile.ObjectType = StructureBrain.TYPES.NONE;
        }
    }

    public Vector2 X_Constraints
    {
        get { return Grid.Count == 0 ? Vector2.zero : new Vector2(Grid.Min(t => t.Position.x) - 1, Grid.Max(t => t.Position.x) + 1); }
    }

    public Vector2 Y_Constraints
    {
        get { return Grid.Count == 0 ? Vector2.zero : new Vector2(Grid.Min(t => t.Position.y) - 1, Grid.Max(t => t.Position.y) + 1); }
    }

    /// <summary>Where a fence may go: every ranch tile, the ring around it and beside each fence.</summary>
    public void UpdateFenceablePositions()
    {
        fenceableGridPositions.Clear();
        touchingRanchGridPositions.Clear();
        foreach (Structures_Ranch ranch in StructureManager.GetAllStructuresOfType<Structures_Ranch>())
        {
            fenceableGridPositions.AddRange(ranch.GetRanchTiles().Select(t => t.Position));
            List<TileGridTile> surrounding = ranch.GetSurroundingRanchTiles();
            fenceableGridPositions.AddRange(surrounding.Select(t => t.Position));
            touchingRanchGridPositions.AddRange(surrounding.Select(t => t.Position));
        }
        foreach (StructureBrain fence in StructureManager.GetAllStructuresOfType(StructureBrain.TYPES.RANCH_FENCE, true, false))
        {
            TileGridTile tile = GetTileGridTile(fence.Data.GridTilePosition);
            if (tile == null) continue;
            fenceableGridPositions.Add(tile.Position);
            foreach (Vector2Int offset in new[] { new Vector2Int(-1, 0), new Vector2Int(0, -1), new Vector2Int(0, 1), new Vector2Int(1, 0) })
            {
                TileGridTile next = GetTileGridTile(new Vector2Int(tile.Position.x + offset.x, tile.Position.y + offset.y));
                if (next != null) fenceableGridPositions.Add(next.Position);
            }
        }
    }

    /// <summary>Build mode starts at origin: overlays go down and placement follows the pointer.</summary>
    public void Play(Vector3 origin)
    {
        PointerPosition = origin;
        PlacementPosition = origin;
        IsPlacing = true;
        PlaceRequested = false;
        UpdateFenceablePositions();
        PlaceTiles();
        StartCoroutine(PlaceObject());
    }

    /// <summary>One overlay object for every grid tile.</summary>
    public void PlaceTiles()
    {
        foreach (TileGridTile tile in Grid)
            if (!TileObjects.ContainsKey(tile)) TileObjects[tile] = CreateTileObject(tile);
    }

    public GameObject CreateTileObject(TileGridTile tile)
    {
        GameObject overlay = new GameObject("Placement Tile " + tile.Position);
        overlay.transform.SetParent(transform, false);
        overlay.transform.position = tile.WorldPosition;
        overlay.AddComponent<SpriteRenderer>();
        return overlay;
    }

    /// <summary>Colours each overlay by whether its tile is free.</summary>
    public void UpdateTileAvailability()
    {
        List<TileGridTile> tiles = Grid;
        for (int i = 0; i < tiles.Count; i++)
        {
            if (TileObjects.TryGetValue(tiles[i], out GameObject overlay) && overlay != null)
                overlay.GetComponent<SpriteRenderer>().color = tiles[i].Occupied ? new Color(1f, 0f, 0f) : new Color(0f, 1f, 0f);
        }
    }

    /// <summary>The pointer moves the placement spot, and the camera follows it.</summary>
    public void UpdateMouseAndCamera()
    {
        PlacementPosition = PointerPosition;
        CurrentTile = GetClosestTileAtWorldPosition(PlacementPosition, 1.5f);
    }

    private IEnumerator PlaceObject()
    {
        while (IsPlacing)
        {
            UpdateMouseAndCamera();
            UpdateTileAvailability();
            if (PlaceRequested && CurrentTile != null && !CurrentTile.Occupied)
            {
                StructuresData data = new StructuresData { Type = StructureType, Location = FollowerLocation.Base, Position = CurrentTile.WorldPosition, GridTilePosition = CurrentTile.Position };
                StructureManager.AddStructure(data);
                LastPlacedObject = BaseLocationManager.Instance.PlaceStructure(data, new GameObject(StructureType.ToString()));
                IsPlacing = false;
                break;
            }
            PlaceRequested = false;
            yield return null;
        }
        yield return StartCoroutine(ClearTilesIE());
    }

    /// <summary>Moving a placed object: the same pointer-driven steps as placing one.</summary>
    private IEnumerator PlaceObject_o()
    {
        while (IsPlacing)
        {
            UpdateMouseAndCamera();
            UpdateTileAvailability();
            yield return null;
        }
    }

    private IEnumerator ClearTilesIE()
    {
        foreach (GameObject overlay in TileObjects.Values.ToList())
        {
            if (overlay != null) UnityEngine.Object.Destroy(overlay);
        }
        TileObjects.Clear();
        yield return null;
    }

    private void OnDestroy()
    {
        foreach (GameObject overlay in TileObjects.Values)
            if (overlay != null) UnityEngine.Object.Destroy(overlay);
        TileObjects.Clear();
    }
}

namespace Lamb.UI
{
    public class UIManager : MonoSingleton<UIManager>
    {
        public BuildMenu.UIBuildMenuController BuildMenuTemplate;
    }
}

namespace Lamb.UI.BuildMenu
{
    public class UIBuildMenuController : MonoBehaviour
    {
        public Action<StructureBrain.TYPES> OnBuildingChosen;
        public Action OnHide;
        public Action OnCancel;
        public bool DidCancel;
        public bool Showing;

        /// <summary>The name and description of every unlocked structure, as the menu lists them.</summary>
        public List<string> Entries = new List<string>();

        private void Awake()
        {
            Entries = DataManager.Instance.UnlockedStructures
                .Select(t => StructuresData.LocalizedName(t) + ": " + StructuresData.LocalizedDescription(t)).ToList();
        }

        public void Show(bool immediate) { Showing = true; }

        /// <summary>The player picks an entry: the menu closes and hands the choice on.</summary>
        public void Choose(StructureBrain.TYPES type)
        {
            Hide();
            OnBuildingChosen?.Invoke(type);
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>The player backs out of the menu.</summary>
        public void Cancel()
        {
            DidCancel = true;
            OnCancel?.Invoke();
            Hide();
            UnityEngine.Object.Destroy(gameObject);
        }

        private void Hide()
        {
            Showing = false;
            OnHide?.Invoke();
        }
    }
}

namespace src.Extensions
{
    public static class MenuExtensions
    {
        /// <summary>A live copy of a menu template.</summary>
        public static T Instantiate<T>(this T template) where T : MonoBehaviour
        {
            T copy = UnityEngine.Object.Instantiate(template);
            copy.gameObject.SetActive(true);
            return copy;
        }
    }
}

namespace I2.Loc
{
    public static class ScriptLocalization
    {
        public static class Interactions
        {
            public static string Build { get { return "Build"; } }
        }
    }
}

namespace Spine
{
    public class AnimationState
    {
        public void SetAnimation(int track, string animation, bool loop) { }
        public void AddAnimation(int track, string animation, bool loop, float delay) { }
    }
}

namespace Spine.Unity
{
    public class SkeletonAnimation : MonoBehaviour
    {
        public Spine.AnimationState AnimationState = new Spine.AnimationState();
    }
}
