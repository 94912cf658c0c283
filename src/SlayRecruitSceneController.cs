/*
 * Runs the recruit scene: one frame after Start it generates recruit candidates and offers them
 * through a replacing UI screen, one centred panel, or two panels side by side. The first accepted
 * offer is recorded, and then the game returns to the slay map. In the side-by-side case the
 * template panel is cloned, a second RecruitSlayMenuController is added to the clone, and one
 * shared cursor covers both panels. On handheld layouts the panels are rescaled to fit the canvas
 * width and stay below the info box. IsInitialized is set on every exit from Start, failures
 * included.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// An order of 200 makes this component's Start run after scripts left at the default order.
/// </summary>
[DefaultExecutionOrder(200)]
public class SlayRecruitSceneController : MonoBehaviour
{
    [Header("Offer Template")]
    [SerializeField]
    private RecruitSlayMenu menuTemplate;

    [SerializeField]
    private RecruitSlayMenuController primaryController;

    [Header("Layout")]
    [SerializeField]
    private float horizontalOffset = 430f;

    private const float HandheldEdgeMargin = 12f;
    private const float HandheldGap = 56f;
    private const float HandheldLabelClearance = 8f;

    private bool resolved;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// The offers of an active replacement recruit screen. That screen has no GameObject of this
    /// class, so the offers travel through statics and the pick button calls back here.
    /// </summary>
    public static List<PartyMember> PackOffers { get; private set; }

    public static void PackPick(int index)
    {
        // Out-of-range indexes, and calls with no owning controller or no offers, do nothing. A
        // valid pick counts as an acceptance, and ResolveOffer ignores any pick after the first.
        if (packOwner == null || PackOffers == null || index < 0 || index >= PackOffers.Count)
        {
            return;
        }

        UiSounds.Confirm();
        packOwner.ResolveOffer(PackOffers[index], true);
    }

    /// <summary>
    /// Set only when the replacement screen is used; OnDestroy clears it, together with PackOffers,
    /// only when this instance owns it.
    /// </summary>
    private static SlayRecruitSceneController packOwner;
    private UiScreen packScreen;

    private void OnDestroy()
    {
        if (packOwner == this)
        {
            packOwner = null;
            PackOffers = null;
        }

        // Closes the replacement screen if the scene is torn down before a pick.
        if (packScreen != null)
        {
            packScreen.Close();
        }
    }

    private IEnumerator Start()
    {
        yield return null;

        if (menuTemplate == null)
        {
            menuTemplate = UnityEngine.Object.FindFirstObjectByType<RecruitSlayMenu>(FindObjectsInactive.Include);
        }

        if (primaryController == null)
        {
            primaryController = UnityEngine.Object.FindFirstObjectByType<RecruitSlayMenuController>(FindObjectsInactive.Include);
        }

        if (menuTemplate == null || primaryController == null)
        {
            Debug.LogError("[SlayRecruitSceneController] Recruit offer template is not wired.");
            IsInitialized = true;
            yield break;
        }

        int offerCount = RecruitOffers.Count;
        List<PartyMember> candidates = RecruitOffers.Generate(offerCount);
        // Only an empty result is an error: with a Count of 2 and one generated candidate, the
        // single-panel layout below is used.
        if (candidates.Count == 0)
        {
            Debug.LogError($"[SlayRecruitSceneController] Expected {offerCount} recruit candidates, generated none.");
            IsInitialized = true;
            yield break;
        }

        // When the UI host replaces the recruit screen, the offers are shown there instead.
        if (UiHost.Replaces("recruit"))
        {
            packOwner = this;
            PackOffers = candidates;
            // If OpenScreen returns null, setup falls through to the panel layouts, and the static
            // offers stay set.
            packScreen = UiHost.Current.OpenScreen("recruit", null, 520);
            if (packScreen != null)
            {
                IsInitialized = true;
                yield break;
            }
        }

        if (candidates.Count == 1)
        {
            // A single offer is centred at x = 0.
            PositionMenu(menuTemplate, 0f);
            if (HandheldUi.Active)
            {
                FitSingleForHandheld(menuTemplate);
            }
            primaryController.ShowRecruit(candidates[0], accepted => ResolveOffer(candidates[0], accepted));
            ConfigureSharedNavigation(menuTemplate, null);
            IsInitialized = true;
            yield break;
        }

        // With more than two candidates, only the first two are offered.
        GameObject rightObject = UnityEngine.Object.Instantiate(menuTemplate.gameObject, menuTemplate.transform.parent);
        rightObject.name = "RecruitMenu Right";
        RecruitSlayMenu rightMenu = rightObject.GetComponent<RecruitSlayMenu>();
        RecruitSlayMenuController rightController = rightObject.AddComponent<RecruitSlayMenuController>();

        PositionMenu(menuTemplate, -horizontalOffset);
        PositionMenu(rightMenu, horizontalOffset);
        if (HandheldUi.Active)
        {
            FitSideBySideForHandheld(menuTemplate, rightMenu);
        }

        // The clone keeps the template's active state. Activating it runs the added controller's
        // Awake, which finds this panel and subscribes to its buttons before ShowRecruit relies on
        // them. Because isShowing is then true, that controller's Start does not hide the panel
        // again.
        if (!rightObject.activeSelf)
        {
            rightObject.SetActive(true);
        }

        primaryController.ShowRecruit(candidates[0], accepted => ResolveOffer(candidates[0], accepted));
        rightController.ShowRecruit(candidates[1], accepted => ResolveOffer(candidates[1], accepted));

        // One shared cursor runs over the targets of both menus.
        ConfigureSharedNavigation(menuTemplate, rightMenu);
        IsInitialized = true;
    }

    private static void ConfigureSharedNavigation(RecruitSlayMenu leftMenu, RecruitSlayMenu rightMenu)
    {
        if (leftMenu == null)
        {
            return;
        }

        leftMenu.UseSharedNavigator();
        rightMenu?.UseSharedNavigator();

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        // Applies pending layout before the targets are gathered.
        Canvas.ForceUpdateCanvases();
        // Null and duplicate targets are dropped, and the left panel's targets come first, so the
        // fallback start is the left panel's first target.
        List<MonoBehaviour> targets = leftMenu.GetNavigationTargets()
            .Concat(rightMenu != null ? rightMenu.GetNavigationTargets() : Enumerable.Empty<MonoBehaviour>())
            .Where(target => target != null)
            .Distinct()
            .ToList();

        navigator.SetHoverTargets(targets);

        // Start on the left menu's default target, or the first available one.
        MonoBehaviour startingTarget = leftMenu.DefaultNavigationTarget;
        if (startingTarget == null || !targets.Contains(startingTarget))
        {
            startingTarget = targets.FirstOrDefault();
        }

        if (startingTarget != null)
        {
            navigator.ForceHover(startingTarget, true);
        }
    }

    /// <summary>
    /// Both menus at one shared scale: as wide as the canvas width allows, and no larger than
    /// the scale that keeps them clear of the info box.
    /// </summary>
    private static void FitSideBySideForHandheld(RecruitSlayMenu left, RecruitSlayMenu right)
    {
        RectTransform leftBox = (RectTransform)left.transform;
        SmoothScaler leftScaler = left.GetComponent<SmoothScaler>();
        SmoothScaler rightScaler = right.GetComponent<SmoothScaler>();
        if (leftScaler == null || rightScaler == null || leftBox.rect.width <= 0f)
        {
            return;
        }

        float boxWidth = leftBox.rect.width;
        float screenWidth = CodeUIBuilder.CanvasSize(leftBox).x;

        // With a canvas width of 1280 and a box width of 400, the width limit is (1280 - 24 - 56)
        // / 800 = 1.5; the smaller of that and the height scale is used.
        float scale = Mathf.Min(HandheldHeightScale(left, leftScaler), (screenWidth - (2f * HandheldEdgeMargin) - HandheldGap) / (2f * boxWidth));

        // Places the centres one scaled box width plus the gap apart: at scale 1.5, spread = (600
        // + 56) / 2 = 328.
        float spread = (boxWidth * scale + HandheldGap) / 2f;

        leftScaler.SetShownScale(scale);
        rightScaler.SetShownScale(scale);
        PositionMenu(left, -spread);
        PositionMenu(right, spread);
    }

    /// <summary>The largest shown scale at which the menu fits between the bottom of the screen and the info box.</summary>
    private static float HandheldHeightScale(RecruitSlayMenu menu, SmoothScaler scaler)
    {
        RectTransform boxRect = (RectTransform)menu.transform;
        RectTransform screenSpace = boxRect.parent as RectTransform;
        RectTransform info = InfoBoxController.Instance != null ? InfoBoxController.Instance.transform as RectTransform : null;

        float naturalDrop = boxRect.rect.height + 140f;
        // The current shown scale is returned unchanged when there is no parent RectTransform or
        // no info box, and the Min below means this method only ever shrinks the scale.
        if (screenSpace == null || info == null || naturalDrop <= 0f)
        {
            return scaler.ShownScale.x;
        }

        float restingBottom = RestingBottom(info, screenSpace);
        float gapToScreenBottom = screenSpace.rect.yMin + 104f;
        float space = restingBottom - HandheldLabelClearance - gapToScreenBottom;
        // Written as !(space > 0) so a NaN space also keeps the current scale.
        if (!(space > 0f))
        {
            return scaler.ShownScale.x;
        }

        // With restingBottom 300 and yMin -540, space is 300 - 8 + 436 = 728. A box height of 500
        // gives 728 / 640, about 1.14, which is then capped at the shown scale.
        return Mathf.Min(scaler.ShownScale.x, space / naturalDrop);
    }

    /// <summary>
    /// The bottom of the box in the given space, measured with every scaler on its way at its shown scale.
    /// </summary>
    private static float RestingBottom(RectTransform box, RectTransform space)
    {
        List<(Transform transform, Vector3 scale)> saved = new List<(Transform transform, Vector3 scale)>();
        // Each SmoothScaler between the box and the space is set to its shown scale for the
        // measurement, so a panel still scaling in is measured at its final size; the scales are
        // restored before returning.
        for (Transform t = box; t != null && t != space; t = t.parent)
        {
            if (t.TryGetComponent(out SmoothScaler scaler))
            {
                saved.Add((t, t.localScale));
                t.localScale = scaler.ShownScale;
            }
        }

        Vector3[] corners = new Vector3[4];
        box.GetWorldCorners(corners);
        foreach ((Transform transform, Vector3 scale) in saved)
        {
            transform.localScale = scale;
        }

        // GetWorldCorners puts the bottom-left corner first, so this is the box's bottom edge in
        // the space's local coordinates.
        return space.InverseTransformPoint(corners[0]).y;
    }

    /// <summary>
    /// One menu: scale it down until it fits below the info box.
    /// </summary>
    private static void FitSingleForHandheld(RecruitSlayMenu menu)
    {
        SmoothScaler scaler = menu.GetComponent<SmoothScaler>();
        if (scaler == null || ((RectTransform)menu.transform).rect.width <= 0f)
        {
            return;
        }

        // Only the scale changes here; the panel stays at the horizontal position it already has.
        scaler.SetShownScale(HandheldHeightScale(menu, scaler));
    }

    private static void PositionMenu(RecruitSlayMenu menu, float x)
    {
        if (menu == null)
        {
            return;
        }

        if (menu.transform is RectTransform rect)
        {
            // Only x changes, y is kept, and a menu without a RectTransform is left where it is.
            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
        }
    }

    private void ResolveOffer(PartyMember candidate, bool accepted)
    {
        // Declines are ignored, so closing one panel leaves the other offer open.
        if (resolved || !accepted || candidate == null)
        {
            return;
        }

        // Set before anything else runs, so a second acceptance does nothing even when no
        // GameFlowController is found.
        resolved = true;
        RecruitOffers.Accept(candidate);
        if (packScreen != null)
        {
            packScreen.Close();
            // Cleared so that OnDestroy does not close the screen a second time.
            packScreen = null;
        }
        BootstrapSettings.DisableBootstraps = true;

        if (GameFlowController.Instance != null)
        {
            GameFlowController.Instance.ReturnToSlayMapFromRecruit();
        }
        else
        {
            Debug.LogError("[SlayRecruitSceneController] No GameFlowController to return to the map with.");
        }
    }
}
