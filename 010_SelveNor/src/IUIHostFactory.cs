using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
  /// <summary>
  ///   Wrapper around generation of ui host.
  /// </summary>
  public interface IUIHostFactory
  {
    /// <summary>
    ///   Registers the control.
    /// </summary>
    /// <param name="className">Class name, that we wants placedin  hoest.</param>
    /// <param name="createControl">The create control.</param>
    void RegisterControl(string className, Func<Control> createControl);

    /// <summary>
    ///   Picks the host.
    /// </summary>
    /// <param name="parentWindow">The parent window.</param>
    /// <param name="className">Name of the class.</param>
    /// <param name="autoCreateNew">
    ///   if set to <c>true</c> [automatic create new form] - is  class is usually hided
    /// </param>
    /// <returns> host form</returns>
    IUIHost PickHost(NativeWindowInfo parentWindow, string className, bool autoCreateNew);

    /// <summary>
    ///   Gets the hosts that has the same  parent window.
    /// </summary>
    /// <param name="parentWindow">The parent window.</param>
    /// <returns>host forms</returns>
    IEnumerable<IUIHost> GetAllHosts(NativeWindowInfo parentWindow);
  }
}
