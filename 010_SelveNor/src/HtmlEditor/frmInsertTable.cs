/*
 * Dialog that collects the settings for a new table: row and column counts, border width, cell
 * spacing and cell padding, each read from a NumericUpDown through an int property. The
 * constructor builds the controls, then adjusts them for DPI and reapplies localized resources.
 * The caller reads the properties after the dialog closes with OK. Changing the row or column
 * count re-evaluates whether OK is enabled.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace SelveNor.HtmlEditor {
	[System.Runtime.InteropServices.ComVisible(false)]
	public class frmInsertTable : Form {
		private System.ComponentModel.IContainer components;
		private Label lblRows;
		private Label lblCols;
		private NumericUpDown numRows;
		private NumericUpDown numCols;
		private Label lblBorder;
		private NumericUpDown numBorder;
		private Label lblCellspacing;
		private NumericUpDown numCellSpacing;
		private Label lblCellpadding;
		private NumericUpDown numCellPadding;
		private Button btnOk;
		private Button btnCancel;
		private TableLayoutPanel tableLayoutPanel1;

		public frmInsertTable() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Runs after InitializeComponent because both calls act on the controls it creates.
			FormUtils.FixDpi(this);
            ReapplyUiResources();
        }

        /// <summary>
        /// Reapplies localized text and layout to each control and to the form itself, and gives
        /// the buttons a shared OK or Cancel caption. The localization object is disposed when the
        /// using block ends.
        /// </summary>
        public void ReapplyUiResources()
        {
            using (var loc = FormUtils.Localize(this))
            {
                var local = loc.ControlLocalization;
                local.ApplyResources(lblRows, "lblRows");
                local.ApplyResources(lblCols, "lblCols");
                local.ApplyResources(numRows, "numRows");
                local.ApplyResources(numCols, "numCols");
                local.ApplyResources(lblBorder, "lblBorder");
                local.ApplyResources(numBorder, "numBorder");
                local.ApplyResources(lblCellspacing, "lblCellspacing");
                local.ApplyResources(numCellSpacing, "numCellSpacing");
                local.ApplyResources(lblCellpadding, "lblCellpadding");
                local.ApplyResources(numCellPadding, "numCellPadding");
                local.ApplyResources(btnOk, "btnOk", ButtonCaptions.ButtonOkCaption);
                local.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                local.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
                local.ApplyResources(this, "$this");
            }
        }

		public int TableRows {
			get {
				// The decimal Value is cast to int, which drops any fractional part; the same
				// holds for the other four properties.
				return (int)this.numRows.Value;
			}
		}

		public int TableColumns {
			get {
				return (int)this.numCols.Value;
			}
		}

		public int TableBorder {
			get {
				return (int)this.numBorder.Value;
			}
		}

		public int TableCellPadding {
			get {
				return (int)this.numCellPadding.Value;
			}
		}

		public int TableCellSpacing {
			get {
				return (int)this.numCellSpacing.Value;
			}
		}

		#region Event Handlers
		private void numRows_ValueChanged(object sender, EventArgs e) {
			this.EnableOk();
		}

		private void numCols_ValueChanged(object sender, EventArgs e) {
			this.EnableOk();
		}
		#endregion

		#region Methods
		private void EnableOk() {
			// OK is enabled only when both counts are positive, so 0 rows and 3 columns disables
			// it. This runs only on value changes, so until one happens the button keeps its
			// designer state.
			this.btnOk.Enabled = this.TableColumns > 0 && this.TableRows > 0;
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmInsertTable));
            this.lblRows = new System.Windows.Forms.Label();
            this.lblCols = new System.Windows.Forms.Label();
            this.numRows = new System.Windows.Forms.NumericUpDown();
            this.numCols = new System.Windows.Forms.NumericUpDown();
            this.lblBorder = new System.Windows.Forms.Label();
            this.numBorder = new System.Windows.Forms.NumericUpDown();
            this.lblCellspacing = new System.Windows.Forms.Label();
            this.numCellSpacing = new System.Windows.Forms.NumericUpDown();
            this.lblCellpadding = new System.Windows.Forms.Label();
            this.numCellPadding = new System.Windows.Forms.NumericUpDown();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCols)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numBorder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCellSpacing)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCellPadding)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            resources.ApplyResources(this.lblRows, "lblRows");
            this.lblRows.Name = "lblRows";
            resources.ApplyResources(this.lblCols, "lblCols");
            this.lblCols.Name = "lblCols";
            resources.ApplyResources(this.numRows, "numRows");
            this.numRows.Name = "numRows";
            this.numRows.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numRows.ValueChanged += new System.EventHandler(this.numRows_ValueChanged);
            resources.ApplyResources(this.numCols, "numCols");
            this.numCols.Name = "numCols";
            this.numCols.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numCols.ValueChanged += new System.EventHandler(this.numCols_ValueChanged);
            resources.ApplyResources(this.lblBorder, "lblBorder");
            this.lblBorder.Name = "lblBorder";
            resources.ApplyResources(this.numBorder, "numBorder");
            this.numBorder.Name = "numBorder";
            resources.ApplyResources(this.lblCellspacing, "lblCellspacing");
            this.tableLayoutPanel1.SetColumnSpan(this.lblCellspacing, 3);
            this.lblCellspacing.Name = "lblCellspacing";
            resources.ApplyResources(this.numCellSpacing, "numCellSpacing");
            this.numCellSpacing.Name = "numCellSpacing";
            resources.ApplyResources(this.lblCellpadding, "lblCellpadding");
            this.tableLayoutPanel1.SetColumnSpan(this.lblCellpadding, 3);
            this.lblCellpadding.Name = "lblCellpadding";
            resources.ApplyResources(this.numCellPadding, "numCellPadding");
            this.numCellPadding.Name = "numCellPadding";
            resources.ApplyResources(this.btnOk, "btnOk");
            this.tableLayoutPanel1.SetColumnSpan(this.btnOk, 2);
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.tableLayoutPanel1.SetColumnSpan(this.btnCancel, 2);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.numRows, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.numBorder, 3, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnOk, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.lblRows, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.numCellPadding, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.lblBorder, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblCellpadding, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.numCellSpacing, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.lblCols, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.numCols, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblCellspacing, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 2, 5);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "frmInsertTable";
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCols)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numBorder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCellSpacing)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCellPadding)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
		}
		#endregion
	}
}
