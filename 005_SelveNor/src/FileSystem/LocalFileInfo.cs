/*
 * Serializable record of a local file's name, id, timestamp, size, hash and mapped remote file.
 * HasChanged compares only timestamp, size and SHA512. RemoteIds yields the mapped remote id and
 * then the SHA512 value, skipping null or blank ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SelveNor.FileSystem
{
    [DataContract]
    public struct LocalFileInfo
    {
        [DataMember]
        public String FileName { get; set; }
        [DataMember]
        public String LocalId { get; set; }
        [DataMember]
        public DateTime LastModifiedUtc { get; set; }
        [DataMember]
        public Int64 FileSize { get; set; }
        [DataMember]
        public String SHA512 { get; set; }
        [DataMember]
        public RemoteFileInfo MappedInfo { get; set; }
        [DataMember]
        public Boolean FileExists { get; set; }

        /// <summary>
        /// A default struct has no FileName, so HasValue is false for it.
        /// </summary>
        public Boolean HasValue => !String.IsNullOrWhiteSpace(FileName);
        public Boolean HasChanged(LocalFileInfo other)
        {
            return LastModifiedUtc != other.LastModifiedUtc ||
                FileSize != other.FileSize ||
                SHA512 != other.SHA512;
        }
        public IEnumerable<String> RemoteIds => rawRemoteIds.Where(s => !String.IsNullOrWhiteSpace(s));

        IEnumerable<String> rawRemoteIds
        {
            get
            {
                yield return MappedInfo?.Id;
                yield return SHA512;
            }
        }
    }
}
