/*
 * Gives drag-and-drop handling access to the add-in. It builds an item event hook wired to an
 * attachment processor created from MainLogic, and it passes COM item support checks and window
 * handle lookups on to the matching add-in services. MainLogic and MainModule must both be set
 * before any method is called.
 */
using System;
using SelveNor.ActiveItemProcessing;
using SelveNor.PluginActions;

namespace SelveNor.OutlookModel
{
    internal class DragDropHandlerServices : IDragDropHandlerServices
    {
        public MainLogic MainLogic { get; set; }

        public AddinModule MainModule { get; set; }

        public OutlookActiveItemEventHook CreateItemEventHook()
        {
            var attachProcessor = ActiveItemAttachmentProcessor.Create(this.MainLogic);
            return new OutlookActiveItemEventHook(this.MainModule, attachProcessor);
        }

        public bool IsComObjectSupported(object currentItem)
        {
            return this.MainLogic.ActionServices.ActiveItemProcessor.ItemWrapperFactory.IsComObjectSupported(currentItem);
        }

        public IntPtr GetWindowHandle(object comWindow)
        {
            return this.MainModule.GetOutlookWindowHandle(comWindow);
        }
    }
}
