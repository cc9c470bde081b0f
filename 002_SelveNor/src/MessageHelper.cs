/*
 * Exposes resource strings by name, looking each key up in the injected IResourceMessages on every
 * property read with no caching. Three properties also pass their text through Brand. Brand
 * replaces %APPNAME% and %APPNAME_AGENT% tokens with ApplicationName and AgentApplicationName. Any
 * other %word% token is left exactly as written, so resources can carry placeholders that Brand
 * does not handle.
 */
using System.Text.RegularExpressions;

namespace SelveNor
{
	/// <summary>
	/// For easier and strongly typed to access string resources from code, but needs strings to be retrieved from IResourceMessages
	/// </summary>
    public class MessageHelper
	{
	    private readonly IResourceMessages _source;

		public MessageHelper(IResourceMessages source)
		{
		    _source = source;
		}

	    /// <summary>
	    /// Each plain property reads the indexer afresh, using a key spelled exactly like the
	    /// property name, so a change in the source shows up on the next read. What a missing key
	    /// yields is decided by the IResourceMessages implementation, not here.
	    /// </summary>
	    public string InvalidResponse
	    {
            get { return _source["InvalidResponse"]; }
        }
	    public string FullDetailsMask
	    {
            get { return _source["FullDetailsMask"]; }
        }
	    public string TimeLeft_HoursMin
	    {
            get { return _source["TimeLeft_HoursMin"]; }
        }
	    public string TimeLeft_Min
	    {
            get { return _source["TimeLeft_Min"]; }
        }
	    public string TimeLeft_Sec
	    {
            get { return _source["TimeLeft_Sec"]; }
        }
	    public string FileSize_MB
	    {
            get { return _source["FileSize_MB"]; }
        }
	    public string FileSize_KB
	    {
            get { return _source["FileSize_KB"]; }
        }
	    public string FileSize_Bytes
	    {
            get { return _source["FileSize_Bytes"]; }
        }
	    public string ApplicationName
	    {
            get { return _source["ApplicationName"]; }
        }
	    public string EmptyUser
	    {
            get { return _source["EmptyUser"]; }
        }
	    public string PleaseLogin
	    {
            get { return _source["PleaseLogin"]; }
        }
	    public string GenericHttpError
	    {
            get { return _source["GenericHttpError"]; }
        }
	    public string CannotObtainApiKeyNoDetails
	    {
            get { return _source["CannotObtainApiKeyNoDetails"]; }
        }
	    public string CannotParseServerResponseWithReason
	    {
            get { return _source["CannotParseServerResponseWithReason"]; }
        }
	    public string CannotParseServerResponseNoReason
	    {
            get { return _source["CannotParseServerResponseNoReason"]; }
        }
	    public string SELECT_FILE
	    {
            get { return _source["SELECT_FILE"]; }
        }
	    public string ProhibitedExtensionWarning
	    {
            get { return _source["ProhibitedExtensionWarning"]; }
        }
	    public string FileDoesNotExists
	    {
            get { return _source["FileDoesNotExists"]; }
        }
	    public string MaximumFileSizeExceeded
	    {
            get { return _source["MaximumFileSizeExceeded"]; }
        }
	    public string VersionNum
	    {
            get { return _source["VersionNum"]; }
        }
	    public string FillInValue
	    {
            get { return _source["FillInValue"]; }
        }
	    public string StringNotValidUrl
	    {
            get { return _source["StringNotValidUrl"]; }
        }
	    public string SERVER_RETURNED_EXCEPTION
	    {
            get { return _source["SERVER_RETURNED_EXCEPTION"]; }
        }
	    public string NO_ATTACHMENTS
	    {
            get { return _source["NO_ATTACHMENTS"]; }
        }
	    public string SendEmailWithoutSubject
	    {
            get { return _source["SendEmailWithoutSubject"]; }
        }
	    public string Error_EnterValue
	    {
            get { return _source["Error_EnterValue"]; }
        }
	    public string Error_EnterAtLeastOneEmailAddress
	    {
            get { return _source["Error_EnterAtLeastOneEmailAddress"]; }
        }
	    public string DefaultSelection
	    {
            get { return _source["DefaultSelection"]; }
        }
	    public string UploadStarted
	    {
            get { return _source["UploadStarted"]; }
        }
	    public string Error_BlockedByExtension
	    {
            get { return _source["Error_BlockedByExtension"]; }
        }
	    public string SelectSecure_Option1_SelectedOnly
	    {
            get { return _source["SelectSecure_Option1_SelectedOnly"]; }
        }
	    public string SelectSecure_Option2_SelectedAndLocal
	    {
            get { return _source["SelectSecure_Option2_SelectedAndLocal"]; }
        }
	    public string SelectSecure_Option21_SelectedAndDomain
	    {
            get { return _source["SelectSecure_Option21_SelectedAndDomain"]; }
        }
	    public string SelectSecure_Option3_AnyAuthenticated
	    {
            get { return _source["SelectSecure_Option3_AnyAuthenticated"]; }
        }
	    public string SelectSecure_Option4_Anyone
	    {
            get { return _source["SelectSecure_Option4_Anyone"]; }
        }
	    public string AddressEntryProcessingError
	    {
            get { return _source["AddressEntryProcessingError"]; }
        }
	    public string CannotOpenTempFile
	    {
            get { return _source["CannotOpenTempFile"]; }
        }
	    public string AbortUploadingFileQuestion
	    {
            get { return _source["AbortUploadingFileQuestion"]; }
        }
	    public string ClipboardNotSetWithLinkQuestion
	    {
            get { return _source["ClipboardNotSetWithLinkQuestion"]; }
        }
	    public string UserCanceled
	    {
            get { return _source["UserCanceled"]; }
        }
	    public string NotValidUsername
	    {
            get { return _source["NotValidUsername"]; }
        }
	    public string ErrorMessageMask
	    {
            get { return _source["ErrorMessageMask"]; }
        }
	    public string LinkCopiedToClipboard
	    {
            get { return _source["LinkCopiedToClipboard"]; }
        }
	    public string NoRecipientsSpecified
	    {
            get { return _source["NoRecipientsSpecified"]; }
        }
	    public string CancelUpload
	    {
            get { return _source["CancelUpload"]; }
        }
	    public string FileRequestNeedsSingleRecipient
	    {
            get { return _source["FileRequestNeedsSingleRecipient"]; }
        }
	    /// <summary>
	    /// These three properties differ from the others only in passing the looked-up text through
	    /// Brand before returning it.
	    /// </summary>
	    public string IncompatibleWindowsAgentVersion
	    {
            get { return Brand(_source["IncompatibleWindowsAgentVersion"]); }
        }
	    /// <summary>
	    /// AgentApplicationName is branded as well, so its text may use %APPNAME%, which a nested
	    /// Brand call fills from ApplicationName. ApplicationName itself is returned unbranded.
	    /// </summary>
	    public string AgentApplicationName
	    {
            get { return Brand(_source["AgentApplicationName"]); }
        }
	    public string DoYouWantToSendAnyway
	    {
            get { return Brand(_source["DoYouWantToSendAnyway"]); }
        }

