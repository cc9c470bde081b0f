namespace SelveNor.Settings
{
    /// <summary>
    /// Features the server may advertise; callers branch on them rather than assume support.
    /// </summary>
    public enum ServerFeature
    {
        UniformUploadUrl,
        FileDrop,
        RequireChunks
    }
}
