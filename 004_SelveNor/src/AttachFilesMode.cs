/*
 * Chooses what an attach takes: listed files, folder contents, or scanned attachments.
 */
namespace SelveNor
{
    public enum AttachFilesMode
    {
        SpecifiedFilesOnly = 0,
        FolderContents,
        ScanAttachments
    }
}
