using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.U2D;

public static partial class Program
{
    /// <summary>
    /// The Field scene, the room crawler's one shared scene (GameFlowController.Enter* load it by
    /// name): the floor's controller and its object view, the field root the loader hides for a
    /// battle, and the loader, which wakes last and builds the room or floor from the expedition
    /// state. Under the field root are the grid the loader fills with tilemaps, the container the
    /// room objects' actors stand in, the player, the camera that follows him, the step and floor
    /// counters, the party menu on its key, and the recruit menu a room's recruit opens. The scene
    /// replaces the Game scene, so it brings its own event system for the menus, and a screen host
    /// that opens a room's fights (BattleSceneLoader.LoadBattle) over the hidden field; the host is
    /// disabled, as its Start would open the title over the room.
    /// </summary>
    static void BuildFieldScene()
    {
        var events = new GameObject("EventSystem");
        events.AddComponent<EventSystem>();
        events.AddComponent<StandaloneInputModule>();

        var screens = new GameObject("ScreenHost").AddComponent<ScreenHost>();
        screens.enabled = false;
        Set(screens, "battleScreen", BattleScreenPrefab());

        // The controller and the view wake before the loader: its Awake starts the load at once,
        // and the load reaches for both.
        new GameObject("FloorController").AddComponent<FloorController>();
        var view = new GameObject("RoomView").AddComponent<RoomView>();

        var fieldRoot = new GameObject("Field");

        var grid = new GameObject("Grid").AddComponent<Grid>();
        grid.transform.SetParent(fieldRoot.transform, false);

        var objects = new GameObject("RoomObjects");
        objects.transform.SetParent(fieldRoot.transform, false);
        Set(view, "objectContainer", objects.transform);
        Set(view, "fieldObjectPrefab", BuildFieldObjectPrefab());

        GameObject player = BuildFieldPlayer(fieldRoot.transform);

        var cameraObject = new GameObject("FieldCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.transform.SetParent(fieldRoot.transform, false);
        var camera = cameraObject.AddComponent<Camera>();
        camera.orthographic = true;
        cameraObject.AddComponent<PixelPerfectCamera>();
        cameraObject.AddComponent<FieldCameraController>().target = player.transform;

        BuildFieldHud(fieldRoot.transform);
        BuildFieldMenuInput(fieldRoot.transform);
        BuildFieldRecruitMenu(fieldRoot.transform);

        var loader = new GameObject("FieldSceneLoader").AddComponent<FieldSceneLoader>();
        Set(loader, "gridContainer", grid);
        Set(loader, "player", player);
        Set(loader, "fieldRoot", fieldRoot);
    }

    /// <summary>
    /// The player on the field: the leader's field sprite, animated, faded under overhead art.
    /// </summary>
    static GameObject BuildFieldPlayer(Transform parent)
    {
        var player = new GameObject("Player");
        player.transform.SetParent(parent, false);
        player.AddComponent<SpriteRenderer>();
        player.AddComponent<SpriteAnimator>();
        player.AddComponent<OverheadFader>();
        player.AddComponent<RoomPlayerController>();
        return player;
    }

    /// <summary>
    /// The template RoomView clones for each room object: its sprite, its animator, its actor, and
    /// an overhead fader that RoomView switches on once it has the room's overhead tilemap.
    /// </summary>
    static GameObject BuildFieldObjectPrefab()
    {
        return StandIn.CreatePrefab("FieldObject", root =>
        {
            root.AddComponent<SpriteRenderer>();
            var animator = root.AddComponent<SpriteAnimator>();
            root.AddComponent<RoomObjectActor>().animator = animator;
            root.AddComponent<OverheadFader>().enabled = false;
        });
    }

    /// <summary>
    /// The recruit menu (RecruitMenuController, which a recruit's ShowRecruitMenu waits on): a card
    /// with the recruit's member card, their core stats and the RECRUIT and EXIT buttons, closed
    /// until shown. Confirm or RECRUIT takes the recruit; Cancel or EXIT declines.
    /// </summary>
    static void BuildFieldRecruitMenu(Transform parent)
    {
        GameObject statRow = BuildStatEntryPrefab();
        GameObject readOnlyRow = BuildReadOnlyRowPrefab();
        GameObject canvasRoot = StandIn.CreateUIPrefab("RecruitMenuCanvas", root =>
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = CodeUIBuilder.ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
            root.AddComponent<GraphicRaycaster>();

            Image background = CodeUIBuilder.CreatePanel(root.transform, "RecruitMenu", NesWindow.Fill, false, true);
            RectTransform card = background.rectTransform;
            CodeUIBuilder.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(780f, 760f));
            card.gameObject.AddComponent<CanvasGroup>();
            card.gameObject.AddComponent<SmoothScaler>();

            RectTransform main = CodeUIBuilder.CreateRect(card, "Main");
            CodeUIBuilder.Place(main, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(730f, 150f));
            FieldMenuPartyEntry entry = BuildMemberCard(main, "Recruit Entry", new Vector2(730f, 150f));

            RectTransform statsArea = CodeUIBuilder.CreateRect(card, "Core Stats");
            CodeUIBuilder.Place(statsArea, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -200f), new Vector2(730f, 440f));
            var stats = statsArea.gameObject.AddComponent<CoreStatsPanel>();
            Set(stats, "contentRoot", MenuList(statsArea, "CoreStatsList", out _));
            Set(stats, "statEntryPrefab", statRow);
            Set(stats, "readOnlyStatEntryPrefab", readOnlyRow);

            CodeUIButton recruit = CodeUIBuilder.CreateButton(card, "RecruitButton", "RECRUIT", new Vector2(300f, 64f), 34f,
                new Color(0f, 0f, 0f, 0f), new Color(1f, 1f, 1f, 0.12f), Color.white, null);
            CodeUIBuilder.Place((RectTransform)recruit.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-170f, 28f), new Vector2(300f, 64f));
            CodeUIButton exit = CodeUIBuilder.CreateButton(card, "ExitButton", "EXIT", new Vector2(300f, 64f), 34f,
                new Color(0f, 0f, 0f, 0f), new Color(1f, 1f, 1f, 0.12f), Color.white, null);
            CodeUIBuilder.Place((RectTransform)exit.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(170f, 28f), new Vector2(300f, 64f));

