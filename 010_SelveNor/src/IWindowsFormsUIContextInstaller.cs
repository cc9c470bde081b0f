using System.Threading;

namespace SelveNor
{
  /// <summary>
  ///   Install synchronization context for UI host
  /// </summary>
  public interface IWindowsFormsUIContextInstaller
  {
    /// <summary>
    ///   Installs this instance. 
    ///    Install creates form 
    /// </summary>
    void Install();

    /// <summary>
    ///   Gets the synchronization context.
    /// </summary>
    /// <value>The synchronization context.</value>
    SynchronizationContext SynchronizationContext { get; }
  }
}
