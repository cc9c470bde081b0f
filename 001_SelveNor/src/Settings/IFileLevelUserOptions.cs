namespace SelveNor.Settings
{
    /// <summary>
    /// Exposes the object the settings came from, if any.
    /// </summary>
    public interface IHasSourceInfo
    {
        ///<summary>
        ///Returns optional object instance that is source for settings
        ///</summary>
        object SourceInfo { get; }
    }

    /// <summary>
    /// Lets a setting tell an explicitly set value apart from a default.
    /// </summary>
    public interface IHasValue
    {
        ///<summary>
        ///Value is explicitly specified
        ///</summary>
        bool HasValue { get; }

        /// <summary>
        /// Value as object
        /// </summary>
        object Value { get; }
    }
}
