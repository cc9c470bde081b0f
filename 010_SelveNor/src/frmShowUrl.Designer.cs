using System;
using System.Windows.Forms;
using SelveNor.Localization;

namespace SelveNor
{
    /// <summary>
    /// Window that displays an URL, that can then be emailed or copied by the user.
    /// </summary>
    public partial class frmShowUrl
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmShowUrl));
            this.link = new System.Windows.Forms.Label();
            this.txtUrl = new System.Windows.Forms.TextBox();
            this.copyLink = new System.Windows.Forms.LinkLabel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lnkErrorDescription = new System.Windows.Forms.LinkLabel();
            this.tblInfoHeader = new System.Windows.Forms.TableLayoutPanel();
            this.tblErrorInfo = new System.Windows.Forms.TableLayoutPanel();
            this.lblErrorWarning = new System.Windows.Forms.Label();
            this.txtErrorText = new System.Windows.Forms.TextBox();
            this.tblInfoHeader.SuspendLayout();
            this.tblErrorInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // link
            // 
            resources.ApplyResources(this.link, "link");
            this.link.Name = "link";
            // 
            // txtUrl
            // 
            resources.ApplyResources(this.txtUrl, "txtUrl");
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.ReadOnly = true;
            // 
            // copyLink
            // 
            resources.ApplyResources(this.copyLink, "copyLink");
            this.copyLink.Name = "copyLink";
            this.copyLink.TabStop = true;
            this.copyLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.copyLink_LinkClicked);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // lnkErrorDescription
            //
            resources.ApplyResources(this.lnkErrorDescription, "lnkErrorDescription");
            this.lnkErrorDescription.Name = "lnkErrorDescription";
            this.lnkErrorDescription.TabStop = true;
            this.lnkErrorDescription.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkErrorDescription_LinkClicked);
            // 
            // tblInfoHeader
            // 
            resources.ApplyResources(this.tblInfoHeader, "tblInfoHeader");
            this.tblInfoHeader.Controls.Add(this.btnCancel, 3, 0);
            this.tblInfoHeader.Controls.Add(this.link, 0, 0);
            this.tblInfoHeader.Controls.Add(this.copyLink, 2, 0);
            this.tblInfoHeader.Controls.Add(this.txtUrl, 1, 0);
            this.tblInfoHeader.Name = "tblInfoHeader";
            // 
            // tblErrorInfo
            // 
            resources.ApplyResources(this.tblErrorInfo, "tblErrorInfo");
            this.tblErrorInfo.Controls.Add(this.lblErrorWarning, 0, 0);
            this.tblErrorInfo.Controls.Add(this.lnkErrorDescription, 0, 2);
            this.tblErrorInfo.Controls.Add(this.txtErrorText, 0, 1);
            this.tblErrorInfo.Name = "tblErrorInfo";
            // 
            // lblErrorWarning
            // 
            resources.ApplyResources(this.lblErrorWarning, "lblErrorWarning");
            this.lblErrorWarning.Name = "lblErrorWarning";
            // 
            // txtErrorText
            // 
            resources.ApplyResources(this.txtErrorText, "txtErrorText");
            this.txtErrorText.Name = "txtErrorText";
            this.txtErrorText.ReadOnly = true;
            // 
            // frmShowUrl
            // 
            this.AcceptButton = this.copyLink;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tblErrorInfo);
            this.Controls.Add(this.tblInfoHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "frmShowUrl";
            this.TopMost = true;
            this.tblInfoHeader.ResumeLayout(false);
            this.tblInfoHeader.PerformLayout();
            this.tblErrorInfo.ResumeLayout(false);
            this.tblErrorInfo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label link;
        private System.Windows.Forms.TextBox txtUrl;
        private System.Windows.Forms.LinkLabel copyLink;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.LinkLabel lnkErrorDescription;
        private System.Windows.Forms.TableLayoutPanel tblInfoHeader;
        private System.Windows.Forms.TableLayoutPanel tblErrorInfo;
        private System.Windows.Forms.TextBox txtErrorText;
        private System.Windows.Forms.Label lblErrorWarning;
    }
}
