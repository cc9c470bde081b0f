/*
 * Wraps a Windows Forms Button so that each Click raises the skin's Action; Dispose removes the
 * Click handler before the base disposal.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using System.Windows.Forms;

  internal class WinButtonSkin : WinControlSkinElement, ISkinButton
  {
    #region Private members
    private System.Windows.Forms.Button b;

    public WinButtonSkin(System.Windows.Forms.Button b, System.Windows.Forms.Control container) : base(container)
    {
      this.b = b;

      b.Click += new EventHandler(b_Click);
    }

    private void b_Click(object sender, EventArgs e)
    {
      this.FireAction();
    }
    #endregion

    protected override void Dispose(bool isDisposing)
    {
      b.Click -= new EventHandler(b_Click);

      base.Dispose(isDisposing);
    }
  }
}
