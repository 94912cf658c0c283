/*
 * Builds a full-screen celebration overlay at runtime and plays it from one clock, `t`, in
 * unscaled seconds. `Play` replaces any open overlay, creates a persistent canvas and calls
 * `Build`. `Build` lays out the backdrop, burst effects, member art, title, name plate, stat
 * chips, optional new-job plate and prompt, with most of them at zero scale or alpha. Each frame,
 * `Update` advances `t`, and `Animate` derives each element's state from `t` against the timeline
 * constants, while `Beat` makes each sound and burst fire once and `TickSparks` moves and removes
 * particles. Input after a short guard skips ahead to the settled state or starts a fade-out,
 * after which `Finish` destroys the overlay and invokes the callback; the generated sprites are
 * cached statically and shared by later overlays.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A full-screen code-built overlay for the moment a party member masters a
/// job: the member in their pose for THAT job bursts into a flash and settles
/// while the mastery bonus (<see cref="JobMastery.StatBonus"/> to every stat
/// the job uses) lands, any newly learned job is announced, and the
/// player presses a button to continue. Built at runtime like
/// <see cref="ShopUI"/> and <see cref="CharacterCreation"/>.
/// </summary>
public class JobMasteryCelebration : MonoBehaviour
{
    /// <summary>
    /// Sort order handed to `CodeUIBuilder.CreateCanvas`, so the overlay draws above canvases with
    /// lower sort orders.
    /// </summary>
    private const int SortOrder = 2550;

    // Timeline (seconds since the overlay opened).
    private const float MemberAt = 0.30f;
    private const float TitleAt = MemberAt + 0.25f;             // 0.55
    private const float FirstStatAt = TitleAt + 0.50f;          // 1.05
    /// <summary>
    /// Chip i lands at FirstStatAt + i * StatGap, so three chips land at 1.05, 1.35 and 1.65,
    /// before NewJobAt at 1.85.
    /// </summary>
    private const float StatGap = 0.30f;
    private const float NewJobAt = 1.85f;
    /// <summary>
    /// A press before this time skips ahead to it; a press at or after it closes the overlay.
    /// </summary>
    private const float SettledAt = 2.30f;                      // prompt can appear
    /// <summary>
    /// Compared against `t` in `Update`, so presses in the first half second do nothing at all.
    /// </summary>
    private const float InputGuard = 0.5f;                      // ignore early clicks

    private static readonly Color Gold = new Color(1f, 0.8f, 0.22f, 1f);
    private static readonly Color PaleGold = new Color(1f, 0.93f, 0.62f, 1f);
    private static readonly Color StatGreen = new Color(0.45f, 1f, 0.45f, 1f);
    private static readonly Color ChipBack = new Color(0.05f, 0.04f, 0.1f, 0.94f);

    /// <summary>
    /// Generated on first use and kept for the life of the program, so every later overlay reuses
    /// the same textures.
    /// </summary>
    private static Sprite raysSprite;
    private static Sprite glowSprite;
    private static Sprite dotSprite;
    /// <summary>
    /// The live overlay, if any: `Play` replaces it, while `Finish` and `OnDestroy` clear it only
    /// when it still points at themselves.
    /// </summary>
    private static JobMasteryCelebration current;

    /// <summary>
    /// Cleared in `Finish` before it is invoked, so the callback runs at most once.
    /// </summary>
    private System.Action onDone;
    /// <summary>
    /// Every animation is computed from this value, and `SkipToEnd` moves it forward to jump the
    /// timeline.
    /// </summary>
    private float t;
    /// <summary>
    /// Once set, `Update` only fades the group out and stops animating and reading input.
    /// </summary>
    private bool closing;

    private CanvasGroup group;
    private Image backdrop;
    private RectTransform rays;
    private Image raysImage;
    private Image glow;
    private RectTransform member;
    private Image flash;
    private RectTransform title;
    private TextMeshProUGUI titleText;
    private CanvasGroup nameGroup;
    private RectTransform newJob;
    private RectTransform prompt;
    private RectTransform sparkLayer;
    /// <summary>
    /// Earliest `t` at which the next rising mote may spawn.
    /// </summary>
    private float nextEmber;
    /// <summary>
    /// Bit mask of one-shot cues already fired, one bit per `Beat` id.
    /// </summary>
    private int beatsPlayed;

    /// <summary>
    /// Kept in the order `JobMastery.StatsFor` returned, which sets both their left-to-right
    /// placement and their landing order.
    /// </summary>
    private readonly List<RectTransform> chips = new List<RectTransform>();
    private readonly List<Spark> sparks = new List<Spark>();

    /// <summary>True while the overlay is up.</summary>
    public static bool IsShowing => current != null;

    /// <summary>
    /// Show the mastery moment for <paramref name="who"/> reaching mastery in his
    /// current job. Calls <paramref name="done"/> when dismissed, on any scene:
    /// the overlay is DontDestroyOnLoad, so it can outlive the scene it
    /// opened from.
    /// </summary>
    public static void Play(PartyMember who, System.Action done)
    {
        // A null member and a member without a job both skip the overlay and call `done` at once,
        // so the caller's flow still continues.
        JobInstance job = who?.currentJob;
        if (job == null)
        {
            done?.Invoke();
            return;
        }

        // The open overlay is replaced without running its callback; `Destroy` is deferred, so
        // when the old instance's `OnDestroy` runs, `current` already points at the new one and is
        // left alone.
        if (current != null)
            Destroy(current.gameObject);

        Canvas canvas = CodeUIBuilder.CreateCanvas(null, "JobMasteryCelebration", SortOrder);
        DontDestroyOnLoad(canvas.gameObject);
        current = canvas.gameObject.AddComponent<JobMasteryCelebration>();
        // Set before `Build`, so the callback is in place however the overlay later ends.
        current.onDone = done;
        current.Build(who);
    }

    private void Build(PartyMember who)
    {
        // Non-null here because `Play` returns early when `currentJob` is null.
        JobInstance job = who.currentJob;
        RectTransform root = (RectTransform)transform;

        // The alpha of this group is what `Update` fades to zero after `Close`.
        group = gameObject.AddComponent<CanvasGroup>();

        // Starts fully transparent; `Animate` raises its alpha toward 0.94 over the first 0.35
        // seconds.
        backdrop = CodeUIBuilder.CreatePanel(root, "Backdrop", new Color(0f, 0f, 0f, 0f), true, true);

        RectTransform stage = CodeUIBuilder.CreateRect(root, "Stage");
        // A centred stage at the reference resolution, so every anchored position below is in
        // reference pixels from the screen centre.
        CodeUIBuilder.Place(stage, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, CodeUIBuilder.ReferenceResolution);

        // ----- the burst behind the member -----
        raysImage = AddImage(stage, "Rays", RaysSprite(), new Color(Gold.r, Gold.g, Gold.b, 0f), new Vector2(0f, 40f), new Vector2(1250f, 1250f));
        rays = raysImage.rectTransform;
        glow = AddImage(stage, "Glow", GlowSprite(), new Color(1f, 0.85f, 0.4f, 0f), new Vector2(0f, 40f), new Vector2(620f, 620f));
        // Created after Rays and Glow but before Member, so sparks draw over the glow and under
        // the member art.
        sparkLayer = CodeUIBuilder.CreateRect(stage, "Sparks");
        CodeUIBuilder.Stretch(sparkLayer);

        // ----- the member, in their idle pose for the mastered job -----
        Sprite art = PartyArt.IdleSprite(who, job.jobId);
        Image artImage = AddImage(stage, "Member", art, Color.white, new Vector2(0f, 40f), new Vector2(320f, 320f));
        artImage.preserveAspect = true;
        member = artImage.rectTransform;
        // Hidden at zero scale until `Animate` grows it with `Overshoot` from MemberAt.
        member.localScale = Vector3.zero;

        // A full-screen flash, fired once as the member pops in.
        flash = CodeUIBuilder.CreatePanel(root, "Flash", new Color(1f, 1f, 1f, 0f), true, false);

        // ----- the announcement -----
        titleText = AddText(stage, "Title", "JOB MASTERED", 104f, Gold, new Vector2(0f, 380f), new Vector2(1600f, 130f));
        titleText.characterSpacing = 14f;
        titleText.fontStyle = FontStyles.Bold;
        titleText.outlineWidth = 0.18f;
        titleText.outlineColor = new Color32(70, 30, 0, 255);
        title = titleText.rectTransform;
        // Zero scale until TitleAt, when it shrinks from 2.4 down to 1 to give the stamp.
        title.localScale = Vector3.zero;

        RectTransform namePlate = CodeUIBuilder.CreateRect(stage, "Names");
        CodeUIBuilder.Place(namePlate, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -205f), new Vector2(1200f, 110f));
        nameGroup = namePlate.gameObject.AddComponent<CanvasGroup>();
        // Names stay invisible until `Animate` fades this group in just after the title.
        nameGroup.alpha = 0f;
        AddText(namePlate, "Name", who.Name, 52f, Color.white, new Vector2(0f, 24f), new Vector2(1200f, 60f));
        TextMeshProUGUI jobLine = AddText(namePlate, "Job", job.GetDisplayName().ToUpperInvariant(), 34f, PaleGold, new Vector2(0f, -30f), new Vector2(1200f, 44f));
        jobLine.characterSpacing = 10f;

        // ----- the stat bonus, one chip per stat the job uses -----
        foreach (string statId in JobMastery.StatsFor(job.jobId))
            chips.Add(BuildChip(stage, statId));

        // Total row width is the chip widths plus 40 px gaps; for chips of 250, 300 and 250,
        // rowWidth is 880, the cursor starts at -440, and the centres come out at -315, 0 and 315.
        float rowWidth = 40f * (chips.Count - 1);
        foreach (RectTransform chip in chips)
            rowWidth += chip.sizeDelta.x;
        float cursor = -rowWidth * 0.5f;
        foreach (RectTransform chip in chips)
        {
            chip.anchoredPosition = new Vector2(cursor + chip.sizeDelta.x * 0.5f, -320f);
            cursor += chip.sizeDelta.x + 40f;
        }

        // ----- the newly learned job, when this one opened one -----
        string opened = job.masteryNewJob;
        // Null when the job opens nothing, there is no database, or the job id is not found;
        // `newJob` then stays null and `Animate` skips it.
        string openedName = string.IsNullOrEmpty(opened)
            ? null
            : GameDatabase.Instance?.GetJob(opened)?.displayName;
        if (!string.IsNullOrEmpty(openedName))
        {
            Image plate = CodeUIBuilder.CreatePanel(stage, "NewJob", new Color(0.35f, 0.22f, 0.02f, 0.92f), false, false);
            newJob = plate.rectTransform;
            CodeUIBuilder.Place(newJob, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -425f), new Vector2(760f, 64f));
            AddEdges(newJob, Gold, 3f);
            TextMeshProUGUI line = AddText(newJob, "Text", "NEW JOB   <color=#FFFFFF>" + openedName.ToUpperInvariant() + "</color>", 34f, Gold, Vector2.zero, new Vector2(740f, 60f));
            line.characterSpacing = 6f;
            // Zero x scale with full y scale, so the plate opens sideways from its centre.
            newJob.localScale = new Vector3(0f, 1f, 1f);
        }

        // ----- the prompt, held back until the stats have all landed -----
        Image marker = CodeUIBuilder.CreatePanel(stage, "Prompt", Gold, false, false);
        prompt = marker.rectTransform;
        CodeUIBuilder.Place(prompt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -500f), new Vector2(22f, 22f));
        // A 22 px square turned 45 degrees so it reads as a diamond, transparent until SettledAt.
        prompt.localRotation = Quaternion.Euler(0f, 0f, 45f);
        marker.color = new Color(Gold.r, Gold.g, Gold.b, 0f);
    }

    /// <summary>A bonus chip sized to fit its text, so any stat name can sit in it.</summary>
    private RectTransform BuildChip(RectTransform parent, string statId)
    {
        Image plate = CodeUIBuilder.CreatePanel(parent, "Chip_" + statId, ChipBack, false, false);
        RectTransform rect = plate.rectTransform;
        CodeUIBuilder.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(250f, 92f));
        string name = (GameDatabase.Instance?.GetCoreStat(statId)?.displayName ?? statId).ToUpperInvariant();
        TextMeshProUGUI line = AddText(
            rect, "Text",
            $"<color=#{ColorUtility.ToHtmlStringRGB(StatGreen)}>+{JobMastery.StatBonus}</color>  {name}",
            44f, Color.white, Vector2.zero, new Vector2(250f, 92f));
        line.characterSpacing = 4f;

        // At least 250 px, otherwise the single-line text width rounded up plus 72 px of padding;
        // a preferred width of 301.4 gives 374.
        float width = Mathf.Max(250f, Mathf.Ceil(line.GetPreferredValues(line.text).x) + 72f);
        rect.sizeDelta = new Vector2(width, 92f);
        // The text box is widened to match, so centred text stays centred in a wider plate.
        line.rectTransform.sizeDelta = new Vector2(width, 92f);
        AddEdges(rect, Gold, 3f);
        rect.localScale = Vector3.zero;
        return rect;
    }

    // ----- animation --------------------------------------------------------

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        t += dt;

        if (closing)
        {
            // Moves alpha by dt/0.3 each frame, so a full fade from 1 takes 0.3 seconds.
            group.alpha = Mathf.MoveTowards(group.alpha, 0f, dt / 0.3f);
            if (group.alpha <= 0f)
                Finish();
            // Returning here stops animation, sparks and input for the rest of the fade.
            return;
        }

        // `Animate` runs before `TickSparks`, so sparks spawned this frame get their first step in
        // the same frame.
        Animate();
        TickSparks(dt);

        // Reads go straight to KeyBindingManager - no per-frame allocation.
        if (t >= InputGuard && Pressed())
        {
            // The first press during the intro jumps to the settled state; only a later press
            // closes.
            if (t < SettledAt) SkipToEnd();
            else Close();
        }
    }

    /// <summary>
    /// Each element is recomputed from `t` rather than stepped, so moving `t` in `SkipToEnd` lands
    /// everything in its end pose; only the flash alpha, the cue mask and the ember timer carry
    /// over between frames.
    /// </summary>
    private void Animate()
    {
        // Backdrop darkens first so the rest reads as the point of the screen.
        backdrop.color = new Color(0f, 0f, 0f, 0.94f * Ease(t / 0.35f));

        // The rays turn slowly, swelling in while the member arrives.
        float raysIn = Ease(t / 0.6f);
        // Negative angle growing at 14 degrees per second turns the rays clockwise.
        rays.localRotation = Quaternion.Euler(0f, 0f, -t * 14f);
        rays.localScale = Vector3.one * Mathf.Lerp(0.25f, 1f, raysIn);
        raysImage.color = new Color(Gold.r, Gold.g, Gold.b, 0.32f * raysIn);
        float glowBreath = 0.85f + 0.15f * Mathf.Sin(t * 3.2f);
        glow.color = new Color(1f, 0.85f, 0.4f, TitleAt * raysIn * glowBreath);
        glow.rectTransform.localScale = Vector3.one * (0.9f + 0.1f * glowBreath);

        // The member: pop up from nothing, hold a gentle bob.
        float memberIn = t - MemberAt;
        if (memberIn >= 0f)
        {
            // Runs every frame after MemberAt, but `Beat` fires the burst, flash and sound once.
            Beat(1, () =>
            {
                Burst(new Vector2(0f, 40f), 42, 420f, 1000f);
                flash.color = new Color(1f, 1f, 1f, 0.55f);
                SoundPlayer.Play("battle/holy", 0.9f, 1f);
            });
            // Grows from zero over 0.35 s, peaking near 1.15 before settling at 1.
            float scale = Overshoot(memberIn / 0.35f);
            float bob = 1f + 0.025f * Mathf.Sin(t * 2.4f);
            member.localScale = Vector3.one * scale * bob;
        }
        // Decays from 0.55 at 2.2 per second, so the flash fades in about a quarter second.
        flash.color = new Color(1f, 1f, 1f, Mathf.MoveTowards(flash.color.a, 0f, Time.unscaledDeltaTime * 2.2f));

        // The announcement drops in and stamps.
        float titleIn = t - TitleAt;
        if (titleIn >= 0f)
        {
            Beat(2, () => SoundPlayer.Play("battle/chime", 1f, 1f));
            // Scale falls from 2.4 to 1 over 0.22 seconds after TitleAt.
            float drop = Mathf.Clamp01(titleIn / 0.22f);
            title.localScale = Vector3.one * Mathf.Lerp(2.4f, 1f, Ease(drop));
            float gleam = Mathf.PingPong(t * 0.9f, 1f);
            titleText.color = Color.Lerp(Gold, PaleGold, gleam * gleam);
            // Starts 0.15 s after the title; negative inputs clamp to zero inside `Ease`, so the
            // names stay hidden until then.
            nameGroup.alpha = Ease((titleIn - 0.15f) / 0.3f);
        }

        // Stat chips, one after another - the bonus made legible.
        for (int i = 0; i < chips.Count; i++)
        {
            float at = FirstStatAt + i * StatGap;
            float since = t - at;
            if (since < 0f) continue;
            // `Beat` runs the action immediately, but the copy still binds each closure to its own
            // chip.
            int index = i;
            Beat(3 + i, () =>
            {
                // Pitch climbs 0.24 per chip, so the chips sound at 1.26, 1.50 and 1.74.
                SoundPlayer.Play("battle/chime", 1f, 1.26f + 0.24f * index);
                Burst(chips[index].anchoredPosition, 16, 260f, 600f);
            });
            chips[i].localScale = Vector3.one * Overshoot(since / 0.3f);
        }

        // The new job slides open.
        if (newJob != null)
        {
            float since = t - NewJobAt;
            if (since >= 0f)
            {
                Beat(10, () => SoundPlayer.Play("battle/chime", 1f, 2f));
                newJob.localScale = new Vector3(Ease(since / 0.3f), 1f, 1f);
            }
        }

        // The prompt waits until everything has landed.
        float promptAt = t - SettledAt;
        Image pulse = prompt.GetComponent<Image>();
        // Alpha stays zero until SettledAt, then eases in over 0.3 seconds.
        pulse.color = new Color(Gold.r, Gold.g, Gold.b, promptAt > 0f ? Ease(promptAt / 0.3f) : 0f);
        prompt.anchoredPosition = new Vector2(0f, -500f + 6f * Mathf.Sin(t * 5f));

        // A slow rise of gold motes behind the member, once he is on his feet.
        if (t > MemberAt && t >= nextEmber)
        {
            // At most one mote per 0.09 s, spawned below the bottom edge; the negative gravity of
            // -40 keeps speeding it upward.
            nextEmber = t + 0.09f;
            Vector2 start = new Vector2(UnityEngine.Random.Range(-700f, 700f), -560f);
            AddSpark(start, new Vector2(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(140f, 260f)), -40f, UnityEngine.Random.Range(2.2f, 3.6f), UnityEngine.Random.Range(6f, 11f));
        }
    }

    // ----- input ------------------------------------------------------------

    /// <summary>
    /// Confirm/Cancel, read un-allocated from KeyBindingManager. Deliberately not
    /// <c>InputManager.Instance.WasConfirmPressed()</c>: that builds a new
    /// IReadOnlyList on every call, and Update reads input every frame.
    /// </summary>
    private static bool Pressed()
    {
        // The tutorial tips own the input while one is waiting.
        if (TutorialTips.BlocksInput) return false;

        // Either bound action or either mouse button counts as a press; with no
        // `KeyBindingManager`, only the mouse is read.
        var input = KeyBindingManager.Instance;
        return (input != null && (input.IsPressed(KeyBindingManager.GameAction.Confirm) || input.IsPressed(KeyBindingManager.GameAction.Cancel)))
            || Input.GetMouseButtonDown(0)
            || Input.GetMouseButtonDown(1);
    }

    /// <summary>Play a cue once, ignore on repeats; ids are unique per timeline step.</summary>
    private void Beat(int id, System.Action action)
    {
        // Each id owns one bit, so ids must stay below 31 to fit the int mask.
        int bit = 1 << id;
        if ((beatsPlayed & bit) != 0) return;
        beatsPlayed |= bit;
        action();
    }

    private void Burst(Vector2 at, int count, float minSpeed, float maxSpeed)
    {
        for (int i = 0; i < count; i++)
        {
            // Random direction and speed; the gravity of 900 then pulls the burst down as it
            // fades.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float speed = UnityEngine.Random.Range(minSpeed, maxSpeed);
            Vector2 velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
            AddSpark(at, velocity, 900f, UnityEngine.Random.Range(0.7f, 1.4f), UnityEngine.Random.Range(8f, 18f));
        }
    }

    private void AddSpark(Vector2 at, Vector2 velocity, float gravity, float life, float size)
    {
        // About 30% of sparks are pure white; the rest fall somewhere between the two golds.
        Color color = UnityEngine.Random.value < 0.3f ? Color.white : Color.Lerp(Gold, PaleGold, UnityEngine.Random.value);
        Image image = AddImage(sparkLayer, "Spark", DotSprite(), color, at, new Vector2(size, size));
        image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 90f));
        sparks.Add(new Spark
        {
            rect = image.rectTransform,
            image = image,
            velocity = velocity,
            spin = UnityEngine.Random.Range(-360f, 360f),
            life = life,
            gravity = gravity,
            color = color,
        });
    }

    private void TickSparks(float dt)
    {
        // Walks backwards so `RemoveAt` does not skip the next spark.
        for (int i = sparks.Count - 1; i >= 0; i--)
        {
            Spark s = sparks[i];
            s.age += dt;
            // A null rect means the spark's object is already gone, so it is only dropped from the
            // list.
            if (s.age >= s.life || s.rect == null)
            {
                if (s.rect != null) Destroy(s.rect.gameObject);
                sparks.RemoveAt(i);
                continue;
            }
            // `Spark` is a class, so these changes to `s` persist in the list.
            s.velocity.y -= s.gravity * dt;
            // Drag shrinks velocity by 0.9·dt of itself each frame, roughly a 60% loss per second.
            s.velocity *= 1f - 0.9f * dt;
            s.rect.anchoredPosition += s.velocity * dt;
            s.rect.Rotate(0f, 0f, s.spin * dt);
            // Alpha falls linearly from 1 at birth to 0 at the end of its life.
            float fade = 1f - s.age / s.life;
            s.image.color = new Color(s.color.r, s.color.g, s.color.b, fade);
        }
    }

    // ----- input actions ----------------------------------------------------

    /// <summary>Jump every in-flight animation to its end, without replaying cues.</summary>
    private void SkipToEnd()
    {
        // int.MaxValue sets bits 0 to 30, so every remaining cue counts as played and no burst,
        // flash or sound fires after the jump.
        beatsPlayed = int.MaxValue;
        // Just past SettledAt, so every element computes its end pose and the next press closes.
        t = SettledAt + 0.01f;
    }

    private void Close()
    {
        // `Update` takes over from here and calls `Finish` when the fade reaches zero.
        closing = true;
        UiSounds.Confirm();
    }

    private void Finish()
    {
        // Cleared before the callback, so `IsShowing` is false inside it and the callback can open
        // a new overlay.
        if (current == this) current = null;
        // Copied and cleared before `Destroy`, so the callback runs once and after this overlay is
        // marked for removal.
        var done = onDone;
        onDone = null;
        Destroy(gameObject);
        done?.Invoke();
    }

    private void OnDestroy()
    {
        // Covers the overlay being destroyed without passing through `Finish`.
        if (current == this) current = null;
    }

    // ----- small helpers ----------------------------------------------------

    private static Image AddImage(RectTransform parent, string name, Sprite sprite, Color color, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        // Decorative images ignore raycasts, so they never catch the clicks `Pressed` reads.
        img.raycastTarget = false;
        CodeUIBuilder.Place(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, size);
        return img;
    }

    private static TextMeshProUGUI AddText(RectTransform parent, string name, string content, float size, Color color, Vector2 position, Vector2 box)
    {
        TextMeshProUGUI text = CodeUIBuilder.CreateText(parent, name, content, size, color, TextAlignmentOptions.Center);
        text.richText = true;
        // No wrapping keeps text on one line, so `GetPreferredValues` in `BuildChip` measures its
        // full single-line width.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(text.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, box);
        return text;
    }

    private static void AddEdges(RectTransform rect, Color color, float width)
    {
        // Builds one strip anchored along a side of `rect`, with the offsets giving it `width`
        // pixels of thickness inside the edge.
        void Edge(string name, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform e = CodeUIBuilder.CreatePanel(rect, name, color, false, false).rectTransform;
            e.anchorMin = min;
            e.anchorMax = max;
            e.offsetMin = offsetMin;
            e.offsetMax = offsetMax;
        }

        // Anchored across the top edge, with offsetMin.y of -width pulling the strip's bottom down
        // by `width` pixels.
        Edge("Top", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -width), Vector2.zero);
        Edge("Bottom", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, width));
        Edge("Left", Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(width, 0f));
        Edge("Right", new Vector2(1f, 0f), Vector2.one, new Vector2(-width, 0f), Vector2.zero);
    }

    /// <summary>
    /// Cubic ease-out on a clamped input: Ease(0.5) is 1 - 0.125 = 0.875.
    /// </summary>
    private static float Ease(float x)
    {
        x = Mathf.Clamp01(x);
        return 1f - (1f - x) * (1f - x) * (1f - x);
    }

    /// <summary>
    /// Runs from 0 at x = 0 to 1 at x = 1, overshooting to about 1.154 near x = 0.54 for a
    /// pop-and-settle.
    /// </summary>
    private static float Overshoot(float x)
    {
        x = Mathf.Clamp01(x);
        return 1f + 3.2f * Mathf.Pow(x - 1f, 3f) + 2.2f * Mathf.Pow(x - 1f, 2f);
    }

    private static Sprite RaysSprite()
    {
        if (raysSprite != null) return raysSprite;
        const int res = 256;
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color32[] pixels = new Color32[res * res];
        float half = res / 2f;
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                float dx = x - half + 0.5f;
                float dy = y - half + 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) / half;
                // `Atan2` spans -π to π, so this runs from -8 to 8 and each whole number marks one
                // of 16 spokes.
                float angle = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) * 16f;
                float ray = Mathf.Abs(angle - Mathf.Round(angle));
                // Full alpha within 0.26 of a spoke centre, fading to zero at 0.32.
                float rays = Mathf.Clamp01((0.32f - ray) / 0.06f);
                // Alpha is zero at both the centre and the rim, ramping up over the inner sixth of
                // the radius.
                float falloff = Mathf.Clamp01(1f - r) * Mathf.Clamp01(r * 6f);
                pixels[y * res + x] = new Color32(255, 255, 255, (byte)(255f * rays * falloff));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        raysSprite = Sprite.Create(tex, new Rect(0f, 0f, res, res), new Vector2(0.5f, 0.5f));
        return raysSprite;
    }

    private static Sprite GlowSprite()
    {
        if (glowSprite != null) return glowSprite;
        const int res = 128;
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color32[] pixels = new Color32[res * res];
        float half = res / 2f;
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                float dx = x - half + 0.5f;
                float dy = y - half + 0.5f;
                float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / half);
                // Quadratic falloff from opaque at the centre to zero at the rim; corners clamp to
                // zero.
                float a = (1f - r) * (1f - r);
                pixels[y * res + x] = new Color32(255, 255, 255, (byte)(255f * a));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        glowSprite = Sprite.Create(tex, new Rect(0f, 0f, res, res), new Vector2(0.5f, 0.5f));
        return glowSprite;
    }

    private static Sprite DotSprite()
    {
        if (dotSprite != null) return dotSprite;
        const int res = 4;
        // A solid white 4x4 with point filtering, so sparks draw as crisp squares tinted by their
        // Image colour.
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Color32[] pixels = new Color32[res * res];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(pixels);
        tex.Apply();
        dotSprite = Sprite.Create(tex, new Rect(0f, 0f, res, res), new Vector2(0.5f, 0.5f));
        return dotSprite;
    }

    private sealed class Spark
    {
        public RectTransform rect;
        public Image image;
        public Vector2 velocity;
        public float spin;
        public float life;
        public float age;
        public float gravity;
        public Color color;
    }
}
