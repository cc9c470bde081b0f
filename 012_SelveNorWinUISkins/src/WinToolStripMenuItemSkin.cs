/*
 * Wraps a menu item so that clicking it fires the element's action and enable and visibility
 * changes go to that item.
 */
using System;
using System.Windows.Forms;

namespace SelveNor.WinUI.Skins
{
    internal class WinToolStripMenuItemSkin : WinActionSkinElement, ISkinButton
    {
        ToolStripMenuItem b;

        /// <summary>
        /// b is the item that is clicked and toggled; container is passed only to the base element.
        /// </summary>
        public WinToolStripMenuItemSkin(ToolStripMenuItem b, ToolStripMenuItem container)
            : base(container)
        {
            this.b = b;
            b.Click += new EventHandler(b_Click);
        }

        void b_Click(object sender, EventArgs e)
        {
            FireAction();
        }

        public override void SetEnabled(bool state)
        {
            b.Enabled = state;
        }

        public override void SetVisible(bool state)
        {
            b.Visible = state;
        }

        protected override void Dispose(bool isDisposing)
        {
            // Detaching the handler stops a disposed skin from firing actions on later clicks.
            b.Click -= new EventHandler(b_Click);
            base.Dispose(isDisposing);
        }
    }
}
