/*
 * Chunk descriptors that pair a chunk's position and size with its upload state.
 */
namespace SelveNor.Fta
{
    [SerializablePortable]
    public struct ChunkInfoElement
    {
        public int Id { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// This assumes equal-sized chunks: Id 3 with Size 1000 gives offset 3000.
        /// </summary>
        public long Start => this.Id * this.Size;
    }

    [SerializablePortable]
    public struct ChunkInfo
    {
        public ChunkInfoElement Element { get; set; }

        public ChunkUploadState State { get; set; }
    }
}
