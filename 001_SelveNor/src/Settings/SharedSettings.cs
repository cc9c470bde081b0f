/*
 * Holds the client's policy values and turns them into effective settings. It reads connection
 * data from its base class, and server-configurable values arrive through properties marked with
 * setting attributes. Most values live in private fields that start at a named constant. Getters
 * swap in defaults for null, zero or negative values, and the Resolved members combine a narrow
 * policy with a broader setting, a cap, or the server version number. The server version number is
 * shared state: feature checks, chunk length and the file-link password default all depend on it.
 * The injected Settings and FileProvider must be assigned before the members that use them are
 * called.
 */
namespace SelveNor.Settings
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Xml.Serialization;

	using static System.FormattableString;

    /// <summary>
    /// The class serves as its own request-settings object and email-inject settings. Policy
    /// properties sit next to the serializable connection fields it inherits, and most enum
    /// properties are XmlIgnore with a string twin that carries them in XML.
    /// </summary>
    public sealed class SharedSettings : SharedSettingsData, ISelveNorServiceRequestSettings, ISelveNorServiceRequestSettingsData, IEmailInjectSettings
    {
        /// <summary>
        /// Tri-state visibility override shared by each Hide/OverrideVisibility property pair. An
        /// explicit true always beats a hide request, in either order. Setting HideValue true first
        /// stores false, and a later OverrideValue true overwrites it. Setting OverrideValue true
        /// first makes a later HideValue true a no-op.
        /// </summary>
        private class OverrideVisibility
        {
            private bool? overrideValue;

            public bool? OverrideValue
            {
                get => this.overrideValue;
                // A null assignment is ignored. Once a bool is stored it can only be replaced by
                // the other bool or cleared through Reset.
                set
                {
                    if (value != null)
                    {
                        this.overrideValue = value;
                    }
                }
            }

            /// <summary>
            /// Reset is the only way back to the unset state, because the OverrideValue setter
            /// drops nulls.
            /// </summary>
            public void Reset()
            {
                this.overrideValue = null;
            }

            /// <summary>
            /// Maps the override to a hide flag: unset gives false (shown), true gives false, and
            /// false gives true (hidden).
            /// </summary>
            public bool HideValue
            {
                get
                {
                    if (this.OverrideValue.HasValue)
                    {
                        return !this.OverrideValue.Value;
                    }

                    return false;
                }

                // Only a true request has an effect, and only while nothing is stored yet.
                // Assigning false never un-hides a button that was hidden earlier.
                set
                {
                    if (value)
                    {
                        if (!this.OverrideValue.HasValue)
                        {
                            this.OverrideValue = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The field starts at the same constant that OverrideAttachFileDialog advertises through
        /// its DefaultValue attribute, so a new instance and the attribute agree.
        /// </summary>
        private const int overrideAttachFileDialogDefault = 2;
        private int overrideAttachFileDialog = overrideAttachFileDialogDefault;
        /// <summary>
        /// Each of these ten helpers backs one public HideX/OverrideVisibilityX pair further down,
        /// so both properties of a pair read and write the same state.
        /// </summary>
        private readonly OverrideVisibility overrideVisibilityButtonOptions = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityAttachFile = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityAttachFolder = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityAttachAll = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityResend = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilitySecureSend = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityFileRequest = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityFileLink = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityManualAttachAll = new OverrideVisibility();
        private readonly OverrideVisibility overrideVisibilityExtendedRibbon = new OverrideVisibility();
        private bool allowChangeExpiration = true;
        private const bool allowChangeExpirationDefault = true;
        private bool allowChangeSecureOptions = true;
        private const bool allowChangeSecureOptionsDefault = true;

        /// <summary>
        /// Initialised from its constant so a freshly constructed object already matches the
        /// DefaultValue attribute. The const may be declared below because constants are resolved
        /// at compile time.
        /// </summary>
        [ServerConfigurableSetting]
        [DefaultValue(RememberLastBrowsedFolderDefault)]
        public bool RememberLastBrowsedFolder { get; set; } = RememberLastBrowsedFolderDefault;

        private const bool RememberLastBrowsedFolderDefault = true;

        /// <summary>
        /// Each permission field below follows the same pattern: a backing field initialised from a
        /// Default constant that is also named in the property's DefaultValue attribute. A change
        /// to one constant therefore moves both the runtime default and the advertised default.
        /// </summary>
        private bool canUseSpecifiedRecipients = true;
        private const bool canUseSpecifiedRecipientsDefault = true;
        private bool canUseSpecifiedRecipientsAndLocal = canUseSpecifiedRecipientsAndLocalDefault;

        private const bool canUseSpecifiedRecipientsAndLocalDefault = true;
        private bool canUseAnyoneWithAuthentication = canUseAnyoneWithAuthenticationDefault;

        private const bool canUseAnyoneWithAuthenticationDefault = true;
        private bool canUseSpecifiedRecipientsAndDomains = canUseSpecifiedRecipientsAndDomainsDefault;

        private const bool canUseSpecifiedRecipientsAndDomainsDefault = false;
        private bool canUseAnyone = canUseAnyoneDefault;
        private const bool canUseAnyoneDefault = true;

        /// <summary>
        /// This is in fact a computed value:
        /// _languageEnforced is the actual enforcement, but <see cref="LanguageIdEnforced"/> will only return
        /// <value>true</value> if there is a value for <see cref="LanguageId"/>, and if this policy has been
        /// enforced in xml or by setting the <see cref="_languageEnforced"/> directly).
        /// </summary>
        private bool _languageEnforced;

        /// <summary>
        /// Backs DisallowChangeLanguageId, which starts true. It is one of the three conditions
        /// LanguageIdEnforced requires.
        /// </summary>
        private bool languageIdEnforced = languageIdEnforcedDefault;
        private const bool languageIdEnforcedDefault = true;
        /// <summary>
        /// These three arrays stay null until assigned; their getters then return a built-in
        /// default instead of null.
        /// </summary>
        private string[] neverInlineExtensions;
        private string[] alwaysUploadAttachmentsRegexes;
        private string[] signatureImageRegexes;
        /// <summary>
        /// Split on each read through DefaultMessageArray, so callers never share or mutate a
        /// stored copy of the default list.
        /// </summary>
        private const string DefaultLanguages = "en,es,fr,de,is,it,nl,ru,sv";

        /// <summary>
        /// Lazily yields the configured or default language list, then LanguageId if it is
        /// non-empty. LanguageId is appended even when the list already contains it, so consumers
        /// may see it twice.
        /// </summary>
        public IEnumerable<string> AllLanguages
        {
            get
            {
                foreach (var lang in this.Languages)
                {
                    yield return lang;
                }

                if (!string.IsNullOrEmpty(this.LanguageId))
                {
                    yield return this.LanguageId;
                }
            }
        }

        /// <summary>
        /// Null means "use the default list"; the Languages getter substitutes DefaultMessageArray.
        /// </summary>
        private string[] languages;

        private const bool showButtonAttachFolderDefault = true;
        private bool showButtonAttachFolder = showButtonAttachFolderDefault;
        private const bool apiEnableSecureSendDefault = true;
        private bool apiEnableSecureSend = apiEnableSecureSendDefault;
        private const bool apiEnablePrivateMessageDefault = false;
        private bool apiEnablePrivateMessage = apiEnablePrivateMessageDefault;
        private const bool apiCanChangePrivateMessageDefault = true;
        private bool apiCanChangePrivateMessage = apiCanChangePrivateMessageDefault;
        private const bool apiDefaultPrivateMessageDefault = false;
        private bool apiDefaultPrivateMessage = apiDefaultPrivateMessageDefault;
        /// <summary>
        /// Starts at the enum's zero value until a policy or XML sets it.
        /// PrivateMessageModeResolved and EnableOnlyPrivateMessageWithPlugin both read it.
        /// </summary>
        private PrivateMessageMode _privateMessageMode;
        private const bool canUseFileLinksDefault = true;
        private bool canUseFileLinks = canUseFileLinksDefault;
        private const bool disableSetDownloadCountDefault = false;
        private bool disableSetDownloadCount = disableSetDownloadCountDefault;
        /// <summary>
        /// Zero or negative is treated as no limit configured, and AgentMaxFilesToDrop then reports
        /// 999.
        /// </summary>
        private int _maxFilesToDrop;
        /// <summary>
        /// Nullable on purpose: AgentKeepSelectedFilesVisibleAfterEnforced is true exactly when
        /// this holds a value, whatever that value is.
        /// </summary>
        private int? agentKeepSelectedFilesVisibleSeconds;
        /// <summary>
        /// Null falls back to ten seconds in AgentKeepSelectedFilesVisibleAfter. The XML setter
        /// resets it to null when the text cannot be parsed.
        /// </summary>
        private TimeSpan? _keepSelectedFilesVisibleAfter;
        /// <summary>
        /// The invariant "c" TimeSpan format, for example "00:00:10" for ten seconds, is used both
        /// to write and to parse the XML element.
        /// </summary>
        private const string TimespanFormat = "c";

        /// <summary>
        /// The same path appears in the setting attribute on ServerVersionSequenceNumber.
        /// </summary>
        public const string VersionNumericXPath = "user/version_numeric";
        /// <summary>
        /// Any stored version of zero or less reads as this value, and IsLegacyVersion compares
        /// against it, so an unknown version is treated as current.
        /// </summary>
        private const int maxServerVersionNumber = 37000;

        private int serverVersionNumber;
        /// <summary>
        /// Fallback for DefaultDaysExpiration when the stored value is zero or negative.
        /// MaxDateExpiration can still lower it.
        /// </summary>
        private const int DEF_DAYS = 14;
        private int defaultDaysExpiration = DEF_DAYS;
        private int maxExpirationDownloadCount;
        /// <summary>
        /// Zero or negative means "derive from MaxMbSize" in the MaxFileSizeInBytes getter.
        /// </summary>
        private long maxFileSizeInBytes;
        private bool autoUploadAnySize;
        /// <summary>
        /// Auto-upload sizes of this value or below count as unset in ResolveAutoUpload and are
        /// replaced by DefaultAutoUploadKb (10240 KB).
        /// </summary>
        private const int MinAutoUploadKb = 500;
        private const int DefaultAutoUploadKb = 10240;
        private const bool autoUploadOnMeetingsDefault = true;
        private bool autoUploadOnMeetings = autoUploadOnMeetingsDefault;
        /// <summary>
        /// Nullable so an absent local policy can be told apart from an explicit zero. The
        /// AutoUploadInKb getter consults it only when the user value is zero or negative.
        /// </summary>
        private int? _autoUploadInKbLocalPolicy;
        /// <summary>
        /// The user's own size. Zero means "follow the enforced or local policy", which is what the
        /// AutoUploadInKb setter stores when the user picks the enforced value.
        /// </summary>
        private int _autoUploadInKb;
        /// <summary>
        /// Named by TrackIsEnforcedVarName on AutoUploadInKbAuto. When set, the AutoUploadInKb
        /// getter prefers the server size over the local policy.
        /// </summary>
        private bool _autoUploadSizeEnforced;
        /// <summary>
        /// Default chunk size in megabytes. ChunkLengthToUpload turns it into 104,857,600 bytes.
        /// </summary>
        private const int DEFAULT_CHUNK_MB = 100;

        /// <summary>
        /// The secure options.
        /// </summary>
        private SecureOption? _secureOptions;

        /// <summary>
        /// The secure dl.
        /// </summary>
        private bool _secureDl = true;

        /// <summary>
        /// Named by TrackIsEnforcedVarName on InjectPosition and also exposed directly through
        /// InjectPositionEnforced.
        /// </summary>
        private bool _injectPositionEnforced;

        private InjectTextPosition? injectPosition;

        /// <summary>
        /// Named by TrackIsEnforcedVarName on UploadMessageBodyMode. It is read only when
        /// _uploadMessageBodyModeEnforcedSpecified is null.
        /// </summary>
        private bool _uploadMessageBodyModeEnforced;

        /// <summary>
        /// Holds a value only after the UploadMessageBodyModeEnforced setter runs. From then on it
        /// overrides the tracked flag in the getter.
        /// </summary>
        private bool? _uploadMessageBodyModeEnforcedSpecified;

        private const bool canSendToLocalUsersDefault = true;
        private bool canSendToLocalUsers = canSendToLocalUsersDefault;

        private const bool EnableSendMessagesDefault = true;
        private bool enableSendMessages = EnableSendMessagesDefault;

        /// <summary>
        /// Built-in block list used until BlockedExtensionsArray is assigned. The setter replaces
        /// the whole array, so a server list does not add to these eight entries.
        /// </summary>
        private string[] _blockedExtensionsArray = new[]
            {
                "exe", "vbs", "pif", "scr", "bat", "cmd", "com", "cpl"
            };

        /// <summary>
        /// These three flags are named by TrackIsEnforcedVarName on the auto-upload-when-send
        /// properties below. They are read by the matching Enforced properties and by
        /// AutoUploadOptionsAreAllEnforced.
        /// </summary>
        private bool _autoUploadWhenSendThresholdAutoSendKbEnforced;

        private bool _autoUploadWhenSendThresholdDisplayKbEnforced;

        private bool _autoUploadWhenSendEmailEnforced;

        public SharedSettings()
        {
        }

        /// <summary>
        /// Exposes this same instance through the narrower request-settings interface; no copy is
        /// made.
        /// </summary>
        public ISelveNorServiceRequestSettings RequestSettings => this;

        /// <summary>
        /// Copies only the four connection fields. Policy values already on this instance are left
        /// untouched, and a null source throws before anything is written.
        /// </summary>
        public void Import(ISelveNorServiceRequestSettingsData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            this.DefaultBaseUrl = data.DefaultBaseUrl;
            this.PersistedApiKey = data.PersistedApiKey;
            this.UserName = data.UserName;
            this.OnetimeApiKey = data.OnetimeApiKey;
        }

        /// <summary>
        /// Returns a new base-class object holding only the five connection and storage fields. It
        /// copies XmlPersistedApiKey rather than PersistedApiKey, so the clone carries the form
        /// used for XML. No policy value is copied.
        /// </summary>
        public SharedSettingsData CloneSerializablePart()
        {
            return new SharedSettingsData
                       {
                           DefaultBaseUrl = this.DefaultBaseUrl,
                           XmlPersistedApiKey = this.XmlPersistedApiKey,
                           UserName = this.UserName,
                           OnetimeApiKey = this.OnetimeApiKey,
                           ApiKeyStorage = this.ApiKeyStorage
                       };
        }

        /// <summary>
        /// Injected dependency. IsFeatureEnabled checks it for null, but IsVerboseSettingsEnabled
        /// dereferences it directly.
        /// </summary>
        [XmlIgnore]
        [DependencyInjection]
        public ISharedSettingsValueProvider Settings { get; set; }

        /// <summary>
        /// Injected dependency. BlockedByExtension calls it for every path without a null check, so
        /// it must be assigned before any extension is checked.
        /// </summary>
        [XmlIgnore]
        [DependencyInjection]
        public Fta.ILocalFileProvider FileProvider { get; set; }

        [ServerConfigurableSetting]
        public string InsertFileRequestTemplate { get; set; }

        /// <summary>
        /// Builds a new array on every access, so the Languages getter never hands out a shared
        /// default that a caller could modify.
        /// </summary>
        private static string[] DefaultMessageArray => DefaultLanguages.Split(',');

        [ServerConfigurableStringArraySetting("Languages", ValueSeparators = ",;")]
        [DefaultValue(DefaultLanguages)]
        public string[] Languages
        {
            // Null reads as the default list: en, es, fr, de, is, it, nl, ru, sv.
            get => this.languages ?? DefaultMessageArray;
            set
            {
                // Null is stored as is, which restores the default list on the next read.
                if (value == null)
                {
                    this.languages = value;
                    return;
                }

                // An "*" entry is expanded in place into the default languages not already listed.
                // For example {"pl","*","en"} becomes pl, es, fr, de, is, it, nl, ru, sv, en.
                // Defaults are inserted in reverse at the asterisk's index, so they keep their
                // original order, and "en" is skipped because it is already present.
                var indexOfAsterisk = Array.IndexOf(value, "*");
                if (indexOfAsterisk >= 0)
                {
                    var list = new List<string>(value);
                    list.RemoveAt(indexOfAsterisk);
                    // The set is seeded from the raw input, so listed languages are not inserted
                    // again. Only the first "*" index is replaced.
                    var hashSet = new HashSet<string>(value);
                    foreach (var lang2 in DefaultMessageArray.Reverse())
                    {
                        if (hashSet.Add(lang2))
                        {
                            list.Insert(indexOfAsterisk, lang2);
                        }
                    }

                    this.languages = list.ToArray();
                    return;
                }

                this.languages = value;
            }
        }

        [ServerConfigurableSetting("outlook/OverrideAttachFileDialog")]
        [DefaultValue(overrideAttachFileDialogDefault)]
        public int OverrideAttachFileDialog
        {
            get => this.overrideAttachFileDialog;
            set
            {
                this.overrideAttachFileDialog = value;
            }
        }

        /// <summary>
        /// Each Hide/OverrideVisibility pair below reads and writes one OverrideVisibility helper.
        /// See that class for how a hide request and an explicit override combine.
        /// </summary>
        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonOptions
        {
            get => this.overrideVisibilityButtonOptions.HideValue;
            set => this.overrideVisibilityButtonOptions.HideValue = value;
        }

        /// <summary>
        /// Null written here is ignored by the helper and does not clear an earlier value.
        /// </summary>
        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityButtonOptions
        {
            get => this.overrideVisibilityButtonOptions.OverrideValue;
            set => this.overrideVisibilityButtonOptions.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonAttachFile
        {
            get => this.overrideVisibilityAttachFile.HideValue;
            set => this.overrideVisibilityAttachFile.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityAttachFile
        {
            get => this.overrideVisibilityAttachFile.OverrideValue;
            set => this.overrideVisibilityAttachFile.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonAttachFolder
        {
            get => this.overrideVisibilityAttachFolder.HideValue;
            set => this.overrideVisibilityAttachFolder.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]

        public bool? OverrideVisibilityAttachFolder
        {
            get => this.overrideVisibilityAttachFolder.OverrideValue;
            set => this.overrideVisibilityAttachFolder.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonAttachAll
        {
            get => this.overrideVisibilityAttachAll.HideValue;
            set => this.overrideVisibilityAttachAll.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityAttachAll
        {
            get => this.overrideVisibilityAttachAll.OverrideValue;
            set => this.overrideVisibilityAttachAll.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonResend
        {
            get => this.overrideVisibilityResend.HideValue;
            set => this.overrideVisibilityResend.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityResend
        {
            get => this.overrideVisibilityResend.OverrideValue;
            set => this.overrideVisibilityResend.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonSecureSend
        {
            get => this.overrideVisibilitySecureSend.HideValue;
            set => this.overrideVisibilitySecureSend.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilitySecureSend
        {
            get => this.overrideVisibilitySecureSend.OverrideValue;
            set => this.overrideVisibilitySecureSend.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonFileRequest
        {
            get => this.overrideVisibilityFileRequest.HideValue;
            set => this.overrideVisibilityFileRequest.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityFileRequest
        {
            get => this.overrideVisibilityFileRequest.OverrideValue;
            set => this.overrideVisibilityFileRequest.OverrideValue = value;
        }

        /// <summary>
        /// Same pairing as the other buttons, with the two properties declared in reverse order.
        /// Both go through overrideVisibilityFileLink.
        /// </summary>
        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityFileLink
        {
            get => this.overrideVisibilityFileLink.OverrideValue;
            set => this.overrideVisibilityFileLink.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideButtonFileLink
        {
            get => this.overrideVisibilityFileLink.HideValue;
            set => this.overrideVisibilityFileLink.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideManualOverrideAttachAll
        {
            get => this.overrideVisibilityManualAttachAll.HideValue;
            set => this.overrideVisibilityManualAttachAll.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityManualAttachAll
        {
            get => this.overrideVisibilityManualAttachAll.OverrideValue;
            set => this.overrideVisibilityManualAttachAll.OverrideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool HideExtendedRibbon
        {
            get => this.overrideVisibilityExtendedRibbon.HideValue;
            set => this.overrideVisibilityExtendedRibbon.HideValue = value;
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool? OverrideVisibilityExtendedRibbon
        {
            get => this.overrideVisibilityExtendedRibbon.OverrideValue;
            set => this.overrideVisibilityExtendedRibbon.OverrideValue = value;
        }

        /// <summary>
        /// The same backing field is also the fallback for FileLinkCanChangeExpirationResolved when
        /// no file-link policy exists.
        /// </summary>
        [ServerConfigurableSetting("user/message_can_change_expiration", LegacyCompatibilityData = "30201|user/change_expiration")]
        [DefaultValue(allowChangeExpirationDefault)]
        public bool AllowChangeAttachmentDateExpiration
        {
            get => this.allowChangeExpiration;
            set
            {
                this.allowChangeExpiration = value;
            }
        }

        /// <summary>
        /// Also the fallback for FileLinkCanChangeRequireAuthenticationResolved when no file-link
        /// policy is set.
        /// </summary>
        [ServerConfigurableSetting("user/message_can_change_authorization", LegacyCompatibilityData = "30500|user/allow_users_to_change_authorization")]
        [DefaultValue(allowChangeSecureOptionsDefault)]
        public bool AllowChangeSecureOptions
        {
            get => this.allowChangeSecureOptions;
            set
            {
                this.allowChangeSecureOptions = value;
            }
        }

        [ServerConfigurableSetting]
        public string DefaultBrowseFilesFolder { get; set; }

        [ServerConfigurableSetting("user/message_can_use_specified_recipients", LegacyCompatibilityData = "30200|user/can_use_specified_recipients")]
        [DefaultValue(canUseSpecifiedRecipientsDefault)]
        public bool CanUseSpecifiedRecipients
        {
            get => this.canUseSpecifiedRecipients;
            set
            {
                this.canUseSpecifiedRecipients = value;
            }
        }

        [ServerConfigurableSetting("user/message_can_use_specified_recipients_and_local", LegacyCompatibilityData = "30200|user/can_use_specified_recipients_and_local")]
        [DefaultValue(canUseSpecifiedRecipientsAndLocalDefault)]
        public bool CanUseSpecifiedRecipientsAndLocal
        {
            get => this.canUseSpecifiedRecipientsAndLocal;
            set
            {
                this.canUseSpecifiedRecipientsAndLocal = value;
            }
        }

        [ServerConfigurableSetting("user/message_can_use_anyone_with_auth", LegacyCompatibilityData = "30200|user/can_use_anyone_with_auth")]
        [DefaultValue(canUseAnyoneWithAuthenticationDefault)]
        public bool CanUseAnyoneWithAuthentication
        {
            get => this.canUseAnyoneWithAuthentication;
            set
            {
                this.canUseAnyoneWithAuthentication = value;
            }
        }

        [ServerConfigurableSetting("user/message_can_use_specified_recipients_and_domains")]
        [DefaultValue(canUseSpecifiedRecipientsAndDomainsDefault)]
        public bool CanUseSpecifiedRecipientsAndDomains
        {
            get => this.canUseSpecifiedRecipientsAndDomains;
            set
            {
                this.canUseSpecifiedRecipientsAndDomains = value;
            }
        }

        [ServerConfigurableSetting("user/message_can_use_anyone", LegacyCompatibilityData = "30200|user/can_use_anyone")]
        [DefaultValue(canUseAnyoneDefault)]
        public bool CanUseAnyone
        {
            get => this.canUseAnyone;
            set
            {
                this.canUseAnyone = value;
            }
        }

        [XmlIgnore]
        public bool LanguageIdEnforced
        {
            // True only when all three hold: the enforcement flag is set, LanguageId is non-empty,
            // and DisallowChangeLanguageId is true. Writing true therefore has no effect while
            // LanguageId is empty.
            get => this._languageEnforced && !string.IsNullOrEmpty(this.LanguageId) && this.DisallowChangeLanguageId;
            set => this._languageEnforced = value;
        }

        /// <summary>
        /// The server setting named "LanguageIdEnforced" lands here, not on the LanguageIdEnforced
        /// property. LanguageIdEnforced then combines it with _languageEnforced.
        /// </summary>
        [ServerConfigurableSetting("LanguageIdEnforced")]
        [DefaultValue(languageIdEnforcedDefault)]
        [XmlIgnore]
        public bool DisallowChangeLanguageId
        {
            get => this.languageIdEnforced;
            set
            {
                this.languageIdEnforced = value;
            }
        }

        /// <summary>
        /// TrackIsEnforcedVarName names _languageEnforced, the flag LanguageIdEnforced reads. The
        /// XML element is spelled "LanguageID".
        /// </summary>
        [ServerConfigurableSetting("ForceLanguageId", TrackIsEnforcedVarName = "_languageEnforced", SetDefaultValue = false)]
        [XmlElement(ElementName = "LanguageID")]
        public string LanguageId { get; set; }

        /// <summary>
        /// Unlike the arrays below, these two have no fallback getter and stay null until set.
        /// </summary>
        [ServerConfigurableStringArraySetting("AutoUploadRuleExcludeDomains", ValueSeparators = ";,")]
        public string[] AutoUploadRuleExcludeDomains { get; set; }

        [ServerConfigurableStringArraySetting("AutoUploadRuleIncludeDomains", ValueSeparators = ";,")]
        public string[] AutoUploadRuleIncludeDomains { get; set; }

        [ServerConfigurableStringArraySetting("NeverInlineFileExtensions", ValueSeparators = ",;")]
        [DefaultValue("PDF,ZIP")]
        public string[] NeverInlineFileExtensions
        {
            // Falls back to a new PDF/ZIP array on each read when nothing is stored.
            get => this.neverInlineExtensions ?? new[] { "PDF", "ZIP" };
            set
            {
                this.neverInlineExtensions = value;
            }
        }

        [ServerConfigurableStringArraySetting("AlwaysUploadAttachmentsRegexes", ValueSeparators = ",;")]
        [DefaultValue("")]
        public string[] AlwaysUploadAttachmentsRegexes
        {
            // Null reads as a new empty array, so callers can iterate without a null check.
            get => this.alwaysUploadAttachmentsRegexes ?? new string[0];
            set
            {
                this.alwaysUploadAttachmentsRegexes = value;
            }
        }

        [ServerConfigurableStringArraySetting("SignatureImageRegexes", ValueSeparators = ",;")]
        [DefaultValue("")]
        public string[] SignatureImageRegexes
        {
            get => this.signatureImageRegexes ?? new string[0];
            set
            {
                this.signatureImageRegexes = value;
            }
        }

        /// <summary>
        /// How to automatically upload attachments
        /// </summary>
        [ServerConfigurableSetting("AutoUploadRuleMode")]
        [DefaultValue(AutoUploadRuleMode.Size)]
        [XmlIgnore]
        public AutoUploadRuleMode AutoUploadRuleMode { get; set; }

        /// <summary>
        /// String form of AutoUploadRuleMode for XML. The enum property itself is XmlIgnore, so
        /// this element is what persists it.
        /// </summary>
        [XmlElement(ElementName = "AutoUploadRuleMode")]
        public string AutoUploadRuleModeXmlSerialized
        {
            get => ToXmlEnum(this.AutoUploadRuleMode);
            set => FromXmlEnum<AutoUploadRuleMode>(value, v => this.AutoUploadRuleMode = v);
        }

        /// <summary>
        /// Converts message to html format as early as possible for better injection
        /// </summary>
        [ServerConfigurableSetting]
        [DefaultValue(true)]
        public bool EarlyConvertMessageToHtml { get; set; }

        [ServerConfigurableSetting]
        [DefaultValue(false)]
        public bool DoNotRequireToRecipientsOnSecureSend { get; set; }

        [ServerConfigurableSetting("user/client_can_send_folders", LegacyCompatibilityData = "30200|user/enable_send_folders")]
        [DefaultValue(showButtonAttachFolderDefault)]
        public bool ShowButtonAttachFolder
        {
            get => this.showButtonAttachFolder;
            set => this.showButtonAttachFolder = value;
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/api_enable_secure_send")]
        [DefaultValue(apiEnableSecureSendDefault)]
        public bool ApiEnableSecureSend
        {
            get => this.apiEnableSecureSend;
            set
            {
                this.apiEnableSecureSend = value;
            }
        }

        [ServerConfigurableSetting("user/can_change_private_message", LegacyCompatibilityData = "30000|user/enable_private_message")]
        [DefaultValue(apiEnablePrivateMessageDefault)]
        [XmlIgnore]
        public bool ApiEnablePrivateMessage
        {
            get => this.apiEnablePrivateMessage;
            set
            {
                this.apiEnablePrivateMessage = value;
            }
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/message_can_change_private_message", LegacyCompatibilityData = "30200|user/can_change_private_message")]
        [DefaultValue(apiCanChangePrivateMessageDefault)]
        public bool ApiCanChangePrivateMessage
        {
            get => this.apiCanChangePrivateMessage;
            set
            {
                this.apiCanChangePrivateMessage = value;
            }
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/message_default_private_message", LegacyCompatibilityData = "30200|user/default_private_message")]
        [DefaultValue(apiDefaultPrivateMessageDefault)]
        public bool ApiDefaultPrivateMessage
        {
            get => this.apiDefaultPrivateMessage;
            set
            {
                this.apiDefaultPrivateMessage = value;
            }
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public PrivateMessageMode PrivateMessageMode
        {
            get => this._privateMessageMode;
            set => this._privateMessageMode = value;
        }

        /// <summary>
        /// The UseServer mode is reported as UseMsgWithInlineAttachments; every other mode passes
        /// through unchanged.
        /// </summary>
        public PrivateMessageMode PrivateMessageModeResolved
        {
            get
            {
                var mode = this.PrivateMessageMode;

                switch (mode)
                {
                    case PrivateMessageMode.UseServer:
                        return PrivateMessageMode.UseMsgWithInlineAttachments;
                    default:
                        return mode;
                }
            }
        }

        /// <summary>
        /// XML-only string twin of PrivateMessageMode. It is hidden from editors because code
        /// should use the enum property.
        /// </summary>
        [XmlElement(ElementName = "PrivateMessageMode")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string PrivateMessageModeXmlSerialized
        {
            get => ToXmlEnum(this.PrivateMessageMode);
            set => FromXmlEnum<PrivateMessageMode>(value, v => this.PrivateMessageMode = v);
        }

        [ServerConfigurableSetting("user/can_use_filelinks")]
        [DefaultValue(canUseFileLinksDefault)]
        public bool CanUseFileLinks
        {
            get => this.canUseFileLinks;
            set
            {
                this.canUseFileLinks = value;
            }
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/filelink_default_require_authentication")]
        public bool? FileLinkDefaultRequireAuthenticationPolicy { get; set; }

        /// <summary>
        /// Without a file-link policy, authentication is required whenever DefaultSecureOptions
        /// differs from the enum's zero value.
        /// </summary>
        public bool FileLinkDefaultRequireAuthenticationResolved => this.FileLinkDefaultRequireAuthenticationPolicy.GetValueOrDefault(this.DefaultSecureOptions != 0);

        [XmlIgnore]
        [ServerConfigurableSetting("user/filelink_can_change_require_authentication")]
        public bool? FileLinkCanChangeRequireAuthenticationPolicy { get; set; }

        /// <summary>
        /// A file-link-specific policy wins. When it is null, the general AllowChangeSecureOptions
        /// value applies.
        /// </summary>
        public bool FileLinkCanChangeRequireAuthenticationResolved => this.FileLinkCanChangeRequireAuthenticationPolicy ?? this.AllowChangeSecureOptions;

        [XmlIgnore]
        [ServerConfigurableSetting("user/filelink_can_change_expiration")]
        public bool? FileLinkCanChangeExpirationPolicy { get; set; }

        /// <summary>
        /// A null file-link policy falls back to AllowChangeAttachmentDateExpiration.
        /// </summary>
        public bool FileLinkCanChangeExpirationResolved => this.FileLinkCanChangeExpirationPolicy ?? this.AllowChangeAttachmentDateExpiration;

        [XmlIgnore]
        [ServerConfigurableSetting("user/filelink_default_expiration")]
        public int? FileLinkDefaultExpirationDaysPolicy { get; set; }

        public int FileLinkDefaultExpirationDaysResolved
        {
            get
            {
                // Starts from the file-link policy or, when that is null, DefaultDaysExpiration,
                // which has already been capped by MaxDateExpiration.
                var expire = this.FileLinkDefaultExpirationDaysPolicy ?? this.DefaultDaysExpiration;
                var exp = this.FileLinkMaxExpirationDaysResolved;
                // Caps the result by the resolved maximum. For example, policy 30 with a file-link
                // maximum of 7 returns 7. With no maximum from either source the start value is
                // returned unchanged.
                if (exp != null && exp.Value < expire)
                {
                    return exp.Value;
                }

                return expire;
            }
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/filelink_max_expiration")]
        public int? FileLinkMaxExpirationDaysPolicy { get; set; }

        /// <summary>
        /// The file-link maximum wins; otherwise the general MaxDateExpiration applies. Null means
        /// no cap.
        /// </summary>
        public int? FileLinkMaxExpirationDaysResolved => this.FileLinkMaxExpirationDaysPolicy ?? this.MaxDateExpiration;

        [ServerConfigurableSetting]
        public bool? EnablePasswordOnFileLink { get; set; }

        /// <summary>
        /// An explicit policy wins. Otherwise passwords are enabled from server version 30305 up,
        /// which includes an unknown version because that reads as 37000.
        /// </summary>
        public bool EnablePasswordOnFileLinkResolved => this.EnablePasswordOnFileLink ?? (this.ServerVersionSequenceNumber >= 30305);

        [ServerConfigurableSetting("user/default_sender_alias")]
        public string DefaultSenderAlias { get; set; }

        [ServerConfigurableSetting(SetDefaultValue = false)]
        public string PreferredSenderAlias { get; set; }

        [ServerConfigurableSetting(SetDefaultValue = false)]
        public bool PreferredSenderIsDefault { get; set; }

        [ServerConfigurableStringArraySetting("user/sender_aliases", ValueSeparators = ",; ")]
        public string[] SenderAliases { get; set; }

        /// <summary>
        /// The secure-send button shows when either private-message policy is true. A verbose trace
        /// records the case where both are false.
        /// </summary>
        public bool ResolveShowButtonSecureSend()
        {
            var visible =
                this.ApiDefaultPrivateMessage
                || this.ApiCanChangePrivateMessage;

            if (!visible)
            {
                TraceVerbose($"{nameof(this.ResolveShowButtonSecureSend)} evaluates to {false} because both {nameof(this.ApiDefaultPrivateMessage)} and {nameof(this.ApiCanChangePrivateMessage)} evaluate to {visible}.");
            }

            return visible;
        }

        /// <summary>
        /// Routes through Utils.TraceVerbose so the interpolated message is passed as a
        /// FormattableString rather than a finished string.
        /// </summary>
        private static void TraceVerbose(FormattableString formattableString)
        {
            Utils.TraceVerbose(formattableString);
        }

        [ServerConfigurableSetting("user/message_can_change_expires_after", LegacyCompatibilityData = "30500|user/can_change_expires_after")]
        public bool? CanChangeExpiresAfterDownloadCount { get; set; }

        [ServerConfigurableSetting]
        [DefaultValue(disableSetDownloadCountDefault)]
        public bool DisableSetDownloadCount
        {
            // The lifted ! yields null when the newer policy is unset, so ?? falls back to the
            // stored flag. CanChangeExpiresAfterDownloadCount = false gives true, true gives
            // false, and null gives disableSetDownloadCount.
            get => !this.CanChangeExpiresAfterDownloadCount ?? this.disableSetDownloadCount;
            set
            {
                this.disableSetDownloadCount = value;
            }
        }

        /// <summary>
        /// Returns the effective value of EnableOnlyPrivateMessageWithPlugin, based on
        /// this value and settings.EnableOnlySecureSendWithPlugin.
        /// </summary>
        public bool EnableOnlyPrivateMessageWithPlugin
        {
            get
            {
                // UseServer mode always reports false, before either plugin policy is looked at.
                if (this.PrivateMessageMode == PrivateMessageMode.UseServer)
                {
                    return false;
                }

                // Either policy name being true enables the restriction. A null result from the
                // lookup counts as false.
                return SettingsHelper.GetBoolPolicySetting(this, "EnableOnlySecureSendWithPlugin") == true
                       || SettingsHelper.GetBoolPolicySetting(this, "EnableOnlyPrivateMessageWithPlugin") == true;
            }
        }

        /// <summary>
        /// Null means no override of the default ribbon command.
        /// </summary>
        [ServerConfigurableSetting]
        [XmlIgnore]
        public JaldeTroRibbonCommand? OverrideDefaultRibbonCommand { get; set; }

        /// <summary>
        /// XML twin for the nullable enum, so an absent override can round-trip as an absent or
        /// empty element.
        /// </summary>
        [XmlElement(ElementName = "OverrideDefaultRibbonCommand")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string OverrideDefaultRibbonCommandXmlSerialized
        {
            get => ToNullableXmlEnum(OverrideDefaultRibbonCommand);
            set => FromNullableXmlEnum<JaldeTroRibbonCommand>(value, v => OverrideDefaultRibbonCommand = v);
        }

        [XmlElement(ElementName = "Agent_MaxFilesToDrop")]
        public int AgentMaxFilesToDrop
        {
            get
            {
                // Zero or negative reads as 999, so XML containing 0 and a missing element behave
                // the same.
                if (this._maxFilesToDrop > 0)
                {
                    return this._maxFilesToDrop;
                }

                return 999;
            }

            set => this._maxFilesToDrop = value;
        }

        [ServerConfigurableSetting("Agent_MaxFilesToDropEnforced")]
        public bool AgentMaxFilesToDropEnforced { get; set; }

        [ServerConfigurableNumericSetting("Agent_KeepSelectedFilesVisibleSeconds")]
        [XmlIgnore]
        public int AgentKeepSelectedFilesVisibleSeconds
        {
            // An explicit seconds value wins. Otherwise the TimeSpan is truncated to whole
            // seconds, which gives 10 with nothing configured.
            get => this.agentKeepSelectedFilesVisibleSeconds.GetValueOrDefault((int)this.AgentKeepSelectedFilesVisibleAfter.TotalSeconds);
            set => this.agentKeepSelectedFilesVisibleSeconds = value;
        }

        public bool AgentKeepSelectedFilesVisibleAfterEnforced => this.agentKeepSelectedFilesVisibleSeconds != null;

        public TimeSpan AgentKeepSelectedFilesVisibleAfter
        {
            // Ten seconds when neither XML nor code has set a span.
            get => this._keepSelectedFilesVisibleAfter ?? TimeSpan.FromSeconds(10);
            set => this._keepSelectedFilesVisibleAfter = value;
        }

        [XmlElement(ElementName = "Agent_KeepSelectedFilesVisibleAfter")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string KeepSelectedFilesVisibleAfterXml
        {
            get => this.AgentKeepSelectedFilesVisibleAfter.ToString(TimespanFormat, CultureInfo.InvariantCulture);
            // Null or text that is not in "c" form clears the span, so the getter returns the
            // ten-second default instead of throwing.
            set
            {
                TimeSpan result;
                if (value == null
                    || !TimeSpan.TryParseExact(value, TimespanFormat, CultureInfo.InvariantCulture, out result))
                {
                    this._keepSelectedFilesVisibleAfter = null;
                }
                else
                {
                    this._keepSelectedFilesVisibleAfter = result;
                }
            }
        }

        /// <summary>
        /// A base URL is always required. An API key is required only at the UriAndKey level, so
        /// any other level passes with a URL alone.
        /// </summary>
        public bool HasFullConnectionInfoAndKeys(CheckCredentialsLevel level)
        {
            if (string.IsNullOrEmpty(this.DefaultBaseUrl))
            {
                return false;
            }

            if (level == CheckCredentialsLevel.UriAndKey
                && string.IsNullOrEmpty(this.ResolvedApiKey))
            {
                return false;
            }

            return true;
        }

        [ServerConfigurableSetting("user/version_numeric")]
        [AllowedRange(Min = 0, Max = maxServerVersionNumber, DefaultValue = maxServerVersionNumber)]
        [DefaultValue(maxServerVersionNumber)]
        public int ServerVersionSequenceNumber
        {
            // Zero or negative reads as 37000, the same value as the AllowedRange default. Every
            // version comparison in this class therefore treats an unknown server as the newest.
            get => this.serverVersionNumber > 0
                       ? this.serverVersionNumber
                       : maxServerVersionNumber;
            set => this.serverVersionNumber = value;
        }

        /// <summary>
        /// True only for a known version below 37000.
        /// </summary>
        public bool IsLegacyVersion => this.ServerVersionSequenceNumber < maxServerVersionNumber;

        /// <summary>
        /// Maps each feature to a server version threshold or a policy. Any feature not listed
        /// throws NotSupportedException.
        /// </summary>
        public bool IsFeatureEnabled(ServerFeature feature)
        {
            switch (feature)
            {
                case ServerFeature.UniformUploadUrl:
                    // Enabled only at the top version, including an unknown one, since that reads
                    // as 37000.
                    return this.ServerVersionSequenceNumber >= maxServerVersionNumber;
                case ServerFeature.FileDrop:
                    return this.ServerVersionSequenceNumber >= 20329;
                case ServerFeature.RequireChunks:
                    // True from version 30500 up. The getter never returns zero or less, so in
                    // practice the first comparison decides.
                    return this.ServerVersionSequenceNumber >= 30500
                           || !(this.ServerVersionSequenceNumber > 0);
                case ServerFeature.ChunkUpload:
                case ServerFeature.JsRestV1:
                    // No server version announces these API variants (003's callers): a policy of the same name turns one on.
                    return this.Settings != null && (this.GetBoolPolicySetting(feature.ToString()) ?? false);
                default:
                    throw new NotSupportedException("feature");
            }
        }

        [ServerConfigurableSetting]
        public string OverrideHelpUri { get; set; }

        /// <summary>
        /// Picks the help base in order: an absolute OverrideHelpUri, then the server's "/help"
        /// address from GetUri, then a built-in address. Relative or malformed overrides are
        /// ignored rather than rejected.
        /// </summary>
        public Uri GetHelpUri(string anchor)
        {
            Uri overrideHelpUri;
            if (!string.IsNullOrWhiteSpace(this.OverrideHelpUri))
            {
                if (!Uri.TryCreate(this.OverrideHelpUri, UriKind.Absolute, out overrideHelpUri))
                {
                    overrideHelpUri = null;
                }
            }
            else
            {
                overrideHelpUri = null;
            }

            if (overrideHelpUri == null)
            {
                overrideHelpUri = this.GetUri("/help") ?? new Uri("http://man.selvenor.net/userguide.html");
            }

            // The anchor is resolved against the base with standard relative-URI rules. A fragment
            // such as "#upload" keeps the base path, while a plain name replaces its last segment.
            return new Uri(overrideHelpUri, anchor);
        }

        [ServerConfigurableSetting("user/menubar_title")]
        public string MenuTitle { get; set; }

        [ServerConfigurableSetting("user/page_title")]
        public string ServiceTitle { get; set; }

        /// <summary>
        /// Null or whitespace input is returned unchanged. Otherwise the placeholder is always
        /// replaced, and the default name is also replaced when the service title differs from it.
        /// </summary>
        public string ApplyBranding(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return source;
            }

            var title = this.ServiceTitle;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = "SelveNor";
            }

            // With no custom title, the placeholder still becomes the default name, so callers
            // never see "%SELVENOR%".
            source = source.Replace("%SELVENOR%", title);

            if (title != "SelveNor")
            {
                // Lookarounds match the default name only as a whole word. For example, "SelveNor
                // Mail" changes, but "SelveNorX" does not.
                var pattern = $@"(?<=\W|^){Regex.Escape("SelveNor")}(?=\W|$)";
                return Regex.Replace(source, pattern, title);
            }

            return source;
        }

        [ServerConfigurableSetting("user/message_default_expiration", LegacyCompatibilityData = "30200|user/default_file_expiration")]
        [DefaultValue(DEF_DAYS)]
        public int DefaultDaysExpiration
        {
            get
            {
                // Zero or negative stored days fall back to 14, which MaxDateExpiration may lower.
                // For example, stored 0 with a maximum of 7 gives 7, and stored 30 with no maximum
                // gives 30.
                var expirationDays = this.defaultDaysExpiration <= 0 ? DEF_DAYS : this.defaultDaysExpiration;
                if (this.MaxDateExpiration != null)
                {
                    if (this.MaxDateExpiration.Value < expirationDays)
                    {
                        expirationDays = this.MaxDateExpiration.Value;
                    }
                }

                return expirationDays;
            }

            set => this.defaultDaysExpiration = value;
        }

        [ServerConfigurableSetting]
        public bool RequireExpirationDownload { get; set; }

        [ServerConfigurableSetting]
        public int DefaultExpirationDownloadCount { get; set; }

        [ServerConfigurableSetting]
        public int UseNumberOfDownloadsWhenBlank { get; set; }

        public int DefaultExpirationDownloadCountResolved
        {
            get
            {
                // A positive explicit count wins. Zero or negative falls through to
                // UseNumberOfDownloadsWhenBlank, which may itself be 0.
                var explicitDefaultDownloadCount = this.DefaultExpirationDownloadCount;
                if (explicitDefaultDownloadCount > 0)
                {
                    // This trace uses the lambda overload, so the message is only built when
                    // verbose tracing asks for it.
                    Utils.TraceVerbose(() => Invariant($"Resolved expiration count to {nameof(this.DefaultExpirationDownloadCount)} policy value {explicitDefaultDownloadCount}"));

                    return explicitDefaultDownloadCount;
                }

                var count = this.UseNumberOfDownloadsWhenBlank;
                Utils.TraceVerbose(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Resolved expiration count to {0} policy value {1}",
                        nameof(this.UseNumberOfDownloadsWhenBlank),
                        count));


                return count;
            }
        }

        [ServerConfigurableSetting("user/message_max_expires_after", LegacyCompatibilityData = "30200|user/max_expires_after")]
        public int MaxExpirationDownloadCount
        {
            get => this.maxExpirationDownloadCount;
            set => this.maxExpirationDownloadCount = value;
        }

        [ServerConfigurableSetting("user/message_max_expiration", LegacyCompatibilityData = "30200|user/max_expiration")]
        public int? MaxDateExpiration { get; set; }

        [ServerConfigurableSetting("user/message_max_size", LegacyCompatibilityData = "30200|user/max_file_size")]
        public long MaxMbSize { get; set; }
        // file size limit is in bytes. this limit is calculated from mb, but kept as lead byte limit to simplify upload calculation.


        [XmlIgnore]
        public long MaxFileSizeInBytes
        {
            // An explicit byte limit wins. Otherwise megabytes are converted, so MaxMbSize 25
            // gives 26,214,400 bytes.
            get => this.maxFileSizeInBytes <= 0 ? this.MaxMbSize * 1024 * 1024 : this.maxFileSizeInBytes;
            set
            {
                this.maxFileSizeInBytes = value;
                // Rounds up to whole megabytes, so 1,500,000 bytes sets MaxMbSize 2. A zero or
                // negative value leaves MaxMbSize unchanged while still storing the byte value.
                var mbValue = (long)Math.Ceiling(value / 1024F / 1024F);
                if (mbValue > 0)
                {
                    this.MaxMbSize = mbValue;
                }
            }
        }

        [ServerConfigurableSetting]
        [DefaultValue(false)]
        public bool AutoUploadAnySize
        {
            get => this.autoUploadAnySize;
            set
            {
                this.autoUploadAnySize = value;
            }
        }

        /// <summary>
        /// Uses 0 to tell the server, if the file can not be provided to the rule selector, the file must be uploaded.
        /// But this is not a global limit, so files that can't be provided will not be uploaded if the selected rule excludes the file.
        /// </summary>
        /// <returns>The upload limit that is sent to the server.</returns>
        public long ResolveAutoUpload()
        {
            // Zero means "any size"; ResolveAutoUploadOption then accepts auto-upload without
            // calling the length callback.
            if (this.AutoUploadAnySize)
            {
                return 0;
            }

            long autoUploadKb = this.AutoUploadInKb;
            // 500 KB or less counts as unset. AutoUploadInKb 300 becomes 10240 and returns
            // 10,485,760 bytes, while 2048 returns 2,097,152 bytes.
            if (autoUploadKb <= MinAutoUploadKb)
            {
                autoUploadKb = DefaultAutoUploadKb;
            }

            return autoUploadKb * 1024;
        }

        [ServerConfigurableSetting(DefaultValue = autoUploadOnMeetingsDefault)]
        public bool AutoUploadOnMeetings
        {
            get => this.autoUploadOnMeetings;
            set
            {
                this.autoUploadOnMeetings = value;
            }
        }

        [ServerConfigurableSetting]
        public bool AutoUploadOnMeetingsEnforced { get; set; }

        /// <summary>
        /// The server value comes from the path in the attribute, with Factor 1024 and enforcement
        /// tracked in _autoUploadSizeEnforced. AllowedRange declares 500 as the minimum and 10240
        /// as the default.
        /// </summary>
        [ServerConfigurableNumericSetting(
            "user/client_size_override",
            LegacyCompatibilityData = "20300|user/api_client_size_override",
            Factor = 1024,
            TrackIsEnforcedVarName = "_autoUploadSizeEnforced")]
        [AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)] // 10MB
        public int AutoUploadInKbAuto { get; set; }

        [XmlIgnore]
        [AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)] // 10MB
        [ServerConfigurableSetting("AutoUploadInKb", SetDefaultValue = false)]
        public int AutoUploadInKbLocalPolicy
        {
            // Unset reads as 0 here, although the private nullable keeps the unset state for the
            // AutoUploadInKb getter.
            get => this._autoUploadInKbLocalPolicy ?? 0;
            set => this._autoUploadInKbLocalPolicy = value;
        }

        public int AutoUploadInKb
        {
            get
            {
                // Order matters. A positive user value wins if overriding is allowed; otherwise an
                // enforced server size; otherwise a local policy when the user value is not
                // positive; otherwise the user value. For example, with enforcement on, no
                // override right and a user value of 4096, the server size is returned.
                if (this.CanOverrideSize && this._autoUploadInKb > 0)
                {
                    return this._autoUploadInKb;
                }

                if (this._autoUploadSizeEnforced)
                {
                    return this.AutoUploadInKbAuto;
                }

                if (this._autoUploadInKb <= 0)
                {
                    // A missing local policy returns the user value itself, zero or negative,
                    // which ResolveAutoUpload then replaces with its default.
                    return this._autoUploadInKbLocalPolicy ?? this._autoUploadInKb;
                }

                return this._autoUploadInKb;
            }

            set
            {
                // - is weird, but this code exposes the server policy
                // AutoUploadEnforced = _autoUploadSizeEnforced,
                // and for compatibility with existing Outlook code that
                // stores the value as a local user setting this needs to be
                // set to 0 if it should use the enforced value.
                if (this._autoUploadSizeEnforced && value == this.AutoUploadInKbAuto)
                {
                    this._autoUploadInKb = 0;
                    return;
                }

                this._autoUploadInKb = value;
            }
        }

        [XmlIgnore]
        public bool AutoUploadSizeEnforced
        {
            // && binds before ||. Any-size always reads as enforced; otherwise it is enforced only
            // when the server tracks the size and the user cannot override it.
            get => this.AutoUploadAnySize || this._autoUploadSizeEnforced && !this.CanOverrideSize;
            // Writes the same flag the server setting tracks, so code and policy share one
            // enforcement state.
            set => this._autoUploadSizeEnforced = value;
        }

        [ServerConfigurableNumericSetting(
            "user/client_can_override_size_limit",
            LegacyCompatibilityData = "20300|user/can_override_size_limit")]
        public bool CanOverrideSize { get; set; }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool NoFileIcons { get; set; }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public int? UploadChunksKB { get; set; }

        /// <summary>
        /// An explicit KB size wins, so 512 gives 524,288 bytes. Otherwise 104,857,600 bytes from
        /// version 30500 up, an unknown version included; older servers get null.
        /// </summary>
        public long? ChunkLengthToUpload =>
            this.UploadChunksKB != null
                ? this.UploadChunksKB.Value * 1024L
                : this.ServerVersionSequenceNumber >= 30500 || this.ServerVersionSequenceNumber <= 0 ? (long?)DEFAULT_CHUNK_MB * 1024 * 1024 : null;

        /// <returns>The preferred default value for the secure options</returns>
        public SecureOption GetDefaultSecureOption()
        {
            // Returns the first preference. Both preference lists yield at least one option, so
            // the exception below is not reached.
            foreach (var option in this.GetDefaultSecureOptionPreferences())
            {
                return option;
            }

            throw new InvalidOperationException();
        }

        public IEnumerable<SecureOption> GetDefaultSecureOptionPreferences()
        {
            return GetDefaultSecureOptionPreferences(this._secureDl);
        }

        /// <summary>
        /// With _secureDl true the order starts at SpecifiedAndLocal and falls back to
        /// SpecifiedOnly, then AnyAuthenticated. With it false the order is Anyone, then
        /// SpecifiedAndLocal.
        /// </summary>
        private static IEnumerable<SecureOption> GetDefaultSecureOptionPreferences(bool secureDL)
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
        }

        [ServerConfigurableSetting("user/message_default_authorization", LegacyCompatibilityData = "30200|user/default_authorization", SetDefaultValue = false)]
        [XmlIgnore]
        public SecureOption DefaultSecureOptions
        {
            get
            {
                // A stored choice wins. Only before the first assignment is the default derived
                // from the preference list.
                if (this._secureOptions != null)
                {
                    return (SecureOption)this._secureOptions;
                }

                foreach (var option in GetDefaultSecureOptionPreferences(this._secureDl))
                {
                    return option;
                }

                // should never happen
                return SecureOption.Anyone;
            }

            set
            {
                // Choosing Anyone switches the preference order to the non-secure list. Any other
                // option keeps or restores the secure list, which
                // GetDefaultSecureOptionPreferences callers then see.
                this._secureDl = value != SecureOption.Anyone;
                this._secureOptions = value;
            }
        }

        /// <summary>
        /// XML twin of DefaultSecureOptions. Reading it with nothing stored writes out the derived
        /// default, and loading it back routes through the setter, which also updates _secureDl.
        /// </summary>
        [XmlElement(ElementName = "DefaultSecureOptions")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string DefaultSecureOptionsXmlSerialized
        {
            get => ToXmlEnum(this.DefaultSecureOptions);
            set => FromXmlEnum<SecureOption>(value, v => this.DefaultSecureOptions = v);
        }

        [XmlIgnore]
        [ServerConfigurableSetting]
        public bool InjectPositionEnforced
        {
            get => this._injectPositionEnforced;
            set => this._injectPositionEnforced = value;
        }

        [ServerConfigurableSetting]
        public bool PreventInjectionOfIdIntoHtml { get; set; }

        [ServerConfigurableSetting]
        [XmlIgnore]
        public bool NoInterceptDragDrop { get; set; }

        [ServerConfigurableSetting(
            "user/injectPosition",
            SetDefaultValue = false,
            TrackIsEnforcedVarName = "_injectPositionEnforced")]
        [XmlIgnore]
        public InjectTextPosition InjectPosition
        {
            // A stored position wins; otherwise InjectPositionDefault, which is itself
            // server-configurable.
            get => this.injectPosition ?? this.InjectPositionDefault;
            set => this.injectPosition = value;
        }

        [XmlElement(ElementName = "InjectPosition")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string InjectPositionXmlSerialized
        {
            get => ToXmlEnum(this.InjectPosition);
            set => FromXmlEnum<InjectTextPosition>(value, v => this.InjectPosition = v);
        }

        [ServerConfigurableSetting]
        [XmlIgnore]
        [DefaultValue(2)]
        public InjectTextPosition InjectPositionDefault { get; set; }

        [XmlIgnore]
        [ServerConfigurableSetting(SetDefaultValue = false)]
        public bool UploadMessageBodyModeEnforced
        {
            // A value written through this setter overrides the flag the server tracks. Until then
            // the tracked flag is returned.
            get => this._uploadMessageBodyModeEnforcedSpecified ?? this._uploadMessageBodyModeEnforced;
            // Only the override field is written, so the tracked flag keeps whatever the
            // UploadMessageBodyMode setting assigned.
            set => this._uploadMessageBodyModeEnforcedSpecified = value;
        }

        [ServerConfigurableSetting]
        public bool DoNotUseSendKeysToPasteLink { get; set; }

        [ServerConfigurableSetting(
            "user/uploadMessageBodyMode",
            SetDefaultValue = false,
            TrackIsEnforcedVarName = "_uploadMessageBodyModeEnforced")]
        [XmlIgnore]
        public UploadMessageBodyMode UploadMessageBodyMode { get; set; }

        [XmlElement(ElementName = "UploadMessageBodyMode")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string UploadMessageBodyModeXmlSerialized
        {
            get => ToXmlEnum(this.UploadMessageBodyMode);
            set => FromXmlEnum<UploadMessageBodyMode>(value, v => this.UploadMessageBodyMode = v);
        }

        [XmlIgnore]
        [ServerConfigurableSetting("user/can_use_file_requests")]
        public bool CanUseFileRequests { get; set; }

        [ServerConfigurableSetting("user/message_limit_recipients", LegacyCompatibilityData = "30200|user/limit_recipient_domains")]
        public bool LimitRecipientsDomains { get; set; }

        [ServerConfigurableSetting("user/message_can_send_to_local_users", LegacyCompatibilityData = "30200|can_send_to_local_users")]
        [DefaultValue(canSendToLocalUsersDefault)]
        public bool CanSendToLocalUsers
        {
            get => this.canSendToLocalUsers;
            set
            {
                this.canSendToLocalUsers = value;
            }
        }

        [ServerConfigurableSetting("user/can_use_messages", LegacyCompatibilityData = "30200|user/enable_send_messages")]
        [DefaultValue(EnableSendMessagesDefault)]
        public bool EnableSendMessages
        {
            get => this.enableSendMessages;
            set
            {
                this.enableSendMessages = value;
            }
        }

        [ServerConfigurableSetting("exchange/use_pr_smtp_address")]
        public bool UsePrimarySmtpAddressFirst { get; set; }

        [ServerConfigurableStringArraySetting(ValueSeparators = ",;")]
        public string[] DoNotCheckPaths { get; set; }


        /// <summary>
        /// Get the list of file extensions that are blocked by SelveNor server
        /// </summary>
        [ServerConfigurableStringArraySetting("user/blocked_extensions", ValueSeparators = ",; ")]
        public string[] BlockedExtensionsArray
        {
            // Returns a copy, so a caller that edits the array cannot change the stored block
            // list. Null stays null.
            get => Clone(this._blockedExtensionsArray);
            set => this._blockedExtensionsArray = value;
        }

        /// <summary>
        /// Copies the references into a new array; null input returns null.
        /// </summary>
        private static string[] Clone(string[] source)
        {
            if (source == null)
            {
                return null;
            }

            var destination = new string[source.Length];
            source.CopyTo(destination, 0);
            return destination;
        }

        /// <summary>
        /// True as soon as the lazy check yields anything for this one path; the rest of the
        /// sequence is not evaluated.
        /// </summary>
        public bool BlockedByExtension(string filePath)
        {
            foreach (var path in this.BlockedByExtension(new[] { filePath }))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy iterator, so nothing runs until enumeration. A path is reported when its extension
        /// is on the block list, and again when an allow list exists that lacks the extension. For
        /// example, "a.EXE" with AcceptedFileTypes {"pdf"} is yielded twice.
        /// </summary>
        public IEnumerable<string> BlockedByExtension(IEnumerable<string> filePaths)
        {
            var forbiddenExtensions = this.BlockedExtensionsArray;
            var allowedExtensions = this.AcceptedFileTypes;
            // With neither list configured no path is reported, and FileProvider is never called.
            if ((forbiddenExtensions == null || forbiddenExtensions.Length == 0)
                && (allowedExtensions == null || allowedExtensions.Length == 0))
            {
                yield break;
            }

            foreach (var path in filePaths)
            {
                // The extension comes from FileProvider rather than from the path text. Leading
                // dots are stripped and it is lower-cased, so ".EXE" is compared as "exe", and a
                // missing extension becomes an empty string.
                var extension = (this.FileProvider.GetFile(path).FileExtension ?? string.Empty).TrimStart('.').ToLower();

                // ReSharper disable once ImplicitlyCapturedClosure
                if (forbiddenExtensions != null
                    && forbiddenExtensions.Length > 0
                    && forbiddenExtensions.FirstOrDefault(s => string.Equals(s, extension, StringComparison.CurrentCultureIgnoreCase)) != null)
                {
                    // Matching ignores case under the current culture, so the stored list may use
                    // any casing.
                    yield return path;
                }

                // ReSharper disable once ImplicitlyCapturedClosure
                if (allowedExtensions != null
                    && allowedExtensions.Length > 0
                    && allowedExtensions.FirstOrDefault(s => string.Equals(s, extension, StringComparison.CurrentCultureIgnoreCase)) == null)
                {
                    // Any extension absent from a non-empty allow list blocks the file, including
                    // the empty extension of a file without one.
                    yield return path;
                }
            }
        }

        /// <summary>
        /// The separators include colon, pipe, semicolon, comma and space, so most list formats
        /// split into single extensions.
        /// </summary>
        [ServerConfigurableStringArraySetting("user/limited_extensions", LegacyCompatibilityData = "30000|user/accepted_filetypes", ValueSeparators = ":|;, ")]
        public string[] AcceptedFileTypes { get; set; }

        [ServerConfigurableSetting]
        public int MaxFileSizeExcludeFromUpload { get; set; }

        /// <summary>
        /// Always ask before sending to a recipient list
        /// </summary>
        [ServerConfigurableSetting]
        public bool WarnOnSendToDistributionList { get; set; }

        public bool AutoUploadWhenSendEmailEnforced => this._autoUploadWhenSendEmailEnforced;

        [ServerConfigurableSetting(TrackIsEnforcedVarName = "_autoUploadWhenSendEmailEnforced", SetDefaultValue = false)]
        [XmlIgnore]
        public AutoUploadWhenSendEmail AutoUploadWhenSendEmail { get; set; }

        [XmlElement(ElementName = "AutoUploadWhenSendEmail")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string AutoUploadWhenSendEmailXmlSerialized
        {
            get => ToXmlEnum(this.AutoUploadWhenSendEmail);
            set => FromXmlEnum<AutoUploadWhenSendEmail>(value, v => this.AutoUploadWhenSendEmail = v);
        }

        public bool AutoUploadWhenSendThresholdDisplayKbEnforced => this._autoUploadWhenSendThresholdDisplayKbEnforced;

        [ServerConfigurableSetting(TrackIsEnforcedVarName = "_autoUploadWhenSendThresholdDisplayKbEnforced", SetDefaultValue = false)]
        [DefaultValue(1024)]
        public int AutoUploadWhenSendThresholdDisplayKb { get; set; }

        /// <summary>
        /// True only when the auto-send threshold and the email option are both enforced. The
        /// display threshold must also be enforced unless the auto-send threshold is zero or
        /// negative.
        /// </summary>
        public bool AutoUploadOptionsAreAllEnforced =>
            this._autoUploadWhenSendThresholdAutoSendKbEnforced
            && (this._autoUploadWhenSendThresholdDisplayKbEnforced
                || this.AutoUploadWhenSendThresholdAutoSendKb <= 0)
            && this._autoUploadWhenSendEmailEnforced;

        public bool AutoUploadWhenSendThresholdAutoSendKbEnforced => this._autoUploadWhenSendThresholdAutoSendKbEnforced;

        [ServerConfigurableSetting(TrackIsEnforcedVarName = "_autoUploadWhenSendThresholdAutoSendKbEnforced", SetDefaultValue = false)]
        [DefaultValue(DefaultAutoUploadKb)]
        public int AutoUploadWhenSendThresholdAutoSendKb { get; set; }

        /// <summary>
        /// The callback is asked about byte limits, and a true answer accepts the option tied to
        /// that limit. The general limit is checked first, then the auto-send threshold, then the
        /// display threshold; NoAction is returned when none applies.
        /// </summary>
        public AutoUploadWhenSendEmail ResolveAutoUploadOption(Func<long, bool> checkFileLength)
        {
            if (checkFileLength == null)
            {
                throw new ArgumentNullException(nameof(checkFileLength));
            }

            // For example, AutoUploadInKb 300 resolves to 10,485,760 bytes, and that is the first
            // length the callback is asked about.
            var byteLength = this.ResolveAutoUpload();

            // With unlimited upload size, there is no need to query sizes at all
            if (byteLength <= 0 || checkFileLength(byteLength))
            {
                return AutoUploadWhenSendEmail.AllowAutoUpload;
            }

            // Only the AllowAutoUpload mode consults the auto-send threshold. A threshold of 0
            // allows auto-upload outright, and a positive one is passed to the callback in bytes;
            // for example, 10240 KB becomes 10,485,760.
            if (this.AutoUploadWhenSendEmail == AutoUploadWhenSendEmail.AllowAutoUpload)
            {
                if (this.AutoUploadWhenSendThresholdAutoSendKb == 0)
                {
                    return AutoUploadWhenSendEmail.AllowAutoUpload;
                }

                if (this.AutoUploadWhenSendThresholdAutoSendKb > 0
                    && checkFileLength(this.AutoUploadWhenSendThresholdAutoSendKb * 1024))
                {
                    return AutoUploadWhenSendEmail.AllowAutoUpload;
                }
            }

            // Any mode other than NoAction, including AllowAutoUpload when its threshold failed,
            // can still offer the form. A display threshold of 0 always allows it, and the 1024 KB
            // default asks the callback about 1,048,576 bytes.
            if (this.AutoUploadWhenSendEmail != AutoUploadWhenSendEmail.NoAction)
            {
                if (this.AutoUploadWhenSendThresholdDisplayKb == 0)
                {
                    return AutoUploadWhenSendEmail.AllowDisplayForm;
                }

                if (this.AutoUploadWhenSendThresholdDisplayKb > 0
                    && checkFileLength(this.AutoUploadWhenSendThresholdDisplayKb * 1024))
                {
                    return AutoUploadWhenSendEmail.AllowDisplayForm;
                }
            }

            // Reached when every applicable check failed or was skipped, including a negative
            // threshold.
            return AutoUploadWhenSendEmail.NoAction;
        }

        /// <summary>
        /// Dereferences Settings without a check, so reading this before injection throws.
        /// </summary>
        public bool IsVerboseSettingsEnabled => this.Settings.IsVerboseSettingsEnabled();

        [ServerConfigurableSetting]
        public bool NoSamlLogout { get; set; }

        [ServerConfigurableSetting]
        public string SamlLogoutHtmlDetectPattern { get; set; }

        [ServerConfigurableSetting]
        public string TraceLevel { get; set; }
    }
}
