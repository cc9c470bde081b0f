/*
 * Wait window with a marquee bar and a cancel button that polls an IWaitTask on a designer timer.
 * On completion the timer stores the task's fault, sets DialogResult to Abort or OK, and closes
 * the form. The cancel button requests cancellation and closes. A user close of the visible form
 * asks for confirmation first; NoCancel hides the button and refuses such closes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SelveNor
{
    [ComVisible(false)]
    public partial class frmWait : Form
    {
        public frmWait()
        {
            InitializeComponent();

            BasicFormUtils.FixDpi(this);
            ReapplyUiResources();
        }

        private void ReapplyUiResources()
        {
            using (var localizationHelper = BasicFormUtils.Localize(this))
            {
                var localization = localizationHelper.ControlLocalization;
                localization.ApplyResources(pbMarquee, "pbMarquee");
                localization.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonAbortCaption);
                localization.ApplyResources(this, "$this");
            }
        }

        private bool noCancel;
        /// <summary>
        /// Hiding the button stretches the bar to the button's right edge. Showing it narrows the
        /// bar to stop one left margin short of the button; for example, bar Left 12 and button
        /// Left 300 give width 276.
        /// </summary>
        public bool NoCancel
        {
            get
            {
                return noCancel;
            }
            set
            {
                noCancel = value;
                if (value)
                {
                    btnCancel.Visible = false;
                    pbMarquee.Width = btnCancel.Right - pbMarquee.Left;
                }
                else
                {
                    pbMarquee.Width = btnCancel.Left - pbMarquee.Left * 2;
                    btnCancel.Visible = true;
                }
            }
        }

        private IWaitTask _waitTask;
        public void InitCheck(IWaitTask waitTask)
        {
            _waitTask = waitTask;
        }

        private void frmWait_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only user closes of a visible form with no result yet reach this prompt; hiding the
            // form or setting DialogResult first skips it. With noCancel set, such a close is
            // always refused.
            if (e.CloseReason == CloseReason.UserClosing && Visible && DialogResult == DialogResult.None)
            {
                if (!noCancel && BasicFormUtils.ShowOkCancel(this, Utils.Messages.CancelUpload))
                {
                    DialogResult = DialogResult.Cancel;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The button's DialogResult of Cancel is already on the form when this runs, so Close
            // does not prompt.
            _waitTask?.NotifyCancel();
            this.Close();
        }

        internal Exception RunException { get; private set; }
        private void tmrCheck_Tick(object sender, EventArgs e)
        {
            // A fault gives Abort and is kept in RunException; otherwise the result is OK. The
            // timer stops, and the form hides before closing so the closing handler does not
            // prompt.
            if (!IsDisposed && _waitTask != null && _waitTask.IsCompleted)
            {
                RunException = _waitTask.Fault;
                DialogResult = RunException != null ? DialogResult.Abort : DialogResult.OK;
                tmrCheck.Enabled = false;
                Visible = false;
                Close();
            }
        }
    }
}
