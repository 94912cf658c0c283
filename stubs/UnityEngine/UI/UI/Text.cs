// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.UI
{
    /// <summary>The legacy UI text. Nothing is drawn: it keeps its string, and a new one marks it for redrawing.</summary>
    public class Text : MaskableGraphic
    {
        string m_Text = "";

        public string text
        {
            get => m_Text;
            set
            {
                if ((value ?? "") == m_Text) return;
                m_Text = value ?? "";
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }
    }
}
