/*
 * Merges the progress reports for one file into a single total. CalculateTotal keeps the best
 * uploaded count for each chunk start, then sums those counts over the gaps between the sorted
 * starts, with the last chunk capped at the file length. RequestStreamHelper.WriteInner produces
 * the individual reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SelveNor.Fta
{
    [SerializablePortable]
    public struct FilePositionInfo
    {
        [MaybeNull] public String FilePath { get; set; }
        public Int64 FileLength { get; set; }
        /// <summary>
        /// Offset in the file where the reported chunk begins; ChunkUploadedBytes counts from here,
        /// not from the file start.
        /// </summary>
        public Int64 ChunkStart { get; set; }
        
        public Int64 ChunkUploadedBytes { get; set; }

        public static FilePositionInfo CalculateTotal(IEnumerable<FilePositionInfo> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Summarize all chunks and calculate total number of bytes successfully uploaded
            var result = new FilePositionInfo();
            var startDataBytes = new Dictionary<Int64, Int64>();
            foreach (var oneFilePosition in source)
            {
                // Path and start come from the first item; every later item must carry the same
                // path or the call throws.
                if (result.FilePath == null)
                {
                    result.FilePath = oneFilePosition.FilePath;
                    result.ChunkStart = oneFilePosition.ChunkStart;
                }
                else if (result.FilePath != oneFilePosition.FilePath)
                {
                    throw new InvalidOperationException();
                }
                var uploadedBytes = oneFilePosition.ChunkUploadedBytes;
                // Duplicate reports for one start keep only the largest uploaded count.
                if (!startDataBytes.ContainsKey(oneFilePosition.ChunkStart) ||
                    startDataBytes[oneFilePosition.ChunkStart] < uploadedBytes)
                {
                    startDataBytes[oneFilePosition.ChunkStart] = uploadedBytes;
                }
                if (result.FileLength < oneFilePosition.FileLength)
                {
                    result.FileLength = oneFilePosition.FileLength;
                }
                if (result.ChunkStart > oneFilePosition.ChunkStart)
                {
                    result.ChunkStart = oneFilePosition.ChunkStart;
                }
            }
            var starts = new List<Int64>(startDataBytes.Keys);
            starts.Sort();
            Int64 totalUploaded;
            if (starts.Count >= 1)
            {
                // Bytes before the lowest start are counted as uploaded, and FileLength is
                // appended as a final bound so the last chunk cannot count past the file end.
                totalUploaded = starts[0];
                starts.Add(result.FileLength);
                for (var i = 0; i < starts.Count - 1; i++)
                {
                    var start = starts[i];
                    var uploaded = startDataBytes[start];
                    var next = starts[i + 1];
                    // Example: a 300-byte file with starts 0, 100 and 200 that report 100, 50 and
                    // 100 bytes gives 100 + 50 + 100 = 250; a chunk reporting more than its span
                    // to the next start adds only that span.
                    totalUploaded += Math.Min(uploaded, next - start);
                }
            }
            else
            {
                // An empty source returns a zero result with a null path.
                totalUploaded = 0;
            }
            result.ChunkUploadedBytes = totalUploaded;
            return result;
        }
    }
}
