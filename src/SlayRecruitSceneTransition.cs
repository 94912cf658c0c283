/*
 * Moves the Recruit screen up from below the screen over a blurred capture of the Map, and back
 * down when leaving, while the Map's input components are switched off. PlayEnter and PlayExit
 * each start a coroutine only when no transition is running, and the inTransition flag also makes
 * TryToggleFieldMenu ignore toggles. Entering captures and blurs the Map view, opens Recruit,
 * moves its overlay UI under a new slide layer with a CanvasGroup, and holds back interaction and
 * the enabled cursor navigators until the slide ends. The Recruit field menu is moved to its own
 * higher overlay canvas and gets a separate blurred backdrop each time it opens. Exiting slides
 * the layer down, returns to the Map, re-enables its input, unlocks the player tracker, and
 * ClearRuntimeState releases the captures and drops every reference.
 */
using System.Collections;
using System.Collections.Generic;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Slides the Recruit screen up over a blurred snapshot of the Map after Slay,
/// and slides it back down when leaving. Map input stays disabled meanwhile.
/// </summary>
public sealed class SlayRecruitSceneTransition : MonoBehaviour
{
    /// <summary>
    /// Seconds each slide takes, counted by AnimateSlide.
    /// </summary>
    private const float SlideDuration = 0.65f;
    /// <summary>
    /// Sorting orders stack Map blur (400) under the Recruit UI (500), under the field menu blur
    /// (900), under the field menu (1000), so the menu's backdrop covers the Recruit UI but not the
    /// menu.
    /// </summary>
    private const int MapBlurSortingOrder = 400;
    private const int RecruitSortingOrder = 500;
    private const int FieldMenuBlurSortingOrder = 900;
    private const int FieldMenuSortingOrder = 1000;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
    /// destroying an older instance does not clear a newer one.
    /// </summary>
    public static SlayRecruitSceneTransition Instance { get; private set; }

    private RectTransform slideLayer;
    private CanvasGroup slideCanvasGroup;
    private FieldMenu recruitFieldMenu;
    private Canvas recruitFieldMenuOverlayCanvas;
    private GameObject mapBlurCanvas;
    private RenderTexture mapBlurTexture;
    private GameObject fieldMenuBlurCanvas;
    private RenderTexture fieldMenuBlurTexture;
    /// <summary>
    /// Non-null while OpenFieldMenuWithBackdrop waits for the end of the frame; TryToggleFieldMenu
    /// ignores toggles during that wait.
    /// </summary>
    private Coroutine fieldMenuOpenRoutine;
    private bool inTransition;
    /// <summary>
    /// Only navigators that were enabled when Recruit opened are recorded, so navigators Recruit
    /// keeps disabled itself stay off after the slide.
    /// </summary>
    private readonly List<FieldCursorNavigator> navigatorsToRestore = new();

    public bool InTransition => inTransition;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        // The menu can be closed by its own Close or destroyed without this class hiding the
        // backdrop, so each frame the backdrop is dropped once the menu is gone or inactive.
        if (fieldMenuBlurCanvas != null
            && (recruitFieldMenu == null || !recruitFieldMenu.gameObject.activeInHierarchy))
        {
            HideFieldMenuBackdrop();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        // Both blurred captures and their canvases are released so they do not outlive this
        // component.
        ReleaseMapBackdrop();
        HideFieldMenuBackdrop();
    }

    public void PlayEnter()
    {
        // A call during a running transition is dropped, not queued.
        if (!inTransition)
        {
            StartCoroutine(EnterRoutine());
        }
    }

    public void PlayExit()
    {
        if (!inTransition)
        {
            StartCoroutine(ExitRoutine());
        }
    }

