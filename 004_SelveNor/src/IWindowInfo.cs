/*
 * Looks up the handle of one sub window, chosen by SubWindowType.
 */
using System;

namespace SelveNor
{
    interface IWindowInfo
    {
        IntPtr GetSubWindow(SubWindowType windowType);
    }
}
