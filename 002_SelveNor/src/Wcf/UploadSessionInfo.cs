/*
 * Bundles session settings with the files to resend and the files to upload.
 */
namespace SelveNor.Wcf
{
    [SerializablePortable]
    public struct UploadSessionInfo
    {
        public SessionInfo SessionInfo { get; set; }

        public ResendFileInfo[] ResendFiles { get; set; }

        public FileSourceInfo[] Files { get; set; }
    }
}
