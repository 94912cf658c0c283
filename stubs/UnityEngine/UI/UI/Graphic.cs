// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base of everything drawn on a canvas. Nothing is drawn here, but the graphic keeps its
    /// colour, material and raycast settings, queues itself for a rebuild when it changes (the
    /// rebuild builds its mesh through OnPopulateMesh and the mesh modifiers), marks the layout
    /// dirty, and answers raycasts for its rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private static readonly HashSet<Graphic> s_Enabled = new HashSet<Graphic>();
        private static Material s_DefaultUI;
        private static readonly VertexHelper s_VertexHelper = new VertexHelper();

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;

        private bool m_VertsDirty;
        private bool m_MaterialDirty;
        private Coroutine m_ColorTween;
        private Vector2 m_LastRectSize;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null) s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        /// <summary>Insets of the raycast area: x left, y bottom, z right, w top (negative grows it).</summary>
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled canvas above the graphic (or on it).</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var renderer = GetComponent<CanvasRenderer>();
                if (renderer == null) renderer = gameObject.AddComponent<CanvasRenderer>();
                return renderer;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>The material after the IMaterialModifier components on the object changed it.</summary>
        public virtual Material materialForRendering
        {
            get
            {
                var current = material;
                foreach (var component in GetComponents<Component>())
                {
                    if (component is IMaterialModifier modifier && (!(component is Behaviour b) || b.isActiveAndEnabled))
                        current = modifier.GetModifiedMaterial(current);
                }
                return current;
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        /// <summary>Queues the layout, the mesh and the material for rebuilding.</summary>
        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Enabled.Add(this);
            m_LastRectSize = rectTransform.rect.size;
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            s_Enabled.Remove(this);
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            m_LastRectSize = rectTransform.rect.size;
            if (!gameObject.activeInHierarchy) return;
            SetVerticesDirty();
            if (!CanvasUpdateRegistry.IsRebuildingLayout()) SetLayoutDirty();
        }

        /// <summary>
        /// Tells every enabled graphic whose rect changed size since it last looked (e.g. when a
        /// parent it is stretched in was resized) that its dimensions changed.
        /// </summary>
        internal static void NotifyResizedGraphics()
        {
            foreach (var graphic in new List<Graphic>(s_Enabled))
            {
                if (graphic == null) { s_Enabled.Remove(graphic); continue; }
                var size = graphic.rectTransform.rect.size;
                if (size != graphic.m_LastRectSize) graphic.OnRectTransformDimensionsChange();
            }
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty)
            {
                UpdateGeometry();
                m_VertsDirty = false;
            }
            if (m_MaterialDirty)
            {
                UpdateMaterial();
                m_MaterialDirty = false;
            }
        }

        public virtual void LayoutComplete() { }


        /// <summary>Builds the mesh: OnPopulateMesh, then every enabled IMeshModifier on the object.</summary>
        protected virtual void UpdateGeometry()
        {
            var vh = s_VertexHelper;
            vh.Clear();
            var r = rectTransform.rect;
            if (r.width >= 0 && r.height >= 0) OnPopulateMesh(vh);
            foreach (var component in GetComponents<Component>())
            {
                if (component is IMeshModifier modifier && (!(component is Behaviour b) || b.isActiveAndEnabled))
                    modifier.ModifyMesh(vh);
            }
        }

        protected virtual void UpdateMaterial() { }

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>The rect of the graphic (no pixel snapping here).</summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        /// <summary>
        /// A hit counts unless, from the graphic up to the first canvas that sorts on its own, an
        /// enabled canvas group stops raycasts (a group that ignores its parents' groups is the
        /// last one asked) or an enabled raycast filter, such as a mask, turns the point down.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool groupsDone = false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is CanvasGroup group)
                    {
                        if (!group.enabled || groupsDone) continue;
                        if (!group.blocksRaycasts) return false;
                        groupsDone = group.ignoreParentGroups;
                    }
                    else if (c is ICanvasRaycastFilter filter && !(c is Behaviour b && !b.enabled)
                             && !filter.IsRaycastLocationValid(sp, eventCamera))
                        return false;
                }
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled && canvas.overrideSorting) break;
            }
            return true;
        }

        /// <summary>
        /// Fades the colour the canvas renderer draws with (not the graphic's colour) to the
        /// target over the duration; at once when the duration is zero or the object is inactive.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
            => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha) return;
            var renderer = canvasRenderer;
            Color start = renderer.GetColor();
            if (start == targetColor)
            {
                StopColorTween();
                return;
            }
            Color target = targetColor;
            if (!useRGB) { target.r = start.r; target.g = start.g; target.b = start.b; }
            if (!useAlpha) target.a = start.a;

            StopColorTween();
            if (duration <= 0f || !gameObject.activeInHierarchy || !isActiveAndEnabled)
            {
                renderer.SetColor(target);
                return;
            }
            m_ColorTween = StartCoroutine(ColorTween(renderer, start, target, duration, ignoreTimeScale));
        }

        private void StopColorTween()
        {
            if (m_ColorTween == null) return;
            StopCoroutine(m_ColorTween);
            m_ColorTween = null;
        }

        private IEnumerator ColorTween(CanvasRenderer renderer, Color start, Color target, float duration, bool ignoreTimeScale)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                if (renderer == null) yield break;
                renderer.SetColor(Color.Lerp(start, target, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            if (renderer != null) renderer.SetColor(target);
            m_ColorTween = null;
        }
    }

    /// <summary>A component that changes the material a graphic renders with.</summary>
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    /// <summary>A component that changes the mesh a graphic builds.</summary>
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }
}

namespace UnityEngine
{
    /// <summary>A component that can reject raycasts at some points (masks, alpha tests).</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
