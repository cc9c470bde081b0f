using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelveNor.BrowserController
{
  /// <summary>
  /// Controlls  web browser
  /// </summary>
  /// <seealso cref="System.IDisposable" />
  public interface IBrowserControllerBase:IDisposable
  {
    /// <summary>
    /// Gets the control.
    /// </summary>
    /// <value>The control.</value>
    Control Control { get; }

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    /// <returns>The initialize async task<see cref="Task"/></returns>
    Task InitAsync();

    /// <summary>
    /// Gets a value indicating whether this instance is initialized.
    /// </summary>
    /// <value><c>true</c> if this instance is initialized; otherwise, <c>false</c>.</value>
    bool IsInitialized { get; }

    /// <summary>
    /// Occurs when [before navigate].
    /// </summary>
    event EventHandler<BrowserBeforeNavigateEventArgs> BeforeNavigate;

    /// <summary>
    /// Occurs when [document loaded].
    /// </summary>
    event EventHandler DocumentLoaded;
  }
}
