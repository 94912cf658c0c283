using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>What a battle action menu reads and writes - HUD included - min-maxed so the model is
/// not squinting at a game UI. A unit card is one line carrying everything decision relevant: health
/// and MP at full precision, barrier, position (row 0 is the side facing the foe), active statuses,
/// an in-progress charge with what it will do, and when it next acts. One line per unit keeps the
/// card untruncatable however long the roster gets.</summary>
public static class AgentBattleView
{
    /// <summary>Who a unit is speaking or targeting as, for the board and the model alike.</summary>
    public static string Name(BattleUnit u) => AgentDescribe.Plain(BattleLog.Name(u));

    /// <summary>Whether a unit is actually still fighting: alive and not removed from the battle.</summary>
    public static bool Living(BattleUnit u) => u != null && u.IsAlive() && !u.IsRemovedFromBattle;

    public static string UnitLine(BattleController bc, BattleUnit u, bool acting)
    {
        var sb = new StringBuilder();
        sb.Append(acting ? "> " : "  ").Append('#').Append(u.UnitID).Append(' ').Append(Name(u));
        // A downed or removed unit gets only its id and name; its numbers no longer bear on the
        // decision.
        if (!Living(u)) { sb.Append(" - down"); return sb.ToString(); }

        sb.Append(" HP ").Append(AgentDescribe.N(u.CurrHP)).Append('/').Append(AgentDescribe.N(u.MaxHP));
        if (u.MaxMP > 0) sb.Append(" MP ").Append(AgentDescribe.N(u.CurrMP)).Append('/').Append(AgentDescribe.N(u.MaxMP));
        if (u.barrier > 0) sb.Append(" barrier ").Append(AgentDescribe.N(u.barrier));
        if (u.Position != null)
            sb.Append(u.Position.Row == 0 ? " front" : u.Position.Row == 1 ? " back" : $" row{u.Position.Row}")
              .Append(" col").Append(u.Position.Column);
        if (u.IsDefending) sb.Append(" defending");
        if (u.IsStalling) sb.Append(" stalling");

        var statuses = u.member.GetAllActiveStatuses().ToList();
        if (statuses.Count > 0)
            sb.Append(" [").Append(string.Join(", ", statuses.Select(AgentDescribe.StatusText))).Append(']');
        if (u.PendingCharge != null)
            sb.Append(" | charging ").Append(ChargeText(u.PendingCharge));

        // Looks 20 ahead for the unit's next forecast event. A negative tick count prints as 0s,
        // meaning now.
        var next = bc.GetNextForecastForUnit(u, 20);
        if (next != null)
            sb.Append(next.IsChargeCompletion ? " | unleashes in " : " | next turn in ")
              .Append(Mathf.Max(0, next.TicksUntilEvent)).Append('s')
              .Append(next.CrowdControlStatus != null ? $" (skipped: {next.CrowdControlStatus.Header?.Json?.displayName})" : "");
        return sb.ToString();
    }

    public static string ChargeText(ActionInstance charge)
    {
        var sb = new StringBuilder(charge.GetDisplayName());
        // Null entries in the target list are dropped. A charge with no targets prints just its
        // name.
        var targets = charge.targets?.Where(t => t != null).ToList() ?? new List<BattleUnit>();
        if (targets.Count > 0)
            sb.Append(" -> ").Append(string.Join(", ", targets.Select(t =>
            {
                var tip = AgentDescribe.Plain(SafeTooltip(charge, t));
                // A target with no tooltip text is listed by name alone, without empty brackets.
                return string.IsNullOrEmpty(tip) ? Name(t) : $"{Name(t)} ({tip})";
            })));
        return sb.ToString();
    }

    public static string SafeTooltip(ActionInstance action, BattleUnit target)
    {
        try
        {
            var tip = action.GetTargetTooltip(target);
            // When the target-specific tooltip is empty, the target is passed to the general
            // description so there is still a per-target text.
            return string.IsNullOrEmpty(tip) ? action.GetDescription(new[] { target }) : tip;
        }
        catch (System.Exception) { return null; } // a Lua tooltip for an unusual target should not end the turn's description
    }

