/*
 * Wires Infragistics editors into the shared SkinFactory and derives their look from the Office
 * host. Register adds one builder per skin interface and Infragistics control type, and each
 * builder wraps the control and its container in a skin class. Those skin constructors read
 * CurrentStyle and call SetStyle, so the look follows HostParameters.MsOfficeHostMajorVersion at
 * the moment each skin is built. ButtonStyle is computed from CurrentStyle, so the two switches
 * must be changed together when a host version is added.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using Infragistics.Win;
  using System.Windows.Forms;
  using Infragistics.Win.UltraWinEditors;

  public static class InfragisticsFormSkinFactory
  {
    /// <summary>
    /// Each builder lambda receives the concrete control b and its container c and hands both to
    /// the matching skin constructor.
    /// </summary>
    public static void Register()
    {
      var f = SkinFactory.Instance;

      // register Infragitics skins builder
      f.RegisterSkinBuilder<ISkinDateValueSelector, UltraDateTimeEditor, System.Windows.Forms.Control>(
        (b, c) => new UltraCalendarDateTimePickerSkin(b, c));
      f.RegisterSkinBuilder<ISkinListSelector, UltraComboEditor, System.Windows.Forms.Control>(
        (b, c) => new UltraComboBoxSkin(b, c));
      f.RegisterSkinBuilder<ISkinIntValueEditor, UltraNumericEditor, System.Windows.Forms.Control>(
        (b, c) => new UltraNumericEditorIntValueSkin(b, c));
      // The button, list and progress skins: ProgressControlSkin asks for exactly these pairs.
      f.RegisterSkinBuilder<ISkinButton, Infragistics.Win.Misc.UltraButton, System.Windows.Forms.Control>(
        (b, c) => new UltraButtonSkin(b, c));
      f.RegisterSkinBuilder<ISkinMultipleSelector, Infragistics.Win.UltraWinListView.UltraListView, System.Windows.Forms.Control>(
        (b, c) => new UltraListViewSkin(b, c));
      f.RegisterSkinBuilder<ISkinProgressIndicator, Infragistics.Win.UltraWinProgressBar.UltraProgressBar, System.Windows.Forms.Control>(
        (b, c) => new UltraProgressBarSkin(b, c));
    }

    /// <summary>
    /// Turns OS themes on only when the host version equals zero and off under any other host; a
    /// null control throws before anything is changed.
    /// </summary>
    public static void SetStyle(UltraControlBase control)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }
      control.UseOsThemes = HostParameters.MsOfficeHostMajorVersion == 0 ?
        DefaultableBoolean.True :
        DefaultableBoolean.False;
    }

    /// <summary>
    /// Maps the Office host version to an Infragistics display style. Outside an Office host the OS
    /// major version decides: below 5 gives Standard, 5 or more gives VisualStudio2005. Any host
    /// version not listed falls to VisualStudio2010.
    /// </summary>
    public static EmbeddableElementDisplayStyle CurrentStyle
    {
      get
      {
        switch (HostParameters.MsOfficeHostMajorVersion)
        {
          case MsOfficeVersion.No:
            if (Environment.OSVersion.Version.Major < 5)
            {
              return EmbeddableElementDisplayStyle.Standard;
            }
            else
            {
              return EmbeddableElementDisplayStyle.VisualStudio2005;
            }
          case MsOfficeVersion.MsOffice90:
            return EmbeddableElementDisplayStyle.Office2000;
          case MsOfficeVersion.MsOffice100:
            return EmbeddableElementDisplayStyle.OfficeXP;
          case MsOfficeVersion.MsOffice110:
            return EmbeddableElementDisplayStyle.Office2003;
          case MsOfficeVersion.MsOffice120:
            return EmbeddableElementDisplayStyle.Office2007;
          case MsOfficeVersion.MsOffice140:
            return EmbeddableElementDisplayStyle.Office2010;
          default:
            return EmbeddableElementDisplayStyle.VisualStudio2010;
        }
      }
    }

    /// <summary>
    /// Works from CurrentStyle, not from the host directly. Example: no Office host on OS major
    /// version 6 gives VisualStudio2005 and so VisualStudio2005Button. Standard has no case of its
    /// own and yields Default.
    /// </summary>
    public static UIElementButtonStyle ButtonStyle
    {
      get
      {
        switch (InfragisticsFormSkinFactory.CurrentStyle)
        {
          case EmbeddableElementDisplayStyle.VisualStudio2010:
            return UIElementButtonStyle.VS2010Button;
          case EmbeddableElementDisplayStyle.Office2010:
            return UIElementButtonStyle.Office2010Button;
          case EmbeddableElementDisplayStyle.Office2007:
            return UIElementButtonStyle.Office2007Button;
          case EmbeddableElementDisplayStyle.Office2003:
            return UIElementButtonStyle.Office2003Button;
          case EmbeddableElementDisplayStyle.OfficeXP:
            return UIElementButtonStyle.OfficeXPToolbarButton;
          case EmbeddableElementDisplayStyle.Office2000:
            return UIElementButtonStyle.Office2010Button;
          case EmbeddableElementDisplayStyle.VisualStudio2005:
            return UIElementButtonStyle.VisualStudio2005Button;
          default:
            return UIElementButtonStyle.Default;
        }
      }
    }
  }
}
