namespace SelveNor.Localization {
	/// <summary>
	/// Provides captions a localization source can provide to the skin API.
	/// </summary>
	public enum SkinCaption {
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFolderCaption" />.
		/// </summary>
		AttachFolderCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFolderScreenTip" />.
		/// </summary>
		AttachFolderScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFolderSuperTip" />.
		/// </summary>
		AttachFolderSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ButtonCancelCaption" />.
		/// </summary>
		ButtonCancelCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ButtonOkCaption" />.
		/// </summary>
		ButtonOkCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ButtonAbortCaption" />.
		/// </summary>
		ButtonAbortCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ButtonSendCaption" />.
		/// </summary>
		ButtonSendCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileLinkCaption" />.
		/// </summary>
		FileLinkCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileLinkScreentip" />.
		/// </summary>
		FileLinkScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileLinkSuperTip" />.
		/// </summary>
		FileLinkSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileRequestCaption" />.
		/// </summary>
		FileRequestCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileRequestScreenTip" />.
		/// </summary>
		FileRequestScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.FileRequestSuperTip" />.
		/// </summary>
		FileRequestSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.LabelFilesExpire" />.
		/// </summary>
		LabelFilesExpire,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.LabelNumberOfDownloadsShort" />.
		/// </summary>
		LabelNumberOfDownloadsShort,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.LabelAccessRestriction" />.
		/// </summary>
		LabelAccessRestriction,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.OptionsLauncherCaption" />.
		/// </summary>
		OptionsLauncherCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.OptionsLauncherScreenTip" />.
		/// </summary>
		OptionsLauncherScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.OptionsLauncherSuperTip" />.
		/// </summary>
		OptionsLauncherSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ResendFilesCaption" />.
		/// </summary>
		ResendFilesCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ResendFilesScreenTip" />.
		/// </summary>
		ResendFilesScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.ResendFilesSuperTip" />.
		/// </summary>
		ResendFilesSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachAllCaption" />.
		/// </summary>
		SecureAttachAllCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachAllScreenTip" />.
		/// </summary>
		SecureAttachAllScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachAllSuperTip" />.
		/// </summary>
		SecureAttachAllSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachCaption" />.
		/// </summary>
		SecureAttachCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachScreenTip" />.
		/// </summary>
		SecureAttachScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureAttachSuperTip" />.
		/// </summary>
		SecureAttachSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureSendCaption" />.
		/// </summary>
		SecureSendCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureSendScreenTip" />.
		/// </summary>
		SecureSendScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.SecureSendSuperTip" />.
		/// </summary>
		SecureSendSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.PasswordLabel" />.
		/// </summary>
		PasswordLabel,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFileCaption" />.
		/// </summary>
		AttachFileCaption,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFileScreenTip" />.
		/// </summary>
		AttachFileScreenTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.AttachFileSuperTip" />.
		/// </summary>
		AttachFileSuperTip,
		/// <summary>
		/// Caption for <see cref="SelveNor.Resources.ButtonCaptions.IncludeGroupCaption" />.
		/// </summary>
		IncludeGroupCaption,
	}
}
