/*
 * Animates an enemy's battle sprite in one of two ways, chosen when Initialize runs. When
 * EnemyFrames has frames for the enemy's ID, Update advances a clip clock and swaps frames itself.
 * Idle loops, flinch plays on damaging hits reported by BattleStage.UnitHit, and attack clips
 * start when BattleStage.ActionBegan fires for this unit. WaitForAnimationEnd holds the script
 * until the attack's impact frame. Otherwise Update calls the enemy's optional Lua onIdleAnimation
 * hook each frame and resets the sprite offset when the hook stops or throws. The stage events are
 * subscribed in OnEnable and unsubscribed in OnDisable.
 */
using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

public class BattleEnemyActor : BattleActor
{
    /// <summary>
    /// Context object passed to the Lua idle hook. It is created on the hook's first run and
    /// cleared on Initialize.
    /// </summary>
    private EnemyBehaviorLua _idleContext;
    /// <summary>
    /// Lets the sprite offset be reset once, on the frame the hook stops running, rather than on
    /// every frame.
    /// </summary>
    private bool _idleHookWasActiveLastFrame;

    // Enemies with named sprite frames drive their own image here; everything
    // else runs the optional Lua idle hook.
    private EnemyFrames _frames;
    /// <summary>
    /// The clip now playing. When it is null, UpdateFrames restarts idle.
    /// </summary>
    private EnemyFrames.Clip _clip;
    private float _clipTime;         // seconds into this clip; resets when it's picked
    private float _playFps;
    private bool _realTime;          // one-shots: timed by their own seconds
    private bool _isAction;          // a scripted attack — what WaitForAnimationEnd stalls on
    private int _basicAttacks;       // for the enemy JSON's cycle-through attack clips
    private Sprite _still;           // the non-framed pose, for when there's no body

    // Default seconds for a scripted attack clip without its own seconds.
    private const float OneShotSpeedFloor = 1f;
    // gameplayOptions.hitSeconds, read live.
    private static float HitSeconds =>
        Mathf.Max(0.05f, MasterSettings.Instance?.gameplayOptions?.hitSeconds ?? 0.5f);
    // A scripted attack's clip seconds when it exists, else:
    private static float ActionSeconds =>
        Mathf.Max(0.1f, MasterSettings.Instance?.gameplayOptions?.enemyActionSeconds ?? OneShotSpeedFloor);
    // Speed-up applied to every one-shot.
    private static float OneShotSpeed =>
        Mathf.Max(0.1f, MasterSettings.Instance?.gameplayOptions?.enemyAnimationSpeed ?? 1.5f);

    /// <summary>
    /// When "impact" is absent, 60% through the clip.
    /// </summary>
    private const float DefaultImpact = 0.6f;

    /// <summary>
    /// Frame on which a scripted attack lands. With no impact set (negative), 60% of the last index
    /// is used: an 8-frame clip gives round(7 × 0.6) = 4. An explicit impact is clamped to
    /// 0..Length-1.
    /// </summary>
    private static int ImpactFrame(EnemyFrames.Clip clip)
    {
        if (clip.impact < 0)
        {
            return Mathf.RoundToInt((clip.frames.Length - 1) * DefaultImpact);
        }

        return Mathf.Clamp(clip.impact, 0, clip.frames.Length - 1);
    }

    public override void Initialize(BattleUnit battleUnit)
    {
        base.Initialize(battleUnit);
        if (battleUnit is BattleEnemy battleEnemy)
        {
            ApplyHeaderOffsets(battleEnemy);
        }

        // Resets the hook state so nothing from a previously bound unit carries over.
        _idleContext = null;
        _idleHookWasActiveLastFrame = false;
        SetUpFrames(battleUnit as BattleEnemy);
    }

    protected override void Update()
    {
        base.Update();
        // Framed enemies never run the Lua idle hook.
        if (_frames != null)
        {
            UpdateFrames();
            return;
        }

        RunIdleAnimationHook();
    }

    private void OnEnable()
    {
        BattleStage.UnitHit += OnUnitHit;
        BattleStage.ActionBegan += OnActionBegan;
    }

    private void SetUpFrames(BattleEnemy enemy)
    {
        string enemyId = enemy?.enemyMember?.EnemyID;
        _frames = enemyId != null ? EnemyFrames.For(enemyId) : null;
        _clip = null;
        _basicAttacks = 0;
        Sprite[] battleSprites = enemyId != null
            ? SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyId)
            : null;
        // The still pose is the enemy's first battle sprite when it has one. Otherwise it is
        // whatever the renderer already shows.
        _still = battleSprites is { Length: > 0 } ? battleSprites[0]
            : spriteRenderer != null ? spriteRenderer.sprite : null;
        // Only framed enemies publish the still pose as RestSpriteOverride; all others clear it.
        RestSpriteOverride = _frames != null ? _still : null;
        if (_frames == null)
        {
            return;
        }

