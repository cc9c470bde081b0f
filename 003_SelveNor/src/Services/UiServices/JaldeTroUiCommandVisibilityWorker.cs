/*
 * Decides whether a UI command is shown, based on shared settings. It returns true or false when a
 * setting settles the question, and null when none does, leaving the choice to the caller. The
 * rules run in order: the per-command override, then private-message-only mode, which hides
 * everything but Options, then per-command hide flags and feature checks. Some outcomes are traced
 * verbosely with the setting that caused them.
 */
using System;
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
        /// Maps each command to its nullable override. A command without a case throws
        /// NotImplementedException, so a new enum member needs a case here, or GetVisibility throws
        /// before any other rule runs.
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

                default:
                    throw new NotImplementedException();
            }
        }

        private static void TraceVerbose(FormattableString formattableString)
        {
            Utils.TraceVerbose(formattableString);
        }

        /// <summary>
        /// An override wins over every later rule. For example, OverrideVisibilityFileLink = true
        /// shows FileLink even while EnableOnlyPrivateMessageWithPlugin is on.
        /// </summary>
        public bool? GetVisibility(JaldeTroUiCommand cmd)
        {
            var overrideVisibility = GetOverrideVisibility(cmd);

            if (overrideVisibility.HasValue)
            {
                TraceVerbose($"Visibility of {cmd} is overridden to {overrideVisibility.Value} through Settings.OverrideVisibility* block.");
                return overrideVisibility.Value;
            }

            // Options is exempt, so it stays governed by its hide flag in this mode.
            if (_settings.EnableOnlyPrivateMessageWithPlugin && cmd != JaldeTroUiCommand.Options)
            {
                TraceVerbose($"Visibility of {cmd} is disabled because of {nameof(_settings.EnableOnlyPrivateMessageWithPlugin)}");
                return false;
            }

            // These checks can only hide; none of them returns true. AttachAll has no case, so
            // without an override or private-message mode it reaches null. AttachFolder is hidden
            // when HideButtonAttachFolder is set or ShowButtonAttachFolder is not.
            switch (cmd)
            {
                case JaldeTroUiCommand.Options:
                    if (_settings.HideButtonOptions)
                        return false;
                    break;

                case JaldeTroUiCommand.AttachFile:
                    if (_settings.HideButtonAttachFile)
                        return false;
                    break;

                case JaldeTroUiCommand.Resend:
                    if (_settings.HideButtonResend)
                        return false;
                    break;

                case JaldeTroUiCommand.AttachFolder:
                    if (_settings.HideButtonAttachFolder)
                        return false;

                    if (!_settings.ShowButtonAttachFolder)
                    {
                        TraceVerbose($"Visibility of {cmd} is disabled because of {nameof(_settings.ShowButtonAttachFolder)}");
                        return false;
                    }

                    break;

                case JaldeTroUiCommand.SecureSend:
                    if (_settings.HideButtonSecureSend)
                        return false;

                    if (!_settings.ResolveShowButtonSecureSend())
                        return false;

                    break;

                case JaldeTroUiCommand.FileRequest:
                    if (_settings.HideButtonFileRequest)
                        return false;

                    if (!_settings.CanUseFileRequests)
                    {
                        TraceVerbose($"Visibility of {cmd} is disabled because of {nameof(_settings.CanUseFileRequests)}");
                        return false;
                    }

                    break;

                case JaldeTroUiCommand.FileLink:
                    if (_settings.HideButtonFileLink)
                        return false;

                    if (!_settings.CanUseFileLinks)
                    {
                        TraceVerbose($"Visibility of {cmd} is disabled because of {nameof(_settings.CanUseFileLinks)}");
                        return false;
                    }

                    break;
            }

            // Null means no setting decided, which is different from false.
            return null;
        }
    }
}
