using System.Collections;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Epithets end to end: one earned by winning a fight on 1 HP, announced in the combat
/// log, revealed on the rewards row, shown after the name on the field menu's card,
/// kept by the save and by Continue, and switched by a click or Confirm on the word.
/// </summary>
public static class HarnessEpithets
{
    private const string Seed = "harness-seed-1";
    private const string EarnedId = "mostly_fine";
    private const string EarnedText = "Who Was Mostly Fine";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Epithets are forced on so the scenario doesn't hang on whatever setting decides them in
        // a normal run.
        Epithets.ForceEnabled = true;
        CheckCatalog(ctx);
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var controller = BattleController.Instance;
        var hero = controller.playerUnits[0];
        var member = hero.partyMember;
        ctx.Check(member.Epithets != null && member.Epithets.earned.Count == 0,
            "a new run's leader has no epithet yet");

        // Down to 1 HP before the win: winning like that is what earns the epithet.
        hero.CurrHP = 1f;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(hero.IsAlive() && hero.CurrHP < 2f, "the leader is still on 1 HP at the win",
            $"{hero.CurrHP}");
        ctx.Check(member.Epithets.Has(EarnedId), $"winning on 1 HP earns {EarnedText}",
            string.Join(", ", member.Epithets.earned));

        // The line goes in the moment it's earned, ahead of the log's closing line.
        var lines = BattleLog.Entries.ToList();
        // Both phrases must appear in one entry, so a line naming the epithet for another reason
        // doesn't count as the announcement.
        int announced = lines.FindIndex(e => e.Text != null && e.Text.Contains("is now known as")
            && e.Text.Contains(EarnedText));
        // FindIndex gives -1 when no Victory line exists, and then announced < victory fails, so a
        // missing closing line also fails the ordering check.
        int victory = lines.FindIndex(e => e.Kind == BattleLogLineType.Result && e.Text == "Victory");
        string note = Epithets.Get(EarnedId)?.note;
        // With no note in the catalogue, "?" is searched instead, so a note-less epithet fails
        // rather than matching every line through an empty string.
        ctx.Check(announced >= 0 && lines[announced].Text.Contains(note ?? "?"),
            "the combat log announces it with the narrator's note",
            announced >= 0 ? lines[announced].Text : "no line");
        // The victory index is searched on the same snapshot list, so both positions come from one
        // moment of the log.
        ctx.Check(announced >= 0 && announced < victory, "the moment it's earned, before the log's last line");
        ctx.Log("log tail: " + string.Join(" | ", lines.Skip(Mathf.Max(0, lines.Count - 6)).Select(e => e.Text)));

        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;

        // The rewards row starts with the name alone and reveals the epithet once the bars fill.
        var row = Object.FindObjectsByType<VictoryPartyEntry>(FindObjectsSortMode.None)
            .FirstOrDefault(e => e.isActiveAndEnabled && e.NameLine.StartsWith(member.Name));
        if (!ctx.Check(row != null, "the leader has a rewards row")) yield break;
        ctx.Check(!row.NameLine.Contains(EarnedText), "the row starts with the name alone", row.NameLine);

        yield return ctx.WaitUntil(() => row.NameLine.Contains(EarnedText), 10f,
            "the bars fill, then the row reveals the epithet");
        if (!ctx.Passed) yield break;
        ctx.Check(row.NameLine.Contains(Epithets.Color), "in gold after the name", row.NameLine);
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("rewards_epithet");
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        yield return OpenStatus(ctx, member);
        if (!ctx.Passed) yield break;
        CheckCard(ctx, member, "on the member page");
        yield return ctx.Screenshot("member_page_epithet");
        yield return CloseMenu(ctx);

        // The epithet lives on the save like anything else: the map autosave has it.
        var slot = RunSaveService.Load();
        // Members are matched by name, since Continue builds new objects and references can't be
        // compared.
        var saved = slot?.PartyMembers?.FirstOrDefault(m => m.Name == member.Name);
        ctx.Check(saved?.Epithets?.earned != null && saved.Epithets.earned.Contains(EarnedId),
            "the map's autosave holds it", saved?.Epithets?.earned != null ? string.Join(", ", saved.Epithets.earned) : "none");