    private IEnumerator EnterRoutine()
    {
        // Set before the first yield, so a second PlayEnter in the same frame is ignored.
        inTransition = true;
        SetSlayMapInputEnabled(false);
        // Captured before Recruit opens, so the snapshot holds only the Map.
        yield return CaptureMapBackdrop();

        // Open Recruit; its cameras and cursor navigators stay disabled until
        // the slide completes.
        if (ScreenHost.Open(GameScreen.Recruit, bringToFront: true) == null)
        {
            // Recruit could not be opened: the Map goes back to the front with its input restored.
            FinishWithoutRecruitScene();
            yield break;
        }

        PrepareRecruitScene();
        if (slideLayer == null)
        {
            // slideLayer stays null when Recruit is not open or has no screen-space overlay
            // canvas.
            FinishWithoutRecruitScene();
            yield break;
        }

        // Wait until the Recruit controller has finished initializing.
        var controller = ScreenHost.Find<SlayRecruitSceneController>(GameScreen.Recruit);
        // If no controller is found the wait is skipped.
        while (controller != null && !controller.IsInitialized)
        {
            yield return null;
        }

        // One more frame and a forced canvas update make the layer's rect height current before it
        // is measured.
        yield return null;
        Canvas.ForceUpdateCanvases();

        // With a 1080-unit-tall canvas this is 1080, so the layer starts at (0, -1080) and eases
        // to (0, 0).
        float distance = GetSlideDistance();

        // Start the Recruit layer one full height below the screen.
        var hidden = Vector2.down * distance;
        // Set again because the height may have changed while the controller initialized.
        slideLayer.anchoredPosition = hidden;
        TransitionSounds.PlaySlide(true);
        yield return AnimateSlide(hidden, Vector2.zero);

        // Enable input only after the reveal reaches its final position.
        slideCanvasGroup.interactable = true;
        slideCanvasGroup.blocksRaycasts = true;
        // Each recorded navigator is enabled and then synced; entries destroyed meanwhile are
        // skipped.
        foreach (var navigator in navigatorsToRestore)
        {
            if (navigator != null)
            {
                navigator.enabled = true;
                navigator.SyncInputState();
            }
        }

        navigatorsToRestore.Clear();
        inTransition = false;
        TutorialTips.OnRecruitShown();
    }

    private IEnumerator ExitRoutine()
    {
        inTransition = true;
        // A pending menu open is stopped so it cannot open the menu once exit has begun.
        if (fieldMenuOpenRoutine != null)
        {
            StopCoroutine(fieldMenuOpenRoutine);
            fieldMenuOpenRoutine = null;
        }
        if (recruitFieldMenu != null && recruitFieldMenu.gameObject.activeInHierarchy)
        {
            recruitFieldMenu.Close();
        }
        // Hidden right away rather than waiting for Update's check on the next frame.
        HideFieldMenuBackdrop();
        if (slideCanvasGroup != null)
        {
            slideCanvasGroup.interactable = false;
            slideCanvasGroup.blocksRaycasts = false;
        }

        // Every Recruit navigator is disabled here, not only the ones recorded on entry.
        foreach (var navigator in ScreenHost.Components<FieldCursorNavigator>(GameScreen.Recruit))
        {
            navigator.enabled = false;
        }

        if (slideLayer != null)
        {
            Canvas.ForceUpdateCanvases();
            var hidden = Vector2.down * GetSlideDistance();
            TransitionSounds.PlaySlide(false);
            // Slides from wherever the layer is now to one full height below.
            yield return AnimateSlide(slideLayer.anchoredPosition, hidden);
        }

        // Map was closed while Recruit was shown: Recruit is closed and the Map reopened.
        if (!ScreenHost.IsOpen(GameScreen.Map))
        {
            ScreenHost.Close(GameScreen.Recruit);
            ScreenHost.Open(GameScreen.Map, bringToFront: true);

            // Give the reopened Map a frame to set up.
            yield return null;

            // ScreenHost is asked for the reopened Map's input components only after that frame.
            SetSlayMapInputEnabled(true);
            if (MapPlayerTracker.Instance != null)
            {
                MapPlayerTracker.Instance.Locked = false;
            }

            ClearRuntimeState();
            yield break;
        }

        // Map is still open: bring it to the front and close Recruit.
        ScreenHost.BringToFront(GameScreen.Map);
        // Recruit's event systems are turned off and the screen hidden before closing, while the
        // Map's are re-enabled just below.
        foreach (var eventSystem in ScreenHost.Components<EventSystem>(GameScreen.Recruit))
        {
            eventSystem.enabled = false;
        }

        ScreenHost.SetVisible(GameScreen.Recruit, false);
        ScreenHost.Close(GameScreen.Recruit);

        SetSlayMapInputEnabled(true);
        if (MapPlayerTracker.Instance != null)
        {
            MapPlayerTracker.Instance.Locked = false;
        }

        ClearRuntimeState();
    }

