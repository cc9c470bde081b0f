/*
 * Adapts an Infragistics date editor to ISkinDateValueSelector: each ValueChanged raises the
 * skin's Action, and dates are clamped to the editor's MinDate and MaxDate on set. A lastValue
 * field answers SelectedDate whenever the editor holds no valid date.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using Infragistics.Win.UltraWinEditors;

  internal class UltraCalendarDateTimePickerSkin : WinControlSkinElement, ISkinDateValueSelector
  {
    private UltraDateTimeEditor b;
    /// <summary>
    /// Fallback for SelectedDate. Only the constructor and the setter write it, so edits made in
    /// the editor itself never change it.
    /// </summary>
    private DateTime lastValue;

    public UltraCalendarDateTimePickerSkin(UltraDateTimeEditor b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;
      this.b.Nullable = false;
      this.b.ValueChanged += new EventHandler(b_ValueChanged);

      this.b.DisplayStyle = InfragisticsFormSkinFactory.CurrentStyle;
      InfragisticsFormSkinFactory.SetStyle(b);

      // Seeds the fallback from the editor's current date, or from today when its content is not a
      // valid date.
      if (b.IsDateValid)
      {
        lastValue = b.DateTime;
      }
      else
      {
        lastValue = DateTime.Today;
      }
    }

    public void Focus()
    {
      b.Focus();
    }

    private void b_ValueChanged(object sender, EventArgs e)
    {
      FireAction();
    }

    #region ISkinDateValueSelector Members

    public DateTime SelectedDate
    {
      get
      {
        if (b.IsDateValid == false)
        {
          return lastValue;
        }
        else
        {
          return b.DateTime;
        }
      }
      // Clamps into MinValue..MaxValue before writing. Example: with MinValue 1 Jan, a value of 15
      // Dec of the year before is stored as 1 Jan, in both the editor and lastValue.
      set
      {
        if (value < MinValue)
        {
          value = MinValue;
        }

        if (value > MaxValue)
        {
          value = MaxValue;
        }
        b.Value = value;
        lastValue = value;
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
      // A new delegate for the same instance and method compares equal, so this removes the
      // handler added in the constructor.
      this.b.ValueChanged -= new EventHandler(b_ValueChanged);
      base.Dispose(isDisposing);

    }
  }
}
