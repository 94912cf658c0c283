using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// The harness can't see a pixel, so the question this asks is the one that can be answered:
/// does the Menu Bounce setting reach the cursor, the buttons it boings, and the screens that
/// pop open?
///
/// FULL is read first as the default, then LESS, and OFF last, followed by the field menu in a run.
/// </summary>
public static class HarnessUiBounce
{
    const string Seed = "harness-seed-1";
    const float FullBoing = 0.045f;
    const float FullOptionsPeak = 1.13f;

    static string BounceWords() => GameObject.Find("UiBounce")?.GetComponentsInChildren<TMP_Text>()
        .FirstOrDefault(t => t.name == "Value")?.text ?? "<missing>";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);
        CursorModeService.RequestKeyboardMode(true);
        ctx.Check(UiBounce.Current == UiBounce.Level.Full,
                  "Menu Bounce is FULL by default", UiBounce.Current.ToString());

        yield return SetBounce(ctx, "LESS");
        if (!ctx.Passed) yield break;

        float boing = 0f;
        yield return Boing(ctx, v => boing = v);
        // The window is 30–80% of FULL's boing, 0.0135 to 0.036, so LESS must both shrink and
        // still move.
        ctx.Check(boing > FullBoing * 0.30f && boing < FullBoing * 0.80f,
                  "LESS: the cursor's boing is smaller",
                  $"{boing:F3}");

        float peak = 0f;
        yield return OptionsPeak(ctx, v => peak = v);
        // Peak must clear 1.02 but stay under 1.09 (FULL's 1.13 less 0.04), so LESS still pops
        // visibly but below FULL.
        ctx.Check(peak > 1.02f && peak < FullOptionsPeak - 0.04f,
                  "LESS: OPTIONS pops past its size, but less",
                  $"x{peak:F3} (FULL x{FullOptionsPeak})");

        yield return SetBounce(ctx, "OFF");
        if (!ctx.Passed) yield break;

        yield return Boing(ctx, v => boing = v);
        // Exact zero: any hover scale change at all under OFF fails, since the peak is the largest
        // distance from 1.
        ctx.Check(boing == 0f, "OFF: a button the cursor lands on doesn't move",
                  $"{boing:F4}");

        yield return OptionsPeak(ctx, v => peak = v);
        // Tolerance only for float rounding in the hi/settled ratio; OFF must not overshoot.
        ctx.Check(Mathf.Abs(peak - 1f) < 0.0001f, "OFF: OPTIONS opens without a pop",
                  $"x{peak:F4}");

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 0);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null, 2f,
                                   "the menu key opens the field menu", true);
        var menu = FieldMenu.Instance;
        var scaler = menu != null ? menu.GetComponent<SmoothScaler>() : null;
        if (ctx.Check(scaler != null, "the field menu has its SmoothScaler", null))
        {
            var shown = scaler.ShownScale;
            float max = 0f;
            bool saw = false;
            float arrived = -1f;
            float start = Time.unscaledTime;
            while (Time.unscaledTime - start < 1.0f)
            {
                // Normalised by ShownScale so the check is about overshoot, not absolute size: a
                // menu resting at 0.8 that reaches 0.8 reads x1.0.
                max = Mathf.Max(max, menu.transform.localScale.x / shown.x);
                saw |= scaler.IsAnimating;
                // Arrival is only recorded after animation was seen once, so a scaler that never
                // starts leaves arrived at -1 and the timing check fails.
                if (saw && arrived < 0f && !scaler.IsAnimating)
                    arrived = Time.unscaledTime - start;
                yield return null;
            }
            ctx.Check(max <= 1.0001f,
                      "OFF: the field menu scales straight to size, never past it",
                      $"peak x{max:F4}");
            // Requires an exact match with ShownScale, so a scaler that stops a hair short fails
            // too.
            ctx.Check(arrived > 0f && arrived < 0.4f && menu.transform.localScale == shown,
                      "and is there quickly", $"{arrived:F3}s");
        }
    }

    /// <summary>
    /// Puts Menu Bounce where the harness wants it, on the option-screen page.
    /// </summary>
    static IEnumerator SetBounce(HarnessContext ctx, string wanted)
    {
        yield return HarnessFlows.Activate(ctx, "OptionsButton", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => OptionsScreen.IsOpen, 3f, "OPTIONS opens", true);
        // Gives the pop-in time to settle before navigating inside OPTIONS.
        yield return ctx.Wait(1.0f);
        yield return HarnessFlows.Activate(ctx, "Gameplay", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        // Capped at 8 presses so a page without the row ends in a failed check instead of looping
        // forever.
        for (int i = 0; i < 8 && HarnessFlows.HoverName() != "UiBounce"; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        if (!ctx.Check(HarnessFlows.HoverName() == "UiBounce", "the Gameplay page has Menu Bounce",
                       "on " + HarnessFlows.HoverName())) yield break;

        // At most 3 Right presses, enough to cycle through the levels from any starting one; the
        // check below also confirms the stored level, not just the label.
        for (int i = 0; i < 3 && BounceWords() != wanted; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
        ctx.Check(BounceWords() == wanted && UiBounce.Id(UiBounce.Current).ToUpperInvariant() == wanted,
                  $"Right steps Menu Bounce to {wanted}", BounceWords());

        // Cancel may need several presses to back out of the Gameplay page and then OPTIONS;
        // capped so a stuck screen fails the check below.
        for (int i = 0; i < 6 && OptionsScreen.IsOpen; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.3f);
        }
        ctx.Check(!OptionsScreen.IsOpen, "Cancel leaves OPTIONS", null);
        // Lets the close transition finish so the next measurement doesn't start mid-animation.
        yield return ctx.Wait(0.8f);
    }

    /// <summary>
    /// Walks the cursor once and records the biggest its hover scale got away from 1. It has to
    /// be maxed over the frames, because the boing is what this is measuring and it is only
    /// alive for a fraction of a second: READING the scale afterwards sees the hover's rest.
    /// </summary>
    static IEnumerator Boing(HarnessContext ctx, Action<float> result)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 1);
        // Taken right after the press, so the reading follows the newly hovered button; a
        // non-MonoBehaviour hover gives null and a peak of 0.
        var hovered = (FieldCursorNavigator.Instance.CurrentHover as UnityEngine.MonoBehaviour)?.transform;
        float peak = 0f;
        float start = Time.unscaledTime;
        while (hovered != null && Time.unscaledTime - start < 0.4f)
        {
            peak = Mathf.Max(peak, Mathf.Abs(hovered.localScale.x - 1f));
            yield return null;
        }
        result(peak);
        // Back again, so the next reading starts from the same place.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 1);
        yield return ctx.Wait(0.8f);
    }

    /// <summary>
    /// How far OPTIONS pops, as a multiple of where it then settles.
    /// </summary>
    static IEnumerator OptionsPeak(HarnessContext ctx, Action<float> result)
    {
        yield return HarnessFlows.Activate(ctx, "OptionsButton", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        Transform content = null;
        // Retries the lookup each poll until Content exists, so the loop below reads the live
        // transform; if OPTIONS never opens within 3s, content stays null and the loop is skipped.
        yield return ctx.WaitUntil(() => (content = GameObject.Find("OptionsCanvas")?.transform.Find("Content")) != null,
                                   3f, "OPTIONS opens", true);
        float hi = 0f;
        float start = Time.unscaledTime;
        while (content != null && Time.unscaledTime - start < 1.2f)
        {
            hi = Mathf.Max(hi, content.localScale.x);
            yield return null;
        }
        float settled = content != null ? content.localScale.x : 1f;
        // Dividing by the settled scale makes the result relative, so a canvas that rests at 0.9
        // and peaks at 1.017 reads x1.13. A zero settle reports 0, which fails both LESS and OFF
        // checks.
        result(settled > 0f ? hi / settled : 0f);
        for (int i = 0; i < 4 && OptionsScreen.IsOpen; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.3f);
        }
        yield return ctx.Wait(0.8f);
    }
}
