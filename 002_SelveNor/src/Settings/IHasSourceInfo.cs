namespace SelveNor.Settings
{
    /// <summary>
    /// Indicator interface, indicates if item has source info.
    /// </summary>
    public interface IHasSourceInfo
    {
        /// <summary>
        /// Typed as object, so callers must check the runtime type before use.
        /// </summary>
        object SourceInfo { get; }
    }
}
