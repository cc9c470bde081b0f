/*
 * Exposes user-interface captions, screen tips, super tips and labels as static properties. Each
 * one is resolved on every read by handing a SkinCaption member to the localization that
 * LocalizationFactory.Instance returns for that enum type. The application icon is loaded on a
 * separate path, through a localization keyed by the Properties.Resources type, which is fetched
 * once and kept in a static field.
 */
using System.Drawing;

using SelveNor.Localization;
using SelveNor.Properties;

namespace SelveNor
{
	public static class ButtonCaptions
	{
		#region properties

		#region labels
		/// <summary>
		/// Every property here reads through GetCaption on each access. Nothing is cached in this
		/// class, so the text follows whatever the factory's localization yields at the moment of
		/// the read.
		/// </summary>
		public static string AttachFolderCaption => GetCaption(SkinCaption.AttachFolderCaption);

		public static string AttachFolderScreenTip => GetCaption(SkinCaption.AttachFolderScreenTip);

		public static string AttachFolderSuperTip => GetCaption(SkinCaption.AttachFolderSuperTip);

		public static string ButtonCancelCaption => GetCaption(SkinCaption.ButtonCancelCaption);

		public static string ButtonOkCaption => GetCaption(SkinCaption.ButtonOkCaption);

		public static string ButtonAbortCaption => GetCaption(SkinCaption.ButtonAbortCaption);

		public static string ButtonSendCaption => GetCaption(SkinCaption.ButtonSendCaption);

		public static string FileLinkCaption => GetCaption(SkinCaption.FileLinkCaption);

		public static string FileRequestCaption => GetCaption(SkinCaption.FileRequestCaption);

		public static string FileRequestScreenTip => GetCaption(SkinCaption.FileRequestScreenTip);

		public static string FileRequestSuperTip => GetCaption(SkinCaption.FileRequestSuperTip);

		public static string LabelFilesExpire => GetCaption(SkinCaption.LabelFilesExpire);

		public static string LabelNumberOfDownloadsShort => GetCaption(SkinCaption.LabelNumberOfDownloadsShort);

		public static string LabelAccessRestriction => GetCaption(SkinCaption.LabelAccessRestriction);

		public static string LabelSenderAlias => GetCaption(SkinCaption.LabelSenderAlias);

		public static string TreatAsDefaultOptionCaption => GetCaption(SkinCaption.TreatAsDefaultOptionCaption);

		public static string TreatAsDefaultOptionTooltip => GetCaption(SkinCaption.TreatAsDefaultOptionTooltip);

		public static string OptionsLauncherCaption => GetCaption(SkinCaption.OptionsLauncherCaption);

		public static string OptionsLauncherScreenTip => GetCaption(SkinCaption.OptionsLauncherScreenTip);

		public static string OptionsLauncherSuperTip => GetCaption(SkinCaption.OptionsLauncherSuperTip);

		public static string ResendFilesCaption => GetCaption(SkinCaption.ResendFilesCaption);

		public static string ResendFilesScreenTip => GetCaption(SkinCaption.ResendFilesScreenTip);

		public static string ResendFilesSuperTip => GetCaption(SkinCaption.ResendFilesSuperTip);

		public static string SecureAttachAllCaption => GetCaption(SkinCaption.SecureAttachAllCaption);

		public static string SecureAttachAllScreenTip => GetCaption(SkinCaption.SecureAttachAllScreenTip);

		public static string SecureAttachAllSuperTip => GetCaption(SkinCaption.SecureAttachAllSuperTip);

		public static string SecureAttachCaption => GetCaption(SkinCaption.SecureAttachCaption);

		public static string SecureAttachScreenTip => GetCaption(SkinCaption.SecureAttachScreenTip);

		public static string SecureAttachSuperTip => GetCaption(SkinCaption.SecureAttachSuperTip);

		public static string SecureSendCaption => GetCaption(SkinCaption.SecureSendCaption);

		public static string SecureSendScreenTip => GetCaption(SkinCaption.SecureSendScreenTip);

		public static string SecureSendSuperTip => GetCaption(SkinCaption.SecureSendSuperTip);

		public static string PasswordLabel => GetCaption(SkinCaption.PasswordLabel);

		public static string AttachFileCaption => GetCaption(SkinCaption.AttachFileCaption);
		public static string AttachFileScreenTip => GetCaption(SkinCaption.AttachFileScreenTip);
		public static string AttachFileSuperTip => GetCaption(SkinCaption.AttachFileSuperTip);

		public static string IncludeGroupCaption => GetCaption(SkinCaption.IncludeGroupCaption);
		#endregion

		/// <summary>
		/// Filled lazily on the first CreateAppIcon call and reused afterwards; the caption
		/// properties never touch it.
		/// </summary>
		private static ILocalization iconLocalization;

		#endregion

		#region methods
		/// <summary>
		/// Asks the factory for the SkinCaption localization on each call and looks up the given
		/// member. Whatever GetValue returns, null included, is passed straight back to the
		/// property.
		/// </summary>
		private static string GetCaption(SkinCaption caption)
		{
			return  LocalizationFactory.Instance.GetLocalization<SkinCaption>().GetValue(caption);
		}

		/// <summary>
		/// Looks up the resource named AppIcon. A null result comes back as null, while a value of
		/// any other type makes the cast throw InvalidCastException.
		/// </summary>
		public static System.Drawing.Icon CreateAppIcon()
		{
			if (iconLocalization == null)
			{
				iconLocalization = LocalizationFactory.Instance.GetLocalization(typeof (Properties.Resources));
			}

			return (Icon)iconLocalization.GetObject("AppIcon");
		}
		#endregion

	}
}
