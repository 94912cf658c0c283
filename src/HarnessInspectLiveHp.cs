using System.Collections.Generic;
using System.Linq;

// gate scenario inspect-live-hp: the inspect panel reads a unit's HP and MP from its battle unit rather than
// from the member itself, because in battle they are two different values. Going in hurt makes the gap
// visible: the battle unit is brought below half, so its figures differ from the member's own.
//
// Checked directly rather than by vision. The numbers shown are looked up, not laid out: HP might be drawn
// far too small to read and this would still pass, so a screenshot of each state goes alongside, written
// to be looked at rather than automated over.
public static class HarnessInspectLiveHp
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    /// <summary>
    /// The row's hpText and mpText fields are private, so they are read by reflection; if either is
    /// renamed, GetField returns null and every HP or MP check fails with a null-reference error
    /// rather than a clean check failure.
    /// </summary>
    private static readonly System.Reflection.FieldInfo HpTextField =
        typeof(FieldMenuBaseMemberEntry).GetField(
            "hpText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    private static readonly System.Reflection.FieldInfo MpTextField =
        typeof(FieldMenuBaseMemberEntry).GetField(
            "mpText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    public static System.Collections.IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Enemy turns resolve instantly so waiting for the player's turn does not sit through
        // goblin animations.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // A real party built through floor 4, which is what the inspect panel is opened on.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController battle = BattleController.Instance;
        // First() throws if no unit on a side is alive; the formation is entered fresh, so both
        // sides start with living units.
        BattleUnit hero = battle.playerUnits.Cast<BattleUnit>().First(u => u.IsAlive());
        BattleUnit goblin = battle.enemyUnits.Cast<BattleUnit>().First(u => u.IsAlive());
        BaseMember member = hero.member;

        // A unit at full health reads identically in every screen either way, so pull it down: the hero to
        // half minus 3 HP and half minus 2 MP, the goblin to half minus 1 HP.
        hero.CurrHP = System.Math.Max(1f, (float)System.Math.Floor(hero.MaxHP * 0.5f) - 3f);
        hero.CurrMP = System.Math.Max(0f, (float)System.Math.Floor(hero.MaxMP * 0.5f) - 2f);
        goblin.CurrHP = System.Math.Max(1f, (float)System.Math.Floor(goblin.MaxHP * 0.5f) - 1f);

        // Expected strings use the same "current / max" floored format the rows are compared
        // against, so a float like 25.0 and a displayed "25" match.
        string heroHp = Vital(hero.CurrHP, hero.MaxHP);
        string heroMp = Vital(hero.CurrMP, hero.MaxMP);
        string goblinHp = Vital(goblin.CurrHP, goblin.MaxHP);

        // Guards the premise: if the member's own figures happened to equal the battle ones, the
        // checks below would pass whichever source the panel reads.
        ctx.Check(heroHp != Vital(member.CurrHP, member.GetFinalStat("maxhp")),
            "the member's own HP differs from its battle HP (the case being tested)",
            $"member {member.CurrHP}, battle {hero.CurrHP}");

        BattleInspectMenu inspect = BattleInspectMenu.GetOrFindInstance();
        if (!ctx.Check(inspect != null, "the battle inspect panel exists")) yield break;

        inspect.ShowForUnit(hero);
        yield return ctx.Wait(0.4f);
        // Inactive children are included, so a row that exists but is hidden is still found and
        // compared.
        FieldMenuBaseMemberEntry heroRow = inspect.GetComponentsInChildren<FieldMenuBaseMemberEntry>(true)
            .FirstOrDefault(e => e.Member == member);
        // Text() returns null for a missing row, so the detail message still formats when heroRow
        // is null.
        ctx.Check(heroRow != null && Text(HpTextField, heroRow) == heroHp,
            "inspect: a hurt party member shows its battle HP",
            $"shows \"{Text(HpTextField, heroRow)}\", battle {heroHp}");
        ctx.Check(heroRow != null && Text(MpTextField, heroRow) == heroMp,
            "inspect: and its battle MP",
            $"shows \"{Text(MpTextField, heroRow)}\", battle {heroMp}");
        yield return ctx.Screenshot("inspect_party_member");

        // Switching from the hero to a monster must show the monster's own battle figure.
        inspect.ShowForUnit(goblin);
        yield return ctx.Wait(0.4f);
        FieldMenuBaseMemberEntry goblinRow = inspect.GetComponentsInChildren<FieldMenuBaseMemberEntry>(true)
            .FirstOrDefault(e => e.Member == goblin.member);
        ctx.Check(goblinRow != null && Text(HpTextField, goblinRow) == goblinHp,
            "inspect: a hurt goblin shows its battle HP",
            $"shows \"{Text(HpTextField, goblinRow)}\", battle {goblinHp}");
        yield return ctx.Screenshot("inspect_goblin");

        // Closed instantly so no closing animation overlaps the pause menu opening next.
        inspect.HideInstant();

        // The second menu that read the member directly: pause menu -> PARTY.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(
            () => { FieldMenuInspectOverlay o = FieldMenuInspectOverlay.Instance; return o != null && o.IsOpen; },
            timeoutSeconds: 5f, description: "PARTY opens the read-only field menu");
        if (!ctx.Passed) yield break;
        // Extra settle time after the overlay reports open, so the rows have been filled in before
        // their text is read.
        yield return ctx.Wait(0.6f);

        // The visible entries are the ones inside the inspect copy of the field menu, so they are picked by
        // where they live rather than by being member entries at all.
        List<FieldMenuBaseMemberEntry> partyRows = UnityEngine.Object.FindObjectsByType<FieldMenuBaseMemberEntry>(
                UnityEngine.FindObjectsInactive.Exclude, UnityEngine.FindObjectsSortMode.None)
            .Where(e => e.Member == member
                && e.GetComponentInParent<FieldMenu>()?.name == "FieldMenu (Inspect Copy)").ToList();
        ctx.Check(partyRows.Count > 0, "PARTY shows the member", $"{partyRows.Count} entries");
        // Count > 0 is repeated because All() on an empty list is true and would otherwise pass.
        ctx.Check(partyRows.Count > 0 && partyRows.All(e => Text(HpTextField, e) == heroHp),
            "PARTY: the member shows its battle HP",
            "shows " + string.Join(", ", partyRows.Select(e => $"\"{Text(HpTextField, e)}\""))
            + $", battle {heroHp}");
        ctx.Check(partyRows.Count > 0 && partyRows.All(e => Text(MpTextField, e) == heroMp),
            "PARTY: and its battle MP",
            "shows " + string.Join(", ", partyRows.Select(e => $"\"{Text(MpTextField, e)}\""))
            + $", battle {heroMp}");
        yield return ctx.Screenshot("pause_party");

        // A few frames follow the key press so the menu has handled the input before the close is
        // polled.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, followFrames: 3);
        yield return ctx.WaitUntil(
            () => { FieldMenuInspectOverlay o = FieldMenuInspectOverlay.Instance; return !(o != null && o.IsOpen); },
            timeoutSeconds: 5f, description: "Cancel closes PARTY");
    }

    /// <summary>
    /// Both values are floored, so 24.9 / 57.6 reads "24 / 57".
    /// </summary>
    private static string Vital(float current, float max)
        => $"{UnityEngine.Mathf.FloorToInt(current)} / {UnityEngine.Mathf.FloorToInt(max)}";

    private static string Text(System.Reflection.FieldInfo field, FieldMenuBaseMemberEntry entry)
        => entry == null ? null : (field.GetValue(entry) as TMPro.TextMeshProUGUI)?.text;
}
