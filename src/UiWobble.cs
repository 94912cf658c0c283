using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Damped springy nudge for menu entries: two sine readings offset in phase
/// (like a jelly cube) drive the x and y scale separately.
/// Amount scales with the global slider; 0 disables.
///
/// Hit-areas are pinned to the rest rect while wobbling: every raycast-target
/// graphic under this object gets its raycastPadding set to offsets
/// derived from the live scale, so the clickable region never wobbles with the
/// visuals (a scaled text's glyph quads and a scaled image's RectTransform both
/// drift off their own rect). Padding maps each child point through the inverse of
/// our own transform and back through the child's current transform, so the mapping
/// also holds under moved or scaled parents.
/// </summary>
[DisallowMultipleComponent]
public class UiWobble : MonoBehaviour
{
    const float Frequency = 5.5f;       // of the main swell, rad/s
    const float Damping = 0.3f;         // exp decay rate of the swell
    const float JellyLag = 0.7f;        // phase offset between the two readings, rad
    const float Done = 0.01f;
    public const float HoverAmount = 0.07f;
    public const float PressAmount = -0.1f;
    /// <summary>Global switch for pinning hit-areas to the rest rect.</summary>
    public static bool PinHitAreas = true;

    const float PopFrom = 0.6f;         // scale the pop starts smaller than the rest size
    const float PopFrequency = 3.2f;    // of the landing, rad/s
    const float PopDamping = 0.42f;     // how jellied the landing is, times the bounce slider
    const float PopJelly = 0.035f;      // landing squash amplitude
    const float PopJellyMax = 0.12f;
    const float HoldMargin = 1f;        // hit-area grown by this much past the rest rect

    Vector3 rest;
    float amount, elapsed;
    bool active;
    bool popping;
    float popScale, popVelocity;
    bool pinning;
    static int pinningCount; // hosts currently pinning, so RestPadding can bail out early
    readonly List<Graphic> pinned = new List<Graphic>();
    readonly List<Vector4> pinnedPadding = new List<Vector4>();
    Vector2 wobble = Vector2.one;

    public static void Hover(Component target) => Kick(target, HoverAmount);

    /// <summary>
    /// Hover wobble for a sprite transform, without the menu-row checks.
    /// </summary>
    public static void HoverSprite(Transform sprite)
    {
        var amount = HoverAmount * UiBounce.Amount;
        if (sprite == null || !sprite.gameObject.activeInHierarchy || amount == 0) return;
        var wobble = sprite.GetComponent<UiWobble>();
        if (wobble == null) wobble = sprite.gameObject.AddComponent<UiWobble>();
        wobble.Begin(amount);
    }

    public static void Press(Component target) => Kick(target, PressAmount);

    /// <summary>
    /// Entrance pop for a freshly active menu row: starts smaller than its rest size
    /// and springs up with a squash-first overshoot landing. Cancels any wobble in
    /// flight (press shrink, hover swell) so the two can't fight over the scale.
    /// </summary>
    public static void Pop(Component target)
    {
        if (!Accepts(target) || UiBounce.Plain) return;
        var wobble = Ensure(target);
        // Rest is only captured while idle; reading localScale mid-wobble would lock in a
        // distorted scale as the new rest.
        if (!wobble.active) wobble.rest = target.transform.localScale;
        // Padding is restored before the pop starts because the pop scale never updates the pins.
        wobble.Unpin();
        wobble.popping = true;
        wobble.popScale = Mathf.Lerp(1f, PopFrom, UiBounce.Amount);
        wobble.popVelocity = 0f;
        wobble.elapsed = 0f;
        wobble.active = true;
        wobble.enabled = true;
        // The first frame always shows rest * PopFrom, while the spring starts from Lerp(1,
        // PopFrom, bounce), so with a low bounce slider the first step jumps.
        wobble.transform.localScale = wobble.rest * PopFrom;
    }

    /// <summary>True while the visuals are mid-bounce (pressed, hovered or popping back).</summary>
    public bool IsWobbling => active;

