/*
 * Serializable record of one uploaded file as the content service parses it, holding its identity,
 * size, type, checksums and scan state.
 */
namespace SelveNor.Fta
{
    ///<summary>
    ///describes uploaded attachment file
    ///</summary>
    [SerializablePortable]
    public class UploadedAttachmentInfo
    {
        public string Id { get; set; }

        public string FileName { get; set; }

        public long Size { get; set; }

        public string ContentType { get; set; }

        public string Checksum { get; set; }

        public string Crc32 { get; set; }

        /// <summary>
        /// These flags are nullable, so an unreported state can be told apart from false.
        /// </summary>
        public bool? IsAvailable { get; set; }

        public bool? IsInfected { get; set; }

        public bool? IsAssembled { get; set; }

        public bool? IsProcessed { get; set; }

        public string ScanInfoMessage { get; set; }

        /// <summary>
        /// When not set, this is SHA1, the enum's zero value.
        /// </summary>
        public HashAlgorithm HashAlgorithm { get; set; }
    }
}
