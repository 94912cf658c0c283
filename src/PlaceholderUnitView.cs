/*
 * Builds a capsule body, a flat turn-marker disc and named anchor points under the unit's root
 * transform, then keeps all visual state in fields: the clip name, a tint stack, hover, flash,
 * body offset and flight hover. Two methods turn that state into what is drawn: ApplyColor sets
 * the body material's color and ApplyBody sets the body's local pose. Build must run first,
 * because until it has both of them return without doing anything. The movement coroutines tween
 * the root transform over time, and flash, sink and blocking animation waits are divided by the
 * global animation speed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A drawn stand-in for a combatant until their sprite art is authored: a primitive body
/// with anchor points, tints, simple poses and tweened movement.
/// </summary>
public class PlaceholderUnitView : BattleUnitViewBase
{
    /// <summary>
    /// Set only in Build; offset movement, arcs, MoveHome and the flight bob all read layout data
    /// through it.
    /// </summary>
    private PlaceholderBattleStage stage;
    private Transform body;
    private Renderer bodyRenderer;
    private GameObject turnMarker;

    private readonly Dictionary<BattleAnchor, Transform> anchors = new Dictionary<BattleAnchor, Transform>();

    private Color baseColor;
    private Color tint = Color.white;
    /// <summary>
    /// Holds the tints that PopTint restores; ClearTint empties it as well as resetting the tint to
    /// white.
    /// </summary>
    private readonly Stack<Color> tintStack = new Stack<Color>();
    private bool hoverTint;
    /// <summary>
    /// Used as the Lerp weight toward flashColor; FlashColor sets it to the strength and later
    /// resets it to 0.
    /// </summary>
    private float flashAmount;
    private Color flashColor;

    private Vector2 bodyOffset;
    /// <summary>
    /// Local body position for every clip that has no pose case of its own.
    /// </summary>
    private Vector3 bodyRest = new Vector3(0f, 0.7f, 0f);

    private bool flightHover;
    private float flightSpeed, flightAmplitude, flightBase;

    /// <summary>
    /// Only "dead", "kneel" and "defend" change the pose; any other name, including null or empty,
    /// gives the rest pose.
    /// </summary>
    private string currentClip;
    private Coroutine poseRoutine;

    /// <summary>
    /// Call once after adding the component: it binds the unit, creates the children and anchors,
    /// and applies the first pose and color.
    /// </summary>
    public void Build(PlaceholderBattleStage owner, BattleUnit battleUnit, Color color)
    {
        stage = owner;
        Bind(battleUnit);
        baseColor = color;

        GameObject bodyObject = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        bodyObject.name = "Body";
        body = bodyObject.transform;
        body.SetParent(transform, false);
        body.localScale = new Vector3(0.7f, 0.7f, 0.7f);
        PlaceholderBattleStage.Paint(bodyObject, color);
        bodyRenderer = bodyObject.GetComponent<Renderer>();

        GameObject markerObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        markerObject.name = "TurnMarker";
        // Only the marker loses its collider; the body keeps the capsule's default collider.
        Object.Destroy(markerObject.GetComponent<Collider>());
        markerObject.transform.SetParent(transform, false);
        // Scaling the cylinder to 1.1 × 0.02 × 1.1 flattens it into a thin disc at the unit's
        // feet.
        markerObject.transform.localScale = new Vector3(1.1f, 0.02f, 1.1f);
        PlaceholderBattleStage.Paint(markerObject, new Color(1f, 0.95f, 0.4f));
        markerObject.SetActive(false);
        turnMarker = markerObject;

        // Anchors sit under the root, not under the body, so poses, body offsets and the flight
        // bob never move them.
        AddAnchor(BattleAnchor.Finger, new Vector3(0.45f, 1.1f, 0f));
        AddAnchor(BattleAnchor.TurnPointer, new Vector3(0f, 2.0f, 0f));
        AddAnchor(BattleAnchor.Overhead, new Vector3(0f, 1.45f, 0f));
        AddAnchor(BattleAnchor.CombatText, new Vector3(0f, 0.3f, -0.6f));
        AddAnchor(BattleAnchor.CommandMenu, new Vector3(1.4f, 1.1f, 0f));

        ApplyBody();
        ApplyColor();
    }

    private void AddAnchor(BattleAnchor kind, Vector3 local)
    {
        Transform point = new GameObject(kind.ToString()).transform;
        point.SetParent(transform, false);
        point.localPosition = local;
        // The indexer is used, so adding the same kind again replaces the earlier point instead of
        // throwing.
        anchors[kind] = point;
    }

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        // Center maps to the root itself; any kind that Build did not add returns null.
        return anchor == BattleAnchor.Center ? transform : (anchors.TryGetValue(anchor, out Transform point) ? point : null);
    }

    /// <summary>
    /// Falls back to 1 when no settings instance exists.
    /// </summary>
    private static float AnimationSpeed => MasterSettings.Instance != null ? MasterSettings.Instance.gameplayOptions.animationSpeed : 1f;

    public override string CurrentAnimation => currentClip;

    /// <summary>
    /// The speed is ignored here; only the clip name is stored and the pose is re-applied.
    /// </summary>
    public override void PlayAnimation(string clip, float speed = 1f)
    {
        currentClip = clip;
        ApplyBody();
    }

    public override IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1f)
    {
        PlayAnimation(clip, speed);
        // The wait is duration / max(0.01, AnimationSpeed × speed); for example, a 1 s duration at
        // animation speed 2 and speed 1 waits 0.5 s. The 0.01 floor keeps a zero speed from
        // dividing by zero.
        yield return new WaitForSeconds(duration / Mathf.Max(0.01f, AnimationSpeed * speed));
    }

    public override void PlayAnimationWithDuration(string clip, float duration, float speed = 1f, string revertTo = "")
    {
        // Fire-and-forget; the default revertTo of "" falls back to the rest pose once the wait
        // ends.
        StartCoroutine(PlayThenRevert(clip, duration, speed, revertTo));
    }

    private IEnumerator PlayThenRevert(string clip, float duration, float speed, string revertTo)
    {
        yield return PlayAnimationForDurationBlocking(clip, duration, speed);
        PlayAnimation(revertTo);
    }

    public override IEnumerator WaitForAnimationEnd(string clip)
    {
        // No clip has a length here, so this sets the pose and finishes at once.
        PlayAnimation(clip);
        yield break;
    }

    public override void PlayIdlePose()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Stops an earlier resolution so that its late result cannot overwrite this one.
        if (poseRoutine != null)
        {
            StopCoroutine(poseRoutine);
        }

        poseRoutine = StartCoroutine(PoseRoutine());
    }

    private IEnumerator PoseRoutine()
    {
        string pose = null;
        // The pose arrives through the callback; if it is never set, pose stays null and the rest
        // pose is shown.
        yield return BattleUnitPose.Resolve(unit, result => pose = result);
        PlayAnimation(pose);
        poseRoutine = null;
    }

    public override Sprite GetPortrait(bool idlePose)
    {
        // Enemies use their enemy sheet; every other unit is cast to BattlePlayer to fetch its
        // party sheet.
        Sprite[] sheet = unit is BattleEnemy enemy
            ? SpriteSheetLibrary.GetBattleSpritesForEnemy(enemy.enemyMember.EnemyID)
            : PartyArt.BattleSheet(((BattlePlayer)unit).partyMember, null);
        if (sheet == null || sheet.Length == 0)
        {
            return null;
        }

        // A player's portrait is the first frame of the shared "idle" clip when that index is
        // inside the sheet, and otherwise the sheet's first sprite.
        if (!unit.IsEnemy)
        {
            foreach (SpriteAnimationClip clip in SpriteSheetLibrary.GetSharedBattleClips())
                if (clip.name == "idle" && clip.frames.Count > 0 && clip.frames[0] < sheet.Length)
                    return sheet[clip.frames[0]];
        }

        return sheet[0];
    }

    public override IEnumerator FlashColor(Color color, float duration, float strength)
    {
        flashColor = color;
        flashAmount = strength;
        ApplyColor();
        // Only the global animation speed scales the hold. After it, the amount drops to 0, while
        // flashColor stays stored.
        yield return new WaitForSeconds(duration / Mathf.Max(0.01f, AnimationSpeed));
        flashAmount = 0f;
        ApplyColor();
    }

    public override void SetTint(Color color)
    {
        tint = color;
        ApplyColor();
    }

    public override void ClearTint()
    {
        tintStack.Clear();
        tint = Color.white;
        ApplyColor();
    }

    public override void PushTint(Color color)
    {
        // Saves the current tint so that PopTint can restore it; popping an empty stack gives
        // white.
        tintStack.Push(tint);
        tint = color;
        ApplyColor();
    }

    public override void PopTint()
    {
        tint = tintStack.Count > 0 ? tintStack.Pop() : Color.white;
        ApplyColor();
    }

    public override void SetHoverTint(bool on)
    {
        hoverTint = on;
        ApplyColor();
    }

    public override void SetTurnMarker(bool on)
    {
        if (turnMarker != null)
        {
            turnMarker.SetActive(on);
        }
    }

    private void ApplyColor()
    {
        if (bodyRenderer == null)
        {
            return;
        }

        // For example, base (0.8, 0.4, 0.2) with a white tint stays the same, hover halves it to
        // (0.4, 0.2, 0.1), and a 0.5 flash toward red gives (0.7, 0.1, 0.05); alpha is then forced
        // to 1.
        Color result = baseColor * tint;
        if (hoverTint)
        {
            result *= 0.5f;
        }

        result = Color.Lerp(result, flashColor, flashAmount);
        result.a = 1f;
        // Setting .material gives this renderer its own material instance, so other bodies painted
        // the same color keep theirs.
        bodyRenderer.material.color = result;
    }

    public override Vector3 GetOffsetPosition(Vector2 offset)
    {
        return Position + stage.OffsetToWorld(offset);
    }

    public override IEnumerator MoveByOffset(Vector2 offset, float duration)
    {
        // The offset is measured from where the root is now, converted to world units by the
        // stage.
        return MoveToPosition(transform.position + stage.OffsetToWorld(offset), duration);
    }

    /// <summary>
    /// Unlike Sink, this duration is not scaled by the animation speed; a duration of 0 or less
    /// snaps straight to the target.
    /// </summary>
    public override IEnumerator MoveToPosition(Vector3 position, float duration)
    {
        Vector3 start = transform.position;
        float t = 0f;
        while (t < duration)
        {
            transform.position = Vector3.Lerp(start, position, t / duration);
            t += Time.deltaTime;
            yield return null;
        }
        transform.position = position;
    }

    public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
    {
        Vector3 start = transform.position;
        float lift = height * stage.LayoutScale;
        float t = 0f;
        while (t < duration)
        {
            float p = Mathf.Clamp01(t / duration);
            Vector3 point = Vector3.Lerp(start, position, p);
            // The lift 4·lift·p·(1−p) is 0 at both ends and peaks at p = 0.5; with height 1 and
            // LayoutScale 2, the peak is 2 units above the straight line.
            point.y += 4f * lift * p * (1f - p);
            transform.position = point;
            t += Time.deltaTime;
            yield return null;
        }
        transform.position = position;
    }

    public override IEnumerator MoveHome(float duration)
    {
        return MoveToPosition(stage.GetHomePosition(unit), duration);
    }

    public override bool TryGetDrawnBounds(out Bounds bounds)
    {
        return DrawnBoundsOf(bodyRenderer, out bounds);
    }

    public override void SetBodyOffset(Vector2 offset)
    {
        bodyOffset = offset;
        ApplyBody();
    }

    public override void ResetBodyOffset()
    {
        bodyOffset = Vector2.zero;
        ApplyBody();
    }

    public override void EnableFlightHover(float speed, float amplitude, float baseOffset)
    {
        flightHover = true;
        flightSpeed = speed;
        flightAmplitude = amplitude;
        flightBase = baseOffset;
    }

    public override void DisableFlightHover()
    {
        flightHover = false;
        ApplyBody();
    }

    private void Update()
    {
        // Re-applies every frame only while hovering with at least 1 HP, so that the sine bob
        // animates.
        if (flightHover && unit != null && unit.CurrHP >= 1f)
        {
            ApplyBody();
        }
    }

    private void ApplyBody()
    {
        if (body == null)
        {
            return;
        }

        // The body offset is in stage offset units; without a stage, no offset is applied.
        Vector3 offset = stage != null ? stage.OffsetToWorld(bodyOffset) : Vector3.zero;
        if (flightHover && unit != null && unit.CurrHP >= 1f)
        {
            // The bob is base + sin(time × speed) × amplitude, scaled by LayoutScale; base 0.2 and
            // amplitude 0.1 swing between 0.1 and 0.3 before scaling.
            offset.y += (flightBase + Mathf.Sin(Time.time * flightSpeed) * flightAmplitude) * stage.LayoutScale;
        }

        switch (currentClip)
        {
            case "dead":
                // "dead" lays the capsule on its side and lowers it to 0.25 so that it rests near
                // the ground.
                body.localRotation = Quaternion.Euler(0f, 0f, 90f);
                body.localPosition = new Vector3(0f, 0.25f, 0f) + offset;
                break;
            case "kneel":
            case "defend":
                body.localRotation = Quaternion.Euler(-20f, 0f, 0f);
                body.localPosition = new Vector3(0f, 0.55f, 0f) + offset;
                break;
            default:
                body.localRotation = Quaternion.identity;
                body.localPosition = bodyRest + offset;
                break;
        }
    }

    /// <summary>
    /// Lowers the root 1.5 units over duration / AnimationSpeed. There is no final snap, so it
    /// stops at the last lerp step, just short of the end point.
    /// </summary>
    public IEnumerator Sink(float duration)
    {
        Vector3 start = transform.position;
        Vector3 end = start + Vector3.down * 1.5f;
        float t = 0f;
        float scaled = duration / Mathf.Max(0.01f, AnimationSpeed);
        while (t < scaled)
        {
            transform.position = Vector3.Lerp(start, end, t / scaled);
            t += Time.deltaTime;
            yield return null;
        }
    }
}
