using System;

namespace SelveNor.ItemContainers
{
    /// <summary>
    /// Implements IDisposable, so dispose it when the export or spelling check is done.
    /// </summary>
    interface IWordEditor : IDisposable
    {
        /// <summary>
        /// Export the content in the word editor as a PDF at the exact file path.
        /// </summary>
        /// <param name="fullPath">Absolute file path where to store the resulting PDF. Note that all folders must exist and the file must be writable.</param>
        void ExportAsPdf(string fullPath);

        /// <summary>
        /// Execute a spelling checker on the body of the current word editor.
        /// </summary>
        void CheckSpelling();
    }
}
