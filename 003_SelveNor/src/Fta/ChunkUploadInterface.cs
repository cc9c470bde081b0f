/*
 * Holds the alias, number and count of the chunk being sent, which subclasses read through
 * protected properties to add chunk fields to a request; FileAlias names the whole file
 * separately.
 */
using System;
using System.Diagnostics.CodeAnalysis;
// ReSharper disable VirtualMemberCallInConstructor
// ReSharper disable MemberCanBeProtected.Global
namespace SelveNor.Fta
{
    public class ChunkUploadInterface
    {
        [MaybeNull]
        protected String ChunkFileAlias { get; private set; }
        protected Int32 ChunkNumber { get; private set; }
        protected Int32 ChunkCount { get; private set; }

        /// <summary>
        /// Virtual so a subclass can change the alias before it is stored; MultipartUploadInterface
        /// appends the chunk number here.
        /// </summary>
        public virtual void SetChunkData([NotNull] String chunkFileAlias, Int32 chunkNumber, Int32 chunkCount)
        {
            ChunkFileAlias = chunkFileAlias;
            ChunkNumber = chunkNumber;
            ChunkCount = chunkCount;
        }

        public void ClearChunkData()
        {
            // Clearing the alias is what makes HasChunkInfo false; FileAlias is left as it is.
            ChunkFileAlias = null;
            ChunkNumber = 0;
            ChunkCount = 0;
        }

        public Boolean HasChunkInfo => !String.IsNullOrEmpty(ChunkFileAlias);

        [MaybeNull]
        public String FileAlias { get; set; }
    }
}
