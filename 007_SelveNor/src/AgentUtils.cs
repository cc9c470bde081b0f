using System.Windows.Forms;
using SelveNor.Localization;
using SelveNor.WinUI;

namespace SelveNor
{
	/// <summary>
	/// The agent's own texts (<see cref="AgentStrings"/>) and the localization of its controls.
	/// </summary>
	internal static class AgentUtils
	{
		public static string GetResourceString(string key)
		{
			return LocalizationFactory.Instance.GetLocalization(typeof(AgentStrings)).GetString(key);
		}

		/// <summary>
		/// The control's own resources, with <see cref="AgentStrings"/> as the assembly resources.
		/// </summary>
		public static ControlLocalizationHelper Localize(Control control)
		{
			return WindowsFormUtilities.Localize(control, typeof(AgentStrings));
		}
	}
}
