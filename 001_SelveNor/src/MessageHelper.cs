/*
 * Turns message names into localized texts read from an IResourceMessages source. Each translation
 * property looks its key up on every access, so nothing is cached and a changed source shows at
 * once. A few properties also pass their text through Brand, which replaces percent-delimited
 * tokens such as %APPNAME% with the application or agent name taken from the same source.
 */
using System;
using System.Text.RegularExpressions;

namespace SelveNor
{
    public class MessageHelper
    {
        private readonly IResourceMessages _source;

        /// <summary>
        /// Matches a run of word characters between two percent signs and captures the word as
        /// group g, so "%APPNAME_AGENT%" yields g = "APPNAME_AGENT".
        /// </summary>
        private Regex BrandRegex = new Regex("%((?<g>\\w+))%", RegexOptions.None);

        public MessageHelper(IResourceMessages source)
        {
            _source = source;
        }

        #region Translation fields

        /// <summary>
        /// Each property returns whatever the source indexer gives for its key, so a name missing
        /// from the resources yields that indexer's result unchanged.
        /// </summary>
        public string InvalidResponse => _source["InvalidResponse"];
        public string FullDetailsMask => _source["FullDetailsMask"];
        public string TimeLeft_HoursMin => _source["TimeLeft_HoursMin"];
        public string TimeLeft_Min => _source["TimeLeft_Min"];
        public string TimeLeft_Sec => _source["TimeLeft_Sec"];
        public string FileSize_MB => _source["FileSize_MB"];
        public string FileSize_KB => _source["FileSize_KB"];
        public string FileSize_Bytes => _source["FileSize_Bytes"];
        public string ApplicationName => _source["ApplicationName"];
        public string EmptyUser => _source["EmptyUser"];
        public string PleaseLogin => _source["PleaseLogin"];
        public string GenericHttpError => _source["GenericHttpError"];
        public string CannotObtainApiKeyNoDetails => _source["CannotObtainApiKeyNoDetails"];
        public string CannotParseServerResponseWithReason => _source["CannotParseServerResponseWithReason"];
        public string CannotParseServerResponseNoReason => _source["CannotParseServerResponseNoReason"];
        public string SELECT_FILE => _source["SELECT_FILE"];
        public string ProhibitedExtensionWarning => _source["ProhibitedExtensionWarning"];
        public string FileDoesNotExists => _source["FileDoesNotExists"];
        public string MaximumFileSizeExceeded => _source["MaximumFileSizeExceeded"];
        public string VersionNum => _source["VersionNum"];
        public string FillInValue => _source["FillInValue"];
        public string StringNotValidUrl => _source["StringNotValidUrl"];
        public string SERVER_RETURNED_EXCEPTION => _source["SERVER_RETURNED_EXCEPTION"];
        public string NO_ATTACHMENTS => _source["NO_ATTACHMENTS"];
        public string SendEmailWithoutSubject => _source["SendEmailWithoutSubject"];
        public string Error_EnterValue => _source["Error_EnterValue"];
        public string Error_EnterAtLeastOneEmailAddress => _source["Error_EnterAtLeastOneEmailAddress"];
        public string DefaultSelection => _source["DefaultSelection"];
        public string UploadStarted => _source["UploadStarted"];
        public string Error_BlockedByExtension => _source["Error_BlockedByExtension"];
        public string SelectSecure_Option1_SelectedOnly => _source["SelectSecure_Option1_SelectedOnly"];
        public string SelectSecure_Option2_SelectedAndLocal => _source["SelectSecure_Option2_SelectedAndLocal"];
        public string SelectSecure_Option21_SelectedAndDomain => _source["SelectSecure_Option21_SelectedAndDomain"];
        public string SelectSecure_Option3_AnyAuthenticated => _source["SelectSecure_Option3_AnyAuthenticated"];
        public string SelectSecure_Option4_Anyone => _source["SelectSecure_Option4_Anyone"];
        public string AddressEntryProcessingError => _source["AddressEntryProcessingError"];
        public string CannotOpenTempFile => _source["CannotOpenTempFile"];
        public string AbortUploadingFileQuestion => _source["AbortUploadingFileQuestion"];
        public string ClipboardNotSetWithLinkQuestion => _source["ClipboardNotSetWithLinkQuestion"];
        public string UserCanceled => _source["UserCanceled"];
        public string NotValidUsername => _source["NotValidUsername"];
        public string ErrorMessageMask => _source["ErrorMessageMask"];
        public string LinkCopiedToClipboard => _source["LinkCopiedToClipboard"];
        public string NoRecipientsSpecified => _source["NoRecipientsSpecified"];
        public string CancelUpload => _source["CancelUpload"];

        public string FileRequestNeedsSingleRecipient => _source["FileRequestNeedsSingleRecipient"];

        #endregion

        #region Branded strings
        
        /// <summary>
        /// Branded texts are looked up the same way, then have their name tokens substituted.
        /// </summary>
        public string IncompatibleWindowsAgentVersion => Brand(_source["IncompatibleWindowsAgentVersion"]);


        /// <summary>
        /// This name is itself branded, so a %APPNAME% inside the agent name text becomes the plain
        /// ApplicationName.
        /// </summary>
        public string AgentApplicationName => Brand(_source["AgentApplicationName"]);

        public string DoYouWantToSendAnyway => Brand(_source["DoYouWantToSendAnyway"]);

        /// <summary>
        /// Replaces each %WORD% token in value: "Welcome to %APPNAME%" becomes "Welcome to "
        /// followed by ApplicationName, and any other token stays as written. A null value makes
        /// Regex.Replace throw ArgumentNullException.
        /// </summary>
        public string Brand(string value)
        {
            // Replace scans the input once, and substituted text is not rescanned, so tokens
            // inside the returned names are left as they are.
            return BrandRegex.Replace(value, m =>
            {
                // Token names are compared case-sensitively, so "%appname%" falls to the default
                // branch.
                switch (m.Groups["g"].Value)
                {
                    case "APPNAME":
                        return ApplicationName;
                    case "APPNAME_AGENT":
                        return AgentApplicationName;

                    default:
                        // Returning the whole match keeps unknown tokens, percent signs included.
                        return m.Value;
                }
            });
        }

        #endregion
    }
}
