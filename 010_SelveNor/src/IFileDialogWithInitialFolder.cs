using System.Windows.Forms;

namespace SelveNor
{
    /// <summary>
    /// Interface for dialog that allows select files and initial folder.
    /// </summary>
    public interface IFileDialogWithInitialFolder
    {
        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <param name="owner">Parent window.</param>
        /// <returns></returns>
        bool ShowDialog(IWin32Window owner);

        /// <summary>
        /// Gets or sets the initial folder.
        /// </summary>
        /// <value>The initial folder.</value>
        string InitialFolder { get; set; }

        /// <summary>
        /// Gets the selected files.
        /// </summary>
        /// <value>The selected files.</value>
        string[] SelectedFiles { get; }
    }
}
