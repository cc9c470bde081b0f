using System;

namespace SelveNor
{
  /// <summary>
  ///   Support dialogs/forms with embedded exception
  /// </summary>
  public interface IHasException
  {
    /// <summary>
    ///   Gets or sets an optional embedded exception.
    /// </summary>
    /// <value>
    ///   The exception.
    /// </value>
    Exception Exception { get; set; }
  }
}
