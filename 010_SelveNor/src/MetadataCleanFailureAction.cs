namespace SelveNor
{
  /// <summary>
  ///   Defines what to do if Metadata clean fails.
  /// </summary>
  public enum MetadataCleanFailureAction
  {
    /// <summary>
    ///   Abort upload
    /// </summary>
    CancelUpload = 0,

    /// <summary>
    ///   Use original source file.
    /// </summary>
    UseOriginalFile = 1,

    /// <summary>
    ///   Ask user.
    /// </summary>
    AskUser = 2
  }
}
