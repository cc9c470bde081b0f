using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Abstract for comparing system
    /// </summary>
    public interface IRemoteFileComparableInfo
    {
        /// <summary>
        /// size in bytes
        /// </summary>
        long Size
        {
            // The size in bytes, available without reading the content.
            get;
        }

        /// <summary>
        /// Gets the checksum of the file without loading it into memory
        /// </summary>
        /// <returns>The checksum as a string.</returns>
        Task<string> GetChecksumAsync();
    }
}
