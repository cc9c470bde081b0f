namespace SelveNor
{
    /// <summary>
    /// Values of the OverrideAttachFileDialog setting (an int): Nothing leaves Outlook's Attach File dialog alone.
    /// </summary>
    internal static class OverrideAttachAllOutlookFilesDialog
    {
        public const int Nothing = 0;
    }
}
