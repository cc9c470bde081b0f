/*
 * Dialog for what happens to attachments when an email is sent: do nothing, ask, or allow upload,
 * plus the smallest attachment size that triggers asking and automatic upload. Init copies a
 * SharedSettings object into the radio buttons and MB editors. EnableGroups then disables whatever
 * the settings mark as enforced or the chosen mode makes irrelevant, and AdjustMinimums keeps the
 * ask size no larger than the auto-upload size. Sizes are stored in KB and shown in whole MB. OK
 * writes the non-enforced choices back into the same SharedSettings instance, and Cancel leaves it
 * untouched.
 */
using SelveNor.Localization;
using SelveNor.Settings;
using SelveNor.WinUI;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SelveNor
{
  public class frmAskUploadAttachmentsSettings : Form
  {
    /// <summary>
    /// The settings object passed to Init. It is edited in place on OK and read by EnableGroups, so
    /// Init must run before any option handler fires.
    /// </summary>
    private SharedSettings _settings;
    /// <summary>
    /// True while Init sets the controls, so AdjustMinimums does nothing until all loaded values
    /// are in place.
    /// </summary>
    private bool inInit = false;

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.GroupBox groupOnEmailSent;
    private System.Windows.Forms.RadioButton optionAllowUpload;
    private System.Windows.Forms.RadioButton optionAllowAsk;
    private System.Windows.Forms.RadioButton optionNoAction;
    private System.Windows.Forms.GroupBox groupBoxAskUpload;
    private System.Windows.Forms.RadioButton optionAskUploadSize;
    private System.Windows.Forms.RadioButton optionAskUploadAnySize;
    private System.Windows.Forms.GroupBox groupBoxAutoUpload;
    private System.Windows.Forms.RadioButton optionAutoUploadSize;
    private System.Windows.Forms.RadioButton optionAutoUploadAnySize;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanelBottom;
    private System.Windows.Forms.TableLayoutPanel flowLayoutPanelWhenSending;
    private System.Windows.Forms.TableLayoutPanel flowLayoutPanelAskUpload;
    private System.Windows.Forms.TableLayoutPanel flowLayoutPanelAutoUpload;
    private System.Windows.Forms.TableLayoutPanel mainContainer;
    /// <summary>
    /// Both size editors hold whole MB; the designer gives them a range of 1 to 9999 and a starting
    /// value of 10.
    /// </summary>
    private Infragistics.Win.UltraWinEditors.UltraNumericEditor minFileSizeAsk;
    private Infragistics.Win.UltraWinEditors.UltraNumericEditor minFileSizeAutoUpload;

    public frmAskUploadAttachmentsSettings()
    {
      this.InitializeComponent();
      FormUtils.FixDpi(this);
      this.ReapplyUiResources();
    }

    /// <summary>
    /// Texts come from the localization layer; the two buttons are also given the shared OK and
    /// Cancel captions.
    /// </summary>
    public void ReapplyUiResources()
    {
      using (var loc = FormUtils.Localize(this))
      {
        ILocalization cli = loc.ControlLocalization;
        cli.ApplyResources(this.groupOnEmailSent, "groupOnEmailSent");
        cli.ApplyResources(this.optionAllowUpload, "optionAllowUpload");
        cli.ApplyResources(this.optionAllowAsk, "optionAllowAsk");
        cli.ApplyResources(this.optionNoAction, "optionNoAction");
        cli.ApplyResources(this.groupBoxAskUpload, "groupBoxAskUpload");
        cli.ApplyResources(this.minFileSizeAsk, "minFileSizeAsk");
        cli.ApplyResources(this.optionAskUploadSize, "optionAskUploadSize");
        cli.ApplyResources(this.optionAskUploadAnySize, "optionAskUploadAnySize");
        cli.ApplyResources(this.groupBoxAutoUpload, "groupBoxAutoUpload");
        cli.ApplyResources(this.optionAutoUploadSize, "optionAutoUploadSize");
        cli.ApplyResources(this.optionAutoUploadAnySize, "optionAutoUploadAnySize");
        cli.ApplyResources(this.btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
        cli.ApplyResources(this.btnOk, "btnOk", ButtonCaptions.ButtonOkCaption);

        cli.ApplyResources(this, "$this");
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
    }

    /// <summary>
    /// Loads settings into the controls. Because inInit is still true when EnableGroups runs at the
    /// end, the cross limits between the two editors are applied only on the first change after
    /// loading.
    /// </summary>
    public void Init(SharedSettings settings)
    {
      if (settings == null)
      {
        throw new ArgumentNullException("settings");
      }
      this.inInit = true;
      this._settings = settings;

      switch (settings.AutoUploadWhenSendEmail)
      {
        case AutoUploadWhenSendEmail.AskUpload:
          this.optionAllowAsk.Checked = true;
          break;

        case AutoUploadWhenSendEmail.AllowUpload:
          this.optionAllowUpload.Checked = true;
          break;

        // Any other stored mode, including AlwaysDeny, shows as no action.
        default:
          this.optionNoAction.Checked = true;
          break;
      }

      // A stored value of 0 or less means no ask limit and shows as any size.
      if (settings.AutoUploadWhenSendThresholdDisplayKb > 0)
      {
        // When both limits are set, the ask editor shows the smaller one: ask 5120 KB and
        // auto-upload 2048 KB show 2 MB.
        int min = settings.AutoUploadWhenSendThresholdDisplayKb;
        if (settings.AutoUploadWhenSendThresholdAutoSendKb > 0 && settings.AutoUploadWhenSendThresholdAutoSendKb < min)
        {
          min = settings.AutoUploadWhenSendThresholdAutoSendKb;
        }
        frmAskUploadAttachmentsSettings.SetValue(this.minFileSizeAsk, min);
        this.optionAskUploadSize.Checked = true;
      }
      else
      {
        this.optionAskUploadAnySize.Checked = true;
      }
      if (settings.AutoUploadWhenSendThresholdAutoSendKb > 0)
      {
        frmAskUploadAttachmentsSettings.SetValue(this.minFileSizeAutoUpload, settings.AutoUploadWhenSendThresholdAutoSendKb);
        this.optionAutoUploadSize.Checked = true;
      }
      else
      {
        this.optionAutoUploadAnySize.Checked = true;
      }
      this.EnableGroups();

      this.inInit = false;
    }

    /// <summary>
    /// The whole MB that the editors show for a KB value: rounded down, never below 1.
    /// </summary>
    private static int ShownMb(int kbvalue)
    {
      // Examples: 500 KB shows 1 MB, and 3000 KB shows 2 MB.
      return Math.Max(1, kbvalue / 1024);
    }

    /// <summary>
    /// Shows a KB value as MB, first widening the editor's range when that MB lies outside it. A
    /// stored 20,480,000 KB (20000 MB) raises the maximum from 9999 to 20000 before the value is
    /// set.
    /// </summary>
    private static void SetValue(Infragistics.Win.UltraWinEditors.UltraNumericEditor editor, int kbvalue)
    {
      int mbValue = ShownMb(kbvalue);
      if ((int)editor.MinValue > mbValue)
      {
        editor.MinValue = mbValue;
      }
      if ((int)editor.MaxValue < mbValue)
      {
        editor.MaxValue = mbValue;
      }
      editor.Value = mbValue;
    }

    private static void SetValue(NumericUpDown editor, int kbvalue)
    {
      int mbValue = ShownMb(kbvalue);
      if (editor.Minimum > mbValue)
      {
        editor.Minimum = mbValue;
      }
      if (editor.Maximum < mbValue)
      {
        editor.Maximum = mbValue;
      }
      editor.Value = mbValue;
    }

    /// <summary>
    /// Reads the mode from the radio buttons. When neither ask nor allow upload is checked, the
    /// result is AlwaysDeny.
    /// </summary>
    private AutoUploadWhenSendEmail AutoUploadWhenSendEmail
    {
      get
      {
        if (this.optionAllowAsk.Checked)
        {
          return AutoUploadWhenSendEmail.AskUpload;
        }
        else if (this.optionAllowUpload.Checked)
        {
          return AutoUploadWhenSendEmail.AllowUpload;
        }
        return AutoUploadWhenSendEmail.AlwaysDeny;
      }
    }

    private void optionAllowAsk_CheckedChanged(object sender, EventArgs e)
    {
      this.EnableGroups();
    }

    private void optionAllowUpload_CheckedChanged(object sender, EventArgs e)
    {
      this.EnableGroups();
    }

    /// <summary>
    /// Called from Init and whenever the ask or allow-upload option changes. Choosing no action
    /// unchecks one of those two, so their handlers cover it too.
    /// </summary>
    private void EnableGroups()
    {
      // An enforced mode locks all three options but leaves the size groups to their own enforced
      // flags.
      this.flowLayoutPanelWhenSending.Enabled = !this._settings.AutoUploadWhenSendEmailEnforced;

      var aue = this.AutoUploadWhenSendEmail;
      // The ask size matters for both ask and allow upload; the auto-upload size matters only for
      // allow upload.
      this.groupBoxAskUpload.Enabled = aue != AutoUploadWhenSendEmail.AlwaysDeny && !this._settings.AutoUploadWhenSendThresholdDisplayKbEnforced;
      this.groupBoxAutoUpload.Enabled = aue == AutoUploadWhenSendEmail.AllowUpload && !this._settings.AutoUploadWhenSendThresholdAutoSendKbEnforced;
      this.AdjustMinimums();
      this.EnableConfigurableLimits();
    }

    private void minFileSizeAsk_ValueChanged(object sender, EventArgs e)
    {
      this.AdjustMinimums();
    }

    private void optionAskUploadAnySize_CheckedChanged(object sender, EventArgs e)
    {
      this.AdjustMinimums();
    }

    private void optionAutoUploadAnySize_CheckedChanged(object sender, EventArgs e)
    {
      this.AdjustMinimums();
    }

    private void minFileSizeAutoUpload_ValueChanged(object sender, EventArgs e)
    {
      this.AdjustMinimums();
    }

    /// <summary>
    /// While allow upload is chosen, keeps the ask size no larger than the auto-upload size by
    /// making each editor bound the other.
    /// </summary>
    private void AdjustMinimums()
    {
      if (this.inInit)
      {
        return;
      }
      if (this.AutoUploadWhenSendEmail == AutoUploadWhenSendEmail.AllowUpload)
      {
        // The maximum is raised first so the new minimum never exceeds it. Ask 50 with an
        // auto-upload max of 40 lifts that max to 50 before the min becomes 50.
        if ((int)this.minFileSizeAutoUpload.MaxValue < (int)this.minFileSizeAsk.Value)
        {
          this.minFileSizeAutoUpload.MaxValue = this.minFileSizeAsk.Value;
        }
        this.minFileSizeAutoUpload.MinValue = this.minFileSizeAsk.Value;

        int autoUpload = (int)this.minFileSizeAutoUpload.Value;
        // Ask 20 with auto-upload 50 gives an auto-upload range of 20 up to its max and an ask max
        // of 50.
        if (autoUpload > 0)
        {
          this.minFileSizeAsk.MaxValue = autoUpload;
        }
      }
      else
      {
        // Without allow upload there is no auto-upload limit to respect, so the ask maximum goes
        // back to 9999, or to the current value if a loaded one is larger.
        this.minFileSizeAsk.MaxValue = 1;
        this.minFileSizeAsk.MaxValue = Math.Max((int)this.minFileSizeAsk.Value, 9999);
      }
    }

    /// <summary>
    /// Turns the MB shown in the editor back into KB for saving. If the saved KB value still shows
    /// as the same MB, it is kept as it is, so a limit not given in whole MB survives an unchanged
    /// OK. Example: 1500 KB shows as 1 MB; saving 1 keeps 1500, saving 2 gives 2048. Returns 0 when
    /// "any size" is chosen, and 0 means no limit.
    /// </summary>
    private static int UpdateThreshold(int currentKbValue, bool sizeSet, int mbValue)
    {
      // If the size option is checked but the editor gave 0, ShownMb of the old value is at least
      // 1 and cannot match, so the result is 0, the same as no limit.
      if (sizeSet)
      {
        int newValue = mbValue;
        if (ShownMb(currentKbValue) == newValue)
        {
          return currentKbValue;
        }
        else
        {
          return newValue * 1024;
        }
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Reads an editor value as whole MB. Null, zero, negative or unconvertible values give 0.
    /// </summary>
    private static int ToInt(object value)
    {
      try
      {
        int mbv = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        if (mbv > 0)
        {
          return mbv;
        }
      }
      catch
      {
      }
      return 0;
    }

    /// <summary>
    /// The mode is saved first, so the threshold checks below see the mode now in force, whether
    /// enforced or chosen. A threshold keeps its stored value when its group does not apply to that
    /// mode or is enforced.
    /// </summary>
    private void btnOk_Click(object sender, EventArgs e)
    {
      if (this._settings != null)
      {
        if (!this._settings.AutoUploadWhenSendEmailEnforced)
        {
          this._settings.AutoUploadWhenSendEmail = this.AutoUploadWhenSendEmail;
        }
        if (this._settings.AutoUploadWhenSendEmail != AutoUploadWhenSendEmail.AlwaysDeny && !this._settings.AutoUploadWhenSendThresholdDisplayKbEnforced)
        {
          this._settings.AutoUploadWhenSendThresholdDisplayKb = frmAskUploadAttachmentsSettings.UpdateThreshold(
            this._settings.AutoUploadWhenSendThresholdDisplayKb,
            this.optionAskUploadSize.Checked,
            frmAskUploadAttachmentsSettings.ToInt(this.minFileSizeAsk.Value));
        }
        if (this._settings.AutoUploadWhenSendEmail == AutoUploadWhenSendEmail.AllowUpload && !this._settings.AutoUploadWhenSendThresholdAutoSendKbEnforced)
        {
          this._settings.AutoUploadWhenSendThresholdAutoSendKb = frmAskUploadAttachmentsSettings.UpdateThreshold(
            this._settings.AutoUploadWhenSendThresholdAutoSendKb,
            this.optionAutoUploadSize.Checked,
            frmAskUploadAttachmentsSettings.ToInt(this.minFileSizeAutoUpload.Value));
        }
      }

      // Setting DialogResult and closing returns OK to a ShowDialog caller.
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    /// <summary>
    /// An editor is usable only when its own size option is checked, and the group's Enabled state
    /// still applies on top of that.
    /// </summary>
    private void EnableConfigurableLimits()
    {
      this.minFileSizeAsk.Enabled = this.optionAskUploadSize.Checked;
      this.minFileSizeAutoUpload.Enabled = this.optionAutoUploadSize.Checked;
    }

    private void optionAskUploadSize_CheckedChanged(object sender, EventArgs e)
    {
      this.EnableConfigurableLimits();
    }

    private void optionAutoUploadSize_CheckedChanged(object sender, EventArgs e)
    {
      this.EnableConfigurableLimits();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: three option groups and the OK/Cancel row, stacked in mainContainer.
    /// optionNoAction has no CheckedChanged handler. OK is both the AcceptButton and bound to
    /// btnOk_Click, while Cancel only closes with DialogResult.Cancel.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAskUploadAttachmentsSettings));
      this.groupOnEmailSent = new System.Windows.Forms.GroupBox();
      this.flowLayoutPanelWhenSending = new System.Windows.Forms.TableLayoutPanel();
      this.optionAllowUpload = new System.Windows.Forms.RadioButton();
      this.optionAllowAsk = new System.Windows.Forms.RadioButton();
      this.optionNoAction = new System.Windows.Forms.RadioButton();
      this.groupBoxAskUpload = new System.Windows.Forms.GroupBox();
      this.flowLayoutPanelAskUpload = new System.Windows.Forms.TableLayoutPanel();
      this.optionAskUploadSize = new System.Windows.Forms.RadioButton();
      this.minFileSizeAsk = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
      this.optionAskUploadAnySize = new System.Windows.Forms.RadioButton();
      this.groupBoxAutoUpload = new System.Windows.Forms.GroupBox();
      this.flowLayoutPanelAutoUpload = new System.Windows.Forms.TableLayoutPanel();
      this.minFileSizeAutoUpload = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
      this.optionAutoUploadSize = new System.Windows.Forms.RadioButton();
      this.optionAutoUploadAnySize = new System.Windows.Forms.RadioButton();
      this.btnCancel = new System.Windows.Forms.Button();
      this.btnOk = new System.Windows.Forms.Button();
      this.tableLayoutPanelBottom = new System.Windows.Forms.TableLayoutPanel();
      this.mainContainer = new System.Windows.Forms.TableLayoutPanel();
      this.groupOnEmailSent.SuspendLayout();
      this.flowLayoutPanelWhenSending.SuspendLayout();
      this.groupBoxAskUpload.SuspendLayout();
      this.flowLayoutPanelAskUpload.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.minFileSizeAsk)).BeginInit();
      this.groupBoxAutoUpload.SuspendLayout();
      this.flowLayoutPanelAutoUpload.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.minFileSizeAutoUpload)).BeginInit();
      this.tableLayoutPanelBottom.SuspendLayout();
      this.mainContainer.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupOnEmailSent
      // 
      resources.ApplyResources(this.groupOnEmailSent, "groupOnEmailSent");
      this.groupOnEmailSent.Controls.Add(this.flowLayoutPanelWhenSending);
      this.groupOnEmailSent.Name = "groupOnEmailSent";
      this.groupOnEmailSent.TabStop = false;
      // 
      // flowLayoutPanelWhenSending
      // 
      resources.ApplyResources(this.flowLayoutPanelWhenSending, "flowLayoutPanelWhenSending");
      this.flowLayoutPanelWhenSending.Controls.Add(this.optionAllowUpload, 0, 2);
      this.flowLayoutPanelWhenSending.Controls.Add(this.optionAllowAsk, 0, 1);
      this.flowLayoutPanelWhenSending.Controls.Add(this.optionNoAction, 0, 0);
      this.flowLayoutPanelWhenSending.Name = "flowLayoutPanelWhenSending";
      // 
      // optionAllowUpload
      // 
      resources.ApplyResources(this.optionAllowUpload, "optionAllowUpload");
      this.optionAllowUpload.Name = "optionAllowUpload";
      this.optionAllowUpload.TabStop = true;
      this.optionAllowUpload.UseVisualStyleBackColor = true;
      this.optionAllowUpload.CheckedChanged += new System.EventHandler(this.optionAllowUpload_CheckedChanged);
      // 
      // optionAllowAsk
      // 
      resources.ApplyResources(this.optionAllowAsk, "optionAllowAsk");
      this.optionAllowAsk.Name = "optionAllowAsk";
      this.optionAllowAsk.TabStop = true;
      this.optionAllowAsk.UseVisualStyleBackColor = true;
      this.optionAllowAsk.CheckedChanged += new System.EventHandler(this.optionAllowAsk_CheckedChanged);
      // 
      // optionNoAction
      // 
      resources.ApplyResources(this.optionNoAction, "optionNoAction");
      this.optionNoAction.Name = "optionNoAction";
      this.optionNoAction.TabStop = true;
      this.optionNoAction.UseVisualStyleBackColor = true;
      // 
      // groupBoxAskUpload
      // 
      resources.ApplyResources(this.groupBoxAskUpload, "groupBoxAskUpload");
      this.groupBoxAskUpload.Controls.Add(this.flowLayoutPanelAskUpload);
      this.groupBoxAskUpload.Name = "groupBoxAskUpload";
      this.groupBoxAskUpload.TabStop = false;
      // 
      // flowLayoutPanelAskUpload
      // 
      resources.ApplyResources(this.flowLayoutPanelAskUpload, "flowLayoutPanelAskUpload");
      this.flowLayoutPanelAskUpload.Controls.Add(this.optionAskUploadSize, 0, 1);
      this.flowLayoutPanelAskUpload.Controls.Add(this.minFileSizeAsk, 1, 1);
      this.flowLayoutPanelAskUpload.Controls.Add(this.optionAskUploadAnySize, 0, 0);
      this.flowLayoutPanelAskUpload.Name = "flowLayoutPanelAskUpload";
      // 
      // optionAskUploadSize
      // 
      resources.ApplyResources(this.optionAskUploadSize, "optionAskUploadSize");
      this.optionAskUploadSize.Name = "optionAskUploadSize";
      this.optionAskUploadSize.TabStop = true;
      this.optionAskUploadSize.UseVisualStyleBackColor = true;
      this.optionAskUploadSize.CheckedChanged += new System.EventHandler(this.optionAskUploadSize_CheckedChanged);
      // 
      // minFileSizeAsk
      // 
      resources.ApplyResources(this.minFileSizeAsk, "minFileSizeAsk");
      this.minFileSizeAsk.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
      this.minFileSizeAsk.MaskInput = "nnnn";
      this.minFileSizeAsk.MaxValue = 9999;
      this.minFileSizeAsk.MinValue = 1;
      this.minFileSizeAsk.Name = "minFileSizeAsk";
      this.minFileSizeAsk.PromptChar = ' ';
      this.minFileSizeAsk.SpinButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.Always;
      this.minFileSizeAsk.Value = 10;
      // 
      // optionAskUploadAnySize
      // 
      resources.ApplyResources(this.optionAskUploadAnySize, "optionAskUploadAnySize");
      this.optionAskUploadAnySize.Name = "optionAskUploadAnySize";
      this.optionAskUploadAnySize.TabStop = true;
      this.optionAskUploadAnySize.UseVisualStyleBackColor = true;
      this.optionAskUploadAnySize.CheckedChanged += new System.EventHandler(this.optionAskUploadAnySize_CheckedChanged);
      // 
      // groupBoxAutoUpload
      // 
      resources.ApplyResources(this.groupBoxAutoUpload, "groupBoxAutoUpload");
      this.groupBoxAutoUpload.Controls.Add(this.flowLayoutPanelAutoUpload);
      this.groupBoxAutoUpload.Name = "groupBoxAutoUpload";
      this.groupBoxAutoUpload.TabStop = false;
      // 
      // flowLayoutPanelAutoUpload
      // 
      resources.ApplyResources(this.flowLayoutPanelAutoUpload, "flowLayoutPanelAutoUpload");
      this.flowLayoutPanelAutoUpload.Controls.Add(this.minFileSizeAutoUpload, 1, 1);
      this.flowLayoutPanelAutoUpload.Controls.Add(this.optionAutoUploadSize, 0, 1);
      this.flowLayoutPanelAutoUpload.Controls.Add(this.optionAutoUploadAnySize, 0, 0);
      this.flowLayoutPanelAutoUpload.Name = "flowLayoutPanelAutoUpload";
      // 
      // minFileSizeAutoUpload
      // 
      resources.ApplyResources(this.minFileSizeAutoUpload, "minFileSizeAutoUpload");
      this.minFileSizeAutoUpload.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
      this.minFileSizeAutoUpload.MaxValue = 9999;
      this.minFileSizeAutoUpload.MinValue = 1;
      this.minFileSizeAutoUpload.Name = "minFileSizeAutoUpload";
      this.minFileSizeAutoUpload.PromptChar = ' ';
      this.minFileSizeAutoUpload.SpinButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.Always;
      this.minFileSizeAutoUpload.Value = 10;
      // 
      // optionAutoUploadSize
      // 
      resources.ApplyResources(this.optionAutoUploadSize, "optionAutoUploadSize");
      this.optionAutoUploadSize.Name = "optionAutoUploadSize";
      this.optionAutoUploadSize.TabStop = true;
      this.optionAutoUploadSize.UseVisualStyleBackColor = true;
      this.optionAutoUploadSize.CheckedChanged += new System.EventHandler(this.optionAutoUploadSize_CheckedChanged);
      // 
      // optionAutoUploadAnySize
      // 
      resources.ApplyResources(this.optionAutoUploadAnySize, "optionAutoUploadAnySize");
      this.flowLayoutPanelAutoUpload.SetColumnSpan(this.optionAutoUploadAnySize, 2);
      this.optionAutoUploadAnySize.Name = "optionAutoUploadAnySize";
      this.optionAutoUploadAnySize.TabStop = true;
      this.optionAutoUploadAnySize.UseVisualStyleBackColor = true;
      this.optionAutoUploadAnySize.CheckedChanged += new System.EventHandler(this.optionAutoUploadAnySize_CheckedChanged);
      // 
      // btnCancel
      // 
      resources.ApplyResources(this.btnCancel, "btnCancel");
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      // 
      // btnOk
      // 
      resources.ApplyResources(this.btnOk, "btnOk");
      this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnOk.Name = "btnOk";
      this.btnOk.UseVisualStyleBackColor = true;
      this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
      // 
      // tableLayoutPanelBottom
      // 
      resources.ApplyResources(this.tableLayoutPanelBottom, "tableLayoutPanelBottom");
      this.tableLayoutPanelBottom.Controls.Add(this.btnOk, 0, 0);
      this.tableLayoutPanelBottom.Controls.Add(this.btnCancel, 1, 0);
      this.tableLayoutPanelBottom.Name = "tableLayoutPanelBottom";
      // 
      // mainContainer
      // 
      resources.ApplyResources(this.mainContainer, "mainContainer");
      this.mainContainer.Controls.Add(this.groupBoxAutoUpload, 0, 2);
      this.mainContainer.Controls.Add(this.tableLayoutPanelBottom, 0, 3);
      this.mainContainer.Controls.Add(this.groupBoxAskUpload, 0, 1);
      this.mainContainer.Controls.Add(this.groupOnEmailSent, 0, 0);
      this.mainContainer.Name = "mainContainer";
      // 
      // frmAskUploadAttachmentsSettings
      // 
      this.AcceptButton = this.btnOk;
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.CancelButton = this.btnCancel;
      this.Controls.Add(this.mainContainer);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Name = "frmAskUploadAttachmentsSettings";
      this.groupOnEmailSent.ResumeLayout(false);
      this.groupOnEmailSent.PerformLayout();
      this.flowLayoutPanelWhenSending.ResumeLayout(false);
      this.flowLayoutPanelWhenSending.PerformLayout();
      this.groupBoxAskUpload.ResumeLayout(false);
      this.groupBoxAskUpload.PerformLayout();
      this.flowLayoutPanelAskUpload.ResumeLayout(false);
      this.flowLayoutPanelAskUpload.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.minFileSizeAsk)).EndInit();
      this.groupBoxAutoUpload.ResumeLayout(false);
      this.flowLayoutPanelAutoUpload.ResumeLayout(false);
      this.flowLayoutPanelAutoUpload.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.minFileSizeAutoUpload)).EndInit();
      this.tableLayoutPanelBottom.ResumeLayout(false);
      this.mainContainer.ResumeLayout(false);
      this.mainContainer.PerformLayout();
      this.ResumeLayout(false);
    }
  }
}
