    using System.Collections;
    using System.Diagnostics;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// A black <c>LOADING…</c> screen shown while the shared game database is stood up.
    /// A no-op when a database is already alive.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Stands up the database when none is alive, behind its own short-lived loading
        /// screen, waiting at most 15 seconds for the instance to appear.
        /// </summary>
        public static IEnumerator StandUpPersistentData()
        {
            // Only one loader runs per session; with a live database nothing is shown.
            if (GameDatabase.Instance != null)
            {
                yield break;
            }
            var screen = new GameObject("LoadingScreen");
            // Kept across scene loads, because the database may load scenes while the screen is
            // up.
            DontDestroyOnLoad(screen);
            screen.AddComponent<LoadingScreen>().Show();
            // The screen builds on Awake; let it draw before blocking.
            yield return null;
            // Two frames give Awake's canvas and the first ellipsis step time to render before
            // PreloadContent can block.
            yield return null;
            yield return GameDatabase.PreloadContent();
            ScreenHost.EnsurePersistentData();
            // Real time, so the wait still ends when timeScale is 0; after 15 s the screen goes
            // away whether or not the instance exists.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (GameDatabase.Instance == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Destroy(screen);
        }

        /// <summary>
        /// Frame budget per slice: at about 60 fps one frame is roughly 16 ms, so a 30 ms slice
        /// trades frame rate for throughput.
        /// </summary>
        private const long SliceMs = 30;

        /// <summary>
        /// Stands up the run data on the <em>caller's</em> screen: the database when absent,
        /// then the sprite and map-icon sheets, each as a sliced build. No overlay is built.
        /// </summary>
        public static IEnumerator PreloadForRun()
        {
            if (GameDatabase.Instance == null)
            {
                yield return GameDatabase.PreloadContent();
            }
            yield return Sliced(SpriteSheetLibrary.LoadSteps());
            yield return Sliced(Map.MapIconLibrary.PreloadSteps());
        }

        /// <summary>
        /// Drives a stepwise build, yielding a frame whenever a round has run for 30 ms.
        /// </summary>
        private static IEnumerator Sliced(IEnumerator steps)
        {
            var round = Stopwatch.StartNew();
            // The step that crosses the budget still finishes in full, so a single long step can
            // overrun the 30 ms.
            while (steps.MoveNext())
            {
                if (round.ElapsedMilliseconds >= SliceMs)
                {
                    yield return null;
                    round.Restart();
                }
            }
        }

        // ------------------------------------------------------------- overlay

        private TextMeshProUGUI loadingText;
        private Coroutine animRoutine;

        private void Awake()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above other canvases with lower sorting orders.
            canvas.sortingOrder = 5000;
            gameObject.AddComponent<CanvasScaler>();
            gameObject.AddComponent<GraphicRaycaster>();

            var background = new GameObject("Backdrop", typeof(Image));
            background.transform.SetParent(canvas.transform, false);
            var bgImage = background.GetComponent<Image>();
            bgImage.color = Color.black;
            bgImage.raycastTarget = false;
            var bgRt = bgImage.rectTransform;
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;

            var labelGo = new GameObject("LoadingText", typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(canvas.transform, false);
            loadingText = labelGo.GetComponent<TextMeshProUGUI>();
            // Falls back to a Resources font when the shared default has not been set up yet.
            loadingText.font = CodeUIBuilder.DefaultFont != null ? CodeUIBuilder.DefaultFont :
                Resources.Load<TMP_FontAsset>("Fonts & Materials/PixelOperator-Bold SDF");
            loadingText.fontSize = 36;
            loadingText.alignment = TextAlignmentOptions.Center;
            loadingText.text = "LOADING";
            var rt = loadingText.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
        }

        public Coroutine Show()
        {
            animRoutine = StartCoroutine(AnimateEllipsis());
            return animRoutine;
        }

        private IEnumerator AnimateEllipsis()
        {
            int dots = 0;
            while (true)
            {
                loadingText.text = "LOADING" + new string('.', dots);
                // Cycles 0 to 3 dots; the realtime wait keeps it animating while the game is
                // paused.
                dots = (dots + 1) % 4;
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        public void Stop()
        {
            if (animRoutine != null)
            {
                StopCoroutine(animRoutine);
                animRoutine = null;
            }
        }
    }
