/*
 * Adapts an Outlook explorer to the item and window context interfaces, so a reply being composed
 * inline in the explorer can be handled like an item in its own window. The class is its own
 * window context and runs ribbon commands through the explorer's command bars. It reads the inline
 * response and its Word editor through late-bound properties, returning null when either read
 * throws.
 */
using Microsoft.Office.Interop.Outlook;
using _Explorer = Microsoft.Office.Interop.Outlook._Explorer;

namespace SelveNor.ItemContainers
{
    internal sealed class InlineResponseContextWrapper : IOutlookItemContext, IOutlookWindowContext
    {
        public object ComWindow => _explorer;

        public bool ExecuteMso(string command)
        {
            return OutlookWindowContext.ExecuteMso(() => _explorer.CommandBars, command);
        }

        IOutlookWindowContext IOutlookItemContext.WindowContext => this;

        private readonly _Explorer _explorer;

        public InlineResponseContextWrapper(_Explorer explorer)
        {
            _explorer = explorer;
        }

        public object GetCurrentItem()
        {
            try
            {
                return ((dynamic)_explorer).ActiveInlineResponse;
            }
            catch
            { }

            return null;
        }

        public object GetWordEditor()
        {
            try
            {
                return ((dynamic)_explorer).ActiveInlineResponseWordEditor;
            }
            catch
            { }

            return null;
        }
    }
}
