/*
 * Adapts an Infragistics combo editor to ISkinListSelector, taking its items as plain strings and
 * exposing the selection by index. Every ValueChanged on the editor raises the skin's Action, and
 * Dispose detaches that handler before the base disposal.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using Infragistics.Win.UltraWinEditors;

  internal class UltraComboBoxSkin : WinControlSkinElement, ISkinListSelector
  {
    #region Private methods

    private UltraComboEditor b;

    public UltraComboBoxSkin(UltraComboEditor b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;

      this.b.DisplayStyle = InfragisticsFormSkinFactory.CurrentStyle;
      InfragisticsFormSkinFactory.SetStyle(b);

      this.b.ValueChanged += new EventHandler(b_SelectedIndexChanged);
    }

    private void b_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.FireAction();
    }
    #endregion

    /// <summary>
    /// Replaces the whole list in array order, so indices match array positions; a null array
    /// throws before the old items are cleared.
    /// </summary>
    public void SetItems(string[] items)
    {
      if (items == null)
      {
        throw new ArgumentNullException("items");
      }

      b.Items.Clear();
      foreach (var s in items)
      {
        b.Items.Add(s);
      }
    }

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
    /// Highest valid index, or -1 when the list is empty.
    /// </summary>
    public int MaxIndex
    {
      get
      {
        return b.Items.Count - 1;
      }
    }

    protected override void Dispose(bool isDisposing)
    {
      b.ValueChanged -= new EventHandler(b_SelectedIndexChanged);
      base.Dispose(isDisposing);
    }

  }
}
