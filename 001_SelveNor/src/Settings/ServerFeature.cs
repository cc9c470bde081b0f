namespace SelveNor.Settings
{
    /// <summary>
    /// Features the server may advertise; callers branch on them rather than assume support.
    /// </summary>
    public enum ServerFeature
    {
        UniformUploadUrl,
        FileDrop,
        RequireChunks,
        // Names the other parts use for these values
        ChunkUpload,
        JsRestV1,
    }
}
