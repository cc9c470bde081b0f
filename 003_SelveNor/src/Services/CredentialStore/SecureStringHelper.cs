/*
 * Converts between plain strings and SecureString for the credential store.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace SelveNor.Services.CredentialStore;

[SuppressUnmanagedCodeSecurity]
static class SecureStringHelper
{
    /// <summary>
    /// A null input gives an empty, read-only SecureString; if building fails, the partly built
    /// instance is disposed before the exception is rethrown.
    /// </summary>
    internal static SecureString CreateSecureString(string plainString)
    {
        SecureString str = null;
        try
        {
            str = new SecureString();
            if (plainString != null)
            {
                foreach (var ch in plainString)
                    str.AppendChar(ch);
            }

            str.MakeReadOnly();
            return str;
        }
        catch
        {
            str?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Null or empty input returns string.Empty without any unmanaged allocation.
    /// </summary>
    internal static string CreateString(SecureString secureString)
    {
        if (secureString == null || secureString.Length == 0)
            return string.Empty;

        var ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.SecureStringToBSTR(secureString);
            return Marshal.PtrToStringBSTR(ptr);
        }
        finally
        {
            // The unmanaged BSTR copy is zeroed and freed in finally, even when the conversion
            // throws.
            if (ptr != IntPtr.Zero)
                Marshal.ZeroFreeBSTR(ptr);
        }
    }
}
