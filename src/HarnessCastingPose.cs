using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// The "casting" and "ready" poses in battle.
/// 
/// A caster that starts charging a skill has to show the skill's pose
/// promptly, keep it while the charge waits, and get it back after a
/// hit's flinch.
/// </summary>
public static class HarnessCastingPose
{
    private const string Seed = "harness-seed-1";

    // The charging pose has to follow the ability into the charge within
    // half a second.
    private const float MaxDelaySeconds = 0.5f;

    private struct CastPoses { public BattleActor Actor; public Sprite ReadyFrame; public Sprite IdleFrame; }

    /// <summary>
    /// Every skill that reads "casting" or "ready" shows its pose while
    /// the charge waits, also for a caster under Burn.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // With instant enemy turns, enemy actions finish quickly inside the 3s and 4s sampling
        // windows.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var es = ExpeditionState.Instance;
        es.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var member in es.party.PartyMembers)
        {
            member.LearnActive("fireball");
            member.LearnActive("pinning_shot");
            // The lungs value is set to 20 for every member before the first battle begins.
            member.SetBaseStat("lungs", 20f);
            // HP and MP are refilled after the stats change so they start at the new maximums.
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        foreach (var enemy in bc.enemyUnits)
        {
            // The flat 100000 max HP keeps every enemy alive through all the casts. The Burn
            // source and each confirm target need a living enemy.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // CurrHP is set after the modifier so that it rises to the raised MaxHP.
            enemy.CurrHP = enemy.MaxHP;
        }

        // The same check for every skill the roster carries, and once with
        // the caster under Burn.
        var casts = new (string SkillId, string Clip, bool UnderBurn)[]
        {
            ("fireball", "casting", false),
            ("pinning_shot", "ready", false),
            ("pinning_shot", "ready", false),
            ("fireball", "casting", false),
            ("fireball", "casting", true),
        };

        for (int n = 1; n <= casts.Length; n++)
        {
            var (skillId, readyClip, underBurn) = casts[n - 1];

            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var caster = bc.currentUnit;
            // A caster still charging from an earlier cast cannot start a new one, so that
            // iteration is skipped rather than failed. The cast number still advances.
            if (caster.IsCharging)
            {
                ctx.Notes.Add($"cast {n}: {caster.UnitName} is already charging; skipped");
                continue;
            }
            // MP is refilled on every iteration so a run of casts never stalls for lack of MP.
            caster.CurrMP = caster.MaxMP;

            var view = BattleStage.ViewFor(caster);
            if (!ctx.Check(view != null, $"cast {n}: {caster.UnitName} has a view")) yield break;

            // Under Burn, a living enemy puts the status on the caster first.
            if (underBurn)
            {
                // Burn is given 4 turns so it is still active when the charge starts.
                var burn = new StatusInstance(GameDatabase.Instance.GetStatus("burn")) { RemainingTurns = 4 };
                bool applied = false;
                bc.StartCoroutine(Apply());
                // The status coroutine runs on the controller. The flag lets this scenario wait
                // for it, with a 10s limit, before the skill is chosen.
                IEnumerator Apply() { yield return caster.member.BattleApplyStatus(burn, caster, bc.enemyUnits.First(e => e.IsAlive()), true); applied = true; }
                yield return ctx.WaitUntil(() => applied, 10f, $"cast {n}: Burn lands on {caster.UnitName}");
                if (!ctx.Passed) yield break;
            }

            bc.BeginActionSelection(skillId);
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, $"cast {n}: {skillId} asks for a target");
            if (!ctx.Passed) yield break;
            // A short pause lets the target selector settle before the pre-confirm clip is read.
            yield return ctx.Wait(0.2f);

            // This is read before the confirm and kept only as a note. No check uses it.
            string casting = view.CurrentAnimation;

            var timeline = new List<string>();
            var opened = Time.unscaledTime;
            float? chargeAt = null;
            float? poseAt = null;
            float? actedAt = null;
            float? heldSince = null;
            float? pulledWhileHeld = null;
            string last = null;
            string pulledClip = null;
            bool flinched = false;
            // Log entries from this index on belong to this cast. At most 6 of them are noted
            // here, and 8 in MenuScenario.
            int logFrom = BattleLog.Entries.Count;

            // Confirm through the target selector itself, the way a player
            // does.
            bc.targetSelectorUI.ConfirmSelection(bc.enemyUnits.First(e => e.IsAlive()));

            // Sampling stops at 3s, or once charging has begun and then ended. Until a charge is
            // seen the loop keeps polling, so a charge that never starts runs the full 3s and
            // fails the first check below.
            while (Time.unscaledTime - opened < 3f && (caster.IsCharging || chargeAt == null))
            {
                float now = Time.unscaledTime - opened;
                string drawn = view.CurrentAnimation ?? "(none)";
                var acting = bc.currentUnit;

                if (caster.IsCharging && chargeAt == null) chargeAt = now;
                if (drawn == readyClip && poseAt == null) poseAt = now;
                // Only an action by a unit other than the caster counts. The caster's own turn
                // ending does not move actedAt.
                if (actedAt == null && bc.isActionInProgress && acting != null && acting != caster) actedAt = now;
                if (drawn == "hit") flinched = true;

                // Held, means: the pose has shown, nobody has acted yet, and
                // the caster is still waiting on the charge with another
                // clip up than the pose or a flinch.
                bool held = poseAt != null && actedAt == null && caster.IsCharging && !bc.isActionInProgress
                    && drawn != readyClip && drawn != "hit";
                if (held)
                {
                    heldSince ??= now;
                    // A wrong clip must stay up for MaxWrongPoseSeconds (0.25s) without a break
                    // before it counts. Any frame that shows the pose, a flinch or an action
                    // clears heldSince, so brief blends between clips are tolerated.
                    if (pulledWhileHeld == null && now - heldSince.Value >= MaxWrongPoseSeconds)
                    {
                        // The recorded time is when the wrong clip first showed, not when the
                        // 0.25s ran out. A clip up from 1.100s is reported at 1.100s and noticed
                        // at 1.350s.
                        pulledWhileHeld = heldSince;
                        pulledClip = drawn;
                    }
                }
                else heldSince = null;

                string line = $"{drawn} | charging {caster.IsCharging} | acting {acting?.UnitName ?? "-"}"
                    + $" | inProgress {bc.isActionInProgress} | taking {bc.isTakingTurn}";
                if (line != last) { timeline.Add($"  {now:0.000}s f{Time.frameCount}: {line}"); last = line; }
                yield return null;
            }

            ctx.Notes.Add($"cast {n}: {caster.UnitName} ({(caster as BattlePlayer)?.partyMember.currentJob.jobId}) {skillId}, pose before confirm: {casting}");
            ctx.Notes.AddRange(timeline);
            // Rich-text tags are stripped so the notes hold plain text.
            ctx.Notes.Add("  log: " + string.Join(" / ", BattleLog.Entries.Skip(logFrom).Take(6).Select(e => Regex.Replace(e.Text, "<.*?>", string.Empty))));

            ctx.Check(chargeAt != null, $"cast {n}: {caster.UnitName} starts charging {skillId}");
            ctx.Check(poseAt != null && chargeAt != null && poseAt.Value - chargeAt.Value <= MaxDelaySeconds, $"cast {n}: the {readyClip} pose shows within {MaxDelaySeconds}s of the charge starting", $"charge at {chargeAt?.ToString("0.000") ?? "never"}, {readyClip} at {poseAt?.ToString("0.000") ?? "never"}");
            ctx.Check(poseAt != null && (actedAt == null || poseAt.Value <= actedAt.Value), $"cast {n}: {readyClip} before anyone else acts", $"{readyClip} at {poseAt?.ToString("0.000") ?? "never"}, next action at {actedAt?.ToString("0.000") ?? "none in 3s"}");
            ctx.Check(pulledWhileHeld == null, $"cast {n}: {readyClip} holds while the charge waits", pulledWhileHeld == null ? null : $"{pulledClip} from {pulledWhileHeld.Value:0.000}s while still charging");
            if (underBurn)
                ctx.Check(flinched, $"cast {n}: Burn flinches {caster.UnitName} as the charge starts");

            yield return ctx.Screenshot($"cast{n}_charging");
        }
    }

    /// <summary>
    /// Which pose the actor is showing right now, named by sprite (idle or
    /// ready), or by the sprite's own name when the frame is on neither.
    /// </summary>
    private static string ReadyPose(ref CastPoses poses)
    {
        var sprite = poses.Actor.spriteRenderer.sprite;
        // The pose is compared by sprite reference against the first frame of each clip. A later
        // frame of the ready clip is reported by its sprite name, not as READY.
        if (sprite == poses.ReadyFrame) return "READY";
        if (sprite == poses.IdleFrame) return "IDLE";
        return sprite != null ? sprite.name : "(none)";
    }

    // How long a wrong pose is allowed to hold before the pose counts as
    // lost rather than late.
    private const float MaxWrongPoseSeconds = 0.25f;

    /// <summary>
    /// A real cast through the command menu: the party learns a cheap
    /// active, the caster gets MP, and the confirm reaches a real turn.
    /// The ready frame has to show while the charge waits and come back
    /// after a flinch.
    /// </summary>
    public static IEnumerator MenuScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var gb = MasterSettings.Instance.gameplayOptions;
        gb.instantEnemyTurns = true;
        gb.rememberCursor = true;

        var es = ExpeditionState.Instance;
        foreach (var member in es.party.PartyMembers)
        {
            member.LearnActive("pinning_shot");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        foreach (var enemy in bc.enemyUnits)
        {
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }

        for (int n = 1; n <= 4; n++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var player = bc.currentUnit as BattlePlayer;
            // Only a player unit that is not already charging can cast. Otherwise the iteration is
            // skipped without a note.
            if (player == null || player.IsCharging) continue;
            player.CurrMP = player.MaxMP;
            // LastActionId is set to pinning_shot, and rememberCursor is on in MenuScenario.
            // Together they should land the ability list's cursor on Pinning Shot, and line 245
            // checks that it did.
            player.partyMember.LastActionId = "pinning_shot";

            var view = BattleStage.ViewFor(player) as BattleActor;
            if (!ctx.Check(view != null && view.spriteRenderer != null && view.animator != null, $"cast {n}: {player.UnitName} has a sprite actor")) yield break;
            var poses = new CastPoses { Actor = view, ReadyFrame = view.animator.GetFirstFrameOf("ready"), IdleFrame = view.animator.GetFirstFrameOf("idle") };

            // Open the ability list the way a player does, through the
            // command menu itself, and confirm the first one.
            var menu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
            menu.FocusCommandButton("ability");
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5f, $"cast {n}: the ability list opens");
            if (!ctx.Passed) yield break;

            // The pause gives the ability list time to finish opening before it is confirmed.
            yield return ctx.Wait(0.5f);

            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, $"cast {n}: Pinning Shot asks for a target");
            if (!ctx.Passed) yield break;
            if (!ctx.Check(bc.currentAction?.Id == "pinning_shot", $"cast {n}: the list picked Pinning Shot", bc.currentAction?.Id ?? "nothing")) yield break;

            yield return ctx.Wait(0.2f);

            // What the caster is drawn with just before the target is
            // confirmed.
            string renderedAtConfirm = ReadyPose(ref poses);

            var timeline = new List<string>();
            var charging = Time.unscaledTime;
            float? chargeAt = null;
            float? readyAt = null;
            float? actedAt = null;
            float? heldWrongFor = null;
            bool flinched = false;
            bool recovered = false;
            string last = null;
            int logFrom = BattleLog.Entries.Count;

            // The press is injected directly rather than through ctx.Press, so sampling starts on
            // the same frame.
            KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Confirm);

            // Sampling gives up after 4s, or as soon as the charge has begun and ended. The loop
            // also breaks early when the shot's one-shot clip plays.
            while (Time.unscaledTime - charging < 4f && (player.IsCharging || chargeAt == null))
            {
                float now = Time.unscaledTime - charging;
                string pose = ReadyPose(ref poses);
                string drawn = view.CurrentAnimation ?? "(none)";
                var acting = bc.currentUnit;

                if (player.IsCharging && chargeAt == null) chargeAt = now;
                if (player.IsCharging && pose == "READY" && readyAt == null) readyAt = now;
                // Once the shot goes off the caster leaves the ready frame on purpose. Ending here
                // keeps that frame from counting as a lost pose.
                if (chargeAt != null && view.animator.IsPlayingOneShot)
                {
                    timeline.Add($"  {now:0.000}s f{Time.frameCount}: the shot goes off ({drawn})");
                    break;
                }

                // A hit's "hit" clip is a flinch; the ready frame has to
                // come back after it.
                bool hit = drawn == "hit";
                if (hit) flinched = true;
                else if (flinched && pose == "READY") recovered = true;

                // Only the first wrong frame is recorded, and with no grace period, unlike the
                // 0.25s hold in Scenario. A single non-ready frame after ready has shown fails the
                // hold check, unless that frame is the hit clip.
                if (readyAt != null && heldWrongFor == null && player.IsCharging
                    && pose != "READY" && !hit)
                    heldWrongFor = now;
                if (!actedAt.HasValue && bc.isActionInProgress && acting != player)
                    actedAt = now;
                string line = $"drawn {pose} clip {drawn} | charging {player.IsCharging} | acting {acting?.UnitName ?? "-"}"
                    + $" | inProgress {bc.isActionInProgress} | taking {bc.isTakingTurn}";
                if (line != last)
                {
                    timeline.Add($"  {now:0.000}s f{Time.frameCount}: {line}");
                    last = line;
                }
                yield return null;
            }

            ctx.Notes.Add($"cast {n}: {player.UnitName} ({player.partyMember.currentJob.jobId}, {player.partyMember.Appearance}), drawn before confirm: {renderedAtConfirm}");
            ctx.Notes.AddRange(timeline);
            ctx.Notes.Add("  log: " + string.Join(" / ", BattleLog.Entries.Skip(logFrom).Take(8).Select(e => Regex.Replace(e.Text, "<.*?>", string.Empty))));

            ctx.Check(chargeAt != null, $"cast {n}: {player.UnitName} starts charging Pinning Shot");
            ctx.Check(readyAt != null && chargeAt != null && readyAt.Value - chargeAt.Value <= MaxDelaySeconds, $"cast {n}: the ready frame is drawn within {MaxDelaySeconds}s of the charge starting", $"charge at {(chargeAt.HasValue ? chargeAt.Value.ToString("0.000") : "never")}, ready drawn at {(readyAt.HasValue ? readyAt.Value.ToString("0.000") : "never")}");
            ctx.Check(readyAt != null && (actedAt == null || readyAt.Value <= actedAt.Value), $"cast {n}: ready is drawn before anyone else acts", $"ready at {(readyAt.HasValue ? readyAt.Value.ToString("0.000") : "never")}, next action at {(actedAt.HasValue ? actedAt.Value.ToString("0.000") : "none")}");
            ctx.Check(heldWrongFor == null, $"cast {n}: the ready frame stays up while the charge waits (a hit's flinch aside)", $"lost at {heldWrongFor?.ToString("0.000") ?? "-"}");
            ctx.Check(!flinched || recovered, $"cast {n}: after a flinch the ready frame comes back", flinched ? (recovered ? "back" : "never came back") : "no flinch");

            yield return ctx.Screenshot($"menu_cast{n}");
        }
    }
}
