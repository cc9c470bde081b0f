/*
 * Adapts an Outlook inspector window to the item and window context interfaces. It is its own
 * window context, sends ribbon commands through the inspector's command bars and reads its current
 * item and Word editor. Unlike the inline-response adapter, exceptions from those reads reach the
 * caller.
 */
using Microsoft.Office.Interop.Outlook;
using _Inspector = Microsoft.Office.Interop.Outlook._Inspector;

namespace SelveNor.ItemContainers
{
    internal sealed class InspectorContextWrapper : IOutlookItemContext, IOutlookWindowContext
    {
        IOutlookWindowContext IOutlookItemContext.WindowContext => this;

        public bool ExecuteMso(string command)
        {
            return OutlookWindowContext.ExecuteMso(() => _inspector.CommandBars, command);
        }

        private readonly _Inspector _inspector;
        public InspectorContextWrapper(_Inspector inspector)
        {
            _inspector = inspector;
        }

        public object ComWindow => _inspector;

        public object GetWordEditor() => _inspector.WordEditor;
        public object GetCurrentItem() => _inspector.CurrentItem;
    }
}
