using System;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using Infragistics.Shared;
using Infragistics.Win;

namespace SelveNor.WinUI.Skins
{
  /// <summary>
  /// Skin om <see cref="UltraButton"/>
  /// </summary>
  class UltraButtonSkin : WinControlSkinElement, ISkinButton
  {
    private UltraButton b;
    /// <summary>
    /// Skapa nya instanser av <see cref="UltraButtonSkin"/>
    /// </summary>
    /// <param name="b">Instans av <see cref="UltraButton"/>content</param>
    /// <param name="c">Overordnad control</param>
    public UltraButtonSkin(UltraButton b, Control c) : base(c)
    {
      this.b = b;

      // The shared button style is set before SetStyle, so buttons match the common theme as soon
      // as the skin is created.
      this.b.ButtonStyle = InfragisticsFormSkinFactory.ButtonStyle;
      
      InfragisticsFormSkinFactory.SetStyle(b);

      this.b.Click += new EventHandler(b_Click);
    }

    void b_Click(object sender, EventArgs e)
    {
      // Each click reaches the theming layer as a generic action, without the sender or event
      // data.
      FireAction();
    }

    override protected void Dispose(bool isDisposing)
    {
      base.Dispose(isDisposing);
      // Unsubscribing from the button's Click stops the button's event list from keeping this skin
      // alive. A new delegate over the same method is enough to remove the one added in the
      // constructor.
      this.b.Click -= new EventHandler(b_Click);
    }
  }
}
