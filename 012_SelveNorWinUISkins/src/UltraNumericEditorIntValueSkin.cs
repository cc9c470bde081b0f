/*
 * Adapts an Infragistics numeric editor to ISkinIntValueEditor, mapping its object Value to a
 * nullable int. Writes are clamped to the editor's MinValue and MaxValue, and each ValueChanged
 * raises the skin's Action.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using Infragistics.Win.UltraWinEditors;

  internal class UltraNumericEditorIntValueSkin : WinControlSkinElement, ISkinIntValueEditor
  {
    private UltraNumericEditor b;

    public UltraNumericEditorIntValueSkin(UltraNumericEditor b, System.Windows.Forms.Control c)
      : base(c)
    {
      this.b = b;
      b.ValueChanged += new EventHandler(b_ValueChanged);

      this.b.DisplayStyle = InfragisticsFormSkinFactory.CurrentStyle;
      InfragisticsFormSkinFactory.SetStyle(b);
    }

    public void Focus()
    {
      b.Focus();
    }

    private void b_ValueChanged(object sender, EventArgs e)
    {
      FireAction();
    }

    #region ISkinIntValueEditor Members

    public int? Value
    {
      get
      {
        // Returns null only when the editor is nullable and holds something other than an int; in
        // every other case the value is cast to int.
        if (!b.Nullable || (b.Value is int))
        {
          return (int)(b.Value);
        }
        else
        {
          return null;
        }
      }
      set
      {
        // A null write clears the editor only when it is nullable; otherwise null becomes 0 and is
        // clamped. Example: with MinValue 1 and MaxValue 10, null on a non-nullable editor stores
        // 1, and 15 stores 10.
        if (b.Nullable && (value == null))
        {
          b.Value = null;
        }
        else
        {
          var i = value ?? 0;
          if (i < MinValue)
          {
            i = MinValue;
          }

          if (i > MaxValue)
          {
            i = MaxValue;
          }

          b.Value = i;
        }
      }
    }

    /// <summary>
    /// The bounds are read back through an int cast, so they must hold values that cast to int.
    /// </summary>
    public int MinValue
    {
      get
      {
        return (int)b.MinValue;
      }
      set
      {
        b.MinValue = value;
      }
    }

    public int MaxValue
    {
      get
      {
        return (int)b.MaxValue;
      }
      set
      {
        b.MaxValue = value;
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
