/*
 * HarnessAdvancedTooltips -- the optional damage breakdowns read true and reach the player.
 *
 * The Advanced Tooltips switch is off by default and nothing had ever turned it on, so they
 * were built and invisible. This is the seat that plays it.
 *
 * Defaults first: the glossary's stat texts, and no breakdowns before the switch.
 *
 * Then the switch on at run setup, and two things checked like the player reads them.
 * The Attack number in the info box carries a breakdown link, and the box beside the
 * info box opens a "Physical damage" page that says why: it comes from Attack, 3 x Arms, goes
 * to this goblin, takes off its Armor, and for a Defending goblin is halved.
 * The box keeps off the boxes behind it.
 *
 * Fireball is the spell form: Magic damage, from Magic Attack, from Brains, the page ends on
 * the number the readout shows, and it aims at a foe and at an ally.
 *
 * Then the switch off, and the same Attack has no breakdown on its number and no box.
 *
 * Run: ScenarioRunner.cs --only advanced-tooltips / advanced-tooltips-handheld
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

public static class HarnessAdvancedTooltips
{
    /// <summary>
    /// Reflection on a private field: if InfoBoxController renames "textDisplayer", GetValue on a
    /// null FieldInfo throws and every keyword-box lookup below fails.
    /// </summary>
    static readonly FieldInfo InfoBoxDisplayer =
        typeof(InfoBoxController).GetField("textDisplayer", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// The selector's private "targets" list is read to find the index SelectIndex expects; a
    /// rename breaks Aim for every action.
    /// </summary>
    static readonly FieldInfo SelectorTargets =
        typeof(ActorTargetSelector).GetField("targets", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// A tagged link looks like &lt;link="dmg_physical#12"&gt;34&lt;/link&gt;: "type" is the word
    /// after dmg_, "tag" is the optional #number, "value" is the text shown. A tag means a
    /// breakdown is attached; no tag means a plain number.
    /// </summary>
    static readonly Regex DamageLink =
        new Regex(@"<link=""dmg_(?<type>[a-z]+)(?<tag>#[0-9]+)?"">(?<value>[^<]*)</link>");

    public static IEnumerator Scenario(HarnessContext ctx) { return Run(ctx, false); }
    public static IEnumerator Handheld(HarnessContext ctx) { return Run(ctx, true); }

    /// <summary>
    /// The try/finally covers every early yield break, so the switch and layout are restored even
    /// when a check fails part way.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        GameplayOptions options = null;
        string savedLayout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, handheld ? "advanced-tooltips-handheld" : "advanced-tooltips");
            if (!ctx.Passed) yield break;
            options = MasterSettings.Instance.gameplayOptions;
            // Read before any change, so the finally can put back exactly what the run started
            // with.
            savedLayout = options.uiLayout;
            if (handheld)
            {
                // No committed start save is a handheld boot, so the run's options must say so.
                options.uiLayout = "handheld";
                ctx.Check(HandheldUi.Active, "the handheld layout is on");
            }
            // Enemy turns are instant so the waits below don't sit through an enemy's animations.
            options.instantEnemyTurns = true;
            var db = GameDatabase.Instance;

            // The glossary says what each core stat gives.
            void attrSays(string id, string words)
            {
                ctx.Check(db.GetCoreStat(id)?.description?.Contains(words) == true,
                          $"{id} says \"{words}\"", db.GetCoreStat(id)?.description ?? "<none>");
            }
            attrSays("arms", "+3 Attack per point");
            attrSays("bones", "+4 per point over 5");
            attrSays("brains", "+1 Magic Attack");
            attrSays("feet", "+1% physical evade");
            attrSays("heart", "+20 per point");
            attrSays("lungs", "+5 MP per point");
            ctx.Check(db.GetDerivedStat("magicattack")?.description?.Contains("Brains") == true,
                      "Magic Attack says it comes from Brains", db.GetDerivedStat("magicattack")?.description ?? "<none>");

            // Checked before SetEnabled, so a switch left on by an earlier seat shows up here as a
            // failure.
            ctx.Check(!DamageBreakdowns.Enabled, "Advanced Tooltips start off");
            DamageBreakdowns.SetEnabled(true);
            ctx.Check(DamageBreakdowns.Enabled, "the switch turns them on");

            // Everyone learns Fireball, with full MP, so the spell form can be read.
            var attacker = ExpeditionState.Instance.party.PartyMembers[0];
            // Every member learns Fireball, not just the attacker, and MP is filled to maxmp so
            // the spell is never refused for cost.
            foreach (var m in ExpeditionState.Instance.party.PartyMembers)
            {
                m.LearnActive("fireball");
                m.CurrMP = m.GetFinalStat("maxmp");
            }
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return HarnessFlows.OpenMemberPage(ctx, FieldMenu.Instance, attacker, "Status",
                                                     FieldMenu.FieldMenuState.Status);
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("status_page");
            // Capped at eight Cancel presses so a menu that won't close fails the next check
            // instead of looping forever.
            for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.Wait(0.4f);
            }
            if (!ctx.Passed) yield break;

            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);

            var bc = BattleController.Instance;
            var info = InfoBoxController.Instance;
            // Uses First, so the formation must field at least one living enemy or this throws.
            var goblin = bc.enemyUnits.First(e => e.IsAlive());
            // One shot must not clear it. And a Defending goblin, so the Defend halving can
            // come up too.
            goblin.AddBattleModifier("maxhp", 1000f, StatModifierType.Flat, "harness");
            goblin.CurrHP = goblin.MaxHP;
            goblin.AddBattleModifier("armor", 4f, StatModifierType.Flat, "harness");
            goblin.IsDefending = true;

            // The shown keyword box with this title, if any.
            KeywordGlossary.Keyword KeywordBoxTitled(string title)
            {
                return (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes?.Shown
                    ?.FirstOrDefault(k => k.name == title);
            }

            // Every shown keyword box, for the log.
            string BoxesText()
            {
                var shownStack = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
                return shownStack != null
                    ? string.Join(" | ", shownStack.Shown.Select(k => k.name + ": " + k.Definition))
                    : "no stack";
            }

            // Starts the action and points its target selector at the unit, the goblin by default.
            IEnumerator Aim(string id, BattleUnit at = null)
            {
                if (at == null) at = goblin;
                bc.BeginActionSelection(id);
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, id + " asks for a target");
                if (!ctx.Passed) yield break;
                yield return ctx.Frames(2);
                // ToList copies the list, so IndexOf works on a snapshot rather than the
                // selector's live list.
                int index = ((System.Collections.Generic.List<BattleUnit>)SelectorTargets.GetValue(bc.targetSelectorUI))
                    .ToList().IndexOf(at);
                // Check returns its result, so a unit the action can't target ends Aim here and
                // leaves ctx failed.
                if (!ctx.Check(index >= 0, id + " can aim at " + at.UnitName)) yield break;
                bc.targetSelectorUI.SelectIndex(index);
                // The wait lets the info box and keyword boxes redraw for the new target before
                // anything reads them.
                yield return ctx.Wait(0.8f);
            }

            // Attack at the goblin. The number reads its breakdown, and so does the box beside
            // the info box. The box keeps off what is up behind it.
            void boxes(string what, bool foes)
            {
                var stack = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
                if (!ctx.Check(stack != null && stack.IsShowing, what + ": the boxes are up", stack?.DebugInfo ?? "no stack"))
                    return;
                // Box and unit bounds are both in screen pixels, so Overlaps compares like with
                // like.
                Rect BoxRect = ScreenRect(stack.Container);
                Camera cam = BattleStage.Current.StageCamera;
                var covered = new System.Collections.Generic.List<string>();
                foreach (BattleUnit u in bc.Roster)
                {
                    // Only one side is tested per call: Attack and Fireball at a foe test foes,
                    // Fireball at an ally tests the party.
                    if (u == null || u.IsEnemy != foes) continue;
                    IBattleUnitView view = BattleStage.ViewOrRemainsFor(u);
                    if (view != null && view.TryGetDrawnBounds(out Bounds b))
                    {
                        // Same reading as the drawn-bounds seat: two corners, the whole thing.
                        var lo = (Vector2)cam.WorldToScreenPoint(b.min);
                        var hi = (Vector2)cam.WorldToScreenPoint(b.max);
                        var ub = Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
                        // Overlapping, not containing: a box a few pixels off the edge is still painted
                        // over the enemy, which is what the player sees.
                        if (ub.Overlaps(BoxRect)) covered.Add(u.UnitName + " " + ub);
                    }
                }
                ctx.Check(covered.Count == 0, what + ": the boxes keep off every " + (foes ? "foe" : "party member"),
                          $"boxes {BoxRect}; covered: {string.Join(", ", covered)}");
            }

            // Backs out of whatever is being asked for: a target selector or the ability's menu.
            IEnumerator ClearSelection()
            {
                // Each loop stops at three presses; the selector closes first, because a Cancel at
                // the selector can reopen the command menu.
                for (int i = 0; i < 3 && bc.IsTargetSelecting; i++)
                    yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                for (int i = 0; i < 3 && BattleView.Instance.IsCommandListMenuShowing; i++)
                    yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.Wait(0.4f);
            }

            yield return Aim("attack");
            if (!ctx.Passed) yield break;
            string message = info.CurrentMessage ?? "";
            ctx.Log($"Attack aimed: \"{message}\"; boxes: {BoxesText()}");
            var match = DamageLink.Match(message);
            // Needs both a link and its #tag: an untagged link is the switched-off form checked at
            // the end.
            ctx.Check(match.Success && match.Groups["tag"].Success,
                      "the aimed Attack's number carries a breakdown", message);
            var box = KeywordBoxTitled("Physical damage");
            if (ctx.Check(box != null, "a Physical damage box shows how it's worked out", BoxesText()))
            {
                string def = box.Definition;
                ctx.Check(def.Contains("Attack") && def.Contains("3 x Arms"), "it says the power comes from Attack, from Arms", def);
                ctx.Check(def.Contains("Against " + goblin.UnitName), "it names the target", def);
                // The Armor line is a minus step: "- <number>: <goblin>'s Armor".
                ctx.Check(Regex.IsMatch(def, @"- [0-9]+: " + Regex.Escape(goblin.UnitName) + @"'s Armor"), "it takes off the goblin's Armor", def);
                ctx.Check(def.Contains(goblin.UnitName + " is Defending"), "it halves for Defend", def);
                string shown = match.Groups["value"].Value;
                // The final "= N" must match the link's shown text exactly, with the same format,
                // or the check fails even when the sums agree.
                ctx.Check(def.TrimEnd().EndsWith("= " + shown), "it ends on the number shown (" + shown + ")", def);
            }
            // Read again rather than reused from the lookup above, so this check holds by itself
            // even when the Physical damage box is missing.
            var beside = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
            ctx.Check(beside != null && beside.IsShowing, "the box is up beside the info box", beside?.DebugInfo ?? "no stack");
            // Only checked when intent readouts are on; otherwise there are no lines to look
            // through.
            if (BattleIntentReadouts.Enabled)
            {
                ctx.Check(BattleIntentReadouts.Lines.Any(l => l.Target == goblin && l.Kind == BattleIntentReadouts.ReadoutKind.Damage),
                          "the intent number still reads the tagged estimate",
                          string.Join(" | ", BattleIntentReadouts.Lines.Select(l => l.Target?.UnitName + ":" + l.Text)));
            }
            boxes("Attack at a goblin", foes: true);
            yield return ctx.Screenshot("attack_breakdown");

            // Leave it and aim Fireball instead.
            yield return ClearSelection();
            yield return Aim("fireball");
            // A Fireball that can't be aimed leaves ctx failed and skips its checks, but the ally
            // aim and the off pass still run and record their own results.
            if (ctx.Passed)
            {
                string fireballMessage = info.CurrentMessage ?? "";
                ctx.Log($"Fireball aimed: \"{fireballMessage}\"; boxes: {BoxesText()}");
                var magic = KeywordBoxTitled("Magic damage");
                if (ctx.Check(magic != null, "a Magic damage box shows how Fireball is worked out", BoxesText()))
                {
                    string def = magic.Definition;
                    ctx.Check(def.Contains("Magic Attack") && def.Contains("Brains"),
                              "it says the power comes from Magic Attack, from Brains", def);
                    var m2 = DamageLink.Match(fireballMessage);
                    ctx.Check(m2.Success && def.TrimEnd().EndsWith("= " + m2.Groups["value"].Value),
                              "it ends on the number shown", m2.Groups["value"].Value + " vs " + def);
                }
                boxes("Fireball at a goblin", foes: true);
                yield return ctx.Screenshot("fireball_breakdown");
                yield return ClearSelection();
            }

            // And at an ally.
            var ally = bc.playerUnits.First(p => p.IsAlive());
            yield return Aim("fireball", ally);
            if (ctx.Passed)
            {
                ctx.Log($"Fireball at {ally.UnitName}: \"{info.CurrentMessage}\"; boxes: {BoxesText()}");
                ctx.Check(KeywordBoxTitled("Magic damage") != null, "Fireball at an ally shows its Magic damage box",
                          BoxesText());
                boxes("Fireball at an ally", foes: false);
                yield return ctx.Screenshot("fireball_ally_breakdown");
                yield return ClearSelection();
            }

            // And off: the same Attack reads plain and no box shows.
            DamageBreakdowns.SetEnabled(false);
            yield return Aim("attack");
            if (!ctx.Passed) yield break;
            string plain = info.CurrentMessage ?? "";
            var plainMatch = DamageLink.Match(plain);
            // Must still match as a link, just without a tag; no link at all also fails this
            // check.
            ctx.Check(plainMatch.Success && !plainMatch.Groups["tag"].Success,
                      "with the switch off, the number is untagged", plain);
            ctx.Check(KeywordBoxTitled("Physical damage") == null, "and no breakdown box shows", BoxesText());
            yield return ClearSelection();
        }
        finally
        {
            // However the run ends, the switch goes off and the layout goes back.
            DamageBreakdowns.SetEnabled(false);
            // options is still null when StartNewRun failed, and then there is no layout to put
            // back.
            if (options != null) options.uiLayout = savedLayout;
        }
    }

    // A UI rect in screen pixels, the way the drawn bounds are measured.
    static Rect ScreenRect(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        // A null camera maps world corners straight to screen, which fits an overlay canvas;
        // corners 0 and 2 are bottom-left and top-right.
        var lo = RectTransformUtility.WorldToScreenPoint(null, c[0]);
        var hi = RectTransformUtility.WorldToScreenPoint(null, c[2]);
        return Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                               Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
    }
}
