using System;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
  /// <summary>
  ///   Ui for window application form, provides call form to both specific and default command
  /// </summary>
  internal interface IWindowsFormUIHost : IUIHost, IDisposable
  {
    /// <summary>
    ///   Gets parenr form.
    /// </summary>
    /// <value>The form.</value>
    Form Form { get; }
  }
}
