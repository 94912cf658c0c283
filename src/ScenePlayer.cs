using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A scene is played on top of the game: a backdrop, sprites entering and
// leaving, a box of dialogue.

public sealed class ScenePlayer : MonoBehaviour
{
    public const int SortingOrder = 2440;

    static ScenePlayer instance;

    const float ActorScale = 3f;

    // A story scene is read, not mashed through.
    const float CharsPerSecond = 45f;

    // The keypress that starts a scene is still fresh when it starts.
    const float AcceptInputDelay = 0.25f;
    Canvas canvas;
    RectTransform stage;
    Image backdrop;
    RectTransform actorLayer;
    Image flash;
    Image fade;
    RectTransform box;
    TextMeshProUGUI boxName;
    TextMeshProUGUI boxText;
    Image skipIcon;

    // Who is on stage, under the key the script gave them.
    readonly Dictionary<string, Actor> actors = new Dictionary<string, Actor>();
    bool playing;
    string sceneId;
    string seenId;
    bool skippable;
    bool skipped;
    float acceptAt;
    Dictionary<string, string> values;

    public static bool IsPlaying => instance != null && instance.playing;

    // Nothing else should take a confirm while this is true.
    public static bool BlocksInput => IsPlaying;

    // Which scene is on, for checking that the flow has one to play.
    public static string CurrentScene => IsPlaying ? instance.sceneId : null;

    // Which pick of it this was.
    public static string CurrentSeenId => IsPlaying ? instance.seenId : null;

    // Whether an answer skips the scene.
    public static bool Skippable => IsPlaying && instance.skippable;

    // What is being said, and whose name is over it.
    public static string LineSpeaker => IsPlaying && instance.box.gameObject.activeSelf ? instance.boxName.text : null;
    public static string LineText => IsPlaying && instance.box.gameObject.activeSelf ? instance.boxText.text : null;

    // Who is on stage and whether the way out is marked, to check a scene has
    // been dressed.
    public static int ActorCount => IsPlaying ? instance.actors.Count : 0;
    public static bool SkipIconShown => IsPlaying && instance.skipIcon.gameObject.activeSelf;

    public static int Played { get; private set; }

    // How far the scene has gone: a coroutine that throws leaves the count
    // where it stopped, so a scene that was played on and one that was cut
    // off can be told apart without reading the log.
    public static int StepsRun { get; private set; }

    // The player is built once and kept; a scene with nothing to play calls
    // done at once.
    public static void Play(string id, System.Action done)
    {
        Story.ScenePick pick = Story.PickScene(id);
        // A missing pick or an empty one ends at once, with no canvas shown and no lock taken.
        if (pick == null || pick.steps.Count == 0)
        {
            done?.Invoke();
            return;
        }

        if (instance == null)
        {
            var host = new GameObject("ScenePlayer");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<ScenePlayer>();
            instance.Build();
        }

        instance.StartCoroutine(instance.RunWhenFree(id, pick, done));
    }

    // One scene holds the stage at a time; a later one waits for it to be free.
    IEnumerator RunWhenFree(string id, Story.ScenePick pick, System.Action done)
    {
        while (playing) yield return null;
        IEnumerator run = Run(id, pick, done);
        while (run.MoveNext()) yield return run.Current;
    }

    void OnDestroy()
    {
        // Lets the next Play build a fresh player if this host is destroyed.
        if (instance == this) instance = null;
    }

    void Build()
    {
        canvas = CodeUIBuilder.CreateCanvas(transform, "SceneCanvas", SortingOrder);
        if (HandheldUi.Active) HandheldUi.ScaleCanvas(canvas.GetComponent<CanvasScaler>());

        stage = CodeUIBuilder.CreateRect(canvas.transform, "Stage");
        CodeUIBuilder.Stretch(stage);

        var edges = CodeUIBuilder.CreatePanel(stage, "Black", Color.black, true, true);
        edges.rectTransform.offsetMin = new Vector2(-300f, -300f);
        edges.rectTransform.offsetMax = new Vector2(300f, 300f);

        backdrop = CodeUIBuilder.CreatePanel(stage, "Backdrop", Color.white, false, false);
        backdrop.preserveAspect = false;
        CodeUIBuilder.Place(backdrop.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(1920f, 1080f));

        actorLayer = CodeUIBuilder.CreateRect(stage, "Actors");
        CodeUIBuilder.Place(actorLayer, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(1920f, 1080f));

        // The line is shown in the console's window.
        box = NesWindow.Create(stage, "LineWindow", false).rectTransform;
        CodeUIBuilder.Place(box, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, 40f), new Vector2(1400f, 230f));

