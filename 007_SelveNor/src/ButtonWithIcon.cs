/*
 * Button that draws an optional icon over its normal rendering, sized to the height of its font's
 * text and centred vertically.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SelveNor
{
    public class ButtonWithIcon : Button
    {
        [Localizable(true)]
        public Icon Icon { get; set; }

        protected override void OnPaint(
            PaintEventArgs pevent
        )
        {
            if (pevent == null)
            {
                throw new ArgumentNullException("pevent");
            }

            // First, render button
            base.OnPaint(pevent);

            // Now place & render icon
            if (Icon != null)
            {
                int iconSize = (int)pevent.Graphics.MeasureString("X", this.Font).Height;
                // Centres the icon vertically and reuses the same offset horizontally; for
                // example, Height 30 and iconSize 15 give (30-15)/2 = 7, and a button shorter than
                // the icon gets 0.
                int xyMargin = Math.Max(0, (this.Height - iconSize) / 2);

                pevent.Graphics.DrawIcon(Icon, new Rectangle(xyMargin, xyMargin, iconSize, iconSize));
            }
        }
    }
}
