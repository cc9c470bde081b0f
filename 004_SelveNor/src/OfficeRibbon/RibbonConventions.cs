using System.Text.RegularExpressions;

namespace SelveNor.OfficeRibbon {
	/// <summary>
	/// Internal convention methods for the ribbon control ids.
	/// </summary>
	internal static class RibbonConventions {
		/// <summary>
		/// Name the ribbon action of a control.
		/// </summary>
		public static RibbonCommandAction GetRibbonAction(string controlId) {
			// The first part must be "SelveNor"; the remaining parts are checked from last to
			// first, so the last recognized part wins. Example: "SelveNor_Group_OptionAttach"
			// gives AttachFile. Ids without any known part give Unknown.
			string[] controlNameParts = controlId.Split('_');
			if (controlNameParts.Length >= 0 && controlNameParts[0] == "SelveNor") {
				for (int p = controlNameParts.Length - 1; p >= 1; p--) {
					switch (controlNameParts[p]) {
						case "OptionAttach":
							return RibbonCommandAction.AttachFile;
						case "OptionAttachFolder":
							return RibbonCommandAction.AttachFolder;
						case "OptionFileRequest":
							return RibbonCommandAction.InsertFileRequest;
						case "OptionPrivateMessage":
							return RibbonCommandAction.PrivateMessage;
						case "OptionResend":
							return RibbonCommandAction.Resend;
						case "OptionAttachAll":
							return RibbonCommandAction.AttachAll;
						case "OptionSetup":
						case "OptionSetup2":
						case "Setup":
						case "Setup2":
							return RibbonCommandAction.ShowSetup;
						case "ExpiresCustom":
							return RibbonCommandAction.CustomExpiry;
						case "DownloadsAvailableCustom":
							return RibbonCommandAction.CustomDownloads;
					}
				}
			}

			return RibbonCommandAction.Unknown;
		}

		/// <summary>
		/// Convert selected ribbon id to a typical, id yielding one.
		/// <list type="raw">
		/// <item>Change appt version to base version</item>
		/// </list>
		/// </summary>
		public static string GetRibbonId(string id) {
			// "_wrapped" is removed first, then the variant segments. Example:
			// "SelveNor_inline_OptionSecureSend_wrapped" becomes "SelveNor_OptionPrivateMessage".
			return ReplaceKnownDedupVerbs(id.Replace("_wrapped", ""));
		}

		private static Regex replaceKnownDedupVerbsRegex;
		private static string ReplaceKnownDedupVerbs(string id) {
			if (replaceKnownDedupVerbsRegex == null) {
				// Built once, on first use. A segment is removed only with an underscore on both
				// sides, so a trailing "_appt" stays.
				replaceKnownDedupVerbsRegex = new Regex(@"_(appt|inline|meeting)_");
			}
			// "OptionSecureSend" ids resolve to the same id as "OptionPrivateMessage".
			return replaceKnownDedupVerbsRegex.Replace(id, "_")
				.Replace("OptionSecureSend", "OptionPrivateMessage");
		}
	}
}
