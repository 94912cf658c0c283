using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Map
{
    /// <summary>
    /// A node as the map screen shows it: its icon with a dark border, tinted by its state, a ring
    /// that draws itself in when the party steps onto it, and the pointer handling that lets the
    /// mouse pick it. Nodes that can be picked breathe; the one under the keyboard cursor grows and
    /// holds still.
    /// </summary>
    public class MapNode : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private const float HighlightScale = 1.2f;
        private const float BreathAmount = 0.04f;      // swells up to 1 + 2 × this
        private const float BreathSpeed = 3f;
        private const float EaseRate = 12f;             // per second, toward the wanted size
        private const float SwirlSeconds = 0.35f;
        private const float PopAmount = 0.25f;

        /// <summary>The icon.</summary>
        public SpriteRenderer sr;
        /// <summary>The icon on a node shown as UI; null on the tile map, where sr draws it.</summary>
        public Image image;
        /// <summary>The ring a visited node keeps.</summary>
        public SpriteRenderer visitedCircle;
        /// <summary>The ring as it draws itself in when the node is stepped onto.</summary>
        public Image visitedCircleImage;

        public Node Node { get; private set; }
        public NodeStates State { get; private set; }
        /// <summary>Whether the node looks hovered: the keys' cursor is on it, or the pointer is
        /// over it while the mouse is in use.</summary>
        public bool IsHovered => highlighted || (pointerOver && !CursorModeService.IsKeyboardMode);
        /// <summary>The icon's size against its resting size.</summary>
        public float IconScale { get; private set; } = 1f;

        private MapView view;
        private bool highlighted;
        private bool pointerOver;
        private float breathClock;
        private Coroutine swirl;
        private float popScale = 1f;

        private static Sprite ringSprite;

        /// <summary>Builds the node's pieces for a map node; the view calls it once per node it shows.</summary>
        public void SetUp(Node node, MapView mapView, Sprite icon)
        {
            Node = node;
            view = mapView;

            sr = gameObject.AddComponent<SpriteRenderer>();
            sr.sprite = icon;
            sr.sortingOrder = 100;

            // The dark border: the icon repeated a pixel out in the eight directions, behind it.
            float pixel = view.Tiles != null ? view.Tiles.Tile / 40f : 0.025f;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var outline = new GameObject("IconOutline").AddComponent<SpriteRenderer>();
                    outline.transform.SetParent(transform, false);
                    outline.transform.localPosition = new Vector3(dx * pixel, dy * pixel, 0.01f);
                    outline.sprite = icon;
                    outline.color = new Color(0.08f, 0.06f, 0.05f, 1f);
                    outline.sortingOrder = 99;
                }
            }

            visitedCircle = new GameObject("VisitedCircle").AddComponent<SpriteRenderer>();
            visitedCircle.transform.SetParent(transform, false);
            visitedCircle.sprite = RingSprite();
            visitedCircle.sortingOrder = 98;
            visitedCircle.enabled = false;

            var ringCanvas = new GameObject("VisitedCircleDraw", typeof(RectTransform), typeof(Canvas));
            ringCanvas.transform.SetParent(transform, false);
            ringCanvas.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var ringRect = (RectTransform)ringCanvas.transform;
            float ringSize = view.Tiles != null ? view.Tiles.Tile : 1f;
            ringRect.sizeDelta = new Vector2(ringSize, ringSize);
            visitedCircleImage = new GameObject("Ring", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            visitedCircleImage.transform.SetParent(ringCanvas.transform, false);
            visitedCircleImage.rectTransform.sizeDelta = new Vector2(ringSize, ringSize);
            visitedCircleImage.sprite = RingSprite();
            visitedCircleImage.type = Image.Type.Filled;
            visitedCircleImage.fillAmount = 0f;
            visitedCircleImage.raycastTarget = false;
            visitedCircleImage.enabled = false;

            var hit = gameObject.AddComponent<BoxCollider2D>();
            hit.size = new Vector2(ringSize, ringSize);
        }

        /// <summary>Shows the node as walked, pickable, still ahead, or cut off.</summary>
        public void SetState(NodeStates state)
        {
            State = state;
            if (sr == null) return;
            switch (state)
            {
                case NodeStates.Visited:
                    sr.color = view.visitedColor;
                    // A node walked before this view was built shows its ring at once.
                    if (swirl == null)
                    {
                        visitedCircle.enabled = true;
                        visitedCircleImage.enabled = true;
                        visitedCircleImage.fillAmount = 1f;
                    }
                    break;
                case NodeStates.Attainable:
                    sr.color = Color.white;
                    break;
                case NodeStates.Locked:
                    sr.color = view.lockedColor;
                    break;
                case NodeStates.Unreachable:
                    sr.color = view.unreachableColor;
                    break;
            }
        }

        /// <summary>The keyboard cursor is on this node (or leaves it).</summary>
        public void SetHighlighted(bool on)
        {
            highlighted = on;
        }

        /// <summary>The node is stepped onto: its ring draws itself in and its icon pops.</summary>
        public void ShowSwirlAnimation()
        {
            if (swirl != null) StopCoroutine(swirl);
            swirl = StartCoroutine(Swirl());
        }

        private IEnumerator Swirl()
        {
            visitedCircle.enabled = false;
            visitedCircleImage.enabled = true;
            visitedCircleImage.fillAmount = 0f;
            // Real time, so the ring draws at the same pace whatever the game speed.
            for (float t = 0f; t < SwirlSeconds; t += Time.unscaledDeltaTime)
            {
                float k = Mathf.Clamp01(t / SwirlSeconds);
                visitedCircleImage.fillAmount = k;
                popScale = 1f + PopAmount * Mathf.Sin(k * Mathf.PI);
                yield return null;
            }
            visitedCircleImage.fillAmount = 1f;
            popScale = 1f;
            visitedCircle.enabled = true;
            swirl = null;
        }

        private void Update()
        {
            float target;
            if (swirl != null)
            {
                target = popScale;
                IconScale = target;
            }
            else if (highlighted)
            {
                target = HighlightScale;
                IconScale = Mathf.Lerp(IconScale, target, 1f - Mathf.Exp(-EaseRate * Time.unscaledDeltaTime));
            }
            else if (State == NodeStates.Attainable)
            {
                // Breathing swells from the resting size and back, never below it.
                breathClock += Time.unscaledDeltaTime;
                target = 1f + BreathAmount * (1f - Mathf.Cos(breathClock * BreathSpeed));
                // Coming down from the cursor's size eases; the breath itself is followed as is.
                IconScale = IconScale > target + 0.01f
                    ? Mathf.Lerp(IconScale, target, 1f - Mathf.Exp(-EaseRate * Time.unscaledDeltaTime))
                    : target;
            }
            else
            {
                breathClock = 0f;
                IconScale = 1f;
            }
            transform.localScale = Vector3.one * IconScale;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerOver = false;
        }

        // The press picks the node; the click that follows finds the map locked and does nothing.
        public void OnPointerDown(PointerEventData eventData) => OnPointerClick(eventData);

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            MapPlayerTracker tracker = MapPlayerTracker.Instance;
            if (tracker == null || !tracker.CanSelectNode(this)) return;
            UiSounds.Confirm();
            tracker.SelectNode(this);
        }

        private void OnDisable()
        {
            // An exit can be missed while hidden, so hover does not outlive it.
            pointerOver = false;
        }

        /// <summary>A thin ring, drawn once and shared by every node.</summary>
        private static Sprite RingSprite()
        {
            if (ringSprite != null) return ringSprite;
            const int size = 40;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size / 2f, dy = y + 0.5f - size / 2f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    pixels[y * size + x] = d <= 19f && d >= 16.5f ? new Color32(250, 240, 210, 255) : new Color32(0, 0, 0, 0);
                }
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            texture.SetPixels32(pixels);
            texture.Apply();
            ringSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return ringSprite;
        }
    }
}
