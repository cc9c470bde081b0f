/*
 * Converts plain strings to SecureString instances and back. CreateSecureString copies characters
 * into a new read-only SecureString. CreateString reads a SecureString back into a managed string
 * through an unmanaged BSTR, which is zeroed and freed afterward.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SelveNor.Services.CredentialStore
{
	[SuppressUnmanagedCodeSecurity]
	internal static class SecureStringHelper
	{
		internal static SecureString CreateSecureString(string plainString)
		{
			SecureString secureString = null;
			try
			{
				secureString = new SecureString();
				if (plainString != null)
				{
					foreach (char x in plainString)
						secureString.AppendChar(x);
				}
				secureString.MakeReadOnly();
				return secureString;
			}
			catch
			{
				// If appending or sealing throws, the partly built instance is disposed before the
				// exception is rethrown.
				secureString?.Dispose();
				throw;
			}
		}

		internal static string CreateString(SecureString secureString)
		{
			string plainString;
			IntPtr ptr = IntPtr.Zero;
			// Null and empty inputs both return an empty string without allocating a BSTR.
			if (secureString == null || secureString.Length == 0)
			{
				return String.Empty;
			}
			try
			{
				ptr = Marshal.SecureStringToBSTR(secureString);
				plainString = Marshal.PtrToStringBSTR(ptr);
			}
			finally
			{
				if (ptr != IntPtr.Zero)
				{
					Marshal.ZeroFreeBSTR(ptr);
				}
			}
			return plainString;
		}
	}
}