    /// <summary>
    /// Returns early without a slide layer if Recruit is closed or has no overlay canvas;
    /// EnterRoutine treats a null slideLayer as failure.
    /// </summary>
    private void PrepareRecruitScene()
    {
        if (!ScreenHost.IsOpen(GameScreen.Recruit))
        {
            return;
        }

        // Draw Recruit above Map and move its screen UI into a layer that slides.
        ScreenHost.BringToFront(GameScreen.Recruit);

        // Every Recruit camera is disabled; this class does not turn them back on.
        foreach (var camera in ScreenHost.Components<Camera>(GameScreen.Recruit))
        {
            camera.enabled = false;
        }

        var parent = default(Canvas);
        // Only screen-space overlay canvases count; the first one is kept unless one named
        // ScreenUI appears, which wins and ends the search. Canvases A, ScreenUI, B give ScreenUI;
        // A, B give A.
        foreach (var canvas in ScreenHost.Components<Canvas>(GameScreen.Recruit))
        {
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                continue;
            }

            if (parent == null || canvas.name == "ScreenUI")
            {
                parent = canvas;
            }

            if (canvas.name == "ScreenUI")
            {
                break;
            }
        }

        if (parent == null)
        {
            Debug.LogError("[SlayRecruitSceneTransition] ScreenUI canvas was not found.");
            return;
        }

        // Above the Map blur backdrop; the field menu gets its own canvas higher up.
        parent.overrideSorting = true;
        parent.sortingOrder = RecruitSortingOrder;

        var layerObject = new GameObject(
            "Recruit Scene Slide Layer",
            typeof(RectTransform),
            typeof(CanvasGroup)
        );

        slideLayer = layerObject.GetComponent<RectTransform>();
        slideLayer.SetParent(parent.transform, false);
        slideLayer.anchorMin = Vector2.zero;
        slideLayer.anchorMax = Vector2.one;
        slideLayer.offsetMin = Vector2.zero;
        slideLayer.offsetMax = Vector2.zero;
        slideLayer.pivot = new Vector2(0.5f, 0.5f);

        // Children are collected before reparenting because moving them while indexing the same
        // parent would shift indices and skip some; the new layer itself is excluded.
        var children = new List<Transform>();
        for (int i = 0; i < parent.transform.childCount; i++)
        {
            var child = parent.transform.GetChild(i);
            if (child != slideLayer)
            {
                children.Add(child);
            }
        }

        foreach (var child in children)
        {
            child.SetParent(slideLayer, false);
        }

        // The field menu is moved off the slide layer onto its own overlay canvas, registered with
        // the Recruit screen through ScreenHost.Adopt, so it does not move with the slide.
        recruitFieldMenu = ScreenHost.Find<FieldMenu>(GameScreen.Recruit);
        if (recruitFieldMenu != null)
        {
            var overlayObject = new GameObject(
                "Recruit Field Menu Overlay",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster)
            );
            overlayObject.layer = parent.gameObject.layer;
            ScreenHost.Adopt(overlayObject, GameScreen.Recruit);

