using System;
using System.Drawing;
using System.Windows.Forms;
using SelveNor.Settings;

namespace SelveNor
{
	/// <summary>
	/// Configure Sync: the share to sync, the local folder it syncs with and the direction. OK saves them to
	/// the settings (SyncShare, SyncTarget, SyncMode) that the sync timer of frmViewOperations reads.
	/// </summary>
	public class frmConfigureSync : Form
	{
		private static readonly string[] SyncModes = { "BiDirectional", "Download", "Upload" };

		private readonly TextBox txtShareId = new TextBox();
		private readonly TextBox txtFolder = new TextBox();
		private readonly Button btnBrowse = new Button();
		private readonly ComboBox cboMode = new ComboBox();
		private readonly Button btnOK = new Button();
		private readonly Button btnCancel = new Button();

		public frmConfigureSync()
		{
			this.Text = "Configure Sync";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(420, 150);

			AddLabel("Share ID:", 15);
			this.txtShareId.SetBounds(110, 12, 295, 20);
			AddLabel("Local folder:", 45);
			this.txtFolder.SetBounds(110, 42, 215, 20);
			this.btnBrowse.SetBounds(330, 41, 75, 23);
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.Click += this.btnBrowse_Click;
			AddLabel("Mode:", 75);
			this.cboMode.SetBounds(110, 72, 150, 21);
			this.cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cboMode.Items.AddRange(SyncModes);

			this.btnOK.SetBounds(249, 112, 75, 23);
			this.btnOK.Text = ButtonCaptions.ButtonOkCaption;
			this.btnOK.Click += this.btnOK_Click;
			this.btnCancel.SetBounds(330, 112, 75, 23);
			this.btnCancel.Text = ButtonCaptions.ButtonCancelCaption;
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.Controls.AddRange(new Control[] { this.txtShareId, this.txtFolder, this.btnBrowse, this.cboMode, this.btnOK, this.btnCancel });

			SharedSettings settings = MigrationUtils.Instance.CurrentSettings;
			this.txtShareId.Text = settings.SyncShare;
			this.txtFolder.Text = settings.SyncTarget;
			// A mode that is not set (or not known) shows as BiDirectional, the sync process's default.
			int modeIndex = Array.FindIndex(SyncModes, m => string.Equals(m, settings.SyncMode, StringComparison.OrdinalIgnoreCase));
			this.cboMode.SelectedIndex = Math.Max(0, modeIndex);
		}

		private void AddLabel(string text, int top)
		{
			this.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(12, top) });
		}

		private void btnBrowse_Click(object sender, EventArgs e)
		{
			using (var dialog = new FolderBrowserDialog { SelectedPath = this.txtFolder.Text })
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					this.txtFolder.Text = dialog.SelectedPath;
			}
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			FormUtils.ExecuteAndShowError(() =>
			{
				ISettingsProvider provider = MigrationUtils.Instance.SettingsProvider;
				SharedSettings settings = provider.CurrentSettings;
				settings.SyncShare = this.txtShareId.Text.Trim();
				settings.SyncTarget = this.txtFolder.Text.Trim();
				settings.SyncMode = (string)this.cboMode.SelectedItem;
				provider.Save();
				this.DialogResult = DialogResult.OK;
				this.Close();
			}, this);
		}
	}
}
