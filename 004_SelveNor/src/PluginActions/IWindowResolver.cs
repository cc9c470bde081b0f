/*
 * Resolves a WinForms IWin32Window from an item context or a COM window object.
 */
using SelveNor.ItemContainers;
using System.Windows.Forms;

namespace SelveNor.PluginActions
{
    interface IWindowResolver
    {
        IWin32Window GetNativeWindow(IOutlookItemContext contextWrapper);

        IWin32Window GetNativeWindowForComWindow(object comWindow);
    }
}
