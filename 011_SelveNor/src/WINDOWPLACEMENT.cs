using System.Drawing;
using System.Runtime.InteropServices;

namespace SelveNor
{
    [ComVisible(false)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// A placement with length set to the struct size, ready to pass to GetWindowPlacement.
        /// </summary>
        public static WINDOWPLACEMENT Default => new WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };

        /// <summary>
        /// Native callers expect length to hold the struct size in bytes.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public Point ptMinPosition;
        public Point ptMaxPosition;
        // RECT keeps the native layout (left, top, right, bottom) and gives the Width, Height and
        // ToRectangle() the callers use.
        public RECT rcNormalPosition;
    }
}
