namespace SelveNor
{
  /// <summary>
  /// Login settings.
  /// </summary>
  public enum WebLoginPreference
  {
    /// <summary>
    /// Web login is disabled
    /// </summary>
    Disabled,
    /// <summary>
    /// External login - heavy browser must be used.
    /// </summary>
    External,
    /// <summary>
    /// Internal, Web View.
    /// </summary>
    Internal
  }
}
