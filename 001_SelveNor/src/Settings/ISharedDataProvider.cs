using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// Cached access to shared folders under a root path; Open must be called first, and calling it
    /// again resets the cache.
    /// </summary>
    public interface ISharedDataProvider : IDisposable
    {
        /// <summary>
        /// Initializes root path
        /// </summary>
        /// <remarks>
        /// SharedData disposed and refresing when new root path assigned
        /// </remarks>
        void Open(string rootPath);

        /// <summary>
        /// Gets <see cref="ISharedFolder"/> instance related to the specified path
        /// </summary>
        /// <param name="folderPath">Relative path to the required folder.</param>
        /// <remarks>
        /// Required folder initialized and refresh from opened Root path if folder path not found in cache.
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="folderPath"/> is <see langword="null"/>.</exception>
        /// <exception cref="UnauthorizedAccessException">open directory error</exception>
        /// <exception cref="InvalidOperationException"><see cref="Open"/> method should be called before using current method.</exception>
        /// <returns>null or <see cref="ISharedFolder"/> instance</returns>
        ISharedFolder GetFolder(string folderPath);
    }

}
