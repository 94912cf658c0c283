using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Map;

/// <summary>
/// Points at controls for the duration of a lesson — an arrow settling onto each,
/// following it as it moves, shown for as long as the current step names one.
///
/// A box standing in the middle of the screen teaches nothing about where to look.
/// Nothing here is shown unless asked for, so a player who does not need pointing
/// at is never pointed at.
///
/// Arrows are the whole of it: there is no dimmer behind the controls, and the tip
/// box is left where it is.
///
/// The arrow drawing and placement are shared with the tutorial's tips through
/// TutorialTipPopup rather than maintained twice.
/// </summary>
public class LessonGuide : MonoBehaviour
{
    /// <summary>
    /// Deliberately not 2000: on the battle view, itself a separate scaled canvas,
    /// that would sit on top of the game's own ESC prompt. At this value the overlay
    /// is under tip_box's 3000 and over anything else.
    /// </summary>
    private const int SortingOrder = 1400;

    /// <summary>
    /// Re-find the controls at most this often, so it keeps up with a menu changing
    /// page under the player.
    /// </summary>
    private const float RefreshInterval = 0.2f;

    /// <summary>
    /// Extra resolved targets beyond this count get no arrow.
    /// </summary>
    private const int MaxArrows = 4;

    private static LessonGuide instance;

    /// <summary>Where an arrow aims from when there is no tip box to aim away from.</summary>
    private static readonly Rect Nowhere = new Rect(-100000f, -100000f, 0f, 0f);

    private Canvas canvas;
    private readonly List<Image> arrows = new List<Image>();
    private readonly List<Vector2> arrowBase = new List<Vector2>();
    private readonly List<Vector2> arrowSide = new List<Vector2>();
    private readonly List<Rect> targetScratch = new List<Rect>();
    private Sprite arrowSprite;

    private float nextRefresh;
    private string target;
    private Func<string> step;

    /// <summary>The step currently being pointed at, or null.</summary>
    public static string CurrentTarget =>
        instance != null && instance.canvas != null && instance.canvas.enabled ? instance.target : null;

    /// <summary>Arrows currently drawn around the pointed-at controls.</summary>
    public static int ArrowCount
    {
        get
        {
            if (CurrentTarget == null)
            {
                return 0;
            }

            int n = 0;
            foreach (Image arrow in instance.arrows)
            {
                if (arrow.gameObject.activeSelf)
                {
                    n++;
                }
            }

            return n;
        }
    }

    /// <summary>
    /// Starts pointing at wherever the named step currently says, and keeps doing so
    /// until something hides it. A second call replaces the first.
    ///
    /// A delegate rather than a name, so a step can depend on the whole game, and a
    /// second lesson's arrows cannot be confused with this one's.
    /// </summary>
    public static void Show(Func<string> stepTarget)
    {
        if (instance == null)
        {
            var go = new GameObject("LessonGuide");
            // Survives scene loads, so a lesson spanning a load keeps one guide instead of making
            // a second.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<LessonGuide>();
        }

        instance.step = stepTarget;
        instance.enabled = true;
        // Zero forces a refresh on the next Update, so a new step is placed without waiting out
        // the interval.
        instance.nextRefresh = 0f;
    }

    /// <summary>
    /// Stops pointing, but only when passed the same delegate Show was given, so a
    /// lesson stopping late does not lift arrows a later one has started pointing with.
    /// </summary>
    public static void Hide(Func<string> stepTarget)
    {
        // Delegates compare by method and target; the static GuideStep of each lesson compares
        // equal only to itself.
        if (instance == null || instance.step != stepTarget)
        {
            return;
        }

        instance.step = null;
        instance.target = null;

        if (instance.canvas != null)
        {
            instance.canvas.enabled = false;
        }

        instance.enabled = false;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        EnsureBuilt();

        string wanted = StepTarget();
        // The canvas is hidden whenever the step returns null, but the arrows and step stay, ready
        // for the next frame.
        canvas.enabled = wanted != null;

        if (wanted != target)
        {
            // A changed target refreshes at once instead of leaving arrows on the old controls for
            // up to 0.2 s.
            nextRefresh = 0f;
        }

        target = wanted;

        if (wanted == null)
        {
            return;
        }

        // Real time is used so the refresh keeps running while the game's timeScale is paused.
        if (Time.realtimeSinceStartup >= nextRefresh)
        {
            Refresh();
        }

        TutorialTipPopup.Bob(arrows, arrowBase, arrowSide);
    }

