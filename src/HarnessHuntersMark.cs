using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Hunter's Mark: cast once per battle on an enemy, and left running.
///
/// <para>What it proves, under a live battle:</para>
/// <list type="bullet">
/// <item><description><b>the type.</b> A yellow effect, not a debuff, so a debuff stripper
/// cannot see it. It never runs out, and the cast is used up for the battle.</description></item>
/// <item><description><b>the reward.</b> A hit on the marked enemy grows the readiness of each
/// caster marking it by 10.</description></item>
/// <item><description><b>its lifetime.</b> When a second caster marks an enemy that is already
/// marked, a second mark is added. When a caster marks the same enemy again, its own mark is
/// refreshed rather than stacked. When a caster dies, its mark comes off with it.</description></item>
/// </list>
/// </summary>
public static class HarnessHuntersMark
{
    private const string Seed = "harness-seed-1";
    private const string StatusId = "hunters_mark";
    private const string LastActionPrefix = "unit_last_action_";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Instant enemy turns keep the wait for the player's turn short, with the harness
        // fast forwarding on top.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // No unit has the status in its pool, so the party is taught it by hand.
        ExpeditionState party = ExpeditionState.Instance;
        party.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (PartyMember member in party.party.PartyMembers)
        {
            member.LearnActive(StatusId);
            // Heart and HP are set by hand so the party's starting state does not depend on the
            // generated progression.
            member.SetBaseStat("heart", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        // The battle holds for the first turn before it asks for anything.
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleController bc = BattleController.Instance;

        // The enemies are held still and made hard to kill. Otherwise a hit on one of them
        // could decide the battle before a mark on it can be looked at.
        foreach (BattleEnemy first in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // The flat 100000 max HP, with the HP refill on the next line, keeps the 50-damage hit
            // and the rounds below from killing the target.
            first.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            first.CurrHP = first.MaxHP;
            // A 99-turn non-diminishing stun keeps the enemies from acting during the four rounds
            // waited below.
            StatusInstance stunned = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            yield return Run(ctx, bc, first.member.BattleApplyStatus(stunned, first, bc.currentUnit, true), first.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }

        // The skill asks for a target, so the press confirms the cast through the skill's
        // own picker.
        BattleUnit caster = bc.currentUnit;
        bc.BeginActionSelection(StatusId);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Hunter's Mark asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The battle var under this key holds the caster's last action. HasCast compares it with
        // the status id.
        string key = LastActionPrefix + caster.UnitID;
        float timeout = UnityEngine.Time.realtimeSinceStartup + 90f;
        // The mark goes off only when the caster's turn resolves. Other player turns are spent on
        // DEF until then, with a 90-second real-time limit.
        while (!HasCast() && !HarnessFlows.BattleOver() && UnityEngine.Time.realtimeSinceStartup < timeout)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return Def(ctx, bc);
                if (!ctx.Passed) yield break;
            }
            else
            {
                yield return null;
            }
        }
        if (!ctx.Check(HasCast(), "Hunter's Mark goes off", $"battle over {HarnessFlows.BattleOver()}")) yield break;

        BattleEnemy target = bc.enemyUnits.FirstOrDefault(e => Marks(e).Any());
        if (!ctx.Check(target != null, "the cast marks an enemy")) yield break;
        // Single throws if the first cast left more than one mark.
        StatusInstance mark = Marks(target).Single();
        ctx.Check(mark.Applier == caster, "the mark belongs to its caster", mark.Applier?.UnitName);
        ctx.Check(!mark.RemainingTurns.HasValue, "the mark lasts the whole battle", $"{mark.RemainingTurns}");
        ctx.Check(mark.Header.Json.category != "debuff" && mark.Header.Json.category != "buff",
            "the mark is a yellow effect, not a debuff", mark.Header.Json.category ?? "(none)");
        // Queried through the Lua-facing unit view, since that is the view a stripper would use.
        ctx.Check(!new BattleUnitLua(target).getDebuffs().Any(s => s.getId() == StatusId),
            "debuff strippers can't see the mark");
        ctx.Check(!LuaCombatRules.EvaluateCanCast(caster, caster.GetOrCreateActionInstance(StatusId)),
            "Hunter's Mark is used up for the battle");
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // A second caster marks the enemy the first one marked.
        BattlePlayer second = bc.playerUnits.First(p => p.IsAlive() && p != caster);
        // Applied directly rather than cast, since the skill is already used up for the battle.
        yield return Run(ctx, bc, target.member.BattleApplyStatus(Template(), target, second, true), "the second caster marks the same enemy");
        if (!ctx.Passed) yield break;
        ctx.Check(Marks(target).Count() == 2, "two casters keep two marks on one target", Describe(target));

        // A second cast by the first one refreshes its own mark rather than adding a second
        // one.
        yield return Run(ctx, bc, target.member.BattleApplyStatus(Template(), target, caster, true), "the first caster marks it again");
        if (!ctx.Passed) yield break;
        ctx.Check(Marks(target).Count() == 2 && Marks(target).Count(s => s.Applier == caster) == 1,
            "a caster keeps one mark per target", Describe(target));

        // Falls back to the second caster when only two party members are alive. The hitter's
        // identity does not change the reward.
        BattlePlayer other = bc.playerUnits.FirstOrDefault(p => p.IsAlive() && p != caster && p != second) ?? second;
        float mcaster = caster.Rp, msecond = second.Rp;
        // The onHitTaken hook is fired directly with 50 physical damage, so only the readiness
        // hooks run, with no attack animation.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onHitTaken", new object[] { other, target, 50, false, null, "physical" }),
            "a hit on the marked enemy resolves");
        if (!ctx.Passed) yield break;
        // Approximately allows for float error: 10 readiness per marking caster, measured against
        // the values taken just before the hit.
        ctx.Check(UnityEngine.Mathf.Approximately(caster.Rp - mcaster, 10f), "the first caster gains 10 readiness", $"{mcaster} -> {caster.Rp}");
        ctx.Check(UnityEngine.Mathf.Approximately(second.Rp - msecond, 10f), "the second caster gains 10 readiness", $"{msecond} -> {second.Rp}");

