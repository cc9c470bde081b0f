namespace SelveNor
{
  /// <summary>
  ///   Result of configuring app.
  /// </summary>
  public enum ShowConfigResult
  {
    /// <summary>
    ///   Config changed, call must reload config before go forward.
    /// </summary>
    ConfigChanged = 0,

    /// <summary>
    ///   Config not changed.
    /// </summary>
    ConfigNotChanged = 1,

    /// <summary>
    ///   User select cancel in configuring app.
    /// </summary>
    UserCanceled = 2
  }
}