    static bool Accepts(Component target)
    {
        return target != null && target.transform is RectTransform && target.gameObject.activeInHierarchy
            && target.GetComponent<SmoothScaler>() == null && target.GetComponentInParent<IBattleUnitView>() == null;
    }

    static UiWobble Ensure(Component target)
    {
        var wobble = target.GetComponent<UiWobble>();
        return wobble != null ? wobble : target.gameObject.AddComponent<UiWobble>();
    }

    static void Kick(Component target, float amount)
    {
        amount *= UiBounce.Amount;
        if (!Accepts(target) || amount == 0f) return;
        // Wide rows would swing far at the same fraction of their own size; scale them down past 420 units.
        var rect = (RectTransform)target.transform;
        var width = Mathf.Abs(rect.rect.width * rect.localScale.x);
        // Example: a row 840 units wide gets half the amount, so its absolute swing matches a
        // 420-unit row.
        if (width > 420f) amount *= 420f / width;
        // Rows inside a command list wobble at half strength.
        if (target.GetComponentInParent<CommandListMenu>() != null) amount *= 0.5f;

        var wobble = Ensure(target);
        // A running pop is never interrupted by hover or press kicks.
        if (wobble.popping) return;
        wobble.Begin(amount);
    }

    void Begin(float kick)
    {
        // Restarting mid-wobble keeps the first rest, so repeated hovers never ratchet the scale.
        if (!active) rest = transform.localScale;
        amount = kick;
        elapsed = 0f;
        active = true;
        enabled = true;
        Pin();
    }

    /// <summary>Extra raycast padding for a UI element that lives under a pinned host,
    /// computed on demand for the caller.</summary>
    public static Vector4 RestPadding(RectTransform rect)
    {
        // pinningCount is 0 whenever no host is pinning, so the parent lookup is skipped entirely.
        if (pinningCount == 0 || rect == null) return Vector4.zero;
        var wobble = rect.GetComponentInParent<UiWobble>();
        return wobble != null && wobble.pinning ? wobble.PaddingFor(rect) : Vector4.zero;
    }

    void Pin()
    {
        // Pin runs once per wobble; the early return stops pinningCount from being counted twice
        // and the saved paddings from being overwritten with already pinned values.
        if (pinning || !PinHitAreas || !(transform is RectTransform)) return;
        pinning = true;
        pinningCount++;
        wobble = Vector2.one;
        pinned.Clear();
        pinnedPadding.Clear();
        foreach (var graphic in GetComponentsInChildren<Graphic>())
        {
            if (!graphic.raycastTarget) continue;
            pinned.Add(graphic);
            // The padding the graphic already had is kept so Unpin can restore it and ApplyPins
            // can add to it instead of overwriting it.
            pinnedPadding.Add(graphic.raycastPadding);
        }
        ApplyPins();
    }

    void Unpin()
    {
        // The guard keeps pinningCount from going negative when Stop runs on a host that never
        // pinned.
        if (!pinning) return;
        pinning = false;
        pinningCount--;
        for (var i = 0; i < pinned.Count; i++)
            if (pinned[i] != null) pinned[i].raycastPadding = pinnedPadding[i];
        pinned.Clear();
        pinnedPadding.Clear();
        wobble = Vector2.one;
    }

    void ApplyPins()
    {
        for (var i = 0; i < pinned.Count; i++)
            if (pinned[i] != null)
                pinned[i].raycastPadding = pinnedPadding[i] + PaddingFor(pinned[i].rectTransform);
    }

