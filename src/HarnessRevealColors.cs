using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does the reveal show what was unlocked, by the way it looks.
///
/// Asserts the colour mapping a player has to learn: each sigil kind (Skill,
/// Spell, passive) paints its card's name, stripe and label in its own colour.
/// One sigil of each kind, because a test that only ever built one card
/// cannot tell that another did not render.
/// </summary>
public static class HarnessRevealColors
{
    private static readonly (string Id, string Type)[] Sigils =
    {
        ("pummel", "SKILL"),
        ("rejuvenate", "SPELL"),
        ("gear_mastery", "PASSIVE"),
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Forced on for the whole scenario and reset in the finally, so a failed check or an early
        // yield break never leaves meta progression forced for the next scenario.
        MetaProgression.ForceActive = true;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "reveal-colors", 0);
            if (!ctx.Passed)
            {
                yield break;
            }
            yield return ctx.Wait(0.5f);

            var summary = new RunSummaryReport();
            foreach (var (id, _) in Sigils)
            {
                summary.unlocks.Add(MetaProgression.Describe("sigil:" + id));
            }
            summary.unlocks.Add(MetaProgression.Describe("job:monk"));
            summary.unlocks.Add(MetaProgression.Describe("feature:inn_jobs"));
            UnlockRevealScreen.Open(3000, summary, null);

            yield return ctx.WaitUntil(() => UnlockRevealScreen.IsOpen, 5f, "the reveal opens", true);
            if (!ctx.Passed)
            {
                yield break;
            }
            yield return ctx.Wait(1.5f);

            // Inactive children are included, so a card hidden by the layout is still found; a
            // card that was never built is not.
            var texts = UnityEngine.Object.FindAnyObjectByType<UnlockRevealScreen>().GetComponentsInChildren<TMP_Text>(true);

            foreach (var (id, type) in Sigils)
            {
                var shown = MetaProgression.SigilName(id);
                // Cards are matched by their displayed name, not by id, so the lookup goes through
                // SigilName exactly as the screen does.
                var name = texts.FirstOrDefault(t => t.name == "Name" && t.text == shown);
                var card = name != null ? name.transform.parent : null;
                var stripe = card != null ? card.Find("TypeStripe")?.GetComponent<Image>() : null;
                var kind = card != null ? card.Find("Kind")?.GetComponent<TMP_Text>() : null;
                var expected = UnlockRevealScreen.SigilColor(id);

                ctx.Check(name != null
                    && Same(name.color, expected)
                    && stripe != null && Same(stripe.color, expected)
                    && card.Find("Icon") != null
                    && kind != null && kind.text.Contains(type),
                    shown + " (" + type + "): name, stripe and label in #" + ColorUtility.ToHtmlStringRGB(expected) + ", with its icon",
                    name != null ? "name #" + ColorUtility.ToHtmlStringRGBA(name.color) + ", label " + kind?.text : "no card");
            }

            // The three kinds are told apart by colour alone.
            var kinds = Sigils.Select(s => ColorUtility.ToHtmlStringRGB(UnlockRevealScreen.SigilColor(s.Id))).ToList();
            // Three, one per entry in Sigils; adding a kind means raising this count too.
            ctx.Check(kinds.Distinct().Count() == 3,
                "Skill, Spell and passive are three different colours", string.Join(", ", kinds));

            // A job card and a feature card carry no type stripe.
            foreach (var plain in new[] { "Monk", "Retraining" })
            {
                var t = texts.FirstOrDefault(t => t.name == "Name" && t.text == plain);
                // Looks only under the card itself, so a stripe placed elsewhere in the hierarchy
                // would not be caught here.
                ctx.Check(t != null && t.transform.parent.Find("TypeStripe") == null, plain + "'s card stays plain");
            }

