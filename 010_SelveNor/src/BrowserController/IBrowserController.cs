using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelveNor.BrowserController
{
  /// <summary>
  /// Controlls  web browser
  /// </summary>
  /// <seealso cref="System.IDisposable" />
  public interface IBrowserController:IBrowserControllerBase
  {
    /// <summary>
    ///   Should return html for document for certain checks.
    /// </summary>
    /// <returns>html for document</returns>
    Task<string> GetApiKeyAsync();

    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <returns>The title<see cref="string"/></returns>
    Task<string> GetTitleAsync();

    /// <summary>
    /// Gets the HTML body.
    /// </summary>
    /// <returns>Html of body.</returns>
    Task<string> GetHtmlBodyAsync();

    /// <summary>
    /// Navigates to the specified URI.
    /// </summary>
    /// <param name="uri">The URI.</param>
    void Navigate(Uri uri);

    /// <summary>
    /// Sets the HTML.
    /// </summary>
    /// <param name="html">The HTML.</param>
    void SetHtml(string html);

    /// <summary>
    /// Gets the URI.
    /// </summary>
    /// <value>The URI.</value>
    Uri Uri { get; }

    /// <summary>
    /// Gets the user agent.
    /// </summary>
    /// <returns>The user agent.</returns>
    StringBuilder GetUserAgent();

    /// <summary>
    /// Sets the user agent.
    /// </summary>
    /// <param name="userAgent">The user agent.</param>
    void SetUserAgent(string userAgent);
  }
}
