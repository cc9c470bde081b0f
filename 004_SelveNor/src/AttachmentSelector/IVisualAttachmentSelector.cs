/*
 * Contract for a visual selector that takes attachment infos under a parent window, returns an
 * array, and exposes cancel permission and request.
 */
using SelveNor.Settings;
using System.Windows.Forms;

namespace SelveNor.AttachmentSelector
{
    public interface IVisualAttachmentSelector
    {
        bool CancelAllowed { get; set; }

        bool CancelRequested { get; }

        TransferAttachmentInfo[] SelectAttachments(IWin32Window parentWindow, TransferAttachmentInfo[] input, bool showSettings);
    }
}
