namespace SelveNor
{
  /// <summary>
  ///   Policy for install ui context.
  /// </summary>
  public enum InstallUiContextMode
  {
    /// <summary>
    ///   Compatibility mode - clients may call  API's that may trigger install form.
    /// </summary>
    Legacy = 0,

    /// <summary>
    ///   Always on mode -clients may call initialization method for installer
    /// </summary>
    AlwaysOnInitialize = 1,

    /// <summary>
    ///   Always on mode -any member of form may call  API.
    /// </summary>
    Always = 2,

    /// <summary>
    ///   Never mode - process must install  ui context earlier.
    /// </summary>
    Never = 3
  }
}
