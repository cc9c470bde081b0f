namespace SelveNor
{
  /// <summary>
  ///   Defines the how to create and show install window.
  /// </summary>
  public enum InstallUiFormShow
  {
    /// <summary>
    ///   Do not show form, create only.
    /// </summary>
    NoShow = 0,

    /// <summary>
    ///   Show and but do not auto close.
    /// </summary>
    ShowButNoAutoClose = 1,

    /// <summary>
    ///   Show and auto close.
    /// </summary>
    ShowAndClose = 2
  }
}
