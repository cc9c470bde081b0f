using System.Drawing;
using System.Runtime.InteropServices;

namespace SelveNor
{
    [ComVisible(false)]
    struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Native callers expect length to hold the struct size in bytes.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public Point ptMinPosition;
        public Point ptMaxPosition;
        public Rectangle rcNormalPosition;
    }
}