        boxName = CodeUIBuilder.CreateText(box, "Name", string.Empty, 40f, Color.white,
            TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(boxName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(48f, -30f), new Vector2(1300f, 50f));

        boxText = CodeUIBuilder.CreateText(box, "Text", string.Empty, 40f, Color.white,
            TextAlignmentOptions.TopLeft);
        boxText.enableWordWrapping = true;
        CodeUIBuilder.Place(boxText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(48f, -86f), new Vector2(1300f, 130f));
        box.gameObject.SetActive(false);

        flash = CodeUIBuilder.CreatePanel(stage, "Flash", Color.white, true, false);
        flash.color = new Color(1f, 1f, 1f, 0f);

        fade = CodeUIBuilder.CreatePanel(stage, "Fade", Color.black, true, false);
        fade.color = new Color(0f, 0f, 0f, 0f);

        // Stretched past the stage's edges, so a shake leaves no gap.
        foreach (var e in new[] { flash, fade })
        {
            e.rectTransform.offsetMin = new Vector2(-300f, -300f);
            e.rectTransform.offsetMax = new Vector2(300f, 300f);
        }

        // Drawn out of the box's way, in the corner.
        skipIcon = CodeUIBuilder.CreatePanel(stage, "Skip", Color.white, false, false);
        skipIcon.preserveAspect = true;
        CodeUIBuilder.Place(skipIcon.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-40f, -40f), new Vector2(64f, 64f));
        skipIcon.gameObject.SetActive(false);

