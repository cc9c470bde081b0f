using System.Threading.Tasks;

namespace SelveNor
{
  /// <summary>
  ///   Defines result for <see cref="Utilities.ActionWithEnsureApiKeyAsync(ISelveNorAPI2, Func{Task}, IWinUiHelper, bool)" />
  /// </summary>
  public enum ActionWithLoginResult
  {
    /// <summary>
    ///   Action run successfully.
    /// </summary>
    OK = 0,

    /// <summary>
    ///   Api key is obsolete, it was refreshed. Caller must repeat request.
    /// </summary>
    FailedButRefreshedApiKey = 1,

    /// <summary>
    ///   Api Key is incorrect (and connection is good) 
    /// </summary>
    InvalidApiKey = 2
  }
}
