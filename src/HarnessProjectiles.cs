/*
 * Runs the projectile and effect scenario as a coroutine. Scenario checks the art catalogue,
 * starts a run, builds a party, enters the first battle, pads every unit's HP, then runs four
 * stages in a fixed order: a half-speed Fireball sampled frame by frame, a Lua script against the
 * helper library, every entry of Actions cast through Cast, and the two galleries. After each
 * stage it stops once ctx.Passed is false. Live finds effect sprites by their name prefixes, and
 * Body gives a unit's sprite centre, which the flight checks measure positions against.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Action-driven projectiles and effects.
///
/// Every projectile and burst art loads. A Fireball cast at half speed is
/// sampled across its flight: it leaves from the caster, travels steadily
/// toward the target, is flipped to face left, animates, hits when it
/// arrives and lands with a fire burst, leaving nothing on the field.
///
/// The Lua helpers return their flight and effect lengths and the blocking
/// ones wait for them. Every action runs to the end without errors and
/// fires a projectile. Two screenshot galleries show every flight together
/// and every burst looping.
/// </summary>
public static class HarnessProjectiles
{
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Keys checked in the catalogue and launched once each in the projectile gallery, where a
    /// key's index also picks its source unit and its direction.
    /// </summary>
    private static readonly string[] Projectiles =
    {
        "fireball", "ice_shard", "arrow", "arcane_bolt", "shadow_bolt", "chaos_bolt", "drain_orb", "spark"
    };

    /// <summary>
    /// Keys checked in the catalogue and played together in the burst gallery, one burst per unit.
    /// </summary>
    private static readonly string[] Bursts =
    {
        "fire_burst", "ice_burst", "magic_burst", "dark_burst", "spark_burst"
    };

    /// <summary>The actions to fire, and whether an enemy casts them.</summary>
    private static readonly (string actionId, bool fromEnemy)[] Actions =
    {
        ("fireball", false), ("ice_shard", false), ("chaos_bolt", false), ("drain", false),
        ("chain_lightning", false), ("kill_shot", false), ("pinning_shot", false),
        ("quiver_dump", false), ("parthinian", false), ("attack", false),
        ("ohandattack", false), ("arcane_bolt", true), ("shadow_bolt", true), ("scorch", true)
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Catalogue: every key resolves to frames.
        foreach (string effect in Projectiles.Concat(Bursts))
        {
            BattleEffectStrip strip = BattleEffectLibrary.Get(effect);
            ctx.Check(strip != null && strip.Frames.Length > 0, $"effect art '{effect}' loads",
                      strip == null
                          ? "missing"
                          : $"{strip.Frames.Length} frames of {strip.Frames[0].rect.width}x{strip.Frames[0].rect.height} " +
                            $"at {strip.Fps} fps, impact '{strip.Info.impact}'");
        }
        // Stops before any run starts if some art failed to load, since every later stage draws
        // these keys.
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        GameplayOptions options = MasterSettings.Instance.gameplayOptions;
        options.instantEnemyTurns = true;

        ExpeditionState state = ExpeditionState.Instance;
        // Replaces the party with a simulated one; each member then learns Fireball and is filled
        // to its final max HP and MP before the battle starts.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (PartyMember member in state.party.PartyMembers)
        {
            member.LearnActive("fireball");
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;

        // Boost every live unit's HP so the casts never end the battle.
        foreach (BattleUnit unit in bc.enemyUnits.Cast<BattleUnit>().Concat(bc.playerUnits.Cast<BattleUnit>()))
        {
            // CurrHP is set after the flat modifier is added, so it takes the raised MaxHP.
            unit.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            unit.CurrHP = unit.MaxHP;
        }
        // The first living player and the first living enemy serve as caster and target for both
        // the Fireball and the Lua stages.
        BattleUnit caster = bc.playerUnits.Cast<BattleUnit>().First(p => p.IsAlive());
        BattleUnit target = bc.enemyUnits.Cast<BattleUnit>().First(e => e.IsAlive());
        ctx.Check(BattleStage.ViewFor(caster) != null && BattleStage.ViewFor(target) != null,
                  "caster and target have views");

        // Half speed: the flight has to be long enough to sample and shoot.
        float speedBefore = options.animationSpeed;
        // The finally puts back the animation speed that was set before, even if SlowFireball
        // stops early, so the later stages run at that speed.
        try
        {
            yield return SlowFireball(ctx, bc, caster, target, options);
        }
        finally
        {
            options.animationSpeed = speedBefore;
        }
        if (!ctx.Passed) yield break;

        yield return LuaHelpers(ctx, caster, target);
        if (!ctx.Passed) yield break;

        yield return EveryAction(ctx, bc);
        if (!ctx.Passed) yield break;

        yield return Gallery(ctx, bc);
    }

    /// <summary>Cast at half speed; sample the flight, check its path, its
    /// timing and the burst it lands with. The cast is immediate, so it never
    /// waits on the player's turn.</summary>
    private static IEnumerator SlowFireball(HarnessContext ctx, BattleController bc,
                                            BattleUnit caster, BattleUnit target, GameplayOptions options)
    {
        options.animationSpeed = 0.5f;
        // Treats the Fireball's flight as 0.5 seconds at normal speed, stretched by 1/speed: at
        // speed 0.5 this gives 1 second.
        float expected = 0.5f / options.animationSpeed;

        float hpBefore = target.CurrHP;
        int errorsBefore = ctx.Errors.Count;
        List<Vector3> positions = new List<Vector3>();
        HashSet<Sprite> sprites = new HashSet<Sprite>();
        // Starts true and is ANDed with each sample's flipX, so a single unflipped frame makes it
        // false.
        bool flippedForLeft = true;

        float start = Time.time;
        // Times are seconds since start; null means the event has not been seen yet.
        float? firstSeen = null, lastSeen = null, burstAt = null, hitAt = null;
        Vector3 burstPos = Vector3.zero, casterBody = Vector3.zero, targetBody = Vector3.zero;
        bool shotMid = false, shotBurst = false;

        // Only the first fireball found is followed; once it disappears, trackedGone keeps any
        // later fireball from being picked up.
        SpriteRenderer tracked = null;
        bool trackedGone = false;
        bool done = false;
        // Runs on the battle controller, so this loop samples the flight each frame while the cast
        // goes on; Cast's callback sets done.
        bc.StartCoroutine(Cast(bc, "fireball", caster, target, () => done = true));

        // The 40-second cap keeps a stuck cast from holding the loop forever, and the check after
        // the loop reports it.
        while (!done && Time.time - start < 40f)
        {
            float t = Time.time - start;
            // A destroyed Unity object compares equal to null, so tracked turning null after
            // firstSeen is set means the sprite was removed.
            if (!trackedGone && tracked == null)
            {
                if (firstSeen != null)
                {
                    // The tracked sprite was seen and is gone now.
                    trackedGone = true;
                }
                else
                {
                    tracked = Live("Projectile:fireball").FirstOrDefault();
                    // The caster's centre is taken when the sprite first appears, for the
                    // departure check.
                    if (tracked != null) casterBody = Body(caster);
                }
            }
            SpriteRenderer sprite = trackedGone ? null : tracked;
            if (sprite != null)
            {
                firstSeen ??= t;
                lastSeen = t;
                // Re-read on every sample, so after the loop it holds the target's centre at the
                // last flight frame.
                targetBody = Body(target);
                positions.Add(sprite.transform.position);
                sprites.Add(sprite.sprite);
                flippedForLeft &= sprite.flipX;
                // One mid-flight screenshot, at 45% of the expected flight after first sight: 0.45
                // s in for a 1-second flight.
                if (!shotMid && t - firstSeen.Value >= expected * 0.45f)
                {
                    shotMid = true;
                    yield return ctx.Screenshot("fireball_in_flight");
                }
            }
            // Searched for only until first found, so burstAt and burstPos keep the burst's first
            // frame.
            SpriteRenderer burst = burstAt == null ? Live("Effect:fire_burst").FirstOrDefault() : null;
            if (burst != null)
            {
                burstAt = t;
                burstPos = burst.transform.position;
            }
            // The hit time is the first frame on which the target's HP is below its value from
            // before the cast.
            if (hitAt == null && target.CurrHP < hpBefore) hitAt = t;
            // The burst screenshot comes just over 0.1 s after the burst first appears.
            if (!shotBurst && burstAt != null && t - burstAt.Value > 0.1f)
            {
                shotBurst = true;
                yield return ctx.Screenshot("fireball_burst");
            }
            yield return null;
        }

        ctx.Check(done, "the Fireball cast finishes", $"{Time.time - start:0.00}s");
        ctx.Check(firstSeen != null, "a fireball sprite flies");
        // A non-null firstSeen means at least one sample exists, which the position and lastSeen
        // reads below need.
        if (!ctx.Passed) yield break;
        float flight = lastSeen.Value - firstSeen.Value;
        // A 1.0 s expected flight passes for any measured flight strictly between 0.8 and 1.2 s.
        ctx.Check(Mathf.Abs(flight - expected) < 0.2f, $"it flies for about {expected:0.0}s at half speed", $"{flight:0.000}s");
        ctx.Check(Vector3.Distance(positions[0], casterBody) < 0.2f, "it leaves from the caster",
                  $"first {positions[0]}, caster body {casterBody}");
        // Converting to Vector2 drops z, so only the on-screen position is compared; the departure
        // check above uses the full Vector3 distance.
        ctx.Check(Vector2.Distance(positions[positions.Count - 1], (Vector2)targetBody) < 0.12f, "its last sample is at the target",
                  $"last {positions[positions.Count - 1]}, target body {targetBody}");
        ctx.Check(burstAt != null && Vector2.Distance(burstPos, (Vector2)targetBody) < 0.04f,
                  "it lands on the target's body", $"burst at {burstPos}, target body {targetBody}");
        // Leftward means the first x is greater than the last; Monotonic then requires every
        // sample to close in on the last one.
        ctx.Check(positions[0].x > positions[positions.Count - 1].x && Monotonic(positions),
                  "it travels steadily left toward the enemy");
        ctx.Check(flippedForLeft, "the art (drawn facing right) is flipped to face left");
        ctx.Check(sprites.Count > 1, "its frames animate", $"{sprites.Count} frames seen");
        // A hit up to 0.02 s before the last flight sample still passes; an earlier hit fails.
        ctx.Check(hitAt != null && hitAt.Value >= lastSeen.Value - 0.02f,
                  "the hit lands when it arrives, not before", $"last in flight {lastSeen:0.000}s, hit {hitAt?.ToString("0.000") ?? "never"}");
        ctx.Check(burstAt != null && burstAt.Value >= lastSeen.Value - 0.02f,
                  "a fire burst plays where it lands", $"burst at {burstAt?.ToString("0.000") ?? "never"}");
        // Only errors logged since this stage began count, found by skipping the count recorded
        // before the cast.
        ctx.Check(ctx.Errors.Count == errorsBefore, "no errors",
                  string.Join(" | ", ctx.Errors.Skip(errorsBefore)));
        ctx.Notes.Add($"fireball: {positions.Count} samples, flight {flight:0.000}s, hit at {hitAt:0.000}s, burst at {burstAt:0.000}s");

        // After 1.5 s, any active renderer named Projectile: or Effect: fails the check; Live("")
        // lists them all in the detail.
        yield return ctx.Wait(1.5f);
        ctx.Check(!Live("Projectile:").Any() && !Live("Effect:").Any(), "nothing is left on the field afterwards",
                  string.Join(", ", Live("").Select(r => r.name)));
    }

    /// <summary>Runs a script against the helper library: the lengths the
    /// helpers return, and that the blocking ones wait for their flight and
    /// effect.</summary>
    private static IEnumerator LuaHelpers(HarnessContext ctx, BattleUnit caster, BattleUnit target)
    {
        // The chunk returns a function, so RunLua can call it with the wrapped caster and target;
        // its first launch goes from the target back to the caster, and that arcane_bolt is the
        // one the loop below watches.
        Script script = LuaEnvironment.CreateConfiguredScript();
        DynValue chunk = script.DoString(@"
            return function(caster, target)
                local helper = require('helper')
                local out = {}
                out.flight = helper.launchProjectile(target, caster, 'arcane_bolt', { duration = 0.4, arc = 0.1, tint = { 1, 0.8, 0.8 } })
                out.missing = helper.launchProjectile(caster, target, 'no_such_effect', nil)
                out.burst = helper.playEffect(target, 'magic_burst', { scale = 2, loops = 2 })
                helper.waitForProjectile(caster, { target }, 'ice_shard', { impact = false })
                helper.waitForEffect(caster, 'spark_burst')
                out.done = true
                return out
            end");
        // Wraps the units for the Lua function's two parameters.
        DynValue casterArg = DynValue.FromObject(script, BattleUnitLua.For(caster));
        DynValue targetArg = DynValue.FromObject(script, BattleUnitLua.For(target));

        int errorsBefore = ctx.Errors.Count;
        DynValue result = DynValue.Nil;
        bool done = false;
        float start = Time.time;

        // Watch the enemy-bound shot while it flies: it comes from an enemy,
        // so it is drawn unflipped.
        bool sawEnemyBolt = false, boltFacesRight = true;
        // RunLua's result callback stores the returned table and sets done; the loop watches the
        // arcane bolt each frame until then, for at most 10 s.
        LuaExecutor.Instance.StartCoroutine(LuaExecutor.Instance.RunLua(
            chunk, script, r => { result = r; done = true; }, null, casterArg, targetArg));
        while (!done && Time.time - start < 10f)
        {
            SpriteRenderer bolt = Live("Projectile:arcane_bolt").FirstOrDefault();
            if (bolt != null)
            {
                sawEnemyBolt = true;
                // ANDed across frames, so any flipped frame of the bolt fails the check.
                boltFacesRight &= !bolt.flipX;
            }
            yield return null;
        }
        // The elapsed time covers every helper call, including the two blocking waits checked
        // below.
        float elapsed = Time.time - start;

        ctx.Check(done && result.Type == DataType.Table && result.Table.Get("done").CastToBool(), "the Lua helpers run to the end",
                  string.Join(" | ", ctx.Errors.Skip(errorsBefore)));
        if (!ctx.Passed) yield break;
        // Returned lengths are in scaled time: a 0.4 s flight at a Speed of 2 should come back as
        // 0.2.
        float speed = BattleEffectSpecs.Speed;
        float flight = (float)result.Table.Get("flight").Number;
        ctx.Check(Mathf.Abs(flight - 0.4f / speed) < 0.001f, "launchProjectile returns the flight time",
                  $"{flight:0.000}s at {speed}x");
        ctx.Check(result.Table.Get("missing").Number == 0, "art that doesn't exist flies nothing and returns 0");
        BattleEffectStrip burst = BattleEffectLibrary.Get("magic_burst");
        // Two loops give the strip length times 2, divided by Speed: at Speed 1 a 0.5 s burst
        // returns 1.0.
        ctx.Check(Mathf.Abs((float)result.Table.Get("burst").Number - burst.Length * 2f / speed) < 0.001f, "playEffect returns its length (two loops)");
        // Only the ice_shard flight and the spark_burst count toward the budget; elapsed may run
        // longer, and 0.05 s short of it still passes.
        float budget = (BattleProjectileSpec.For("ice_shard").Duration + BattleEffectLibrary.Get("spark_burst").Length) / speed;
        ctx.Check(elapsed >= budget - 0.05f, "the blocking helpers wait for the flight and the effect",
                  $"took {elapsed:0.000}s, flights + effect {budget:0.000}s");
        ctx.Check(sawEnemyBolt && boltFacesRight, "an enemy-bound shot from an enemy faces right (unflipped)");
        // Errors mentioning no_such_effect are left out of the count, so the missing-art launch's
        // warning does not fail the check.
        ctx.Check(ctx.Errors.Count(e => !e.Contains("no_such_effect")) == errorsBefore, "no errors beyond the missing-art warning",
                  string.Join(" | ", ctx.Errors.Skip(errorsBefore)));
        yield return ctx.Wait(1f);
    }

    /// <summary>
    /// Fire every action through the same path the battle uses: precharge,
    /// execute, the action-executed hook. Each must run to the end without
    /// errors and fire a projectile.
    /// </summary>
    private static IEnumerator EveryAction(HarnessContext ctx, BattleController bc)
    {
        // The first living player casts every non-enemy action; when it is a BattlePlayer it is
        // given two bows first.
        BattleUnit member = bc.playerUnits.Cast<BattleUnit>().First(p => p.IsAlive());
        if (member is BattlePlayer player)
        {
            player.partyMember.Mainhand = "goblin_bow";
            player.partyMember.Offhand = "heartseeker_bow";
        }

        foreach (var (actionId, fromEnemy) in Actions)
        {
            BattleUnit caster = fromEnemy
                ? bc.enemyUnits.Cast<BattleUnit>().First(e => e.IsAlive())
                : member;
            // Enemy-cast actions aim at a living player other than member, and First throws if
            // there is none.
            BattleUnit target = fromEnemy
                ? bc.playerUnits.Cast<BattleUnit>().First(p => p.IsAlive() && p != member)
                : bc.enemyUnits.Cast<BattleUnit>().First(e => e.IsAlive());
            // MP is refilled to the maximum before every action.
            caster.CurrMP = caster.MaxMP;

            int errorsBefore = ctx.Errors.Count;
            HashSet<string> seen = new HashSet<string>();
            bool done = false;
            float start = Time.time;
            bc.StartCoroutine(Cast(bc, actionId, caster, target, () => done = true));
            while (!done && Time.time - start < 15f)
            {
                // Names are stored without their prefix, so Projectile:arrow is recorded as arrow
                // in the list of projectiles seen.
                foreach (SpriteRenderer renderer in Live("Projectile:")) seen.Add(renderer.name.Substring("Projectile:".Length));
                yield return null;
            }
            ctx.Check(done, $"{actionId} runs to the end", $"{Time.time - start:0.00}s");
            ctx.Check(ctx.Errors.Count == errorsBefore, $"{actionId}: no errors",
                      string.Join(" | ", ctx.Errors.Skip(errorsBefore)));
            ctx.Check(seen.Count > 0, $"{actionId} fires a projectile", string.Join(", ", seen));
            // Stops at the first failing action; otherwise it pauses 0.4 s before the next.
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);
        }
    }

    /// <summary>Live galleries: every flight together at a bounded rate, every
    /// burst back to back.</summary>
    private static IEnumerator Gallery(HarnessContext ctx, BattleController bc)
    {
        IBattleStage stage = BattleStage.Current;
        List<BattleUnit> party = bc.playerUnits.Cast<BattleUnit>().Where(p => p.IsAlive()).ToList();
        List<BattleUnit> enemies = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();

        for (int i = 0; i < Projectiles.Length; i++)
        {
            // The spec is changed after lookup: a six-second flight, no impact and a sideways
            // start offset that grows with the index.
            BattleProjectileSpec spec = BattleProjectileSpec.For(Projectiles[i]);
            spec.Duration = GalleryFlightSeconds;
            spec.Impact = null;
            // Units are picked round-robin: with 3 party members and 2 enemies, projectile 4 goes
            // from party[1] toward enemies[0], and projectile 5, being odd, goes from enemies[1]
            // toward party[2].
            BattleUnit from = party[i % party.Count], toward = enemies[i % enemies.Count];
            if (i % 2 == 1) (from, toward) = (toward, from); // both directions of travel
            spec.StartOffset = new Vector2(0.06f * i, 0f); // share the source slot without overlapping sprites
            stage.LaunchProjectiles(from, new[] { toward }, spec);
        }
        // The screenshot falls 35% into the scaled flight, and the next wait brings the total to
        // 105%, so the flights are past their scaled duration before the bursts start.
        yield return ctx.Wait(GalleryFlightSeconds / BattleEffectSpecs.Speed * 0.35f);
        yield return ctx.Screenshot("gallery_projectiles");
        yield return ctx.Wait(GalleryFlightSeconds / BattleEffectSpecs.Speed * 0.7f);

        for (int i = 0; i < Bursts.Length; i++)
        {
            BattleEffectSpec spec = BattleEffectSpec.For(Bursts[i]);
            spec.Loops = 6; // several loops, so back-to-back playback is visible
            // Bursts go on enemies first, then wrap onto party members: with 2 enemies, burst 2
            // plays on party[0] and burst 4 on party[2 % party.Count].
            stage.PlayEffect(i < enemies.Count ? enemies[i] : party[(i - enemies.Count) % party.Count], spec);
        }
        yield return ctx.Wait(0.25f);
        yield return ctx.Screenshot("gallery_bursts");
    }

    /// <summary>How long each gallery flight lasts, before animation speed.</summary>
    private const float GalleryFlightSeconds = 6f;

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>Runs an action the way a battle does: precharge, execute,
    /// post-hook.</summary>
    private static IEnumerator Cast(BattleController bc, string actionId, BattleUnit caster, BattleUnit target, System.Action onDone)
    {
        // Builds a temporary ability for the caster from the database action, then marks it
        // immediate and sets the single target before precharge.
        ActionInstance action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new[] { target });
        yield return bc.PrechargeAction(action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", action);
        // onDone runs only after the hook finishes, so a caller's done flag covers precharge,
        // execution and the hook.
        onDone();
    }

    private static IEnumerable<SpriteRenderer> Live(string prefix)
    {
        // Keeps only renderers active in the hierarchy whose names start with the prefix and also
        // with Projectile: or Effect:, so Live("") returns every live projectile and effect; each
        // call scans the whole scene.
        return Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)
            .Where(r => r != null && r.gameObject.activeInHierarchy
                        && r.name.StartsWith(prefix)
                        && (r.name.StartsWith("Projectile:") || r.name.StartsWith("Effect:")));
    }

    private static Vector3 Body(BattleUnit unit)
    {
        // Returns Vector3.zero when the view is not a BattleActor or has no sprite renderer, and
        // the distance checks then measure from the origin.
        BattleActor actor = BattleStage.ViewFor(unit) as BattleActor;
        return actor != null && actor.spriteRenderer != null
            ? actor.spriteRenderer.bounds.center
            : Vector3.zero;
    }

    /// <summary>Each sample is no further from the end point than the one before.</summary>
    private static bool Monotonic(List<Vector3> positions)
    {
        Vector3 end = positions[positions.Count - 1];
        for (int i = 1; i < positions.Count; i++)
        {
            // Each step may end up 0.002 units farther from the end than the one before: distances
            // 0.500 then 0.501 pass, while 0.500 then 0.503 fail.
            if (Vector3.Distance(positions[i], end) > Vector3.Distance(positions[i - 1], end) + 0.002f) return false;
        }
        return true;
    }
}
