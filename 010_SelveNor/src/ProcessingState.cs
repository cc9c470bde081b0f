namespace SelveNor
{
  /// <summary>
  /// Defines processing states.
  /// </summary>
  public enum ProcessingState
  {
    /// <summary>
    /// The not started
    /// </summary>
    NotStarted = 0,

    /// <summary>
    /// The in progress
    /// </summary>
    InProgress = 1,

    /// <summary>
    /// The finished
    /// </summary>
    Finished = 2,

    /// <summary>
    /// The canceled
    /// </summary>
    Canceled = 3,

    /// <summary>
    /// The error
    /// </summary>
    Error = 4
  }
}
