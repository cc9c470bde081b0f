/*
 * Contracts for a customization dialog. The request names the session, the preferences source, the
 * parent and loading windows, the initial data and a preferred location. The response returns
 * whether it succeeded, together with the resulting data.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf {
    [DataContract]
    public class CustomizeDialogRequest
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public CustomizePreferencesSource Source { get; set; }

        [DataMember]
        public NativeWindowInfo ParentWindow { get; set; }

        [DataMember]
        public NativeWindowInfo LoadingWindow { get; set; }

        [DataMember]
        public CustomizeDialogData Data { get; set; }
        
        /// <summary>
        /// A location of (0, 0) counts as empty under ScreenCoordinates.IsEmpty.
        /// </summary>
        [DataMember]
        public ScreenCoordinates PreferredLocation { get; set; }
    }

    [DataContract]
    public class CustomizeDialogResponse
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public CustomizeDialogData Data { get; set; }
    }

    /// <summary>
    /// A value type, so a default instance holds zero downloads, zero days and a null sender.
    /// </summary>
    [DataContract]
    public struct CustomizeDialogData
    {
        [DataMember]
        public int DownloadCount { get; set; }

        [DataMember]
        public int ExpiresInDays { get; set; }

        [DataMember]
        public string Sender { get; set; }
    }
}
