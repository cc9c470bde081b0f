/*
 * Describes an upload's source file so that a later attempt can tell whether it is the same file.
 * IsSameAs always compares the length and compares the hash only when both sides have one; the
 * path is not compared.
 */
using System;
using System.Diagnostics.CodeAnalysis;
namespace SelveNor.Fta
{
    [SerializablePortable]
    public struct UploadAttachmentSourceInfo
    {
        [MaybeNull]
        public String SourceFilePath { get; set; }
        public Int64 SourceFileLength { get; set; }
        [MaybeNull]
        public Byte[] SourceHash { get; set; }

        public Boolean HasValue => !String.IsNullOrEmpty(SourceFilePath);

        /// <summary>
        /// Example: equal lengths with one hash missing count as the same file; different lengths
        /// never do.
        /// </summary>
        public Boolean IsSameAs(UploadAttachmentSourceInfo info)
        {
            return SourceFileLength == info.SourceFileLength &&
                   // If we have partial information (no hash) - think that it is the same
                   (SourceHash == null || info.SourceHash == null || Utils.IsSame(SourceHash, info.SourceHash));
        }
    }
}
