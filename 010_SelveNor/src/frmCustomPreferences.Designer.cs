using System;
using System.Windows.Forms;

namespace SelveNor
{
    public partial class frmCustomPreferences
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var appearance4 = new Infragistics.Win.Appearance();
            this.labelExpire = new System.Windows.Forms.Label();
            this.selectExpire = new Infragistics.Win.UltraWinEditors.UltraDateTimeEditor();
            this.lblDownloads = new System.Windows.Forms.Label();
            this.numDownloads = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
            this.tableContainer = new TableLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.labelSender = new System.Windows.Forms.Label();
            this.selectorSender = new ComboBox();

            ((System.ComponentModel.ISupportInitialize)(this.selectExpire)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDownloads)).BeginInit();
            tableContainer.SuspendLayout();
            this.SuspendLayout();


            // labelExpire
            // 
            this.labelExpire.AutoSize = true;
            this.labelExpire.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelExpire.Location = new System.Drawing.Point(3, 9);
            this.labelExpire.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.labelExpire.Name = "labelExpire";
            this.labelExpire.Size = new System.Drawing.Size(60, 13);
            this.labelExpire.TabIndex = 13;
            this.labelExpire.Text = "Files Expire";
            this.labelExpire.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;


            // selectExpire
            // 
            this.selectExpire.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.StandardAlternate;
            this.selectExpire.Location = new System.Drawing.Point(119, 6);
            this.selectExpire.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.selectExpire.Name = "selectExpire";
            this.selectExpire.Size = new System.Drawing.Size(110, 21);
            this.selectExpire.TabIndex = 14;


            // lblDownloads
            // 
            this.lblDownloads.AutoSize = true;
            this.lblDownloads.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblDownloads.Location = new System.Drawing.Point(3, 39);
            this.lblDownloads.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.lblDownloads.Name = "lblDownloads";
            this.lblDownloads.Size = new System.Drawing.Size(60, 13);
            this.lblDownloads.TabIndex = 15;
            this.lblDownloads.Text = "Downloads";
            this.lblDownloads.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;


            // numDownloads
            // 
            appearance4.ImageHAlign = Infragistics.Win.HAlign.Center;
            this.numDownloads.Appearance = appearance4;
            this.numDownloads.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.StandardAlternate;
            this.numDownloads.FormatString = "#";
            this.numDownloads.Location = new System.Drawing.Point(119, 36);
            this.numDownloads.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.numDownloads.MaskClipMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
            this.numDownloads.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
            this.numDownloads.MaskInput = "nnnnnnnnn";
            this.numDownloads.MinValue = 0;
            this.numDownloads.Name = "numDownloads";
            this.numDownloads.Nullable = true;
            this.numDownloads.PromptChar = ' ';
            this.numDownloads.Size = new System.Drawing.Size(33, 21);
            this.numDownloads.TabIndex = 16;


            // tableContainer
            //
            this.tableContainer.ColumnCount = 2;
            this.tableContainer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tableContainer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tableContainer.Controls.Add(this.labelSender, 0, 2);
            this.tableContainer.Controls.Add(this.btnCancel, 1, 3);
            this.tableContainer.Controls.Add(this.btnOk, 0, 3);
            this.tableContainer.Controls.Add(this.numDownloads, 1, 1);
            this.tableContainer.Controls.Add(this.lblDownloads, 0, 1);
            this.tableContainer.Controls.Add(this.selectExpire, 1, 0);
            this.tableContainer.Controls.Add(this.labelExpire, 0, 0);
            this.tableContainer.Controls.Add(this.selectorSender, 1, 2);
            this.tableContainer.Dock = DockStyle.Fill;
            this.tableContainer.Location = new System.Drawing.Point(0, 0);
            this.tableContainer.Name = "tableContainer";
            this.tableContainer.RowCount = 5;
            this.tableContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableContainer.Size = new System.Drawing.Size(267, 139);
            this.tableContainer.TabIndex = 17;


            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(149, 103);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(16);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(84, 23);
            this.btnCancel.TabIndex = 18;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;


            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnOk.Location = new System.Drawing.Point(16, 103);
            this.btnOk.Margin = new System.Windows.Forms.Padding(16);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(84, 23);
            this.btnOk.TabIndex = 17;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;


            // labelSender
            // 
            this.labelSender.AutoSize = true;
            this.labelSender.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelSender.Location = new System.Drawing.Point(3, 69);
            this.labelSender.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.labelSender.Name = "labelSender";
            this.labelSender.Size = new System.Drawing.Size(41, 13);
            this.labelSender.TabIndex = 19;
            this.labelSender.Text = "Sender";
            this.labelSender.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;


            // selectorSender
            // 
            this.selectorSender.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.selectorSender.DropDownStyle = ComboBoxStyle.DropDownList;
            this.selectorSender.FormattingEnabled = true;
            this.selectorSender.Location = new System.Drawing.Point(119, 63);
            this.selectorSender.Name = "selectorSender";
            this.selectorSender.Size = new System.Drawing.Size(145, 21);
            this.selectorSender.TabIndex = 20;


            // frmCustomPreferences
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(267, 139);
            this.Controls.Add(this.tableContainer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "frmCustomPreferences";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "SelveNor Properties";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.selectExpire)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDownloads)).EndInit();
            tableContainer.ResumeLayout(false);
            tableContainer.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
        private System.Windows.Forms.Label labelExpire;
        private Infragistics.Win.UltraWinEditors.UltraDateTimeEditor selectExpire;
        private System.Windows.Forms.Label lblDownloads;
        private Infragistics.Win.UltraWinEditors.UltraNumericEditor numDownloads;
        private TableLayoutPanel tableContainer;
        private Button btnOk;
        private Button btnCancel;
        private Label labelSender;
        private ComboBox selectorSender;
    }
}
