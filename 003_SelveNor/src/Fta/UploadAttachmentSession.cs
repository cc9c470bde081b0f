/*
 * Tracks one resumable attachment upload: its source path, chunk length, chunk table and
 * timestamps. CalculateChunks rebuilds the chunk table from the file length and keeps the state of
 * chunks whose size still matches. SetChunkInfo and the Chunks setter load a whole table, while
 * SetChunkState updates one chunk. Every access to the table takes one lock, and readers get a
 * fresh array sorted by chunk id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
// ReSharper disable CollectionNeverQueried.Local
// ReSharper disable UnusedMemberInSuper.Global
// ReSharper disable MemberCanBePrivate.Global
namespace SelveNor.Fta
{
    [SerializablePortable]
    public class UploadAttachmentSession
    {
        private readonly Dictionary<Int32, ChunkInfo> allChunks = new Dictionary<Int32, ChunkInfo>();
        private readonly Object allChunksLock = new Object();
        /// <summary>
        /// Id can be set only once, because the setter throws when an id is already present;
        /// HasValue becomes true once the id is non-empty.
        /// </summary>
        private Guid id;

        public Guid Id
        {
            get => id;
            set
            {
                if (id != Guid.Empty)
                {
                    throw new InvalidOperationException();
                }

                id = value;
            }
        }

        public Boolean IsStatelessUpload { get; set; }

        [MaybeNull] public String FileAlias { get; set; }

        public Int64 ChunkLengthInBytes { get; set; }

        /// <summary>
        /// Path to file
        /// </summary>
        [MaybeNull] public String SourceFilePath { get; set; }


        [return: MaybeNull]
        public ChunkInfo[] CalculateChunks([NotNull] ILocalFileProvider fileProvider)
        {
            if (fileProvider == null) throw new ArgumentNullException(nameof(fileProvider));
            // Returns null and leaves the table untouched when the chunk length is not positive,
            // the file is missing, or the file is not longer than one chunk.
            if (ChunkLengthInBytes > 0)
            {
                var fileInfo = fileProvider.GetFile(SourceFilePath);
                if (fileInfo.Exists)
                {
                    var fileLength = fileInfo.Length;
                    // Example: 10,500,000 bytes with 1,000,000-byte chunks gives 11 chunks, with
                    // ids 0 to 10.
                    if (ChunkLengthInBytes < fileLength)
                    {
                        // NOTE: Must re-calculate all chunks sizes in order to preserver ID of all of them (global count of chunks
                        // is dependent upon file length and chunk size)
                        var count = (Int32)Math.Ceiling((Double)fileLength / (Double)ChunkLengthInBytes);
                        var newChunks = new Dictionary<Int32, ChunkInfo>();
                        lock (allChunksLock)
                        {
                            for (var i = 0; i < count; i++)
                            {
                                // A kept chunk retains its state only if its size equals the
                                // current chunk length; otherwise it restarts as NotUploaded with
                                // this id and size.
                                var chunk = allChunks.ContainsKey(i) ? allChunks[i] : new ChunkInfo();
                                var chunkElement = chunk.Element;
                                if (chunkElement.Size != ChunkLengthInBytes)
                                {
                                    chunk = new ChunkInfo
                                    {
                                        State = ChunkUploadState.NotUploaded,
                                        Element = new ChunkInfoElement
                                        {
                                            Id = i,
                                            Size = ChunkLengthInBytes
                                        }
                                    };
                                }
                                // Every chunk, the last one included, gets the full chunk length
                                // as its Size.
                                newChunks.Add(i, chunk);
                            }
                            // Chunks with ids at or beyond the new count are dropped here.
                            allChunks.Clear();
                            foreach (var oneChunk in newChunks)
                            {
                                allChunks[oneChunk.Key] = oneChunk.Value;
                            }

                            return GetChunksInOrder();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Treats every given element as already uploaded; null empties the table.
        /// </summary>
        public void SetChunkInfo(ChunkInfoElement[] collection)
        {
            if (collection == null)
            {
                Chunks = null;
                return;
            }
            var list = new List<ChunkInfo>();
            foreach (var item in collection)
            {
                list.Add(new ChunkInfo
                {
                    Element = item,
                    State = ChunkUploadState.Uploaded
                });
            }
            // The setter replaces the whole table, so chunks missing from the collection are
            // removed.
            Chunks = list.ToArray();
        }

        public void SetChunkState(ChunkInfoElement element, ChunkUploadState state)
        {
            lock (allChunksLock)
            {
                // Ids not already in the table are ignored, so this method cannot add chunks.
                if (allChunks.ContainsKey(element.Id))
                {
                    allChunks[element.Id] = new ChunkInfo
                    {
                        Element = element,
                        State = state
                    };
                }
            }
        }

        /// <summary>
        /// Callers must hold allChunksLock.
        /// </summary>
        private ChunkInfo[] GetChunksInOrder()
        {
            return allChunks.Values.OrderBy(c => c.Element.Id).ToArray();
        }

        [MaybeNull]
        public ChunkInfo[] Chunks
        {
            get
            {
                lock (allChunksLock)
                {
                    // Returns a new sorted array on each call; replacing items in it does not
                    // change the table.
                    return GetChunksInOrder();
                }
            }
            set
            {
                lock (allChunksLock)
                {
                    allChunks.Clear();
                    if (value != null)
                    {
                        foreach (var chunk in value)
                        {
                            var valueCopy = chunk;
                            // Chunk marked as being uploaded is in fact unfinished
                            if (valueCopy.State == ChunkUploadState.Uploading)
                            {
                                valueCopy.State = ChunkUploadState.NotUploaded;
                            }
                            // A size of 0 is filled with the ChunkLengthInBytes value current at
                            // the time of assignment.
                            if (valueCopy.Element.Size == 0)
                            {
                                var element = valueCopy.Element;
                                element.Size = ChunkLengthInBytes;
                                valueCopy.Element = element;
                            }
                            // For a repeated id, the last entry wins.
                            allChunks[valueCopy.Element.Id] = valueCopy;
                        }
                    }
                }
            }
        }

        [MaybeNull]
        public String UploadedAttachmentId { get; set; }

        public DateTime UploadStartedUtc { get; set; }

        public DateTime LastUploadAttemptUtc { get; set; }

        public DateTime LastChunkUploadedUtc { get; set; }

        public DateTime? FinishedUploadUtc { get; set; }

        /// <summary>
        /// True while the chunk table is empty, as before CalculateChunks or after a null
        /// assignment.
        /// </summary>
        public Boolean IsNew
        {
            get
            {
                lock (allChunksLock)
                {
                    return allChunks.Count == 0;
                }
            }
        }

        /// <summary>
        /// Chunk count
        /// </summary>
        public Int32 ChunkCount
        {
            get
            {
                lock (allChunksLock)
                {
                    return allChunks.Count;
                }
            }
        }

        public ErrorInfo LastError { get; set; }

        /// <summary>
        /// Counts as finished only when an attachment id exists and a finish time is recorded.
        /// </summary>
        public Boolean HasFinished => 
            !String.IsNullOrEmpty(UploadedAttachmentId) ? FinishedUploadUtc.HasValue : false;

        public Boolean HasValue => Id != Guid.Empty;
    }
}
