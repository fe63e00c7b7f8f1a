// Stand-in for the base scene the game loads: the base room piece with its collider and cached
// outline, the Woolhaven land slots (each a Land object with its SpriteShape, walls, backdrop,
// moles, full collider and resources), the placement region, the player, the managers and the
// build menu. Load runs the game's own load steps on it; the example and the tests open this base.
using System.Collections.Generic;
using Lamb.UI;
using Lamb.UI.BuildMenu;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;

public static class BaseScene
{
    /// <summary>Plots are 20 by 15 units; the base room spans -20..20 by -15..15.</summary>
    private static readonly Rect[] PlotRects =
    {
        new Rect(-10f, -30f, 20f, 15f),
        new Rect(-30f, -30f, 20f, 15f),
        new Rect(10f, -30f, 20f, 15f),
        new Rect(30f, -30f, 20f, 15f),
    };

    public static StateMachine Player { get; private set; }

    /// <summary>Starts a new game: no save data, no items, no structures.</summary>
    public static void NewGame()
    {
        StandInEngine.UnloadAll();
        PlayerPrefs.DeleteAll();
        Inventory.Clear();
        StructureManager.Clear();
        TypeAndPlacementObjects.Entries.Clear();
        DataManager.Instance = new DataManager();
        SaveAndLoad.SAVE_SLOT = 0;
        Random.InitState(1);
    }

    /// <summary>Builds the base and runs the game's load: grid, saved structures, room.</summary>
    public static void Load()
    {
        if (DataManager.Instance == null) DataManager.Instance = new DataManager();
        Interactor.InteractionRegions.Clear();
        Interaction_Ranch.Ranches.Clear();
        Build();
        PlacementRegion.Instance.CreateFloodFill();
        BaseLocationManager.Instance.PlaceStructures();
        BiomeBaseManager.Instance.ActivateRoom(true);
        StandInEngine.Step();
    }

    /// <summary>Leaves the base and comes back to it, as the game does on a scene change.</summary>
    public static void Reload()
    {
        StandInEngine.UnloadScene();
        Load();
    }

