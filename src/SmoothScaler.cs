using UnityEngine;

/// <summary>
/// Pops panels open on a damped spring and closes them with a wind-up, then a shut. The GameObject
/// is switched off when a close completes. In plain mode both ways are a straight move.
/// </summary>
public class SmoothScaler : MonoBehaviour
{
    // Kinds of motion. None = at rest / wherever it was put.
    private enum Motion { None, Spring, Hiding, Linear }

    [Header("Smooth Scale Settings")] [SerializeField]
    protected float scaleSpeed = 10f; // Speed of the plain, linear move

    [SerializeField] protected float snapThreshold = 0.01f;

    // Scale when shown. Handhelds start ~25% up (see Awake).
    [SerializeField] protected Vector3 shownScale = Vector3.one;
    [SerializeField] protected Vector3 hiddenScale = Vector3.zero;

    [SerializeField] private bool manageCanvasGroup = true;

    [SerializeField] private bool showOnAwake = true;
    // Two knobs: how fast it settles, and how much it wobbles.
    private float popDamping = DefaultPopDamping;
    private float jelly = DefaultJelly;

    const float PopFrequency = 3.2f; // pop frequency, in cycles per second
    const float DefaultPopDamping = 0.42f;
    const float DefaultJelly = 0.035f;
    const float JellyMax = 0.14f;
    const float SettleEpsilon = 0.0015f;

    private CanvasGroup canvasGroup;
    protected Vector3 targetScale;
    protected bool isAnimating;
    private bool plainShow;
    private Motion motion;
    private Vector3 springScale;
    private Vector3 springVelocity;

    public bool ManageCanvasGroup
    {
        get => manageCanvasGroup;
        set => manageCanvasGroup = value;
    }

    public bool IsAnimating => isAnimating;
    public Vector3 ShownScale => shownScale;

    public void SetShownScale(float scale)
    {
        shownScale = new Vector3(scale, scale, shownScale.z);
        // Set so Awake does not apply the handheld up-scale on top of this size.
        handheldScaleApplied = true; // the user asked for this size - don't undercut it on Awake
        // A zero target means hidden or closing, so changing the size never reopens a panel.
        if (targetScale != Vector3.zero)
            ScaleTo(shownScale);
    }
    public void SetShownScaleWhileUp(float scale)
    {
        shownScale = new Vector3(scale, scale, shownScale.z);
        handheldScaleApplied = true; // the user asked for this size - don't undercut it on Awake
        // While showing, chase the new size. While hidden or hiding, leave it be.
        if (targetScale != Vector3.zero && (motion != Motion.None || transform.localScale.x > 0.0001f))
            ScaleTo(shownScale);
    }

    public bool ShowOnAwake
    {
        get => showOnAwake;
        set => showOnAwake = value;
    }

    // Handhelds: UI is sized up by one rule, ~25% at most.
    [SerializeField][HideInInspector] private bool handheldScaleApplied;

    protected virtual void Awake()
    {
        // Handheld up-scale applied ONCE here. Idempotent via a serialized flag (Awake
        // re-runs after scene reload/resets) and skipped for a user-set shownScale (SetShownScale).
        if (HandheldUi.Active && !handheldScaleApplied)
        {
            handheldScaleApplied = true;
            // Only sizes under 1 grow, and never past 1. For example, 0.7 becomes 0.875, and 0.9
            // becomes 1 rather than 1.125.
            if (shownScale.x < 1f)
            {
                float handheldUp = Mathf.Min(1f, shownScale.x * 1.25f);
                shownScale = new Vector3(handheldUp, handheldUp, shownScale.z);
            }
        }
        targetScale = transform.localScale;
        canvasGroup = GetComponent<CanvasGroup>();

        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // Starts from zero so Show pops up from nothing.
        if (gameObject.activeInHierarchy)
        {
            transform.localScale = Vector3.zero;
            if (showOnAwake)
                Show();
            else
            {
                // Left active, so the object's other components still wake and start; the zero
                // target keeps it counted as closed until Show.
                targetScale = Vector3.zero;
                gameObject.SetActive(true);
            }
        }
    }
    public void SetSpring(float damping, float squash)
    {
        // Damping is kept within 0.05 to 2. Squash has no upper bound here because the squash it
        // produces is capped at JellyMax.
        popDamping = Mathf.Clamp(damping, 0.05f, 2f);
        jelly = Mathf.Max(0f, squash);
    }
    public void SetPlainShow(bool on) => plainShow = on;

