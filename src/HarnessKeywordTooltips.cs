/*
 * Runs scripted play-test scenarios that check two things: how tooltip text is annotated with
 * keywords, and the keyword box stacks shown beside real tooltips. Each public entry returns a
 * coroutine over a HarnessContext. It starts a fresh run, drives menus and battle through
 * simulated presses, clicks and forced hovers, and records results with ctx.Check, stopping early
 * when ctx.Passed goes false after a flow step. Private tooltip fields are read through cached
 * reflection lookups. Placement on screen is judged by turning RectTransforms into screen
 * rectangles with ScreenRect and insetting them with Shrink. The list scenarios each come in a
 * normal and a handheld form, and those change the shared uiLayout option only inside try blocks
 * whose finally puts the saved layout back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Keyword tooltips: the pure annotator, and the boxes beside real tooltips.
/// </summary>
public static class HarnessKeywordTooltips
{
    private const string Formation = "six_goblins";
    /// <summary>
    /// One text feeds the pure annotator checks, the field menu tooltip and the battle info box.
    /// The box expectations for it, a rows box among them, must hold for every one of those uses.
    /// </summary>
    private const string ExploitText = "Mark a target. It loses its back row cover, and the next hit against it ignores armor and has 100% critical chance.";

    /// <summary>
    /// Runs in a fixed order: glossary checks that need only a started run, then the field menu
    /// tooltip, the map's key item tooltip, and last a battle with the info box, estimate colouring
    /// and the Attack aim preview. Later sections rely on the state earlier ones leave behind, such
    /// as the closed field menu before the key item tooltip, so sections cannot be reordered
    /// freely.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "keyword-tooltips", 0);
        if (!ctx.Passed) yield break;

        // --- the glossary itself, no battle needed ---
        ctx.Check(KeywordGlossary.All.Count >= 20, "keywords.json loads", KeywordGlossary.All.Count.ToString());

        // Annotate returns the text with keyword spans coloured and passes back, through the out
        // list, the keywords that get boxes. ExploitText mentions marking and the back row, which
        // is what the checks below expect to find.
        string annotated = KeywordGlossary.Annotate(ExploitText, out var exploitKeywords);
        string boxed = string.Join(", ", exploitKeywords.Select(k => k.id));
        // This looser check passes on either id. The next one requires rows, so a pass here and a
        // fail there shows which keyword went missing.
        ctx.Check(exploitKeywords.Any(k => k.id == "marked") || exploitKeywords.Any(k => k.id == "rows"),
            "Exploit's text has keywords", boxed);
        ctx.Check(exploitKeywords.Any(k => k.id == "rows"), "it boxes the back row", boxed);
        // Removing every copy of the one colour tag and its closing tag must give back ExploitText
        // exactly. Annotation may therefore only wrap spans in that colour: any other inserted
        // tag, changed casing or altered spacing fails. The Contains test makes sure at least one
        // span was coloured at all.
        ctx.Check(annotated.Contains("</color>") && annotated.Replace("<color=#F7D774>", "").Replace("</color>", "") == ExploitText,
            "the text is only colored, not changed", annotated);

        KeywordGlossary.Annotate("Inflicts Marked.", out var nested);
        // The short text names only Marked, yet the list must start with marked and also hold
        // rows. A keyword's box brings in the keywords its own definition uses, listed after it.
        ctx.Check(nested.Count >= 2 && nested[0].id == "marked" && nested.Any(k => k.id == "rows"),
            "Marked's box brings the back row's (nested)", string.Join(", ", nested.Select(k => k.id)));

        // A status's own description gets no box for that same status: the tooltip is already about it.
        foreach (string statusId in new[] { "burn", "poison", "marked" })
        {
            // The ?. chain with ?? "" turns a missing status or missing description into an empty
            // string instead of a null dereference.
            KeywordGlossary.Annotate(GameDatabase.Instance.GetStatus(statusId)?.Json?.description ?? "", out var selfBoxed);
            // Boxes are matched to the status through the keyword's status field, not its id. All
            // is true on an empty list, so a text with no boxes at all also passes.
            ctx.Check(selfBoxed.All(k => k.status != statusId), statusId + "'s own tooltip gets no box for itself",
                string.Join(", ", selfBoxed.Select(k => k.id)));
        }

        // Ignored phrases get no boxes.
        KeywordGlossary.Annotate("A familiar silhouette approaches. Hits the Embers' Ember Shell.", out var truncated);
        // Count must be exactly zero, so one stray box from either sentence fails. The ids of any
        // boxes that did appear go into the detail.
        ctx.Check(truncated.Count == 0, "ignore phrases don't box", string.Join(", ", truncated.Select(k => k.id)));

        // Every keyword has a definition to show.
        foreach (var k in KeywordGlossary.All)
        {
            // The detail carries the keyword's status rather than its id, since the check name
            // already has the id.
            ctx.Check(!string.IsNullOrWhiteSpace(k.Definition), "keyword " + k.id + " has a definition", k.status);
        }

        // --- a spell keyword: "Each rolls separately on a hit: Cure x2, Cure, Poison." ---
        string phase = KeywordGlossary.Annotate("Each rolls separately on a hit: "
            + D("cure") + " x2, " + D("cure") + ", " + D("poison") + ".", out var spells);
        // The text built above links Cure twice, once followed by x2, and Poison once. The joined
        // ids are only for the failure detail.
        string got = string.Join(", ", spells.Select(k => k.id));
        // Worked case: two cure links plus one poison link must give exactly one ability:cure box
        // and at least one ability:poison box. Repeated links to one spell therefore collapse into
        // a single box.
        ctx.Check(spells.Count(k => k.id == "ability:cure") == 1 && spells.Any(k => k.id == "ability:poison"),
            "each spell gets one box, however many copies are listed", got);
        var cureBox = spells.FirstOrDefault(k => k.id == "ability:cure");
        // If there is no cure box, ?. yields a null int?, and comparing null with 0 is false. That
        // case fails the check instead of throwing.
        ctx.Check(cureBox?.Definition.Length > 0, "a spell's box holds its description", cureBox?.Definition);
        // The link tag must survive in the returned text, and one particular control character
        // must not appear anywhere in it.
        ctx.Check(phase.Contains("<link=\"ability:cure\">") && !phase.Contains("\x01"),
            "the spell names stay tagged and coloured", phase);

        // --- a long spell list caps at four boxes and names the rest ---
        string[] many = { "cure", "drain", "poison", "fireball", "ice_shard", "chain_lightning", "mind_blast" };
        // many.Select(D) passes the method group, so each of the seven ids is linked the way the
        // ability descriptions write them.
        KeywordGlossary.Annotate("Each rolls separately on a hit: " + string.Join(", ", many.Select(D)) + ".", out var manySpells);
        string manyGot = string.Join(" | ", manySpells.Select(k => k.name + ": " + k.Definition));
        // Worked case: seven spells give four boxes of their own, each with an id starting
        // ability:, plus a fifth named +3 more, since 7 - 4 = 3. Order matters: the ability boxes
        // come first and the summary must sit at index 4.
        ctx.Check(manySpells.Count == 5 && manySpells.Take(4).All(k => k.id.StartsWith("ability:")) && manySpells[4].name == "+3 more",
            "seven spells: four boxes and a fifth naming the other three", manyGot);
        // many.Skip(4) yields ice_shard, chain_lightning and mind_blast, and each one's display
        // name must appear in the summary's definition. Count == 5 is tested first so that &&
        // stops before manySpells[4] could index past the end.
        ctx.Check(manySpells.Count == 5 && many.Skip(4).All(m => manySpells[4].Definition.Contains(GameDatabase.Instance.GetAction(m).Json.displayName)),
            "the last box names every spell that didn't get its own", manySpells.Count == 5 ? manySpells[4].Definition : manyGot);

        // --- the field menu: hovering an ability's button boxes its keywords ---
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);

        var menu = FieldMenu.Instance;
        // The tooltip text is set directly through ShowTooltip, with no button hovered, and 0.3
        // seconds are allowed for the boxes to come up.
        menu.ShowTooltip(ExploitText);
        yield return ctx.Wait(0.3f);
        // The displayer is read from FieldMenu's private tooltipTextDisplayer field. The as cast
        // turns a value of another type into null, which CheckStack then reports as no stack.
        var menuText = FieldMenuDisplayer.GetValue(menu) as AdvancedTextDisplayer;
        KeywordBoxStack menuStack = menuText?.KeywordBoxes;
        // PanelOf supplies the tooltip rectangle the boxes must stay clear of. Without a displayer
        // it is null, and CheckStack skips that overlap test.
        CheckStack(ctx, "field menu", menuStack, menuText != null ? KeywordBoxStack.PanelOf(menuText.transform) : null);
        yield return ctx.Screenshot("field_menu_keywords");

        // Swapping the tooltip for the metadata view must take the boxes away within two frames.
        // menuStack is the instance captured above, and a null stack counts as nothing showing.
        menu.ShowMetaData();
        yield return ctx.Frames(2);
        ctx.Check(menuStack == null || !menuStack.IsShowing, "the field menu's boxes leave with its tooltip");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.Wait(0.3f);
        // One Cancel may only back out a level, so if the menu is still open the FieldMenu action
        // is pressed again before waiting up to five seconds for it to close.
        if (HarnessFlows.FieldMenuOpen())
        {
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        }
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "the field menu closes");
        yield return ctx.Wait(0.5f);

        // --- key item tooltips on the map ---
        var keyItems = KeyItemBarTooltip.Instance;
        // Check returns its condition, so the key item part runs only when the map has a
        // KeyItemBarTooltip instance. Without one, the scenario goes straight on to battle.
        if (ctx.Check(keyItems != null, "the map has a key item tooltip"))
        {
            keyItems.Show("At the start of each battle, gain a barrier. Hits against Marked foes deal true damage.");
            yield return ctx.Wait(0.3f);
            // The stack comes from the tooltip's private keywordBoxes field. The tooltip's own
            // transform is the panel the boxes must not cover.
            var keyBoxes = KeyItemBoxes.GetValue(keyItems) as KeywordBoxStack;
            CheckStack(ctx, "key item tooltip", keyBoxes, keyItems.transform as RectTransform);
            yield return ctx.Screenshot("key_item_keywords");
            keyItems.Hide();
            yield return ctx.Frames(2);
            ctx.Check(keyBoxes == null || !keyBoxes.IsShowing, "the key item tooltip's boxes leave with it");
        }

        // --- battle: the info box, the target selector, the status announcements ---
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        // This writes to the shared gameplay options, and nothing in this scenario sets it back.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return ctx.WaitUntil(HarnessFlows.IsPlayerTurn, 20f, "a party member's turn");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var info = InfoBoxController.Instance;
        // The info box is given ExploitText. For the next eight frames the stack is read again and
        // its DebugInfo logged, giving a frame-by-frame record of how the boxes come up. Only the
        // value read after the further 0.6 second wait is checked.
        info.SetHoverMessage(ExploitText);
        var infoText = InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer;
        KeywordBoxStack infoBoxes = null;
        for (int frame = 0; frame < 8; frame++)
        {
            yield return null;
            infoBoxes = infoText?.KeywordBoxes;
            ctx.Log(string.Format("info box frame {0}: {1}", frame, infoBoxes?.DebugInfo ?? "no stack"));
        }
        yield return ctx.Wait(0.6f);
        infoBoxes = infoText?.KeywordBoxes;
        ctx.Log("info box after wait: " + (infoBoxes?.DebugInfo ?? "no stack"));
        // info.transform is taken as a RectTransform. If it is not one, the as cast gives null and
        // the overlap part of CheckStack is skipped.
        CheckStack(ctx, "battle info box", infoBoxes, info.transform as RectTransform);
        yield return ctx.Screenshot("battle_info_box_keywords");

        // A status message (SetOverrideMessage) hides the hover ones, and the boxes go with it.
        info.SetOverrideMessage("Poison");
        yield return ctx.Frames(3);
        // The reference is the stack captured before the override, and it must report nothing
        // showing three frames later. The names in its Shown list go into the detail.
        ctx.Check(infoBoxes == null || !infoBoxes.IsShowing, "a status announcing itself (\"Poison\") gets no keyword boxes",
            infoBoxes != null ? string.Join(", ", infoBoxes.Shown.Select(k => k.name)) : "no stack");
        // Once the override is dropped, the hover message set earlier applies again, so the same
        // stack must show again. Unlike the hide checks, a null stack fails here.
        info.ClearOverrideMessage(false);
        yield return ctx.Wait(0.3f);
        ctx.Check(infoBoxes != null && infoBoxes.IsShowing, "the boxes come back when it's gone");

        // The estimates wear the colours the stat tooltips use: damage in the info box, damage over a unit.
        info.SetHoverMessage("Bolt: Damage: <link=\"dmg_magic\">40-52</link>. Needles: Damage: <link=\"dmg_true\">100</link>. Kick: Damage: <link=\"dmg_physical\">3 x 12</link>. Old: Damage: 9. Healing: 30. Absorbs up to: 120.");
        yield return ctx.Frames(3);
        // textComponent.text is what the displayer drew after its rewrite. CurrentMessage, checked
        // further down, is the message as it was set.
        string drawn = infoText != null ? infoText.textComponent.text : "";
        ctx.Log("drawn: " + drawn);
        // The expected colour tags are matched as exact substrings, so any change of colour value,
        // spacing or tag order in the rewrite breaks these checks.
        ctx.Check(drawn.Contains("<color=#FF80FF>40-52</color>"), "magic damage is Spell pink", drawn);
        // Untagged Damage: 9 must come out in the same colour as the dmg_physical estimate.
        ctx.Check(drawn.Contains("<color=#D6CFC0>3 x 12</color>") && drawn.Contains("<color=#D6CFC0>9</color>"),
            "physical (and untagged) damage is off-white", drawn);
        // True damage is accepted in either of two forms: a material tag naming the RJ True Damage
        // material, or a mark tag.
        ctx.Check(drawn.Contains("<color=#1E1E1E>100</color>") && (drawn.Contains("material=\"RJ True Damage") || drawn.Contains("<mark=")),
            "true damage is near black, outlined (or highlighted)", drawn);
        // Healing only needs some colour tag right after its label, while the barrier number's
        // colour is matched exactly.
        ctx.Check(drawn.Contains("Healing: <color=#") && drawn.Contains("Absorbs up to: <color=#8CD9FF>120</color>"),
            "healing and barrier numbers keep their colours", drawn);
        // No dmg_ text may remain, so the damage type link tags must be removed from the drawn
        // text, not just recoloured.
        ctx.Check(!drawn.Contains("dmg_"), "the damage type tags are gone from what's drawn", drawn);
        // The rewrite happens only in what is drawn: the stored message must still hold the link
        // tags word for word.
        ctx.Check(info.CurrentMessage == "Bolt: Damage: <link=\"dmg_magic\">40-52</link>. Needles: Damage: <link=\"dmg_true\">100</link>. Kick: Damage: <link=\"dmg_physical\">3 x 12</link>. Old: Damage: 9. Healing: 30. Absorbs up to: 120.",
            "the message itself is unchanged", info.CurrentMessage);
        string parsed = infoText != null ? infoText.textComponent.GetParsedText() : "";
        // GetParsedText gives the TextMeshPro text with its rich text tags processed away. A font
        // or material tag found there was not taken as a tag and would be printed as text.
        ctx.Check(!parsed.Contains("<font") && !parsed.Contains("material="), "no tag shows up as text", parsed);
        yield return ctx.Screenshot("estimate_colours");
        info.ClearHoverMessage();
        yield return ctx.Wait(0.8f);
        // After the hover message is cleared and 0.8 seconds pass, the boxes count as gone in four
        // cases: the stack is missing, its container is missing, the container's world x scale is
        // under 0.01, or the container is inactive.
        ctx.Check(infoBoxes == null || infoBoxes.Container == null || infoBoxes.Container.lossyScale.x < 0.01f || !infoBoxes.Container.gameObject.activeInHierarchy,
            "the info box's boxes shrink away with it", infoBoxes?.Container != null ? infoBoxes.Container.lossyScale.ToString() : "none");

        // Aiming Attack puts a damage preview over the target; cancelling the aim takes it away.
        var bc = BattleController.Instance;
        // The current unit is captured before the action starts, so preview parts can be matched
        // to this caster below.
        var caster = bc.currentUnit;
        // Targeting for Attack is started directly through BeginActionSelection, without
        // navigating the command menu.
        bc.BeginActionSelection("attack");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Frames(2);
        // The selector's private targets list is cast to List<BattleUnit> and copied with ToList,
        // so the index found below refers to this snapshot.
        var targets = ((List<BattleUnit>)SelectorTargets.GetValue(bc.targetSelectorUI)).ToList();
        int index = targets.FindIndex(u => u.IsEnemy && u.IsAlive());
        bool previewsOn = BattleIntentReadouts.Enabled;
        // ctx.Check is the left operand, so the enemy-target check is always recorded. The preview
        // checks run only when BattleIntentReadouts.Enabled is on.
        if (ctx.Check(index >= 0, "Attack can aim at an enemy") && previewsOn)
        {
            // Selecting the enemy's index aims at it, and four frames are given for the readouts
            // to update.
            bc.targetSelectorUI.SelectIndex(index);
            var target = targets[index];
            yield return ctx.Frames(4);
            // A line counts when it sits over the aimed target, is flagged Hovered, and has a part
            // cast by the unit captured above. Its Kind must be Damage. The detail lists every
            // line as name:text, with * on hovered ones.
            var shown = BattleIntentReadouts.Lines.FirstOrDefault(l => l.Target == target && l.Hovered
                && l.Parts.Any(p => p.Caster == caster));
            ctx.Check(shown != null && shown.Kind == BattleIntentReadouts.ReadoutKind.Damage,
                "aiming Attack at " + target.UnitName + " shows its damage over it, lit",
                string.Join(" | ", BattleIntentReadouts.Lines.Select(l => l.Target?.UnitName + ":" + l.Text + (l.Hovered ? "*" : ""))));
            yield return ctx.Screenshot("aim_preview");

            // And stops showing when the aim does.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Frames(4);
            // After Cancel, no line may keep a part that joins this caster, this target and the
            // attack action. Parts from other casters or actions may remain.
            ctx.Check(!BattleIntentReadouts.Lines.Any(l => l.Parts.Any(p => p.Caster == caster && p.Target == target
                && p.Action?.Id == "attack")),
                "cancelling the aim takes its number away",
                string.Join(" | ", BattleIntentReadouts.Lines.Select(l => l.Target?.UnitName + ":" + l.Text)));
        }
        else if (!previewsOn)
        {
            ctx.Log("Intent Numbers are off in this profile; aim preview not checked");
        }
    }

    /// <summary>Spell id -> its tagged name, as the ability descriptions write them.</summary>
    private static string D(string id)
    {
        // Worked example: D("cure") gives <link="ability:cure">, then cure's display name, then
        // </link>. When the database has no such action, the id itself becomes the visible name.
        return "<link=\"ability:" + id + "\">" + (GameDatabase.Instance.GetAction(id)?.Json.displayName ?? id) + "</link>";
    }

    /// <summary>
    /// Private fields are looked up once, by exact name, when the class is first used. GetField
    /// returns null for a name that does not exist, so renaming any of these fields breaks the
    /// reads that use them.
    /// </summary>
    private static readonly FieldInfo FieldMenuDisplayer = typeof(FieldMenu).GetField("tooltipTextDisplayer", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InfoBoxDisplayer = typeof(InfoBoxController).GetField("textDisplayer", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo KeyItemBoxes = typeof(KeyItemBarTooltip).GetField("keywordBoxes", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// At its one use this value is cast to List&lt;BattleUnit&gt;, so the field must keep that
    /// type.
    /// </summary>
    private static readonly FieldInfo SelectorTargets = typeof(ActorTargetSelector).GetField("targets", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Checks a stack has boxes, is showing, and sits on screen clear of the tooltip it serves.</summary>
    private static void CheckStack(HarnessContext ctx, string where, KeywordBoxStack stack, RectTransform tooltip)
    {
        // This first check gates the rest. Without a stack that shows at least one box there is
        // nothing to measure, so the method records the failure and returns.
        if (!ctx.Check(stack != null && stack.IsShowing && stack.Shown.Count > 0, "the " + where + " shows keyword boxes",
                stack == null ? "no stack" : string.Format("{0} boxes, showing {1}", stack.Shown.Count, stack.IsShowing)))
        {
            return;
        }
        ctx.Log(where + " boxes: " + string.Join(", ", stack.Shown.Select(k => k.name)) + "; " + stack.DebugInfo);

        var boxes = ScreenRect(stack.Container);
        var screen = new Rect(0, 0, Screen.width, Screen.height);
        // The size test is strict: the container must be wider than 50 and taller than 20, so one
        // exactly 50 wide fails.
        ctx.Check(boxes.width > 50 && boxes.height > 20, "the " + where + " boxes have a size", boxes.ToString());
        // Up to one pixel past each screen edge is tolerated before the boxes count as off screen.
        ctx.Check(boxes.xMin >= -1 && boxes.yMin >= -1 && boxes.xMax <= screen.width + 1 && boxes.yMax <= screen.height + 1,
            "the " + where + " boxes are on screen", boxes + " in " + screen);
        if (tooltip != null)
        {
            var panel = ScreenRect(tooltip);
            // The boxes are inset by 2 pixels on every side before the overlap test, so touching
            // edges do not count. For example, boxes spanning x 100 to 300 are tested as 102 to
            // 298.
            var inset = new Rect(boxes.xMin + 2, boxes.yMin + 2, boxes.width - 4, boxes.height - 4);
            ctx.Check(!inset.Overlaps(panel), "the " + where + " boxes don't cover the tooltip", string.Format("boxes {0}, tooltip {1}", boxes, panel));
        }
    }

    /// <summary>Where a rect sits on screen, in top-left-origin pixels.</summary>
    private static Rect ScreenRect(RectTransform rt)
    {
        // GetWorldCorners fills four corners, starting with bottom-left and with top-right third,
        // so indices 0 and 2 are opposite corners.
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // With a null camera, the world point's x and y are used directly as screen pixels, which
        // matches screen space overlay canvases.
        var a = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        var b = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        // Taking the min and max of the two points gives a non-negative width and height even when
        // a negative scale flips the rect.
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    /// <summary>
    /// Both entry points share one body. The flag switches the run's profile name, the uiLayout and
    /// the screenshot names.
    /// </summary>
    public static IEnumerator AbilityList(HarnessContext ctx) { return AbilityListRun(ctx, false); }
    public static IEnumerator AbilityListHandheld(HarnessContext ctx) { return AbilityListRun(ctx, true); }

    /// <summary>
    /// Opens the ability list on Exploit and watches the info box's keyword boxes through the first
    /// second of the opening. Then it hovers the exploit and bleed rows and checks each row's boxes
    /// against both the info box and the list. The try/finally puts back the layout saved before
    /// handheld mode was set, whether the iterator ends normally or exits through yield break.
    /// </summary>
    private static IEnumerator AbilityListRun(HarnessContext ctx, bool handheld)
    {
        // layout stays null until the run has started and the option has been read, so the finally
        // restores nothing if the run never got that far.
        string layout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, handheld ? "keyword-list-handheld" : "keyword-list", 0);
            if (!ctx.Passed) yield break;
            var options = MasterSettings.Instance.gameplayOptions;
            layout = options.uiLayout;
            if (handheld)
            {
                options.uiLayout = "handheld";
                // HandheldUi.Active is read straight after the assignment, so the layout must
                // switch without waiting a frame.
                ctx.Check(HandheldUi.Active, "the handheld layout is on");
            }
            options.instantEnemyTurns = true;

            // Exploit (back row) and Bleed (bleeding rows): keywords either side of the command the cursor asks from.
            foreach (var member in ExpeditionState.Instance.party.PartyMembers)
            {
                // Every party member learns both abilities and has CurrMP set to its final maxmp
                // stat, so whichever member takes the first turn lists both.
                member.LearnActive("exploit");
                member.LearnActive("bleed");
                member.CurrMP = member.GetFinalStat("maxmp");
            }
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);

            var view = BattleView.Instance;
            // The as cast gives null when the current unit is not a BattlePlayer, which ends the
            // scenario at the next check.
            var actor = BattleController.Instance.currentUnit as BattlePlayer;
            if (!ctx.Check(actor != null, "a party member's turn"))
            {
                yield break;
            }
            var info = InfoBoxController.Instance;
            // The explicit cast throws if the command list root is not a RectTransform.
            var listRoot = (RectTransform)view.CommandListMenuRoot;
            // Sampling begins on the very next frame after the list is opened with exploit passed
            // as the third argument.
            view.ShowCommandListMenu(actor, false, "exploit");

            // The info box trails the open: from the first frame of it, while it slides and settles, the
            // keyword boxes must not force it onto the list.
            int frames = 0;
            // shownFrames counts frames where the boxes showed. badFrames counts those frames
            // where the shrunk boxes overlapped the list. firstBad keeps the rectangles of the
            // first such frame.
            int shownFrames = 0;
            int badFrames = 0;
            string firstBad = null;
            float openStart = Time.unscaledTime;
            // Unscaled time keeps the window at one real second whatever Time.timeScale is set to.
            while (Time.unscaledTime - openStart < 1.0f)
            {
                yield return null;
                frames++;
                // The stack is fetched again every frame. Frames with no stack, or no boxes
                // showing, are skipped rather than counted as bad.
                var watcherShown = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
                if (watcherShown == null || !watcherShown.IsShowing)
                {
                    continue;
                }
                shownFrames++;
                var boxes = ScreenRect(watcherShown.Container);
                var rows = ScreenRect(listRoot);
                if (Shrink(boxes).Overlaps(rows))
                {
                    badFrames++;
                    if (firstBad == null)
                    {
                        firstBad = string.Format("frame {0}: boxes {1}, list {2}", frames, boxes, rows);
                    }
                }
            }
            ctx.Check(view.IsCommandListMenuShowing, "the ability list opens");
            // shownFrames must be above zero, so zero bad frames cannot pass just because the
            // boxes never showed.
            ctx.Check(shownFrames > 0, "the boxes show while the list opens on Exploit",
                string.Format("{0}/{1} frames", shownFrames, frames));
            ctx.Check(badFrames == 0, "no frame shows the boxes over the list as it opens",
                firstBad ?? string.Format("{0} frames shown, all clear", shownFrames));
            if (!view.IsCommandListMenuShowing)
            {
                yield break;
            }

            // GetComponentsInChildren without the include-inactive flag skips inactive rows.
            var rows2 = listRoot.GetComponentsInChildren<BattleAbilityListMenuEntry>();
            int checkedRows = 0;
            foreach (string id in new[] { "exploit", "bleed" })
            {
                // Rows are matched by their action instance's id. A row without an action instance
                // is passed over through ?.
                var row = rows2.FirstOrDefault(r => r.actionInstance?.Id == id);
                if (!ctx.Check(row != null, "the list has " + id))
                {
                    continue;
                }
                // Show the row exactly as the cursor would: the boxes come up once its hover settles, like any tooltip.
                view.CursorNavigator.ForceHover(row, true);
                yield return ctx.Wait(0.6f);
                var shown = (InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
                ctx.Log(id + ": info box says \"" + info.CurrentMessage + "\"");
                // Here the info box's own transform is the tooltip rectangle the boxes must avoid.
                CheckStack(ctx, id + " row's", shown, info.transform as RectTransform);
                // And clear of the rows: boxes over the options are boxes over the menu's own tooltip strip.
                if (shown != null && shown.IsShowing)
                {
                    // checkedRows counts rows whose boxes showed and were measured against the
                    // list. The closing check needs at least one.
                    checkedRows++;
                    var boxes = ScreenRect(shown.Container);
                    var rows = ScreenRect(listRoot);
                    ctx.Check(!Shrink(boxes).Overlaps(rows), "the " + id + " row's boxes don't cover the ability list",
                        string.Format("boxes {0}, list {1}", boxes, rows));

                    // And log where the command menu behind it sits.
                    var cmenu = view.CommandMenuRoot as RectTransform;
                    // The command menu's rectangle is only logged, and only when that menu is
                    // active in the hierarchy.
                    if (cmenu != null && cmenu.gameObject.activeInHierarchy)
                    {
                        var strip = ScreenRect(cmenu);
                        ctx.Log(string.Format("command menu at {0}", strip));
                    }
                    yield return ctx.Screenshot((handheld ? "handheld_" : "") + id + "_row");
                }
            }
            ctx.Check(checkedRows > 0, "keyword boxes were checked against the list", checkedRows.ToString());
        }
        finally
        {
            // Shared profile save: never leave the handheld layout on for whatever scenario runs next.
            if (handheld && layout != null && MasterSettings.Instance != null)
            {
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
            }
        }
    }

    /// <summary>Insets a little, so a tooltip edge merely touching the list doesn't count as covering it.</summary>
    private static Rect Shrink(Rect r) { return new Rect(r.xMin + 2, r.yMin + 2, r.width - 4, r.height - 4); }

    // Keyboard/D-pad navigation: the cursor settles onto a row after a committing delay, and the boxes appear then
    // (not the instant the cursor skims past, nor are they left behind when it moves on).
    public static IEnumerator KeyboardList(HarnessContext ctx) { return KeyboardListRun(ctx, false); }
    public static IEnumerator KeyboardListHandheld(HarnessContext ctx) { return KeyboardListRun(ctx, true); }

    /// <summary>
    /// Holds the state shared between KeyboardListRun and the Watch coroutine it starts on
    /// BattleController. A class is used because both coroutines read and write the same fields,
    /// and iterator methods cannot take ref parameters. The run sets view, nav and info, resets the
    /// counters, starts Watch, and later clears watching to end it.
    /// </summary>
    private sealed class WatchState
    {
        public BattleView view;
        public int watched;
        public InfoBoxController info;
        public int coveredFrames;
        public string firstCover;
        public List<string> coverNotes;
        /// <summary>
        /// Watch loops while this is true and stops on the first frame after it goes false.
        /// </summary>
        public bool watching;
        public BattleCursorNavigator nav;

        /// <summary>Samples the keyword boxes every frame from when the menu opens until closed; a pure reader.</summary>
        public IEnumerator Watch()
        {
            // The list root is read once when Watch starts, so view must be set before the
            // coroutine is started.
            var listRoot = (RectTransform)view.CommandListMenuRoot;
            while (watching)
            {
                yield return null;
                watched++;
                var shown = (HarnessKeywordTooltips.InfoBoxDisplayer.GetValue(info) as AdvancedTextDisplayer)?.KeywordBoxes;
                // A frame is skipped when no boxes show, when the list root is missing, or when
                // the list's world x scale is under 0.05. That last case leaves out the moments
                // the list is scaled down almost to nothing.
                if (shown == null || !shown.IsShowing || listRoot == null || listRoot.lossyScale.x < 0.05f)
                {
                    continue;
                }
                var boxes = ScreenRect(shown.Container);
                var rows = ScreenRect(listRoot);
                if (Shrink(boxes).Overlaps(rows))
                {
                    coveredFrames++;
                    if (firstCover == null)
                    {
                        // Only the first covered frame keeps the message and DebugInfo. coverNotes
                        // keeps the box rectangles of up to six frames, while coveredFrames goes
                        // on counting past that.
                        firstCover = string.Format("frame {0}: \"{1}\" boxes {2}, list {3}, {4}", watched, info.CurrentMessage, boxes, rows, shown.DebugInfo);
                    }
                    if (coverNotes.Count < 6)
                    {
                        coverNotes.Add(string.Format("frame {0}: boxes {1}", watched, boxes));
                    }
                }
            }
        }

        /// <summary>Whether the ability list is up.</summary>
        public bool IsOpen()
        {
            return view.IsCommandListMenuShowing;
        }

        /// <summary>The id of the ability row under the cursor, if any.</summary>
        public string Hovered()
        {
            BattleAbilityListMenuEntry entry = null;
            // The hover may be a component on the row's GameObject or the entry itself.
            // TryGetComponent is tried first; when the hover is not a Component or has no entry,
            // the direct cast is used.
            if (!(nav.CurrentHover is Component hovered && hovered.TryGetComponent(out entry)))
                entry = nav.CurrentHover as BattleAbilityListMenuEntry;
            // ReferenceEquals tests for an actual null reference, unlike Unity's overloaded ==,
            // which also treats destroyed objects as null.
            if (ReferenceEquals(entry, null))
            {
                return null;
            }
            // An entry without an action instance returns null, the same as no entry at all.
            return entry.actionInstance?.Id;
        }
    }

    /// <summary>
    /// Reaches the ABILITY command by pressing down and confirms it while Watch is already
    /// sampling. It then presses down to hunters_mark and then exploit, sampling each for two
    /// seconds. A failure on one ability is recorded and the loop moves on to the next.
    /// </summary>
    private static IEnumerator KeyboardListRun(HarnessContext ctx, bool handheld)
    {
        string layout = null;
        // Created up front so that this coroutine and the Watch coroutine started below share one
        // object.
        var watch = new WatchState();
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, handheld ? "keyword-keyboard-handheld" : "keyword-keyboard", 0);
            if (!ctx.Passed) yield break;
            var options = MasterSettings.Instance.gameplayOptions;
            layout = options.uiLayout;
            if (handheld)
            {
                options.uiLayout = "handheld";
                ctx.Check(HandheldUi.Active, "the handheld layout is on");
            }
            options.instantEnemyTurns = true;
            foreach (var member in ExpeditionState.Instance.party.PartyMembers)
            {
                member.LearnActive("hunters_mark");
                member.LearnActive("exploit");
                member.CurrMP = member.GetFinalStat("maxmp");
            }
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);

            watch.view = BattleView.Instance;
            watch.nav = BattleCursorNavigator.Instance;
            // Find the ABILITY command.
            var abilityButton = watch.view.CommandMenuRoot.GetComponent<CommandMenu>().GetComponentsInChildren<CommandButton>(true)
                .First(b => b.commandId == "ability");

            // Walk down from Attack to Ability, like a player pressing the stick one way all the way around.
            for (int step = 0; step < 8 && watch.nav.CurrentHover as CommandButton != abilityButton; step++)
            {
                // At most eight downward presses, stopping as soon as the hover is the ABILITY
                // button. Comparison goes through the as cast, so a hover that is not a
                // CommandButton never matches.
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            }
            // The detail names the hovered GameObject, or nothing when the hover is not a
            // MonoBehaviour.
            if (!ctx.Check(watch.nav.CurrentHover as CommandButton == abilityButton, "the cursor reaches ABILITY", (watch.nav.CurrentHover as MonoBehaviour)?.gameObject.name ?? "nothing"))
            {
                yield break;
            }

            // The counters are reset and watching is set before the coroutine starts.
            watch.info = InfoBoxController.Instance;
            watch.watching = true;
            watch.watched = 0;
            watch.coveredFrames = 0;
            watch.firstCover = null;
            watch.coverNotes = new List<string>();
            // The watcher starts before Confirm, so the list's opening is sampled from its first
            // frame. It runs on BattleController alongside this coroutine until watching is
            // cleared.
            BattleController.Instance.StartCoroutine(watch.Watch());
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.WaitUntil(watch.IsOpen, 5f, "E opens the ability list");
            if (!ctx.Passed) yield break;

            // From then until it closes: cursor down each row in turn. Mark grants Exploit, so both are listed.
            foreach (string id in new[] { "hunters_mark", "exploit" })
            {
                // Up to twelve presses per ability, starting wherever the cursor is, so the second
                // id is reached by continuing down from the first.
                for (int step = 0; step < 12 && watch.Hovered() != id; step++)
                {
                    yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
                }
                if (!ctx.Check(watch.Hovered() == id, "the cursor reaches " + id, watch.Hovered() ?? "nothing"))
                {
                    continue;
                }

                // Sample every frame for two seconds: the box must not come up early and be torn away.
                var sb = new System.Text.StringBuilder();
                var notes = new List<string>();
                // drops counts frames where the boxes went from showing to hidden after having
                // shown at least once. covered counts showing frames that overlap the list.
                int drops = 0;
                int covered = 0;
                string firstCovered = null;
                var listRoot = (RectTransform)watch.view.CommandListMenuRoot;
                bool sawShown = false;
                bool wasShowing = false;
                string lastHover = watch.Hovered();
                // lastMessage starts as null, so a non-null message on the first frame is logged.
                string lastMessage = null;
                float start = Time.unscaledTime;
                while (Time.unscaledTime - start < 2.0f)
                {
                    yield return null;
                    var shown = (InfoBoxDisplayer.GetValue(watch.info) as AdvancedTextDisplayer)?.KeywordBoxes;
                    bool showing = shown != null && shown.IsShowing;
                    // sb gets one character per frame, 1 for showing and 0 for not, so its length
                    // doubles as the frame number in the notes. Worked example: 0001111011 means
                    // the boxes came up on frame 4 and hid on frame 8, which is one drop.
                    sb.Append(showing ? '1' : '0');

                    // Cursor moves and message changes are noted on every change with no limit.
                    // Only hide notes stop once notes holds twelve entries.
                    if (watch.Hovered() != lastHover)
                    {
                        notes.Add(string.Format("frame {0}: cursor on {1}", sb.Length, watch.Hovered() ?? (watch.nav.CurrentHover as MonoBehaviour)?.gameObject.name ?? "nothing"));
                        lastHover = watch.Hovered();
                    }
                    if (watch.info.CurrentMessage != lastMessage)
                    {
                        notes.Add(string.Format("frame {0}: message \"{1}\"", sb.Length, watch.info.CurrentMessage));
                        lastMessage = watch.info.CurrentMessage;
                    }

                    // A hide counts only after a frame that showed, so the frames before the first
                    // show, the usual hover delay, do not count.
                    if (sawShown && wasShowing && !showing)
                    {
                        drops++;
                        if (notes.Count < 12) notes.Add(string.Format("frame {0} hid: {1}", sb.Length, shown?.DebugInfo ?? "no stack"));
                    }
                    if (showing)
                    {
                        // The overlap test uses the shrunk rectangle, but the logged first cover
                        // records the unshrunk ones.
                        var boxes = Shrink(ScreenRect(shown.Container));
                        if (boxes.Overlaps(ScreenRect(listRoot)))
                        {
                            covered++;
                            if (firstCovered == null)
                            {
                                firstCovered = string.Format("frame {0}: boxes {1}, list {2}", sb.Length, ScreenRect(shown.Container), ScreenRect(listRoot));
                            }
                        }
                    }
                    sawShown |= showing;
                    wasShowing = showing;
                }
                ctx.Log(string.Format("{0}: {1}", id, sb));
                foreach (string note in notes)
                {
                    ctx.Log(id + ": " + note);
                }

                // The boxes must show at least once in the two seconds, never drop after that, and
                // never cover the list. This per-ability cover count is kept apart from the
                // watcher's whole-run count.
                ctx.Check(sawShown, id + "'s boxes show", sb.ToString());
                ctx.Check(drops == 0, id + "'s boxes hold steady once shown", string.Format("{0} drops: {1}", drops, sb));
                ctx.Check(covered == 0, id + "'s boxes never cover the list", firstCovered ?? "all clear");
                yield return ctx.Screenshot("keyboard_" + id);
            }

            // Clearing watching ends Watch on its next frame. The single yield lets it leave its
            // loop before its counts are read.
            watch.watching = false;
            yield return null;
            // The whole open->close transition: sampled the same way, never on the list.
            foreach (string note in watch.coverNotes)
            {
                ctx.Log("over the list: " + note);
            }
            // Counts every frame Watch sampled, from before Confirm through both abilities, in
            // which the list was up.
            ctx.Check(watch.coveredFrames == 0, "from E on, no frame shows a box over the list",
                string.Format("{0} of {1} frames; first {2}", watch.coveredFrames, watch.watched, watch.firstCover ?? "none"));
        }
        finally
        {
            if (handheld && layout != null && MasterSettings.Instance != null)
            {
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
            }
        }
    }

    // Equipment: hovering the Poison Orb in a relic slot's list boxes its keywords beside the equipment tooltip,
    // clear of the list, and the same still works after the menu is closed and reopened.
    public static IEnumerator EquipList(HarnessContext ctx) { return EquipListRun(ctx, false); }

    public static IEnumerator EquipListHandheld(HarnessContext ctx) { return EquipListRun(ctx, true); }

    /// <summary>
    /// Empties the lead's RelicA slot, adds the spell_poison relic, opens EQUIP through clicks and
    /// hovers the Poison Orb entry in the slot's list. It then closes the menu, reopens it and
    /// walks the same path again, checking the boxes both times.
    /// </summary>
    private static IEnumerator EquipListRun(HarnessContext ctx, bool handheld)
    {
        string layout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, handheld ? "keyword-equip-handheld" : "keyword-equip", 0);
            if (!ctx.Passed) yield break;
            var options = MasterSettings.Instance.gameplayOptions;
            layout = options.uiLayout;
            if (handheld)
            {
                options.uiLayout = "handheld";
            }
            var estate = ExpeditionState.Instance;
            var member0 = estate.party.PartyMembers[0];
            // A relic already in RelicA goes back to the inventory before the slot is cleared, so
            // the slot starts empty with the orb in the inventory.
            if (!string.IsNullOrEmpty(member0.RelicA))
            {
                estate.Inventory.Add(member0.RelicA, 1);
            }
            member0.RelicA = null;
            estate.Inventory.Add("relic:spell_poison", 1);

            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);

            var menu = FieldMenu.Instance;
            if (handheld)
            {
                // The handheld panels are small until you hover one up; bring them up so the submenu fits on screen.
                var scaler = menu.GetComponent<SmoothScaler>();
                if (scaler != null)
                {
                    // Worked example: a shown scale of 0.7 becomes 0.875, while 0.9 would give
                    // 1.125 and is capped at 1. Only the x component is read.
                    scaler.SetShownScale(Mathf.Min(1, scaler.ShownScale.x * 1.25f));
                }
                yield return ctx.Wait(0.4f);
            }
            // The lead's card is found by matching the party member reference, not by its position
            // in the list.
            var card = menu.partyList.GetEntries().FirstOrDefault(e => e.partyMember == member0);
            // Find EQUIP by its name under the main buttons.
            var equipButton = menu.GetComponentsInChildren<HoverButton>(true)
                .FirstOrDefault(b => b.name == "Equip" && b.transform.parent.name == "FieldMenuMainButtons")?.gameObject;
            // EQUIP is matched by a GameObject named Equip whose parent is named
            // FieldMenuMainButtons, inactive buttons included. Renaming either object breaks this
            // lookup.
            if (!ctx.Check(card != null && equipButton != null, "the lead's card and EQUIP are there"))
            {
                yield break;
            }
            // EQUIP is clicked first and the card three frames later. The menu must then reach its
            // Equipment state within three seconds.
            HarnessFlows.Click(equipButton);
            yield return ctx.Frames(3);
            HarnessFlows.Click(card.gameObject);
            yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment, 3f, "EQUIP opens on the lead");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);

            // Relic A: the slot's list holds the Poison Orb.
            HarnessFlows.Click(EquipmentPanel.Instance.relicADisplay.gameObject);
            // PoisonOrbEntry is the wait condition, so the wait ends once an entry labelled Poison
            // Orb exists under the submenu.
            yield return ctx.WaitUntil(() => PoisonOrbEntry() != null, 3f, "the relic slot lists the Poison Orb");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);

            // The entry's hover target is forced onto the field cursor, and 0.6 seconds pass
            // before the stack is read.
            FieldCursorNavigator.Instance.ForceHover(HoverTargetUtils.GetHoverTarget(PoisonOrbEntry().gameObject), true);
            yield return ctx.Wait(0.6f);
            var panel = EquipmentPanel.Instance;
            // The equipment panel's displayer is looked up here without a cached FieldInfo. The
            // same reference is reused after the menu is reopened.
            var equipText = typeof(EquipmentPanel).GetField("tooltipTextDisplayer", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(panel) as AdvancedTextDisplayer;
            KeywordBoxStack stack = equipText?.KeywordBoxes;
            CheckStack(ctx, "equipment tooltip", stack, equipText != null ? KeywordBoxStack.PanelOf(equipText.transform) : null);
            var equipList = EquipmentSubmenuPanel.Instance.Panel;
            // While the boxes show, their rectangle inset by Shrink must not overlap the submenu
            // panel that lists the items to equip.
            if (stack != null && stack.IsShowing)
            {
                var boxes = ScreenRect(stack.Container);
                var rows = ScreenRect(equipList);
                ctx.Check(!Shrink(boxes).Overlaps(rows), "the boxes don't cover the items to equip", string.Format("boxes {0}, list {1}", boxes, rows));
            }
            // The field menu's own tooltip stack must be missing or hidden while EQUIP is open, so
            // the keywords are boxed only beside the equipment tooltip.
            var menuStack = (FieldMenuDisplayer.GetValue(menu) as AdvancedTextDisplayer)?.KeywordBoxes;
            ctx.Check(menuStack == null || !menuStack.IsShowing,
                "the menu's own tooltip doesn't repeat the boxes on EQUIP", menuStack != null ? string.Join(", ", menuStack.Shown.Select(k => k.name)) : "none");
            yield return ctx.Screenshot(handheld ? "handheld_equip_poison_orb" : "equip_poison_orb");
            // Logs the root transforms of the menu and of the boxes, showing which canvas each one
            // sits under.
            ctx.Log("open menu's canvas: " + menu.transform.root.name + "; boxes under " + (stack?.Container != null ? stack.Container.root.name : "none"));

            // And reopening the menu rebuilds the item list; the relic entry there must still be a slot that opens.
            for (int frames = 0; frames < 8 && HarnessFlows.FieldMenuOpen(); frames++)
            {
                // Cancel is pressed up to eight times, and only while the menu is still open,
                // backing out of the slot list and the equipment view.
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            }
            yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "the field menu closes");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens again");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            // The menu, card and EQUIP button are all looked up again after the reopen, not taken
            // from the first pass.
            menu = FieldMenu.Instance;
            card = menu.partyList.GetEntries().FirstOrDefault(e => e.partyMember == member0);
            equipButton = menu.GetComponentsInChildren<HoverButton>(true)
                .FirstOrDefault(b => b.name == "Equip" && b.transform.parent.name == "FieldMenuMainButtons")?.gameObject;
            if (!ctx.Check(card != null && equipButton != null, "reopened: the lead's card and EQUIP are there"))
            {
                yield break;
            }
            HarnessFlows.Click(equipButton);
            yield return ctx.Frames(3);
            HarnessFlows.Click(card.gameObject);
            yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment, 3f, "reopened: EQUIP opens on the lead");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);
            HarnessFlows.Click(EquipmentPanel.Instance.relicADisplay.gameObject);
            yield return ctx.WaitUntil(() => PoisonOrbEntry() != null, 3f, "reopened: clicking the relic slot still lists the Poison Orb");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
            FieldCursorNavigator.Instance.ForceHover(HoverTargetUtils.GetHoverTarget(PoisonOrbEntry().gameObject), true);
            yield return ctx.Wait(0.6f);
            // The stack is read again from the displayer captured before the menu was reopened.
            stack = equipText?.KeywordBoxes;
            CheckStack(ctx, "reopened equipment tooltip", stack, equipText != null ? KeywordBoxStack.PanelOf(equipText.transform) : null);
            yield return ctx.Screenshot(handheld ? "handheld_equip_reopened" : "equip_reopened");
        }
        finally
        {
            if (handheld && layout != null && MasterSettings.Instance != null)
            {
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
            }
        }
    }

    /// <summary>The Poison Orb entry in the just-opened equip list.</summary>
    internal static UnequippedEquipmentEntry PoisonOrbEntry()
    {
        // Returns null when there is no submenu panel.
        var panel = EquipmentSubmenuPanel.Instance;
        if (panel == null)
        {
            return null;
        }
        // Otherwise returns the first entry with any TMP_Text under it whose text is exactly
        // Poison Orb, or null if none matches. The hierarchy is searched again on every call.
        return panel.GetComponentsInChildren<UnequippedEquipmentEntry>()
            .FirstOrDefault(r => r.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == "Poison Orb"));
    }
}
