using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Orchestrates screen transition effects.
///
/// A battle transition is split in two halves:
///
///   <see cref="CoverScreen"/>  takes one snapshot of the screen and covers
///       it with the chosen effect.
///
///   <see cref="RevealScreen"/> reveals the screen with the same effect. For a
///       battle entry, this only happens once the battle scene has been built
///       or a timeout has passed.
///
/// Leaving a battle uses <see cref="CoverWithLastBattleTransition"/> and
/// <see cref="RevealFromLastBattle"/> with the effect of the last battle.
///
/// Room transitions (<see cref="PlayRoomTransition"/>) use a fixed pixelate
/// and box-close pair around the scene swap.
/// </summary>
public class TransitionManager : MonoBehaviour
{
    /// <summary>
    /// Sorting order of the cover canvas. It is above every other canvas, so
    /// nothing draws over a transition.
    /// </summary>
    private const int CoverSortingOrder = 2500;

    /// <summary>
    /// Longest a battle cover waits for the battle to be built before it
    /// reveals anyway. This is a backstop against a stalled build leaving the
    /// screen covered forever.
    /// </summary>
    private const float BuildTimeout = 10f;

    /// <summary>
    /// How long the reveal runs before the battle is released to start.
    /// </summary>
    private const float StartIntoReveal = 0.5f;

    [SerializeField] private List<MonoBehaviour> effects;
    private bool _inTransition = false;

    /// <summary>
    /// When set, names the effect class every battle transition uses.
    /// </summary>
    public static string ForcedEffect;

    private List<IRevealTransitionEffect> _typed;
    private IRevealTransitionEffect _lastBattleFx;
    private IRevealTransitionEffect _coveringFx;
    private RenderTexture _snapshot;
    private bool _leavingBattle;

    public bool InTransition => _inTransition;
    public bool EnteringBattle { get; private set; }
    public bool IsRevealing { get; private set; }
    public string LastBattleEffect => (_lastBattleFx as MonoBehaviour)?.GetType().Name;
    public static TransitionManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        _typed = new List<IRevealTransitionEffect>();
        foreach (var eff in effects)
        {
            // BoxCloseTransition is kept out of the random battle pool. It is still found in
            // effects by DoRoomTransition.
            if (eff is IRevealTransitionEffect effect && !(eff is BoxCloseTransition))
                _typed.Add(effect);
        }

