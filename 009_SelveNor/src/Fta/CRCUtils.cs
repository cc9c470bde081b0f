using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
    public static class FtaUtils
    {
        /// <summary>
        /// Returns an SHA256 hash of the stream's remaining content as a lowercase
        /// hexadecimal string.
        /// </summary>
        public static async Task<string> GetCRCAsync(Stream stream)
        {
            using (SHA256 algo = SHA256.Create())
            {
                int read;
                byte[] buffer = new byte[8192];
                // Reads in 8 KB blocks from the current position, so a partly read stream hashes
                // only what is left.
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    algo.TransformBlock(buffer, 0, read, buffer, 0);
                }
                // Read is 0 here, so this only finishes the hash without adding data.
                algo.TransformFinalBlock(buffer, 0, read);

                // Two hex digits per byte: SHA-256 has 256 bits, 32 bytes, a 64-character string.
                StringBuilder hash = new StringBuilder(algo.HashSize / 4);
                foreach (byte b in algo.Hash)
                {
                    hash.AppendFormat("{0:x2}", b);
                }
                return hash.ToString();
            }
        }
    }

#if false // duplicate of 003's Fta/ServerCapabilitiesInfo.cs, which is built
    /// <summary>
    /// Server settings from the latest server that we logged into.
    /// </summary>
    public struct ServerCapabilitiesInfo
    {
        /// <summary>
        /// Is this indicative of the server's actual capabilities, or did we fall
        /// back to default values?
        /// </summary>
        public bool Supported { get; set; }

        /// <summary>
        /// Does this server support the REST API at all?
        /// </summary>
        public bool ApiEnabled { get; set; }

        public string WebAuthUrl { get; set; }

        /// <summary>
        /// Where should we go to logout?
        /// </summary>
        public string WebLogoutUrl { get; set; }

        /// <summary>
        /// Relative path ("/saml/login") if SAML is supported.
        /// </summary>
        public string SamlAuthUrl { get; set; }

        /// <summary>
        /// Absolute URL for SAML logout, if SAML is supported and enabled.
        /// </summary>
        public string SamlLogoutUrl { get; set; }

        /// <summary>
        /// Information about the logon status message for a fatal logon result. Could
        /// be null/empty if it doesn't need to be shown here, because it's handled on
        /// the page before the login prompt appears at the end.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Information about the server's SAML provider.
        /// </summary>
        public ServerSAML SAML { get; set; }
    }
#endif
}
