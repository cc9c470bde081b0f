// Stand-in for the Infragistics.Win draw filter types (Infragistics, commercial): a draw filter is asked which
// phases of an element's drawing it wants, then called in those phases; true from DrawElement means it drew.
using System.Drawing;

namespace Infragistics.Win
{
    public interface IUIElementDrawFilter
    {
        bool DrawElement(DrawPhase drawPhase, ref UIElementDrawParams drawParams);

        DrawPhase GetPhasesToFilter(ref UIElementDrawParams drawParams);
    }

    public struct UIElementDrawParams
    {
        internal UIElementDrawParams(UIElement element, Graphics graphics)
        {
            Element = element;
            Graphics = graphics;
        }

        public UIElement Element { get; }

        public Graphics Graphics { get; }
    }

    /// <summary>The drawn element: the item it shows and its bounds.</summary>
    public class UIElement
    {
        internal UIElement(object selectableItem, Rectangle rect)
        {
            SelectableItem = selectableItem;
            Rect = rect;
        }

        public object SelectableItem { get; }

        public Rectangle Rect { get; }
    }
}