    /// <summary>
    /// True once the completion has fired while the spring is still wobbling to rest.
    /// </summary>
    public bool IsSettling => motion != Motion.None && !isAnimating;

    // True while heading to a closed state.
    public bool IsClosing { get { return targetScale == Vector3.zero; } }

    // Normalised distance left in the pop: 1 = just kicked, 0 = settled.
    public float PopRemaining
    {
        get
        {
            if (motion == Motion.None) return 0f;        // at rest
            // Infinity, so a close never reads as nearly done.
            if (motion == Motion.Hiding || targetScale == Vector3.zero) return float.PositiveInfinity; // a close
            float span = Mathf.Max(Mathf.Abs(targetScale.x), 0.0001f);
            if (motion == Motion.Linear)
                return Mathf.Abs(transform.localScale.x - targetScale.x) / span; // straight line, closes on its own
            // Damped spring: width distance plus in-units speed, over the same scale.
            float w = 2f * Mathf.PI * PopFrequency;
            float settle = springScale.x - targetScale.x;
            // Dividing velocity by w turns speed into a distance. At rest, 0.2 away from a target
            // of 1 reads 0.2.
            float toClose = springVelocity.x / w;
            return Mathf.Sqrt(settle * settle + toClose * toClose) / span;
        }
    }

    protected virtual void Update()
    {
        // Nothing to do at rest.
        if (motion == Motion.None)
            return;
        if (Wait.Instant)
        {
            // The spring may already have fired its completion while settling, so it only fires
            // here if it has not.
            bool wasAnimating = isAnimating;
            transform.localScale = targetScale;
            springScale = targetScale;
            springVelocity = Vector3.zero;
            motion = Motion.None;
            isAnimating = false;
            if (wasAnimating)
                OnScaleComplete();
            return;
        }

        // Clamped so a hitch can't blow the spring up; fixed substeps inside (below).
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (motion == Motion.Linear) UpdateLinear(dt);
        else if (motion == Motion.Hiding) UpdateHide(dt);
        else UpdateSpring(dt);
    }

    // The straight move (plain mode).
    private void UpdateLinear(float dt)
    {
        transform.localScale = Vector3.MoveTowards(transform.localScale, targetScale, scaleSpeed * dt);
        if (Vector3.Distance(transform.localScale, targetScale) < snapThreshold)
        {
            transform.localScale = targetScale;
            springScale = targetScale; springVelocity = Vector3.zero; // Hide eases from here
            motion = Motion.None;
            isAnimating = false;
            OnScaleComplete();
        }
    }

    // The pop: the damped spring, settling onto the target with a wobble.
    private void UpdateSpring(float dt)
    {
        // Semi-implicit Euler in four substeps: a = -w^2 (x - target) - 2 d w v.
        float w = 2f * Mathf.PI * PopFrequency;
        // With w = 2π·3.2 ≈ 20.1 rad/s, a 60 fps frame gives h ≈ 0.0042 s per substep.
        const int steps = 4;
        float h = dt / steps;
        Vector3 before = springScale - targetScale;
        float damping = UiBounce.Damping(popDamping);
        for (int i = 0; i < steps; i++)
        {
            Vector3 acceleration = -w * w * (springScale - targetScale) - 2f * damping * w * springVelocity;
            springVelocity += acceleration * h;
            springScale += springVelocity * h;
        }
        Vector3 distance = springScale - targetScale;
        // Fires once, the first time the pop crosses the target (the offset changes sign) or gets
        // within snapThreshold. Handlers run at the overshoot, and the wobble carries on after
        // that.
        if (isAnimating && (Vector3.Dot(before, distance) <= 0f || distance.magnitude < snapThreshold))
        {
            isAnimating = false;
            OnScaleComplete();
            // For example, ResetScale called from the handler.
            if (motion == Motion.None) return; // the completion handler ended the motion
        }
        // Rests when the offset is under 0.0015 and the speed is under 0.0015·w, about 0.03 per
        // second.
        if (distance.magnitude < SettleEpsilon && springVelocity.magnitude < SettleEpsilon * w)
        {
            springScale = targetScale; springVelocity = Vector3.zero;
            motion = Motion.None;
            transform.localScale = targetScale;
            return;
        }
        // Squash as it pops: width against height by the width-axis velocity, capped at JellyMax.
        float span = Mathf.Max(Mathf.Abs(targetScale.x), 0.0001f);
        // For example, velocity 2 at target 1, jelly 0.035 and Amount 1 give a squash of 0.07.
        // Width grows 7% and height shrinks 7%.
        float squash = Mathf.Clamp(springVelocity.x / span * jelly * UiBounce.Amount, -JellyMax, JellyMax);
        transform.localScale = new Vector3(springScale.x * (1f + squash), springScale.y * (1f - squash), springScale.z);
    }

