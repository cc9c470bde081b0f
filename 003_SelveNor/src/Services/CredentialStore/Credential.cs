/*
 * Keeps one credential in memory and moves it to and from storage. On Win32NT, Load and Save use
 * advapi32 CredRead/CredWrite. On other platforms they use a file per target that holds user name
 * and password, protected with ProtectedData for the current user. The password sits in a
 * SecureString that is replaced on each set and released by Dispose, and the getter turns it back
 * into a plain string. Callers set Target and Type before Load or Save.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SelveNor.Services.CredentialStore
{
    /// <summary>
    /// One entry of the Windows credential store (advapi32 CredRead/CredWrite), addressed by <see cref="Target"/>.
    /// Where advapi32 is not there (Mono on Linux), the entry is kept in a file under the user's application data,
    /// protected for the current user.
    /// </summary>
    public class Credential : IDisposable
    {
        private SecureString password;

        public Credential(string username, string password, string target, CredentialType type, PersistenceType persistenceType)
        {
            Username = username;
            Password = password;
            Target = target;
            Type = type;
            PersistenceType = persistenceType;
        }

        public string Username { get; set; }

        /// <summary>
        /// Second spelling of Username, backed by the same value.
        /// </summary>
        public string UserName { get => Username; set => Username = value; }

        public string Target { get; set; }

        public CredentialType Type { get; set; }

        public PersistenceType PersistenceType { get; set; }

        public string Password
        {
            get => SecureStringHelper.CreateString(password);
            set
            {
                // The old SecureString is disposed before it is replaced, so each earlier copy is
                // released when the password is set again.
                password?.Dispose();
                password = SecureStringHelper.CreateSecureString(value);
            }
        }

        private static bool UseAdvapi => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>Reads the entry of <see cref="Target"/>; false (and no change) when there is none.</summary>
        public bool Load()
        {
            if (UseAdvapi)
            {
                // Any CredRead failure returns false here, not only a missing entry.
                if (!NativeMethods.CredRead(Target, Type, 0, out IntPtr handle))
                {
                    return false;
                }
                try
                {
                    var native = (NativeMethods.CREDENTIAL)Marshal.PtrToStructure(handle, typeof(NativeMethods.CREDENTIAL));
                    Username = native.UserName;
                    // CredentialBlobSize counts bytes of UTF-16 text, so a 12-byte blob gives 6
                    // characters; an empty blob gives an empty password.
                    Password = native.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(native.CredentialBlob, native.CredentialBlobSize / 2) : string.Empty;
                    PersistenceType = (PersistenceType)native.Persist;
                }
                finally
                {
                    // The buffer that CredRead allocated is freed even if marshalling throws.
                    NativeMethods.CredFree(handle);
                }
                return true;
            }

            string path = FilePath;
            if (!File.Exists(path))
            {
                return false;
            }
            // The file holds UTF-8 "username\npassword", encrypted for the current user. The first
            // line is the user name; the second is the password, or empty when there is no second
            // line.
            string[] lines = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Split('\n');
            Username = lines[0];
            Password = lines.Length > 1 ? lines[1] : string.Empty;
            return true;
        }

        /// <summary>Writes user name and password under <see cref="Target"/>.</summary>
        public void Save()
        {
            // A blank target is rejected before anything is written on either path.
            if (string.IsNullOrEmpty(Target))
            {
                throw new InvalidOperationException("Target must be set");
            }
            string secret = Password;
            if (UseAdvapi)
            {
                // Encoded only to learn the byte length: "secret" gives 12 bytes. CredWrite reads
                // those bytes from the separately allocated UTF-16 copy, which has a terminating
                // null that the size leaves out.
                byte[] blob = Encoding.Unicode.GetBytes(secret);
                var native = new NativeMethods.CREDENTIAL
                {
                    Type = (int)Type,
                    TargetName = Target,
                    UserName = Username,
                    Persist = (int)PersistenceType,
                    CredentialBlobSize = blob.Length,
                    CredentialBlob = Marshal.StringToCoTaskMemUni(secret)
                };
                try
                {
                    if (!NativeMethods.CredWrite(ref native, 0))
                    {
                        // SetLastError on the import keeps the error code for
                        // Marshal.GetLastWin32Error.
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    // Frees the unmanaged password copy whether CredWrite succeeds or throws.
                    Marshal.FreeCoTaskMem(native.CredentialBlob);
                }
                return;
            }

            string path = FilePath;
            // Creates the Credentials folder on the first save; a folder that already exists is
            // left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes((Username ?? string.Empty) + "\n" + secret), null, DataProtectionScope.CurrentUser));
        }

        private string FilePath
        {
            get
            {
                // Characters that are invalid in file names become '_', and so does ':', which is
                // not invalid on every platform. The target "host:user" maps to "host_user.cred".
                string name = string.Concat(Target.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c));
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveNor", "Credentials", name + ".cred");
            }
        }

        public void Dispose()
        {
            // Nulling the field makes a second Dispose do nothing.
            password?.Dispose();
            password = null;
        }

        private static class NativeMethods
        {
            /// <summary>
            /// Sequential layout must follow the native CREDENTIALW field order. Moving a field
            /// shifts every later offset and corrupts marshalling.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CREDENTIAL
            {
                public int Flags;
                public int Type;
                public string TargetName;
                public string Comment;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
                public int CredentialBlobSize;
                public IntPtr CredentialBlob;
                public int Persist;
                public int AttributeCount;
                public IntPtr Attributes;
                public string TargetAlias;
                public string UserName;
            }

            [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

            [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

            [DllImport("advapi32.dll")]
            internal static extern void CredFree([In] IntPtr buffer);
        }
    }
}
