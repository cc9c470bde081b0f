/*
 * Reads single MAPI properties from Outlook COM objects through their IMAPIProp interface, calling
 * HrGetOneProp through native imports that match the process bitness. Each getter takes the
 * object's IUnknown and queries it for the interface whose IID matches IID_IMAPIProp. It then
 * reads the property into a MAPI-allocated buffer, maps that buffer onto a private struct, and
 * copies the result into managed values. The buffer is freed and both interface pointers are
 * released in a finally block. A failed query, a missing property or an exception from the native
 * read gives a fallback (null, an empty string or the caller's default) rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SelveNor.OutlookModel
{
    internal static class MAPIComHelper
    {
        /// <summary>
        /// Mirrors the counted array inside a multi-valued property: the element count, followed by
        /// a pointer to the elements.
        /// </summary>
        [ComVisible(false)]
        private struct LPArray
        {
            public uint cValues;
            public IntPtr ObjectPtr;
        }

        /// <summary>
        /// The tag and a padding word come first, so Value sits at offset 8 and reads the whole
        /// 8-byte value slot. GetMAPIProperty treats it as a string pointer; GetMAPIPropertyLong
        /// returns it as a number.
        /// </summary>
        [ComVisible(false)]
        private struct SPropValue
        {
            public readonly uint ulPropTag;

            public readonly uint dwAlignPad;

            public long Value;
        }

        /// <summary>
        /// Same header as SPropValue, but the value slot is read as an LPArray for multi-valued
        /// properties.
        /// </summary>
        [ComVisible(false)]
        private struct SPropValueLPArray
        {
            public readonly uint ulPropTag;

            public readonly uint dwAlignPad;

            public LPArray Array;
        }

        private const string IID_IMAPISession = "00020300-0000-0000-C000-000000000046";
        private const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";
        private const string IID_IMAPITable = "00020301-0000-0000-C000-000000000046";
        private const string IID_IMAPIMsgStore = "00020306-0000-0000-C000-000000000046";
        private const string IID_IMAPIFolder = "0002030C-0000-0000-C000-000000000046";
        private const string IID_IMAPISpoolerService = "0002031E-0000-0000-C000-000000000046";
        private const string IID_IMAPIStatus = "0002031E-0000-0000-C000-000000000046";
        private const string IID_IMessage = "00020307-0000-0000-C000-000000000046";
        private const string IID_IAddrBook = "00020309-0000-0000-C000-000000000046";
        private const string IID_IProfSect = "00020304-0000-0000-C000-000000000046";
        private const string IID_IMAPIContainer = "0002030B-0000-0000-C000-000000000046";
        private const string IID_IABContainer = "0002030D-0000-0000-C000-000000000046";
        private const string IID_IMsgServiceAdmin = "0002031D-0000-0000-C000-000000000046";
        private const string IID_IProfAdmin = "0002031C-0000-0000-C000-000000000046";
        private const string IID_IMailUser = "0002030A-0000-0000-C000-000000000046";
        private const string IID_IDistList = "0002030E-0000-0000-C000-000000000046";
        private const string IID_IAttachment = "00020308-0000-0000-C000-000000000046";
        private const string IID_IMAPIControl = "0002031B-0000-0000-C000-000000000046";
        private const string IID_IMAPILogonRemote = "00020346-0000-0000-C000-000000000046";
        private const string IID_IMAPIForm = "00020327-0000-0000-C000-000000000046";
        private const int S_OK = 0;
        /// <summary>
        /// Public property tags and flag values that callers pass as uiPropertyTag or compare
        /// against results.
        /// </summary>
        public const int PR_ATTACH_CONTENT_ID_W = 923926559;
        public const int PR_ATTACH_SIZE = 236978179;
        public const int PR_ATTACH_LONG_PATHNAME = 923598878;
        public const uint PR_SMTP_ADDRESS = 0x39FE001Eu;
        public const uint PR_OBJECT_TYPE = 0xFFE0003u;
        public const uint PR_EMS_AB_PROXY_ADDRESSES = 0x800F101Eu;
        public const uint PR_SEARCH_KEY = 0x300B0102u;
        public const uint PR_MESSAGE_FLAGS = 0xE070003u;
        public const uint MAPI_DISTLIST = 8u;
        public const uint MAPI_MAILUSER = 6u;
        public const uint MSGFLAG_UNSENT = 8u;
        public const uint PR_ATTACH_PATHNAME = 923271199u;
        public const uint PR_ORIGINAL_DISPLAYNAME = 0x3A13001Eu;

        /// <summary>
        /// Chooses the 32- or 64-bit native import by process bitness. The returned buffer belongs
        /// to MAPI and must be freed with MAPIFreeBuffer.
        /// </summary>
        private static void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp)
        {
            if (Environment.Is64BitProcess)
            {
                NativeMethods.HrGetOneProp64(pmp, ulPropTag, out ppProp);
            }
            else
            {
                NativeMethods.HrGetOneProp32(pmp, ulPropTag, out ppProp);
            }
        }

        /// <summary>
        /// Frees a buffer returned by HrGetOneProp, using the import that matches the process
        /// bitness.
        /// </summary>
        private static void MAPIFreeBuffer(IntPtr lpBuffer)
        {
            if (Environment.Is64BitProcess)
            {
                NativeMethods.MAPIFreeBuffer64(lpBuffer);
            }
            else
            {
                NativeMethods.MAPIFreeBuffer32(lpBuffer);
            }
        }

        /// <summary>
        /// Returns inside the loop after the first value, which disposes the iterator and runs its
        /// finally block, freeing the property buffer. The strings are therefore copied into
        /// managed memory before that happens. Returns null when nothing is yielded.
        /// </summary>
        public static string[] GetMAPIPropertyArray(object oMAPIObject, uint uiPropertyTag)
        {
            foreach (var propHolder in GetPropertiesByArray(oMAPIObject, uiPropertyTag))
            {
                var count = propHolder.cValues;
                var arr = new string[count];
                for (var i = 0; i < count; i++)
                {
                    // Elements are pointers to ANSI strings stored back to back, so element i is
                    // at offset IntPtr.Size * i. For cValues 3 in a 64-bit process, the reads are
                    // at offsets 0, 8 and 16.
                    var szAddressPtr = Marshal.ReadIntPtr(propHolder.ObjectPtr, IntPtr.Size * i);
                    arr[i] = Marshal.PtrToStringAnsi(szAddressPtr);
                }

                return arr;
            }

            return null;
        }
        
        /// <summary>
        /// Written as an iterator so that the property buffer stays allocated while the caller
        /// reads the LPArray that points into it. Cleanup runs only when the enumeration ends or is
        /// disposed. Yields at most one value, and nothing for a null object, a failed query or a
        /// missing property.
        /// </summary>
        private static IEnumerable<LPArray> GetPropertiesByArray(object oMAPIObject, uint uiPropertyTag)
        {
            if (oMAPIObject != null)
            {
                var lpProp = IntPtr.Zero;

                var pUnknown = IntPtr.Zero;
                var lpMapi = IntPtr.Zero;
                try
                {
                    // GetIUnknownForObject adds a reference, which the finally block releases.
                    pUnknown = Marshal.GetIUnknownForObject(oMAPIObject);
                    var iid = new Guid("00020303-0000-0000-C000-000000000046");
                    if (Marshal.QueryInterface(pUnknown, ref iid, out lpMapi) != 0)
                    {
                        yield break;
                    }

                    // C# forbids yield return inside a try block that has a catch clause, so the
                    // value is captured here and yielded outside that block. It stays null if the
                    // read throws or returns no buffer.
                    LPArray? val = null;
                    try
                    {
                        HrGetOneProp(lpMapi, uiPropertyTag, out lpProp);
                        if (lpProp != IntPtr.Zero)
                        {
                            // The array header starts after the tag and padding words, at the same
                            // offset as Value in SPropValue.
                            var sProp = (SPropValueLPArray) Marshal.PtrToStructure(lpProp, typeof(SPropValueLPArray));
                            val = sProp.Array;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (val.HasValue)
                    {
                        yield return val.Value;
                    }
                }
                finally
                {
                    // Cleanup runs in reverse order of acquisition: the property buffer, then the
                    // queried interface, then the IUnknown reference. Each is released only if it
                    // was obtained.
                    if (lpProp != IntPtr.Zero)
                    {
                        MAPIFreeBuffer(lpProp);
                    }

                    if (lpMapi != IntPtr.Zero)
                    {
                        Marshal.Release(lpMapi);
                    }

                    if (pUnknown != IntPtr.Zero)
                    {
                        Marshal.Release(pUnknown);
                    }
                }
            }
        }

        /// <summary>
        /// A null object, failed query, missing property or exception during the read all end with
        /// an empty string, because result keeps its initial value.
        /// </summary>
        public static string GetMAPIProperty(object oMAPIObject, uint uiPropertyTag)
        {
            if (oMAPIObject == null)
            {
                return "";
            }

            var result = "";
            var lpProp = IntPtr.Zero;

            var pUnknown = IntPtr.Zero;
            var lpMapi = IntPtr.Zero;
            try
            {
                pUnknown = Marshal.GetIUnknownForObject(oMAPIObject);
                var iid = new Guid("00020303-0000-0000-C000-000000000046");
                // A non-zero HRESULT means the object does not expose the interface. The finally
                // block still releases the IUnknown on this early return.
                if (Marshal.QueryInterface(pUnknown, ref iid, out lpMapi) != 0)
                {
                    return "";
                }

                try
                {
                    HrGetOneProp(lpMapi, uiPropertyTag, out lpProp);
                    if (lpProp == IntPtr.Zero)
                    {
                        return "";
                    }

                    var sProp = (SPropValue) Marshal.PtrToStructure(lpProp, typeof(SPropValue));
                    // Value holds the address of an ANSI string inside the buffer, so the string
                    // is copied to managed memory before the finally block frees that buffer.
                    result = Marshal.PtrToStringAnsi(new IntPtr(sProp.Value));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (lpProp != IntPtr.Zero)
                {
                    MAPIFreeBuffer(lpProp);
                }

                if (lpMapi != IntPtr.Zero)
                {
                    Marshal.Release(lpMapi);
                }

                if (pUnknown != IntPtr.Zero)
                {
                    Marshal.Release(pUnknown);
                }
            }

            return result;
        }

        /// <summary>
        /// Follows the same sequence as GetMAPIProperty but returns the raw 8-byte Value. For a
        /// null object, failed query, missing property or exception during the read, defValue comes
        /// back because result keeps its starting value.
        /// </summary>
        public static long GetMAPIPropertyLong(object oMAPIObject, uint uiPropertyTag, long defValue)
        {
            if (oMAPIObject == null)
            {
                return defValue;
            }

            var result = defValue;
            var lpProp = IntPtr.Zero;

            var pUnknown = IntPtr.Zero;
            var lpMapi = IntPtr.Zero;
            try
            {
                pUnknown = Marshal.GetIUnknownForObject(oMAPIObject);
                var iid = new Guid("00020303-0000-0000-C000-000000000046");
                if (Marshal.QueryInterface(pUnknown, ref iid, out lpMapi) != 0)
                {
                    return defValue;
                }

                try
                {
                    HrGetOneProp(lpMapi, uiPropertyTag, out lpProp);
                    if (lpProp == IntPtr.Zero)
                    {
                        return defValue;
                    }

                    var sProp = (SPropValue) Marshal.PtrToStructure(lpProp, typeof(SPropValue));
                    result = sProp.Value;
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Frees the buffer after Value has been copied into result, so the returned number
                // does not depend on the freed memory.
                if (lpProp != IntPtr.Zero)
                {
                    MAPIFreeBuffer(lpProp);
                }

                if (lpMapi != IntPtr.Zero)
                {
                    Marshal.Release(lpMapi);
                }

                if (pUnknown != IntPtr.Zero)
                {
                    Marshal.Release(pUnknown);
                }
            }

            return result;
        }
    }
}
