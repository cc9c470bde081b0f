using SelveNor.Settings;

namespace SelveNor.Fta
{
    /// <summary>
    /// Factory class for obtaining the right upload interface
    /// for each of the applications.
    /// </summary>
    internal class UploadInterfaceFactory
    {
        private readonly SharedSettings _sharedSettings;
        private readonly IClassFactory _classFactory;

        /// <summary>
        /// Creates the factory object.
        /// </summary>
        public UploadInterfaceFactory(SharedSettings sharedSettings,
            IClassFactory classFactory)
        {
            _sharedSettings = sharedSettings;
            _classFactory = classFactory;
        }

        /// <summary>
        /// Creates upload interface instance depending on what was specified
        /// in the settings (defaults to binary).
        /// </summary>
        /// <returns>Upload interface.</returns>
        public IUploadInterface CreateUploadInterface()
        {
            // Matched case-insensitively. Only MULTIPART or LEGACY select the multipart interface.
            // BINARY, an unknown name or a missing setting all give binary, so "Legacy" picks
            // multipart and "chunked" picks binary.
            var handlerName = SettingsHelper.GetStringPolicySetting(_sharedSettings,
                "IUploadInterface") ?? "";
            bool useBinary;
            switch (handlerName.ToUpperInvariant())
            {
                case "BINARY":
                    useBinary = true;
                    break;

                case "MULTIPART":
                case "LEGACY":
                    useBinary = false;
                    break;

                default:
                    useBinary = true;
                    break;
            }

            if (useBinary)
            {
                return _classFactory.CreatePolicy<BinaryUploadInterface>();
            }
            return _classFactory.CreatePolicy<MultipartUploadInterface>();
        }
    }
}