        // Continue rebuilds the leader from that save.
        var session = Map.MapPlayerTracker.Instance;
        RunLauncher.ContinueRun(slot);
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
            && Map.MapPlayerTracker.Instance != session && !Map.MapPlayerTracker.Instance.Locked,
            60f, "Continue reaches the map");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var after = ExpeditionState.Instance.party.PartyMembers.FirstOrDefault(m => m.Name == member.Name);
        // A rebuilt leader must be a different object; the same reference would mean Continue
        // never reloaded the party and the checks below would prove nothing.
        if (!ctx.Check(after != null && !ReferenceEquals(after, member), "Continue rebuilds the leader")) yield break;
        ctx.Check(after.Epithets.Has(EarnedId), "Continue keeps the epithet",
            string.Join(", ", after.Epithets.earned));
        ctx.Check(Epithets.FullName(after) == $"{after.Name}, {EarnedText}", "and shows it after the name",
            Epithets.FullName(after));
        // Both tallies at 1 follow from one fight in the first act, and they have to come through
        // the save with the epithet.
        ctx.Check(after.Epithets.Count("act") == 1 && after.Epithets.Count("actFights") == 1,
            "with the run tallies behind it",
            string.Join(", ", after.Epithets.counts.Select(kv => $"{kv.Key}={kv.Value}")));

        yield return OpenStatus(ctx, after);
        if (!ctx.Passed) yield break;
        CheckCard(ctx, after, "after Continue");
        yield return ctx.Screenshot("member_page_after_continue");

        yield return Pin(ctx, after);

        yield return CloseMenu(ctx);
    }

    // ----- Pinning -----

    /// <summary>
    /// A lower epithet earned later doesn't take over the card, and the epithet itself
    /// switches between the two earned: a click on the word on the field menu's card,
    /// or Confirm with the keyboard cursor on it, each redrawing the card and keeping
    /// the cursor where it is. The pin goes into the save.
    /// </summary>
    private static IEnumerator Pin(HarnessContext ctx, PartyMember member)
    {
        // "brief" ranks below the earned one, so the card keeps showing the earned epithet until a
        // pin changes it.
        Epithets.Grant(member, Epithets.Get("brief"), null);
        yield return ctx.Wait(0.2f);
        ctx.Check(Epithets.Shown(member)?.id == EarnedId, "a lower tier earned later doesn't take over",
            Epithets.Shown(member)?.id);

        var card = FieldMenu.Instance.selectedEntry;
        var button = FieldMenuEpithetButton.On(card);
        if (!ctx.Check(button != null, "the open card's epithet is a button")) yield break;

        // The pointer lands on the word: its tooltip shows its note and the other one earned.
        var rect = (RectTransform)button.transform;
        // Only the root canvas's render mode decides the camera: an overlay canvas is projected
        // with a null camera, any other mode with its world camera, or the simulated pointer lands
        // off the word.
        var pointCanvas = rect.GetComponentInParent<Canvas>().rootCanvas;
        CursorModeService.SimulatePointer(RectTransformUtility.WorldToScreenPoint(
            pointCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : pointCanvas.worldCamera,
            rect.TransformPoint(rect.rect.center)));
        // The pointer position is set before mouse mode is requested, so the switch finds the
        // cursor already on the word and its tooltip opens.
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Wait(0.4f);
        var tooltip = FieldMenu.Instance.TooltipDisplayer;
        // CompleteImmediately skips the typing effect; the wait after it still guards the case
        // where typing restarts, and a null tooltip passes at once and leaves said empty, failing
        // the check.
        tooltip?.CompleteImmediately();
        yield return ctx.WaitUntil(() => tooltip == null || !tooltip.IsTyping, 3f, "the tooltip finishes typing");
        var said = tooltip != null && tooltip.textComponent != null ? tooltip.textComponent.text : string.Empty;
        ctx.Check(said.Contains(EarnedText) && said.Contains(Epithets.Get(EarnedId).note) && said.Contains("the Brief"),
            "hovering it shows its note and the other one earned", said);
        yield return ctx.Screenshot("epithet_notes");

        // The tag is fetched before the first click and reused after each one, so a redraw must
        // change its label in place rather than replace the object.
        var tag = card.GetComponentInChildren<EpithetTag>(true);
        HarnessFlows.Click(button.gameObject);
        yield return ctx.Wait(0.3f);
        ctx.Check(Epithets.Shown(member)?.id == "brief" && member.Epithets.pinned == "brief",
            "a click shows the other one, pinned",
            $"{Epithets.Shown(member)?.id}, pinned {member.Epithets.pinned}");
        // The label carries its own separator: a leading space before "the Brief", a comma and
        // space before the earned one, so the name label can keep the name alone.
        ctx.Check(tag.Label.text == " the Brief",
            "the card redraws it", tag.Label.text);
        // The mouse is still on the word, so the tooltip stays, now with the other one's note.
        tooltip?.CompleteImmediately();
        yield return ctx.WaitUntil(() => tooltip == null || !tooltip.IsTyping, 3f, "the tooltip finishes typing");
        said = tooltip != null && tooltip.textComponent != null ? tooltip.textComponent.text : string.Empty;
        ctx.Check(said.Contains(Epithets.Get("brief").note),
            "the mouse is still on it, now with the other one's note", $"{HarnessFlows.HoverName()}: {said}");
        // Snapshot then FromSnapshot round-trips the live state through the save format without
        // writing a slot, so the pin is checked as the save would hold it.
        var saved = RunSaveService.FromSnapshot(RunSaveService.Snapshot())
            ?.PartyMembers?.FirstOrDefault(m => m.Name == member.Name);
        ctx.Check(saved?.Epithets?.pinned == "brief", "the pin goes into the save", saved?.Epithets?.pinned);
        yield return ctx.Screenshot("epithet_pinned");
        HarnessFlows.Click(button.gameObject);
        yield return ctx.Wait(0.3f);
        ctx.Check(Epithets.Shown(member)?.id == EarnedId && tag.Label.text == ", " + EarnedText,
            "a second click goes back round", tag.Label.text);

        // Keyboard mode: Left from the card reaches the epithet, Confirm flips it with the
        // cursor staying, Left again reaches the name when it has its own button, and
        // Right from the epithet is the card.
        CursorModeService.SimulatePointer(null);
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Wait(0.2f);
        var nav = FieldCursorNavigator.Instance;
        // The cursor is forced onto the card itself as the fixed start, since Left from the card
        // must land on the epithet.
        nav.ForceHover(card, true);
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        yield return ctx.Wait(0.2f);
        ctx.Check(nav.CurrentHover == button, "by keys: Left from the card reaches the epithet", HarnessFlows.HoverName());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(Epithets.Shown(member)?.id == "brief" && nav.CurrentHover == button,
            "Confirm on it pins the other one, the cursor staying",
            $"{Epithets.Shown(member)?.id}, {HarnessFlows.HoverName()}");
        yield return ctx.Screenshot("epithet_keys");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(Epithets.Shown(member)?.id == EarnedId, "Confirm again goes back round", Epithets.Shown(member)?.id);
        // When the name has its own button it's the thing to the epithet's left.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        yield return ctx.Wait(0.2f);
        // The name button is found by its object name "Rename"; without one, Left from the epithet
        // stays put or goes elsewhere, and only the log records where.
        bool hasName = (nav.CurrentHover as MonoBehaviour)?.name == "Rename";
        ctx.Log($"Left from the epithet: {HarnessFlows.HoverName()}");
        if (hasName)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            yield return ctx.Wait(0.2f);
            ctx.Check(nav.CurrentHover == button, "Right from the name is the epithet", HarnessFlows.HoverName());
        }
        // This Right starts from the epithet either way: from it directly, or after the step back
        // from the name.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        yield return ctx.Wait(0.2f);
        ctx.Check(nav.CurrentHover == card, "Right from the epithet is the card", HarnessFlows.HoverName());
    }

    // ----- Checks -----

    /// <summary>
    /// The catalogue loads, every epithet has a check in the script, fits 25 characters,
    /// and every upgrade names a real epithet.
    /// </summary>
    private static void CheckCatalog(HarnessContext ctx)
    {
        var all = Epithets.All;
        ctx.Check(all.Count >= 20, "epithets.json loads", all.Count.ToString());
        var unchecked_ = all.Where(d => !Epithets.HasCheck(d.id)).Select(d => d.id).ToList();
        ctx.Check(unchecked_.Count == 0, "every epithet has a check in epithets.lua",
            string.Join(", ", unchecked_));
        // 25 characters is the limit held for every epithet's text, including its lead-in words.
        var long_ = all.Where(d => d.text.Length > 25).Select(d => d.text).ToList();
        ctx.Check(long_.Count == 0, "every epithet fits 25 characters", string.Join(", ", long_));
        var replaces = all.Where(d => !string.IsNullOrEmpty(d.replaces)
            && Epithets.Get(d.replaces) == null).Select(d => d.id).ToList();
        ctx.Check(replaces.Count == 0, "every upgrade names a real epithet", string.Join(", ", replaces));
    }

    /// <summary>
    /// The card's epithet has its own label under the name's: the name label keeps the
    /// name alone, and the epithet follows it a step smaller, in gold, after the name's
    /// letters, before the leader's personality and on the name's baseline.
    /// </summary>
    private static void CheckCard(HarnessContext ctx, PartyMember member, string when)
    {
        var entry = FieldMenu.Instance != null ? FieldMenu.Instance.selectedEntry : null;
        var tag = entry != null ? entry.GetComponentInChildren<EpithetTag>(true) : null;
        if (!ctx.Check(tag != null && tag.Label != null, $"{when}: the card has an epithet label")) return;
        var label = tag.Label;
        var name = tag.transform.parent.GetComponent<TMP_Text>();
        ctx.Check(name != null && name.text == member.Name, $"{when}: the name label keeps the name alone",
            name != null ? name.text : "none");
        ctx.Check(label.isActiveAndEnabled && label.text == ", " + EarnedText,
            $"{when}: the epithet follows the name", label.text);
        ctx.Check(name != null && label.fontSize < name.fontSize,
            $"{when}: a step smaller than the name", $"{label.fontSize} vs {(name != null ? name.fontSize : 0f)}");
        // Epithets.Color may be written with or without '#' and in any case; trimming and
        // upper-casing matches ToHtmlStringRGB's six upper-case hex digits.
        ctx.Check(ColorUtility.ToHtmlStringRGB(label.color) == Epithets.Color.TrimStart('#').ToUpperInvariant(),
            $"{when}: in gold", ColorUtility.ToHtmlStringRGB(label.color));
        if (name == null) return;

        // ForceMeshUpdate rebuilds the text meshes now, so textBounds and lineInfo describe this
        // frame's layout and not last frame's.
        name.ForceMeshUpdate();
        label.ForceMeshUpdate();
        // Bounds are local, so each edge is turned into world space; the labels can sit under
        // different transforms and scales.
        float nameRight = name.transform.TransformPoint(new Vector3(name.textBounds.max.x, 0f, 0f)).x;
        float labelLeft = label.transform.TransformPoint(new Vector3(label.textBounds.min.x, 0f, 0f)).x;
        float labelRight = label.transform.TransformPoint(new Vector3(label.textBounds.max.x, 0f, 0f)).x;
        // One unit of slack lets rounding at the edge pass while still catching overlap.
        ctx.Check(labelLeft >= nameRight - 1f,
            $"{when}: starts after the name's letters", $"{labelLeft} vs {nameRight}");

        // The leader's personality is to the epithet's right, once generated.
        var personality = entry.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t =>
            t.name == "Personality" && t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text));
        if (personality != null)
        {
            personality.ForceMeshUpdate();
            float personalityLeft = personality.transform.TransformPoint(
                new Vector3(personality.textBounds.min.x, 0f, 0f)).x;
            ctx.Check(labelRight <= personalityLeft,
                $"{when}: ends before the personality", $"{labelRight} vs {personalityLeft} ({personality.text})");
        }

        if (label.textInfo.lineCount > 0 && name.textInfo.lineCount > 0)
        {
            float nameBaseline = name.transform.TransformPoint(
                new Vector3(0f, name.textInfo.lineInfo[0].baseline, 0f)).y;
            float labelBaseline = label.transform.TransformPoint(
                new Vector3(0f, label.textInfo.lineInfo[0].baseline, 0f)).y;
            // Two units of slack allow for the two font sizes rounding the baseline differently.
            ctx.Check(Mathf.Abs(nameBaseline - labelBaseline) <= 2f,
                $"{when}: on the name's baseline", $"{labelBaseline} vs {nameBaseline}");
        }
    }

    // ----- Steps -----

    private static IEnumerator OpenStatus(HarnessContext ctx, PartyMember member)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return HarnessFlows.OpenMemberPage(ctx, FieldMenu.Instance, member, "Status",
            FieldMenu.FieldMenuState.Status);
        yield return ctx.Wait(0.6f);
    }

    private static IEnumerator CloseMenu(HarnessContext ctx)
    {
        // At most six Cancels, one per menu layer, so a menu that never closes ends the loop and
        // fails the check below.
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "the field menu closes");
        yield return ctx.Wait(0.5f);
    }

    private static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        // Up to 24 one-second rounds to click through the rewards; the loop ends as soon as the
        // victory flow or battle is gone.
        for (int i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled
                || !menu.IsVictoryFlowActive)
            {
                break;
            }
            if (menu.IsLevelUpPanelActive)
            {
                // Stat points are zeroed so OnAllStatsPutIn can close the level-up panel without
                // any being spent.
                var member = menu.GetSelectedEntry()?.partyMember;
                if (member != null) member.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
        }
        // The battle controller must be gone and the map unlocked before the next menu key, or the
        // press could reach the battle.
        yield return ctx.WaitUntil(
            () => BattleController.Instance == null && HarnessFlows.MapReady()
                && !Map.MapPlayerTracker.Instance.Locked,
            30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }
}