    /// <summary>The same facts the card carries, shaped for the `battle` block and interrupt encounters.</summary>
    public static JObject UnitJson(BattleController bc, BattleUnit u)
    {
        var j = new JObject
        {
            ["id"] = u.UnitID,
            ["name"] = Name(u),
            ["enemy"] = u.IsEnemy,
            ["alive"] = Living(u),
        };
        if (u is BattleEnemy foe && foe.enemyMember?.EnemyID != null) j["who"] = foe.enemyMember.EnemyID;
        // Down units keep only their identity fields, which matches the text card.
        if (!Living(u)) return j;

        j["hp"] = u.CurrHP;
        j["maxHp"] = u.MaxHP;
        j["mp"] = u.CurrMP;
        j["maxMp"] = u.MaxMP;
        j["barrier"] = u.barrier;
        // A unit with no position reports row 0 and column 0, which cannot be told apart from the
        // front-left slot.
        j["row"] = u.Position?.Row ?? 0;
        j["column"] = u.Position?.Column ?? 0;
        j["readiness"] = u.Rp;
        // Statuses are given by id, with null where a status has no header.
        j["statuses"] = new JArray(u.member.GetAllActiveStatuses().Select(s => s.Header?.Json?.id));
        j["isDefending"] = u.IsDefending;
        if (u.PendingCharge != null)
            j["charging"] = new JObject
            {
                ["action"] = u.PendingCharge.Id,
                ["targets"] = new JArray(u.PendingCharge.targets.Where(t => t != null).Select(t => t.UnitID)),
                ["estimates"] = new JArray(u.PendingCharge.targets.Where(t => t != null).Select(t => new JObject
                {
                    ["unit"] = t.UnitID,
                    ["text"] = AgentDescribe.Plain(SafeTooltip(u.PendingCharge, t)),
                })),
            };
        var next = bc.GetNextForecastForUnit(u, 20);
        if (next != null) j["nextEventIn"] = Mathf.Max(0, next.TicksUntilEvent);
        return j;
    }

    public static void AppendField(BattleController bc, AgentDecision d)
    {
        var formation = ExpeditionState.Instance?.currentFormation;
        // With no current formation there is nothing to look up. If the lookup fails, the header
        // falls back to the raw formation id.
        var json = string.IsNullOrEmpty(formation) ? null : GameDatabase.Instance.GetFormation(formation)?.Json;
        d.Body.Append("Battle: ").Append(json?.displayName ?? formation)
              .Append(" at ").Append(AgentDescribe.N(bc.BattleClock)).Append("s\n");

        d.Body.Append("Party:\n");
        // The card of the unit whose turn it is is marked with "> ".
        foreach (var p in bc.playerUnits)
            d.Body.Append(UnitLine(bc, p, p == bc.currentUnit)).Append('\n');

        d.Body.Append("Enemies:\n");
        foreach (var e in bc.enemyUnits)
            if (Living(e) || e.HasRemains) // living foes, and downed ones that left remains behind
                d.Body.Append(UnitLine(bc, e, e == bc.currentUnit)).Append('\n');

        d.State = new JObject
        {
            ["formation"] = formation,
            ["clock"] = bc.BattleClock,
            ["acting"] = bc.currentUnit?.UnitID,
            ["party"] = new JArray(bc.playerUnits.Select(p => UnitJson(bc, p))),
            ["enemies"] = new JArray(bc.enemyUnits.Select(e => UnitJson(bc, e))),
        };
    }

