/*
 * Exposes a top window and enumerates handles paired with their sub window types.
 */
using System;
using System.Collections.Generic;

namespace SelveNor.OutlookModel
{
    interface IWindowAnalyzer
    {
        IntPtr TopWindow { get; }

        IEnumerable<Tuple<IntPtr, SubWindowType>> FindAllWindows();
    }
}