        canvas.gameObject.SetActive(false);
    }

    IEnumerator Run(string id, Story.ScenePick pick, System.Action done)
    {
        playing = true;
        sceneId = id;
        seenId = pick.seenId;
        skippable = pick.skippable;
        skipped = false;
        StepsRun = 0;
        // Marked seen as soon as it starts.
        ProfileService.MarkStorySeen(pick.seenId);

        var listener = StoryContext.ForRun().About(
            ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault());
        values = listener.Values;

        Clear();
        canvas.gameObject.SetActive(true);

        // An answer from before the scene would otherwise read past it.
        var icon = skippable ? InputIconLibrary.GetIconForAction(KeyBindingManager.GameAction.Cancel) : null;
        skipIcon.sprite = icon;
        skipIcon.gameObject.SetActive(icon != null);
        // Presses before this moment are ignored, both for advancing lines and for skipping.
        acceptAt = Time.unscaledTime + AcceptInputDelay;

        // Nothing on the map is asking for a direction while this plays, but
        // the tracker's own lock is respected rather than assumed.
        var tracker = Map.MapPlayerTracker.Instance;
        // Keep the lock state from before, so the finally block hands back exactly what it found.
        bool wasLocked = tracker != null && tracker.Locked;
        if (tracker != null) tracker.Locked = true;

        try
        {
            foreach (var step in pick.steps)
            {
                if (skipped) break;
                // Steps whose requirement fails are not counted, so they do not shift the line
                // picks of later steps.
                if (step == null || !Story.Holds(step["requires"])) continue;

                StepsRun++;
                IEnumerator action = null;
                // Step itself never yields. It only reads arguments and dispatches, so this catch
                // covers those parts. A throw inside a returned action surfaces from the yield
                // below instead.
                try { action = Step(step); }
                catch (System.Exception e)
                {
                    // A broken step is skipped, not the scene.
                    Debug.LogWarning($"[Scene] {id}: {e.Message}");
                }

                // Unity runs the nested enumerator to its end before the loop takes the next step.
                if (action != null) yield return action;
            }

            // A short hold on the last frame before closing. It is left out when the scene was
            // skipped.
            if (!skipped) yield return Wait(0.3f);
        }
        finally
        {
            // This has to run even if the scene is cut off, or the map stays
            // locked.
            NarratorStrip.Clear();
            canvas.gameObject.SetActive(false);
            Clear();
            playing = false;
            Played++;

            // Look the tracker up again, since the map's tracker may have been replaced while the
            // scene played.
            var current = Map.MapPlayerTracker.Instance;
            if (current != null) current.Locked = wasLocked;
        }

        // Only reached when the run finishes normally. If the scene throws, done is never called.
        done?.Invoke();
    }

    // Back to the stage as the next run expects it.
    void Clear()
    {
        foreach (var a in actors.Values)
            if (a.rect != null) Destroy(a.rect.gameObject);
        actors.Clear();

        box.gameObject.SetActive(false);
        flash.color = new Color(1f, 1f, 1f, 0f);
        fade.color = new Color(0f, 0f, 0f, 0f);
        backdrop.sprite = null;
        backdrop.color = Color.black;
        stage.anchoredPosition = Vector2.zero;
    }

    IEnumerator Step(JObject step)
    {
        var action = (string)step["do"];
        switch (action)
        {
            case "backdrop": Backdrop((string)step["id"]); break;
            case "cast": Cast(step); break;
            case "exit": Exit((string)step["actor"]); break;
            case "face": Face((string)step["actor"], (string)step["dir"]); break;
            case "say": return Say((string)step["actor"], PickText(step["text"]));
            case "narrate": return Narrate(PickText(step["text"]));
            case "move": return Move((string)step["actor"], (float?)step["x"], (float?)step["y"], (float?)step["seconds"] ?? 1f);
            case "hop": return Hop((string)step["actor"]);
            case "wait": return Wait((float?)step["seconds"] ?? 1f);
            case "flash": return Flash((float?)step["seconds"] ?? 0.4f);
            case "shake": return Shake((float?)step["seconds"] ?? 0.4f);
            case "fade": return Fade((string)step["to"] == "black", (float?)step["seconds"] ?? 0.8f);
            default: Debug.LogWarning($"[Scene] {sceneId}: unknown step '{action}'"); break;
        }

        return null;
    }

    // `text` may be one line or several: which is tried first is picked from
    // the run, the scene and the step, and the rest are tried in turn if one
    // does not fill.
    string PickText(JToken token)
    {
        if (token == null) return null;
        var lines = token.Type == JTokenType.Array
            ? token.Values<string>().ToList()
            : new List<string> { token.Value<string>() };

        if (lines.Count == 0) return null;
        // StepsRun counts only the steps that ran, so the same scene on the same run always picks
        // the same line for a given step.
        int first = StoryDice.Index(lines.Count, Story.RunKey(), seenId, StepsRun.ToString());
        for (int step = 0; step < lines.Count; step++)
        {
            string line = StoryText.Fill(lines[(first + step) % lines.Count], values);
            if (line != null) return line;
        }
        return null;
    }

    void Backdrop(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // A battle background by name, or the one a formation is fought on
        // ("formation:<id>").
        Sprite background = BattleBackgroundLibrary.GetBackground(
            id.StartsWith("formation:")
                ? FormationPools.GetBackgroundForFormation(id.Substring("formation:".Length))
                : id,
            false);
        backdrop.sprite = background;
        backdrop.color = background != null ? Color.white : Color.black;

        // A sprite is stretched to whatever the rect says, so it is fitted by
        // hand to cover the stage.
        if (background != null)
        {
            // Fit the backdrop to cover the 1920x1080 stage. A 1600x900 image (aspect 1.78)
            // becomes 1920x1080. A 1024x768 image (aspect 1.33) becomes 1920x1440, because its
            // height is already over 1080. Max guards a zero height.
            float aspect = background.rect.width / Mathf.Max(1f, background.rect.height);
            Vector2 size = new Vector2(1920f, 1920f / aspect);
            if (size.y < 1080f) size = new Vector2(1080f * aspect, 1080f);
            // Enlarge by 12%, so 1920x1080 becomes 2150.4x1209.6, leaving margin past the stage's
            // edges.
            backdrop.rectTransform.sizeDelta = size * 1.12f;
        }
    }

    // An actor is the friend, a party member by slot, or an enemy drawn with
    // its battle art.
    void Cast(JObject step)
    {
        string key = (string)step["actor"];
        string alias = (string)step["as"] ?? key;
        // Casting an alias that is already on stage does nothing. The first actor stays.
        if (string.IsNullOrEmpty(key) || actors.ContainsKey(alias)) return;

        Sprite sprite = null;
        string name = null;
        bool silhouette = false;
        if (key == "friend")
        {
            Story.Friend friend = Story.TheFriend;
            name = friend?.name;
            sprite = FriendSprite(friend, out silhouette);
        }
        else if (key.StartsWith("party:") && int.TryParse(key.Substring(6), out int slot))
        {
            PartyMember member = ExpeditionState.Instance?.party?.PartyMembers?.ElementAtOrDefault(slot - 1);
            if (member == null) return;
            sprite = PartyArt.IdleSprite(member);
            name = member.Name;
        }
        else if (key.StartsWith("enemy:"))
        {
            string enemyId = key.Substring(6);
            sprite = EnemySprite(enemyId);
            var info = Story.CreatureInfo(enemyId);
            name = info?.name != null
                ? StoryText.Capitalise(info.name)
                : GameDatabase.Instance?.GetEnemy(enemyId)?.Json?.displayName;
        }

        // An unknown key, or art that failed to load, casts nobody, and later steps naming them do
        // nothing.
        if (sprite == null) return;

        var go = new GameObject(alias, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(actorLayer, false);
        var image = go.GetComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        image.preserveAspect = true;

        // A friend whose own body is not available is drawn in shadow.
        if (silhouette) image.color = SilhouetteColor;

        var rect = (RectTransform)go.transform;
        // Anchored to the actor layer's bottom-left corner, so x and y are fractions of 1920 and
        // 1080. The defaults 0.5 and 0.3 put the feet at (960, 324).
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0f); // feet on the spot
        // A 32x48 sprite is drawn 96x144.
        rect.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height) * ActorScale;
        rect.anchoredPosition = new Vector2(((float?)step["x"] ?? 0.5f) * 1920f, ((float?)step["y"] ?? 0.3f) * 1080f);

        // Party art is drawn facing left; a foe's faces right.
        bool faces = key == "friend" || key.StartsWith("party:");
        VoiceBlips.Voice voice;
        if (key == "friend")
            voice = VoiceBlips.For("friend", null);
        else if (key.StartsWith("enemy:"))
            voice = VoiceBlips.For(key.Substring(6), null);
        else
            voice = VoiceBlips.For(null, PartyRaces.Of(ExpeditionState.Instance?.party?.PartyMembers?.ElementAtOrDefault(SlotOf(key) - 1))?.id);
        actors[alias] = new Actor
        {
            rect = rect,
            image = image,
            name = name,
            facesLeftAsDrawn = faces,
            voice = voice
        };
        // A step's own "face" wins. Otherwise party members and the friend face left and everyone
        // else faces right.
        Face(alias, (string)step["face"] ?? (key.StartsWith("party:") || key == "friend" ? "left" : "right"));
    }

    // The party slot a "party:<n>" key names, or 0.
    static int SlotOf(string id)
    {
        if (id == null || !id.StartsWith("party:") || !int.TryParse(id.Substring(6), out int slot)) return 0;
        return slot;
    }

    // Near black, applied as the image's tint: the art itself is left the way
    // it is.
    static readonly Color SilhouetteColor = new Color(0.06f, 0.06f, 0.09f, 1f);

    // The friend in the body he chose, or a stand-in drawn in shadow.
    static Sprite FriendSprite(Story.Friend friend, out bool silhouette)
    {
        var available = PartyArt.Variants ?? new List<string>();
        bool chosen = friend != null && available.Contains(friend.body);
        silhouette = !chosen;
        string from = chosen ? friend.body
            : friend != null && available.Contains(friend.standIn) ? friend.standIn
            : available.FirstOrDefault();
        try
        {
            var partner = new PartyMember { Name = friend?.name ?? "Friend", Appearance = from };
            var sprite = PartyArt.IdleSprite(partner, "warrior");
            if (sprite != null) return sprite;
        }
        catch (System.Exception e) { Debug.LogWarning($"[Scene] The friend's sprite: {e.Message}"); }

        // Failing that, the first party member stands in, in shadow.
        silhouette = true;
        var holder = ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault();
        return holder != null ? PartyArt.IdleSprite(holder) : null;
    }

    static Sprite EnemySprite(string enemyId)
    {
        var sprites = SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyId);
        if (sprites == null || sprites.Length == 0) return null;

        // The frame the enemy stands as at rest, so a scene shows him the way
        // the player has always fought him.
        var idle = SpriteSheetLibrary.GetSharedBattleClips()?.Find(c => c.name == "idle");
        int frame = idle != null && idle.frames.Count > 0 ? idle.frames[0] : 0;
        // A frame index outside the sheet falls back to the first sprite.
        return frame >= 0 && frame < sprites.Length ? sprites[frame] : sprites[0];
    }

    void Exit(string key)
    {
        if (key == null || !actors.TryGetValue(key, out Actor actor)) return;
        Destroy(actor.rect.gameObject);
        actors.Remove(key);
    }

    void Face(string key, string dir)
    {
        if (key == null || !actors.TryGetValue(key, out Actor actor) || string.IsNullOrEmpty(dir)) return;
        // The name stands for the direction the art already faces, so no flip is needed when it
        // matches the request.
        bool aware = actor.facesLeftAsDrawn;
        bool wantsLeft = dir == "left";
        var scale = actor.rect.localScale;
        // A drawn-left actor keeps a positive x scale when asked to face left, and a drawn-right
        // one keeps it when asked to face right. Any other pairing mirrors it. Abs makes repeating
        // a facing give the same result.
        actor.rect.localScale = new Vector3(Mathf.Abs(scale.x) * (wantsLeft == aware ? 1f : -1f), scale.y, scale.z);
    }

    IEnumerator Say(string key, string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        // A line for an actor who is not on stage is dropped, box and all.
        if (key == null || !actors.TryGetValue(key, out Actor actor)) yield break;

        // Captured now, while the actor is still here to be asked.
        var speaker = actor.name;

        box.gameObject.SetActive(true);
        boxName.text = speaker ?? string.Empty;
        DialogueText.Apply(boxText, text);
        // Nothing shows until the typer reveals characters.
        boxText.maxVisibleCharacters = 0;

        var typer = new DialogueTyper(actor.voice, 1f);

        // Wait a frame before reading input, so the press that ended the previous step is not read
        // again.
        yield return null;

        while (!skipped)
        {
            if (Pressed())
            {
                typer.Finish(boxText);
                break;
            }
            if (typer.Advance(boxText, Time.unscaledDeltaTime)) break;
            yield return null;
        }

        // Completes the text even when the loop was left by a skip.
        typer.Finish(boxText);
        // One frame between the press that revealed the whole line and the press that closes it.
        yield return null;

        while (!skipped && !Pressed())
            yield return null;

        box.gameObject.SetActive(false);
    }

    // A line from the narrator, shown in its strip rather than the box.
    IEnumerator Narrate(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        NarratorStrip.Show(text, Narrator.Spot.Scene, 0f);

        // A moment of not being answerable, for a press left over from the
        // line before.
        float open = Time.unscaledTime;
        yield return null;
        // The strip ends by itself when it is no longer busy. A press counts only after 0.6
        // seconds.
        while (!skipped && NarratorStrip.IsBusy
            && !(Time.unscaledTime - open > 0.6f && Pressed())) yield return null;
        NarratorStrip.Clear();
    }

    IEnumerator Move(string key, float? x, float? y, float seconds)
    {
        if (key == null || !actors.TryGetValue(key, out Actor actor)) yield break;

        var from = actor.rect.anchoredPosition;
        var to = new Vector2(x.HasValue ? x.Value * 1920f : from.x, y.HasValue ? y.Value * 1080f : from.y);
        // With zero or negative seconds the loop never runs, so t / seconds is never evaluated,
        // and the actor jumps straight to the target.
        for (float t = 0f; t < seconds && !skipped; t += Time.unscaledDeltaTime)
        {
            float u = Mathf.SmoothStep(0f, 1f, t / seconds);
            actor.rect.anchoredPosition = Vector2.Lerp(from, to, u);
            // Move and Wait check for a skip themselves. Hop, Flash, Shake and Fade only stop once
            // something else has set skipped.
            CheckSkip();
            yield return null;
        }

        // Also puts the actor at the target when a skip cut the move short.
        actor.rect.anchoredPosition = to;
    }

    IEnumerator Hop(string key)
    {
        if (key == null || !actors.TryGetValue(key, out Actor actor)) yield break;

        var home = actor.rect.anchoredPosition;
        for (float t = 0f; t < 0.35f && !skipped; t += Time.unscaledDeltaTime)
        {
            // One sine arch 36 units high over 0.35 seconds, landing back where the hop began.
            actor.rect.anchoredPosition = home + new Vector2(0f, Mathf.Sin(t / 0.35f * Mathf.PI) * 36f);
            yield return null;
        }

        actor.rect.anchoredPosition = home;
    }

    IEnumerator Wait(float seconds)
    {
        for (float t = 0f; t < seconds && !skipped; t += Time.unscaledDeltaTime)
        {
            CheckSkip();
            yield return null;
        }
    }

    IEnumerator Flash(float seconds)
    {
        for (float t = 0f; t < seconds && !skipped; t += Time.unscaledDeltaTime)
        {
            flash.color = new Color(1f, 1f, 1f, 1f - t / seconds);
            yield return null;
        }

        flash.color = new Color(1f, 1f, 1f, 0f);
    }

    // A scene's shake moves the stage, so the backdrop moves with it.
    IEnumerator Shake(float seconds)
    {
        for (float t = 0f; t < seconds && !skipped; t += Time.unscaledDeltaTime)
        {
            float strength = 1f - t / seconds;
            // Up to 14 units across and 8 up and down, shrinking to nothing by the end.
            stage.anchoredPosition = new Vector2(
                Mathf.Sin(t * 90f) * 14f * strength,
                Mathf.Cos(t * 70f) * 8f * strength);
            yield return null;
        }

        stage.anchoredPosition = Vector2.zero;
    }

    IEnumerator Fade(bool toBlack, float seconds)
    {
        // Starts from the current alpha, so a fade to the state the screen is already in changes
        // nothing.
        float from = fade.color.a;
        float to = toBlack ? 1f : 0f;
        for (float t = 0f; t < seconds && !skipped; t += Time.unscaledDeltaTime)
        {
            fade.color = new Color(0f, 0f, 0f, Mathf.Lerp(from, to, t / seconds));
            yield return null;
        }

        fade.color = new Color(0f, 0f, 0f, to);
    }

    // A confirm, a cancel or a mouse press moves a line along; on a skippable
    // scene a cancel skips the whole scene.
    bool Pressed()
    {
        // Before acceptAt this does not even check for a skip.
        if (Time.unscaledTime < acceptAt) return false;
        CheckSkip();
        // A skip counts as a press, so a line waiting for input lets go at once.
        if (skipped) return true;

        if (CursorModeService.GetMouseButtonDown(0)) return true;

        var keys = KeyBindingManager.Instance;
        if (keys == null) return false;
        using (KeyBindingManager.ReadAsModal(true))
            return keys.IsPressed(KeyBindingManager.GameAction.Confirm) ||
                   keys.IsPressed(KeyBindingManager.GameAction.Cancel);
    }

    void CheckSkip()
    {
        // Only a skippable scene can be skipped, and a skip cannot be undone during a run.
        if (!skippable || skipped || Time.unscaledTime < acceptAt) return;
        var keys = KeyBindingManager.Instance;
        if (keys == null) return;
        using (KeyBindingManager.ReadAsModal(true))
        {
            if (keys.IsPressed(KeyBindingManager.GameAction.Cancel)) skipped = true;
        }
    }

    sealed class Actor
    {
        public RectTransform rect;
        public Image image;
        public string name;
        public bool facesLeftAsDrawn;
        public VoiceBlips.Voice voice;
    }
}
