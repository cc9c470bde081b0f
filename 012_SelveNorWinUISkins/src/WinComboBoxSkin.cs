/*
 * Adapts a Windows Forms ComboBox to ISkinListSelector, exposing its items as strings and its
 * selection by index. Every SelectedIndexChanged raises the skin's Action.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using System.Collections.Generic;

  internal class WinComboBoxSkin : WinControlSkinElement, ISkinListSelector
  {
    private System.Windows.Forms.ComboBox b;

    public WinComboBoxSkin(System.Windows.Forms.ComboBox b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;
      this.b.SelectedIndexChanged += new EventHandler(b_SelectedIndexChanged);
    }

    private void b_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.FireAction();
    }

    #region ISkinListSelector Members

    /// <summary>
    /// Clears the list, then adds all strings in array order, so each index matches its array
    /// position.
    /// </summary>
    public void SetItems(string[] items)
    {
      b.Items.Clear();
      b.Items.AddRange(items);
    }

    /// <summary>
    /// Writes go straight to the ComboBox: -1 clears the selection, and a change made here raises
    /// Action just as a user's pick does.
    /// </summary>
    public int SelectedIndex
    {
      get
      {
        return b.SelectedIndex;
      }
      set
      {
        b.SelectedIndex = value;
      }
    }

    /// <summary>
    /// Highest valid index, or -1 when there are no items.
    /// </summary>
    public int MaxIndex
    {
      get
      {
        return b.Items.Count - 1;
      }
    }
    #endregion

    protected override void Dispose(bool isDisposing)
    {
      b.SelectedIndexChanged -= new EventHandler(b_SelectedIndexChanged);

      base.Dispose(isDisposing);
    }
  }
}
