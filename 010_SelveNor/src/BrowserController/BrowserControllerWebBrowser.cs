using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.HttpHelpers;

namespace SelveNor.BrowserController
{
  /// <summary>
  /// Controller for WebBrowser
  /// </summary>
  /// <seealso cref="BrowserController.BrowserControllerBase{System.Windows.Forms.WebBrowser}" />
  /// <seealso cref="BrowserController.IBrowserController" />
  public class BrowserControllerWebBrowser : BrowserControllerBase<WebBrowser>, IBrowserController
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="BrowserControllerWebBrowser"/> class.
    /// </summary>
    public BrowserControllerWebBrowser()
    {
      // Script errors are suppressed so that page script failures do not raise dialogs over the
      // login view.
      Browser.IsWebBrowserContextMenuEnabled = false;
      Browser.ScriptErrorsSuppressed = true;
      Browser.Navigating += this.Browser_Navigating;
      Browser.DocumentCompleted += this.Browser_DocumentCompleted;
    }

    private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      FireDocumentLoaded();
    }
    
    private void Browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
    {
      // WebBrowserNavigatingEventArgs is a CancelEventArgs, so a BeforeNavigate handler that
      // cancels stops this navigation.
      this.FireBeforeNavigation(e.Url, e);
    }

    /// <inheritdoc />
    public Uri Uri => Browser.Url;

    /// <inheritdoc />
    public Task<string> GetApiKeyAsync()
    {
      // get api key from web browser.
      string apiKey = Browser.Document?.GetElementById("api_key")?.InnerText;
      // Returns null when no document is loaded or no element has the id api_key. The task is
      // already completed.
      return Task.FromResult(apiKey);
    }

    /// <inheritdoc />
    public Task<string> GetTitleAsync()
    {
      string apiKey = Utils.ExecuteAndLogError(() => Browser.Document?.Title);
      return Task.FromResult(apiKey);
    }

    /// <inheritdoc />
    public void Navigate(Uri uri)
    {
      Browser.Navigate(uri);
    }

    /// <inheritdoc />
    public void SetHtml(string html)
    {
      // Before anything is loaded, DocumentText loads the HTML. After that, it is written into a
      // newly opened document that replaces the current one.
      if (Browser.Document == null)
      {
        Browser.DocumentText = html;
      }
      else
      {
        Browser.Document.OpenNew(true).Write(html);
      }
    }

    /// <inheritdoc />
    /// <summary>
    /// Gets the HTML body.
    /// </summary>
    /// <returns>HTML source for body.</returns>
    public Task<string> GetHtmlBodyAsync()
    {
      string value = Browser.Document?.Body?.InnerHtml;
      return Task.FromResult(value);
    }

    /// <inheritdoc />
    public StringBuilder GetUserAgent()
    {
      // The user agent comes from a static helper and is not tied to this browser instance.
      return HttpsConfigurationServiceWindowsUtils.UserAgentIE;
    }

    /// <inheritdoc />
    public void SetUserAgent(string userAgent)
    {
      HttpsConfigurationServiceWindowsUtils.SetUserAgentIE(userAgent);
    }
  }
}
