namespace SelveNor
{
  /// <summary>
  /// Type of SAML operation.
  /// </summary>
  public enum SamlOperation
  {
    /// <summary>
    /// Do login.
    /// </summary>
    Login,
    /// <summary>
    /// Do logout.
    /// </summary>
    Logout
  }
}
