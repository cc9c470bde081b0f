using System.Drawing;
using System.Runtime.InteropServices;

namespace SelveNor
{
    /// <summary>
    /// The native RECT: left, top, right and bottom edges, in that order.
    /// </summary>
    [ComVisible(false)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width => Right - Left;
        public int Height => Bottom - Top;

        public Rectangle ToRectangle()
        {
            return Rectangle.FromLTRB(Left, Top, Right, Bottom);
        }
    }
}
