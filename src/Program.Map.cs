using Map;
using UnityEngine;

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
        BuildFieldMenuInput(root.transform);
        BuildShopMenu(root.transform);
        return root;
    }
}