            var menu = card.gameObject.AddComponent<RecruitMenu>();
            Set(menu, "recruitEntry", entry);
            Set(menu, "coreStatsPanel", stats);
            Set(menu, "recruitButton", recruit.GetComponent<HoverButton>());
            Set(menu, "exitButton", exit.GetComponent<HoverButton>());
            Set(root.AddComponent<RecruitMenuController>(), "recruitMenu", menu);
        });
        canvasRoot.transform.SetParent(parent, false);
    }

    /// <summary>The field's counters: steps taken against the room's limit, and the floor.</summary>
    static void BuildFieldHud(Transform parent)
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(parent, "FieldHud", 100);

        TextMeshProUGUI steps = CodeUIBuilder.CreateText(canvas.transform, "StepCounter", string.Empty, 36f,
            Color.white, TextAlignmentOptions.TopRight);
        CodeUIBuilder.Place(steps.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-32f, -24f), new Vector2(320f, 48f));
        Set(steps.gameObject.AddComponent<StepCounterUI>(), "stepText", steps);

        BuildFloorCounter(canvas.transform);
    }

    /// <summary>The floor counter (FloorCounterUI) in a HUD's top-left corner, the ascension before the floor.</summary>
    static void BuildFloorCounter(Transform canvas)
    {
        TextMeshProUGUI floor = CodeUIBuilder.CreateText(canvas, "FloorCounter", string.Empty, 36f,
            Color.white, TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(floor.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(32f, -24f), new Vector2(320f, 48f));
        Set(floor.gameObject.AddComponent<FloorCounterUI>(), "floorText", floor);
    }
}
