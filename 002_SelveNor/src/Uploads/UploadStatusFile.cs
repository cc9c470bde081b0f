/*
 * Serializable record of one file's upload progress and outcome. It holds the source path and
 * name, byte counts, checksums, queue and timing stamps, state, and flags for availability,
 * infection, assembly and processing. ImportFinalizedState copies the outcome fields from another
 * instance and reports whether anything changed. IsFinalized reads those same fields to decide
 * whether the upload has reached an end.
 */
using SelveNor.Wcf;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SelveNor.Uploads
{
    [DataContract]
    public class UploadStatusFile
    {        
        [DataMember]
        public String SourcePath { get; set; }

        /// <summary>
        /// The name of the source file. This is calculated using Path.GetFileName() on the SourcePath property
        /// if it has value, this is done for compatibility, but also because UploadStatusFile is sometimes
        /// serialized as json and then it doesn't run the SourcePath setter method.
        /// </summary>
        [DataMember]
        public String FileName { 
            get
            {
                // A stored name wins when set. Otherwise the name is derived on every read without
                // being stored, so "C:\in\a.txt" yields "a.txt".
                if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(SourcePath))
                {
                    try
                    {
                        // If the path contains characters that make Path.GetFileName throw
                        // ArgumentException, the getter returns the stored name instead.
                        return Path.GetFileName(SourcePath);
                    }
                    catch(ArgumentException)
                    { }
                }

                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        [DataMember]
        public long BytesTotal { get; set; }

        [DataMember]
        public long BytesUploaded { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        private string fileName;

        /// <summary>
        /// LocalChecksum, LastUpdatedUtc and LocalBytes carry no DataMember, so they are not part
        /// of the data contract.
        /// </summary>
        public string LocalChecksum { get; set; }

        public DateTime? LastUpdatedUtc { get; set; }

        public long LocalBytes { get; set; }

        [DataMember]
        public FileUploadVerificationResult FileUploadVerificationResult { get; set; }

        [DataMember]
        public bool IsKnownUniqueFile { get; set; }

        /// <summary>
        /// Gets or sets the ComId returned when file has been initialized
        /// </summary>
        [DataMember]
        public String AttachmentId { get; set; }

        [DataMember]
        public Guid ElementId { get; set; }

        [DataMember]
        public DateTime? PlacedInQueue { get; set; }

        [DataMember]
        public DateTime? UploadStarted { get; set; }

        [DataMember]
        public DateTime? UploadFinished { get; set; }

        [DataMember]
        public String Error { get; set; }

        [DataMember]
        public UploadingState State { get; set; }

        [DataMember]
        public bool IsResending { get; set; }

        [DataMember]
        public String InfoMessage { get; set; }

        [DataMember]
        public bool? IsAvailable { get; set; }

        [DataMember]
        public bool? IsInfected { get; set; }

        [DataMember]
        public bool? IsAssembled { get; set; }

        [DataMember]
        public bool? IsProcessed { get; set; }

        /// <summary>
        /// Copies IsInfected, IsProcessed, Error and InfoMessage from source and returns true if
        /// any of them differed. Byte counts, timestamps, state and the other flags are left
        /// untouched. Throws for a null source.
        /// </summary>
        public bool ImportFinalizedState(UploadStatusFile source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            bool hasChanged = false;

            if (IsInfected != source.IsInfected)
            {
                hasChanged = true;
                IsInfected = source.IsInfected;
            }

            if (IsProcessed != source.IsProcessed)
            {
                hasChanged = true;
                IsProcessed = source.IsProcessed;
            }

            // Strings compare by value, but null and "" count as different, so replacing one with
            // the other reports a change.
            if (Error != source.Error)
            {
                hasChanged = true;
                Error = source.Error;
            }

            if (InfoMessage != source.InfoMessage)
            {
                hasChanged = true;
                InfoMessage = source.InfoMessage;
            }

            return hasChanged;
        }

        public bool IsFinalized
        {
            get
            {
                // Null flags count as false. For example, IsInfected null, IsProcessed false and
                // Error "" is not finalized, while any non-empty error text alone makes it
                // finalized.
                return IsInfected.GetValueOrDefault(false) || IsProcessed.GetValueOrDefault(false)
                    // If the upload has an error message
                    || !String.IsNullOrEmpty(this.Error);
            }
        }
    }
}
