/*
 * Adapts a Windows Forms DateTimePicker to ISkinDateValueSelector, raising the skin's Action on
 * each ValueChanged and exposing MinDate and MaxDate as MinValue and MaxValue.
 */
namespace SelveNor.WinUI.Skins
{
  using System;

  internal class WinDateTimePickerSkin : WinControlSkinElement, ISkinDateValueSelector
  {
    #region Private methods
    private System.Windows.Forms.DateTimePicker b;

    public WinDateTimePickerSkin(System.Windows.Forms.DateTimePicker b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;
      b.ValueChanged += new EventHandler(b_ValueChanged);
    }

    public void Focus()
    {
      b.Focus();
    }

    private void b_ValueChanged(object sender, EventArgs e)
    {
      FireAction();
    }
    #endregion

    #region ISkinDateValueSelector Members

    public DateTime SelectedDate
    {
      get
      {
        return b.Value;
      }
      // Clamps to the picker's range first, because DateTimePicker rejects a Value outside
      // MinDate..MaxDate. Example: with MaxDate 31 Dec, 5 Jan of the next year is stored as 31
      // Dec.
      set
      {
        if (value < b.MinDate)
        {
          value = b.MinDate;
        }

        if (value > b.MaxDate)
        {
          value = b.MaxDate;
        }

        b.Value = value;
      }
    }

    public DateTime MinValue
    {
      get
      {
        return b.MinDate;
      }
      set
      {
        b.MinDate = value;
      }
    }

    public DateTime MaxValue
    {
      get
      {
        return b.MaxDate;
      }
      set
      {
        b.MaxDate = value;
      }
    }
    #endregion

    protected override void Dispose(bool isDisposing)
    {
      b.ValueChanged -= new EventHandler(b_ValueChanged);

      base.Dispose(isDisposing);
    }
  }
}
