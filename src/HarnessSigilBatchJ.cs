/*
 * A coroutine test scenario for one batch of sigils. It waits for the title screen, starts a run
 * from a fixed seed, and checks database entries and Renown unlock lists. It then shows the
 * Warrior on the Jobs page and the detail card, and stages a battle against six goblins. In that
 * battle each sigil is driven by casting actions directly through ExecAt, which prechargess, fires
 * hooks and executes on the battle controller through Run. Results are read as HP, stat or status
 * differences. Later stages reuse units moved or weakened by earlier ones, so the stages must run
 * in the order written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Harness scenario for the batch J sigils: loading, unlocks, the Jobs page, the detail card and
// each sigil's effect in a staged battle.
public static class HarnessSigilBatchJ
{
    /// <summary>
    /// Passed to RunLauncher.BeginRun so each pass of the scenario starts a run from the same seed
    /// string.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>
    /// These ids drive only the load checks: passives are looked up with GetPassive and actives
    /// with GetAction; job membership and unlocks are checked from the lockedTo table instead.
    /// </summary>
    static readonly string[] NewPassives = { "notches", "back_for_more", "anvil", "blue_magic" };
    static readonly string[] NewActives = { "bar_fight", "snare", "play_dead", "scapegoat", "witch_pestilence" };

    /// <summary>
    /// Looks only at the most recent recorded step, so it is false when nothing has been recorded
    /// yet and reports only the failure of the step just taken.
    /// </summary>
    static bool Broke(HarnessContext ctx) { return ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed; }

    // Checks that the new sigils load and unlock, show on the Jobs page and the detail card, and
    // work in battle.
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Allows up to 60 seconds for a StartScreen to exist; each wait records a step, and
        // ctx.Passed is checked afterwards to stop the scenario on a timeout.
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f,
            "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
        if (!ctx.Passed) yield break;
        // Keyboard cursor mode is requested once the map is ready, before any menu is driven.
        CursorModeService.RequestKeyboardMode();
        // Enemy turns resolve at once.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // Every new sigil and status loads, and each sigil is on its job's list and unlocked
        // through Renown.
        var db = GameDatabase.Instance;
        // The null-conditional makes a missing entry and an entry without a loaded Table fail the
        // same check instead of throwing.
        foreach (string id in NewPassives) ctx.Check(db.GetPassive(id)?.Table != null, $"passive {id} loads with its script");
        foreach (string id in NewActives) ctx.Check(db.GetAction(id)?.Table != null, $"action {id} loads with its script");
        // Status ids differ from their sigil ids for two of these: Snare applies "snared" and Play
        // Dead applies "playing_dead".
        foreach (string id in new[] { "bar_fight", "snared", "playing_dead", "scapegoat" })
            ctx.Check(db.GetStatus(id) != null, $"status {id} loads");
        // Maps each new sigil id to the job id whose list must hold it and whose locked set must
        // contain it.
        var lockedTo = new Dictionary<string, string>
        {
            { "notches", "warrior" }, { "back_for_more", "warrior" }, { "anvil", "warrior" },
            { "bar_fight", "warrior" }, { "snare", "ranger" },
            { "play_dead", "thief" }, { "scapegoat", "witch" }, { "witch_pestilence", "witch" },
            { "blue_magic", "wizard" },
        };
        foreach (var kv in lockedTo)
        {
            var job = db.Get<JobJson>(kv.Value);
            bool onJobList = job.passives.Contains(kv.Key) || job.actives.Contains(kv.Key);
            // Both conditions must hold: the sigil is on the job's passives or actives, and
            // LockedSigilsOf for that job includes it.
            ctx.Check(onJobList && MetaProgression.LockedSigilsOf(kv.Value).Contains(kv.Key),
                $"{kv.Key} is on the {kv.Value}'s list and its Renown unlocks");
        }
        // The rank count is logged as detail so a mismatch shows the actual value.
        ctx.Check(MetaProgression.MaxRank == 16, "Renown has 16 ranks", MetaProgression.MaxRank.ToString());
        // Unlocks arrive one per rank, so a job with more sigils in its list than there are ranks
        // could never be fully unlocked.
        foreach (var job in db.JobDb.All)
            ctx.Check(MetaProgression.LockedSigilsOf(job.id).Count <= MetaProgression.MaxRank,
                $"{job.id}: no more locked sigils than Renown ranks",
                MetaProgression.LockedSigilsOf(job.id).Count.ToString());

        // The Warrior's list holds 25 sigils.
        var warrior = db.Get<JobJson>("warrior");
        // Passives and actives together count as the job's sigils, so 25 means, for example, 15
        // passives plus 10 actives.
        int warriorSigils = warrior.passives.Count + warrior.actives.Count;
        ctx.Check(warriorSigils == 25, "the Warrior has 25 sigils", warriorSigils.ToString());
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen()
            && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Jobs,
            10f, "the run opens on the party menu's Jobs page");
        if (!ctx.Passed) yield break;
        // The Jobs page is shown for the Warrior, giving the selected member that job if it lacks it.
        yield return ctx.WaitUntil(() => !FieldMenu.Instance.IsAnimating, 5f, "the page stops sliding");
        var menu = FieldMenu.Instance;
        var jobs = menu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
        var roster = menu.selectedEntry.partyMember;
        // If the selected member lacks the Warrior job, a level 1 instance with no points is added
        // to its roster; this change stays on the member, which is also the one passed to
        // CardChecks.
        var warriorJob = roster.AvailableJobs.FirstOrDefault(j => j.jobId == "warrior");
        if (warriorJob == null)
        {
            warriorJob = new JobInstance { jobId = "warrior", jobLevel = 1, jobPoints = 0 };
            roster.AvailableJobs.Add(warriorJob);
        }
        roster.currentJob = warriorJob;
        // Setting currentJob before ShowJobs makes the page rebuild its rows for the Warrior.
        jobs.ShowJobs(roster);
        // Three frames and a short wait let the spawned rows lay out before their heights are
        // read.
        yield return ctx.Frames(3);
        yield return ctx.Wait(0.3f);
        // Reads the panel's private row list by reflection; if the field is missing or not a
        // List<GameObject>, an empty list is used, so the check fails instead of throwing.
        var rowsAfterLock = (typeof(JobsPanel).GetField("spawnedSigilEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(jobs) as List<GameObject>) ?? new List<GameObject>();
        // The first row's height is used only for the log and check detail, and is 0 when no rows
        // exist.
        float rowH = rowsAfterLock.Count > 0 ? ((RectTransform)rowsAfterLock[0].transform).rect.height : 0f;
        // The threshold of 20 sits below the Warrior's 25 sigils, so the check fails only when
        // most of the list is missing.
        ctx.Check(rowsAfterLock.Count >= 20, "the Jobs page lists the Warrior's sigils",
            $"{rowsAfterLock.Count} rows, {rowH:F0} px each");
        ctx.Log($"Jobs page: {rowsAfterLock.Count} sigil rows at {rowH:F1} px (Warrior has {warriorSigils})");
        yield return ctx.Screenshot("sigils_j_jobs_page");

        // The opening field menu is closed before the detail card is built on its own canvas.
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        if (!ctx.Passed) yield break;

        // The detail card shows every sigil of the job and of the member, inside the card.
        yield return CardChecks(ctx, roster);
        if (!ctx.Passed) yield break;

        // A fresh party of four with no gear, passives or personality, each given only the sigils
        // under test.
        var expeditionState = ExpeditionState.Instance;
        // The expedition's party is replaced, so the battle uses these four members and not the
        // roster member changed above.
        expeditionState.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var members = expeditionState.party.PartyMembers.ToList();
        // A weapon with positive power and zero variance is chosen so that its Attack contribution
        // is exact and a notch shows as exactly +1; the result is null when no weapon qualifies.
        string notchWeapon = db.WeaponDb.All
            .Where(w => w.weaponPower > 0 && w.weaponPowerVariance == 0).Select(w => w.GetScopedId()).FirstOrDefault();
        ctx.Check(!string.IsNullOrEmpty(notchWeapon), "a weapon with no variance to notch", notchWeapon ?? "none");
        foreach (var m in members)
        {
            // Gear, known passives and personality are stripped so that only the sigils learned
            // below change stats or react in battle.
            m.Mainhand = null; m.Offhand = null; m.Chest = null; m.Helmet = null; m.RelicA = null; m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30f); m.SetBaseStat("lungs", 20f);
            // Notch counts are cleared from the member's fist key and the weapon's expedition
            // variable so the checks expecting a count of exactly 1 start from zero.
            m.persistentVariables.Remove("notches_fists");
        }
        expeditionState.ClearExpeditionVar($"notches_{notchWeapon}");
        var fist = members[0];                 // wields the notched weapon; Notches and Anvil
        var fistM = members[1];                // bare fists; Notches, Back for More and Blue Magic
        var backMem = members[2];              // Requiem
        var requiemCaster = members[3];        // snares, plays dead and throws needles
        fist.Mainhand = notchWeapon;
        fist.LearnPassive("notches");
        fist.LearnPassive("anvil");
        fistM.LearnPassive("notches");
        fistM.LearnPassive("back_for_more");
        fistM.LearnPassive("blue_magic");
        backMem.LearnPassive("requiem");
        // HP and MP are refilled after the base stat changes, because maxhp and maxmp are read
        // only now.
        foreach (var m in members) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // Maps a party member to its battle unit; First throws if the member has no unit on the
        // field.
        BattleUnit Of(PartyMember m) => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
        BattleUnit fistU = Of(fist), fistMU = Of(fistM);
        BattleUnit backMemU = Of(backMem), reqU = Of(requiemCaster);
        var goblins = bc.enemyUnits.Cast<BattleEnemy>().Where(e => e.IsAlive()).Cast<BattleUnit>().ToList();
        // Check returns its result, so a count other than six ends the scenario here.
        if (!ctx.Check(goblins.Count == 6, "six goblins", goblins.Count.ToString())) yield break;

        // The goblins get huge HP, no evasion and a long stun, so only the scripted actions below
        // change the fight.
        foreach (var g in goblins)
        {
            // The flat modifiers are applied before CurrHP is set to MaxHP, so each goblin starts
            // with the raised maximum full.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("magicevade", -1000f, StatModifierType.Flat, "harness");
            g.CurrHP = g.MaxHP;
            // With no barrier, every hit shows up directly as lost CurrHP, which the damage
            // comparisons below rely on.
            g.barrier = 0f;
            yield return Stun(ctx, bc, g);
            if (Broke(ctx)) yield break;
            // Any action a goblin was charging is dropped so it cannot go off during the scripted
            // steps.
            g.PendingCharge = null;
        }
        // The party never crits and never misses.
        foreach (var m in new[] { fistU, fistMU, backMemU, reqU })
        {
            // With crits and misses removed, two swings by the same member on the same row can be
            // compared exactly.
            m.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness");
            m.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness");
        }
        ctx.Log("goblins: " + string.Join(", ", goblins.Select(g => $"{g.UnitName}@{g.Position.Column},{g.Position.Row}")));
        // Attack is recorded before any kill, as the baseline for the +1 notch checks.
        float notched = fistU.GetFinalStat("mhandattack");
        float initiate = fistMU.GetFinalStat("mhandattack");

        // Notches: a kill with a weapon notches it, +1 Attack for whoever wields it; a bare-handed
        // kill notches the member's fists.
        var backCol1 = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 1 && e.Position.Row == 2);
        var backCol0 = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 0 && e.Position.Row == 2);
        if (!ctx.Check(backCol1 != null && backCol0 != null, "goblins at the back of both lanes")) yield break;

        // One HP makes a single attack a kill, which is what triggers Notches.
        backCol1.CurrHP = 1f;
        yield return Exec(ctx, bc, fistU, "attack", backCol1);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => !backCol1.IsAlive(), 5f, "the weapon fells a goblin");
        yield return ctx.Wait(0.5f);
        // The weapon's notch count is kept on the expedition under "notches_" plus the weapon's
        // scoped id, not on the member.
        var quiver = expeditionState.GetExpeditionVars($"notches_{notchWeapon}");
        ctx.Check(quiver.Type == MoonSharp.Interpreter.DataType.Number && (int)quiver.Number == 1,
            "Notches: the kill notches the weapon", quiver.ToPrintString());
        ctx.Check(Mathf.Approximately(fistU.GetFinalStat("mhandattack"), notched + 1f),
            "its holder's Attack is 1 higher", $"{notched} -> {fistU.GetFinalStat("mhandattack")}");
        // The weapon is put on another member and removed again; the Attack difference must be its
        // power plus the notch, for example power 8 gives 9. The Mainhand is set back to null so
        // this member stays bare-handed for the swings that follow.
        backMem.Mainhand = notchWeapon;
        float held = backMemU.GetFinalStat("mhandattack");
        backMem.Mainhand = null;
        float bare = backMemU.GetFinalStat("mhandattack");
        var shaftDef = db.Get<WeaponJson>(notchWeapon);
        ctx.Check(Mathf.Approximately(held - bare, shaftDef.weaponPower + 1f), "anyone else wielding it gets the notch too",
            $"{bare} bare, {held} with it (power {shaftDef.weaponPower})");

        backCol0.CurrHP = 1f;
        yield return Exec(ctx, bc, fistMU, "attack", backCol0);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => !backCol0.IsAlive(), 5f, "bare fists fell a goblin");
        yield return ctx.Wait(0.5f);
        // A bare-handed notch is kept in the member's own persistentVariables under
        // "notches_fists", and its Attack must rise by exactly 1.
        ctx.Check(Mathf.Approximately(fistMU.GetFinalStat("mhandattack"), initiate + 1f)
            && fistM.persistentVariables.TryGetValue("notches_fists", out var fistQuiver) && (int)fistQuiver.Number == 1,
            "Notches: a bare-handed kill notches the fists", $"{initiate} -> {fistMU.GetFinalStat("mhandattack")}");

        // Anvil: a foe changing rows takes one free Attack from the Anvil member. One swing on a
        // middle-row goblin and one on a front-row goblin are measured first to compare against.
        var midCol0 = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 0 && e.Position.Row == 1);
        var backCol0b = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 0 && e.Position.Row == 0);
        var backCol1b = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 1 && e.Position.Row == 0);
        var mid1 = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive() && e.Position.Column == 1 && e.Position.Row == 1);
        if (!ctx.Check(midCol0 != null && backCol0b != null && backCol1b != null && mid1 != null, "four goblins left in place")) yield break;
        // anvilHit is one ordinary swing on a row 1 goblin and gapHit one on a row 0 goblin;
        // Anvil's free swings are compared against these, which holds only if swing damage depends
        // on the target's row and not on when the swing happens.
        float anvilHit = 0f, gapHit = 0f;
        float was = mid1.CurrHP;
        yield return Exec(ctx, bc, fistU, "attack", mid1);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        anvilHit = was - mid1.CurrHP;
        ctx.Check(anvilHit > 0f, "the Anvil member's swing lands", anvilHit.ToString());
        was = backCol1b.CurrHP;
        yield return Exec(ctx, bc, fistU, "attack", backCol1b);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        gapHit = was - backCol1b.CurrHP;

        float row1Was = mid1.CurrHP;
        // The row change is made directly, and the onRowChange hook is then dispatched by hand
        // with old row 1 and new row 2 so that Anvil reacts.
        mid1.ChangeRow(2);
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onRowChange", mid1, 1, 2), "a goblin is pushed back a row");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        // The damage taken from the push is compared with the swing measured while this goblin
        // stood in row 1.
        ctx.Check(Mathf.Approximately(row1Was - mid1.CurrHP, anvilHit), "Anvil: a foe changing rows takes one free Attack",
            $"{row1Was - mid1.CurrHP} (one swing is {anvilHit})");

        // A front-row goblin falls, the one behind steps up into its place, and Anvil swings at it.
        float stepperHp = midCol0.CurrHP;
        // Killing the row 0 goblin in column 0 should let the goblin behind it step up into row 0,
        // which triggers Anvil without any manual hook call.
        backCol0b.CurrHP = 1f;
        yield return Exec(ctx, bc, fistMU, "attack", backCol0b);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => midCol0.Position.Row == 0, 8f, "the goblin behind steps up");
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => midCol0.CurrHP < stepperHp, 5f, "Anvil swings at it", false);
        yield return ctx.Wait(0.4f);
        // The step-up swing is compared with gapHit, the swing measured on a row 0 goblin.
        ctx.Check(Mathf.Approximately(stepperHp - midCol0.CurrHP, gapHit),
            "Anvil: so does a foe stepping up into a fallen foe's place (one swing, front row)",
            $"{stepperHp - midCol0.CurrHP} (one front-row swing is {gapHit})");

        // Back for More: the member's first fall and revive in a battle gives +1 base Arms, the
        // second gives nothing more.
        float arms0 = fistM.GetBaseStat("arms");
        // Both passes compare against arms0 + 1, so the first revive must add 1 and the second
        // must leave base Arms unchanged.
        for (int revive = 1; revive <= 2; revive++)
        {
            // One HP and no barrier make the ally's hundred_needles a sure fall.
            fistMU.CurrHP = 1f; fistMU.barrier = 0f;
            yield return Exec(ctx, bc, fistU, "hundred_needles", fistMU);
            if (Broke(ctx)) yield break;
            yield return ctx.WaitUntil(() => !fistMU.IsAlive(), 5f, $"the Back for More member falls ({revive})");
            if (Broke(ctx)) yield break;
            yield return Exec(ctx, bc, backMemU, "revive", fistMU);
            if (Broke(ctx)) yield break;
            yield return ctx.WaitUntil(() => fistMU.IsAlive(), 5f, $"and is revived ({revive})");
            if (Broke(ctx)) yield break;
            // FlushRevives is run so revive effects resolve before base Arms is read.
            yield return Run(ctx, bc, bc.FlushRevives(), "the revive is heard");
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.3f);
            ctx.Check(Mathf.Approximately(fistM.GetBaseStat("arms"), arms0 + 1f),
                revive == 1 ? "Back for More: the first revive gives +1 base Arms" : "the second revive that battle gives nothing more",
                $"{arms0} -> {fistM.GetBaseStat("arms")}");
        }

        // Bar Fight: two members start a brawl on one goblin; after that, an Attack on it draws one
        // swing from each brawler other than the attacker. Each member's lone swing is measured first.
        var brawlTarget = backCol1b;
        var attackers = new[] { fistU, backMemU, fistMU };
        var swungOnBrawlTarget = new Dictionary<BattleUnit, float>();
        // Each member's lone swing on the brawl target is recorded, so the expected brawl totals
        // can be added up from these figures.
        foreach (var m in attackers)
        {
            was = brawlTarget.CurrHP;
            yield return Exec(ctx, bc, m, "attack", brawlTarget);
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.3f);
            swungOnBrawlTarget[m] = was - brawlTarget.CurrHP;
        }
        ctx.Log("swings on the brawl target: " + string.Join(", ", swungOnBrawlTarget.Select(kv => $"{kv.Key.UnitName} {kv.Value}")));
        yield return Exec(ctx, bc, fistU, "bar_fight", brawlTarget);
        if (Broke(ctx)) yield break;
        yield return Exec(ctx, bc, backMemU, "bar_fight", brawlTarget);
        if (Broke(ctx)) yield break;
        // Each brawler's Bar Fight leaves its own status on the goblin.
        int brawlStacks = System.Linq.Enumerable.Count(brawlTarget.member.GetAllActiveStatuses(), s => s.Header.Id == "bar_fight");
        ctx.Check(brawlStacks == 2, "Bar Fight: two Warriors each keep a brawl going on one goblin", brawlStacks.ToString());
        was = brawlTarget.CurrHP;
        yield return Exec(ctx, bc, fistMU, "attack", brawlTarget);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(1.5f);
        // The expected total is the attacker's own swing plus one from each brawler; for example
        // swings of 12, 15 and 9 give 36.
        float intoBrawl = swungOnBrawlTarget[fistMU] + swungOnBrawlTarget[fistU] + swungOnBrawlTarget[backMemU];
        ctx.Check(Mathf.Approximately(was - brawlTarget.CurrHP, intoBrawl),
            "a third member's Attack draws one swing from each brawler", $"{was - brawlTarget.CurrHP} (want {intoBrawl})");
        was = brawlTarget.CurrHP;
        yield return Exec(ctx, bc, fistU, "attack", brawlTarget);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(1.5f);
        // When a brawler attacks, only the other brawler joins, so the total is two swings; a
        // third swing would mean a response set off another response.
        float fromTarget = swungOnBrawlTarget[fistU] + swungOnBrawlTarget[backMemU];
        ctx.Check(Mathf.Approximately(was - brawlTarget.CurrHP, fromTarget),
            "a brawler's own Attack draws one swing from the other, and nothing loops", $"{was - brawlTarget.CurrHP} (want {fromTarget})");
        yield return ctx.Screenshot("sigils_j_bar_fight");

        // Snare: marks the target's row; a foe moving into it is Stunned and the snare is spent.
        var snareTarget = System.Linq.Enumerable.FirstOrDefault(bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()), e => e.Position.Column == 0 && e.Position.Row == 0);
        // mid1 was pushed to row 2 in the Anvil step, which is why its row is checked as 2 here.
        var mover = mid1;
        if (!ctx.Check(snareTarget != null && mover != null && mover.Position.Row == 2, "a snare target and a goblin to move")) yield break;
        yield return Exec(ctx, bc, reqU, "snare", snareTarget);
        if (Broke(ctx)) yield break;
        ctx.Check(snareTarget.member.HasStatus("snared"), "Snare marks the target's row");
        // The goblin is moved into row 0, the snared target's row, and the hook is dispatched with
        // rows 2 and 0.
        mover.ChangeRow(0);
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onRowChange", mover, 2, 0), "a goblin moves into the snared row");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(mover.member.HasStatus("stun") && !snareTarget.member.HasStatus("snared"),
            "Snare: it's Stunned and the snare is spent", $"{Statuses(mover)} / {Statuses(snareTarget)}");

        // Scapegoat: damage dealt to another goblin lands on the scapegoat too; with two
        // scapegoats, each takes one share.
        var sheeted = snareTarget;
        var drawer = brawlTarget;
        var caster = mover;
        yield return Exec(ctx, bc, backMemU, "scapegoat", sheeted);
        if (Broke(ctx)) yield break;
        was = sheeted.CurrHP;
        yield return Exec(ctx, bc, reqU, "hundred_needles", caster);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.8f);
        // The scapegoat's HP loss from a hit on another goblin is kept as one share for the
        // two-scapegoat comparison.
        float share = was - sheeted.CurrHP;
        ctx.Check(share > 0f, "Scapegoat: another goblin's damage lands on the scapegoat too", share.ToString());
        yield return Exec(ctx, bc, backMemU, "scapegoat", drawer);
        if (Broke(ctx)) yield break;
        was = sheeted.CurrHP;
        float drawerWas = drawer.CurrHP;
        yield return Exec(ctx, bc, reqU, "hundred_needles", caster);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(1f);
        // With two scapegoats, the first must lose exactly one share again, not more, and the
        // second must lose something.
        ctx.Check(Mathf.Approximately(was - sheeted.CurrHP, share) && drawerWas - drawer.CurrHP > 0f,
            "two scapegoats each take it once, never each other's share",
            $"{was - sheeted.CurrHP} and {drawerWas - drawer.CurrHP} (one share {share})");

        // Play Dead: the user lies down and can't be targeted, and "when an ally falls" effects go
        // off. Protect and Shell are cleared first so that Requiem's are the ones seen.
        foreach (var m in bc.playerUnits.Cast<BattleUnit>())
            foreach (var id in new[] { "protect", "shell" })
                if (m.member.HasStatus(id))
                    yield return Run(ctx, bc, m.member.BattleRemoveStatus(
                        m.member.GetAllActiveStatuses().First(s => s.Header.Id == id), m, false, true, StatusEndReason.Removed), $"clear {id}");
        yield return Exec(ctx, bc, reqU, "play_dead", reqU);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(reqU.member.HasStatus("playing_dead") && reqU.IsAlive(), "Play Dead: the Thief lies down, still alive", Statuses(reqU));
        // TargetingRule.Any is used, so the unit must be refused as a hover target under the
        // broadest rule.
        ctx.Check(!bc.IsValidHoverTarget(reqU, TargetingRule.Any), "and can't be targeted");
        // backMem learned Requiem, so it is the one expected to gain Protect and Shell when Play
        // Dead counts as an ally falling.
        ctx.Check(backMemU.member.HasStatus("protect") && backMemU.member.HasStatus("shell"),
            "every \"when an ally falls\" effect goes off (Requiem)", Statuses(backMemU));
        yield return ctx.Screenshot("sigils_j_play_dead");
        // onTurnStart is dispatched directly for the Thief rather than waiting for its real turn.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onTurnStart", reqU), "the Thief's next turn opens");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(!reqU.member.HasStatus("playing_dead"), "and gets up as it does", Statuses(reqU));

        // Pestilence on every living goblin, then a Cure on a Rotting one hurts it.
        var rotten = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        yield return ExecAt(ctx, bc, backMemU, "witch_pestilence", rotten);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(rotten.All(g => g.member.HasStatus("rot")), "Pestilence: every goblin Rots",
            string.Join("; ", rotten.Select(Statuses)));
        // The first goblin in the list receives the Cure, and its HP must drop rather than rise.
        var dispelTarget = rotten[0];
        float dispelWas = dispelTarget.CurrHP;
        yield return Exec(ctx, bc, backMemU, "cure", dispelTarget);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.6f);
        ctx.Check(dispelTarget.CurrHP < dispelWas, "and a Cure on a Rotting goblin hurts it",
            $"{dispelWas} -> {dispelTarget.CurrHP}");

        // Blue Magic: a spell the member doesn't know, cast by a goblin, is learned for the battle.
        string castId = new[] { "ice_shard", "fireball", "chain_lightning", "poison", "weaken" }
            .FirstOrDefault(id => !fistM.AllKnownActions.TryGetValue(id, out var a) || !a.learned);
        if (!ctx.Check(castId != null, "a Spell the Blue Magic member doesn't know")) yield break;
        // The spell is built as a temporary ability of the scapegoat goblin and cast at the other
        // member, so the Blue Magic member only watches it.
        var steal = ActionInstance.FromTemporaryAbility(db.GetAction(castId), sheeted);
        steal.IsImmediate = true;
        steal.SetTargets(new List<BattleUnit> { fistU });
        yield return Run(ctx, bc, CastAndObserve(bc, steal), $"a goblin casts {castId}");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        // The spell must now be known as temporary and active, meaning it was learned only for
        // this battle.
        ctx.Check(fistM.AllKnownActions.TryGetValue(castId, out var learned) && learned.isTemporary && learned.isActive,
            $"Blue Magic: {castId} is learned for the battle");
    }

    // Casts an enemy action and lets the enemy action observers see it.
    static IEnumerator CastAndObserve(BattleController bc, ActionInstance action)
    {
        // Unlike ExecAt, no onPreExecute hook is fired; after execution, the enemy action
        // observers also run, the path through which a party member can react to an enemy's cast.
        yield return bc.PrechargeAction(action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { action });
        yield return bc.RunEnemyActionObservers(action);
    }

    // Stuns a unit for 99 turns with the stun that doesn't diminish.
    static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        // A 99-turn non-diminishing stun outlasts every step of the scenario; it is applied with
        // the current unit as its source and 10 seconds allowed.
        var s = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(s, unit, bc.currentUnit, showCombatText: true),
            $"{unit.UnitName} is stunned", seconds: 10f);
    }

    // Shows a detail card on its own canvas, first for the Warrior's job, then for the member
    // with up to 40 more passives learned, and checks that every sigil is shown and fits.
    static IEnumerator CardChecks(HarnessContext ctx, PartyMember member)
    {
        // The card gets its own overlay canvas with sorting order 5000 and 1920x1080 reference
        // scaling, matched halfway between width and height; the finally block destroys the canvas
        // when the iterator finishes or is disposed.
        var canvasGo = new GameObject("Harness Card Canvas", typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
        var canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5000;
        var scaler = canvasGo.GetComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        try
        {
            var card = EventDetailCard.Create(canvasGo.transform, null);
            RectTransform cardRect = card.Rect;
            // The card fills 0.49 to 0.96 of the width and 0.10 to 0.75 of the height, and zero
            // offsets make it fit those anchors exactly.
            cardRect.anchorMin = new Vector2(0.49f, 0.10f);
            cardRect.anchorMax = new Vector2(0.96f, 0.75f);
            cardRect.offsetMin = cardRect.offsetMax = Vector2.zero;
            // Canvases are updated before the card is filled, so its rect has its final size.
            Canvas.ForceUpdateCanvases();

            card.ShowJob(member, "warrior");
            yield return ctx.Frames(3);
            // At least 25 cells are expected, matching the Warrior's 25 sigils.
            CheckCard(ctx, card, "the job preview", 25);
            yield return ctx.Screenshot("sigils_j_card_job");

            var db = GameDatabase.Instance;
            int learned = 0;
            // Passives are taught from every job's list until 40 new ones are learned; ids that
            // don't load or are already known are skipped, so fewer than 40 are taught if not
            // enough remain.
            foreach (var job in db.JobDb.All)
                foreach (string id in job.passives)
                    if (learned < 40 && db.GetPassive(id) != null && !member.AllKnownPassives.ContainsKey(id))
                    { member.LearnPassive(id); learned++; }
            card.ShowUnit(member);
            yield return ctx.Frames(3);
            CheckCard(ctx, card, "the member card", 40);
            yield return ctx.Screenshot("sigils_j_card_member");
        }
        finally { UnityEngine.Object.Destroy(canvasGo); }
    }

    /// <summary>
    /// Runs three checks on one card: no overflow label, enough grid cells, and a grid tall enough
    /// to fit inside the card's bottom edge.
    /// </summary>
    static void CheckCard(HarnessContext ctx, EventDetailCard card, string what, int atLeast)
    {
        // Inactive children are included, so a hidden overflow label still counts.
        var texts = card.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text).ToList();
        // A leading space in " more" marks the "+N more" label; the detail lists every text
        // containing "more" to show what matched.
        bool overflowed = texts.Any(t => t != null && t.Contains(" more"));
        ctx.Check(!overflowed, $"{what} never says \"+N more\"",
            string.Join(" | ", texts.Where(t => t != null && t.Contains("more"))));

        // The last GridLayoutGroup under the card is taken as the sigil grid, and each of its
        // children counts as one cell.
        var grid = card.GetComponentsInChildren<UnityEngine.UI.GridLayoutGroup>(true).LastOrDefault();
        int cells = grid != null ? grid.transform.childCount : 0;
        ctx.Check(cells >= atLeast, $"{what} shows every sigil", $"{cells} cells, {grid?.constraintCount} columns, cell {grid?.cellSize}");

        RectTransform cardRect = card.Rect, gridRect = grid != null ? grid.transform as RectTransform : null;
        if (gridRect != null)
        {
            var g = new Vector3[4]; gridRect.GetWorldCorners(g);
            var c = new Vector3[4]; cardRect.GetWorldCorners(c);
            // At least one column is assumed, so an unconstrained grid cannot cause a divide by
            // zero.
            int columns = Mathf.Max(1, grid.constraintCount);
            // Needed height is rows × cell height × the card's world scale; for example 25 cells
            // in 6 columns make 5 rows, and at 40 px and scale 0.5 that is 100 units.
            float need = UnityEngine.Mathf.Ceil(cells / (float)columns) * grid.cellSize.y * ((Transform)cardRect).lossyScale.y;
            // Corner 1 is the grid's top-left and corner 0 the card's bottom-left; the grid's top
            // minus the needed height must not fall below the card's bottom, with 1 unit of slack.
            ctx.Check(g[1].y - need >= c[0].y - 1f, $"{what}: the sigils fit inside the card",
                    $"grid {g[1].y - need:F0} vs card bottom {c[0].y:F0}");
        }
    }

    /// <summary>
    /// Joins the ids of the unit's active statuses, used as detail text in checks.
    /// </summary>
    static string Statuses(BattleUnit unit) => string.Join(", ", unit.member.GetAllActiveStatuses().Select(s => s.Header.Id));

    // Runs a routine on the battle controller and waits until it has finished.
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        // The routine runs as a coroutine of the battle controller, and the flag is set only after
        // it completes; if the wait times out, the failed step is recorded while the routine keeps
        // running.
        bool done = false;
        IEnumerator RunFlag()
        {
            yield return routine;
            done = true;
        }
        bc.StartCoroutine(RunFlag());
        yield return ctx.WaitUntil(() => done, seconds, name);
    }

    // Casts an action as a one-off temporary ability of the caster, precharged and with its
    // execution hooks.
    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target) =>
        ExecAt(ctx, bc, caster, actionId, new List<BattleUnit> { target });
    /// <summary>
    /// Each call builds a fresh temporary ability of the caster, marked immediate. It runs
    /// precharge, onPreExecute, execution and onActionExecuted in that order, with a 20 second
    /// limit.
    /// </summary>
    static IEnumerator ExecAt(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, List<BattleUnit> targets)
    {
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(targets);
        IEnumerator Cast()
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }
        // The first target is used only in the step name; an empty target list throws here.
        BattleUnit first = targets[0];
        yield return Run(ctx, bc, Cast(), $"{caster.UnitName} uses {actionId} on {first.UnitName}", 20f);
    }
}
