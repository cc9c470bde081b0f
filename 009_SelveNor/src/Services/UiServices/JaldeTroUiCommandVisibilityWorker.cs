/*
 * Decides whether a UI command is shown, hidden or left to its default, based on shared settings.
 * GetVisibility applies rules in a fixed order. An explicit per-command override wins first. Next,
 * EnableOnlyPrivateMessageWithPlugin hides every command except Options. Then per-command hide
 * flags and feature checks can return false. When no rule decides, it returns null so the caller
 * applies its default, and each decision is traced with the setting that caused it.
 */
using System;
using System.Runtime.CompilerServices;
using SelveNor.Settings;

namespace SelveNor.Services.UiServices
{
	public class JaldeTroUiCommandVisibilityWorker
	{
		private readonly SharedSettings _settings;

		public JaldeTroUiCommandVisibilityWorker(SharedSettings settings)
		{
			_settings = settings;
		}

		/// <summary>
		/// Maps each command to its nullable override setting. A command without a case here throws
		/// NotImplementedException, so a new command value must be added here before GetVisibility
		/// can handle it.
		/// </summary>
		private bool? GetOverrideVisibility(JaldeTroUiCommand cmd)
		{
			switch (cmd)
			{
				case JaldeTroUiCommand.Options:
					return _settings.OverrideVisibilityButtonOptions;
				case JaldeTroUiCommand.AttachFile:
					return _settings.OverrideVisibilityAttachFile;
				case JaldeTroUiCommand.AttachFolder:
					return _settings.OverrideVisibilityAttachFolder;
				case JaldeTroUiCommand.AttachAll:
					return _settings.OverrideVisibilityAttachAll;
				case JaldeTroUiCommand.Resend:
					return _settings.OverrideVisibilityResend;
				case JaldeTroUiCommand.SecureSend:
					return _settings.OverrideVisibilitySecureSend;
				case JaldeTroUiCommand.FileRequest:
					return _settings.OverrideVisibilityFileRequest;
				case JaldeTroUiCommand.FileLink:
					return _settings.OverrideVisibilityFileLink;
			}
			throw new NotImplementedException();
		}

		private static void Trace(FormattableString formattableString)
		{
			Utils.TraceInformation(formattableString);
		}

		public bool? GetVisibility(JaldeTroUiCommand cmd)
		{
			bool? overrideVisibility = GetOverrideVisibility(cmd);
			if (overrideVisibility != null)
			{
				Trace($"Visibility of {cmd} is overridden to {overrideVisibility.Value} through Settings.OverrideVisibility* block.");
				// Overrides are the only path that returns true; all later rules either hide a
				// command or defer with null.
				return overrideVisibility.Value;
			}
			// Options is exempt here, so the options button is governed only by its own override
			// and hide flag.
			if (_settings.EnableOnlyPrivateMessageWithPlugin && cmd != JaldeTroUiCommand.Options)
			{
				Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.EnableOnlyPrivateMessageWithPlugin)}");
				return false;
			}
			// AttachAll has no case in this switch, so without an override and with the
			// private-message flag off it always gets null.
			switch (cmd)
			{
				case JaldeTroUiCommand.Options:
					if (_settings.HideButtonOptions)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonOptions)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.AttachFile:
					if (_settings.HideButtonAttachFile)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonAttachFile)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.Resend:
					if (_settings.HideButtonResend)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonResend)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.AttachFolder:
					if (_settings.HideButtonAttachFolder)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonAttachFolder)}");
						return false;
					}
					// AttachFolder needs the hide flag off and ShowButtonAttachFolder on. The hide
					// flag is checked first, so its reason is the one traced when both apply.
					if (!_settings.ShowButtonAttachFolder)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.ShowButtonAttachFolder)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.SecureSend:
					if (_settings.HideButtonSecureSend)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonSecureSend)}");
						return false;
					}
					// For SecureSend, FileRequest and FileLink, the second check is a capability
					// condition. The button is hidden when the feature is unavailable, even if its
					// hide flag is false.
					if (!_settings.ResolveShowButtonSecureSend())
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.ResolveShowButtonSecureSend)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.FileRequest:
					if (_settings.HideButtonFileRequest)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonFileRequest)}");
						return false;
					}
					if (!_settings.CanUseFileRequests)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.CanUseFileRequests)}");
						return false;
					}
					break;
				case JaldeTroUiCommand.FileLink:
					if (_settings.HideButtonFileLink)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.HideButtonFileLink)}");
						return false;
					}
					if (!_settings.CanUseFileLinks)
					{
						Trace($"Visibility of {cmd} is disabled because of {nameof(_settings.CanUseFileLinks)}");
						return false;
					}
					break;
			}
			return null; // empty bool? means default
		}
	}
}
