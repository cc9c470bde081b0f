using System.Windows.Forms;

namespace SelveNor
{
    /// <summary>
    /// Used to show target URL error dialog.
    /// </summary>
    public interface IShowUrlDialog
    {
        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <param name="parentForm">The parent form.</param>
        void Show(IWin32Window parentForm);

        /// <summary>
        /// Adjusts the position of the dialog .
        /// </summary>
        /// <param name="parentForm"></param>
        void Adjust(IWin32Window parentForm);

        /// <summary>
        /// Initializes the specified use URL.
        /// </summary>
        /// <param name="useUrl">The use URL.</param>
        /// <param name="errorMessage">The error message.</param>
        void Init(string useUrl, string errorMessage);
    }
}
