/*
 * Plays a scripted battle by injecting key presses, then checks Charge and Self Destruct against
 * unit state and the battle log. Scenario starts a seeded run, readies the party and the enemies,
 * runs CastCharge three times with a different Kill mode each time, and then runs
 * CastSelfDestruct. Only the end of the battle stops that chain; a failed check inside one cast
 * ends only that cast. Both casts share helpers: PickAbility walks the ability list, Defend passes
 * turns, and FindLine and AttackLine scan BattleLog.Entries from a mark taken just before the cast
 * is confirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Charge makes every living party member attack the enemy the caster picks. Self Destruct charges on its caster.
///
/// Charge is cast three times, each time on a different enemy:
///   1. with nothing killed, every attack is aimed at and lands on the enemy picked;
///   2. with the enemy picked killed while Charge winds up, every attack goes to one other living enemy;
///   3. with the enemy picked killed once every attack is charging or has landed, the attacks still charging land on
///      another living enemy.
///
/// Self Destruct: cast on the caster, it knocks the caster out and the blast reaches every living enemy.
/// </summary>
public static class HarnessChargeSelfDestruct
{
    /// <summary>
    /// The same seed string is handed to StartNewRun on every run of this scenario.
    /// </summary>
    const string Seed = "harness-seed-1";

    // A plain enemy formation.
    const string Formation = "four_soldiers_two_bulldogs";

    /// <summary>
    /// Display name that AttackLine formats with BattleLog.Action to match log lines; instances are
    /// matched elsewhere by the lowercase id "attack".
    /// </summary>
    const string AttackName = "Attack";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Set once the run exists; the waits below have real-time limits, and the enemy turns
        // between casts pass inside them.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var expedition = ExpeditionState.Instance;
        // The party is replaced before the loop, so the abilities and stats go to the members this
        // battle will use.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var member in expedition.party.PartyMembers)
        {
            member.LearnActive("charge");
            member.LearnActive("self_destruct");

            // Enough health to survive the enemy turns that separate the casts.
            member.SetBaseStat("heart", 20);
            member.SetBaseStat("lungs", 20);
            // HP and MP are filled from the final stats after the base stats change, so the raised
            // values count.
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;

        // Nothing is cut short by one of them dying mid-way.
        foreach (var enemy in bc.enemyUnits)
        {
            enemy.AddBattleModifier("maxhp", 100000, StatModifierType.Flat, "harness");
            // HP is set to the new MaxHP so the 100000 raise counts as health and not just as a
            // cap.
            enemy.CurrHP = enemy.MaxHP;
        }

        // Built once with every player unit; each cast filters it down to the members alive at
        // that moment.
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();

        // The cast number is also the number of NavigateDown presses in CastCharge, and Kill picks
        // when the chosen enemy dies. Only BattleOver is checked between casts, so a failed cast
        // does not stop the next one.
        yield return CastCharge(ctx, bc, party, 1, Kill.None);
        if (HarnessFlows.BattleOver()) yield break;

        yield return CastCharge(ctx, bc, party, 2, Kill.DuringWindUp);
        if (HarnessFlows.BattleOver()) yield break;

        yield return CastCharge(ctx, bc, party, 3, Kill.InFlight);
        if (HarnessFlows.BattleOver()) yield break;

        yield return CastSelfDestruct(ctx, bc);
    }

    /// <summary>
    /// Waits for a player turn, refills the living members, picks Charge, moves the cursor down
    /// cast times and confirms. It then polls every frame: it records each member's new attack
    /// instance with its first-seen targets, finds the cast line, and finds each member's landing
    /// line after it. It kills the chosen enemy at the moment the Kill mode names and defends on
    /// player turns. Once every attack has landed, it checks aim and landing for that mode.
    /// </summary>
    static IEnumerator CastCharge(HarnessContext ctx, BattleController bc, List<BattleUnit> party, int cast,
        Kill kill)
    {
        string label = $"Charge {cast}";
        // Each later step compares against this count, so only failures added during this cast
        // abort it.
        int failsBefore = Failures(ctx);

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (Failures(ctx) > failsBefore) yield break;

        var caster = bc.currentUnit;
        // Fixed at cast time: the loop below waits for exactly this many landing lines.
        var attackers = party.Where(u => u.IsAlive()).ToList();
        foreach (var unit in attackers) unit.CurrHP = unit.MaxHP;
        caster.CurrMP = caster.MaxMP;

        // Charge is ready again, and any charge left over from the last cast is ignored.
        caster.GetOrCreateActionInstance("charge").currentCooldown = 0;
        // Attacks still pending from an earlier cast, such as a charge left running by cast 2, are
        // collected here so Seen never takes them for this cast's attacks.
        var older = new HashSet<ActionInstance>(attackers.Select(u => u.PendingCharge).Where(a => a != null));

        yield return PickAbility(ctx, "charge", label);
        if (Failures(ctx) > failsBefore) yield break;

        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
            label + ": Charge asks for a target", passIf: true);
        if (Failures(ctx) > failsBefore) yield break;

        // The cursor moves down once more on each cast, so each cast picks another enemy.
        yield return ctx.Wait(0.2f);
        var action = bc.currentAction;
        ctx.Check(action?.Id == "charge" && action.Targeting == TargetingRule.Enemy,
            label + ": Charge targets one enemy", $"{action?.Id} {action?.Targeting}");
        var from = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(from != null && from.IsEnemy, label + ": the cursor starts on an enemy", Name(from));

        for (int i = 0; i < cast; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        }
        var chosen = bc.targetSelectorUI.CurrentHoveredUnit;
        if (!ctx.Check(chosen != null && chosen.IsEnemy, label + ": the cursor is on an enemy", Name(chosen)))
            yield break;

        if (cast == 1) yield return ctx.Screenshot("charge_targeting");

        // FindLine looks for this text at depth 0. The mark is the last entry already present, or
        // 0 on an empty log; with 12 entries the mark is 11.
        string castLine = BattleLog.Name(caster) + " uses " + BattleLog.Action(action.GetDisplayName());
        int mark = Math.Max(0, BattleLog.Entries.Count - 1);
        // Injected without a wait, so polling below begins in the same coroutine step as the
        // Confirm.
        KeyBindingManager.Instance?.InjectPress(KeyBindingManager.GameAction.Confirm);
        ctx.Log(label + ": " + caster.UnitName + " aims Charge at " + chosen.UnitName + $" (the cursor started on " +
            Name(from) + ")");

        // All three are keyed by member: the attack instance first seen, its targets as first
        // seen, and the log text it landed as.
        var attack = new Dictionary<BattleUnit, ActionInstance>();
        var aimAtStart = new Dictionary<BattleUnit, List<BattleUnit>>();
        var landed = new Dictionary<BattleUnit, string>();
        // Keeps only the first new "attack" instance per attacker. Nulls, other ids, instances
        // from older casts and casters outside attackers are skipped.
        void Seen(ActionInstance a)
        {
            if (a == null || a.Id != "attack" || older.Contains(a) || a.caster == null || !attackers.Contains(a.caster)
                || attack.ContainsKey(a.caster)) return;
            attack[a.caster] = a;
            // ToList copies the list, so aimAtStart keeps the aim as first seen even if
            // attack[u].targets changes later; Summary shows both.
            aimAtStart[a.caster] = a.targets?.ToList() ?? new List<BattleUnit>();
        }

        int castAt0 = -1;
        bool killed = false;
        List<BattleUnit> plainChased = null;
        float started = Time.realtimeSinceStartup;

        // Runs until every member's attack has landed, with one timeout for the whole chain.
        float until = started + 90f;
        // Exits when every attacker has landed, when the battle ends, after 90 s, or through the
        // break below.
        while (landed.Count < attackers.Count && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < until)
        {
            foreach (var unit in attackers)
            {
                Seen(unit.PendingCharge);
                Seen(unit.QueuedAction);
            }
            // The charge queue is scanned too, since an attack may show up there rather than on
            // the unit.
            foreach (var action2 in bc.chargeQueue) Seen(action2);

            // Found once and then kept, so landing lines are only looked for after the cast line.
            if (castAt0 < 0) castAt0 = FindLine(mark, castLine);
            if (castAt0 >= 0)
            {
                foreach (var unit in attackers)
                {
                    if (landed.ContainsKey(unit)) continue;
                    // Searching from castAt0 + 1 keeps attack lines logged before this cast from
                    // counting as landings.
                    var line = AttackLine(unit, castAt0 + 1);
                    if (line != null) landed[unit] = line;
                }
            }
            // Charge never went off: stop, and the check below reports it.
            else if (Time.realtimeSinceStartup - started > 10f) break;

            // Fires on the first frame the cast line appears, and logs which attacks already
            // existed at that moment.
            if (!killed && castAt0 >= 0 && kill == Kill.DuringWindUp)
            {
                killed = true;
                ctx.Log(label + ": " + chosen.UnitName + " is killed while Charge winds up (attacks already started: " +
                    (attack.Count == 0 ? "none" : string.Join(", ", attack.Keys.Select(Name))) + ")");
                bc.KillUnit(chosen);
            }
            // Waits until every attacker has an attack seen or landed. The members whose
            // PendingCharge is still that same instance are the ones still charging when the enemy
            // dies.
            if (!killed && castAt0 >= 0 && kill == Kill.InFlight
                && attackers.All(u => attack.ContainsKey(u) || landed.ContainsKey(u)))
            {
                killed = true;
                plainChased = attackers.Where(u => attack.TryGetValue(u, out var a) && u.PendingCharge == a).ToList();
                ctx.Log(label + ": " + chosen.UnitName + " is killed with " +
                    (plainChased.Count == 0 ? "no attack" : string.Join(", ", plainChased.Select(Name))) +
                    " still charging");
                bc.KillUnit(chosen);
            }

            // Whenever a member's turn comes up, it defends, so turns pass while the attacks charge.
            if (castAt0 >= 0 && !bc.isActionInProgress && HarnessFlows.IsPlayerTurn())
            {
                yield return Defend(ctx, bc);
                if (Failures(ctx) > failsBefore) yield break;
                continue;
            }
            yield return null;
        }

        // Without the cast line nothing else can be judged, so no other check runs.
        if (!ctx.Check(castAt0 >= 0, label + ": Charge goes off", castLine)) yield break;
        ctx.Log(label + ": " + Summary());
        ctx.Check(landed.Count == attackers.Count,
            label + ": every member attacks, " + caster.UnitName + " (the caster) included", Summary());

        switch (kill)
        {
            case Kill.None:
                // A member whose attack was never seen passes the aim part, but at least one aim
                // must have been seen. Landing compares the text after " on " in the member's
                // line.
                ctx.Check(attackers.All(u => !aimAtStart.ContainsKey(u) || (aimAtStart[u].Count == 1
                        && aimAtStart[u][0] == chosen)) && aimAtStart.Count > 0,
                    label + ": every attack is aimed at " + chosen.UnitName + ", the enemy picked", Summary());
                ctx.Check(attackers.All(u => landed.ContainsKey(u)
                        && TargetsOf(landed[u]).Contains(BattleLog.Name(chosen))),
                    label + ": every attack lands on " + chosen.UnitName, Summary());
                break;
            case Kill.DuringWindUp:
            {
                // Every attack is expected to be aimed at the one same other living enemy.
                var readEarly = aimAtStart.Values.Where(t => t.Count == 1).Select(t => t[0]).Distinct().ToList();
                var instead = readEarly.Count == 1 ? readEarly[0] : null;
                ctx.Check(instead != null && instead != chosen && instead.IsEnemy && instead.IsAlive()
                        && aimAtStart.Values.All(t => t.Count == 1),
                    label + ": with " + chosen.UnitName + " dead before Charge fires, every attack is aimed at one " +
                    "other living enemy", Summary());
                if (instead != null)
                    ctx.Check(attackers.All(u => landed.ContainsKey(u) && TargetsOf(landed[u]).Contains(BattleLog.Name(instead))),
                        label + ": every attack lands on " + instead.UnitName + " instead", Summary());
                break;
            }
            case Kill.InFlight:
                // Here the kill comes only after every attack was seen, so the first-seen aims
                // should still name the chosen enemy.
                ctx.Check(attackers.All(u => !aimAtStart.ContainsKey(u) || (aimAtStart[u].Count == 1
                        && aimAtStart[u][0] == chosen)) && aimAtStart.Count > 0,
                    label + ": every attack is aimed at " + chosen.UnitName + ", the enemy picked", Summary());
                if (plainChased == null || plainChased.Count == 0)
                    ctx.Log(label + ": no attack was still charging when " + chosen.UnitName + " died, so the in-flight " +
                        "fallback wasn't exercised");
                else
                    ctx.Check(plainChased.All(u => attack.ContainsKey(u)
                            && attack[u].targets != null && attack[u].targets.Count > 0
                            && attack[u].targets.All(t => t != chosen && t.IsEnemy && t.IsAlive())
                            && landed.ContainsKey(u) && TargetsOf(landed[u]).Contains(BattleLog.Name(chosen)) == false),
                        label + ": with " + chosen.UnitName + " dead mid-charge, every attack still charging lands on " +
                        "another living enemy", Summary());
                break;
        }

        // One clause per attacker: first-seen aim, landing text or "never", and the instance's
        // targets as they are when Summary runs.
        string Summary()
        {
            return string.Join("; ", attackers.Select(u =>
            {
                bool isCaster = u == caster;
                string end = attack.TryGetValue(u, out var a)
                    ? ", ends on " + string.Join(" + ", a.targets.Select(Name))
                    : "";
                return u.UnitName + (isCaster ? " (caster)" : "") + ": aimed at " +
                    (aimAtStart.TryGetValue(u, out var s) ? string.Join(" + ", s.Select(Name)) : "(not seen)") +
                    ", landed " + (landed.TryGetValue(u, out var l) ? "'" + l + "'" : "never") + end;
            }));
        }
    }

    /// <summary>Self Destruct is cast on its caster without a target cursor, knocks the caster out and the blast
    /// reaches every living enemy.</summary>
    static IEnumerator CastSelfDestruct(HarnessContext ctx, BattleController bc)
    {
        int failsBefore = Failures(ctx);

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (Failures(ctx) > failsBefore) yield break;

        var bomber = bc.currentUnit;
        // With 5000 more HP the caster outlasts the enemy turns it charges through, so being
        // knocked out at the end follows from Self Destruct.
        bomber.AddBattleModifier("maxhp", 5000, StatModifierType.Flat, "harness");
        bomber.CurrHP = bomber.MaxHP;
        // Taken before the ability is picked, so the unleash line is searched only among entries
        // logged afterwards.
        int mark = Math.Max(0, BattleLog.Entries.Count - 1);

        yield return PickAbility(ctx, "self_destruct", "Self Destruct");
        if (Failures(ctx) > failsBefore) yield break;

        // Cast on the caster: no target to pick. So no target cursor ever appears, and the charge starts on the spot.
        bool targetCursorOpened = false;
        // The flag is ORed every frame for up to 5 s, so a cursor that opens even briefly before
        // the charge appears is still caught.
        float opened = Time.realtimeSinceStartup + 5f;
        while (bomber.PendingCharge?.Id != "self_destruct" && Time.realtimeSinceStartup < opened)
        {
            targetCursorOpened |= bc.targetSelectorUI.IsSelecting;
            yield return null;
        }
        // One last read after the loop covers a cursor that opened in the frame the loop ended.
        targetCursorOpened |= bc.targetSelectorUI.IsSelecting;
        ActionInstance charge = bomber.PendingCharge;
        ctx.Check(!targetCursorOpened, "pressing Self Destruct opens no target cursor");
        if (!ctx.Check(charge?.Id == "self_destruct", "Self Destruct starts charging as soon as it's pressed",
            $"{bomber.UnitName} charging {charge?.Id ?? "nothing"}")) yield break;
        ctx.Check(charge.Targeting == TargetingRule.Self && charge.targets.Count == 1 && charge.targets[0] == bomber,
            "it's aimed at the caster, as Martyr is", $"{charge.Targeting}: {string.Join(", ", charge.targets.Select(Name))}");

        // Wait for the caster's turn to end.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != bomber,
            5f, bomber.UnitName + "'s turn ends", passIf: true);
        if (Failures(ctx) > failsBefore) yield break;

        yield return ctx.Screenshot("self_destruct_charging");

        // Stops when the bomber dies, its charge changes, the battle ends or 120 s pass; player
        // turns meanwhile are spent defending.
        float waitUntil = Time.realtimeSinceStartup + 120f;
        while (bomber.IsAlive() && bomber.PendingCharge == charge
            && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < waitUntil)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return Defend(ctx, bc);
                if (Failures(ctx) > failsBefore) yield break;
                continue;
            }
            yield return null;
        }
        // Records the outcome as a step, with its own 30 s limit on top of the loop above.
        yield return ctx.WaitUntil(() => !bomber.IsAlive() || bomber.PendingCharge != charge,
            30f, "Self Destruct goes off", passIf: true);
        if (Failures(ctx) > failsBefore) yield break;

        // A short pause before the bomber's state and the log are read.
        yield return ctx.Wait(0.5f);
        ctx.Check(!bomber.IsAlive(), "Self Destruct knocks out " + bomber.UnitName + ", its caster",
            $"HP {bomber.CurrHP:0.##}, charging {bomber.PendingCharge?.Id ?? "nothing"}");

        // Its own unleash line, then every line nested under it: that's the blast.
        var entries = BattleLog.Entries;
        string me = BattleLog.Name(bomber);
        int fire = FindLine(mark, me + " unleashes " + BattleLog.Action(charge.GetDisplayName()));
        var blast = new List<string>();
        if (fire >= 0)
        {
            // The blast is the run of entries deeper than the unleash line. With that line at
            // depth 0 and following depths 1, 1, 0, two lines are taken.
            for (int i = fire + 1; i < entries.Count && entries[i].Depth > entries[fire].Depth; i++)
                blast.Add(entries[i].Text);
        }
        ctx.Log("blast: " + (fire >= 0 ? entries[fire].Text + " | " + string.Join(" | ", blast) : "no unleash line"));
        // Living enemies still in the battle and selectable; each must show a hit or a miss by the
        // bomber inside the blast.
        var living = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle
            && BattleTargeting.IsSelectable(e)).Cast<BattleUnit>().ToList();
        // Passes only with an unleash line and at least one living enemy, so an empty field does
        // not pass.
        ctx.Check(fire >= 0 && living.Count > 0 && living.All(e => blast.Any(t =>
                t.StartsWith(me + " hits " + BattleLog.Name(e) + " for") || t.StartsWith(me + " misses " + BattleLog.Name(e)))),
            "the blast reaches every living enemy",
            string.Join(", ", living.Select(e => e.UnitName + " " + (blast.Any(t =>
                t.StartsWith(me + " hits " + BattleLog.Name(e) + " for") || t.StartsWith(me + " misses " + BattleLog.Name(e)))
                    ? "caught" : "untouched"))));

        yield return ctx.Screenshot("after_self_destruct");
    }

    /// <summary>
    /// Opens the ability list from the command menu, walks its cursor to actionId and confirms it.
    /// </summary>
    static IEnumerator PickAbility(HarnessContext ctx, string actionId, string label)
    {
        int failsBefore = Failures(ctx);
        // The ability button is focused first, so the Confirm below opens the ability list rather
        // than another command.
        var ability = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        ability.FocusCommandButton("ability");
        yield return ctx.Wait(0.15f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing,
            5f, label + ": the ability list opens", passIf: true);
        if (Failures(ctx) > failsBefore) yield break;
        // Walk the list down, then up, until the hover lands on this one.
        yield return ctx.Wait(0.5f);
        // Up to 20 presses down, then up to 20 up; each loop stops as soon as the hover matches,
        // so an entry above the start is found on the way back.
        for (int i = 0; i < 20 && HoveredAbility() != actionId; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        }
        for (int i = 0; i < 20 && HoveredAbility() != actionId; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        }
        if (!ctx.Check(HoveredAbility() == actionId,
            label + ": the ability list's cursor reaches " + actionId,
            "on " + (HoveredAbility() ?? "nothing"))) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    static string HoveredAbility()
    {
        // A hover that is not a Component gives null, and so does a missing navigator.
        var hover = BattleCursorNavigator.Instance != null
            ? BattleCursorNavigator.Instance.CurrentHover as Component : null;
        if (hover == null) return null;
        // Searching parents lets a hover on a child of the entry still resolve to that entry.
        var entry = hover.GetComponentInParent<BattleAbilityListMenuEntry>();
        return entry != null ? entry.actionInstance?.Id : null;
    }

    /// <summary>
    /// Ends the current member's turn with DEF, confirming its target if it asks for one.
    /// </summary>
    static IEnumerator Defend(HarnessContext ctx, BattleController bc)
    {
        int failsBefore = Failures(ctx);
        yield return ctx.Wait(0.3f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (Failures(ctx) > failsBefore) yield break;
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f,
            "DEF takes the turn", passIf: true);
        // If DEF asks for a target, the one under the cursor is confirmed.
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    /// <summary>First depth-0 line whose text starts with prefix, from index from.</summary>
    static int FindLine(int from, string prefix)
    {
        var entries = BattleLog.Entries;
        // A negative start is clamped to 0, and -1 is returned when nothing matches.
        for (int i = Math.Max(0, from); i < entries.Count; i++)
        {
            if (entries[i].Depth == 0 && entries[i].Text.StartsWith(prefix)) return i;
        }
        return -1;
    }

    /// <summary>The depth-0 Attack line a unit's attack landed as.</summary>
    static string AttackLine(BattleUnit unit, int from)
    {
        string me = BattleLog.Name(unit), attack = BattleLog.Action(AttackName);
        var entries = BattleLog.Entries;
        for (int i = Math.Max(0, from); i < entries.Count; i++)
        {
            var e = entries[i];
            // Only depth-0 action lines count, and lines ending in " (proc)" are skipped. "uses"
            // and "unleashes" are both accepted, for an attack that lands at once or after
            // charging.
            if (e.Kind != BattleLog.Kind.Action || e.Depth != 0 || e.Text.EndsWith(" (proc)")) continue;
            if (e.Text.StartsWith(me + " uses " + attack) || e.Text.StartsWith(me + " unleashes " + attack)) return e.Text;
        }
        return null;
    }

    static string TargetsOf(string line)
    {
        // Text after the first " on ", e.g. "A uses B on C" gives "C"; a null line or one without
        // " on " gives an empty string.
        int at = line?.IndexOf(" on ", StringComparison.Ordinal) ?? -1;
        return at < 0 ? string.Empty : line.Substring(at + 4);
    }

    /// <summary>
    /// Counts every failed step so far; callers compare the result with their own earlier count.
    /// </summary>
    static int Failures(HarnessContext ctx) => ctx.Steps.Count(s => !s.passed);
    static string Name(BattleUnit unit) => unit == null ? "nothing" : unit.UnitName;

    /// <summary>
    /// When CastCharge kills the chosen enemy: never, as soon as the cast line appears, or once
    /// every attack has been seen or has landed.
    /// </summary>
    enum Kill { None, DuringWindUp, InFlight }
}