        // A mark lasts the battle, so rounds passing never withdraw it.
        for (int round = 0; round < 4 && !HarnessFlows.BattleOver(); round++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return Def(ctx, bc);
            if (!ctx.Passed) yield break;
        }
        // Rounds can end early if the battle is over, so this check also covers a shorter run.
        ctx.Check(Marks(target).Count() == 2 && Marks(target).All(s => !s.RemainingTurns.HasValue),
            "both marks outlast several turns", Describe(target));
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // The second caster falls, and its mark comes off with it rather than being left
        // crediting a unit that is no longer fighting.
        bc.KillUnit(second);
        // A wait rather than an immediate read, because mark removal on death may happen over
        // later frames.
        yield return ctx.WaitUntil(() => MarkCount() == 1, 5f, "the fallen caster's mark comes off");
        // MarkCount counts expiring marks as well, so a fallen caster's mark left in the expiring
        // state would fail here.
        ctx.Check(MarkCount() == 1 && Marks(target).Count == 1 && Marks(target)[0].Applier == caster,
            "the surviving caster's mark stays", Describe(target));

        // The marked enemy's statuses and the combat log are written out next to the
        // screenshot as a record of what the hits did.
        yield return ctx.Wait(0.2f);
        ctx.Log(target.UnitName + "'s statuses: " + string.Join(", ",
            target.member.AllStatuses.Values.Select(s => s.Key + " [" + (s.Header.Json.category ?? "yellow") + "]")));
        ctx.Log("combat log:\n" + string.Join("\n", BattleLog.Entries.Select(e =>
            $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{Undress(e.Text)}")));
        yield return ctx.Screenshot("marked_enemy");
        yield break;

        bool HasCast() => bc.GetBattleVar(key).CastToString() == StatusId;
        int MarkCount() => target.member.AllStatuses.Values.Count(s => s.Header.Json.id == StatusId);
    }

    private static StatusInstance Template()
    {
        return new StatusInstance(GameDatabase.Instance.GetStatus(StatusId)) { RemainingTurns = null };
    }

    private static System.Collections.Generic.List<StatusInstance> Marks(BattleUnit unit)
    {
        // Expiring instances are left out so a mark already on its way off is not counted as held.
        return unit.member.GetAllActiveStatuses().Where(s => s.Header.Json.id == StatusId && !s.IsExpiring).ToList();
    }

    private static string Describe(BattleUnit unit) =>
        string.Join(", ", Marks(unit).Select(s => $"{s.Key} by {s.Applier?.UnitName} ({s.RemainingTurns?.ToString() ?? "battle"})"));

    /// <summary>Runs a routine on the battle's own host and waits for it to end.</summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // Started on the battle controller so the routine runs on the battle's own host. The
        // 10-second wait stops the test if it never ends.
        bc.StartCoroutine(Wrap());
        yield return ctx.WaitUntil(() => done, 10f, name);
        yield break;

        IEnumerator Wrap()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>DEF on the turn in hand, there to be hit.</summary>
    private static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return ctx.Wait(0.3f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (!ctx.Passed) yield break;
        // DEF may open a target picker. Either way, the turn counts as taken once the player's
        // turn is gone or the picker is up.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    /// <summary>
    /// A combat log line with its rich-text markup taken off.
    /// </summary>
    private static string Undress(string text) => Regex.Replace(text, "<.*?>", string.Empty);
}
