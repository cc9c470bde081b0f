using System;
using System.ComponentModel;

namespace SelveNor.BrowserController
{
  /// <summary>
  ///   Args for BrowserBeforeNavigate behaviour.
  /// </summary>
  public class BrowserBeforeNavigateEventArgs : CancelEventArgs
  {
    /// <summary>
    /// The URI is fixed at construction. Handlers report back only through Cancel, which starts as
    /// false.
    /// </summary>
    private readonly Uri uri;

    /// <summary>
    ///   Gets the URI.
    /// </summary>
    /// <value>The URI.</value>
    public Uri Uri => this.uri;

    /// <summary>
    ///   Initializes a new instance of the <see cref="BrowserBeforeNavigateEventArgs" /> class.
    /// </summary>
    /// <param name="uri">The URI.</param>
    public BrowserBeforeNavigateEventArgs(Uri uri) => this.uri = uri;
  }
}
