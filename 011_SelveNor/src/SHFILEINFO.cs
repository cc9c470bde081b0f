/*
 * Mirrors the Win32 SHFILEINFO layout so icon, attributes, display name and type name marshal as
 * fixed-size fields.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace SelveNor
{
    struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    };
}
