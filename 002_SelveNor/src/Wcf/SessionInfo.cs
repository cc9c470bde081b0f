/*
 * Per-session upload options: id, name, zip choice, which dialog to show after upload, and an
 * automatic removal delay. HasValue separates a real session from a default one by its id.
 * ShowDialog falls back to the obsolete BlockShowSendDialog flag when no dialog choice was set.
 */
using System;
using SelveNor.Settings;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    [SerializablePortable]
    public struct SessionInfo
    {
        private Guid _sessionId;
        private string _sessionName;
        private bool? _zipFiles;
        private bool _blockShowSendDialog;
        /// <summary>
        /// Null means no explicit choice, which lets ShowDialog fall back to _blockShowSendDialog.
        /// </summary>
        private DialogAfterUpload? _dialogAfterUpload;
        private int? _autoRemoveInMs;

        /// <summary>
        /// Session Id GUID
        /// </summary>
        [DataMember]
        public Guid SessionId
        {
            get
            {
                return (_sessionId);
            } 
            
            set
            {
                _sessionId = value;
            }
        }

        /// <summary>
        /// Returns true if the current structure has a valid SessionId
        /// </summary>
        public bool HasValue
        {
            get
            {
                // A default struct holds Guid.Empty, so default(SessionInfo).HasValue is false.
                return (SessionId != Guid.Empty);
            }
        }

        /// <summary>
        /// Session name
        /// </summary>
        [DataMember]
        public String SessionName
        {
            get
            {
                return (_sessionName);
            } 
            
            set
            {
                _sessionName = value;
            }
        }

        /// <summary>
        /// Pack files into Zip
        /// </summary>
        [DataMember]
        public Boolean? ZipFiles 
        {
            get
            {
                return (_zipFiles);
            }
            
            set
            {
                _zipFiles = value;
            }
        }

        /// <summary>
        /// Show upload dialog
        /// </summary>
        [Obsolete("Use ShowUpload property")]
        public bool BlockShowSendDialog
        {
            // Not a DataMember. After passing through the data contract, only ShowDialog's value
            // survives, and this flag affects ShowDialog only while no explicit dialog choice is
            // set.
            get
            {
                return _blockShowSendDialog;
            }
            set
            {
                _blockShowSendDialog = value;
            }
        }

        [DataMember]
        public DialogAfterUpload ShowDialog
        {
            get
            {
                // An explicit value always wins. Otherwise BlockShowSendDialog true gives
                // DialogAfterUpload.No and false gives Yes, so a default struct reports Yes.
                return _dialogAfterUpload.GetValueOrDefault(_blockShowSendDialog ? DialogAfterUpload.No : DialogAfterUpload.Yes);
            }
            set
            {
                _dialogAfterUpload = value;
            }
        }

        [DataMember]
        public int? AutoRemoveInMs
        {
            get 
            { 
                return _autoRemoveInMs; 
            }
            set
            {
                _autoRemoveInMs = value;
            }
        }
    }
}
