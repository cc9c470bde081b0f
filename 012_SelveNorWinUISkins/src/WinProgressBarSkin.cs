/*
 * Adapts a ProgressBar with a fixed range of 0 to 100 so that callers report progress as a
 * percentage.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SelveNor.WinUI.Skins
{
    internal class WinProgressBarSkin : WinControlSkinElement, ISkinProgressIndicator
    {
        ProgressBar b;

        public WinProgressBarSkin(ProgressBar p, Control c)
            : base(c)
        {
            this.b = p;
            this.b.Minimum = 0;
            this.b.Maximum = 100;
        }

        public void SetProgress(double percentCompleted, string text)
        {
            // The value is truncated toward zero and then clamped, so 99.9 gives 99 and 150 gives
            // 100.
            b.Value = Math.Max(b.Minimum, Math.Min(b.Maximum, (int)percentCompleted));
        }
    }
}
