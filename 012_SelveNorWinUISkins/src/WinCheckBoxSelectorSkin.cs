/*
 * Adapts a Windows Forms CheckBox to ISkinOptionSelector, with Selected mapped straight onto
 * Checked.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using System.Windows.Forms;
  
  internal class WinCheckBoxSelectorSkin : WinControlSkinElement, ISkinOptionSelector
  {
    #region Private methods
    private System.Windows.Forms.CheckBox b;

    public WinCheckBoxSelectorSkin(System.Windows.Forms.CheckBox b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;

      this.b.CheckedChanged += new EventHandler(b_CheckedChanged);
    }

    private void b_CheckedChanged(object sender, EventArgs e)
    {
      FireAction();
    }
    #endregion

    #region ISkinOptionSelector Members

    /// <summary>
    /// Writing a different value changes Checked, which raises CheckedChanged and therefore the
    /// skin's Action as well. Writes from code fire the event just as clicks do.
    /// </summary>
    public bool Selected
    {
      get
      {
        return b.Checked;
      }
      set
      {
        b.Checked = value;
      }
    }
    #endregion

    protected override void Dispose(bool isDisposing)
    {
      this.b.CheckedChanged -= new EventHandler(b_CheckedChanged);

      base.Dispose(isDisposing);
    }
  }
}
