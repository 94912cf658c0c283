/*
 * Shows a second copy of a field menu over a blurred still of the screen, without changing the
 * menu it was asked to show. Show creates one persistent instance on demand and forwards to Open,
 * which ignores calls while a copy is open or still being built. The build runs as a coroutine: it
 * waits for the frame to finish, captures and blurs the screen, builds an overlay canvas and
 * instantiates the copy into it. Close, also reached from Update once the source menu is
 * destroyed, removes the copy, both canvases and the blur texture.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Read-only presentation of the field menu for inspection. The real menu
/// instance is left untouched; this overlay spawns an isolated copy of the
/// menu over a blurred snapshot of the screen.
/// </summary>
public sealed class FieldMenuInspectOverlay : MonoBehaviour
{
    /// <summary>
    /// The blur canvas sorts below the menu canvas, so the copy draws over the blurred still.
    /// </summary>
    const int BlurSortingOrder = 900;
    const int MenuSortingOrder = 1000;
    const float BlurSize = 6f;

    public static FieldMenuInspectOverlay Instance { get; private set; }
    public bool IsOpen => copyMenu != null;
    public bool IsBusy => openRoutine != null;

    FieldMenu sourceMenu;
    FieldMenu copyMenu;
    GameObject overlayCanvasObject;
    GameObject blurCanvasObject;
    RenderTexture blurTexture;
    Coroutine openRoutine;

    public static void Show(FieldMenu source)
    {
        if (source == null) return;
        if (Instance == null)
        {
            GameObject go = new GameObject("Field Menu Inspect Overlay");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<FieldMenuInspectOverlay>();
        }
        Instance.Open(source);
    }

    void OnDestroy()
    {
        // Clearing the static only when it points at this object lets the next Show build a fresh
        // instance.
        if (Instance == this) Instance = null;
        ReleaseBackdrop();
    }

    void Update()
    {
        // The source is tested with Unity's null check, so a destroyed source menu closes the copy
        // on the next frame.
        if (IsOpen && sourceMenu == null)
            Close();
    }

    void Open(FieldMenu source)
    {
        if (IsOpen || IsBusy) return;
        sourceMenu = source;
        openRoutine = StartCoroutine(OpenRoutine(source));
    }

    IEnumerator OpenRoutine(FieldMenu source)
    {
        // Waiting for the end of the frame lets the capture see the fully rendered frame; the
        // source is checked again afterwards because it may have been destroyed during the wait.
        yield return new WaitForEndOfFrame();
        if (source == null)
        {
            openRoutine = null;
            yield break;
        }

        // Adopt the whole presentation onto the field menu's own screen.
        GameScreen? screen = ScreenHost.Of(source.gameObject);

        blurTexture = ScreenSnapshotBlur.CaptureCurrentScreen("Field Menu Inspect Blur Capture");
        if (blurTexture != null)
        {
            blurTexture = ScreenSnapshotBlur.BakeBlur(blurTexture, BlurSize);
            blurCanvasObject = ScreenSnapshotBlur.CreateSnapshotCanvas(
                "Field Menu Inspect Blur",
                BlurSortingOrder,
                blurTexture,
                blocksRaycasts: true);
            MoveToScreen(blurCanvasObject, screen);
        }

        Canvas sourceCanvas = source.GetComponentInParent<Canvas>();
        overlayCanvasObject = new GameObject("Field Menu Inspect Overlay Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The canvas is built inactive and moved to the menu's screen before it is shown; when no
        // screen is found, MoveToScreen does nothing.
        overlayCanvasObject.SetActive(false);
        if (sourceCanvas != null) overlayCanvasObject.layer = sourceCanvas.gameObject.layer;
        MoveToScreen(overlayCanvasObject, screen);
        Canvas canvas = overlayCanvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = MenuSortingOrder;
        if (sourceCanvas != null)
            canvas.targetDisplay = sourceCanvas.targetDisplay;
        // Copying the source's scaler settings lays the copy out at the same scale as the original
        // menu.
        ScreenSnapshotBlur.CopyCanvasScaler(sourceCanvas, overlayCanvasObject.GetComponent<CanvasScaler>());

        // Prefer the inspect prefab over cloning the scene instance; the copy
        // is configured below.
        GameObject sourceMenuObject = source.InspectMenuPrefab;
        if (sourceMenuObject == null)
        {
            Debug.LogWarning("[FieldMenuInspectOverlay] No inspect menu prefab " +
                "assigned; falling back to cloning the scene menu, whose " +
                "sub-panels may be unwired.");
            sourceMenuObject = source.gameObject;
        }
        // The copy is created under the still-inactive canvas and then deactivated itself, so
        // activating the canvas next does not wake it; it stays inactive here and is handed to
        // ConfigureAsInspectCopy and Open.
        GameObject copyObject = Instantiate(sourceMenuObject, overlayCanvasObject.transform, false);
        copyObject.name = "FieldMenu (Inspect Copy)";
        copyObject.SetActive(false);
        overlayCanvasObject.SetActive(true);
        copyMenu = copyObject.GetComponent<FieldMenu>();
        if (copyMenu == null)
        {
            Debug.LogWarning("[FieldMenuInspectOverlay] Clone is missing its FieldMenu component.");
            // Close removes the canvases and blur already built, so a failed build leaves no
            // partial overlay.
            Close();
            openRoutine = null;
            yield break;
        }

        copyMenu.ConfigureAsInspectCopy(canvas);
        copyMenu.Open();
        openRoutine = null;
    }

    public void Close()
    {
        if (openRoutine != null)
        {
            StopCoroutine(openRoutine);
            openRoutine = null;
        }

        if (copyMenu != null)
        {
            GameObject copy = copyMenu.gameObject;
            // Focus is popped while copyMenu is still set, and copyMenu is nulled before Destroy
            // so IsOpen reads false at once rather than after Unity's deferred destroy.
            FieldCursorNavigator.Instance.PopFocus(copyMenu);
            copyMenu = null;
            Destroy(copy);
        }

        ReleaseBackdrop();
        sourceMenu = null;
    }

    void ReleaseBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref overlayCanvasObject);
        ScreenSnapshotBlur.DestroyRuntimeObject(ref blurCanvasObject);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref blurTexture);
    }

    static void MoveToScreen(GameObject target, GameScreen? screen)
    {
        if (target != null && screen.HasValue)
            ScreenHost.Adopt(target, screen.Value);
    }
}
