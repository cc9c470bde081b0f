namespace SelveNor.Fta
{
    /// <summary>
    /// Information about current consuming application
    /// </summary>
    public interface IApplicationInfo
    {
        /// <summary>
        /// Gets the name of the application
        /// </summary>
        string AppName
        {
            // Name of the consuming application.
            get;
        }

        /// <summary>
        /// Gets the version of the application
        /// </summary>
        string AppVersion
        {
            // Version string of the consuming application.
            get;
        }
    }
}