        // Stop the animator's own idle before the frames take over.
        animator?.Stop();
        // Starting at a random phase keeps copies of the same enemy from idling in step.
        Play("idle", Random.value);
    }

    private void Play(string clipName, float phase = 0f)
    {
        // Unknown or empty clips are ignored, and the current clip keeps playing.
        EnemyFrames.Clip clip = _frames?.Get(clipName);
        if (clip == null || clip.frames.Length == 0)
        {
            return;
        }

        _clip = clip;
        _isAction = clipName == "attack" || clipName == "alt_attack";
        _realTime = clipName == "flinch" || _isAction;
        // One-shots fit their whole clip into these seconds; everything else
        // plays at the clip's own fps.
        float seconds = (clipName == "flinch"
            ? HitSeconds
            : (clip.seconds > 0 ? clip.seconds : ActionSeconds) / Mathf.Max(0.05f, _frames.SpeedScale)) / OneShotSpeed;
        // One-shots spread their frames over the computed seconds. With hitSeconds 0.5 and speed
        // 1.5, a flinch lasts 0.333 s, so a 4-frame flinch plays at 12 fps. Other clips use their
        // own fps, with a floor of 0.5.
        _playFps = _realTime
            ? clip.frames.Length / seconds
            : Mathf.Max(0.5f, clip.fps);
        // The phase is a fraction of the clip. Phase 0.5 on an 8-frame clip at 4 fps starts 1 s
        // in, at frame 4.
        _clipTime = phase * clip.frames.Length / _playFps;
        ShowFrame();
    }

    private void UpdateFrames()
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // When the unit is dead or missing, the clip stops and the still pose is shown. The checks
        // keep the sprite from being reassigned every frame.
        if (unit == null || unit.CurrHP < 1)
        {
            if (_clip != null || spriteRenderer.sprite != _still)
            {
                _clip = null;
                spriteRenderer.sprite = _still;
            }
            return;
        }

        if (_clip == null)
        {
            Play("idle");
            return;
        }

        // Non-looping clips outside the one-shots run at the animation-speed
        // setting; everything else at 1x.
        float rate = !_clip.loop && !_realTime
            ? Mathf.Max(1f, MasterSettings.Instance?.gameplayOptions?.animationSpeed ?? 2f)
            : 1f;
        // With animationSpeed 3, a non-looping clip that is not a one-shot advances three times as
        // fast. The floor of 1 means it never plays slower.
        _clipTime += Time.deltaTime * rate;
        // A non-looping clip returns to idle once its clock passes the last frame. Looping clips
        // wrap in ShowFrame instead.
        if (Mathf.FloorToInt(_clipTime * _playFps) >= _clip.frames.Length && !_clip.loop)
        {
            Play("idle");
            return;
        }

        ShowFrame();
    }

    private void ShowFrame()
    {
        if (_clip == null || spriteRenderer == null)
        {
            return;
        }

        int index = Mathf.FloorToInt(_clipTime * _playFps);
        // Looping clips wrap with modulo, and other clips hold on their last frame.
        index = _clip.loop ? index % _clip.frames.Length : Mathf.Clamp(index, 0, _clip.frames.Length - 1);
        spriteRenderer.sprite = _clip.frames[index];
    }

    public override IEnumerator WaitForAnimationEnd(string animationName)
    {
        // Anything without frames plays out like the other animators do.
        if (_frames == null)
        {
            yield return base.WaitForAnimationEnd(animationName);
            yield break;
        }

        if (Wait.Instant)
        {
            // In instant mode the wait lasts a single frame.
            yield return null;
            yield break;
        }

        // Only scripted attacks hold the script.
        EnemyFrames.Clip clip = _clip;
        // Only attack and alt_attack hold the caller. Flinch and idle return at once.
        if (clip == null || !_isAction)
        {
            yield break;
        }

        // Wait until the clip's impact frame, with a fail-safe.
        int impact = ImpactFrame(clip);
        float timer = 0f;
        // The fail-safe is the clip's length plus half a second: 8 frames at 12 fps gives 0.667 +
        // 0.5 ≈ 1.17 s.
        float failSafe = clip.frames.Length / Mathf.Max(0.5f, _playFps) + 0.5f;
        // The loop ends when another clip has replaced this one, when the impact frame is reached,
        // or when the fail-safe time runs out.
        while (ReferenceEquals(_clip, clip) && Mathf.FloorToInt(_clipTime * _playFps) < impact && timer < failSafe)
        {
            timer += Time.deltaTime;
            yield return null;
        }
    }

    private bool IsMe(BattleUnit other)
    {
        // Also matches a preview copy whose UnpreviewedUnit is this actor's unit.
        return other != null && unit != null
            && (ReferenceEquals(other, unit) || ReferenceEquals(other.UnpreviewedUnit, unit));
    }

    private void OnUnitHit(BattleUnit hit, int amount, BattleController.HitType type, bool crit)
    {
        // Zero damage, hits on other units and hits on an enemy that is already dead produce no
        // flinch.
        if (_frames == null || amount <= 0 || !IsMe(hit) || unit.CurrHP < 1)
        {
            return;
        }

        // Misses, immunities and heals play no reaction animation.
        if (type == BattleController.HitType.MISS || type == BattleController.HitType.IMMUNE ||
            type == BattleController.HitType.HEAL)
        {
            return;
        }

        Play("flinch");
    }

    private void OnActionBegan(BattleUnit caster)
    {
        if (_frames == null || !IsMe(caster) || Wait.Instant)
        {
            return;
        }

        ActionInstance action = BattleController.Instance?.currentAction;
        // An action ID is passed only when the controller's current action was cast by this unit.
        // Otherwise null is passed.
        string actionId = action != null && IsMe(action.caster) ? action.Id : null;
        // _basicAttacks is passed by ref for the enemy's attack-clip cycle.
        string clipName = _frames.ClipForAction(actionId, ref _basicAttacks);
        if (clipName != null)
        {
            Play(clipName);
        }
    }

    private void RunIdleAnimationHook()
    {
        BattleEnemy enemy = unit as BattleEnemy;
        // No hook, a non-enemy unit or a dead enemy stops hook calls. The offset is reset only on
        // the first such frame.
        if (enemy == null || !TryGetIdleHook(enemy, out DynValue hook, out Script script) || enemy.CurrHP < 1)
        {
            if (_idleHookWasActiveLastFrame)
            {
                ResetSpriteLocalOffset();
                _idleHookWasActiveLastFrame = false;
            }
            return;
        }

        _idleHookWasActiveLastFrame = true;
        if (_idleContext == null)
        {
            _idleContext = new EnemyBehaviorLua(enemy);
        }

        // The context is wrapped in the script that owns the hook. Arguments go to the hook as
        // context, time, then deltaTime.
        DynValue context = DynValue.FromObject(script, _idleContext);
        DynValue time = DynValue.NewNumber(Time.time);
        DynValue deltaTime = DynValue.NewNumber(Time.deltaTime);
        try
        {
            hook.Function.Call(new DynValue[] { context, time, deltaTime });
        }
        catch (ScriptRuntimeException e)
        {
            // A failure is logged and the offset is reset. The hook is still called again on the
            // next frame.
            Debug.LogError("[BattleEnemyActor] onIdleAnimation runtime error: " + e.DecoratedMessage);
            ResetSpriteLocalOffset();
            _idleHookWasActiveLastFrame = false;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[BattleEnemyActor] onIdleAnimation error: {e}");
            ResetSpriteLocalOffset();
            _idleHookWasActiveLastFrame = false;
        }
    }

    private bool TryGetIdleHook(BattleEnemy enemy, out DynValue function, out Script script)
    {
        function = DynValue.Nil;
        script = null;
        EnemyMember member = enemy.enemyMember;
        if (member == null || member.enemyHeader == null)
        {
            return false;
        }

        if (!member.IsHookRegistered("onIdleAnimation"))
        {
            return false;
        }

        DynValue hook = member.GetHookFunction("onIdleAnimation");
        if (hook.Type != DataType.Function)
        {
            return false;
        }

        Closure closure = hook.Function;
        if (closure == null)
        {
            return false;
        }

        // Uses the script that owns the closure, and falls back to the enemy header's script.
        script = closure.OwnerScript ?? member.enemyHeader.Script;
        if (script == null)
        {
            return false;
        }

        function = hook;
        return true;
    }

    private void OnDisable()
    {
        BattleStage.UnitHit -= OnUnitHit;
        BattleStage.ActionBegan -= OnActionBegan;
        ResetSpriteLocalOffset();
        _idleHookWasActiveLastFrame = false;
    }

    private void ApplyHeaderOffsets(BattleEnemy enemy)
    {
        EnemyHeader header = enemy.enemyMember?.enemyHeader;
        int horizontal = header?.Json.horizontalOffset ?? 0;
        int vertical = header == null ? 0 : header.Json.verticalOffset;
        if (horizontal == 0 && vertical == 0)
        {
            return;
        }

        // Framed enemies carry their own placement.
        if (EnemyFrames.For(enemy.enemyMember?.EnemyID) != null)
        {
            return;
        }

        // Converts pixel offsets to world units, falling back to 128 ppu. A horizontalOffset of 32
        // becomes 0.25 units.
        float pixelsPerUnit = SpriteSettings.GetFullSheetSettings("Battle/Enemies")?.pixelsPerUnit ?? 0f;
        if (pixelsPerUnit <= 0f)
        {
            pixelsPerUnit = 128f;
        }

        ApplyPersistentSpriteOffset(new Vector2(horizontal / pixelsPerUnit, vertical / pixelsPerUnit));
    }
}