            recruitFieldMenuOverlayCanvas = overlayObject.GetComponent<Canvas>();
            recruitFieldMenuOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            recruitFieldMenuOverlayCanvas.overrideSorting = true;
            // The field menu sits on its own canvas so it does not slide with the layer.
            recruitFieldMenuOverlayCanvas.sortingOrder = FieldMenuSortingOrder;
            // The overlay copies the parent's display and scaler settings so the menu lays out at
            // the same scale as before.
            recruitFieldMenuOverlayCanvas.targetDisplay = parent.targetDisplay;

            var overlayScaler = overlayObject.GetComponent<CanvasScaler>();
            ScreenSnapshotBlur.CopyCanvasScaler(parent, overlayScaler);
            recruitFieldMenu.transform.SetParent(overlayObject.transform, false);
            if (recruitFieldMenu.partyList != null)
            {
                // The party list's rootCanvas is pointed at the new overlay canvas the menu now
                // lives on.
                recruitFieldMenu.partyList.rootCanvas = recruitFieldMenuOverlayCanvas;
            }
        }
        slideCanvasGroup = layerObject.GetComponent<CanvasGroup>();
        // Interaction stays off until EnterRoutine's slide reaches its end.
        slideCanvasGroup.interactable = false;
        slideCanvasGroup.blocksRaycasts = false;

        navigatorsToRestore.Clear();
        foreach (var navigator in ScreenHost.Components<FieldCursorNavigator>(GameScreen.Recruit))
        {
            if (navigator.enabled)
            {
                navigatorsToRestore.Add(navigator);
                navigator.enabled = false;
            }
        }

        Canvas.ForceUpdateCanvases();
        // Parked one full height below right away, so the UI is off screen while the controller
        // initializes.
        slideLayer.anchoredPosition = Vector2.down * GetSlideDistance();
    }

    /// <summary>
    /// Returns false only for null or a menu other than the Recruit one, leaving it to the caller;
    /// true means handled, including when the toggle is ignored during a transition or a pending
    /// open.
    /// </summary>
    public bool TryToggleFieldMenu(FieldMenu fieldMenu)
    {
        if (fieldMenu == null || fieldMenu != recruitFieldMenu)
        {
            return false;
        }

        if (inTransition || fieldMenuOpenRoutine != null)
        {
            return true;
        }

        if (fieldMenu.gameObject.activeInHierarchy)
        {
            // Closing leaves the backdrop in place; Update removes it once the menu is inactive.
            fieldMenu.Close();
        }
        else
        {
            fieldMenuOpenRoutine = StartCoroutine(OpenFieldMenuWithBackdrop(fieldMenu));
        }

        return true;
    }

    /// <summary>
    /// Any earlier Map backdrop is released first; the capture waits for the end of the frame so
    /// Camera.main's view is complete. If the capture returns null, entry goes on without a
    /// backdrop.
    /// </summary>
    private IEnumerator CaptureMapBackdrop()
    {
        ReleaseMapBackdrop();
        yield return new WaitForEndOfFrame();

        mapBlurTexture = ScreenSnapshotBlur.CaptureCameraView(Camera.main, "Slay Map Blur Capture");
        if (mapBlurTexture == null)
        {
            yield break;
        }

        mapBlurTexture = ScreenSnapshotBlur.BakeBlur(mapBlurTexture, 5f);
        mapBlurCanvas = ScreenSnapshotBlur.CreateSnapshotCanvas(
            "Slay Map Blur",
            MapBlurSortingOrder,
            mapBlurTexture,
            false,
            false);
    }

    private IEnumerator OpenFieldMenuWithBackdrop(FieldMenu fieldMenu)
    {
        // Wait for the end of the frame so the capture holds the finished screen.
        yield return new WaitForEndOfFrame();
        // Rechecked after the wait because the menu may be gone or an exit may have started
        // meanwhile.
        if (fieldMenu == null || inTransition)
        {
            fieldMenuOpenRoutine = null;
            yield break;
        }

        // The backdrop is captured from the whole current screen, including the Recruit UI, before
        // the menu opens, so the menu itself is not in the blur.
        HideFieldMenuBackdrop();

        fieldMenuBlurTexture = ScreenSnapshotBlur.CaptureCurrentScreen("Field Menu Blur Capture");
        if (fieldMenuBlurTexture != null)
        {
            fieldMenuBlurTexture = ScreenSnapshotBlur.BakeBlur(fieldMenuBlurTexture, 6f);
            fieldMenuBlurCanvas = ScreenSnapshotBlur.CreateSnapshotCanvas(
                "Field Menu Background Blur",
                FieldMenuBlurSortingOrder,
                fieldMenuBlurTexture,
                true,
                true);
        }

        fieldMenu.Open();
        fieldMenuOpenRoutine = null;
    }

    private void HideFieldMenuBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref fieldMenuBlurCanvas);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref fieldMenuBlurTexture);
    }

    private void ReleaseMapBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref mapBlurCanvas);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref mapBlurTexture);
    }

    /// <summary>
    /// Eases with smoothstep t·t·(3−2t): at a quarter of the duration t = 0.25 gives 0.15625, at
    /// half it gives 0.5.
    /// </summary>
    private IEnumerator AnimateSlide(Vector2 from, Vector2 to)
    {
        float elapsed = 0f;

        while (elapsed < SlideDuration)
        {
            elapsed += Wait.UnscaledDelta;

            float time = Mathf.Clamp01(elapsed / SlideDuration);
            float eased = time * time * (3f - 2f * time);

            slideLayer.anchoredPosition = Vector2.LerpUnclamped(from, to, eased);
            yield return null;
        }

        // Leaves the layer exactly at the target position once the loop ends.
        slideLayer.anchoredPosition = to;
    }

    /// <summary>
    /// Falls back from the layer's own height, to its parent's height, to Screen.height; before
    /// layout a 0-tall layer under a 1080-tall parent gives 1080, and no layer at all gives
    /// Screen.height.
    /// </summary>
    private float GetSlideDistance()
    {
        float height = slideLayer != null ? slideLayer.rect.height : 0f;

        if (height <= 0f && slideLayer?.parent is RectTransform parentRect)
        {
            height = parentRect.rect.height;
        }

        return height > 0f ? height : Screen.height;
    }

    /// <summary>
    /// Switches the Map screen's FieldInputHandler and EventSystem components together.
    /// </summary>
    private static void SetSlayMapInputEnabled(bool enabled)
    {
        foreach (var input in ScreenHost.Components<FieldInputHandler>(GameScreen.Map))
        {
            input.enabled = enabled;
        }

        foreach (var eventSystem in ScreenHost.Components<EventSystem>(GameScreen.Map))
        {
            eventSystem.enabled = enabled;
        }
    }

    /// <summary>
    /// Same cleanup as the end of ExitRoutine, without a slide, used when entry cannot proceed.
    /// </summary>
    private void FinishWithoutRecruitScene()
    {
        ScreenHost.BringToFront(GameScreen.Map);
        ScreenHost.Close(GameScreen.Recruit);

        SetSlayMapInputEnabled(true);
        if (MapPlayerTracker.Instance != null)
        {
            MapPlayerTracker.Instance.Locked = false;
        }

        ClearRuntimeState();
    }

    /// <summary>
    /// The slide layer and field menu overlay objects are only dereferenced here, not destroyed,
    /// and inTransition is cleared last.
    /// </summary>
    private void ClearRuntimeState()
    {
        if (fieldMenuOpenRoutine != null)
        {
            StopCoroutine(fieldMenuOpenRoutine);
            fieldMenuOpenRoutine = null;
        }
        HideFieldMenuBackdrop();
        ReleaseMapBackdrop();
        slideLayer = null;
        slideCanvasGroup = null;
        recruitFieldMenu = null;
        recruitFieldMenuOverlayCanvas = null;
        navigatorsToRestore.Clear();
        inTransition = false;
    }
}
