/*
 * Drives one battle through scripted Lua dialogue and checks what the player sees and what the
 * battle state does. Lua chunks are run through RunLua against the live enemy and party member.
 * The scenario then reads BattleDialogue's static state (speaker, name, typing, marker, bubbles,
 * counters), presses keys through the harness, and measures bubble and tail placement on the HUD
 * camera. Run first covers blocking conversation lines, then lines that close themselves, then
 * hands over to Barks for bubbles that don't block input. BattleDialogue.ForceGate is set around
 * these phases, and Scenario's finally clears it however Run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using MoonSharp.Interpreter;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

public static class HarnessBattleDialogue
{
    /// <summary>
    /// Passed to StartNewRun so the run begins from a fixed seed.
    /// </summary>
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Five lines: the third is named '???', and the fourth has name '' so no name line shows. The
    /// fifth has auto 0.6 and so closes with no press. 'finished' is returned only after
    /// encounter.dialogue returns, which is how the test tells that the Lua waited.
    /// </summary>
    private const string Conversation =
        "return function(enemy, member)\n" +
        "  local encounter = require('encounter')\n" +
        "  encounter.dialogue({\n" +
        "    { enemy, 'You walked a long way just to die in this field.' },\n" +
        "    { member, 'We walked a long way to win.' },\n" +
        "    { enemy, 'Who said that?', { name = '???' } },\n" +
        "    { member, 'A line with <color=#ff9090>no name</color> on it.', { name = '' } },\n" +
        "    { enemy, 'Enough talk!', { auto = 0.6 } },\n" +
        "  })\n" +
        "  return 'finished'\n" +
        "end";

    /// <summary>
    /// The nil-speaker line is expected to show nothing, so only the member's line counts toward
    /// LinesShown.
    /// </summary>
    private const string Unattended =
        "return function(enemy, member)\n" +
        "  local encounter = require('encounter')\n" +
        "  encounter.talk(nil, 'Nobody says this.')\n" +
        "  encounter.talk(member, 'Quick one.')\n" +
        "  return 'finished'\n" +
        "end";

    /// One bark on the member, a chatter pair between them (bark returns its length,
    /// chatter the total length of its lines).
    private const string BarkChunk =
        "return function(enemy, member)\n" +
        "  local encounter = require('encounter')\n" +
        "  local a = encounter.bark(member, 'Heh.', { duration = 1.6 })\n" +
        "  local b = encounter.chatter({\n" +
        "    { enemy, 'You first.', { duration = 0.8 } },\n" +
        "    { member, 'No, you.', { duration = 0.8 } },\n" +
        "  })\n" +
        "  return string.format('%.2f,%.2f', a, b)\n" +
        "end";

    /// <summary>
    /// A duration of 4 keeps this bark up long enough to still be seen after DEF is chosen and the
    /// battle clock has moved.
    /// </summary>
    private const string LongBark =
        "return function(enemy, member)\n" +
        "  local encounter = require('encounter')\n" +
        "  return string.format('%.2f', encounter.bark(member, 'Bracing!', { duration = 4 }))\n" +
        "end";

    /// Runs a chunk as a handler would, and hands back what it returned.
    private static void RunLua(string chunk, BattleUnit enemy, BattleUnit member, Action<string> finished)
    {
        // The chunk's body returns a function, so DoString yields that function rather than
        // running the dialogue itself.
        Script script = LuaEnvironment.Instance.CoreScript;
        DynValue function = script.DoString(chunk);
        // LuaExecutor runs the function as a coroutine on BattleController, passing both units
        // wrapped for Lua; a string result is passed as is, any other result as its printable
        // form.
        BattleController.Instance.StartCoroutine(LuaExecutor.Instance.RunLua(function, script,
            result => finished(result.Type == DataType.String ? result.String : result.ToPrintString()), null,
            DynValue.FromObject(script, BattleUnitLua.For(enemy)), DynValue.FromObject(script, BattleUnitLua.For(member))));
    }

    /// <summary>
    /// Projects through the HUD camera, the camera the bubbles are drawn for, so results are in
    /// window pixels.
    /// </summary>
    private static Vector3 ToScreen(Vector3 world) => BattleStage.HudCamera.WorldToScreenPoint(world);

    private static bool OnScreen(out string detail) => OnScreen(BattleDialogue.PanelRect, out detail);
    /// <summary>
    /// These wrappers check BattleDialogue's single blocking line; Barks passes each bubble's own
    /// panel and tail to the full overloads instead.
    /// </summary>
    private static bool TailOn(BattleUnit unit, out string detail) => TailOn(unit, BattleDialogue.TailRect, BattleDialogue.TailShown, BattleDialogue.PointerLift, out detail);

    /// The panel's corners inside the window, and its width at reference height readable.
    private static bool OnScreen(RectTransform panel, out string detail)
    {
        // GetWorldCorners fills exactly four entries, so the array must have length 4.
        Vector3[] corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        Vector3[] screen = corners.Select(ToScreen).ToArray();
        // The bounding box over the projected corners is used, so the check holds whatever the
        // corner order.
        float minX = screen.Min(p => p.x), maxX = screen.Max(p => p.x), minY = screen.Min(p => p.y), maxY = screen.Max(p => p.y);
        detail = $"panel x {minX:0}-{maxX:0} y {minY:0}-{maxY:0} on {Screen.width}x{Screen.height}";
        // Width is scaled to a 1080-high reference: a 400 px panel in a 1440-high window gives 400
        // × 1080 / 1440 = 300, inside the 139–560 range.
        float textWidthCap = (maxX - minX) * 1080f / Screen.height;
        return minX >= 0f && maxX <= Screen.width && minY >= 0f && maxY <= Screen.height &&
               textWidthCap >= 139f && textWidthCap <= 560f;
    }

    /// The tail's tip below the bubble, roughly over its speaker's head.
    private static bool TailOn(BattleUnit unit, RectTransform tailRect, bool tailShown, float pointerLift, out string detail)
    {
        Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.Overhead);
        // A missing overhead anchor or a hidden tail fails the check, and detail says which.
        if (anchor == null || !tailShown)
        {
            detail = anchor == null ? "speaker has no anchor" : "tail hidden";
            return false;
        }
        Vector3[] corners = new Vector3[4];
        tailRect.GetWorldCorners(corners);
        // World corners run bottom-left, top-left, top-right, bottom-right; the tip is the
        // bottom midpoint.
        Vector3 tip = ToScreen((corners[0] + corners[3]) * 0.5f);
        Vector3 head = ToScreen(anchor.position);
        // The lift is stored in 1080-reference units, so 30 in a 720-high window becomes 20 px.
        float lift = pointerLift * Screen.height / 1080f;
        // The lift is taken off the vertical gap, so a bubble raised for the turn pointer still
        // passes.
        float dx = tip.x - head.x, dy = (tip.y - head.y) - lift;
        detail = $"tail point {tip.x:0},{tip.y:0}, head {head.x:0},{head.y:0}, lift {lift:0}";
        // The tip must be within 2 px of the head horizontally and sit from 1 px below to 14 px
        // above it once the lift is taken off.
        return Mathf.Abs(dx) <= 2f && dy >= -1f && dy <= 14f;
    }

    /// Who BattleCursorNavigator is hovering, by the label their menu rows carry (or the
    /// object's name).
    private static string CursorLabel()
    {
        // The as-cast gives null for a hover that isn't a MonoBehaviour, so that case reports
        // "nothing" as well.
        MonoBehaviour hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (hover == null) return "nothing";
        TMP_Text text = hover.GetComponentInChildren<TMP_Text>();
        // Text is trimmed so that padding in a row label doesn't make two reads of the same row
        // differ.
        return text == null ? hover.gameObject.name : text.text.Trim();
    }

    /// <summary>
    /// The finally clears ForceGate when Run finishes or breaks out early on a failed check, so
    /// later scenarios don't inherit it.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx) { try { yield return Run(ctx); } finally { BattleDialogue.ForceGate = null; } }

    private static IEnumerator Run(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Set before entering the battle; afterwards the test expects the same member's turn to
        // still be running.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        BattleView view = BattleView.Instance;
        BattleEnemy enemy = bc.enemyUnits.First(e => e.IsAlive());
        BattleUnit member = bc.currentUnit;

        CursorModeService.RequestKeyboardMode(true);
        // These three are taken before any dialogue, so later checks compare the cursor with it
        // and count only log entries and lines added since.
        string cursorBefore = CursorLabel();
        int logBefore = BattleLog.Entries.Count;
        int linesBefore = BattleDialogue.LinesShown;

        // While ForceGate is true, the checks expect lines to wait for Confirm; once it is cleared
        // at the Unattended step, a line is expected to close by itself.
        BattleDialogue.ForceGate = true;

        string result = null;
        // result stays null until the Lua function returns, so a null here means the chunk is
        // still blocked inside encounter.dialogue.
        RunLua(Conversation, enemy, member, r => result = r);
        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen, 3f, "the first line opens");
        if (!ctx.Passed) yield break;

        ctx.Check(BattleDialogue.Speaker == enemy && BattleDialogue.SpeakerName == enemy.UnitName,
            "the first bubble is the enemy's, under its name", $"{BattleDialogue.SpeakerName} over {BattleDialogue.Speaker?.UnitName}");
        ctx.Check(BattleDialogue.IsTyping, "the line types out");
        ctx.Check(result == null, "the Lua waits on the line");

        // A line that is open is expected to hold battle input, unlike the barks later on.
        ctx.Check(BattlePauseMenu.BlocksBattleInput, "the line holds battle input");

        // The line should still be typing after 0.25 s, so the following Confirm lands mid-type.
        yield return ctx.Wait(0.25f);
        ctx.Check(BattleDialogue.IsTyping, "still typing a quarter second in");

        // While it types, Confirm finishes the line.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(BattleDialogue.IsOpen && BattleDialogue.Speaker == enemy && !BattleDialogue.IsTyping,
            "Confirm while typing finishes the line instead of closing it");

        yield return ctx.Frames(2);
        // The marker appears only on a finished line that waits for a press; the last line at 207
        // must not show it.
        ctx.Check(BattleDialogue.MarkerShown, "a finished line shows the more marker");
        ctx.Check(OnScreen(out string detail), "the enemy's bubble is on screen", detail);
        ctx.Check(TailOn(enemy, out string tailDetail), "its tail points at the enemy", tailDetail);
        // The enemy has no turn pointer over it, so its bubble gets no lift; the member's does, at
        // 178.
        ctx.Check(BattleDialogue.PointerLift == 0f, "no turn pointer over the enemy, so no lift", $"{BattleDialogue.PointerLift}");
        yield return ctx.Screenshot("enemy_line");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => BattleDialogue.Speaker == member, 2f, "Confirm moves on to the party member's reply");
        if (!ctx.Passed) yield break;

        ctx.Check(BattleDialogue.SpeakerName == member.UnitName, "under the member's name", BattleDialogue.SpeakerName);
        yield return ctx.WaitUntil(() => !BattleDialogue.IsTyping, 3f, "the reply types out by itself");
        yield return ctx.Frames(2);
        ctx.Check(OnScreen(out detail), "the member's bubble is on screen", detail);
        ctx.Check(TailOn(member, out tailDetail), "its tail points at the member", tailDetail);
        ctx.Check(BattleDialogue.PointerLift > 0f, "over the member whose turn it is, the bubble rises clear of the turn pointer", $"lift {BattleDialogue.PointerLift:0}");
        yield return ctx.Screenshot("member_line");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The '???' option replaces the speaker's name, but the bubble is still placed over the
        // enemy.
        yield return ctx.WaitUntil(() => BattleDialogue.SpeakerName == "???", 2f, "the next line goes under the name ???");
        if (!ctx.Passed) yield break;
        ctx.Check(BattleDialogue.Speaker == enemy, "said over the enemy");

        // The pause menu hides the line, and closing it puts the line back as it was left.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(BattleDialogue.IsOpen && !BattleDialogue.IsVisible, "the pause menu hides the line");
        // Cancel only closes the pause menu; the check after it confirms that the press didn't
        // also move the dialogue on.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.IsUp, 3f, "Cancel closes the pause menu");
        yield return ctx.Frames(3);
        ctx.Check(BattleDialogue.IsVisible && BattleDialogue.SpeakerName == "???", "the line is back, not moved on by the Cancel",
            BattleDialogue.SpeakerName ?? "closed");
        yield return ctx.WaitUntil(() => !BattleDialogue.IsTyping, 3f, "??? finishes typing");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // A name of '' is expected to leave SpeakerName null rather than empty.
        yield return ctx.WaitUntil(() => BattleDialogue.Speaker == member && BattleDialogue.SpeakerName == null, 2f,
            "a line with name '' has no name line");
        yield return ctx.WaitUntil(() => !BattleDialogue.IsTyping, 3f, "it types out");
        yield return ctx.Frames(2);
        yield return ctx.Screenshot("no_name_line");

        // The last one closes itself: no press, the Lua carries on on its own.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen && BattleDialogue.Line == "Enough talk!", 2f, "the last line opens");
        yield return ctx.Frames(2);
        // Passes either while still typing or once finished with no marker, since an auto line
        // never waits for a press.
        ctx.Check(!BattleDialogue.MarkerShown || BattleDialogue.IsTyping, "a line that closes itself shows no more marker");
        // Allows 4 s for the 0.6 s auto close after typing ends, before the Lua returns
        // 'finished'.
        yield return ctx.WaitUntil(() => result != null, 4f, "the auto line closes with no press and the Lua carries on");
        if (!ctx.Passed) yield break;

        ctx.Check(result == "finished", "the conversation ran to its end", result);
        // Five entries in Conversation, so five lines counted.
        ctx.Check(BattleDialogue.LinesShown - linesBefore == 5, "five lines shown", $"{BattleDialogue.LinesShown - linesBefore}");

        yield return ctx.Frames(3);
        ctx.Check(!BattlePauseMenu.BlocksBattleInput, "battle input is free again");
        // The dialogue should leave the turn as it found it: same member, still taking its turn,
        // command menu showing.
        ctx.Check(bc.isTakingTurn && bc.currentUnit == member && view.CommandMenuRoot.gameObject.activeInHierarchy,
            "still the same member's turn, command menu up");
        ctx.Check(CursorLabel() == cursorBefore, "the presses never moved the battle cursor", $"{cursorBefore} -> {CursorLabel()}");

        // Skipping the earlier entries limits the checks to what this conversation logged.
        List<BattleLog.Entry> logged = BattleLog.Entries.Skip(logBefore).ToList();
        ctx.Check(!logged.Any(e => e.Kind == BattleLog.Kind.Action), "nothing acted during the dialogue",
            string.Join(" | ", logged.Select(e => e.Text)));
        // The named '???' line is expected with its name and quotes, and the nameless line with
        // quotes only and without its color tag; the rest are matched as bare text through
        // Contains.
        string[] shown = { "You walked a long way just to die in this field.", "We walked a long way to win.",
                           "???: \"Who said that?\"", "\"A line with no name on it.\"", "Enough talk!" };
        foreach (string text in shown)
            ctx.Check(logged.Any(e => e.Kind == BattleLog.Kind.Info && e.Text.Contains(text)), "the combat log has \"" + text + "\"");

        BattleDialogue.ForceGate = null;

        linesBefore = BattleDialogue.LinesShown;
        result = null;
        float started = Time.unscaledTime;
        RunLua(Unattended, enemy, member, r => result = r);
        // With ForceGate cleared and no presses made, the member's line must close on its own
        // within 3 s for result to arrive.
        yield return ctx.WaitUntil(() => result != null, 3f, "with presses off, a line closes by itself");
        ctx.Check(BattleDialogue.LinesShown - linesBefore == 1, "the nil speaker said nothing, the member's line showed",
            $"{BattleDialogue.LinesShown - linesBefore} lines in {Time.unscaledTime - started:0.00}s");
        ctx.Check(!BattleDialogue.IsOpen, "no line left open");

        yield return Barks(ctx, enemy, member);
    }

    private static IEnumerator Barks(HarnessContext ctx, BattleUnit enemy, BattleUnit member)
    {
        // Gate back on, to show that barks neither wait for presses nor block input even then.
        BattleDialogue.ForceGate = true;

        BattleController bc = BattleController.Instance;

        int barksBefore = BattleDialogue.BarksShown;
        int logBefore = BattleLog.Entries.Count;
        int linesBefore = BattleDialogue.LinesShown;
        string result = null;
        RunLua(BarkChunk, enemy, member, r => result = r);
        // The 0.5 s limit is only met if bark and chatter return without waiting for their bubbles
        // to go.
        yield return ctx.WaitUntil(() => result != null, 0.5f, "bark and chatter return at once");
        if (!ctx.Passed) yield break;

        // Lua's %.2f writes a period, so parsing uses the invariant culture rather than the
        // machine's.
        float[] said = result.Split(',').Select(t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // The bark's returned time must exceed its 1.6 s duration. Chatter's time must exceed the
        // bark's minus 1: if a is 1.75, b must be over 0.75.
        ctx.Check(said[0] > 1.6f && said[1] > said[0] - 1f, "they say how long they'll be up", result);
        ctx.Check(!BattleDialogue.IsOpen && BattleDialogue.LinesShown == linesBefore && !BattlePauseMenu.BlocksBattleInput,
            "barks open no line and hold no input");

        yield return ctx.Frames(2);
        // The enemy's chatter line and the member's bark are up together, while the member's
        // chatter line is queued because that speaker already has a bubble.
        List<BattleDialogue.Bubble> shown = BattleDialogue.Barks.ToList();
        ctx.Check(shown.Count == 2 && shown.Any(b => b.Unit == member && b.Line == "Heh.") &&
                  shown.Any(b => b.Unit == enemy && b.Line == "You first."),
            "the member's bark and the enemy's first chatter line are up together",
            string.Join(" | ", shown.Select(b => b.Unit?.UnitName + ": " + b.Line)));
        ctx.Check(BattleDialogue.PendingBarks == 1, "the member's chatter line waits its turn", $"{BattleDialogue.PendingBarks}");
        // Each bubble is checked with its own panel, tail and lift, not BattleDialogue's single
        // line.
        foreach (BattleDialogue.Bubble bubble in shown)
        {
            ctx.Check(!bubble.MarkerShown, $"no more marker on \"{bubble.Line}\"");
            ctx.Check(OnScreen(bubble.Panel, out string d), $"\"{bubble.Line}\" is on screen", d);
            ctx.Check(TailOn(bubble.Unit, bubble.Tail, bubble.TailShown, bubble.PointerLift, out string td), $"\"{bubble.Line}\" points at its speaker", td);
        }
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("barks");

        string cursorBefore = CursorLabel();
        // Down then Up must move the cursor and bring it back, which shows that barks leave
        // navigation free.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        string d1 = CursorLabel();
        ctx.Check(d1 != cursorBefore, "the battle cursor moves under barks", $"{cursorBefore} -> {d1}");
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        ctx.Check(CursorLabel() == cursorBefore, "and back", CursorLabel());
        ctx.Check(BattleDialogue.Barks.Count() == 2, "a press doesn't dismiss barks");

        yield return ctx.WaitUntil(() => BattleDialogue.Barks.Any(b => b.Unit == member && b.Line == "No, you."), 4f,
            "the member's chatter line comes up after the enemy's");
        if (!ctx.Passed) yield break;
        // The member's chatter line took over from the bark, so there is still only one bubble for
        // that speaker.
        ctx.Check(BattleDialogue.Barks.Count(b => b.Unit == member) == 1, "it replaced the member's bark (one per speaker)",
            string.Join(" | ", BattleDialogue.Barks.Select(b => b.Unit?.UnitName + ": " + b.Line)));
        ctx.Check(!BattleDialogue.Barks.Any(b => b.Line == "You first."), "the enemy's line had gone first");

        // The pause menu hides them too, and their clock stops while it's up.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(BattleDialogue.Barks.All(b => b.Alpha <= 0f), "the pause menu hides barks");
        // "No, you." lasts 0.8 s, so if its clock ran through these 1.5 s it would be gone; Alpha
        // above 0.5 afterwards shows that it was held.
        yield return ctx.Wait(1.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.IsUp, 3f, "Cancel closes the pause menu");
        yield return ctx.Frames(2);
        ctx.Check(BattleDialogue.Barks.Any(b => b.Line == "No, you." && b.Alpha > 0.5f),
            "a bark's clock stops under the pause menu (still up 1.5 s later)");

        yield return ctx.WaitUntil(() => !BattleDialogue.Barks.Any() && BattleDialogue.PendingBarks == 0, 3f,
            "barks go by themselves");
        // Heh, You first and No, you make three.
        ctx.Check(BattleDialogue.BarksShown - barksBefore == 3, "three barks shown", $"{BattleDialogue.BarksShown - barksBefore}");
        List<BattleLog.Entry> logged = BattleLog.Entries.Skip(logBefore).ToList();
        string[] said2 = { "\"Heh.\"", "\"You first.\"", "\"No, you.\"" };
        foreach (string text in said2)
            ctx.Check(logged.Any(e => e.Kind == BattleLog.Kind.Info && e.Text.Contains(text)), "the combat log has " + text);

        result = null;
        RunLua(LongBark, enemy, member, r => result = r);
        yield return ctx.WaitUntil(() => result != null, 0.5f, "a long bark returns at once");
        // The clock is read after the bark is up, so the wait below measures time passing with the
        // bark showing.
        float clock = bc.BattleClock;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (!ctx.Passed) yield break;
        // A rise of more than 0.05 shows that the battle clock runs after DEF with a bark on
        // screen.
        yield return ctx.WaitUntil(() => bc.BattleClock > clock + 0.05f, 3f,
            "the fight's clock runs after DEF");
        ctx.Check(BattleDialogue.Barks.Any(b => b.Unit == member && b.Line == "Bracing!"),
            "with the bark still up over the member", $"clock {clock:0.00} -> {bc.BattleClock:0.00}");
        yield return ctx.Screenshot("bark_while_running");
    }
}
