namespace SelveNor
{
  /// <summary>
  ///   Defines how to show login.
  /// </summary>
  public enum ShowLoginBehavior
  {
    /// <summary>
    ///   Shows settings if logged in.
    /// </summary>
    ShowSettingsWhenLoggedIn = 0,

    /// <summary>
    ///   Shows login page  if disconnected.
    /// </summary>
    ShowLoginIfDisconnected = 1,

    /// <summary>
    ///   Shows login  always.
    /// </summary>
    ShowLoginOnly = 2,

    // Names the agent uses: its configure commands show the settings when signed in.
    Default = ShowSettingsWhenLoggedIn,
    Modal = ShowSettingsWhenLoggedIn
  }
}
