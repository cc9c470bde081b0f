using System;
using System.Threading.Tasks;

namespace SelveNor
{
  /// <summary>
  ///   Defines calling of actions with login.
  /// </summary>
  public interface IActionWithLogin
  {
    /// <summary>
    ///   Gets the selvenor api.
    /// </summary>
    /// <value>
    ///   The selvenor api.
    /// </value>
    ISelveNorAPI2 SelveNorApi { get; }

    /// <summary>
    ///   Wrapper for any action, adds handler of session invalid and calls WinUiHelper if it is present.
    /// </summary>
    /// <param name="task">task to execute</param>
    /// <exception cref="InvalidOperationException">Task called is not good...</exception>
    /// <seealso cref="Utilities.ActionWithEnsureApiKeyAsync(ISelveNorAPI2, Func{Task}, IWinUiHelper, bool)" />
    void ActionWithEnsureApiKeyAsync(Func<Task> task);
  }
}