    /// <summary>
    /// Looked up once per type load; the field is non-public, so it is read through reflection.
    /// </summary>
    static readonly FieldInfo InputOpen = typeof(BattleController).GetField("playerInputOpen", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Is the game waiting on the player to pick a command - either flagged as awaiting a
    /// choice, or mid-turn for a party member with the command input open, no action resolving and
    /// no target selection running.</summary>
    public static bool PlayerChoosing(BattleController bc)
    {
        // The explicit flag wins. Otherwise every mid-turn condition must hold, including the
        // private input flag read by reflection. If that field cannot be found, InputOpen is null
        // and only the flag can report true.
        if (bc.AwaitingPlayerChoice) return true;
        return bc.battleInProgress && bc.isTakingTurn && !bc.isEndingTurn && !bc.isActionInProgress
            && bc.currentUnit is BattlePlayer && !bc.IsTargetSelecting && bc.currentAction != null
            && (bc.TargetSelector == null || !bc.TargetSelector.IsSelecting)
            && InputOpen != null && (bool)InputOpen.GetValue(bc);
    }

    /// <summary>The forecast the game shows for an action, per candidate target - projected into the
    /// reply so the model reads the expected outcome of each target.</summary>
    public static JArray TargetEstimates(BattleController bc, BattlePlayer caster, ActionInstance inst)
    {
        var estimates = new JArray();
        // Self and None actions have no candidate list to filter, so the caster alone gets the
        // forecast.
        var candidates = inst.Targeting is TargetingRule.Self or TargetingRule.None
            ? (IEnumerable<BattleUnit>)new[] { caster }
            : bc.GetTargetCandidates(inst).Where(u => BattleTargeting.IsValidHoverTarget(u, inst.Targeting, caster));
        foreach (var u in candidates)
            estimates.Add(new JObject
            {
                ["unit"] = u.UnitID,
                ["enemy"] = u.IsEnemy,
                ["text"] = AgentDescribe.Plain(SafeTooltip(inst, u)),
            });
        return estimates;
    }

    /// <summary>Whether the battle is steady enough to take input: still in progress, both sides
    /// still standing, no victory screen showing and no menu blocking battle input.</summary>
    public static bool BattleSettled(BattleController bc) =>
        bc.battleInProgress
        && bc.enemyUnits.Any(Living) && bc.playerUnits.Any(Living)
        && (BattleView.Instance == null || !BattleView.Instance.IsVictoryScreenShowing)
        && !BattlePauseMenu.BlocksBattleInput;
}

public sealed class AgentBattleActionPhase : AgentPhase
{
    public override string Name => "battle";

    public override State Probe()
    {
        var bc = BattleController.Instance;
        if (bc == null) return State.Inactive;
        if (!bc.battleInProgress) return State.Settling; // battle over: wait for it to wind down
        // Ready only while the game is waiting on a command and both sides still have a living
        // unit; anything in between is treated as transitional.
        if (!(AgentBattleView.PlayerChoosing(bc) && AgentBattleView.BattleSettled(bc))) return State.Settling;
        return State.Ready;
    }

