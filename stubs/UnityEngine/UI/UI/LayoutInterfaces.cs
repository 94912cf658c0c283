// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.UI
{
    /// <summary>Something that reports sizes to the layout: min, preferred and flexible per axis.</summary>
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    /// <summary>Something that sets RectTransform sizes and positions during a layout pass.</summary>
    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    /// <summary>A controller that places its children.</summary>
    public interface ILayoutGroup : ILayoutController { }

    /// <summary>A controller that sizes its own RectTransform.</summary>
    public interface ILayoutSelfController : ILayoutController { }

    /// <summary>An object that layout groups skip when it ignores layout.</summary>
    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }
}