    private static GameObject Child(string name, Transform parent, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    private static Vector2[] RectPath(Rect r)
    {
        return new[] { new Vector2(r.x, r.y), new Vector2(r.x, r.y + r.height), new Vector2(r.x + r.width, r.y + r.height), new Vector2(r.x + r.width, r.y) };
    }

    private static PolygonCollider2D Collider(GameObject go, Vector2[] path)
    {
        PolygonCollider2D collider = go.AddComponent<PolygonCollider2D>();
        collider.SetPath(0, path);
        return collider;
    }

    private static SpriteRenderer Sprite(string name, Transform parent, Vector3 position, float width, float height)
    {
        GameObject go = Child(name, parent, position);
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = UnityEngine.Sprite.Create(new Texture2D((int)(width * 32), (int)(height * 32), TextureFormat.RGBA32, false),
            new Rect(0f, 0f, width * 32f, height * 32f), new Vector2(0.5f, 0f), 32f);
        renderer.sprite.name = name;
        return renderer;
    }

    private static SpriteShapeController Shape(string name, Transform parent, Vector2[] points, string sortingLayer)
    {
        GameObject go = Child(name, parent, Vector3.zero);
        SpriteShapeController controller = go.AddComponent<SpriteShapeController>();
        for (int i = 0; i < points.Length; i++) controller.spline.InsertPointAt(i, points[i]);
        go.AddComponent<SpriteShapeRenderer>().sortingLayerName = sortingLayer;
        return controller;
    }

    private static void Build()
    {
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<GameManager>();
        managers.AddComponent<CameraManager>();
        managers.AddComponent<AudioManager>();
        managers.AddComponent<HUD_Manager>();
        managers.AddComponent<AstarPath>();
        UIManager ui = managers.AddComponent<UIManager>();
        GameObject menu = Child("Build Menu", managers.transform, Vector3.zero);
        menu.SetActive(false);
        ui.BuildMenuTemplate = menu.AddComponent<UIBuildMenuController>();

        foreach (StructureBrain.TYPES type in new[] { StructureBrain.TYPES.FARM_PLOT, StructureBrain.TYPES.RANCH, StructureBrain.TYPES.RANCH_FENCE, StructureBrain.TYPES.WOOLHAVEN_SMALL_STATUE_2 })
        {
            GameObject placement = Child("Placement " + type, managers.transform, Vector3.zero);
            placement.SetActive(false);
            TypeAndPlacementObjects.Entries.Add(new TypeAndPlacementObject { Type = type, PlacementObject = placement });
        }

        // The base room, its cached outline and its ground.
        GameObject baseRoot = new GameObject("Base");
        BiomeBaseManager biome = baseRoot.AddComponent<BiomeBaseManager>();
        GameObject roomObject = Child("Base Room", baseRoot.transform, Vector3.zero);
        BaseRoom room = roomObject.AddComponent<BaseRoom>();
        Vector2[] roomPath = RectPath(new Rect(-20f, -15f, 40f, 30f));
        room.Pieces.Add(new BaseRoomPiece { Collider = Collider(Child("Room Piece", roomObject.transform, Vector3.zero), roomPath) });
        Shape("Sprite Shape Ground", roomObject.transform, roomPath, "Ground");
        Sprite("Rubble Stone", roomObject.transform, new Vector3(12f, 8f, 0f), 1.5f, 1.5f);
        PolygonCollider2D groundValidation = Collider(Child("Ground Validation", baseRoot.transform, Vector3.zero), roomPath);
        biome.SetUp(room, groundValidation);

        // Village scenery at the room's bottom edge, where the first DLC-free plot opens.
        GameObject scenery = new GameObject("Village Scenery");
        Sprite("Tree (4)", scenery.transform, new Vector3(0f, -17f, 0f), 2f, 3f);
        Sprite("Grass Tuft (2)", scenery.transform, new Vector3(6f, -24f, 0f), 1f, 1f);
        Sprite("Lantern Post", scenery.transform, new Vector3(-1f, -16f, 0f), 0.5f, 1.5f);
        // And at the bottom of the first Woolhaven plot, where the first extra row opens.
        Sprite("Bush (5)", scenery.transform, new Vector3(2f, -31f, 0f), 1.5f, 1f);

        GameObject locationObject = new GameObject("Base Location");
        BaseLocationManager location = locationObject.AddComponent<BaseLocationManager>();
        location.StructureLayer = Child("Structures", locationObject.transform, Vector3.zero).transform;

        // Woolhaven land: one slot per plot, each with its own land object.
        GameObject dlcRoot = new GameObject("DLC Land");
        DLCLandController dlc = dlcRoot.AddComponent<DLCLandController>();
        DLCLandController.LandSlot[] slots = new DLCLandController.LandSlot[PlotRects.Length];
        for (int i = 0; i < PlotRects.Length; i++)
        {
            Rect plot = PlotRects[i];
            GameObject land = Child("DLC Land " + i, dlcRoot.transform, Vector3.zero);
            Rect full = new Rect(plot.x - 0.5f, plot.y, plot.width + 1f, plot.height + 0.5f);
            slots[i] = new DLCLandController.LandSlot
            {
                Land = land,
                SegmentCollider = Collider(Child("Segment Collider", land.transform, Vector3.zero), RectPath(plot)),
                FullCollider = Collider(Child("Full Collider", land.transform, Vector3.zero), RectPath(full)),
                ResourcesToPlace = new List<StructureBrain.TYPES> { StructureBrain.TYPES.RUBBLE, StructureBrain.TYPES.RUBBLE, StructureBrain.TYPES.TREE },
            };
            Transform walls = Child("Walls", land.transform, Vector3.zero).transform;
            Sprite("Wall Left", walls, new Vector3(plot.x, plot.y, 0f), 1f, 15f);
            Sprite("Wall Right", walls, new Vector3(plot.x + plot.width, plot.y, 0f), 1f, 15f);
            Sprite("Top (1)", walls, new Vector3(plot.x + plot.width / 2f, plot.y - 1f, 0f), 8f, 1f);
            land.SetActive(false);
        }

        // Backdrop trees stand on the left of the first plot only, so the right flank is mirrored.
        Transform backdrop = Child("Backdrop", slots[0].Land.transform, Vector3.zero).transform;
        for (int i = 0; i < 8; i++)
            Sprite("Tree Big (" + i + ")", backdrop, new Vector3(-13f - (i % 2) * 2f, -29f + i * 1.8f, 0f), 2f, 3f);

        Shape("Land Sprite Shape", slots[slots.Length - 1].Land.transform, RectPath(new Rect(-30f, -30f, 80f, 15.5f)), "Ground");

        // Moles: the mole in slot k's land sells slot k + 1; the onboarding sign sells slot 0.
        for (int k = 0; k < slots.Length - 1; k++)
        {
            Rect next = PlotRects[k + 1];
            GameObject mole = Child("Gofer " + (k + 1), slots[k].Land.transform, new Vector3(next.x + next.width / 2f, next.y + next.height + 1f, 0f));
            SkeletonAnimation spine = Child("Spine", mole.transform, mole.transform.position).AddComponent<SkeletonAnimation>();
            Interaction_SimpleConversation intro = Child("Intro Conversation", mole.transform, mole.transform.position).AddComponent<Interaction_SimpleConversation>();
            GameObject cameraTarget = Child("Camera Target", mole.transform, new Vector3(next.x + next.width / 2f, next.y + next.height / 2f, 0f));
            mole.AddComponent<Interaction_PurchaseLand>().Configure(k + 1, InventoryItem.ITEM_TYPE.STONE, 100 + 50 * k, spine, intro, cameraTarget);
        }

        // SHOW DLC land: the connector trim the plug-in copies, and the dormant hoops.
        GameObject show = Child("SHOW DLC", dlcRoot.transform, Vector3.zero);
        Shape("Show Sprite Shape", show.transform, RectPath(new Rect(-6f, -16f, 12f, 2f)), "Ground");
        Sprite("Wall (1)", show.transform, new Vector3(-4f, -16f, 0f), 1f, 2f);
        Sprite("Wall (2)", show.transform, new Vector3(4f, -16f, 0f), 1f, 2f);
        Sprite("Top (2)", show.transform, new Vector3(0f, -14.5f, 0f), 8f, 1f);
        GameObject hoops = Child("Woolhaven Hoops", dlcRoot.transform, Vector3.zero);
        Child("Hoop_Pillar_Symbol_1 (1)", hoops.transform, new Vector3(0f, -20f, 0f));
        dlc.SetUp(slots, new[] { show }, new[] { hoops });

        GameObject onboardingObject = new GameObject("Onboarding");
        GameObject bridge = Child("DLC Bridge", onboardingObject.transform, new Vector3(0f, 15f, 0f));
        PolygonCollider2D bridgeCollider = Collider(bridge, RectPath(new Rect(-2f, 14f, 4f, 6f)));
        GameObject sign = Child("Base Expansion Sign", onboardingObject.transform, new Vector3(0f, -13f, 0f));
        Interaction_PurchaseLand signInteraction = sign.AddComponent<Interaction_PurchaseLand>();
        signInteraction.Configure(0, InventoryItem.ITEM_TYPE.LOG, 50, null, null, null);
        onboardingObject.AddComponent<Onboarding>().Configure(bridge, bridgeCollider, signInteraction);

        GameObject door = new GameObject("DLC Door");
        BaseGoopDoor.DLCDoor = door.AddComponent<BaseGoopDoor>();
        BaseGoopDoor.DLCDoor.BlockingCollider = Child("Blocking Collider", door.transform, new Vector3(0f, 15f, 0f));

        GameObject regionObject = new GameObject("Placement Region");
        PlacementRegion region = regionObject.AddComponent<PlacementRegion>();
        region.polygonCollider2D = Collider(regionObject, roomPath);
        region.structureBrain = new Structures_PlacementRegion();

        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(0f, -5f, 0f);
        Player = player.AddComponent<StateMachine>();
        player.AddComponent<PlayerFarming>();
    }
}
