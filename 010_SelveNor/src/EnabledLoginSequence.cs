namespace SelveNor
{
  /// <summary>
  /// Opening login pages allowed by policy.
  /// </summary>
  internal enum EnabledLoginSequence
  {
    /// <summary>
    /// Native web login in browser is enabled.
    /// </summary>
    BothEnabled,
    /// <summary>
    /// Native web login in browser is disabled (login can only be opened via SAML).
    /// </summary>
    SamlOnly,
    /// <summary>
    /// SAML is disabled (cannot opened via browser webview), login can be opened only via native login in browser.
    /// </summary>
    SamlDisabled
  }
}