        // Transitions draw through a cover image on a canvas of this manager's own.
        PromoteCoverImage();
    }

    /// <summary>
    /// Moves the first effect's cover image onto a dedicated overlay canvas
    /// owned by this manager. That canvas sorts above every other canvas and is
    /// scaled like the image's original canvas. The image is stretched to fill
    /// the canvas and stays hidden until a transition shows it.
    /// </summary>
    private void PromoteCoverImage()
    {
        RawImage firstImage = null;
        foreach (var entry in effects)
        {
            // Only the first effect that has a cover image is moved. Any other effect that shares
            // that image then draws on the new canvas too.
            if (entry is ScreenTransitionBase screen && screen.CoverImage != null)
            {
                firstImage = screen.CoverImage;
                break;
            }
        }
        if (firstImage == null) return;

        Canvas originalCanvas = firstImage.canvas;

        var cover = new GameObject("Transition Cover", typeof(RectTransform), typeof(Canvas),
                                   typeof(CanvasScaler), typeof(GraphicRaycaster));
        cover.layer = firstImage.gameObject.layer;
        cover.transform.SetParent(transform, false);
        var coverCanvas = cover.GetComponent<Canvas>();
        coverCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        coverCanvas.sortingOrder = CoverSortingOrder;
        if (originalCanvas != null)
        {
            // The scaler is copied so that canvas sizes here match the image's old canvas. The
            // tile grid and mask are measured in those units.
            ScreenSnapshotBlur.CopyCanvasScaler(originalCanvas, cover.GetComponent<CanvasScaler>());
        }

        RectTransform coverRect = firstImage.rectTransform;
        coverRect.SetParent(cover.transform, false);
        coverRect.anchorMin = Vector2.zero;
        coverRect.anchorMax = Vector2.one;
        coverRect.pivot = new Vector2(0.5f, 0.5f);
        coverRect.offsetMin = Vector2.zero;
        coverRect.offsetMax = Vector2.zero;
        coverRect.localScale = Vector3.one;
        coverRect.localRotation = Quaternion.identity;
        // While the cover is active it catches pointer input, so clicks cannot reach the UI
        // underneath during a transition.
        firstImage.raycastTarget = true;

        // The image stays hidden until an effect turns it on.
        firstImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Covers the screen with a battle transition and starts the battle. The
    /// screen is revealed once the battle scene has been built, or once
    /// <see cref="BuildTimeout"/> has passed.
    /// </summary>
    public void PlayRandomBattleTransition(string formationId)
    {
        if (_inTransition)
        {
            Debug.LogWarning("[TransitionManager] Ignoring new transition while another is running");
            return;
        }
        _inTransition = true;
        // The formation is recorded before the coroutine starts, so the battle setup can read it.
        if (ExpeditionState.Instance != null)
            ExpeditionState.Instance.currentFormation = formationId;

        EnteringBattle = true;       // suppress overworld music across the cover
        MusicDirector.Refresh();
        StartCoroutine(DoTransition(formationId));
    }

    private IEnumerator DoTransition(string formationId)
    {
        // Close the pause menu first so it never draws over the wipe.
        if (FieldMenu.Instance != null) FieldMenu.Instance.Close();
        // The pick uses the Visual stream of ExpeditionRNG, not the gameplay streams. If the pool
        // is empty, fx is null and the cover and reveal are skipped.
        IRevealTransitionEffect fx = _typed.Count > 0
            ? _typed[ExpeditionRNG.NextInt(
                ExpeditionRNG.RNGType.Visual, 0, _typed.Count)]
            : null;
        // A formation may pin its own transition by effect-class name; otherwise the
        // random pick stands.
        string wanted = !string.IsNullOrEmpty(ForcedEffect)
            ? ForcedEffect
            : GameDatabase.Instance?.GetFormation(formationId)?.Json?.transition;
        if (!string.IsNullOrEmpty(wanted))
        {
            // A name that matches no effect in the pool leaves the random pick in place.
            fx = _typed.Find(e => e.GetType().Name == wanted) ?? fx;
        }
        _lastBattleFx = fx;
        yield return CoverScreen(fx);

        // The battle starts only after the cover is in place, so the scene swap is never visible.
        GameFlowController.Instance.StartBattle(formationId, true);
        // Wait for the battle scene to finish building before revealing it.
        float deadline = Time.realtimeSinceStartup + BuildTimeout;
        // The wait uses real time, so a timeScale of 0 cannot stretch the timeout.
        while (!BattleSceneLoader.IsBuilt && Time.realtimeSinceStartup < deadline)
            yield return null;
        if (!BattleSceneLoader.IsBuilt)
        {
            Debug.LogWarning(
                $"[TransitionManager] '{formationId}' wasn't built after {BuildTimeout}s; revealing it anyway.");
        }

        // One frame for the built scene to render before the reveal.
        yield return null;

        var reveal = StartCoroutine(RevealScreen(1f));
        // Let the reveal run for a moment before the battle is released to start.
        float startAt = Time.realtimeSinceStartup + StartIntoReveal;
        // The loop stops early if the reveal finishes before StartIntoReveal has passed.
        // ReleaseStart therefore always runs exactly once.
        while (IsRevealing && Time.realtimeSinceStartup < startAt)
            yield return null;
        BattleSceneLoader.ReleaseStart();
        yield return reveal;

        EnteringBattle = false;      // build finished; normal music logic resumes
        _inTransition = false;
    }

    /// <summary>
    /// Covers the screen when leaving a battle. It uses the effect of the last
    /// battle, or the first available one. Does nothing while another
    /// transition is running. Pair it with <see cref="RevealFromLastBattle"/>.
    /// </summary>
    public IEnumerator CoverWithLastBattleTransition()
    {
        // A call made during another transition does nothing. RevealFromLastBattle then also does
        // nothing, because _leavingBattle stays false.
        if (_inTransition) yield break;
        _inTransition = true;
        _leavingBattle = true;
        yield return CoverScreen(_lastBattleFx ?? (_typed.Count > 0 ? _typed[0] : null));
    }

    /// <summary>
    /// Reveals the screen covered by <see cref="CoverWithLastBattleTransition"/>
    /// at double speed and ends the transition. Does nothing if no such cover is
    /// pending.
    /// </summary>
    public IEnumerator RevealFromLastBattle()
    {
        if (!_leavingBattle) yield break;
        _leavingBattle = false;
        // The reveal waits one frame so that the scene which replaces the battle can render first.
        yield return null;
        yield return RevealScreen(2f);
        _inTransition = false;
    }

    /// <summary>
    /// The cover half of a transition. At the end of the frame it takes one
    /// snapshot of the screen and covers the screen with the effect over it.
    /// </summary>
    private IEnumerator CoverScreen(IRevealTransitionEffect fx)
    {
        // Any snapshot from an earlier cover that was never revealed is freed here before a new
        // one is taken.
        ReleaseSnapshot();
        _coveringFx = fx;
        if (fx == null) yield break;

        // The screen can only be captured once rendering of the frame has finished.
        yield return new WaitForEndOfFrame();

        _snapshot = CaptureUpright();
        fx.Cover(_snapshot);
    }

    /// <summary>
    /// Plays the reveal half of a transition previously covered with
    /// <see cref="CoverScreen"/>, then releases the snapshot. Safe to call
    /// when nothing was covered.
    /// </summary>
    private IEnumerator RevealScreen(float speed)
    {
        IRevealTransitionEffect fx = _coveringFx;
        _coveringFx = null;

        if (fx != null)
        {
            IsRevealing = true;
            try
            {
                // The finally block clears IsRevealing even if the coroutine is stopped early.
                // Without it, the wait in DoTransition could hang on a stale flag.
                yield return fx.Reveal(speed);
            }
            finally
            {
                IsRevealing = false;
            }
        }

        ReleaseSnapshot();
    }

    /// <summary>
    /// The screen's current frame as an <b>upright</b> render texture. The
    /// caller owns the returned texture.
    /// </summary>
    private static RenderTexture CaptureUpright()
    {
        // Width and height are clamped to at least 1, so a minimized window still gives a valid
        // texture.
        int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
        RenderTexture src;
        bool flip = SystemInfo.graphicsUVStartsAtTop;
        // Batch mode has no backbuffer to grab, so render the scene's cameras instead.
        bool batch = Application.isBatchMode && Camera.main != null;
        if (batch)
        {
            src  = ScreenSnapshotBlur.CaptureScreenCameras("Battle Transition Camera View");
            flip = false;   // already upright
        }
        else
        {
            src = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            ScreenCapture.CaptureScreenshotIntoRenderTexture(src);
        }

        // A texture of its own, which the cover keeps until it is released.
        var dst = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "Battle Transition Snapshot" };
        dst.filterMode = FilterMode.Bilinear; dst.wrapMode = TextureWrapMode.Clamp;
        dst.Create();

        // 'FlipY' produces a view the consumer can always sample as upright,
        // whatever the platform's own UV origin.
        Shader shader = Resources.Load<Shader>("TransitionSnapshot");
        // Graphics.Blit changes the active render target, so the previous one is put back
        // afterwards.
        var prev = RenderTexture.active;   // restored after the blit
        if (shader != null)
        {
            var mat = new Material(shader);
            mat.SetFloat("_FlipY", flip ? 1f : 0f);
            Graphics.Blit(src, dst, mat);
            Destroy(mat);
        }
        else
        {
            Graphics.Blit(src, dst);
        }
        RenderTexture.active = prev;
        // A texture from GetTemporary has to go back through ReleaseTemporary, while the camera
        // capture is a texture that this method owns.
        if (batch) { src.Release(); Destroy(src); }
        else       RenderTexture.ReleaseTemporary(src);
        return dst;
    }

    private void ReleaseSnapshot()
    {
        if (_snapshot == null) return;
        _snapshot.Release();
        Destroy(_snapshot);
        _snapshot = null;
    }

    /// <summary>
    /// Plays a room transition. The scene started by <paramref name="loadRoom"/>
    /// is activated while the screen is covered.
    /// </summary>
    public void PlayRoomTransition(Func<AsyncOperation> loadRoom)
    {
        if (_inTransition)
        {
            Debug.LogWarning("[TransitionManager] Ignoring new transition while another is running");
            return;
        }
        _inTransition = true;
        StartCoroutine(DoRoomTransition(loadRoom));
    }

    private IEnumerator DoRoomTransition(Func<AsyncOperation> loadRoom)
    {
        // Room changes always use the pixelate and box-close pair, not the
        // per-formation battle transition.
        var pixelate = effects.Find(e => e is PixelateTransition) as PixelateTransition;
        var box = effects.Find(e => e is BoxCloseTransition) as BoxCloseTransition;
        if (pixelate == null || box == null)
        {
            Debug.LogError("[TransitionManager] Required transition effects not found for room change");
            _inTransition = false;
            yield break;
        }

        AsyncOperation op = loadRoom?.Invoke();
        // Scene activation is held back so the new room cannot appear before the screen is black.
        if (op != null) op.allowSceneActivation = false;

        // Close while the screen goes black and, where there is one, the new
        // scene finishes loading.
        if (op != null)
        {
            // All three run together, so the close takes as long as whichever is slower: the close
            // effects or the load.
            yield return LuaExecutor.Instance.RunConcurrently(new IEnumerator[] {
                pixelate.PlayClose(), box.PlayHoldBlack(), WaitForLoad(op) });
        }
        else
        {
            yield return LuaExecutor.Instance.RunConcurrently(new IEnumerator[] {
                pixelate.PlayClose(), box.PlayHoldBlack() });
        }

        // The screen stays black while the new scene activates, and for one
        // settled frame after it.
        if (op != null)
        {
            // Activation can only finish once allowSceneActivation is true. Until then the
            // progress stops at 0.9.
            op.allowSceneActivation = true;
            while (!op.isDone) yield return null;
        }
        yield return null;
        yield return new WaitForEndOfFrame();

        // The pixelate opens around the player when there is one.
        var player = FindObjectOfType<RoomPlayerController>();
        // The box opens and the pixelate reveal runs at the same time. If no player is found, a
        // null transform is passed.
        yield return LuaExecutor.Instance.RunConcurrently(new IEnumerator[] {
            box.PlayReverse(), pixelate.PlayOpen(player?.transform) });

        _inTransition = false;
    }

    private IEnumerator WaitForLoad(AsyncOperation op)
    {
        // 0.9 is the point where Unity stops the progress while allowSceneActivation is false.
        // Waiting for isDone here would never end.
        while (op != null && op.progress < 0.9f)
            yield return null;
    }
}