    // The close animation: a quick wind-up that puffs it up a hair, then the shut - the scale
    // squared. No spring: a closing panel shouldn't come back to rest.
    private float hideElapsed;
    private Vector3 hideFrom;   // the scale the hide started from
    const float HideWindUpSeconds = 0.06f; // a few frames of the wind-up, then the shut
    const float HideWindUp = 0.07f;                         // how much it puffs up before it shuts
    const float HideShutSeconds = 0.12f;                         // the shut, squared, then it's gone

    private void UpdateHide(float dt)
    {
        // Already at zero, so it finishes this frame.
        if (hideFrom == Vector3.zero)
            hideElapsed = HideWindUpSeconds + HideShutSeconds; // no start pose: go straight to the closed shape
        else
            hideElapsed += dt;

        const float overshootWindupFinal = HideWindUpSeconds + HideShutSeconds;
        if (hideElapsed < HideWindUpSeconds)
        {
            float k = hideElapsed / HideWindUpSeconds; // 0..1 through the wind-up
            // Eases up to (1 + wind-up) by the end of the wind-up, so the shut picks up from there.
            float eased = 1f + HideWindUp * UiBounce.Amount * k * (2f - k);
            transform.localScale = new Vector3(
                hideFrom.x * eased,
                hideFrom.y * (2f - eased),
                hideFrom.z);
            return;
        }

        // The shut, from the wound-up size down to zero.
        float t = Mathf.Clamp01((hideElapsed - HideWindUpSeconds) / HideShutSeconds);
        // Falls as 1 − t². At t = 0.5 and Amount 1: 1.07 × 0.75 ≈ 0.80.
        float s = (1f + HideWindUp * UiBounce.Amount) * (1f - t * t);
        transform.localScale = new Vector3(hideFrom.x * s, hideFrom.y * s, hideFrom.z);
        if (t >= 1f || hideElapsed >= overshootWindupFinal) // the hide's time cap
        {
            transform.localScale = targetScale; // Vector3.zero - closed
            springScale = targetScale; springVelocity = Vector3.zero;
            motion = Motion.None;
            isAnimating = false;
            OnScaleComplete();
        }
    }

    public virtual void ScaleTo(Vector3 newScale, float speedMultiplier = -1f)
    {
        targetScale = newScale;
        // A non-positive value, the default, keeps the current scaleSpeed.
        if (speedMultiplier > 0f) scaleSpeed = speedMultiplier;
        isAnimating = true;
        // plainShow affects only opening. Closes still take the hide shape unless UiBounce.Plain
        // is set.
        if (UiBounce.Plain || (plainShow && newScale != Vector3.zero))
        {
            // Mechanical.
            motion = Motion.Linear;
        }
        else if (newScale == Vector3.zero)
        {
            // CLOSING gets its own shape (wind-up, then the shut).
            hideFrom = motion == Motion.Spring ? springScale : transform.localScale;
            hideElapsed = 0f;
            motion = Motion.Hiding;
        }
        else
        {
            // A retarget in mid-pop keeps the spring's velocity.
            if (motion != Motion.Spring)
            {
                // Pop FROM whatever size it is now - a retarget is a re-target, not a restart.
                springScale = transform.localScale;
                springVelocity = Vector3.zero;
            }
            motion = Motion.Spring;
        }
    }

    public virtual void ResetScale()
    {
        targetScale = transform.localScale;
        springScale = targetScale;
        springVelocity = Vector3.zero;
        motion = Motion.None;
        isAnimating = false;
    }

    public virtual void Show()
    {
        // Activated first, because an inactive object gets no Update and the animation would never
        // advance.
        gameObject.SetActive(true);
        ScaleTo(shownScale);
    }

    public virtual void Hide()
    {
        // Input is cut as the close starts. Only OnScaleComplete for a non-zero target gives it
        // back.
        if (manageCanvasGroup && canvasGroup != null)
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        ScaleTo(Vector3.zero);
    }

    protected virtual void OnScaleComplete()
    {
        if (targetScale == Vector3.zero)
        {
            // Switching the object off also stops its Update until Show activates it again.
            gameObject.SetActive(false);
        }
        else if (manageCanvasGroup && canvasGroup != null)
        {
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }
    }
}