    Vector4 PaddingFor(RectTransform rect)
    {
        Vector4 orig = new Vector4(HoldMargin, HoldMargin, HoldMargin, HoldMargin);
        // Returning just the negative margin grows the hit-area by HoldMargin on every side; a
        // scale component under Done is skipped because dividing by it would throw the rest rect
        // far off.
        if (wobble == Vector2.one || Mathf.Abs(wobble.x) < Done || Mathf.Abs(wobble.y) < Done)
            return -orig;
        var rest = rect.rect;
        // Rest corners go into this host's local space, get divided by the live wobble scale, then
        // come back into the child's space, so the padding undoes the wobble even under moved or
        // scaled parents.
        var min = transform.InverseTransformPoint(rect.TransformPoint(rest.min));
        var max = transform.InverseTransformPoint(rect.TransformPoint(rest.max));
        var inner = rect.InverseTransformPoint(transform.TransformPoint(new Vector3(min.x / wobble.x, min.y / wobble.y, min.z)));
        var outer = rect.InverseTransformPoint(transform.TransformPoint(new Vector3(max.x / wobble.x, max.y / wobble.y, max.z)));
        // Min and max are taken because a negative scale on the path can swap which corner ends up
        // left or bottom.
        var left = Mathf.Min(inner.x, outer.x);
        var right = Mathf.Max(inner.x, outer.x);
        var bottom = Mathf.Min(inner.y, outer.y);
        var top = Mathf.Max(inner.y, outer.y);
        // Positive padding shrinks the raycast rect: e.g. a wobble of 1.1 on a rest span of 0..100
        // maps back to about 0..90.9, so the right padding is about 9.1 before the margin is
        // subtracted.
        return new Vector4(left - rest.xMin, bottom - rest.yMin, rest.xMax - right, rest.yMax - top) - orig;
    }

    void UpdatePop(float dt)
    {
        var omega = PopFrequency * (2f * Mathf.PI);
        // The step is capped at 50 ms and split into four semi-implicit Euler substeps, each at
        // most 12.5 ms.
        const int Substeps = 4; // at the cap dt of 50 ms the raw step's energy growth would be visible
        var h = Mathf.Min(dt, 0.05f) / Substeps;
        for (var i = 0; i < Substeps; i++)
        {
            // This is a damped spring pulling popScale toward 1, with a damping ratio that comes
            // from the bounce slider.
            var acceleration = -omega * omega * (popScale - 1f) - 2f * UiBounce.Damping(PopDamping) * omega * popVelocity;
            popVelocity += acceleration * h;
            popScale += popVelocity * h;
        }
        // The pop settles only when both the offset and the velocity are small; a thresholds on
        // the offset alone would stop at an overshoot peak.
        if (Mathf.Abs(popScale - 1f) < Done * 0.15f && Mathf.Abs(popVelocity) < Done * 0.15f * omega)
        {
            Stop();
            return;
        }
        // Squash follows the velocity: growing widens x and narrows y. It is clamped to ±12%.
        var jelly = Mathf.Clamp(popVelocity * PopJelly * UiBounce.Amount, -PopJellyMax, PopJellyMax);
        transform.localScale = new Vector3(rest.x * popScale * (1f + jelly), rest.y * popScale * (1f - jelly), rest.z);
    }

    void Update()
    {
        if (!active)
        {
            enabled = false;
            return;
        }
        if (popping)
        {
            UpdatePop(Time.unscaledDeltaTime);
            return;
        }
        elapsed += Time.unscaledDeltaTime;
        var omega = Frequency * (2f * Mathf.PI);
        // Example: with an omega of about 34.6 rad/s and a decay of 0.3, the envelope drops below
        // 0.01 after about 0.44 s.
        var envelope = Mathf.Exp(-Damping * omega * elapsed);
        if (envelope < Done)
        {
            Stop();
            return;
        }
        var smooth = 1f + amount * envelope * Mathf.Sin(omega * elapsed);
        // The y reading lags x by 0.7 rad, so the two axes peak at different moments and give the
        // jelly look.
        var jelly = 1f + amount * envelope * Mathf.Sin(omega * elapsed - JellyLag);
        transform.localScale = new Vector3(rest.x * smooth, rest.y * jelly, rest.z);
        if (pinning)
        {
            wobble = new Vector2(smooth, jelly);
            ApplyPins();
        }
    }

    void Stop()
    {
        Unpin();
        // Rest is only written back when a wobble is running; otherwise it may hold a stale value.
        if (active) transform.localScale = rest;
        active = false;
        popping = false;
        enabled = false;
    }

    /// <summary>
    /// Disabling always snaps back to rest and restores the paddings, so a deactivated row never
    /// keeps a distorted scale.
    /// </summary>
    void OnDisable() => Stop();
}
