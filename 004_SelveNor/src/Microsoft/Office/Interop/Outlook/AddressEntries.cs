/*
 * Embedded COM type for Outlook's address entry collection, declaring GetFirst and GetNext beside
 * plain enumeration. DispId ties each method to the dispatch member the COM object exposes.
 * InternalCall with the Runtime code type leaves each body to COM interop, and TypeIdentifier lets
 * the type stand in for the full interop type.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    [ComImport]
    [Guid("0006304A-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [DefaultMember("Item")]
    public interface AddressEntries : System.Collections.IEnumerable
    {
        [DispId(86)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        AddressEntry GetFirst();
        
        [DispId(87)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        AddressEntry GetNext();
    }
}
