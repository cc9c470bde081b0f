/*
 * Services a drag-and-drop handler draws on: item event hooks, COM item support checks, window
 * handles.
 */
using System;

namespace SelveNor.OutlookModel
{
    interface IDragDropHandlerServices
    {
        OutlookActiveItemEventHook CreateItemEventHook();

        bool IsComObjectSupported(object comObject);

        IntPtr GetWindowHandle(object comWindow);
    }
}
