using Map;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// The map screen: the camera the map is seen through, the scroll that carries the map root,
    /// and on the root the view, the manager that loads or generates the run's map, and the
    /// tracker that takes the player's picks; the floor counter over it.
    /// </summary>
    static GameObject BuildMapPrefab()
    {
        var root = new GameObject("MapScreen");

        var cameraObject = new GameObject("MapCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.transform.SetParent(root.transform, false);
        cameraObject.transform.localPosition = new Vector3(0f, 0f, -10f);
        var camera = cameraObject.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 5f;
        // The pointer finds the nodes through their 2D colliders.
        cameraObject.AddComponent<UnityEngine.EventSystems.Physics2DRaycaster>();

        var scrollObject = new GameObject("MapScroll");
        scrollObject.transform.SetParent(root.transform, false);
        var scroll = scrollObject.AddComponent<MapScroll>();

        var mapRoot = new GameObject("MapRoot");
        mapRoot.transform.SetParent(scrollObject.transform, false);

        var view = root.AddComponent<MapView>();
        Set(view, "viewCamera", camera);
        Set(view, "scroll", scroll);
        Set(view, "mapRoot", mapRoot);
        Set(scroll, "view", view);

        var manager = root.AddComponent<MapManager>();
        manager.view = view;

        var tracker = root.AddComponent<MapPlayerTracker>();
        tracker.mapManager = manager;
        tracker.view = view;

        BuildFloorCounter(CodeUIBuilder.CreateCanvas(root.transform, "MapHud", 100).transform);
        BuildKeyItemBar(CodeUIBuilder.CreateCanvas(root.transform, "KeyItemBarCanvas", 20).transform);
        BuildFieldMenuInput(root.transform);
        BuildShopMenu(root.transform);

        // The field menu key's on-screen twin, in the top-right corner: a plate with its glyph.
        Canvas hud = CodeUIBuilder.CreateCanvas(root.transform, "MapHud", 10);
        Image plate = CodeUIBuilder.CreatePanel(hud.transform, "FieldMenuButton", Color.black, false, true);
        CodeUIBuilder.Place(plate.rectTransform, Vector2.one, Vector2.one, new Vector2(-24f, -24f), new Vector2(72f, 72f));
        CodeUIBuilder.CreatePanel(plate.rectTransform, "Icon", Color.white, true, false);
        // The key's prompt at the plate's lower-left corner.
        Image prompt = CodeUIBuilder.CreatePanel(plate.rectTransform, "Prompt", Color.white);
        CodeUIBuilder.Place(prompt.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(32f, 32f));
        plate.gameObject.AddComponent<FieldMenuButton>();
        return root;
    }

    /// <summary>
    /// The key item relic bar in the top-left corner, at (24, -24): a row of 56x56 slots, each a
    /// backdrop that takes the pointer with the item's icon over it.
    /// </summary>
    static void BuildKeyItemBar(Transform canvas)
    {
        RectTransform bar = CodeUIBuilder.CreateRect(canvas, "KeyItemBar");
        CodeUIBuilder.Place(bar, Vector2.up, Vector2.up, new Vector2(24f, -24f), new Vector2(0f, 56f));
        var row = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = 8f;
        row.childControlWidth = row.childControlHeight = row.childForceExpandWidth = row.childForceExpandHeight = false;
        Image background = CodeUIBuilder.CreatePanel(null, "KeyItemSlot", Color.white, false, true);
        background.rectTransform.sizeDelta = new Vector2(56f, 56f);
        background.gameObject.AddComponent<HoverSelectable>();
        var slot = background.gameObject.AddComponent<KeyItemBarSlot>();
        Set(slot, "background", background);
        Set(slot, "icon", CodeUIBuilder.CreatePanel(background.transform, "Icon", Color.white, true, false));
        var controller = bar.gameObject.AddComponent<KeyItemBarController>();
        Set(controller, "slotContainer", bar);
        Set(controller, "slotPrefab", slot);
        Prefab(background.gameObject);

        // The slots' tooltip: a 360-wide card, top-left pivot, sized to its text; it hides itself on Awake.
        Image card = CodeUIBuilder.CreatePanel(canvas, "KeyItemBarTooltip", Color.black);
        CodeUIBuilder.Place(card.rectTransform, new Vector2(0.5f, 0.5f), Vector2.up, Vector2.zero, new Vector2(360f, 0f));
        card.gameObject.AddComponent<VerticalLayoutGroup>();
        card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var tooltipText = CodeUIBuilder.CreateText(card.transform, "Text", "", 24f, Color.white, TMPro.TextAlignmentOptions.TopLeft);
        Set(card.gameObject.AddComponent<KeyItemBarTooltip>(), "text", tooltipText);
    }
}
