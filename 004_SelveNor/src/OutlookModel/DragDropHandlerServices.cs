/*
 * Gives drag-and-drop handling access to the add-in's services by forwarding to MainLogic and
 * MainModule, which must both be assigned before any method is called; CreateItemEventHook builds
 * a fresh attachment processor and event hook on every call.
 */
using System;
using SelveNor.ActiveItemProcessing;

namespace SelveNor.OutlookModel
{
    internal class DragDropHandlerServices : IDragDropHandlerServices
    {
        public MainLogic MainLogic { get; set; }
        public AddinModule MainModule { get; set; }

        public OutlookActiveItemEventHook CreateItemEventHook()
        {
            var itemAttachmentProcessor = ActiveItemAttachmentProcessor.Create(MainLogic);
            return new OutlookActiveItemEventHook(MainModule, itemAttachmentProcessor);
        }

        public bool IsComObjectSupported(object currentItem)
        {
            return MainLogic.ActionServices.ActiveItemProcessor.ItemWrapperFactory.IsComObjectSupported(currentItem);
        }

        public IntPtr GetWindowHandle(object comWindow)
        {
            return MainModule.GetOutlookWindowHandle(comWindow);
        }
    }
}