    public override string Signature
    {
        get
        {
            var bc = BattleController.Instance;
            // The unit, its turn number and the battle clock together identify one decision point.
            // A repeat probe on the same turn and clock gives the same signature.
            return $"{bc.currentUnit?.UnitID}|{bc.currentUnit?.TurnNumber}|{bc.BattleClock}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var bc = BattleController.Instance;
        var player = (BattlePlayer)bc.currentUnit;
        AgentBattleView.AppendField(bc, d);
        d.Prompt = $"{AgentBattleView.Name(player)}'s turn. Choose an action:";

        // Attack, Defend and Row, the ordering the command menu itself uses.
        foreach (var id in new[] { "attack", "defend", "row" })
        {
            var inst = player.GetOrCreateActionInstance(id);
            if (inst == null) continue;
            // Only Attack is reported as unavailable when it can't be cast; the others gate themselves.
            string reason = id == "attack" && !BattleAbilityListMenuEntry.IsCastable(player, inst)
                ? "can't attack now" : null;
            AddAction(d, bc, player, inst, reason, isCommand: true);
        }

        // Abilities in the menu's own order.
        foreach (var inst in CommandListMenu.ListedAbilities(player))
        {
            string reason = null;
            // A reason is computed only for uncastable abilities; castable ones carry null.
            if (!BattleAbilityListMenuEntry.IsCastable(player, inst)) reason = WhyNot(player, inst);
            AddAction(d, bc, player, inst, reason, isCommand: false);
        }

        // Items: the bag's battle-usable consumables, a button that opens the game's own item
        // targeting - so every item the game would allow, and only those.
        foreach (var slot in ExpeditionState.Instance.Inventory.GetBattleItems())
        {
            var header = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
            // Slots with no matching consumable header, or a count of zero or less, are skipped
            // rather than offered.
            if (header == null || slot.count <= 0) continue;
            var inst = ActionInstance.FromConsumable(header, player, slot.itemId);
            var itemTip = AgentDescribe.Plain(inst.GetDescription(null));
            // The slot is copied to a local so each button's closure keeps its own slot.
            var captured = slot;
            d.Add($"Item: {header.Json.displayName} x{slot.count}", r => BeginItem(bc, player, captured, r),
                  $"{inst.Targeting}" + (string.IsNullOrEmpty(itemTip) ? "" : "; " + itemTip),
                  data: WithEstimates(bc, player, inst, new JObject
                  {
                      ["kind"] = "item", ["actor"] = player.UnitName,
                      ["item"] = slot.itemId, ["count"] = slot.count, ["targeting"] = inst.Targeting.ToString(),
                      ["instant"] = LuaCombatRules.IsActionInstant(inst),
                  }))
                .Payload = captured;
        }

        AgentCommands.AddInfoCommands(d);
    }

    static string WhyNot(BattlePlayer player, ActionInstance inst)
    {
        // Checked in a fixed order, so cooldown is reported ahead of a once-per-battle lock or a
        // cost shortfall. "can't be used now" covers any other cause.
        if (inst.currentCooldown > 0) return $"cooldown {inst.currentCooldown}";
        if (inst.OncePerBattle && inst.usedThisBattle) return "already used this battle";
        if (!LuaPassiveHooks.CanPayCost(player, inst, inst.CostType(), inst.ModifiedCost()))
            return $"needs {AgentDescribe.N(inst.ModifiedCost())} {inst.CostType()}";
        return "can't be used now";
    }

    static void AddAction(AgentDecision d, BattleController bc, BattlePlayer player, ActionInstance inst, string reason, bool isCommand)
    {
        var bits = new List<string>();
        float cost = inst.ModifiedCost();
        if (cost > 0) bits.Add($"{AgentDescribe.N(cost)} {inst.CostType()}");
        int charge = LuaCombatRules.GetChargeDisplay(player, inst);
        // Instant takes precedence over a charge time. A charge of zero or less reads as "no
        // charge".
        bits.Add(LuaCombatRules.IsActionInstant(inst) ? "instant" : charge > 0 ? $"charge {charge}s" : "no charge");
        if (inst.Cooldown > 0) bits.Add($"cooldown {inst.Cooldown}");
        bits.Add(inst.Targeting.ToString());
        var tip = AgentDescribe.Plain(inst.GetDescription(null));
        if (!string.IsNullOrEmpty(tip)) bits.Add(tip);

        var label = isCommand ? inst.GetDisplayName() : $"Ability: {inst.GetDisplayName()}";
        d.Add(label, r => BeginAction(bc, player, inst, r), string.Join("; ", bits), reason,
              data: WithEstimates(bc, player, inst, new JObject
              {
                  ["kind"] = isCommand ? "command" : "ability", ["actor"] = player.UnitName,
                  ["instant"] = LuaCombatRules.IsActionInstant(inst),
                  ["charge"] = charge, ["cooldown"] = inst.Cooldown,
                  ["action"] = inst.Id, ["targeting"] = inst.Targeting.ToString(),
                  ["cost"] = cost, ["costType"] = inst.CostType().ToString(),
              })).Payload = inst;
    }

    /// <summary>Per-target forecasts for a choice - only when the session asks for estimates.</summary>
    static JObject WithEstimates(BattleController bc, BattlePlayer player, ActionInstance inst, JObject data)
    {
        // Forecasts run a Lua tooltip per candidate. They are built only when the session asks for
        // them, and their time is added to EstimateTicks.
        if (AgentSession.Estimates)
        { var s = AgentTiming.Now; data["estimates"] = AgentBattleView.TargetEstimates(bc, player, inst); AgentTiming.EstimateTicks += AgentTiming.Now - s; }
        return data;
    }

    static System.Collections.IEnumerator BeginAction(BattleController bc, BattlePlayer player, ActionInstance inst, AgentApplyResult r)
    {
        // The turn number is captured before the choice is sent, so a later wait can tell this
        // turn apart from the same unit's next one.
        int turn = player.TurnNumber;
        AgentLog.Note($"{player.UnitName} chose {inst.GetDisplayName()}");
        bc.BeginActionSelection(inst);
        yield return WaitForChoiceToLand(bc, player, turn, inst.GetDisplayName(), r);
    }

    static System.Collections.IEnumerator BeginItem(BattleController bc, BattlePlayer player, InventorySlot slot, AgentApplyResult r)
    {
        int turn = player.TurnNumber;
        AgentLog.Note($"{player.UnitName} chose item {AgentDescribe.ItemName(slot.itemId)}");
        bc.BeginItemTargeting(slot);
        yield return WaitForChoiceToLand(bc, player, turn, AgentDescribe.ItemName(slot.itemId), r);
    }

    /// <summary>Wait for the game to either open this choice's target selection, fall back to the
    /// command menu (the choice had no valid target), or carry on without the player (the turn moved
    /// on or the action began resolving).</summary>
    static System.Collections.IEnumerator WaitForChoiceToLand(BattleController bc, BattlePlayer player, int turn, string name, AgentApplyResult r)
    {
        // Polls up to 600 times, one frame each, or one full simulation pump on the first pass
        // when headless. The loop leaves as soon as the game opens target selection, moves the
        // turn on, starts resolving, or returns to the command menu. If the game does none of
        // these, the loop simply ends and the choice is not failed.
        for (int i = 0; i < 600; i++)
        {
            // Frameless: this wait IS the agent's move, so its whole fixed-step window lands before
            // the first read - which can then only stand while the game really is waiting on it.
            bool frameless = BattleSim.Active && i == 0;
            if (frameless) BattleSim.PumpUntilQuiet(100000);
            else yield return null;
            if (bc == null || !bc.battleInProgress) yield break;
            // Stop without failing: the target phase answers the open selection as a separate
            // decision.
            if (bc.IsTargetSelecting && bc.TargetSelector != null && bc.TargetSelector.IsSelecting) yield break; // AgentBattleTargetPhase answers it
            // The same unit on a later turn, or any other unit acting, means the choice has
            // already been consumed, so nothing is left to wait for.
            if (bc.currentUnit != player || player.TurnNumber != turn || bc.isActionInProgress || bc.isEndingTurn) yield break;
            // AwaitingPlayerChoice can still be true for a frame or two right after the choice is
            // sent, so it only counts as a bounce after three polls. When headless, it also counts
            // on the first pass once the simulation is quiet.
            if (bc.AwaitingPlayerChoice && (i > 2 || (frameless && BattleSim.Quiet)))
            {
                // Back at the command menu with no target selection: the action had no valid target.
                r.Fail($"{name} has no valid target right now");
                yield break;
            }
        }
    }
}

public sealed class AgentBattleTargetPhase : AgentPhase
{
    public override string Name => "target";

