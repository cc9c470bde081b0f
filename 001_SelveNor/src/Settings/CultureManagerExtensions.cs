namespace SelveNor.Settings
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Extension methods for <see cref="ICultureManager"/>.
	/// </summary>
	public static class CultureManagerExtensions
	{
		private static void ValidateNotNull(ICultureManager cultureManager)
		{
			if (cultureManager == null)
			{
				throw new ArgumentNullException(nameof(cultureManager));
			}
		}

		/// <summary>
		/// Sets <see cref="ICultureManager.CurrentUICulture"/> based the specified language identifier.
		/// </summary>
		/// <param name="cultureManager"></param>
		/// <param name="languageId"></param>
		public static void SetCurrentUICulture(this ICultureManager cultureManager, string languageId)
		{
			ValidateNotNull(cultureManager);

			// An empty id or an id the manager cannot resolve falls back to the process-wide
			// default UI culture (the installed one while no default is set: a thread's culture can't be null).
			CultureInfo culture = string.IsNullOrEmpty(languageId) ? null : cultureManager.GetCultureInfo(languageId);
			cultureManager.CurrentUICulture = culture ?? CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.InstalledUICulture;
		}

		/// <summary>
		/// Fixes the system to always use the startup <see cref="ICultureManager.CurrentUICulture"/>.
		/// </summary>
		/// <param name="cultureManager"></param>
		public static void RestoreCurrentUICulture(this ICultureManager cultureManager)
		{
			ValidateNotNull(cultureManager);

			// Assigning the current value back to itself is what pins it; the getter and setter
			// must stay on the same culture.
			cultureManager.CurrentUICulture = cultureManager.CurrentUICulture;
		}
	}
}
