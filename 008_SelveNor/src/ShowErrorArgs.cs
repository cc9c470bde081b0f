/*
 * Owner window and text for one error message box.
 */
using System;
using System.Windows.Forms;

namespace SelveNor
{
    public struct ShowErrorArgs
    {
        public IWin32Window Handle { get; set; }
        public String Message { get; set; }
    }
}
