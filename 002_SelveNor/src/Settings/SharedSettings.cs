/*
 * Holds the client settings and policy values for an email add-in that sends files and messages
 * through a file-transfer service. It covers connection values, per-command visibility,
 * expiration, recipient and authorization rules, auto-upload thresholds, blocked file types,
 * branding and help links. Most members are plain fields behind properties tagged with
 * ServerConfigurableSetting attributes that carry setting paths, default values and names of
 * fields that track enforcement. Enum properties marked XmlIgnore reach XML through string
 * companion properties that use the SharedSettingsData enum helpers. Many getters resolve their
 * value on each read: a stored override if present, else a policy value, else a constant, often
 * clipped by a maximum such as MaxDateExpiration. BlockedByExtension and IsVerboseSettingsEnabled
 * depend on the injected FileProvider and Settings being assigned first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Settings object that implements several settings interfaces itself. RequestSettings hands
    /// back this same instance, so changes made through that interface are changes here.
    /// CloneSerializablePart copies only values held by the SharedSettingsData base, not the policy
    /// members declared in this class.
    /// </summary>
    public sealed class SharedSettings : SharedSettingsData, ISelveNorServiceRequestSettings, ISelveNorServiceRequestSettingsData, IEmailInjectSettings
    {
        public SharedSettings()
        {
        }

        /// <summary>
        /// Returns this instance rather than a copy, so an Import called through it writes into
        /// these settings.
        /// </summary>
        public ISelveNorServiceRequestSettings RequestSettings
        {
            get { return this; }
        }

        #region ISelveNorServiceRequestSettings members

        /// <summary>
        /// Copies four request values from another source and overwrites the current ones. A null
        /// source throws ArgumentNullException before anything changes. ApiKeyStorage and the
        /// policy members stay as they were.
        /// </summary>
        public void Import(ISelveNorServiceRequestSettingsData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            DefaultBaseUrl = data.DefaultBaseUrl;
            PersistedApiKey = data.PersistedApiKey;
            UserName = data.UserName;
            OnetimeApiKey = data.OnetimeApiKey;
        }

        #endregion

        /// <summary>
        /// Builds a new SharedSettingsData holding only base-class values. The key is taken through
        /// XmlPersistedApiKey, and ApiKeyStorage is also copied, which Import does not do. Values
        /// derived by getters in this class, such as visibility overrides or file-link policies,
        /// are absent from the clone.
        /// </summary>
        public SharedSettingsData CloneSerializablePart()
        {
            var clone = new SharedSettingsData
            {
                DefaultBaseUrl = DefaultBaseUrl,
                XmlPersistedApiKey = XmlPersistedApiKey,
                UserName = UserName,
                OnetimeApiKey = OnetimeApiKey,
                ApiKeyStorage = ApiKeyStorage
            };

            return clone;
        }

        /// <summary>
        /// Injected provider, kept out of XML. IsVerboseSettingsEnabled reads through it, so it has
        /// to be assigned before that property is used.
        /// </summary>
        [XmlIgnore] [DependencyInjection] public ISharedSettingsValueProvider Settings { get; set; }

        /// <summary>
        /// Injected file provider that BlockedByExtension uses to read each file's extension. It
        /// has to be set before that check is enumerated while a blocked or accepted list is
        /// non-empty.
        /// </summary>
        [XmlIgnore] [DependencyInjection] public SelveNor.Fta.ILocalFileProvider FileProvider { get; set; }

        #region Outlook addin policies

        [ServerConfigurableSetting()]
        public string InsertFileRequestTemplate { get; set; }

        /// <summary>
        /// Backing field that starts at 2, the same value the DefaultValue attribute on the
        /// property declares.
        /// </summary>
        int overrideAttachFileDialog = 2;

        [ServerConfigurableSetting("outlook/OverrideAttachFileDialog")]
        [DefaultValue(2)]
        public int OverrideAttachFileDialog
        {
            get { return overrideAttachFileDialog; }
            set { overrideAttachFileDialog = value; }
        }

        /// <summary>
        /// Tri-state visibility switch shared by each Override/Hide property pair below. A null
        /// OverrideValue means no decision, true means show, and false means hide. Once
        /// OverrideValue is non-null it is kept until Reset, because assigning null is ignored and
        /// HideValue writes only when nothing is set yet.
        /// </summary>
        class OverrideVisibility
        {
            public bool? OverrideValue
            {
                get { return overrideValue; }
                // Null assignments are dropped, so an absent incoming value cannot clear an
                // earlier override; only Reset clears it.
                set
                {
                    if (value.HasValue)
                    {
                        overrideValue = value;
                    }
                }
            }

            public void Reset()
            {
                overrideValue = null;
            }

            bool? overrideValue = null;

            /// <summary>
            /// Inverse view of OverrideValue, reading false when there is no override. Setting it
            /// true records a hide (OverrideValue false) only if no override exists yet, and
            /// setting it false never changes anything. Example: HideValue = true gives
            /// OverrideValue false; a later OverrideValue = true shows the command again. But if
            /// OverrideValue = true comes first, a later HideValue = true leaves it shown, so the
            /// order of assignment decides the result.
            /// </summary>
            public bool HideValue
            {
                get { return OverrideValue.HasValue ? !OverrideValue.Value : false; }
                set
                {
                    if (value)
                    {
                        if (!OverrideValue.HasValue)
                        {
                            OverrideValue = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each command gets its own OverrideVisibility instance. The Hide and OverrideVisibility
        /// properties for that command are two views of the one instance, so writing either one
        /// changes what the other returns.
        /// </summary>
        readonly OverrideVisibility overrideVisibilityButtonOptions = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonOptions
        {
            get { return overrideVisibilityButtonOptions.HideValue; }
            set { overrideVisibilityButtonOptions.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityButtonOptions
        {
            get { return overrideVisibilityButtonOptions.OverrideValue;  }
            set { overrideVisibilityButtonOptions.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityAttachFile = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonAttachFile
        {
            get { return overrideVisibilityAttachFile.HideValue;  }
            set { overrideVisibilityAttachFile.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityAttachFile
        {
            get { return overrideVisibilityAttachFile.OverrideValue;  }
            set { overrideVisibilityAttachFile.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityAttachFolder = new OverrideVisibility();
        [ServerConfigurableSetting()]
        public bool HideButtonAttachFolder
        {
            get { return overrideVisibilityAttachFolder.HideValue;  }
            set { overrideVisibilityAttachFolder.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityAttachFolder
        {
            get { return overrideVisibilityAttachFolder.OverrideValue;  }
            set { overrideVisibilityAttachFolder.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityAttachAll = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonAttachAll
        {
            get { return overrideVisibilityAttachAll.HideValue;  }
            set { overrideVisibilityAttachAll.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityAttachAll
        {
            get { return overrideVisibilityAttachAll.OverrideValue;  }
            set { overrideVisibilityAttachAll.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityResend = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonResend
        {
            get { return overrideVisibilityResend.HideValue;  }
            set { overrideVisibilityResend.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityResend
        {
            get { return overrideVisibilityResend.OverrideValue;  }
            set { overrideVisibilityResend.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilitySecureSend = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonSecureSend
        {
            get { return overrideVisibilitySecureSend.HideValue;  }
            set { overrideVisibilitySecureSend.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilitySecureSend
        {
            get { return overrideVisibilitySecureSend.OverrideValue;  }
            set { overrideVisibilitySecureSend.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityFileRequest = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideButtonFileRequest
        {
            get { return overrideVisibilityFileRequest.HideValue;  }
            set { overrideVisibilityFileRequest.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityFileRequest
        {
            get { return overrideVisibilityFileRequest.OverrideValue;  }
            set { overrideVisibilityFileRequest.OverrideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityFileLink = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityFileLink
        {
            get { return overrideVisibilityFileLink.OverrideValue; }
            set { overrideVisibilityFileLink.OverrideValue = value; }
        }

        public bool HideButtonFileLink
        {
            get { return overrideVisibilityFileLink.HideValue; }
            set { overrideVisibilityFileLink.HideValue = value; }
        }

        readonly OverrideVisibility overrideVisibilityManualAttachAll = new OverrideVisibility();

        [ServerConfigurableSetting()]
        public bool HideManualOverrideAttachAll
        {
            get { return overrideVisibilityManualAttachAll.HideValue;  }
            set { overrideVisibilityManualAttachAll.HideValue = value; }
        }

        [ServerConfigurableSetting()]
        public bool? OverrideVisibilityManualAttachAll
        {
            get { return overrideVisibilityManualAttachAll.OverrideValue;  }
            set { overrideVisibilityManualAttachAll.OverrideValue = value; }
        }

        /// <summary>
        /// Defaults to true. FileLinkCanChangeExpirationResolved falls back to this value when its
        /// own file-link policy is unset.
        /// </summary>
        bool allowChangeExpiration = true;

        /// <summary>
        /// The attribute names a primary setting path and, in LegacyCompatibilityData, a number and
        /// a second path joined by a bar. Several recipient and expiration settings below use the
        /// same form.
        /// </summary>
        [ServerConfigurableSetting(
            "user/message_can_change_expiration",
            LegacyCompatibilityData = "30201|user/change_expiration")]
        [DefaultValue(true)]
        public bool AllowChangeAttachmentDateExpiration
        {
            get { return allowChangeExpiration; }
            set { allowChangeExpiration = value; }
        }

        /// <summary>
        /// Defaults to true. FileLinkCanChangeRequireAuthenticationResolved uses this value when
        /// its file-link policy is unset.
        /// </summary>
        bool allowChangeSecureOptions = true;

        [ServerConfigurableSetting(
            "user/message_can_change_authorization",
            LegacyCompatibilityData = "30500|user/allow_users_to_change_authorization")]
        [DefaultValue(true)]
        public bool AllowChangeSecureOptions
        {
            get { return allowChangeSecureOptions; }
            set { allowChangeSecureOptions = value; }
        }

        /// <summary>
        /// Initialized to true in code, matching its DefaultValue attribute.
        /// </summary>
        [ServerConfigurableSetting()]
        [DefaultValue(true)]
        public bool RememberLastBrowsedFolder { get; set; } = true;

        [ServerConfigurableSetting()]
        public string DefaultBrowseFilesFolder { get; set; }
        
        /// <summary>
        /// Recipient-scope permissions follow. Each is a plain flag defaulting to true, except
        /// CanUseSpecifiedRecipientsAndDomains, which defaults to false.
        /// </summary>
        bool canUseSpecifiedRecipients = true;

        [ServerConfigurableSetting(
            "user/message_can_use_specified_recipients",
            LegacyCompatibilityData = "30200|user/can_use_specified_recipients")]
        [DefaultValue(true)]
        public bool CanUseSpecifiedRecipients
        {
            get { return canUseSpecifiedRecipients; }
            set { canUseSpecifiedRecipients = value; }
        }

        bool canUseSpecifiedRecipientsAndLocal = true;

        [ServerConfigurableSetting(
            "user/message_can_use_specified_recipients_and_local",
            LegacyCompatibilityData = "30200|user/can_use_specified_recipients_and_local")]
        [DefaultValue(true)]
        public bool CanUseSpecifiedRecipientsAndLocal
        {
            get { return canUseSpecifiedRecipientsAndLocal; }
            set { canUseSpecifiedRecipientsAndLocal = value; }
        }

        bool canUseAnyoneWithAuthentication = true;

        [ServerConfigurableSetting(
            "user/message_can_use_anyone_with_auth",
            LegacyCompatibilityData = "30200|user/can_use_anyone_with_auth")]
        [DefaultValue(true)]
        public bool CanUseAnyoneWithAuthentication
        {
            get { return canUseAnyoneWithAuthentication; }
            set { canUseAnyoneWithAuthentication = value; }
        }

        /// <summary>
        /// One constant feeds both the field initializer and the DefaultValue attribute, so the two
        /// always agree. The same pattern is used for several flags below.
        /// </summary>
        const bool canUseSpecifiedRecipientsAndDomainsDefault = false;

        bool canUseSpecifiedRecipientsAndDomains = canUseSpecifiedRecipientsAndDomainsDefault;

        [ServerConfigurableSetting("user/message_can_use_specified_recipients_and_domains")]
        [DefaultValue(canUseSpecifiedRecipientsAndDomainsDefault)]
        public bool CanUseSpecifiedRecipientsAndDomains
        {
            get { return canUseSpecifiedRecipientsAndDomains; }
            set { canUseSpecifiedRecipientsAndDomains = value; }
        }

        bool canUseAnyone = true;

        [ServerConfigurableSetting(
            "user/message_can_use_anyone",
            LegacyCompatibilityData = "30200|user/can_use_anyone")]
        [DefaultValue(true)]
        public bool CanUseAnyone
        {
            get { return canUseAnyone; }
            set { canUseAnyone = value; }
        }

        /// <summary>
        /// _languageEnforced is the field named by TrackIsEnforcedVarName on LanguageId's
        /// attribute. languageIdEnforced backs DisallowChangeLanguageId and starts as true.
        /// </summary>
        bool _languageEnforced = false;
        bool languageIdEnforced = true;

        [XmlIgnore]
        public bool LanguageIdEnforced
        {
            // Enforcement counts only when all three hold: the tracking flag is set, LanguageId is
            // non-empty, and DisallowChangeLanguageId is true. Example: with the flag true but
            // LanguageId empty, this reads false. The setter writes only the flag, so the value
            // read back can differ from the value assigned.
            get { return _languageEnforced && !string.IsNullOrEmpty(LanguageId) && DisallowChangeLanguageId; }
            set { _languageEnforced = value; }
        }

        /// <summary>
        /// Kept out of XML, and its attribute path is the text LanguageIdEnforced rather than this
        /// property's own name.
        /// </summary>
        [ServerConfigurableSetting("LanguageIdEnforced")]
        [XmlIgnore]
        [DefaultValue(true)]
        public bool DisallowChangeLanguageId
        {
            get { return languageIdEnforced; }
            set { languageIdEnforced = value; }
        }

        /// <summary>
        /// Serialized under the element name LanguageID.
        /// </summary>
        [ServerConfigurableSetting(
            "ForceLanguageId",
            TrackIsEnforcedVarName = "_languageEnforced",
            SetDefaultValue = false)]
        [XmlElement("LanguageID")]
        public string LanguageId { get; set; }

        /// <summary>
        /// Left null when unset. No fallback array is supplied here, unlike the extension and regex
        /// lists below.
        /// </summary>
        [ServerConfigurableStringArraySetting(
            "AutoUploadRuleExcludeDomains",
            ValueSeparators = ";,")]
        public string[] AutoUploadRuleExcludeDomains { get; set; }

        [ServerConfigurableStringArraySetting(
            "AutoUploadRuleIncludeDomains",
            ValueSeparators = ";,")]
        public string[] AutoUploadRuleIncludeDomains { get; set; }

        string[] neverInlineExtensions;

        [ServerConfigurableStringArraySetting(
            "NeverInlineFileExtensions",
            ValueSeparators = ",;")]
        [DefaultValue("PDF,ZIP")]
        public string[] NeverInlineFileExtensions
        {
            // A null store yields a new PDF and ZIP array on each read, in upper case like the
            // DefaultValue text. An assigned array, even an empty one, is returned as given.
            get { return neverInlineExtensions ?? new[] { "PDF", "ZIP" }; }
            set { neverInlineExtensions = value; }
        }

        string[] alwaysUploadAttachmentsRegexes;

        [ServerConfigurableStringArraySetting(
            "AlwaysUploadAttachmentsRegexes",
            ValueSeparators = ",;")]
        [DefaultValue("")]
        public string[] AlwaysUploadAttachmentsRegexes
        {
            // Never returns null: an unset list reads as a new empty array, so callers can
            // enumerate it without a check.
            get { return alwaysUploadAttachmentsRegexes ?? new string[0]; }
            set { alwaysUploadAttachmentsRegexes = value; }
        }

        string[] signatureImageRegexes;

        [ServerConfigurableStringArraySetting(
            "SignatureImageRegexes",
            ValueSeparators = ",;")]
        [DefaultValue("")]
        public string[] SignatureImageRegexes
        {
            // Uses the same null-to-empty fallback as AlwaysUploadAttachmentsRegexes.
            get { return signatureImageRegexes ?? new string[0]; }
            set { signatureImageRegexes = value; }
        }

        /// <summary>
        /// Comma-separated default list. The DefaultValue attribute reuses it, and so do the getter
        /// and the wildcard expansion, through DefaultMessageArray.
        /// </summary>
        const string DefaultLanguages = "en,es,fr,de,is,it,nl,ru,sv";
        string[] languages;

        /// <summary>
        /// Gets the language options SelveNor will expose for localized UI and emails.  Matches a language pack name or prefix in lower case.
        /// </summary>
        static string[] DefaultMessageArray => DefaultLanguages.Split(',');

        /// <summary>
        /// Sets the language options SelveNor will expose for localized UI and emails.
        /// </summary>
        /// <remarks>
        /// Matches a language pack name or prefix in lower case.  The well known value
        /// <c>*</c> expands to the default languages not already listed.
        /// </remarks>
        /// <returns>An array of language options in lower case.</returns>
        [ServerConfigurableStringArraySetting(
            "Languages",
            ValueSeparators = ",;")]
        [DefaultValue(DefaultLanguages)]
        public string[] Languages
        {
            get
            {
                // An unset list reads as the defaults. DefaultMessageArray splits the constant
                // again on each call, so a caller may change the returned defaults without
                // affecting later reads. A stored list is returned as the same array.
                return languages ?? DefaultMessageArray;
            }
            set
            {
                // Null is stored as is, which restores the default list on the next read.
                if (value == null)
                {
                    languages = value;
                    return;
                }

                // Only the first "*" is found and removed, and the match is ordinal and
                // case-sensitive.
                var indexOfWildcard = Array.IndexOf(value, "*");
                if (indexOfWildcard < 0)
                {
                    // "*" was not included.
                    languages = value;
                    return;
                }

                // "*" was included.  Expand it to all known values.
                // But known values are sorted.  Add missing languages to the
                // end of the list to preserve the prefered sort order.
                var listBuilder = new List<string>(value);
                listBuilder.RemoveAt(indexOfWildcard);
                // reservedNames holds every supplied entry, "*" included, so a default already
                // listed is not added twice. The set compares ordinally, so "EN" would not stop
                // "en" from being added.
                var reservedNames = new HashSet<string>(value);
                // Walking the defaults in reverse and inserting each one at the wildcard's old
                // index leaves them in default order at that spot. Example: {"fr","*","en"}
                // becomes fr, es, de, is, it, nl, ru, sv, en. sv is inserted first, each later
                // default pushes it right, and fr and en are skipped as already present.
                foreach (var defaultValue in DefaultMessageArray.Reverse())
                {
                    if (reservedNames.Add(defaultValue))
                    {
                        listBuilder.Insert(indexOfWildcard, defaultValue);
                    }
                }

                languages = listBuilder.ToArray();
            }
        }

        /// <summary>
        /// The enum itself is kept out of XML; AutoUploadRuleModeXmlSerialized carries it under the
        /// element name AutoUploadRuleMode.
        /// </summary>
        [ServerConfigurableSetting("AutoUploadRuleMode")]
        [XmlIgnore]
        [DefaultValue(AutoUploadRuleMode.Uninitialized)]
        public AutoUploadRuleMode AutoUploadRuleMode { get; set; }

        /// <summary>
        /// String bridge for XML. The getter converts the current enum with
        /// SharedSettingsData.ToXmlEnum. The setter hands the text to FromXmlEnum with a callback
        /// that assigns AutoUploadRuleMode, so the enum changes only if that helper calls back.
        /// PrivateMessageMode, DefaultSecureOptions, InjectPosition, UploadMessageBodyMode and
        /// AutoUploadWhenSendEmail use the same pattern.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = nameof(AutoUploadRuleMode))]
        public string AutoUploadRuleModeXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToXmlEnum(AutoUploadRuleMode);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<AutoUploadRuleMode>(value, v => AutoUploadRuleMode = v);
            }
        }

        [ServerConfigurableSetting()]
        [DefaultValue(true)]
        public bool EarlyConvertMessageToHtml { get; set; }

        [ServerConfigurableSetting()]
        [DefaultValue(false)]
        public bool DoNotRequireToRecipientsOnSecureSend { get; set; }

        /// <summary>
        /// Backing field defaulting to true, so the folder command is shown until a setting turns
        /// it off.
        /// </summary>
        bool showButtonAttachFolder = true;

        [ServerConfigurableSetting(
            "user/client_can_send_folders",
            LegacyCompatibilityData = "30200|user/enable_send_folders")]
        [DefaultValue(true)]
        public bool ShowButtonAttachFolder
        {
            get { return showButtonAttachFolder; }
            set { showButtonAttachFolder = value; }
        }

        /// <summary>
        /// The four Api flags that follow are all kept out of XML. Private messages are off by
        /// default, while changing that choice is allowed by default.
        /// </summary>
        const bool apiEnableSecureSendDefault = true;

        bool apiEnableSecureSend = apiEnableSecureSendDefault;

        [ServerConfigurableSetting("user/api_enable_secure_send")]
        [DefaultValue(apiEnableSecureSendDefault)]
        [XmlIgnore]
        public bool ApiEnableSecureSend
        {
            get { return apiEnableSecureSend; }
            set { apiEnableSecureSend = value; }
        }

        const bool apiEnablePrivateMessageDefault = false;

        bool apiEnablePrivateMessage = apiEnablePrivateMessageDefault;

        [ServerConfigurableSetting(
            "user/can_change_private_message",
            LegacyCompatibilityData = "30000|user/enable_private_message")]
        [DefaultValue(apiEnablePrivateMessageDefault)]
        [XmlIgnore]
        public bool ApiEnablePrivateMessage
        {
            get { return apiEnablePrivateMessage; }
            set { apiEnablePrivateMessage = value; }
        }

        const bool apiCanChangePrivateMessageDefault = true;

        bool apiCanChangePrivateMessage = apiCanChangePrivateMessageDefault;

        [ServerConfigurableSetting(
            "user/message_can_change_private_message",
            LegacyCompatibilityData = "30200|user/can_change_private_message")]
        [DefaultValue(apiCanChangePrivateMessageDefault)]
        [XmlIgnore]
        public bool ApiCanChangePrivateMessage
        {
            get { return apiCanChangePrivateMessage; }
            set { apiCanChangePrivateMessage = value; }
        }

        const bool apiDefaultPrivateMessageDefault = false;

        bool apiDefaultPrivateMessage = apiDefaultPrivateMessageDefault;

        [ServerConfigurableSetting(
            "user/message_default_private_message",
            LegacyCompatibilityData = "30200|user/default_private_message")]
        [DefaultValue(apiDefaultPrivateMessageDefault)]
        [XmlIgnore]
        public bool ApiDefaultPrivateMessage
        {
            get { return apiDefaultPrivateMessage; }
            set { apiDefaultPrivateMessage = value; }
        }

        /// <summary>
        /// Starts at UseServer, the case that PrivateMessageModeResolved and
        /// EnableOnlyPrivateMessageWithPlugin treat specially.
        /// </summary>
        PrivateMessageMode _privateMessageMode = PrivateMessageMode.UseServer;

        [ServerConfigurableSetting()]
        [XmlIgnore]
        public PrivateMessageMode PrivateMessageMode
        {
            get { return _privateMessageMode; }
            set { _privateMessageMode = value; }
        }

        public PrivateMessageMode PrivateMessageModeResolved
        {
            get
            {
                // UseServer is replaced by UseMsgWithInlineAttachments; every other mode passes
                // through unchanged.
                return PrivateMessageMode == PrivateMessageMode.UseServer ?
                    PrivateMessageMode.UseMsgWithInlineAttachments : PrivateMessageMode;
            }
        }

        [XmlElement(ElementName = nameof(PrivateMessageMode))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string PrivateMessageModeXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToXmlEnum(PrivateMessageMode);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<PrivateMessageMode>(value, v => PrivateMessageMode = v);
            }
        }

        const bool canUseFileLinksDefault = true;

        bool canUseFileLinks = canUseFileLinksDefault;

        [ServerConfigurableSetting("user/can_use_filelinks")]
        [DefaultValue(canUseFileLinksDefault)]
        public bool CanUseFileLinks
        {
            get { return canUseFileLinks; }
            set { canUseFileLinks = value; }
        }

        /// <summary>
        /// Null means no file-link policy, and the matching Resolved property then derives its
        /// value from the message settings. The other FileLink members below use the same
        /// policy/Resolved pairing.
        /// </summary>
        [ServerConfigurableSetting("user/filelink_default_require_authentication")]
        [XmlIgnore]
        public bool? FileLinkDefaultRequireAuthenticationPolicy { get; set; }

        public bool FileLinkDefaultRequireAuthenticationResolved
        {
            get
            {
                // Example: with no policy and DefaultSecureOptions at Anyone, authentication is
                // not required by default. Any other secure option makes it required, including
                // the SpecifiedAndLocal fallback that applies when nothing is set.
                return FileLinkDefaultRequireAuthenticationPolicy ?? (DefaultSecureOptions != SecureOption.Anyone);
            }
        }

        [ServerConfigurableSetting("user/filelink_can_change_require_authentication")]
        [XmlIgnore]
        public bool? FileLinkCanChangeRequireAuthenticationPolicy { get; set; }

        /// <summary>
        /// Falls back to AllowChangeSecureOptions, which defaults to true.
        /// </summary>
        public bool FileLinkCanChangeRequireAuthenticationResolved => FileLinkCanChangeRequireAuthenticationPolicy ?? AllowChangeSecureOptions;

        [ServerConfigurableSetting("user/filelink_can_change_expiration")]
        [XmlIgnore]
        public bool? FileLinkCanChangeExpirationPolicy { get; set; }

        /// <summary>
        /// Falls back to AllowChangeAttachmentDateExpiration, which defaults to true.
        /// </summary>
        public bool FileLinkCanChangeExpirationResolved => FileLinkCanChangeExpirationPolicy ?? AllowChangeAttachmentDateExpiration;

        [ServerConfigurableSetting("user/filelink_default_expiration")]
        [XmlIgnore]
        public int? FileLinkDefaultExpirationDaysPolicy { get; set; }

        public int FileLinkDefaultExpirationDaysResolved
        {
            get
            {
                // Starts from the file-link policy, else from DefaultDaysExpiration (already
                // capped by MaxDateExpiration), then clamps to the file-link maximum. Example: a
                // policy of 30 days with a file-link maximum of 10 returns 10; with no maximum at
                // all it returns 30.
                int val = FileLinkDefaultExpirationDaysPolicy ?? DefaultDaysExpiration;
                if (FileLinkMaxExpirationDaysResolved is int maxFileLink)
                {
                    if (maxFileLink < val)
                    {
                        return maxFileLink;
                    }
                }

                return val;
            }
        }

        [ServerConfigurableSetting("user/filelink_max_expiration")]
        [XmlIgnore]
        public int? FileLinkMaxExpirationDaysPolicy { get; set; }

        /// <summary>
        /// A file-link maximum takes precedence over MaxDateExpiration. When both are null the
        /// result is null, and FileLinkDefaultExpirationDaysResolved then applies no clamp.
        /// </summary>
        public int? FileLinkMaxExpirationDaysResolved =>
            FileLinkMaxExpirationDaysPolicy.HasValue ? FileLinkMaxExpirationDaysPolicy : MaxDateExpiration;

        [ServerConfigurableSetting()]
        public bool? EnablePasswordOnFileLink { get; set; }

        /// <summary>
        /// Without an explicit setting, passwords are enabled from server version 30305 on.
        /// ServerVersionSequenceNumber reads 37000 when unset, so an unknown version also enables
        /// them.
        /// </summary>
        public bool EnablePasswordOnFileLinkResolved => EnablePasswordOnFileLink ?? (ServerVersionSequenceNumber >= 30305);

        [ServerConfigurableSetting(
            "user/default_sender_alias")]
        public string DefaultSenderAlias { get; set; }

        /// <summary>
        /// This attribute's ValueSeparators include a space, unlike most list settings here.
        /// </summary>
        [ServerConfigurableStringArraySetting("user/sender_aliases", ValueSeparators = ",; ")]
        public string[] SenderAliases { get; set; }

        /// <summary>
        /// Returns true when private messages are on by default or the user may change that. Only
        /// the false outcome is traced, and only when verbose logging is on.
        /// </summary>
        public bool ResolveShowButtonSecureSend()
        {
            if (ApiDefaultPrivateMessage || ApiCanChangePrivateMessage)
            {
                return true;
            }

            TraceVerbose($"{nameof(ResolveShowButtonSecureSend)} evaluates to {false} because both {nameof(ApiDefaultPrivateMessage)} and {nameof(ApiCanChangePrivateMessage)} evaluate to {false}.");
            return false;
        }

        /// <summary>
        /// Calls Utils.TraceVerbose only when Utils.VerboseLoggingEnabled is set. The formattable
        /// string is still built by the caller.
        /// </summary>
        static void TraceVerbose(FormattableString formattableString)
        {
            if (Utils.VerboseLoggingEnabled)
            {
                Utils.TraceVerbose(formattableString);
            }
        }

        [ServerConfigurableSetting(
            "user/message_can_change_expires_after",
            LegacyCompatibilityData = "30500|user/can_change_expires_after")]
        public bool? CanChangeExpiresAfterDownloadCount { get; set; }

        [ServerConfigurableSetting()]
        [DefaultValue(false)]
        public bool DisableSetDownloadCount
        {
            get
            {
                // The lifted ! on a bool? keeps null as null, so ?? falls back to the stored flag
                // only when CanChangeExpiresAfterDownloadCount is unset. Example: a policy of true
                // reads false, false reads true, and null reads whatever was last assigned here.
                // Assignments go to the field and stay hidden while the policy has a value.
                return !CanChangeExpiresAfterDownloadCount ?? disableSetDownloadCount;
            }

            set
            {
                disableSetDownloadCount = value;
            }
        }

        bool disableSetDownloadCount = false;

        public bool EnableOnlyPrivateMessageWithPlugin
        {
            get
            {
                // False whenever PrivateMessageMode is UseServer. Otherwise it is true if the
                // EnableOnlySecureSendWithPlugin or the EnableOnlyPrivateMessageWithPlugin policy,
                // read through SettingsHelper.GetBoolPolicySetting, is true; an absent value
                // counts as false. The result is worked out on every read and not cached.
                return PrivateMessageMode != PrivateMessageMode.UseServer
                    && ((SettingsHelper.GetBoolPolicySetting(this, "EnableOnlySecureSendWithPlugin") ?? false)
                        || (SettingsHelper.GetBoolPolicySetting(this, nameof(EnableOnlyPrivateMessageWithPlugin)) ?? false));
            }
        }

        [ServerConfigurableSetting()]
        [XmlIgnore]
        public JaldeTroRibbonCommand? OverrideDefaultRibbonCommand { get; set; }

        /// <summary>
        /// Uses the nullable variants of the SharedSettingsData enum helpers, since the command may
        /// be null.
        /// </summary>
        [XmlElement(ElementName = nameof(OverrideDefaultRibbonCommand))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string OverrideDefaultRibbonCommandXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToNullableXmlEnum(OverrideDefaultRibbonCommand);
            }

            set
            {
                SharedSettingsData.FromNullableXmlEnum<JaldeTroRibbonCommand>(value, v => OverrideDefaultRibbonCommand = v);
            }
        }

        int _maxFilesToDrop;

        [XmlElement("Agent_MaxFilesToDrop")]
        public int AgentMaxFilesToDrop
        {
            // A stored value of zero or less reads as 999, so an unset or blank value still yields
            // a limit. The getter's value is also what is written to XML under
            // Agent_MaxFilesToDrop.
            get { return _maxFilesToDrop > 0 ? _maxFilesToDrop : 999; }
            set { _maxFilesToDrop = value; }
        }

        [ServerConfigurableSetting("Agent_MaxFilesToDropEnforced")]
        public bool AgentMaxFilesToDropEnforced { get; set; }

        /// <summary>
        /// Explicit seconds and a TimeSpan are stored separately. The seconds value, when set, wins
        /// and also marks the setting as enforced.
        /// </summary>
        int? agentKeepSelectedFilesVisibleSeconds = null;
        TimeSpan? _keepSelectedFilesVisibleAfter = null;

        [ServerConfigurableNumericSetting("Agent_KeepSelectedFilesVisibleSeconds")]
        [XmlIgnore]
        public int AgentKeepSelectedFilesVisibleSeconds
        {
            // Without explicit seconds, the TimeSpan is converted and truncated: 12.7 seconds
            // reads as 12, and the unset default reads as 10.
            get { return agentKeepSelectedFilesVisibleSeconds ?? (int)AgentKeepSelectedFilesVisibleAfter.TotalSeconds; }
            set { agentKeepSelectedFilesVisibleSeconds = value; }
        }

        public bool AgentKeepSelectedFilesVisibleAfterEnforced => agentKeepSelectedFilesVisibleSeconds.HasValue;

        public TimeSpan AgentKeepSelectedFilesVisibleAfter
        {
            // Defaults to 10 seconds when nothing was stored or the XML text did not parse.
            get { return _keepSelectedFilesVisibleAfter ?? TimeSpan.FromSeconds(10); }
            set { _keepSelectedFilesVisibleAfter = value; }
        }

        /// <summary>
        /// The constant ("c") TimeSpan format, written and parsed with the invariant culture; for
        /// example, ten seconds is written as 00:00:10.
        /// </summary>
        const string TimespanFormat = "c";

        [XmlElement("Agent_KeepSelectedFilesVisibleAfter")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string KeepSelectedFilesVisibleAfterXml
        {
            get { return AgentKeepSelectedFilesVisibleAfter.ToString(TimespanFormat, CultureInfo.InvariantCulture); }
            // Text that does not match the format, null included, clears the stored value instead
            // of throwing, so the getter falls back to 10 seconds.
            set { _keepSelectedFilesVisibleAfter = TimeSpan.TryParseExact(value, TimespanFormat, CultureInfo.InvariantCulture, out TimeSpan result) ? (TimeSpan?)result : null; }
        }

        /// <summary>
        /// A base URL is required at every level, and only UriAndKey also requires a non-empty
        /// ResolvedApiKey. Any other level passes once the URL is present.
        /// </summary>
        public bool HasFullConnectionInfoAndKeys(CheckCredentialsLevel level)
        {
            if (string.IsNullOrEmpty(DefaultBaseUrl))
            {
                return false;
            }

            if (level == CheckCredentialsLevel.UriAndKey)
            {
                if (string.IsNullOrEmpty(ResolvedApiKey))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Public constant that also serves as the attribute path of ServerVersionSequenceNumber.
        /// </summary>
        public const string VersionNumericXPath = "user/version_numeric";

        /// <summary>
        /// Highest sequence number accepted. It also serves as the fallback when no version is
        /// known and as the threshold for UniformUploadUrl and IsLegacyVersion.
        /// </summary>
        const int maxServerVersionNumber = 37000;

        /// <summary>
        /// -1 marks an unset version. Any stored value of zero or less makes the getter report
        /// maxServerVersionNumber.
        /// </summary>
        int serverVersionNumber = -1;

        /// <summary>
        /// AllowedRange declares 0 to 37000, with 37000 as its default. Example: a stored 30400
        /// reads 30400, while a stored 0 or -1 reads 37000.
        /// </summary>
        [ServerConfigurableSetting(VersionNumericXPath)]
        [DefaultValue(maxServerVersionNumber)]
        [AllowedRange(
            Min = 0,
            Max = maxServerVersionNumber,
            DefaultValue = maxServerVersionNumber)]
        public int ServerVersionSequenceNumber
        {
            // Choose to guess the newest, because the Level 1 features are all of the significant ones.
            get { return serverVersionNumber > 0 ? serverVersionNumber : maxServerVersionNumber; }
            set { serverVersionNumber = value; }
        }

        public bool IsLegacyVersion
        {
            // True only for a known version below 37000. An unset version reads as 37000, so it is
            // not legacy.
            get { return ServerVersionSequenceNumber < maxServerVersionNumber; }
        }

        public bool IsFeatureEnabled(ServerFeature feature)
        {
            // Feature gates by version: UniformUploadUrl needs 37000, FileDrop needs 20329 and
            // RequireChunks needs 30500. Example: version 30400 enables FileDrop only. Any enum
            // value not listed throws NotSupportedException, so each new ServerFeature needs a
            // case here.
            switch (feature)
            {
                case ServerFeature.UniformUploadUrl:
                    return ServerVersionSequenceNumber >= maxServerVersionNumber;
                case ServerFeature.FileDrop:
                    return ServerVersionSequenceNumber >= 20329;
                case ServerFeature.RequireChunks:
                    return ServerVersionSequenceNumber >= 30500 || ServerVersionSequenceNumber <= 0;

                default:
                    throw new NotSupportedException("feature");
            }
        }

        [ServerConfigurableSetting()]
        public string OverrideHelpUri { get; set; }

        /// <summary>
        /// Picks a base URI in this order: OverrideHelpUri if it parses as an absolute URI, then
        /// GetUri("/help"), then the built-in default. The anchor is then resolved against that
        /// base using System.Uri's relative-reference rules.
        /// </summary>
        public System.Uri GetHelpUri(string anchor)
        {
            const string defaultUri = "http://help.filetransfer.example/userguide.html";

            System.Uri toUse;
            // A non-empty override that fails to parse is treated like no override instead of
            // raising an error.
            if (!string.IsNullOrWhiteSpace(OverrideHelpUri))
            {
                if (!System.Uri.TryCreate(OverrideHelpUri, System.UriKind.Absolute, out toUse))
                {
                    toUse = null;
                }
            }
            else
            {
                toUse = null;
            }

            if (toUse == null)
            {
                toUse = this.GetUri("/help") ?? new System.Uri(defaultUri);
            }

            // Example: for a base ending in userguide.html, the anchor "#install" gives the same
            // page with that fragment, while a plain path-style anchor replaces the last path
            // segment.
            return new System.Uri(toUse, anchor);
        }

        [ServerConfigurableSetting("user/menubar_title")]
        public string MenuTitle { get; set; }

        [ServerConfigurableSetting("user/page_title")]
        public string ServiceTitle { get; set; }

        const string PlaceholderServiceTitle = "SelveNor";

        /// <summary>
        /// Puts the configured service title into display text. Null or whitespace text is returned
        /// unchanged, and an empty ServiceTitle falls back to the placeholder name.
        /// </summary>
        public string ApplyBranding(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return source;
            }

            var serviceTitle = ServiceTitle;
            if (string.IsNullOrWhiteSpace(serviceTitle))
            {
                serviceTitle = PlaceholderServiceTitle;
            }

            // The %SELVENOR% token is always replaced, using the placeholder when no title is
            // configured. The word replacement then runs only for a custom title and matches the
            // placeholder as a whole word, case-sensitively. Example: with ServiceTitle "Files
            // Hub", "Open SelveNor now" becomes "Open Files Hub now", but "SelveNorAgent" is left
            // alone because a word character follows the name.
            source = source.Replace("%SELVENOR%", serviceTitle);
            if (serviceTitle != PlaceholderServiceTitle)
            {
                source = Regex.Replace(source, @"(?<=\W|^)" + Regex.Escape(PlaceholderServiceTitle) + @"(?=\W|$)", serviceTitle);
            }

            return source;
        }

        /// <summary>
        /// Fallback expiration in days, used when the stored value is zero or negative.
        /// </summary>
        const int DEF_DAYS = 14;
        int defaultDaysExpiration = DEF_DAYS;

        [ServerConfigurableSetting(
            "user/message_default_expiration",
            LegacyCompatibilityData = "30200|user/default_file_expiration")]
        [DefaultValue(DEF_DAYS)]
        public int DefaultDaysExpiration
        {
            get
            {
                // Example: a stored 30 with MaxDateExpiration at 20 reads 20, and a stored 0 with
                // no maximum reads 14. A maximum below 14 also cuts the fallback.
                var days = defaultDaysExpiration <= 0 ? DEF_DAYS : defaultDaysExpiration;
                if (MaxDateExpiration.HasValue && MaxDateExpiration.Value < days)
                {
                    days = MaxDateExpiration.Value;
                }

                return days;
            }
            set { defaultDaysExpiration = value; }
        }

        [ServerConfigurableSetting()]
        public bool RequireExpirationDownload { get; set; }

        [ServerConfigurableSetting()]
        public int DefaultExpirationDownloadCount { get; set; }

        [ServerConfigurableSetting()]
        public int UseNumberOfDownloadsWhenBlank { get; set; }

        public int DefaultExpirationDownloadCountResolved
        {
            get
            {
                // A positive DefaultExpirationDownloadCount wins. Otherwise
                // UseNumberOfDownloadsWhenBlank is returned as is, including zero and negative
                // values. Example: 0 and 5 give 5; 3 and 5 give 3.
                var resolved = DefaultExpirationDownloadCount;
                if (resolved > 0)
                {
                    Utils.TraceVerbose(() => FormattableString.Invariant($"Resolved expiration count to {nameof(DefaultExpirationDownloadCount)} policy value {resolved}"));
                    return resolved;
                }

                resolved = UseNumberOfDownloadsWhenBlank;
                Utils.TraceVerbose(string.Format(CultureInfo.InvariantCulture, "Resolved expiration count to {0} policy value {1}", nameof(UseNumberOfDownloadsWhenBlank), resolved));
                return resolved;
            }
        }

        [ServerConfigurableSetting(
                "user/message_max_expires_after",
                LegacyCompatibilityData = "30200|user/max_expires_after")]
        public int MaxExpirationDownloadCount
        {
            get;set;
        }

        [ServerConfigurableSetting(
            "user/message_max_expiration",
            LegacyCompatibilityData = "30200|user/max_expiration")]
        public int? MaxDateExpiration {get; set;}

        [ServerConfigurableSetting(
            "user/message_max_size",
            LegacyCompatibilityData = "30200|user/max_file_size")]
        public long MaxMbSize { get; set; }

        long maxFileSizeInBytes;
        [XmlIgnore]
        public long MaxFileSizeInBytes
        {
            // An explicit byte limit wins. Otherwise MaxMbSize is multiplied by 1024 × 1024, so 5
            // MB reads as 5,242,880 bytes.
            get { return maxFileSizeInBytes > 0 ? maxFileSizeInBytes : MaxMbSize * 1024 * 1024; }
            set {
                maxFileSizeInBytes = value;
                // The setter also rounds the byte value up to whole megabytes for MaxMbSize, so
                // 1,500,000 bytes gives 2. A value of zero or less leaves MaxMbSize untouched, and
                // the getter then falls back to it.
                var asMb = (long)Math.Ceiling((value / 1024f) / 1024f);
                if (asMb > 0)
                {
                    MaxMbSize = asMb;
                }
            }
        }

        bool autoUploadAnySize = false;
        [ServerConfigurableSetting()]
        [DefaultValue(false)]
        public bool AutoUploadAnySize
        {
            get { return autoUploadAnySize; }
            set { autoUploadAnySize = value; }
        }

        /// <summary>
        /// Returns the auto-upload threshold in bytes. It returns zero when AutoUploadAnySize is
        /// on, and ResolveAutoUploadOption reads zero or less as auto-upload with no threshold.
        /// </summary>
        public long ResolveAutoUpload()
        {
            if (AutoUploadAnySize)
            {
                return 0;
            }

            long inKb = AutoUploadInKb;

            // Prevent an auto-upload rule from taking every small file available.
            if (inKb <= MinAutoUploadKb)
            {
                // Values at or below 500 KB, including an unset 0, are replaced by 10240 KB.
                // Example: 300 gives 10,485,760 bytes, while 2048 gives 2,097,152.
                inKb = DefaultAutoUploadKb;
            }

            return inKb * 1024;
        }

        /// <summary>
        /// Lower bound and fallback for auto-upload sizes; the AllowedRange attributes below use
        /// them too.
        /// </summary>
        const int MinAutoUploadKb = 500;
        const int DefaultAutoUploadKb = 10240;

        const bool autoUploadOnMeetingsDefault = true;

        bool autoUploadOnMeetings = autoUploadOnMeetingsDefault;

        [ServerConfigurableSetting(DefaultValue = autoUploadOnMeetingsDefault)]
        public bool AutoUploadOnMeetings
        {
            get { return autoUploadOnMeetings; }
            set { autoUploadOnMeetings = value; }
        }

        [ServerConfigurableSetting()]
        public bool AutoUploadOnMeetingsEnforced { get; set; }

        /// <summary>
        /// Null until a local AutoUploadInKb policy is assigned. AutoUploadInKb falls back to it
        /// when no positive user value is stored.
        /// </summary>
        int? _autoUploadInKbLocalPolicy = null;

        /// <summary>
        /// Size setting whose attribute names _autoUploadSizeEnforced as its tracking field and
        /// carries a Factor of 1024. When that flag is set, AutoUploadInKb returns this value
        /// unless a user override is allowed.
        /// </summary>
        [ServerConfigurableNumericSetting(
            "user/client_size_override",
            LegacyCompatibilityData = "20300|user/api_client_size_override",
            Factor = 1024d,
            TrackIsEnforcedVarName = nameof(_autoUploadSizeEnforced))]
        [AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)]
        public int AutoUploadInKbAuto
        {
            get; set;
        }

        [XmlIgnore]
        [AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)]
        [ServerConfigurableSetting(
            "AutoUploadInKb",
            SetDefaultValue = false)]
        public int AutoUploadInKbLocalPolicy
        {
            // Reads 0 when no local policy has been assigned.
            get { return _autoUploadInKbLocalPolicy ?? 0 ; }
            set { _autoUploadInKbLocalPolicy = value; }
        }

        int _autoUploadInKb = 0;
        public int AutoUploadInKb
        {
            get
            {
                // Order of precedence: a positive user value when CanOverrideSize is on; else the
                // AutoUploadInKbAuto value when enforced; else the local policy, then the raw user
                // value. Example: enforced, with AutoUploadInKbAuto at 2048, CanOverrideSize off
                // and 4096 stored, this reads 2048; with CanOverrideSize on it reads 4096.
                if (CanOverrideSize && _autoUploadInKb > 0)
                {
                    return _autoUploadInKb;
                }
                else if (_autoUploadSizeEnforced)
                {
                    return AutoUploadInKbAuto;
                }

                if (_autoUploadInKb <= 0)
                {
                    return _autoUploadInKbLocalPolicy ?? _autoUploadInKb;
                }

                // Caller-side assignment does not take into account enforcement in this case,
                // and it is the only value.
                return _autoUploadInKb;
            }

            set
            {
                // Assigning the enforced AutoUploadInKbAuto value stores 0 instead, so the setting
                // keeps following that value if it later changes rather than pinning a copy.
                // Example: enforced with AutoUploadInKbAuto at 2048, assigning 2048 stores 0 and
                // the getter returns 2048.
                if (_autoUploadSizeEnforced && value == AutoUploadInKbAuto)
                {
                    _autoUploadInKb = 0;
                }
                else
                {
                    _autoUploadInKb = value;
                }
            }
        }

        bool _autoUploadSizeEnforced;

        [XmlIgnore]
        public bool AutoUploadSizeEnforced
        {
            // Reports enforcement when files of any size auto-upload, or when the size is enforced
            // and the user may not override it. The setter writes only the raw flag.
            get { return AutoUploadAnySize || (_autoUploadSizeEnforced && !CanOverrideSize); }
            set { _autoUploadSizeEnforced = value; }
        }

        [ServerConfigurableNumericSetting(
            "user/client_can_override_size_limit",
            LegacyCompatibilityData = "20300|user/can_override_size_limit")]
        public bool CanOverrideSize { get; set; }

        /// <summary>
        /// Overrides policy in the application to prevent it from using icons to represent file types.
        /// </summary>
        [ServerConfigurableSetting()]
        [XmlIgnore]
        public bool NoFileIcons { get; set; }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public int? UploadChunksKB { get; set; }

        /// <summary>
        /// Fallback chunk size in MB, used from server version 30500 on.
        /// </summary>
        const int DEFAULT_CHUNK_MB = 100;

        public long? ChunkLengthToUpload
        {
            get
            {
                // An explicit chunk size in KB wins, so 512 gives 524,288 bytes. Otherwise servers
                // from version 30500 on get 100 MB chunks (104,857,600 bytes) and older ones get
                // null.
                var specified = UploadChunksKB;
                if (specified.HasValue)
                {
                    return specified.Value * 1024L;
                }

                return ServerVersionSequenceNumber >= 30500 || ServerVersionSequenceNumber <= 0 ?
                    DEFAULT_CHUNK_MB * 1024 * 1024 :
                    (long?)null;
            }
        }

        /// <summary>
        /// Holds an explicit default secure option. _secureDl, true at start, chooses which
        /// preference list applies when no option is set, and the DefaultSecureOptions setter
        /// updates it.
        /// </summary>
        SecureOption? _secureOptions = null;

        bool _secureDl = true;

        /// <summary>
        /// Returns the first preference and throws InvalidOperationException if the sequence is
        /// empty.
        /// </summary>
        public SecureOption GetDefaultSecureOption()
        {
            foreach (var preference in GetDefaultSecureOptionPreferences())
            {
                return preference;
            }

            throw new InvalidOperationException();
        }

        public IEnumerable<SecureOption> GetDefaultSecureOptionPreferences()
        {
            return GetDefaultSecureOptionPreferences(_secureDl);
        }

        /// <summary>
        /// Lazy iterator of candidate defaults in order of preference. With secure download it
        /// yields SpecifiedAndLocal, SpecifiedOnly and AnyAuthenticated; without it, Anyone then
        /// SpecifiedAndLocal.
        /// </summary>
        static IEnumerable<SecureOption> GetDefaultSecureOptionPreferences(bool secureDL)
        {
            if (secureDL)
            {
                yield return SecureOption.SpecifiedAndLocal;
                yield return SecureOption.SpecifiedOnly;
                yield return SecureOption.AnyAuthenticated;
            }
            else
            {
                yield return SecureOption.Anyone;
                yield return SecureOption.SpecifiedAndLocal;
            }

            yield break;
        }

        [ServerConfigurableSetting(
            "user/message_default_authorization",
            LegacyCompatibilityData = "30200|user/default_authorization")]
        [XmlIgnore]
        public SecureOption DefaultSecureOptions
        {
            get
            {
                // An explicit value wins. Otherwise the first preference for the current _secureDl
                // is used, which is SpecifiedAndLocal in a new instance. The final return covers
                // an empty preference sequence.
                if (_secureOptions.HasValue)
                {
                    return _secureOptions.Value;
                }

                foreach (var preference in GetDefaultSecureOptionPreferences(_secureDl))
                {
                    return preference;
                }

                return SecureOption.Anyone;
            }

            set
            {
                // Any value other than Anyone counts as secure download, so after Anyone is
                // assigned the preference list also starts with Anyone.
                _secureDl = value != SecureOption.Anyone;
                _secureOptions = value;
            }
        }

        [XmlElement(ElementName = nameof(DefaultSecureOptions))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string DefaultSecureOptionsXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToXmlEnum(DefaultSecureOptions);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<SecureOption>(value, v => DefaultSecureOptions = v);
            }
        }

        /// <summary>
        /// Field named by InjectPosition's attribute for enforcement tracking;
        /// InjectPositionEnforced exposes it and can overwrite it.
        /// </summary>
        bool _injectPositionEnforced = false;

        [XmlIgnore]
        [ServerConfigurableSetting()]
        public bool InjectPositionEnforced
        {
            get { return _injectPositionEnforced; }
            set { _injectPositionEnforced = value; }
        }

        [ServerConfigurableSetting]
        public bool PreventInjectionOfIdIntoHtml { get; set; }

        [ServerConfigurableSetting()]
        [XmlIgnore]
        public bool NoInterceptDragDrop { get; set; }

        InjectTextPosition? injectPosition = null;

        [ServerConfigurableSetting(
            "user/injectPosition",
            SetDefaultValue = false,
            TrackIsEnforcedVarName = nameof(_injectPositionEnforced))]
        [XmlIgnore]
        public InjectTextPosition InjectPosition
        {
            // An unset position follows InjectPositionDefault at read time, so changing that
            // default also changes what InjectPosition reads.
            get { return injectPosition ?? InjectPositionDefault; }
            set { injectPosition = value; }
        }

        [XmlElement(ElementName = nameof(InjectPosition))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string InjectPositionXmlSerialized
        {
            get
            {
                // The getter writes the resolved position, so a fallback from
                // InjectPositionDefault is written to XML as if it had been chosen. Reading it
                // back goes through the InjectPosition setter.
                return SharedSettingsData.ToXmlEnum(InjectPosition);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<InjectTextPosition>(value, v => InjectPosition = v);
            }
        }

        /// <summary>
        /// Fallback for InjectPosition when none is stored. It is kept out of XML, so only the
        /// resolved InjectPosition is written there.
        /// </summary>
        [ServerConfigurableSetting()]
        [DefaultValue(2)]
        [XmlIgnore]
        public InjectTextPosition InjectPositionDefault { get; set; }

        bool _uploadMessageBodyModeEnforced;
        bool? _uploadMessageBodyModeEnforcedSpecified;

        [XmlIgnore]
        [ServerConfigurableSetting(SetDefaultValue = false)]
        public bool UploadMessageBodyModeEnforced
        {
            // An explicitly assigned value wins. Otherwise the _uploadMessageBodyModeEnforced
            // flag, which UploadMessageBodyMode's attribute names for tracking, decides. The
            // setter writes only the explicit value.
            get { return _uploadMessageBodyModeEnforcedSpecified ?? _uploadMessageBodyModeEnforced; }
            set { _uploadMessageBodyModeEnforcedSpecified = value; }
        }

        [ServerConfigurableSetting()]
        public bool DoNotUseSendKeysToPasteLink { get; set; }

        [ServerConfigurableSetting(
            "user/uploadMessageBodyMode",
            SetDefaultValue = false,
            TrackIsEnforcedVarName = nameof(_uploadMessageBodyModeEnforced))]
        [XmlIgnore]
        public UploadMessageBodyMode UploadMessageBodyMode { get; set; }

        [XmlElement(ElementName = nameof(UploadMessageBodyMode))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string UploadMessageBodyModeXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToXmlEnum(UploadMessageBodyMode);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<UploadMessageBodyMode>(value, v => UploadMessageBodyMode = v);
            }
        }

        [ServerConfigurableSetting("user/can_use_file_requests")]
        [XmlIgnore]
        public bool CanUseFileRequests { get; set; }

        [ServerConfigurableSetting(
            "user/message_limit_recipients",
            LegacyCompatibilityData = "30200|user/limit_recipient_domains")]
        public bool LimitRecipientsDomains { get; set; }

        const bool canSendToLocalUsersDefault = true;

        bool canSendToLocalUsers = canSendToLocalUsersDefault;

        [ServerConfigurableSetting(
            "user/message_can_send_to_local_users",
            LegacyCompatibilityData = "30200|can_send_to_local_users")]
        [DefaultValue(canSendToLocalUsersDefault)]
        public bool CanSendToLocalUsers
        {
            get { return canSendToLocalUsers; }
            set { canSendToLocalUsers = value; }
        }

        const bool EnableSendMessagesDefault = true;

        bool enableSendMessages = EnableSendMessagesDefault;

        [ServerConfigurableSetting(
            "user/can_use_messages",
            LegacyCompatibilityData = "30200|user/enable_send_messages")]
        [DefaultValue(EnableSendMessagesDefault)]
        public bool EnableSendMessages
        {
            get { return enableSendMessages; }
            set { enableSendMessages = value; }
        }

        [ServerConfigurableSetting("exchange/use_pr_smtp_address")]
        public bool UsePrimarySmtpAddressFirst { get; set; }

        [ServerConfigurableSetting()]
        public bool AlwaysShowExtendedRibbon { get; set; }

        [ServerConfigurableStringArraySetting(ValueSeparators = ",;")]
        public string[] DoNotCheckPaths { get; set; }

        /// <summary>
        /// Default blocked list of eight extensions, in lower case and without dots, the same form
        /// BlockedByExtension builds from each file.
        /// </summary>
        string[] _blockedExtensionsArray = new[] { "exe", "vbs", "pif", "scr", "bat", "cmd", "com", "cpl" };

        [ServerConfigurableStringArraySetting("user/blocked_extensions", ValueSeparators = ",; ")]
        public string[] BlockedExtensionsArray
        {
            // Returns a copy, so callers cannot change the stored list through it. The setter
            // stores the given array itself, and null is allowed and reads back as null.
            get { return Clone(_blockedExtensionsArray); }
            set { _blockedExtensionsArray = value; }
        }

        /// <summary>
        /// Shallow copy of the array; null passes through as null.
        /// </summary>
        static string[] Clone(string[] source)
        {
            if (source == null)
            {
                return null;
            }

            var clone = new string[source.Length];
            source.CopyTo(clone, 0);
            return clone;
        }

        /// <summary>
        /// Returns true as soon as the iterator yields once. Only the single path given is checked.
        /// </summary>
        public bool BlockedByExtension(string filePath)
        {
            foreach (var _ in BlockedByExtension(new[] { filePath }))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy: nothing runs until the result is enumerated, not even the FileProvider lookups,
        /// and both lists are read once at that point. With both lists empty or null, no path is
        /// yielded.
        /// </summary>
        public IEnumerable<string> BlockedByExtension(IEnumerable<string> filePaths)
        {
            var blockedExt = BlockedExtensionsArray;
            var allowedExt = AcceptedFileTypes;

            if ((blockedExt != null && blockedExt.Length != 0) || (allowedExt != null && allowedExt.Length != 0))
            {
                foreach (var file in filePaths)
                {
                    // Leading dots are removed and the text is lower-cased. A missing extension
                    // becomes an empty string, which is reported whenever an accepted list exists
                    // that does not contain it.
                    var ext = (FileProvider.GetFile(file).FileExtension ?? "").TrimStart('.').ToLower();

                    // Matching ignores case under the current culture. A path is yielded once when
                    // its extension is blocked and again when an accepted list exists without it,
                    // so one path can appear twice. Example: with accepted {"pdf"} and the default
                    // blocked list, report.exe is yielded twice and report.pdf not at all.
                    if (blockedExt != null && blockedExt.Length != 0
                        && blockedExt.FirstOrDefault(
                            s => string.Equals(s, ext, StringComparison.CurrentCultureIgnoreCase)) != null)
                    {
                        yield return file;
                    }

                    if (allowedExt != null && allowedExt.Length != 0
                        && allowedExt.FirstOrDefault(
                            s => string.Equals(s, ext, StringComparison.CurrentCultureIgnoreCase)) == null)
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Accepted extensions. When the list is non-empty, BlockedByExtension reports every path
        /// whose extension is not in it.
        /// </summary>
        [ServerConfigurableStringArraySetting(
            "user/limited_extensions",
            LegacyCompatibilityData = "30000|user/accepted_filetypes",
            ValueSeparators = ":|;, ")]
        public string[] AcceptedFileTypes { get; set; }

        [ServerConfigurableSetting()]
        public int MaxFileSizeExcludeFromUpload { get; set; }

        [ServerConfigurableSetting()]
        public bool WarnOnSendToDistributionList { get; set; }

        bool _autoUploadWhenSendEmailEnforced = false;

        /// <summary>
        /// Read-only view of the tracking field named by AutoUploadWhenSendEmail's attribute.
        /// </summary>
        public bool AutoUploadWhenSendEmailEnforced => _autoUploadWhenSendEmailEnforced;

        [ServerConfigurableSetting(
            TrackIsEnforcedVarName = nameof(_autoUploadWhenSendEmailEnforced),
            SetDefaultValue = false)]
        [XmlIgnore]
        public AutoUploadWhenSendEmail AutoUploadWhenSendEmail { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = nameof(AutoUploadWhenSendEmail))]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string AutoUploadWhenSendEmailXmlSerialized
        {
            get
            {
                return SharedSettingsData.ToXmlEnum(AutoUploadWhenSendEmail);
            }

            set
            {
                SharedSettingsData.FromXmlEnum<AutoUploadWhenSendEmail>(value, v => AutoUploadWhenSendEmail = v);
            }
        }

        /// <summary>
        /// Tracking fields named by the two threshold properties' attributes; read-only properties
        /// below expose them.
        /// </summary>
        bool _autoUploadWhenSendThresholdAutoSendKbEnforced = false;
        bool _autoUploadWhenSendThresholdDisplayKbEnforced = false;

        public bool AutoUploadWhenSendThresholdDisplayKbEnforced =>
            _autoUploadWhenSendThresholdDisplayKbEnforced;

        /// <summary>
        /// Thresholds are in KB. ResolveAutoUploadOption multiplies them by 1024, treats 0 as no
        /// threshold, and never matches a negative value.
        /// </summary>
        [ServerConfigurableSetting(
            TrackIsEnforcedVarName = nameof(_autoUploadWhenSendThresholdDisplayKbEnforced),
            SetDefaultValue = false)]
        [DefaultValue(1024)]
        public int AutoUploadWhenSendThresholdDisplayKb { get; set; }

        public bool AutoUploadWhenSendThresholdAutoSendKbEnforced =>
            _autoUploadWhenSendThresholdAutoSendKbEnforced;

        [ServerConfigurableSetting(
            TrackIsEnforcedVarName = nameof(_autoUploadWhenSendThresholdAutoSendKbEnforced),
            SetDefaultValue = false)]
        [DefaultValue(10240)]
        public int AutoUploadWhenSendThresholdAutoSendKb { get; set; }

        /// <summary>
        /// Decides what to do on send by offering byte thresholds to checkFileLength, up to three
        /// times, and taking the first rule that passes. A null callback throws before any
        /// threshold is computed.
        /// </summary>
        public AutoUploadWhenSendEmail ResolveAutoUploadOption(Func<long,bool> checkFileLength)
        {
            if (checkFileLength == null)
            {
                throw new ArgumentNullException(nameof(checkFileLength));
            }

            var anyUpload = ResolveAutoUpload();

            // The general auto-upload threshold is checked first. No threshold, or true from the
            // callback, allows auto-upload whatever AutoUploadWhenSendEmail says.
            if (anyUpload <= 0 /* auto upload with no threshold */ || checkFileLength(anyUpload))
            {
                return AutoUploadWhenSendEmail.AllowAutoUpload;
            }

            // In AllowAutoUpload mode a second, send-time threshold applies. If it fails, the mode
            // still falls through to the display-form check below.
            if (AutoUploadWhenSendEmail == AutoUploadWhenSendEmail.AllowAutoUpload)
            {
                if (AutoUploadWhenSendThresholdAutoSendKb == 0)
                {
                    return AutoUploadWhenSendEmail.AllowAutoUpload;
                }

                if (AutoUploadWhenSendThresholdAutoSendKb > 0 && checkFileLength(AutoUploadWhenSendThresholdAutoSendKb * 1024L))
                {
                    return AutoUploadWhenSendEmail.AllowAutoUpload;
                }
            }

            // Any mode other than NoAction may show the form. Example: a general threshold of 20
            // MB, auto-send at 10 MB, display at 1 MB, and a callback that answers true only up to
            // 5 MB. The first two checks fail, and the result is AllowDisplayForm.
            if (AutoUploadWhenSendEmail != AutoUploadWhenSendEmail.NoAction)
            {
                if (AutoUploadWhenSendThresholdDisplayKb == 0)
                {
                    return AutoUploadWhenSendEmail.AllowDisplayForm;
                }

                if (AutoUploadWhenSendThresholdDisplayKb > 0 && checkFileLength(AutoUploadWhenSendThresholdDisplayKb * 1024L))
                {
                    return AutoUploadWhenSendEmail.AllowDisplayForm;
                }
            }

            return AutoUploadWhenSendEmail.NoAction;
        }

        /// <summary>
        /// Reads through the injected Settings provider on each access.
        /// </summary>
        public bool IsVerboseSettingsEnabled => this.Settings.IsVerboseSettingsEnabled();

        [ServerConfigurableSetting()]
        public bool NoSamlLogout { get; set; }

        [ServerConfigurableSetting()]
        public string SamlLogoutHtmlDetectPattern { get; set; }
            
        [ServerConfigurableSetting]
        public string TraceLevel { get; set; }

        #endregion
    }
}
