/*
 * Shows a URL in a read-only box, copies it to the clipboard when the window loads, and can show
 * an error message with a link that opens it in a message window. Callers set the content with
 * Init, place the window with Adjust, and open it modeless through IShowUrlDialog.Show. A single
 * static NotificationFormTracker is shared by every instance, so several windows open at once are
 * stacked upward from the bottom-right corner, then leftward, instead of covering each other. Each
 * window is registered when it is adjusted and unregistered when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelveNor.Localization;
using System.Linq;

namespace SelveNor
{
#pragma warning disable CA1031 // Do not catch general exception types
#pragma warning disable CA1305 // Specify IFormatProvider
#pragma warning disable CA2000 // Dispose objects before losing scope
    /// <summary>
    /// Window that displays an URL, that can then be emailed or copied by the user.
    /// </summary>
    public partial class frmShowUrl : Form, IShowUrlDialog
    {
        #region Private members

        /// <summary>
        /// Static, so every open instance is placed against the same set of tracked windows.
        /// </summary>
        private static readonly NotificationFormTracker formTracker = new NotificationFormTracker();
        /// <summary>
        /// Set only by Init when an error message is given; read when the error link is clicked.
        /// </summary>
        private System.Exception _error;
        #endregion Private members

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public frmShowUrl()
        {
            InitializeComponent();
            FormUtils.FixDpi(this);
            ReapplyUiResources();
        }

        void ReapplyUiResources()
        {
            using (var helper = FormUtils.Localize(this))
            {
                var localization = helper.ControlLocalization;
                localization.ApplyResources(this.tblInfoHeader, "tblInfoHeader");
                localization.ApplyResources(this.tblErrorInfo, "tblErrorInfo");
                localization.ApplyResources(this.lblErrorWarning, "lblErrorWarning");
                localization.ApplyResources(this.txtErrorText, "txtErrorText");
                localization.ApplyResources(this.link, "link");
                localization.ApplyResources(this.txtUrl, "txtUrl");
                localization.ApplyResources(this.copyLink, "copyLink");
                localization.ApplyResources(this.btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                localization.ApplyResources(this.lnkErrorDescription, "lnkErrorDescription");
                localization.ApplyResources(this, "$this");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Copies whatever txtUrl holds at load time, so Init must run before the window is
            // shown for the URL to reach the clipboard.
            SetClipboard();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unregistering on close frees this window's slot for windows opened later.
            formTracker.OnClose(this);
        }
        #endregion Constructor

        /// <summary>
        /// With a null parent nothing happens and the window is never tracked. Otherwise the
        /// parent's restored (normal) rectangle from GetWindowPlacement is used. If that call
        /// fails, the bounds of the screen holding the parent, or the primary screen, are used
        /// instead.
        /// </summary>
        public void Adjust(IWin32Window parentForm)
        {
            if (parentForm != null)
            {
                var placement = new WINDOWPLACEMENT();
                if (NativeMethods.GetWindowPlacement(parentForm.Handle, ref placement))
                {
                    formTracker.Adjust(this, placement.rcNormalPosition.ToRectangle());
                    return;
                }

                var screen = Screen.FromHandle(parentForm.Handle) ?? Screen.PrimaryScreen;
                if (screen != null)
                {
                    formTracker.Adjust(this, screen.Bounds);
                }
            }
        }

        /// <summary>
        /// Display a URL in the form.
        /// </summary>
        /// <param name="useUrl">The URL to display in the form.</param>
        /// <param name="errorMessage">A non-empty value to display inform of an error.</param>
        public void Init(string useUrl, string errorMessage)
        {
            txtUrl.Text = useUrl;
            txtUrl.SelectionStart = 0;

            if (string.IsNullOrEmpty(errorMessage))
            {
                // no error to show, so hide the error panel

                tblErrorInfo.Visible = false;
                // Shrinks the window to the header panel plus a bottom gap equal to its top
                // offset; for example, a header at Top 8 and Bottom 40 gives Height 48.
                this.Height = this.tblInfoHeader.Bottom + this.tblInfoHeader.Top;
            }
            else
            {
                lblErrorWarning.Visible = true;
                txtErrorText.Text = errorMessage;

                // Wraps the message in an exception so the error link can show it through ShowEx.
                _error = new TransparentException(errorMessage);
            }
        }

        private void lnkErrorDescription_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ShowEx(_error);
        }

        private void ShowEx(Exception ex)
        {
            // Only the exception's Message is shown, not its type or stack trace.
            BasicFormUtils.ShowEx(this, ex.Message);
        }

        /// <summary>
        /// Copy the URL to clipboard.
        /// </summary>
        private void SetClipboard()
        {
            // An empty URL is not copied. Any exception from the clipboard is shown to the user
            // instead of escaping from OnLoad or the link handler.
            try
            {
                if (!String.IsNullOrEmpty(txtUrl.Text))
                {
                    Clipboard.SetText(txtUrl.Text);
                }
            }
            catch (Exception ex)
            {
                ShowEx(ex);
            }
        }

        private void copyLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SetClipboard();
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        void IShowUrlDialog.Show(IWin32Window parentForm)
        {
            // Forwards to Form.Show with an owner, so the window opens modeless.
            Show(parentForm);
        }
    }

    /// <summary>
    /// Tracks notification forms and resizes them not to overlay when the new form is displayed.
    /// </summary>
    class NotificationFormTracker
    {
        // The notification forms currently shown
        private readonly HashSet<Form> shownNotificationForms = new HashSet<Form>();

        /// <summary>
        /// Stop tracking the form
        /// </summary>
        /// <param name="form">The form to remove from the list</param>
        public void OnClose(Form form)
        {
            this.shownNotificationForms.Remove(form);
        }

        /// <summary>
        /// Adjust the form postion to optimally fit the given screen.
        /// </summary>
        /// <param name="form">The form to fit</param>
        /// <param name="screenRectangle">The screen boundaries in which to place the form</param>
        public void Adjust(Form form, Rectangle screenRectangle)
        {
            // Only a window that is not yet tracked is placed, so calling Adjust again for the
            // same window does not move it.
            if (!shownNotificationForms.Contains(form))
            {
                const int padding = 10;
                // Starts 20 pixels from the right edge and 10 from the bottom. Example: bounds 0,0
                // to 1920,1080 with a 400×200 window start at (1500, 870).
                var startLocation = new Point(screenRectangle.Right - form.Width - 20, screenRectangle.Bottom - form.Height - padding);
                var bestLocation = startLocation;
                shownNotificationForms.Add(form);
                bool overlapFound = true;
                // At most 100 passes; if overlap remains after that, the window stays at the last
                // position tried.
                for (int i = 0; i < 100 && overlapFound; i++)
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = startLocation;
                    overlapFound = false;
                    foreach (Form f in shownNotificationForms)
                    {
                        if (f != form && f.RectangleToScreen(f.ClientRectangle).IntersectsWith(form.RectangleToScreen(form.ClientRectangle)))
                        {
                            // Moves up by one window height plus padding for each overlapping
                            // window found. In the example, Y goes 870, 660, 450, 240, 30; the
                            // next step, -180, is at or above the top. Y then resets to 870 and X
                            // moves left by width + 20 to 1080, starting a new column.
                            startLocation.Y = startLocation.Y - form.Height - padding;
                            if (startLocation.Y <= screenRectangle.Top)
                            {
                                startLocation.Y = bestLocation.Y;
                                startLocation.X -= form.Width + 20;
                            }
                            overlapFound = true;
                        }
                    }
                }
            }
        }
    }
#pragma warning restore CA2000 // Dispose objects before losing scope
#pragma warning restore CA1031 // Do not catch general exception types
#pragma warning restore CA1305 // Specify IFormatProvider
}