	    /// <summary>
	    /// Matches a percent sign, one or more word characters (letters, digits, underscore)
	    /// captured as g, and a closing percent sign. Because underscore counts as a word
	    /// character, %APPNAME_AGENT% is read as one token. Matches never overlap: in "%X%APPNAME%"
	    /// the middle percent sign is consumed by %X%, so APPNAME% is not replaced. Each instance
	    /// builds its own regex.
	    /// </summary>
	    private Regex BrandRegex = new Regex(@"%((?<g>\w+))%");
	    public string Brand(string value)
	    {
	        // Each match is replaced by the evaluator's result. For example, with ApplicationName
	        // "Mail", the text "Open %APPNAME% %USER%" becomes "Open Mail %USER%". A null value
	        // makes Regex.Replace throw ArgumentNullException.
	        return BrandRegex.Replace(value, m =>
	        {
	            // A switch on a string compares ordinally and is case-sensitive, so a token such
	            // as %appname% falls through to the default case.
	            switch (m.Groups["g"].Value)
	            {
	                case "APPNAME":
	                    return ApplicationName;
	                case "APPNAME_AGENT":
	                    return AgentApplicationName;
	                default:
	                    // m.Value is the whole match with its percent signs, so unknown tokens
	                    // stay in the output unchanged.
	                    return m.Value;
	            }
	        });
	    }
	}
}
