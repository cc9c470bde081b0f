namespace SelveNor
{
  /// <summary>
  /// Session flow version.
  /// </summary>
  public enum WebLoginFlowVersion
  {
    /// <summary>
    /// Login page API (not used any more).
    /// </summary>
    Saml,

    /// <summary>
    /// New session API.
    /// </summary>
    Session
  }
}
