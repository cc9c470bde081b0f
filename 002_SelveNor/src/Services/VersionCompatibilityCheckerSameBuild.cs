using System;

namespace SelveNor.Services
{
	public class VersionCompatibilityCheckerSameBuild : IVersionCompatibilityChecker
	{
		/// <summary>
		/// Compatible only when major, minor and build all match; revision is ignored. Null or
		/// unparsable version text is incompatible before source is checked.
		/// </summary>
		public bool IsCompatible(IEnvironmentInformation source, string versionInformation, AppModule appModule)
		{
			if (versionInformation != null && Version.TryParse(versionInformation, out var result))
			{
				if (source == null)
				{
					throw new ArgumentNullException("source");
				}
				Version appVersion = source.AppVersion;
				if (result.Major == appVersion.Major && result.Minor == appVersion.Minor)
				{
					return result.Build == appVersion.Build;
				}
				return false;
			}
			return false;
		}
	}
}
