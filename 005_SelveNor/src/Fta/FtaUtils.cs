using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
    // The checksum of 009's FtaUtils (src/Fta/CRCUtils.cs), which this assembly cannot reference.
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
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    algo.TransformBlock(buffer, 0, read, buffer, 0);
                }
                algo.TransformFinalBlock(buffer, 0, read);

                StringBuilder hash = new StringBuilder(algo.HashSize / 4);
                foreach (byte b in algo.Hash)
                {
                    hash.AppendFormat("{0:x2}", b);
                }
                return hash.ToString();
            }
        }
    }
}
