/*
 * Builds a small top-most dialog with an expiry date, a download count, a sender drop-down and
 * OK/Cancel buttons that close it with the matching DialogResult. The constructor lays out the
 * controls, adjusts them for DPI, then wraps four of them in skin interfaces from SkinFactory.
 * Callers reach those controls only through the wrappers exposed by the read-only properties.
 * ReapplyUiResources can be called at any time to load localized layout and captions again.
 */
using System.Windows.Forms;
using SelveNor.WinUI.Skins;


namespace SelveNor
{
    public partial class frmCustomPreferences : Form
    {
        public frmCustomPreferences()
        {
            // InitializeComponent must run first, because the controls passed to FixDpi and to the
            // Create calls below are only created there.
            InitializeComponent();
            FormUtils.FixDpi(this);

            // Each Create call pairs one control with a skin interface and returns the wrapper
            // through out, which is how the readonly fields get set inside the constructor.
            WinUI.Skins.SkinFactory.Instance.Create<ISkinIntValueEditor, Infragistics.Win.UltraWinEditors.UltraNumericEditor>(numDownloads, out _numberOfDownloads);
            WinUI.Skins.SkinFactory.Instance.Create<ISkinDateValueSelector, Infragistics.Win.UltraWinEditors.UltraDateTimeEditor>(selectExpire, out _expirationDateSelector);
            WinUI.Skins.SkinFactory.Instance.Create<ISkinListSelector, ComboBox>(selectorSender, out _senderSelector);
            WinUI.Skins.SkinFactory.Instance.Create<ISkinElement, Label>(labelSender, out _senderLabel);
        }


        public void ReapplyUiResources()
        {
            // The using block disposes the localization object once every control has received its
            // resources.
            using (var displayInfo = WinUI.WindowsFormUtilities.Localize(this, typeof(Properties.Resources)))
            {
                var localization = displayInfo.ControlLocalization;
                localization.ApplyResources(tableContainer, "tableContainer");
                localization.ApplyResources(selectExpire, "dtSelect");
                localization.ApplyResources(lblDownloads, "lblDownloads", ButtonCaptions.LabelNumberOfDownloadsShort);
                localization.ApplyResources(labelExpire, "labelExpire", ButtonCaptions.LabelFilesExpire);
                localization.ApplyResources(selectExpire, "selectExpire");
                localization.ApplyResources(labelSender, "labelSender");
                localization.ApplyResources(selectorSender, "selectorSender", ButtonCaptions.LabelSenderAlias);
                localization.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                localization.ApplyResources(btnOk, "btnOk", ButtonCaptions.ButtonOkCaption);
                // "$this" is the form itself, so it is applied after its child controls.
                localization.ApplyResources(this, "$this");
            }
        }


        /// <summary>
        /// These are assigned only in the constructor, and the getters below return the same
        /// wrapper objects on every call.
        /// </summary>
        private readonly ISkinIntValueEditor _numberOfDownloads;
        private readonly ISkinDateValueSelector _expirationDateSelector;
        private readonly ISkinListSelector _senderSelector;
        private readonly ISkinElement _senderLabel;


        public ISkinListSelector SenderSelector
        {
            get
            {
                return _senderSelector;
            }
        }

        public ISkinElement SenderLabel
        {
            get
            {
                return _senderLabel;
            }
        }

        public ISkinIntValueEditor NumberOfDownloads
        {
            get
            {
                return _numberOfDownloads;
            }
        }

        public ISkinDateValueSelector ExpirationDateSelector
        {
            get
            {
                return _expirationDateSelector;
            }
        }

    }
}
