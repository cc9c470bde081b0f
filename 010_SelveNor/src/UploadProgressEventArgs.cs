using System;
using System.ServiceModel;
using SelveNor;
using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Carries one progress report for a file upload; being a CancelEventArgs, a handler can set
    /// Cancel to ask that the upload stop. Setters are internal, so only this assembly fills in the
    /// values. BytesUploaded runs from 0 up to Length.
    /// </summary>
    [Serializable]
    public class UploadProgressEventArgs : System.ComponentModel.CancelEventArgs
    {
        /// <summary>
        /// Get the element GUID that was sent
        /// </summary>
        public Guid ElementId { get; internal set; }

        /// <summary>
        /// Get the session GUID that was sent
        /// </summary>
        public Guid SessionId { get; internal set; }

        /// <summary>
        /// Get the full path for the file being uploaded
        /// </summary>
        public string FullPath { get; internal set; }

        /// <summary>
        /// Gets the number of bytes uploaded so far.
        /// </summary>
        public long BytesUploaded { get; internal set; }

        /// <summary>
        /// Gets the total # of bytes being uploaded
        /// </summary>
        public long Length { get; internal set; }

        /// <summary>
        /// Gets an object containing information about the upload
        /// </summary>
        public SelveNor.Fta.UploadStatistics UploadStatistics { get; internal set; }
    }
}
