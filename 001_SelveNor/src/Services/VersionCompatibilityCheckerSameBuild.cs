/*
 * Treats a reported version as compatible only when its major, minor and build numbers equal the
 * local application's, ignoring the revision and the module.
 */
using System;

namespace SelveNor.Services
{
    public class VersionCompatibilityCheckerSameBuild : IVersionCompatibilityChecker
    {
        public bool IsCompatible(IEnvironmentInformation source, string versionInformation, AppModule appModule)
        {
            Version serverClientVersion;
            if (versionInformation != null && Version.TryParse(versionInformation, out serverClientVersion))
            {
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }
                var localVersion = @source.AppVersion;
                return serverClientVersion.Major == localVersion.Major &&
                       serverClientVersion.Minor == localVersion.Minor &&
                       serverClientVersion.Build == localVersion.Build;
            }
            return false;
        }
    }
}