    public override State Probe()
    {
        var bc = BattleController.Instance;
        if (bc == null || !bc.battleInProgress) return State.Inactive;
        // Only while the game is selecting a target for an action.
        if (!bc.IsTargetSelecting || bc.currentAction == null) return State.Inactive;
        // Selection has been flagged but the selector is not running yet, or the battle is not
        // steady: wait rather than read a half-built candidate list.
        if (bc.TargetSelector == null || !bc.TargetSelector.IsSelecting || !AgentBattleView.BattleSettled(bc)) return State.Settling;
        return State.Ready;
    }

    public override string Signature
    {
        get
        {
            var bc = BattleController.Instance;
            // Target decisions are keyed by the action being aimed rather than the clock, so
            // backing out and picking another action gives a new signature.
            return $"{bc.currentUnit?.UnitID}|{bc.currentUnit?.TurnNumber}|{bc.currentAction?.Id}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var bc = BattleController.Instance;
        var action = bc.currentAction;
        AgentBattleView.AppendField(bc, d);
        var tip = AgentDescribe.Plain(action.GetDescription(null));
        d.Body.Append("Aiming ").Append(action.GetDisplayName()).Append(" (").Append(action.Targeting).Append(')');
        if (!string.IsNullOrEmpty(tip)) d.Body.Append(": ").Append(tip);
        d.Body.Append('\n');
        d.Prompt = $"Choose {AgentBattleView.Name(bc.currentUnit)}'s target:";

        // Read the selector's own candidate list, falling back to the action's candidates.
        var candidates = (IReadOnlyList<BattleUnit>)bc.TargetSelector.Candidates ?? bc.GetTargetCandidates(action);
        foreach (var u in candidates)
        {
            // Units the game would not let the cursor rest on are left out, so every listed target
            // is one the confirm can accept.
            if (!bc.IsValidHoverTarget(u, action.Targeting)) continue;
            string tooltip = AgentDescribe.Plain(AgentBattleView.SafeTooltip(action, u));
            string hp = AgentBattleView.Living(u) ? $"HP {AgentDescribe.N(u.CurrHP)}/{AgentDescribe.N(u.MaxHP)}" : "down";
            var target = u; // capture for the closure below
            // `who` is what the target is: the enemy entry's id, "self" for the acting unit, or "ally".
            d.Add($"{AgentBattleView.Name(u)} ({(u.IsEnemy ? "enemy" : "ally")}, {hp})",
                  r => Confirm(bc, action, target, r), tooltip,
                  data: new JObject { ["unit"] = u.UnitID, ["enemy"] = u.IsEnemy,
                      ["who"] = u is BattleEnemy foe ? foe.enemyMember?.EnemyID ?? "enemy" : u == bc.currentUnit ? "self" : "ally",
                      ["alive"] = AgentBattleView.Living(u) });
        }
        // Always offered, so the model can leave a selection even when no candidate passes the
        // filter.
        d.Add("Back (choose another action)", r => Cancel(bc, r));
        AgentCommands.AddInfoCommands(d);
    }

    static System.Collections.IEnumerator Confirm(BattleController bc, ActionInstance action, BattleUnit unit, AgentApplyResult r)
    {
        AgentLog.Note($"{AgentBattleView.Name(bc.currentUnit)} aims {action.GetDisplayName()} at {AgentBattleView.Name(unit)}");
        bc.ConfirmSelectedTarget(unit);
        // Headless: run the simulation until it is quiet; otherwise wait one frame.
        if (BattleSim.Active) BattleSim.PumpUntilQuiet(100000);
        else yield return null;
        // Still on the selector with the same action => the confirm was rejected (only reachable if
        // candidacy differed from the game's own filter).
        if (bc.IsTargetSelecting && bc.currentAction == action && bc.TargetSelector.IsSelecting)
            r.Fail($"{AgentBattleView.Name(unit)} isn't a valid target for {action.GetDisplayName()}");
    }

    static System.Collections.IEnumerator Cancel(BattleController bc, AgentApplyResult r)
    {
        // A headless selector is ended directly; otherwise a cancel press backs out of the selection.
        if (bc.TargetSelector is HeadlessTargetSelector ht)
        {
            ht.End(); bc.ExitTargetSelection(); bc.RestoreNormalForecast();
            if (bc.currentUnit is BattlePlayer human && BattleStage.ViewFor(human) != null) HeadlessBattleHud.Instance?.ShowCommandMenu(human);
            yield break;
        }
        // With a real selector, a cancel key press is injected and the loop waits up to 30 frames
        // for the selection to close. It does not fail if the selection stays open.
        KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Cancel);
        for (int i = 0; i < 30 && bc.IsTargetSelecting; i++) yield return null;
    }
}
