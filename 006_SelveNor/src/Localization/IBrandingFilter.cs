namespace SelveNor.Localization {
	/// <summary>
	/// Describes the contract for filtering out branding information.
	/// </summary>
	public interface IBrandingFilter {
		/// <summary>
		/// Replaces any branding information with the current strings.
		/// </summary>
		/// <param name="value">The value to filter.</param>
		/// <returns>A filtered string where all applicable branding information is replaced.</returns>
		string ReplaceBrandingInformation(string value);
	}
}
