namespace SelveNor
{
  /// <summary>
  ///   Common ining and configuring ui.
  /// </summary>
  /// <typeparam name="T">Type of config to support.</typeparam>
  internal interface IUiInit<in T>
  {
    /// <summary>
    ///   Initializes with the specified configuration.
    /// </summary>
    /// <param name="config">The configuration.</param>
    void Init(T config);
  }
}
