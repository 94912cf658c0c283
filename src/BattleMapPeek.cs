using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A look at the run's map from inside a fight or an event: the map screen itself, borrowed. Its
/// camera draws onto a page that fills the screen over what opened it, with a BACK button, and
/// held directions pan it as on the map. A map screen hidden under a fight shows while the page is
/// up; closing hands the map back as it was, hidden again and scrolled where it stood.
/// </summary>
public class BattleMapPeek
{
    private const int DefaultSortingOrder = 1510;
    private const float Padding = 32f;
    private static readonly Vector2 BackSize = new Vector2(240f, 60f);
    // The map's own pan speed, in world units a second.
    private const float PanSpeed = 8f;

    private GameObject root;
    private Map.MapView view;
    private RenderTexture picture;
    private Vector3 scrollAt;
    private bool shownHere;

    /// <summary>There is a map to look at: a map run is under way and its screen is built.</summary>
    public static bool IsAvailable => ExpeditionState.Instance != null && ExpeditionState.Instance.currentSlayMap != null
                                      && ExpeditionState.Instance.currentSlayMap.nodes != null && Map.MapView.Instance != null;

    public bool IsOpen => root != null;

    /// <summary>
    /// Builds the map page on its own canvas under the given parent, drawn above what opened it.
    /// False when there is no map to show.
    /// </summary>
    public bool Open(Transform parent, Color buttonColor, Color highlightColor, Action onBack, int sortingOrder = DefaultSortingOrder)
    {
        Close();
        if (parent == null || !IsAvailable) return false;
        view = Map.MapView.Instance;
        shownHere = ScreenHost.IsOpen(GameScreen.Map) && !ScreenHost.IsVisible(GameScreen.Map);
        if (shownHere) ScreenHost.SetVisible(GameScreen.Map, true);
        scrollAt = view.Scroll != null ? view.Scroll.transform.localPosition : Vector3.zero;
        picture = new RenderTexture(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), 24, RenderTextureFormat.ARGB32) { name = "Map Page" };
        if (view.ViewCamera != null) view.ViewCamera.targetTexture = picture;

        Canvas canvas = CodeUIBuilder.CreateCanvas(parent, "MapPage", sortingOrder);
        root = canvas.gameObject;
        var map = new GameObject("Map", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
        map.transform.SetParent(canvas.transform, false);
        CodeUIBuilder.Stretch(map.rectTransform);
        map.texture = picture;
        CodeUIBuilder.AddHoverBlocker(map.gameObject);

        CodeUIButton back = CodeUIBuilder.CreateButton(canvas.transform, "BackButton", "BACK", BackSize, 36f,
            buttonColor, highlightColor, Color.white, onBack);
        CodeUIBuilder.Place((RectTransform)back.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, Padding), BackSize);
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        navigator.SetHoverTargets(new MonoBehaviour[] { back });
        navigator.ForceHover(back);
        return true;
    }

    /// <summary>One frame of the open page: held directions pan the map. Unscaled: what opened
    /// the page may be frozen under it.</summary>
    public void Tick()
    {
        KeyBindingManager keys = KeyBindingManager.Instance;
        if (view == null || view.Scroll == null || keys == null) return;
        var pan = new Vector2(
            (keys.IsHeld(KeyBindingManager.GameAction.NavigateRight) ? 1f : 0f) - (keys.IsHeld(KeyBindingManager.GameAction.NavigateLeft) ? 1f : 0f),
            (keys.IsHeld(KeyBindingManager.GameAction.NavigateUp) ? 1f : 0f) - (keys.IsHeld(KeyBindingManager.GameAction.NavigateDown) ? 1f : 0f));
        if (pan != Vector2.zero) view.Scroll.Pan(Vector2.ClampMagnitude(pan, 1f) * PanSpeed * Time.unscaledDeltaTime);
    }

    public void Close()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        if (view != null)
        {
            if (view.ViewCamera != null && view.ViewCamera.targetTexture == picture) view.ViewCamera.targetTexture = null;
            if (view.Scroll != null) view.Scroll.transform.localPosition = scrollAt;
            if (shownHere) ScreenHost.SetVisible(GameScreen.Map, false);
        }
        if (picture != null) UnityEngine.Object.Destroy(picture);
        picture = null;
        view = null;
        shownHere = false;
    }
}
