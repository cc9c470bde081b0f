using System;
using System.Runtime.InteropServices;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// Import of native methods to invoke. Some are MAPI methods.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "HrGetOneProp@12")]
        public static extern void HrGetOneProp32(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "HrGetOneProp")]
        public static extern void HrGetOneProp64(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        /// <summary>
        /// Frees the property buffer returned by HrGetOneProp. Use the same bitness variant as the
        /// call that produced it.
        /// </summary>
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "MAPIFreeBuffer@4")]
        public static extern void MAPIFreeBuffer32(IntPtr lpBuffer);

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "MAPIFreeBuffer")]
        public static extern void MAPIFreeBuffer64(IntPtr lpBuffer);
        
        /// <summary>
        /// A zero hwndParent searches top-level windows, and a null class or title matches any
        /// window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
    }
}
