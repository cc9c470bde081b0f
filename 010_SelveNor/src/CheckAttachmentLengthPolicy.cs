namespace SelveNor
{
  /// <summary>
  ///   Defines what to do if check attachment length fails.
  /// </summary>
  internal enum CheckAttachmentLengthPolicy
  {
    /// <summary>
    ///   Do not check attachment lengths.
    /// </summary>
    DoNotCheck = 0,

    /// <summary>
    ///   Check attachment length, if check fails go forward with upload.
    /// </summary>
    CheckAndIgnoreErrors = 1,

    /// <summary>
    ///   Check attachment length, if check fails stop upload.
    /// </summary>
    CheckAndFailOnError = 2
  }
}