            yield return ctx.Screenshot("reveal_sigil_colors");
        }
        finally
        {
            MetaProgression.ForceActive = false;
        }
    }

    // More unlocks than the card area can hold: every card is built, the
    // list scrolls, and the last card can be brought into view.

    public static IEnumerator Scroll(HarnessContext ctx)
    {
        MetaProgression.ForceActive = true;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "reveal-scroll", 0);
            if (!ctx.Passed)
            {
                yield break;
            }
            yield return ctx.Wait(0.5f);

            // An "act:2" rides along the way it does in a real run: an
            // achievement is its own band above the cards, so it must not be
            // one of them and take the "+N more" line with it.
            var ids = new[] { "act:2", "job:monk", "job:guardian", "job:ranger", "feature:inn_jobs", "feature:second_recruit", "feature:chosen_leader" }
                .Concat(new[] { "pummel", "rejuvenate", "gear_mastery", "adrenaline", "orders", "smite", "resist", "dispel" }.Select(s => "sigil:" + s))
                .ToList();
            var summary = new RunSummaryReport();
            foreach (var id in ids)
            {
                summary.unlocks.Add(MetaProgression.Describe(id));
            }
            UnlockRevealScreen.Open(3000, summary, null);
            yield return ctx.WaitUntil(() => UnlockRevealScreen.IsOpen, 5f, "the reveal opens", true);
            if (!ctx.Passed)
            {
                yield break;
            }
            yield return ctx.Wait(0.5f);

            var screen = UnityEngine.Object.FindAnyObjectByType<UnlockRevealScreen>();
            var texts = screen.GetComponentsInChildren<TMP_Text>(true);
            // Counts every "Name" text, hidden ones included, so it proves each card was built,
            // not that it is visible; the achievement must not add one, so the total equals
            // ids.Count only if act:2 stays out of the cards.
            var shown = texts.Count(t => t.name == "Name");
            ctx.Check(shown == ids.Count, $"all {ids.Count} cards are built", shown.ToString());
            ctx.Check(texts.All(t => t.name != "MoreUnlocks"), "with no \"+N more\" line");

            var bar = screen.GetComponentInChildren<Scrollbar>(true);
            ctx.Check(screen.Scrollable && bar != null && bar.gameObject.activeInHierarchy,
                "the cards overflow and the scrollbar shows");

            // The list opens at the top.
            ctx.Check(screen.ScrollPosition > 0.99f, "opening at the top", screen.ScrollPosition.ToString("F3"));

            // The three NEW FEATURE cards shine: each has a frame that blinks
            // and a light that sweeps across it.
            var frames = screen.ShineFrames.ToList();
            var lights = screen.ShineLights.ToList();
            ctx.Check(frames.Count == 3, "the three NEW FEATURE cards shine", frames.Count.ToString());
            // Each frame starts with its extremes inverted (min 1, max 0), so the first sample
            // sets both and the blink check only passes if the alpha really crossed below 0.3 and
            // above 0.9 during the watch.
            var minA = frames.Select(_ => 1f).ToList();
            var maxA = frames.Select(_ => 0f).ToList();
            var lightXs = lights.Select(_ => new HashSet<int>()).ToList();
            // Unscaled time, so the watch lasts 2.5 real seconds even if the game's time scale is
            // paused or slowed while the reveal is open.
            var until = Time.unscaledTime + 2.5f;
            while (Time.unscaledTime < until)
            {
                // Frames and lights are paired by index; this assumes the screen lists them in the
                // same order and the same count, otherwise lights[i] goes out of range.
                for (var i = 0; i < frames.Count; i++)
                {
                    minA[i] = Mathf.Min(minA[i], frames[i].color.a);
                    maxA[i] = Mathf.Max(maxA[i], frames[i].color.a);
                    // The light's x is bucketed into 20-unit steps, so jitter of a few units
                    // counts once; a sweep must visit more than five distinct buckets, that is
                    // more than about 100 units of travel.
                    lightXs[i].Add(Mathf.RoundToInt(lights[i].anchoredPosition.x / 20f));
                }
                yield return null;
            }
            for (var i = 0; i < frames.Count; i++)
            {
                ctx.Check(minA[i] < 0.3f && maxA[i] > 0.9f, frames[i].name + " blinks", $"alpha {minA[i]:F2}..{maxA[i]:F2}");
                ctx.Check(lightXs[i].Count > 5, frames[i].name + "'s light sweeps across", $"{lightXs[i].Count} positions");
            }
            var monk = texts.First(t => t.name == "Name" && t.text == "Monk").transform;
            ctx.Check(monk.parent.Find("ShineLight") == null
                && monk.parent.parent.Find(monk.parent.name + "_Shine") == null,
                "a job card doesn't shine");
            yield return ctx.Screenshot("reveal_scroll_top");

            // A held input scrolls the list part way down.
            screen.ScrollBy(-1f, 0.5f, 0f);
            // Read right after ScrollBy with no frame yielded, so ScrollBy must move the position
            // at once.
            var held = screen.ScrollPosition;
            ctx.Check(held < 0.99f && held > 0.01f, "held input scrolls part way", held.ToString("F3"));

            // Through the ScrollRect's own handler, as the wheel does, so the
            // event goes the same way a real wheel tick goes.
            var wheel = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            { scrollDelta = new Vector2(0f, 1f) };
            var viewport = screen.GetComponentInChildren<UnityEngine.UI.ScrollRect>(true).viewport.gameObject;
            UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(
                viewport, wheel, UnityEngine.EventSystems.ExecuteEvents.scrollHandler);
            // One frame lets the ScrollRect apply the wheel delta before it is read; a positive y
            // delta scrolls up, back towards 1.
            yield return null;
            ctx.Check(screen.ScrollPosition > held + 0.01f, "a wheel tick up scrolls back up",
                $"{held:F3} -> {screen.ScrollPosition:F3}");

            // The bar itself, both ways round.
            bar.value = 0.5f;
            yield return null;
            // Within 0.02 of the bar, allowing for the ScrollRect rounding the value it takes from
            // the scrollbar.
            ctx.Check(Mathf.Abs(screen.ScrollPosition - 0.5f) < 0.02f, "the scrollbar moves the cards", screen.ScrollPosition.ToString("F3"));
            screen.ScrollBy(0f, 0f, -1f);
            yield return null;
            ctx.Check(screen.ScrollPosition < 0.01f, "End reaches the bottom", screen.ScrollPosition.ToString("F3"));

            // At the bottom, the last card sits inside the viewport.
            var lastName = MetaProgression.SigilName("dispel");
            // dispel is the last id added, so its card should be the lowest in the list.
            var last = texts.First(t => t.name == "Name" && t.text == lastName).transform.parent as RectTransform;
            var port = (RectTransform)viewport.transform;
            var corners = new Vector3[4];
            last.GetWorldCorners(corners);
            // corners[0] is the card's bottom-left; in viewport space its y must not fall below
            // the viewport's bottom edge, with one unit of slack for rounding.
            var local = port.InverseTransformPoint(corners[0]);
            ctx.Check(local.y >= port.rect.yMin - 1f, "and the last card shows whole", $"{local.y:F0} vs {port.rect.yMin:F0}");
            yield return ctx.Screenshot("reveal_scroll_bottom");
        }
        finally
        {
            MetaProgression.ForceActive = false;
        }
    }

    private static bool Same(Color a, Color b)
    {
        // Each channel, alpha included, within 0.01, so a colour that went through 8-bit
        // serialisation still matches.
        return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f
            && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;
    }
}
