/*
 * Runs scripted battle scenarios through a HarnessContext. Each public coroutine starts a run from
 * the same seed, turns on instant enemy turns and edits the party or enemies directly. It then
 * enters a battle, acts, and checks the results by reading the text of BattleLog entries. Helpers
 * read a unit's active, non-expiring statuses, count Action log lines, strip markup tags from log
 * text and pull damage numbers out of it. Run drives a coroutine on the BattleController and waits
 * for it to end, while DefUntil spends player turns on DEF until a condition holds. Every step
 * checks ctx.Passed and stops the scenario at the first failure.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Scenarios for the Conjurer.
/// </summary>
public static class HarnessConjurer
{
    /// <summary>
    /// Every scenario passes this seed string to StartNewRun.
    /// </summary>
    const string Seed = "harness-seed-1";
    const string LastActionPrefix = "unit_last_action_";

    /// <summary>
    /// All status id comparisons below go through the id stored in the status's JSON header.
    /// </summary>
    static string Id(StatusInstance s) => s.Header.Json.id;

    /// <summary>
    /// Expiring statuses are left out, so Find, Stacks and the bomb count treat a status that is on
    /// its way off as already gone.
    /// </summary>
    static System.Collections.Generic.List<StatusInstance> Statuses(BattleUnit unit)
        => unit.member.GetAllActiveStatuses().Where(s => !s.IsExpiring).ToList();

    static StatusInstance Find(BattleUnit unit, string id)
        => Statuses(unit).FirstOrDefault(s => Id(s) == id);
    /// <summary>
    /// Returns 0 both when the status is absent and when its RemainingTurns is null, so a
    /// battle-long status also reads as 0.
    /// </summary>
    static int Stacks(BattleUnit unit, string id) => Find(unit, id)?.RemainingTurns ?? 0;
    /// <summary>
    /// A null RemainingTurns prints as "battle", for example "imp by Name (battle)", and a missing
    /// status prints as "(none)".
    /// </summary>
    static string Describe(StatusInstance s) => s == null ? "(none)"
        : $"{Id(s)} by {s.Applier?.UnitName} ({(s.RemainingTurns?.ToString() ?? "battle")})";

    /// <summary>
    /// Scenario looks up each familiar with GetStatus and each spell with GetAction, and reports
    /// any id that returns null.
    /// </summary>
    static readonly string[] Familiars = {"golem", "imp", "wisp", "salamander", "sylph", "shade", "undine"};
    static readonly string[] ChannelSpells = {"fireball", "cure", "haste", "barrier", "sleep", "poison", "slow"};

    /// <summary>
    /// Counts every Action entry in the whole log whose raw text contains the name anywhere, so
    /// callers compare counts taken before and after an action.
    /// </summary>
    static int Uses(string actionName) => BattleLog.Entries.Count(e =>
        e.Kind == BattleLog.Kind.Action && e.Text.Contains(actionName));

    // Attack's immediate damage and Imp's, plus whether either was a Crit.
    static (int attack, int imp, bool crit) AttackThenImp(int index, BattleUnit unit)
    {
        // Takes the first "N damage" in the text, so "takes 42 damage" gives 42; text with no
        // match gives -1.
        int Amount(string text)
        {
            var m = Regex.Match(text, @"(\d+) damage");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        // Removes anything between angle brackets, matching as little as possible, so "<b>Ana</b>
        // uses" becomes "Ana uses". Names and log lines are compared only in this stripped form.
        string Plain(string text) => Regex.Replace(text, "<.*?>", string.Empty);

        string name = Plain(BattleLog.Name(unit));
        // Only entries from index onward are read, so attacks made before the marker cannot match.
        var log = BattleLog.Entries.Skip(index)
            .Select(e => (e.Kind, Text: Plain(e.Text))).ToList();

        int at = log.FindIndex(l => l.Kind == BattleLog.Kind.Action &&
                                    l.Text.StartsWith(name + " uses Attack"));
        if (at < 0) return (-1, -1, false);
        // The search starts at the attack line itself, so the first Damage entry at or after it
        // counts as the Attack's hit.
        int atHit = log.FindIndex(at, l => l.Kind == BattleLog.Kind.Damage);
        if (atHit < 0) return (-1, -1, false);

        // The Imp trigger is only looked for from the Attack's hit onward, so a trigger logged
        // before the hit is ignored.
        int proc = log.FindIndex(atHit, l => l.Kind == BattleLog.Kind.Proc &&
                                             l.Text.StartsWith(name + "'s Imp triggers"));
        int impHit = proc < 0 ? -1
            : log.FindIndex(proc, l => l.Kind == BattleLog.Kind.Damage);

        // Counts as a crit if either damage line carries "(critical)".
        bool crit = log[atHit].Text.Contains("(critical)") ||
                    (impHit >= 0 && log[impHit].Text.Contains("(critical)"));

        // Returns (-1, -1, false) when there is no attack or no hit, and imp is -1 when the Imp
        // never triggered.
        return (Amount(log[atHit].Text), impHit < 0 ? -1 : Amount(log[impHit].Text), crit);
    }

    // Did this casting Imp go off on the Spell that just resolved?
    static bool ImpSetsOff(int index, BattleUnit unit, string spell)
    {
        string Plain(string text) => Regex.Replace(text, "<.*?>", string.Empty);

        string name = Plain(BattleLog.Name(unit));
        var log = BattleLog.Entries.Skip(index)
            .Select(e => (e.Kind, Text: Plain(e.Text))).ToList();
        // Looks for the Imp's trigger, then the first damage after it. After that it needs a line
        // at or after that damage that starts with the unit's name and mentions the spell's
        // display name.
        int proc = log.FindIndex(l => l.Kind == BattleLog.Kind.Proc &&
                                      l.Text.StartsWith(name + "'s Imp triggers"));
        int hit = proc < 0 ? -1
            : log.FindIndex(proc, l => l.Kind == BattleLog.Kind.Damage);
        return hit >= 0 && log.Skip(hit).Any(l =>
            l.Text.StartsWith(name + " ") && l.Text.Contains(spell));
    }

    /// <summary>
    /// Joins every entry from index onward as stripped text, one per line. Checks use it as their
    /// failure detail.
    /// </summary>
    static string LogSince(int index)
    {
        string Plain(string text) => Regex.Replace(text, "<.*?>", string.Empty);

        return string.Join("\n",
            BattleLog.Entries.Skip(index).Select(e => Plain(e.Text)));
    }

    /// <summary>
    /// Starts the routine on the BattleController inside Wrap, which sets done only after the
    /// routine has run to its end, and fails the check if that takes more than 10 seconds.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        bc.StartCoroutine(Wrap());
        yield return ctx.WaitUntil(() => done, 10f, name, true);

        IEnumerator Wrap()
        {
            yield return routine;
            done = true;
        }
    }

    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, System.Func<bool> done,
                                float seconds, string name)
    {
        // realtimeSinceStartup is not affected by Time.timeScale, so the deadline is in wall-clock
        // seconds.
        float deadline = UnityEngine.Time.realtimeSinceStartup + seconds;
        // The loop ends when the condition holds, when the battle is over, or when the deadline
        // passes. Only the first of these passes the check below.
        while (!done() && !HarnessFlows.BattleOver() && UnityEngine.Time.realtimeSinceStartup < deadline)
        {
            // Only player turns get a DEF; during enemy turns the loop waits one frame at a time.
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // Checked again after the short wait so DEF is not spent on the very turn the
                // caller was waiting for, such as the caster's turn in Cast.
                if (done()) break;
                yield return Def(ctx, bc);
                if (!ctx.Passed) yield break;
            }
            else yield return null;
        }
        // A timeout or an early end of the battle fails here, and the detail shows whether the
        // battle ended.
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }

    static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return ctx.Wait(0.3f);
        // This snapshot of the turn, target cursor and hover is taken before the press and is
        // logged only if DEF fails.
        string before = $"{bc.currentUnit?.UnitName}'s turn, target cursor {bc.IsTargetSelecting}, hover {HarnessFlows.HoverName()}";
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (!ctx.Passed)
        {
            ctx.Log("DEF failed from: " + before);
            yield return ctx.Screenshot("def_failed");
            yield break;
        }

        // DEF either ends the player turn or opens a target cursor. When the cursor opens, Confirm
        // is pressed to finish the command.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                                   5f, "DEF takes the turn", true);
        if (bc.IsTargetSelecting)
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    // ——— 0. The Conjurer's familiars -------------------------------------------------

    /// <summary>
    /// The familiars and the spells they channel are all in the data; an Imp at the Conjurer's
    /// side follows an Attack with a hit of its own, and goes off on the spells it channels.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var db = GameDatabase.Instance;
        // Status ids and action ids are collected into a single list, so one check reports every
        // missing entry.
        var missing = Familiars.Where(id => db.GetStatus(id) == null)
            .Concat(ChannelSpells.Where(id => db.GetAction(id) == null)).ToList();
        ctx.Check(missing.Count == 0, "every familiar and every spell they channel is in the data", string.Join(", ", missing));

        var state = ExpeditionState.Instance;
        // The party is replaced before the formation is entered. Its first member, given Fireball
        // and filled to full HP and MP, is the unit tested below.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        var member = state.party.PartyMembers[0];
        member.LearnActive("fireball");
        member.CurrHP = member.GetFinalStat("maxhp");
        member.CurrMP = member.GetFinalStat("maxmp");

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // The battle unit is matched by its party member, not by its turn position.
        var conj = bc.playerUnits.Cast<BattleUnit>().First(u => u.member == member);
        var foe = bc.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);
        // Adding 50000 max HP and then healing to full keeps the foe alive through both the Attack
        // and the Fireball.
        foe.AddBattleModifier("maxhp", 50000f, StatModifierType.Flat, "harness");
        foe.CurrHP = foe.MaxHP;

        // The Conjurer applies the Imp to itself, and Run waits for the apply coroutine to finish
        // before the status is checked.
        yield return Run(ctx, bc, conj.member.BattleApplyStatus(new StatusInstance(db.GetStatus("imp")), conj, conj),
            "an Imp joins the Conjurer");
        ctx.Check(Find(conj, "imp") != null, "the Imp is at the Conjurer's side", Describe(Find(conj, "imp")));
        ctx.Log($"the Imp stays {Stacks(conj, "imp")} turn(s)");

        // Marks the log length so AttackThenImp reads only the entries this Attack produces.
        int index = BattleLog.Entries.Count;
        yield return HarnessFlows.Act(ctx, conj, "attack", foe);
        var (attack, imp, crit) = AttackThenImp(index, conj);
        ctx.Check(attack > 0 && imp > 0, "the Imp follows the Attack with a hit of its own",
            $"attack {attack}, imp {imp}{(crit ? ", a crit" : "")}\n{LogSince(index)}");

        index = BattleLog.Entries.Count;
        // MP is refilled so Fireball can be cast after the Attack.
        conj.CurrMP = conj.GetFinalStat("maxmp");
        yield return HarnessFlows.Act(ctx, conj, "fireball", foe);
        // The display name is used because ImpSetsOff matches log text, not action ids.
        string spell = db.GetAction("fireball").Json.displayName;
        ctx.Check(ImpSetsOff(index, conj, spell), $"the Imp goes off on {spell}", LogSince(index));
        yield return ctx.Screenshot("conjurer_imp");
    }

    // ——— 1. A command that isn't cast twice, and one that is -------------------------

    public static IEnumerator Doublecast(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var db = GameDatabase.Instance;
        // These data checks set up the three cases: Enfeeble has a cooldown, Gravity is once per
        // battle, and Chaos Bolt has neither.
        ctx.Check(db.GetAction("enfeeble").Json.cooldown > 0,
            "Enfeeble has a cooldown");
        ctx.Check(db.GetAction("gravity").Json.oncePerBattle,
            "Gravity is once per battle");
        ctx.Check(db.GetAction("chaos_bolt").Json.cooldown == 0 &&
                  !db.GetAction("chaos_bolt").Json.oncePerBattle,
            "Chaos Bolt has neither");

        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (var m in state.party.PartyMembers)
        {
            // Every member gets the same three spells and the doublecast passive, and harmony is
            // removed from its known passives, whichever unit takes the first turn.
            m.SetBaseStat("heart", 20);
            m.CurrHP = m.GetFinalStat("maxhp");
            m.LearnActive("enfeeble");
            m.LearnActive("gravity");
            m.LearnActive("chaos_bolt");
            m.LearnPassive("doublecast");
            m.AllKnownPassives.Remove("harmony");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;

        // Each living enemy gets 100000 extra max HP, is healed to full and receives a 99-turn
        // stun_nondiminishing, so the battle keeps going over many turns.
        foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing"))
            { RemainingTurns = 99 };
            yield return Run(ctx, bc,
                e.member.BattleApplyStatus(stun, e, bc.currentUnit, true),
                e.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }

        // The caster is whichever unit has the turn once the battle starts.
        var caster = bc.currentUnit;
        ctx.Check(Find(caster, "doublecast") != null, "battle start puts the Doublecast buff on");
        caster.AddBattleModifier("maxmp", 100f, StatModifierType.Flat, "harness");
        caster.CurrMP = caster.GetFinalStat("maxmp");
        // Cast writes this count and the checks after each Cast read it.
        int casts = 0;

        // ——— a cooldown Spell isn't ——————————————————————————————————————————————

        yield return Cast("enfeeble", "Enfeeble");
        if (!ctx.Passed) yield break;
        ctx.Check(casts == 1, "a cooldown Spell isn't doubled",
                  $"Enfeeble went off {casts} times");

        // ——— a once per battle Spell isn't ———————————————————————————————————————

        yield return Cast("gravity", "Gravity");
        if (!ctx.Passed) yield break;
        ctx.Check(casts == 1, "a once-per-battle Spell isn't doubled",
                  $"Gravity went off {casts} times");
        ctx.Check(Find(caster, "doublecast") != null,
                  "the Doublecast buff is still up after both");

        // ——— a Spell with neither is ——————————————————————————————————————————————

        yield return Cast("chaos_bolt", "Chaos Bolt");
        if (!ctx.Passed) yield break;
        // Chaos Bolt is expected twice because neither earlier Spell is supposed to have used up
        // Doublecast.
        ctx.Check(casts == 2, "neither used Doublecast up: the next Spell is cast twice",
                  $"Chaos Bolt went off {casts} times");
        ctx.Check(Find(caster, "doublecast") == null,
                  "the echo takes the Doublecast buff off");

        // Each line shows the entry's time in a six-wide column and its kind left-aligned in nine,
        // then indents the text two spaces per Depth.
        ctx.Log("combat log:\n" + string.Join("\n",
            BattleLog.Entries.Select(e =>
                $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}" +
                Plain(e.Text))));
        yield return ctx.Screenshot("after_chaos_bolt");
        // The local functions declared below this point can still be called from above it.
        yield break;

        string Plain(string text) => Regex.Replace(text, "<.*?>", string.Empty);

        // Waits for the caster's turn, chooses the action and confirms the target, then counts how
        // many times it went off.
        IEnumerator Cast(string id, string name)
        {
            yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == caster, 90f,
                                  caster.UnitName + "'s turn for " + name);
            if (!ctx.Passed) yield break;

            yield return ctx.Wait(0.5f);

            // The count is taken before the action is chosen so that only this cast's Action lines
            // are counted.
            int before = Uses(name);
            bc.BeginActionSelection(id);
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                       name + " asks for a target", true);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            // First waits for one use. The next wait gives a second use up to 20 seconds to show
            // up, or stops early once it is the player's turn again or the battle ends.
            yield return DefUntil(ctx, bc, () => Uses(name) > before, 90f, name + " goes off");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(
                () => Uses(name) >= before + 2 || HarnessFlows.IsPlayerTurn() || HarnessFlows.BattleOver(),
                20f, name + " resolves", false);
            yield return ctx.Wait(0.5f);
            // For example, 0 uses before and 2 after gives casts = 2.
            casts = Uses(name) - before;
        }
    }

    public static IEnumerator TimeBombStack(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var db = GameDatabase.Instance;
        var caster = bc.currentUnit;
        var foe = bc.enemyUnits.First(u => u.IsAlive());
        // Counts time_bomb instances on the foe rather than looking up one status, so two separate
        // bombs count as 2.
        int Bombs() => Statuses(foe).Count(s => Id(s) == "time_bomb");

        // Every living enemy is made near unkillable and stunned for 99 turns, with the caster as
        // the applier.
        foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing"))
            { RemainingTurns = 99 };
            yield return Run(ctx, bc,
                e.member.BattleApplyStatus(stun, e, caster, true),
                e.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }

        // ——— Two bombs from the same caster are two bombs ——————————————————————————

        var firstBomb = new StatusInstance(db.GetStatus("time_bomb"))
        { RemainingTurns = 1 };
        // The first bomb has 1 turn left and the second has 3, so the first should go off first.
        yield return Run(ctx, bc,
            foe.member.BattleApplyStatus(firstBomb, foe, caster, true),
            "first bomb");

        var secondBomb = new StatusInstance(db.GetStatus("time_bomb"))
        { RemainingTurns = 3 };
        yield return Run(ctx, bc,
            foe.member.BattleApplyStatus(secondBomb, foe, caster, true),
            "second bomb");
        if (!ctx.Passed) yield break;
        ctx.Check(Bombs() == 2, "two bombs from one caster both stay on the target",
                  $"{Bombs()} bombs");

        // ——— What's on each bomb is on it alone ——————————————————————————————————————

        float hpBefore = foe.CurrHP;
        // Passes turns with DEF until the bomb count drops below two.
        yield return DefUntil(ctx, bc, () => Bombs() < 2, 90f, "the first bomb goes off");
        if (!ctx.Passed) yield break;

        // If no bomb is left, the null comparison is false and the wait keeps going until it times
        // out.
        yield return ctx.WaitUntil(() => Find(foe, "time_bomb")?.RemainingTurns <= 2, 10f,
                                   "the second bomb ticks", false);
        ctx.Check(Bombs() == 1, "the first going off leaves the second", $"{Bombs()} bombs");
        ctx.Check(foe.CurrHP < hpBefore, "the first bomb detonated",
                  $"{hpBefore} -> {foe.CurrHP}");
        // The second bomb starts at 3 and should read 2 after ticking once, apart from the first
        // bomb.
        ctx.Check(Find(foe, "time_bomb")?.RemainingTurns == 2,
                  "the second ticked on its own", Describe(Find(foe, "time_bomb")));
        yield return ctx.Screenshot("one_bomb_left");
    }
}
