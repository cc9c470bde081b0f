namespace SelveNor.Settings
{
    ///<summary>
    ///describes service that provides application settings
    ///</summary>
    public interface ISelveNorServiceRequestSettings : ISelveNorServiceRequestSettingsData
    {
        /// <summary>
        /// Imports user options from xml element
        /// </summary>
        /// <param name="data">user options data contract</param>
        void Import(ISelveNorServiceRequestSettingsData data);

        ///<summary>
        ///  Returns instance of service configuration with callbacks.
        ///</summary>
        ISharedSettingsValueProvider Settings { get; }

        /// <summary>
        /// Gets length of chunks to upload
        /// </summary>        
        long? ChunkLengthToUpload { get; }

        /// <summary>
        /// Tests whether Service option is activated.
        /// </summary>
        /// <param name="feature">Service or policies defined option to test.
        /// All options are defined in the <see cref="ServerFeature "/> enum.</param>
        bool IsFeatureEnabled(ServerFeature feature);
    }
}