    /// <summary>
    /// What to point at this frame, or null. Asks rather than holding a value, so a
    /// control arriving late is picked up, and one that goes away takes its arrow
    /// with it.
    ///
    /// Holds still while the battle pause menu is up, and while a tip box is up, since
    /// this canvas stacks above the dialogs and would otherwise draw through them.
    /// </summary>
    private string StepTarget()
    {
        if (step == null || BattlePauseMenu.IsUp || TutorialTips.IsShowing)
        {
            return null;
        }

        return step();
    }

    /// <summary>
    /// Re-finds the step's controls. Arrows accumulate as they are needed and are only
    /// hidden when not — a menu that shrinks should not have to rebuild the guide.
    /// </summary>
    private void Refresh()
    {
        nextRefresh = Time.realtimeSinceStartup + RefreshInterval;

        var canvasRect = (RectTransform)canvas.transform;
        Rect bounds = canvasRect.rect;

        Vector2? side;
        string id = TutorialTipPopup.ParseSide(target, out side);

        targetScratch.Clear();
        TutorialTargets.Resolve(id, targetScratch);

        int used = 0;
        foreach (Rect local in targetScratch)
        {
            if (used >= MaxArrows)
            {
                break;
            }

            Rect rect;
            if (!TutorialTipPopup.ScreenToLocal(canvasRect, local, out rect))
            {
                // Rects that cannot map onto this canvas are skipped without using up an arrow.
                continue;
            }

            Vector2 spot;
            Vector2 away;
            TutorialTipPopup.ArrowSpot(rect, Nowhere, bounds, side, out spot, out away);

            Image arrow = GetArrow(used);
            // The base and side lists are grown alongside arrows so the same index works in all
            // three for Bob.
            while (arrowBase.Count <= used)
            {
                arrowBase.Add(Vector2.zero);
                arrowSide.Add(Vector2.up);
            }

            arrowBase[used] = spot;
            arrowSide[used] = away;
            TutorialTipPopup.PointArrow(arrow, away);
            arrow.gameObject.SetActive(true);
            used++;
        }

        // Unused arrows are hidden, not destroyed, so they are reused when the step needs more
        // again.
        for (int i = used; i < arrows.Count; i++)
        {
            arrows[i].gameObject.SetActive(false);
        }
    }

    private Image GetArrow(int index)
    {
        while (arrows.Count <= index)
        {
            Image arrow = CodeUIBuilder.CreatePanel(canvas.transform, "Arrow" + arrows.Count, Color.white, false, false);
            arrow.sprite = arrowSprite;
            arrow.preserveAspect = true;
            // Arrows never block clicks on the controls they point at.
            arrow.raycastTarget = false;
            CodeUIBuilder.Place(
                arrow.rectTransform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(60f, 60f));
            arrow.gameObject.SetActive(false);
            arrows.Add(arrow);
        }

        return arrows[index];
    }

    private void EnsureBuilt()
    {
        if (canvas != null)
        {
            return;
        }

        canvas = CodeUIBuilder.CreateCanvas(transform, "LessonGuideCanvas", SortingOrder);

        // An overlay takes no input of its own — the game still waits on a prompt
        // or a keypress, exactly as with a tip box on screen.
        Destroy(canvas.GetComponent<GraphicRaycaster>());

        arrowSprite = TutorialTipPopup.BuildArrowSprite(TutorialTipPopup.HighlightColor());
    }
}
