/*
 * Lets the user view and edit upload, text-insertion, file-drop, language and sender-alias
 * settings in a localized dialog. Init must be called with a settings provider before the form
 * loads: it copies each setting into its control, disables controls whose setting is enforced by
 * policy, and fills the language list. OnLoad and each culture change while the form is open
 * reapply the localized texts, then restore the login labels and the language lock. The OK handler
 * writes back only settings that are not enforced and saves them through the same provider. The
 * logout link clears the login, saves, and closes with DialogResult.Retry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using SelveNor.Settings;
using SelveNor.Localization;
using SelveNor.Properties;
using SelveNor.WinUI;

namespace SelveNor
{
    public partial class frmOptions : Form, IUiInit<ISettingsProvider>
    {
        /// <summary>
        /// Wraps the sender-alias combo, its label and the treat-as-default checkbox; Init fills it
        /// from the settings and the OK handler reads Sender and TreatAsDefault back from it.
        /// </summary>
        private readonly PopulateSelectorSender populateSelectorSender;

        public frmOptions()
        {
            InitializeComponent();

            FormUtils.FixDpi(this);

            // Subscribes to the shared culture event so texts refresh while the dialog is open;
            // OnFormClosed removes the handler again.
            MigrationUtils.Instance.CultureChanged += SharedSettings_CultureChanged;

            populateSelectorSender = PopulateSelectorSender
                .Create<ComboBox, Label>(selectorSenderAlias, labelSenderAlias, chkTreatSenderAsDefault);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Mirrors the subscription in the constructor; without it every dialog ever opened
            // would stay reachable from MigrationUtils.Instance and keep receiving culture
            // changes.
            MigrationUtils.Instance.CultureChanged -= SharedSettings_CultureChanged;
        }
        /// <summary>
        /// Set once LoadLanguages has filled the combo, so later calls from OnLoad, Init and the
        /// SelectedLanguage accessors do nothing.
        /// </summary>
        bool isLanguagesLoaded;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // LoadLanguages reads _settings, so Init must have run before the form loads; if Init
            // already filled the list, this call does nothing.
            LoadLanguages();
            ReapplyUiResources();
        }

        private void SharedSettings_CultureChanged(object sender, EventArgs e)
        {
            ReapplyUiResources();
        }

        /// <summary>
        /// Runs on load and on every culture change. The three-argument calls also pass a caption
        /// from ButtonCaptions along with the resource key.
        /// </summary>
        public void ReapplyUiResources()
        {
            using (var localization = this.Localize())
            {
                var cld = localization.ControlLocalization;

                cld.ApplyResources(lblUploadBody, "lblUploadBody");
                cld.ApplyResources(panelUploadBodyOptions, "panelUploadBodyOptions");
                cld.ApplyResources(optionUploadHtml, "optionUploadHtml");
                cld.ApplyResources(optionUploadPlainBody, "optionUploadPlainBody");
                cld.ApplyResources(optionDoNotUploadBody, "optionDoNotUploadBody");

                cld.ApplyResources(groupInsertText, "groupInsertText");
                cld.ApplyResources(panelAddMessageOptions, "panelAddMessageOptions");
                cld.ApplyResources(optionInsertAfterSignature, "optionInsertAfterSignature");
                cld.ApplyResources(optionInsertAtBegin, "optionInsertAtBegin");
                cld.ApplyResources(optionInsertAtEnd, "optionInsertAtEnd");


                cld.ApplyResources(btnOk, "btnOk", ButtonCaptions.ButtonOkCaption);
                cld.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                cld.ApplyResources(lblAutoUploadMb, "lblAutoUploadMb");
                cld.ApplyResources(numAutoUploadMb, "numAutoUploadMb");
                cld.ApplyResources(lblLoggedIn, "lblLoggedIn");
                cld.ApplyResources(lblLoginName, "lblLoginName");
                cld.ApplyResources(flowLayoutPanelTop, "flowLayoutPanelTop");
                cld.ApplyResources(lblServerName, "lblServerName");
                cld.ApplyResources(lnkLogout, "lnkLogout");
                cld.ApplyResources(lnkOnlineHelp, "lnkOnlineHelp");
                cld.ApplyResources(lblVersion, "lblVersion");
                cld.ApplyResources(boxWindowsAgentOptions, "boxWindowsAgentOptions");
                cld.ApplyResources(panelOptions, "panelOptions");
                cld.ApplyResources(lblMaxFilesToDrop, "lblMaxFilesToDrop");
                cld.ApplyResources(keepFilesVisibleMs, "keepFilesVisibleMs");
                cld.ApplyResources(lblKeepFilesVisibleMs, "lblKeepFilesVisibleMs");
                cld.ApplyResources(maxFilesToDrop, "maxFilesToDrop");
                cld.ApplyResources(lblUserInterface, "lblUserInterface");
                cld.ApplyResources(cmbLanguageSelector, "cmbLanguageSelector");
                cld.ApplyResources(panelLanguage, "panelLanguage");
                cld.ApplyResources(labelSenderAlias, "labelSenderAlias", ButtonCaptions.LabelSenderAlias);
                cld.ApplyResources(selectorSenderAlias, "selectorSenderAlias");
                cld.ApplyResources(chkTreatSenderAsDefault, "chkTreatSenderAsDefault", ButtonCaptions.TreatAsDefaultOptionCaption);
                // Sets the tooltip from ButtonCaptions, replacing the one the designer loaded from
                // the form resources.
                toolTip.SetToolTip(chkTreatSenderAsDefault, ButtonCaptions.TreatAsDefaultOptionTooltip);
                cld.ApplyResources(flowSenderAlias, "flowSenderAlias");
                cld.ApplyResources(this, "$this");

                // Formats the localized VersionMask string with the application version; when
                // EnvironmentInfo is null, null is passed as the argument.
                lblVersion.Text = Utils.Format(resourceLocalization.GetString("VersionMask"), Utils.EnvironmentInfo?.AppVersion);

                // Resources have just been reapplied to the login and server labels, so the
                // settings-derived text and the language lock are restored last.
                ApplyLabelSettings();
                LockElementsWithPolicies();
            }
        }

        private void LockElementsWithPolicies()
        {
            // Only the language panel is locked here; the other enforced settings disable their
            // controls in Init.
            if (_settings.LanguageIdEnforced)
            {
                panelLanguage.Enabled = false;
            }
        }

        private void LoadLanguages()
        {
            if (!isLanguagesLoaded)
            {
                // The flag is set before populating because the SelectedLanguage setter below
                // calls LoadLanguages again; setting it afterwards would recurse.
                isLanguagesLoaded = true;
                
                // Clearing Items also removes the placeholder entry the designer loaded from
                // resources.
                cmbLanguageIndexes.Clear();
                cmbLanguageSelector.Items.Clear();

                // Index 0 is always the default entry, whose ID is default(LanguageId) with a null
                // Locale; SelectedLanguage treats index 0 as no explicit choice.
                AddLanguage(new LanguageData
                {
                    ID = default(LanguageId),
                    NativeName = Utils.Messages.DefaultSelection,
                });

                foreach (var l in this.Languages)
                {
                    AddLanguage(l);
                }

                // A stored language with no matching entry selects index 0. Example: LanguageId
                // "xx" missing from AllLanguages gives getLanguage null, GetValueOrDefault gives
                // default, and the setter picks index 0.
                SelectedLanguage = this.getLanguage(_settings).GetValueOrDefault();

                // Applies the policy lock as soon as the list exists, because Init can fill it
                // before ReapplyUiResources runs.
                LockElementsWithPolicies();
            }
        }

        private void AddLanguage(LanguageData l)
        {
            var idx = cmbLanguageSelector.Items.Add(l);
            // Maps each ID to its combo index for the SelectedLanguage setter; a repeated ID would
            // overwrite the earlier index.
            cmbLanguageIndexes[l.ID] = idx;
        }

        private void ApplyLabelSettings()
        {
            lblLoginName.Text = _settings.UserName;
            lblServerName.Text = _settings.UrlFragment;
        }

        /// <summary>
        /// Copies the settings into the controls. Only the first call fills the language list and
        /// sets its selection; later calls reuse that list.
        /// </summary>
        public void Init(ISettingsProvider config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            _provider = config;
            _settings = config.CurrentSettings;

            SharedSettings s = _settings;

            ApplyLabelSettings();
            // Each Enforced flag disables the matching controls, and the OK handler checks the
            // same flags before writing.
            groupInsertText.Enabled = !s.InjectPositionEnforced;
            // A position with no case here leaves every radio button unchecked, and the OK handler
            // then keeps the stored position.
            switch (s.InjectPosition)
            {
                case InjectTextPosition.AtEnd: optionInsertAtEnd.Checked = true; break;
                case InjectTextPosition.AtBegin: optionInsertAtBegin.Checked = true; break;
                case InjectTextPosition.AfterSignature: optionInsertAfterSignature.Checked = true; break;
                case InjectTextPosition.BeforeSignature: optionInsertBeforeSignature.Checked = true; break;
            }

            if (s.AutoUploadSizeEnforced)
            {
                numAutoUploadMb.Enabled = false;
                lblAutoUploadMb.Enabled = false;
            }
            // Any failure in the conversion or assignment is swallowed, leaving the editor at its
            // designer value of 10.
            try
            {
                // The stored size is in KB and shown in MB. The bounds are widened to include the
                // stored value: a stored 0 KB gives 0, below MinValue 1, so MinValue becomes 0.
                var kb = s.AutoUploadInKb / 1024;
                if (Convert.ToDecimal(numAutoUploadMb.MinValue, CultureInfo.InvariantCulture) > kb)
                {
                    numAutoUploadMb.MinValue = kb;
                }
                if (Convert.ToDecimal(numAutoUploadMb.MaxValue, CultureInfo.InvariantCulture) < kb)
                {
                    numAutoUploadMb.MaxValue = kb;
                }
                numAutoUploadMb.Value = kb;
            }
            catch
            {
                // ignored
            }
            chkEnableMeetingsAutoSend.Checked = s.AutoUploadOnMeetings;
            chkEnableMeetingsAutoSend.Enabled = !s.AutoUploadOnMeetingsEnforced;
            lblUploadBody.Enabled = !s.UploadMessageBodyModeEnforced;
            panelUploadBodyOptions.Enabled = !s.UploadMessageBodyModeEnforced;
            switch (s.UploadMessageBodyMode)
            {
                case UploadMessageBodyMode.BodyAsHtmlFile: optionUploadHtml.Checked = true; break;
                case UploadMessageBodyMode.BodyAsPlainFile: optionUploadPlainBody.Checked = true; break;
                case UploadMessageBodyMode.DoNotUploadBody: optionDoNotUploadBody.Checked = true; break;
            }

            maxFilesToDrop.Value = s.AgentMaxFilesToDrop;
            maxFilesToDrop.Enabled = !s.AgentMaxFilesToDropEnforced;
            // The TimeSpan is shown as whole milliseconds; on OK the editor value is cast back to
            // int milliseconds.
            keepFilesVisibleMs.Value = (decimal)s.AgentKeepSelectedFilesVisibleAfter.TotalMilliseconds;
            keepFilesVisibleMs.Enabled = !s.AgentKeepSelectedFilesVisibleAfterEnforced;

            populateSelectorSender.Populate(s);

            // Runs last so the language combo reflects these settings even when Init runs before
            // the form is shown.
            LoadLanguages();
        }

        /// <summary>
        /// Returns the entry whose Locale equals the stored LanguageId exactly (case-sensitive
        /// string ==), or null when the stored value is null, empty or unmatched.
        /// </summary>
        private LanguageId? getLanguage(SharedSettings s)
        {
            if (!string.IsNullOrEmpty(s.LanguageId))
            {
                foreach (var l in this.GetLanguageData(s))
                {
                    var lid = l.ID;
                    if (lid.Locale == s.LanguageId)
                    {
                        return l.ID;
                    }
                }
            }

            return null;
        }

        private IEnumerable<LanguageData> Languages
        {
            get
            {
                return this.GetLanguageData(_settings);
            }
        }

        private IEnumerable<LanguageData> GetLanguageData(SharedSettings settings)
        {
            // The holder is built once from the first settings passed and cached in lh; later
            // calls ignore their argument's AllLanguages.
            var lh = this.lh ?? (this.lh = new LanguageHolder(settings.AllLanguages));
            return lh.Languages;
        }

        private LanguageId SelectedLanguage
        {
            get
            {
                LoadLanguages();

                // SelectedIndex 0 is the default entry and -1 means no selection; both return
                // default(LanguageId).
                if (cmbLanguageSelector.SelectedIndex > 0)
                {
                    return ((LanguageData)cmbLanguageSelector.SelectedItem).ID;
                }
                return default(LanguageId);
            }

            set
            {
                LoadLanguages();

                // Keys compare by Locale value, so default(LanguageId) finds index 0, and an
                // unknown ID also falls back to index 0.
                if (cmbLanguageIndexes.ContainsKey(value))
                {
                    cmbLanguageSelector.SelectedIndex = cmbLanguageIndexes[value];
                }
                else
                {
                    cmbLanguageSelector.SelectedIndex = 0;
                }
            }
        }
        
        /// <summary>
        /// Handles the OK button; its DialogResult.OK closes the dialog after this returns. Each
        /// block writes a setting only when policy does not enforce it, and a radio chain with
        /// nothing checked keeps the stored value.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            SharedSettings s = _settings;
            if (!s.InjectPositionEnforced)
            {
                if (optionInsertAtBegin.Checked)
                {
                    s.InjectPosition = InjectTextPosition.AtBegin;
                }
                else if (optionInsertAtEnd.Checked)
                {
                    s.InjectPosition = InjectTextPosition.AtEnd;
                }
                else if (optionInsertAfterSignature.Checked)
                {
                    s.InjectPosition = InjectTextPosition.AfterSignature;
                }
                else if (optionInsertBeforeSignature.Checked)
                {
                    s.InjectPosition = InjectTextPosition.BeforeSignature;
                }
            }
            if (!s.UploadMessageBodyModeEnforced)
            {
                if (optionUploadHtml.Checked)
                {
                    s.UploadMessageBodyMode = UploadMessageBodyMode.BodyAsHtmlFile;
                }
                else if (optionUploadPlainBody.Checked)
                {
                    s.UploadMessageBodyMode = UploadMessageBodyMode.BodyAsPlainFile;
                }
                else if (optionDoNotUploadBody.Checked)
                {
                    s.UploadMessageBodyMode = UploadMessageBodyMode.DoNotUploadBody;
                }
            }
            // Also skipped when the editor is hidden or disabled.
            if (!s.AutoUploadSizeEnforced && numAutoUploadMb.Enabled && numAutoUploadMb.Visible)
            {
                var v = Convert.ToInt32(numAutoUploadMb.Value, CultureInfo.InvariantCulture);
                // The value is written back only when the whole-MB figure differs, so an untouched
                // editor keeps the stored KB. Example: 20480 KB shows as 20, and picking 25 stores
                // 25600.
                if (v != s.AutoUploadInKb / 1024)
                {
                    s.AutoUploadInKb = (v * 1024);
                }
            }
            if (!s.AutoUploadOnMeetingsEnforced)
            {
                s.AutoUploadOnMeetings = chkEnableMeetingsAutoSend.Checked;
            }

            if (!s.AgentMaxFilesToDropEnforced)
            {
                s.AgentMaxFilesToDrop = (int)maxFilesToDrop.Value;
            }
            if (!s.AgentKeepSelectedFilesVisibleAfterEnforced)
            {
                s.AgentKeepSelectedFilesVisibleAfter = TimeSpan.FromMilliseconds((int)keepFilesVisibleMs.Value);
            }

            if (!s.LanguageIdEnforced)
            {
                // Resolves the selected ID back to its locale string; the default entry matches no
                // language, leaving matchedLocale null.
                var langId = SelectedLanguage;
                string matchedLocale = null;
                foreach (var l in this.Languages)
                {
                    if (l.ID.Equals(langId))
                    {
                        matchedLocale = l.ID.Locale;
                        break;
                    }
                }
                // A null locale is written only when the settings currently hold a recognized
                // language. Choosing the default entry therefore clears an existing language; if
                // there is none, nothing is stored.
                if (matchedLocale != null || this.getLanguage(s).HasValue)
                {
                    MigrationUtils.Instance.SettingsLoader.SetLanguageId(matchedLocale, s);
                }
            }

            // The sender alias values are written without any enforcement check.
            s.PreferredSenderAlias = populateSelectorSender.Sender;
            s.PreferredSenderIsDefault = populateSelectorSender.TreatAsDefault;
            // Persists the same settings object that Init received from the provider.
            _provider.Save(s);
        }

        #region option 2
        /// <summary>
        /// Set only by Init; every handler reads these, so they are null until Init runs.
        /// </summary>
        private ISettingsProvider _provider;
        private SharedSettings _settings;
        #endregion

        private void lnkLogout_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SharedSettings s = _settings;
            // SAML logout is attempted only when it is allowed and a login flow can be derived
            // from the API key; otherwise only the local logout below runs.
            if (!s.NoSamlLogout)
            {
                LoginController controller = new LoginController(s, null);
                WebLoginFlowVersion? flow = controller.FlowByApiKey(s);

                if (flow != null)
                {
                    using (frmConfig frm = new frmConfig())
                    {
                        frm.Init(controller);
                        // frmConfig is shown only when DoSamlLogout returns true; the using
                        // disposes it in either case.
                        bool logout = frm.Controller.DoSamlLogout(this, s.GetUri(string.Empty), flow.Value);

                        if (logout)
                        {
                            frm.ShowDialog(this);
                        }
                    }
                }
            }
            // The local logout, save and close run on every path, including when SAML logout was
            // skipped or returned false.
            s.Logout(false);
            _provider.Save(s);
            // Retry gives the caller a result distinct from OK and Cancel.
            DialogResult = DialogResult.Retry;
            Close();
        }

        private void lnkOnlineHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ExecuteInBackground(OpenOnlineHelp);
        }

        /// <summary>
        /// Static, so it reads the current settings from MigrationUtils.Instance rather than this
        /// form's _settings. The using disposes the Process that Process.Start returns and
        /// tolerates a null return.
        /// </summary>
        private static void OpenOnlineHelp()
        {
            using (Process.Start(MigrationUtils.Instance.CurrentSettings.GetHelpUri("#outlook").ToString()))
            { }
        }

        private void frmOptions_Load(object sender, EventArgs e)
        {

        }

        private void selectorSenderAlias_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Re-evaluates whether the treat-as-default checkbox may be enabled for the newly
            // selected alias.
            this.populateSelectorSender.UpdateCheckboxEnabled();
        }
    }

    partial class frmOptions
    {
        // Fields

        private readonly Dictionary<LanguageId, int> cmbLanguageIndexes = new Dictionary<LanguageId, int>();
        /// <summary>
        /// Shared by all instances; supplies the VersionMask string.
        /// </summary>
        private static readonly ILocalization resourceLocalization = LocalizationFactory.Instance.GetLocalization(typeof(Properties.Resources));
        /// <summary>
        /// Created lazily by GetLanguageData and reused afterwards.
        /// </summary>
        private LanguageHolder lh;

        // Nested Types

        private struct LanguageData
        {
            private LanguageId id;
            private string nativeName;
            private string sortName;

            public LanguageId ID
            {
                get => id;
                set => id = value;
            }

            public string NativeName
            {
                get => nativeName;
                set => nativeName = value;
            }

            public string SortName
            {
                // Falls back to NativeName when SortName was never set; LanguageHolder always sets
                // it to the culture's DisplayName.
                get => this.sortName ?? this.NativeName;
                set => this.sortName = value;
            }

            /// <summary>
            /// The combo displays items through ToString, so this is the text the user sees.
            /// </summary>
            public override string ToString()
            {
                return this.NativeName;
            }
        }
        private class LanguageHolder
        {
            private readonly LanguageData[] languages;
            /// <summary>
            /// Builds a sorted, de-duplicated language list from raw locale strings; empty strings
            /// are skipped.
            /// </summary>
            public LanguageHolder(IEnumerable<string> languages)
            {
                var l = new List<LanguageData>();
                // Duplicates are detected by native name, ignoring case. The first locale string
                // that resolves to a given name wins, so two spellings of the same culture yield
                // one entry.
                var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var cultureMatcher = CultureInfoMatcher.Shared;
                foreach (var languageId in languages)
                {
                    if (!string.IsNullOrEmpty(languageId))
                    {
                        // Errors are captured per entry and traced, so one unparseable id does not
                        // stop the rest.
                        var e = Utils.ExecuteAndReturnError(() =>
                        {
                            CultureInfo lci = cultureMatcher.GetCultureInfo(languageId);
                            if (lci != null && h.Add(lci.NativeName))
                            {
                                // ID keeps the raw string from the settings, which is what
                                // getLanguage compares with LanguageId.
                                l.Add(new LanguageData
                                {
                                    ID = new LanguageId { Locale = languageId },
                                    NativeName = lci.NativeName,
                                    SortName = lci.DisplayName
                                });
                            }
                        });
                        if (e != null)
                        {
                            Utils.TraceError(FormattableString.Invariant($"Unable to parse language {languageId}: {e.Message}"));
                        }
                    }
                }
                
                this.languages = l.ToArray();

                // Sorts by display name ignoring case, so the combo order follows DisplayName
                // while the items show NativeName.
                Array.Sort(this.languages, (a, b) => string.Compare(a.SortName, b.SortName, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Yields copies of the structs, so callers cannot alter the stored array.
            /// </summary>
            public IEnumerable<LanguageData> Languages
            {
                get
                {
                    foreach (var l in this.languages)
                    {
                        yield return l;
                    }
                }
            }
        }

        /// <summary>
        /// A value type whose equality compares Locale, which lets it serve as the dictionary key.
        /// default(LanguageId) has a null Locale and marks the default entry.
        /// </summary>
        private struct LanguageId
        {
            public string Locale { get; set; }
        }
        private IContainer components;
        private RadioButton optionInsertAtBegin;
        private RadioButton optionInsertAtEnd;
        private Button btnOk;
        private Button btnCancel;
        private Label lblAutoUploadMb;
        private Label lblLoggedIn;
        private Label lblLoginName;
        private FlowLayoutPanel flowLayoutPanelTop;
        private LinkLabel lnkLogout;
        private Label lblVersion;
        private Label lblMaxFilesToDrop;
        private Label lblKeepFilesVisibleMs;
        private Label lblUserInterface;
        private ComboBox cmbLanguageSelector;
        private Label lblServerName;
        private TableLayoutPanel panelOptions;
        private FlowLayoutPanel panelAddMessageOptions;
        private FlowLayoutPanel panelLanguage;
        private LinkLabel lnkOnlineHelp;
        private RadioButton optionInsertAfterSignature;
        private FlowLayoutPanel panelUploadBodyOptions;
        private RadioButton optionUploadHtml;
        private RadioButton optionUploadPlainBody;
        private RadioButton optionDoNotUploadBody;
        private RadioButton optionInsertBeforeSignature;
        private TableLayoutPanel mainContainer;
        private Panel panel1;
        /// <summary>
        /// Labels used as section headers in rows 0 and 3 of panelOptions.
        /// </summary>
        private Label boxWindowsAgentOptions;
        private Label boxOutlookPluginOptions;
        /// <summary>
        /// Designer ranges: maxFilesToDrop and numAutoUploadMb accept 1 to 9999, keepFilesVisibleMs
        /// 1 to 99999999, all starting at 10; Init may widen numAutoUploadMb's range.
        /// </summary>
        private Infragistics.Win.UltraWinEditors.UltraNumericEditor maxFilesToDrop;
        private Infragistics.Win.UltraWinEditors.UltraNumericEditor keepFilesVisibleMs;
        private Infragistics.Win.UltraWinEditors.UltraNumericEditor numAutoUploadMb;
        private Label groupInsertText;
        private Label lblUploadBody;
        private CheckBox chkEnableMeetingsAutoSend;
        private System.Windows.Forms.FlowLayoutPanel flowSenderAlias;
        private System.Windows.Forms.Label labelSenderAlias;
        private System.Windows.Forms.ComboBox selectorSenderAlias;
        private System.Windows.Forms.CheckBox chkTreatSenderAsDefault;
        private ToolTip toolTip;

        /// <summary> 
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            // The tooltip is created with the components container and is released here; the base
            // Form disposes the child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmOptions));
            this.panelAddMessageOptions = new System.Windows.Forms.FlowLayoutPanel();
            this.optionInsertBeforeSignature = new System.Windows.Forms.RadioButton();
            this.optionInsertAfterSignature = new System.Windows.Forms.RadioButton();
            this.optionInsertAtBegin = new System.Windows.Forms.RadioButton();
            this.optionInsertAtEnd = new System.Windows.Forms.RadioButton();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblAutoUploadMb = new System.Windows.Forms.Label();
            this.lblLoggedIn = new System.Windows.Forms.Label();
            this.lblLoginName = new System.Windows.Forms.Label();
            this.flowLayoutPanelTop = new System.Windows.Forms.FlowLayoutPanel();
            this.lblServerName = new System.Windows.Forms.Label();
            this.lnkLogout = new System.Windows.Forms.LinkLabel();
            this.panelLanguage = new System.Windows.Forms.FlowLayoutPanel();
            this.lblUserInterface = new System.Windows.Forms.Label();
            this.cmbLanguageSelector = new System.Windows.Forms.ComboBox();
            this.lnkOnlineHelp = new System.Windows.Forms.LinkLabel();
            this.lblVersion = new System.Windows.Forms.Label();
            this.panelUploadBodyOptions = new System.Windows.Forms.FlowLayoutPanel();
            this.optionUploadHtml = new System.Windows.Forms.RadioButton();
            this.optionUploadPlainBody = new System.Windows.Forms.RadioButton();
            this.optionDoNotUploadBody = new System.Windows.Forms.RadioButton();
            this.panelOptions = new System.Windows.Forms.TableLayoutPanel();
            this.maxFilesToDrop = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
            this.keepFilesVisibleMs = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
            this.numAutoUploadMb = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
            this.boxWindowsAgentOptions = new System.Windows.Forms.Label();
            this.lblKeepFilesVisibleMs = new System.Windows.Forms.Label();
            this.lblMaxFilesToDrop = new System.Windows.Forms.Label();
            this.boxOutlookPluginOptions = new System.Windows.Forms.Label();
            this.groupInsertText = new System.Windows.Forms.Label();
            this.lblUploadBody = new System.Windows.Forms.Label();
            this.chkEnableMeetingsAutoSend = new System.Windows.Forms.CheckBox();
            this.flowSenderAlias = new System.Windows.Forms.FlowLayoutPanel();
            this.chkTreatSenderAsDefault = new System.Windows.Forms.CheckBox();
            this.labelSenderAlias = new System.Windows.Forms.Label();
            this.selectorSenderAlias = new System.Windows.Forms.ComboBox();
            this.mainContainer = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.panelAddMessageOptions.SuspendLayout();
            this.flowLayoutPanelTop.SuspendLayout();
            this.panelLanguage.SuspendLayout();
            this.panelUploadBodyOptions.SuspendLayout();
            this.panelOptions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.maxFilesToDrop)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.keepFilesVisibleMs)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAutoUploadMb)).BeginInit();
            this.flowSenderAlias.SuspendLayout();
            this.mainContainer.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelAddMessageOptions
            // 
            resources.ApplyResources(this.panelAddMessageOptions, "panelAddMessageOptions");
            this.panelOptions.SetColumnSpan(this.panelAddMessageOptions, 2);
            this.panelAddMessageOptions.Controls.Add(this.optionInsertBeforeSignature);
            this.panelAddMessageOptions.Controls.Add(this.optionInsertAfterSignature);
            this.panelAddMessageOptions.Controls.Add(this.optionInsertAtBegin);
            this.panelAddMessageOptions.Controls.Add(this.optionInsertAtEnd);
            this.panelAddMessageOptions.Name = "panelAddMessageOptions";
            // 
            // optionInsertBeforeSignature
            // 
            resources.ApplyResources(this.optionInsertBeforeSignature, "optionInsertBeforeSignature");
            this.optionInsertBeforeSignature.Name = "optionInsertBeforeSignature";
            this.optionInsertBeforeSignature.UseVisualStyleBackColor = true;
            // 
            // optionInsertAfterSignature
            // 
            resources.ApplyResources(this.optionInsertAfterSignature, "optionInsertAfterSignature");
            this.optionInsertAfterSignature.Name = "optionInsertAfterSignature";
            this.optionInsertAfterSignature.UseVisualStyleBackColor = true;
            // 
            // optionInsertAtBegin
            // 
            resources.ApplyResources(this.optionInsertAtBegin, "optionInsertAtBegin");
            this.optionInsertAtBegin.Name = "optionInsertAtBegin";
            this.optionInsertAtBegin.UseVisualStyleBackColor = true;
            // 
            // optionInsertAtEnd
            // 
            resources.ApplyResources(this.optionInsertAtEnd, "optionInsertAtEnd");
            this.optionInsertAtEnd.Name = "optionInsertAtEnd";
            this.optionInsertAtEnd.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.button1_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // lblAutoUploadMb
            // 
            resources.ApplyResources(this.lblAutoUploadMb, "lblAutoUploadMb");
            this.lblAutoUploadMb.Name = "lblAutoUploadMb";
            // 
            // lblLoggedIn
            // 
            resources.ApplyResources(this.lblLoggedIn, "lblLoggedIn");
            this.lblLoggedIn.Name = "lblLoggedIn";
            // 
            // lblLoginName
            // 
            resources.ApplyResources(this.lblLoginName, "lblLoginName");
            this.lblLoginName.Name = "lblLoginName";
            // 
            // flowLayoutPanelTop
            // 
            resources.ApplyResources(this.flowLayoutPanelTop, "flowLayoutPanelTop");
            this.flowLayoutPanelTop.Controls.Add(this.lblLoggedIn);
            this.flowLayoutPanelTop.Controls.Add(this.lblLoginName);
            this.flowLayoutPanelTop.Controls.Add(this.lblServerName);
            this.flowLayoutPanelTop.Controls.Add(this.lnkLogout);
            this.flowLayoutPanelTop.Controls.Add(this.panelLanguage);
            this.flowLayoutPanelTop.Controls.Add(this.lnkOnlineHelp);
            this.flowLayoutPanelTop.Controls.Add(this.lblVersion);
            this.flowLayoutPanelTop.Name = "flowLayoutPanelTop";
            // 
            // lblServerName
            // 
            resources.ApplyResources(this.lblServerName, "lblServerName");
            this.lblServerName.Name = "lblServerName";
            // 
            // lnkLogout
            // 
            resources.ApplyResources(this.lnkLogout, "lnkLogout");
            this.flowLayoutPanelTop.SetFlowBreak(this.lnkLogout, true);
            this.lnkLogout.Name = "lnkLogout";
            this.lnkLogout.TabStop = true;
            this.lnkLogout.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLogout_LinkClicked);
            // 
            // panelLanguage
            // 
            resources.ApplyResources(this.panelLanguage, "panelLanguage");
            this.panelLanguage.Controls.Add(this.lblUserInterface);
            this.panelLanguage.Controls.Add(this.cmbLanguageSelector);
            this.panelLanguage.Name = "panelLanguage";
            // 
            // lblUserInterface
            // 
            resources.ApplyResources(this.lblUserInterface, "lblUserInterface");
            this.lblUserInterface.Name = "lblUserInterface";
            // 
            // cmbLanguageSelector
            // 
            resources.ApplyResources(this.cmbLanguageSelector, "cmbLanguageSelector");
            this.cmbLanguageSelector.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.panelLanguage.SetFlowBreak(this.cmbLanguageSelector, true);
            this.cmbLanguageSelector.FormattingEnabled = true;
            this.cmbLanguageSelector.Items.AddRange(new object[] {
            resources.GetString("cmbLanguageSelector.Items")});
            this.cmbLanguageSelector.Name = "cmbLanguageSelector";
            // 
            // lnkOnlineHelp
            // 
            resources.ApplyResources(this.lnkOnlineHelp, "lnkOnlineHelp");
            this.lnkOnlineHelp.Name = "lnkOnlineHelp";
            this.lnkOnlineHelp.TabStop = true;
            this.lnkOnlineHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkOnlineHelp_LinkClicked);
            // 
            // lblVersion
            // 
            resources.ApplyResources(this.lblVersion, "lblVersion");
            this.lblVersion.Name = "lblVersion";
            // 
            // panelUploadBodyOptions
            // 
            resources.ApplyResources(this.panelUploadBodyOptions, "panelUploadBodyOptions");
            this.panelOptions.SetColumnSpan(this.panelUploadBodyOptions, 2);
            this.panelUploadBodyOptions.Controls.Add(this.optionUploadHtml);
            this.panelUploadBodyOptions.Controls.Add(this.optionUploadPlainBody);
            this.panelUploadBodyOptions.Controls.Add(this.optionDoNotUploadBody);
            this.panelUploadBodyOptions.Name = "panelUploadBodyOptions";
            // 
            // optionUploadHtml
            // 
            resources.ApplyResources(this.optionUploadHtml, "optionUploadHtml");
            this.optionUploadHtml.Name = "optionUploadHtml";
            this.optionUploadHtml.UseVisualStyleBackColor = true;
            // 
            // optionUploadPlainBody
            // 
            resources.ApplyResources(this.optionUploadPlainBody, "optionUploadPlainBody");
            this.optionUploadPlainBody.Name = "optionUploadPlainBody";
            this.optionUploadPlainBody.UseVisualStyleBackColor = true;
            // 
            // optionDoNotUploadBody
            // 
            resources.ApplyResources(this.optionDoNotUploadBody, "optionDoNotUploadBody");
            this.optionDoNotUploadBody.Name = "optionDoNotUploadBody";
            this.optionDoNotUploadBody.UseVisualStyleBackColor = true;
            // 
            // panelOptions
            // 
            resources.ApplyResources(this.panelOptions, "panelOptions");
            this.mainContainer.SetColumnSpan(this.panelOptions, 2);
            this.panelOptions.Controls.Add(this.panelUploadBodyOptions, 0, 11);
            this.panelOptions.Controls.Add(this.panelAddMessageOptions, 0, 9);
            this.panelOptions.Controls.Add(this.maxFilesToDrop, 1, 1);
            this.panelOptions.Controls.Add(this.keepFilesVisibleMs, 1, 2);
            this.panelOptions.Controls.Add(this.numAutoUploadMb, 1, 4);
            this.panelOptions.Controls.Add(this.lblAutoUploadMb, 0, 4);
            this.panelOptions.Controls.Add(this.boxWindowsAgentOptions, 0, 0);
            this.panelOptions.Controls.Add(this.lblKeepFilesVisibleMs, 0, 2);
            this.panelOptions.Controls.Add(this.lblMaxFilesToDrop, 0, 1);
            this.panelOptions.Controls.Add(this.boxOutlookPluginOptions, 0, 3);
            this.panelOptions.Controls.Add(this.groupInsertText, 0, 8);
            this.panelOptions.Controls.Add(this.lblUploadBody, 0, 10);
            this.panelOptions.Controls.Add(this.chkEnableMeetingsAutoSend, 0, 5);
            this.panelOptions.Controls.Add(this.flowSenderAlias, 0, 12);
            this.panelOptions.Name = "panelOptions";
            // 
            // maxFilesToDrop
            // 
            resources.ApplyResources(this.maxFilesToDrop, "maxFilesToDrop");
            this.maxFilesToDrop.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
            this.maxFilesToDrop.MaskInput = "nnnn";
            this.maxFilesToDrop.MaxValue = 9999;
            this.maxFilesToDrop.MinValue = 1;
            this.maxFilesToDrop.Name = "maxFilesToDrop";
            this.maxFilesToDrop.PromptChar = ' ';
            this.maxFilesToDrop.SpinButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.OnMouseEnter;
            this.maxFilesToDrop.Value = 10;
            // 
            // keepFilesVisibleMs
            // 
            resources.ApplyResources(this.keepFilesVisibleMs, "keepFilesVisibleMs");
            this.keepFilesVisibleMs.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
            this.keepFilesVisibleMs.MaskInput = "nnnnnnnn";
            this.keepFilesVisibleMs.MaxValue = 99999999;
            this.keepFilesVisibleMs.MinValue = 1;
            this.keepFilesVisibleMs.Name = "keepFilesVisibleMs";
            this.keepFilesVisibleMs.PromptChar = ' ';
            this.keepFilesVisibleMs.SpinButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.OnMouseEnter;
            this.keepFilesVisibleMs.Value = 10;
            // 
            // numAutoUploadMb
            // 
            resources.ApplyResources(this.numAutoUploadMb, "numAutoUploadMb");
            this.numAutoUploadMb.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
            this.numAutoUploadMb.MaskInput = "nnnn";
            this.numAutoUploadMb.MaxValue = 9999;
            this.numAutoUploadMb.MinValue = 1;
            this.numAutoUploadMb.Name = "numAutoUploadMb";
            this.numAutoUploadMb.PromptChar = ' ';
            this.numAutoUploadMb.SpinButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.OnMouseEnter;
            this.numAutoUploadMb.Value = 10;
            // 
            // boxWindowsAgentOptions
            // 
            resources.ApplyResources(this.boxWindowsAgentOptions, "boxWindowsAgentOptions");
            this.boxWindowsAgentOptions.Name = "boxWindowsAgentOptions";
            // 
            // lblKeepFilesVisibleMs
            // 
            resources.ApplyResources(this.lblKeepFilesVisibleMs, "lblKeepFilesVisibleMs");
            this.lblKeepFilesVisibleMs.Name = "lblKeepFilesVisibleMs";
            // 
            // lblMaxFilesToDrop
            // 
            resources.ApplyResources(this.lblMaxFilesToDrop, "lblMaxFilesToDrop");
            this.lblMaxFilesToDrop.Name = "lblMaxFilesToDrop";
            // 
            // boxOutlookPluginOptions
            // 
            resources.ApplyResources(this.boxOutlookPluginOptions, "boxOutlookPluginOptions");
            this.boxOutlookPluginOptions.Name = "boxOutlookPluginOptions";
            // 
            // groupInsertText
            // 
            resources.ApplyResources(this.groupInsertText, "groupInsertText");
            this.groupInsertText.Name = "groupInsertText";
            // 
            // lblUploadBody
            // 
            resources.ApplyResources(this.lblUploadBody, "lblUploadBody");
            this.lblUploadBody.Name = "lblUploadBody";
            // 
            // chkEnableMeetingsAutoSend
            // 
            resources.ApplyResources(this.chkEnableMeetingsAutoSend, "chkEnableMeetingsAutoSend");
            this.panelOptions.SetColumnSpan(this.chkEnableMeetingsAutoSend, 2);
            this.chkEnableMeetingsAutoSend.Name = "chkEnableMeetingsAutoSend";
            this.chkEnableMeetingsAutoSend.UseVisualStyleBackColor = true;
            // 
            // flowSenderAlias
            // 
            resources.ApplyResources(this.flowSenderAlias, "flowSenderAlias");
            this.panelOptions.SetColumnSpan(this.flowSenderAlias, 2);
            this.flowSenderAlias.Controls.Add(this.labelSenderAlias);
            this.flowSenderAlias.Controls.Add(this.selectorSenderAlias);
            this.flowSenderAlias.Controls.Add(this.chkTreatSenderAsDefault);
            this.flowSenderAlias.Name = "flowSenderAlias";
            // 
            // chkTreatSenderAsDefault
            // 
            resources.ApplyResources(this.chkTreatSenderAsDefault, "chkTreatSenderAsDefault");
            this.chkTreatSenderAsDefault.Name = "chkTreatSenderAsDefault";
            this.toolTip.SetToolTip(this.chkTreatSenderAsDefault, resources.GetString("chkTreatSenderAsDefault.ToolTip"));
            this.chkTreatSenderAsDefault.UseVisualStyleBackColor = true;
            // 
            // labelSenderAlias
            // 
            resources.ApplyResources(this.labelSenderAlias, "labelSenderAlias");
            this.labelSenderAlias.Name = "labelSenderAlias";
            // 
            // selectorSenderAlias
            // 
            this.selectorSenderAlias.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.selectorSenderAlias, "selectorSenderAlias");
            this.selectorSenderAlias.FormattingEnabled = true;
            this.selectorSenderAlias.Name = "selectorSenderAlias";
            this.selectorSenderAlias.SelectedIndexChanged += new System.EventHandler(this.selectorSenderAlias_SelectedIndexChanged);
            // 
            // mainContainer
            // 
            resources.ApplyResources(this.mainContainer, "mainContainer");
            this.mainContainer.Controls.Add(this.panelOptions, 0, 1);
            this.mainContainer.Controls.Add(this.panel1, 1, 0);
            this.mainContainer.Controls.Add(this.flowLayoutPanelTop, 0, 0);
            this.mainContainer.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.mainContainer.Name = "mainContainer";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnOk);
            this.panel1.Controls.Add(this.btnCancel);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // toolTip
            // 
            this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // frmOptions
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.mainContainer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmOptions";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Load += new System.EventHandler(this.frmOptions_Load);
            this.panelAddMessageOptions.ResumeLayout(false);
            this.panelAddMessageOptions.PerformLayout();
            this.flowLayoutPanelTop.ResumeLayout(false);
            this.flowLayoutPanelTop.PerformLayout();
            this.panelLanguage.ResumeLayout(false);
            this.panelLanguage.PerformLayout();
            this.panelUploadBodyOptions.ResumeLayout(false);
            this.panelUploadBodyOptions.PerformLayout();
            this.panelOptions.ResumeLayout(false);
            this.panelOptions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.maxFilesToDrop)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.keepFilesVisibleMs)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAutoUploadMb)).EndInit();
            this.flowSenderAlias.ResumeLayout(false);
            this.flowSenderAlias.PerformLayout();
            this.mainContainer.ResumeLayout(false);
            this.mainContainer.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
