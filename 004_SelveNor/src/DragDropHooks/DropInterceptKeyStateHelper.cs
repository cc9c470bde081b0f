using SelveNor.OutlookModel;

namespace SelveNor.DragDropHooks
{
    /// <summary>
    /// File-level separation for a concept that has existing unit tests elsewhere in the codebase (TestOutlookAddIn
    /// assembly).  Avoids including e.g. "DragDropHelper.cs" because that has no InternalsVisibleTo('TestOutlookAddIn') attribute.
    /// </summary>
    internal static class DropInterceptKeyStateHelper
    {
        public static bool IsValidDropIntercept(int grfKeyState)
        {
            // Only drops whose key state has the left-button bit set are intercepted. All other
            // bits are ignored.
            return (grfKeyState & NativeMethods.MK_LBUTTON) == NativeMethods.MK_LBUTTON;
        }
    }
}
