/*
 * Records one upload's progress and the server's verdict on it as a data contract. Members marked
 * DataMember are serialized, while LocalChecksum, LastUpdatedUtc and LocalBytes stay in memory
 * only. FileName derives a name from SourcePath when none is set. ImportFinalizedState and
 * IsFinalized handle the server-side result flags.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SelveNor.Uploads
{
    [DataContract]
    public class UploadStatusFile
    {
        private string fileName;
        /// <summary>
        /// Can be null for something different than a file (like e-Mail-a-Link)
        /// </summary>
        [DataMember]
        public string SourcePath { get; set; }
        /// <summary>
        /// When no name is set, the getter returns the last segment of SourcePath without storing
        /// it, so docs/a.txt gives a.txt. A path that Path.GetFileName rejects with
        /// ArgumentException falls back to the stored null or empty name. Because this getter is
        /// the serialized member, the derived name is the one written out.
        /// </summary>
        [DataMember]
        public string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(SourcePath))
                {
                    try
                    {
                        // Potential performance problem: when we don't have a FileName on these objects
                        // we end up analyzing the path to get the file name out of it
                        return Path.GetFileName(SourcePath);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return fileName;
            }
            set { fileName = value; }
        }
        [DataMember]
        public long BytesTotal
        {
            get;
            set;
        }
        [DataMember]
        public long BytesUploaded
        {
            get;
            set;
        }
        [DataMember]
        public string Checksum { get; set; }
        /// <summary>
        /// These three have no DataMember, so a deserialized instance comes back with their default
        /// values.
        /// </summary>
        public string LocalChecksum { get; set; }
        public DateTime? LastUpdatedUtc { get; set; }
        public long LocalBytes { get; set; }
        [DataMember]
        public FileUploadVerificationResult FileUploadVerificationResult { get; set; }
        [DataMember]
        public bool IsKnownUniqueFile { get; set; }
        [DataMember]
        public string AttachmentId { get; set; }
        [DataMember]
        public Guid ElementId { get; set; }
        [DataMember]
        public DateTime? PlacedInQueue { get; set; }

        [DataMember]
        public DateTime? UploadStarted { get; set; }
        [DataMember]
        public DateTime? UploadFinished { get; set; }
        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public UploadingState State { get; set; }

        /// <summary>
        /// True if the file is resent
        /// </summary>
        [DataMember]
        public bool IsResending { get; set; }

        [DataMember]
        public string InfoMessage { get; set; }

        #region Server side processed results

        [DataMember]
        public bool? IsAvailable { get; set; }

        [DataMember]
        public bool? IsInfected { get; set; }

        [DataMember]
        public bool? IsAssembled { get; set; }

        [DataMember]
        public bool? IsProcessed { get; set; }

        /// <returns>True if any field was changed</returns>
        public bool ImportFinalizedState(UploadStatusFile source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // Copies only IsInfected, IsProcessed, Error and InfoMessage and leaves IsAvailable
            // and IsAssembled alone. Strings compare by value and the nullable flags with lifted
            // equality, so null against false counts as a change.
            bool changed = false;
            if (IsInfected != source.IsInfected)
            {
                changed = true;
                IsInfected = source.IsInfected;
            }
            if (IsProcessed != source.IsProcessed)
            {
                changed = true;
                IsProcessed = source.IsProcessed;
            }
            if (Error != source.Error)
            {
                changed = true;
                Error = source.Error;
            }
            if (InfoMessage != source.InfoMessage)
            {
                changed = true;
                InfoMessage = source.InfoMessage;
            }
            return changed;
        }

        /// <summary>
        /// A null flag counts as false, so an upload is finalized once the server reports it
        /// infected or processed, or once Error is non-empty.
        /// </summary>
        public bool IsFinalized
        {
            get
            {
                // IsAssembled does not indicate finalized per se - we still have to scan for viruses and process
                return (IsInfected ?? false) || (IsProcessed ?? false) || !string.IsNullOrEmpty(Error);
            }
        }

        #endregion
    }
}
