/*
 * Holds one upload file item with its session id, batch state and error text, and tests the
 * element against upload filter options.
 */
using System;
using System.Runtime.InteropServices;

namespace SelveNor.Uploads
{
    /// <summary>
    /// A batch is a combination of a file, and the files attachment object ( should it exist)
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public struct BatchElement
    {
        public FileItemCore FileItem
        {
            get; set;
        }

        public Guid SessionId
        {
            get; set;
        }
        public BatchState BatchState
        {
            get; set;
        }
        public string BatchError
        {
            get; set;
        }

        /// <summary>
        /// Both filters must pass. An empty SessionId in the options matches any session, and
        /// ErrorsOnly keeps only elements in the Error state. For example, ErrorsOnly with an
        /// element in any other state returns false. Null options throw.
        /// </summary>
        public bool IsMatch(SelveNor.Wcf.UploadFilterOptions options)
        {
            if (options == null
                ) throw new System.ArgumentNullException(nameof(options));

            if (options.SessionId != Guid.Empty &&
                this.SessionId != options.SessionId
                ) return false;

            if (options.ErrorsOnly && this.BatchState != BatchState.Error) return false;
        
            return true;
        }
    }
}
