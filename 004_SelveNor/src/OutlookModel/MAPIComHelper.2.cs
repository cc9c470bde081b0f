/*
 * Reads single MAPI properties from Outlook COM objects through the native MAPI API. Each reader
 * gets the object's IUnknown, queries it for IMAPIProp and calls HrGetOneProp to obtain a
 * MAPI-allocated SPropValue, then marshals the part it needs. Its finally block frees that buffer
 * with MAPIFreeBuffer and releases both interface pointers. The native entry points are chosen by
 * process bitness. No reader throws; each returns its own empty value instead: null, an empty
 * string, or the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// Collection of helper class to manage MAPI COM objects, such as 
    /// attachments, recipients, folders and user 
    /// properties.
    /// </summary>
    /// 
    static class MAPIComHelper
    {
        private const string IID_IMAPISession = "00020300-0000-0000-C000-000000000046";
        /// <summary>
        /// The interface that every reader queries for before calling HrGetOneProp.
        /// </summary>
        private const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";
        private const string IID_IMAPITable = "00020301-0000-0000-C000-000000000046";
        private const string IID_IMAPIMsgStore = "00020306-0000-0000-C000-000000000046";
        private const string IID_IMAPIFolder = "0002030C-0000-0000-C000-000000000046";
        private const string IID_IMAPISpoolerService = "0002031E-0000-0000-C000-000000000046";
        private const string IID_IMAPIStatus = "0002031E-0000-0000-C000-000000000046";//overall same as spoolersvc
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
        /// These tags pack the property id into the high 16 bits and the type code into the low 16
        /// bits; for example (0x0E20 &lt;&lt; 16) | 3 gives 0x0E200003.
        /// </summary>
        public const int PR_ATTACH_CONTENT_ID_W = ((0x3712) << 16) | (31);
        public const int PR_ATTACH_SIZE = ((0x0E20) << 16) | (3);
        public const int PR_ATTACH_LONG_PATHNAME = ((0x370D) << 16) | (30);

        // SMTP Address:
        public const uint PR_SMTP_ADDRESS = 0x39FE001E;
        /// <summary>
        /// The uint tags are written already packed in the same layout, e.g. 0x0FFE0003 has 0x0FFE
        /// in the high half and 3 in the low half.
        /// </summary>
        public const uint PR_OBJECT_TYPE = 0x0FFE0003;
        public const uint PR_EMS_AB_PROXY_ADDRESSES = 0x800F101E;
        public const uint PR_SEARCH_KEY = 0x300B0102;
        public const uint PR_MESSAGE_FLAGS = 0x0E070003;
        public const uint MAPI_DISTLIST = 8;

        public const uint MAPI_MAILUSER = 6;
        public const uint MSGFLAG_UNSENT = 0x00000008;

        public const uint PR_ATTACH_PATHNAME = 0x3708001F;

        public const uint PR_ORIGINAL_DISPLAYNAME = 0x3A13001E;

        /// <summary>
        /// Dispatches to the 32- or 64-bit native export by Environment.Is64BitProcess; ppProp
        /// receives a MAPI-allocated buffer that the caller must free with MAPIFreeBuffer.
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
        /// Uses the same bitness dispatch to free a buffer returned by HrGetOneProp.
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
        /// Returns the string values of a multi-valued property, or null when the property could
        /// not be read. The strings are copied inside the foreach while GetPropertiesByArray still
        /// holds the native buffer. Leaving the loop through return disposes the iterator, whose
        /// finally block then frees the buffer and releases the interfaces.
        /// </summary>
        public static string[] GetMAPIPropertyArray(object oMAPIObject, uint uiPropertyTag)
        {
            foreach (LPArray lpArray in GetPropertiesByArray(oMAPIObject, uiPropertyTag))
            {
                uint resultCount = lpArray.cValues;
                string[] result = new string[resultCount];

                for (int fieldNumber = 0; fieldNumber < resultCount; fieldNumber++)
                {
                    // ObjectPtr points to cValues consecutive string pointers, each IntPtr.Size
                    // bytes wide; in a 64-bit process the third pointer is read at offset 16.
                    IntPtr strPtr = Marshal.ReadIntPtr(lpArray.ObjectPtr, IntPtr.Size * fieldNumber);
                    result[fieldNumber] = Marshal.PtrToStringAnsi(strPtr);
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Lazy iterator that yields at most one LPArray. Nothing runs until it is enumerated, and
        /// cleanup runs when enumeration ends or the enumerator is disposed. The yielded pointer is
        /// valid only until then.
        /// </summary>
        private static IEnumerable<LPArray> GetPropertiesByArray(object oMAPIObject, uint uiPropertyTag)
        {
            if (oMAPIObject != null)
            {
                IntPtr ptrAddress = IntPtr.Zero;
                IntPtr iunkObject = IntPtr.Zero;
                IntPtr mapiProp = IntPtr.Zero;

                try
                {
                    iunkObject = Marshal.GetIUnknownForObject(oMAPIObject);
                    Guid iid = new Guid(IID_IMAPIProp);

                    if (Marshal.QueryInterface(iunkObject, ref iid, out mapiProp) == S_OK)
                    {
                        // C# forbids yield return inside a try block that has a catch clause, so
                        // the result is captured here and yielded after that block, still inside
                        // the outer try-finally.
                        LPArray? lpArray = null;
                    
                        try
                        {
                            HrGetOneProp(mapiProp, uiPropertyTag, out ptrAddress);
                            // A zero pointer means no buffer came back, and the iterator then
                            // yields nothing.
                            if (ptrAddress != IntPtr.Zero)
                            {
                                SPropValueLPArray spropArray = (SPropValueLPArray)Marshal.PtrToStructure(
                                        ptrAddress, typeof(SPropValueLPArray));

                                lpArray = spropArray.Array;

                            }
                        }
                        catch (Exception)
                        {
                        }

                        if (lpArray != null)
                        {
                            yield return lpArray.Value;
                        }  
                    }
                }
                finally
                {
                    if (ptrAddress != IntPtr.Zero)
                    {
                        MAPIFreeBuffer(ptrAddress);
                    }
                    if (mapiProp != IntPtr.Zero)
                    {
                        Marshal.Release(mapiProp);
                    }
                    if (iunkObject != IntPtr.Zero)
                    {
                        Marshal.Release(iunkObject);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the property read as an ANSI string. Returns an empty string instead when the
        /// object is null, does not expose IMAPIProp, has no value for the tag, or reading throws.
        /// </summary>
        public static string GetMAPIProperty(object oMAPIObject, uint uiPropertyTag)
        {
            string strReturn = "";

            if (oMAPIObject != null)
            {
                IntPtr ptrAddress = IntPtr.Zero;
                IntPtr iunkObject = IntPtr.Zero;
                IntPtr mapiProp = IntPtr.Zero;

                try
                {
                    iunkObject = Marshal.GetIUnknownForObject(oMAPIObject);
                    Guid iid = new Guid(IID_IMAPIProp);

                    // Returning here still runs the finally block, which releases the IUnknown
                    // obtained above.
                    if (Marshal.QueryInterface(iunkObject, ref iid, out mapiProp) != S_OK)
                    {
                        return "";
                    }

                    try
                    {
                        HrGetOneProp(mapiProp, uiPropertyTag, out ptrAddress);

                        if (ptrAddress == IntPtr.Zero)
                        {
                            return "";
                        }

                        // SPropValue places the 8-byte Value after the tag and padding, so for
                        // string tags it holds the address of the text inside the same MAPI
                        // buffer; the text must be copied before MAPIFreeBuffer runs in the
                        // finally block.
                        SPropValue spropVal = (SPropValue)Marshal.PtrToStructure(ptrAddress, typeof(SPropValue));
                        strReturn = Marshal.PtrToStringAnsi(new IntPtr(spropVal.Value));
                    }
                    catch (Exception)
                    {
                    }

                }
                finally
                {
                    if (ptrAddress != IntPtr.Zero)
                    {
                        MAPIFreeBuffer(ptrAddress);
                    }
                    if (mapiProp != IntPtr.Zero)
                    {
                        Marshal.Release(mapiProp);
                    }
                    if (iunkObject != IntPtr.Zero)
                    {
                        Marshal.Release(iunkObject);
                    }
                }
            }

            return strReturn;
        }

        /// <summary>
        /// Returns the raw 8-byte Value field of the property. Returns defValue instead when the
        /// object is null, lacks IMAPIProp, has no value, or reading throws.
        /// </summary>
        public static long GetMAPIPropertyLong(object oMAPIObject, uint uiPropertyTag, long defValue)
        {
            if (oMAPIObject == null)
            {
                return defValue;
            }

            long strReturn = defValue;
            IntPtr ptrAddress = IntPtr.Zero;
            IntPtr iunkObject = IntPtr.Zero;
            IntPtr mapiProp = IntPtr.Zero;

            try
            {
                iunkObject = Marshal.GetIUnknownForObject(oMAPIObject);
                Guid iid = new Guid(IID_IMAPIProp);

                if (Marshal.QueryInterface(iunkObject, ref iid, out mapiProp) != S_OK)
                {
                    return defValue;
                }

                try
                {
                    HrGetOneProp(mapiProp, uiPropertyTag, out ptrAddress);

                    if (ptrAddress == IntPtr.Zero)
                    {
                        return defValue;
                    }

                    SPropValue spropVal = (SPropValue)Marshal.PtrToStructure(ptrAddress, typeof(SPropValue));
                    // The whole Value field is returned unchanged, with no check of the type code
                    // in ulPropTag.
                    strReturn = spropVal.Value;
                }
                catch (Exception)
                {
                }

            }
            finally
            {
                // Cleanup undoes acquisition in reverse order: the buffer, then IMAPIProp, then
                // IUnknown. Each zero check skips whatever was never obtained.
                if (ptrAddress != IntPtr.Zero)
                {
                    MAPIFreeBuffer(ptrAddress);
                }
                if (mapiProp != IntPtr.Zero)
                {
                    Marshal.Release(mapiProp);
                }
                if (iunkObject != IntPtr.Zero)
                {
                    Marshal.Release(iunkObject);
                }
            }
            

            return strReturn;
        }

        /// <summary>
        /// Managed mirror of the native property value: a 4-byte tag, 4 bytes of padding, then the
        /// value at offset 8.
        /// </summary>
        [ComVisible(false)]
        private struct SPropValue
        {
            public uint ulPropTag;
            public uint dwAlignPad;
            public long Value;
        }

        /// <summary>
        /// Counted array as held in a multi-valued property: the value count followed by a pointer
        /// to the elements.
        /// </summary>
        [ComVisible(false)]
        private struct LPArray
        {
            public uint cValues;        /* count of values, no dflt */
            public IntPtr ObjectPtr;           /* → MAPI Property ID values, no dflt */
        }

        /// <summary>
        /// A variant of SPropValue whose value area is read as an LPArray instead of as a single
        /// 8-byte value.
        /// </summary>
        [ComVisible(false)]
        private struct SPropValueLPArray
        {
            public uint ulPropTag;
            public uint dwAlignPad;

            public LPArray Array;
        }
    }
}
