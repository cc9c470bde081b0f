/*
 * Wraps a WinForms WebView2 control as a browser controller. InitAsync points the control at a
 * shared user-data folder and starts the core. The initialization-completed handler then marks the
 * controller ready and hooks the navigation events, which feed the base class's
 * FireBeforeNavigation and FireDocumentLoaded. Page content is read by running script and decoding
 * its JSON result, and user-agent access does nothing or returns null until initialization has
 * succeeded.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.BrowserController;
using SelveNor.Settings;

namespace SelveNor
{
    class BrowserControllerWebView2 : BrowserControllerBase<WebView2>
    {
        /// <summary>
        /// WinForms timer that delays the document-loaded notification by 100 ms after a navigation
        /// completes; it starts stopped and stops itself on its first tick.
        /// </summary>
        private readonly Timer fireDocLoadedWindowsTimer;

        private readonly ISharedDataProvider dataProvider;

        /// <summary>
        /// Set only when core initialization reports success and never cleared, so a failed
        /// initialization leaves the controller uninitialized.
        /// </summary>
        private bool isInitialized;

        private WebView2 browser => Browser;

        public BrowserControllerWebView2(
            ISettingsProvider settingsProvider
        )
        {
            this.dataProvider = settingsProvider.SharedDataProvider;

            // Subscribed in the constructor so the handler is in place before InitAsync triggers
            // initialization.
            browser.CoreWebView2InitializationCompleted += this.InnerView_CoreWebView2InitializationCompleted;

            this.fireDocLoadedWindowsTimer = new Timer();
            this.fireDocLoadedWindowsTimer.Stop();
            this.fireDocLoadedWindowsTimer.Interval = 100;
            this.fireDocLoadedWindowsTimer.Tick += this.FireDocLoadedWindowsTimerTick;
        }

        /// <summary>
        /// Returns the current user agent wrapped in a StringBuilder, or null when the core isn't
        /// ready or the string is null or empty.
        /// </summary>
        public StringBuilder GetUserAgent()
        {
            if (this.IsInitialized)
            {
                string userAgent = this.browser.CoreWebView2.Settings.UserAgent;
                if (!string.IsNullOrEmpty(userAgent))
                {
                    return new StringBuilder(userAgent);
                }
            }

            return null;
        }

        public void SetUserAgent(
            string userAgent
        )
        {
            // Before initialization the value is dropped silently, so callers must set it after
            // InitAsync completes for it to apply.
            if (this.IsInitialized)
            {
                this.browser.CoreWebView2.Settings.UserAgent = userAgent;
            }
        }

        private void FireDocLoadedWindowsTimerTick(
            object sender,
            EventArgs e
        )
        {
            // Stopping first makes each run of the timer produce exactly one FireDocumentLoaded
            // call.
            this.fireDocLoadedWindowsTimer.Stop();
            this.FireDocumentLoaded();
        }

        protected override void Dispose(
            bool isDisposing
        )
        {
            base.Dispose(isDisposing);

            // The timer is released only on explicit disposal, not on the finalizer path.
            if (isDisposing)
            {
                fireDocLoadedWindowsTimer.Dispose();
            }
        }

        public override bool IsInitialized => this.isInitialized;

        private void InnerView_CoreWebView2InitializationCompleted(
            object sender,
            CoreWebView2InitializationCompletedEventArgs e
        )
        {
            if (e.IsSuccess)
            {
                this.isInitialized = true;
                // Navigation handlers are attached only after success, so an uninitialized core
                // sends no navigation events to the base class.
                this.browser.NavigationCompleted += this.InnerView_NavigationCompleted;
                this.browser.NavigationStarting += this.InnerView_NavigationStarting;
            }
            else
            {
                Utils.TraceError("WebView2 failed to initialize");
                Utils.Trace(e.InitializationException);
            }
        }

        private void InnerView_NavigationStarting(
            object sender,
            CoreWebView2NavigationStartingEventArgs e
        )
        {
            // URIs that don't parse as absolute skip the hook, so those navigations go ahead
            // uncancelled.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri))
            {
                // The WebView2 cancel flag is copied into a CancelEventArgs so base-class handlers
                // can veto the navigation, and the result is copied back.
                var eCancel = new CancelEventArgs { Cancel = e.Cancel };
                this.FireBeforeNavigation(uri, eCancel);
                e.Cancel = eCancel.Cancel;
            }
        }

        private void InnerView_NavigationCompleted(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e
        )
        {
            // Defers the document-loaded notification by one timer interval instead of raising it
            // inside the WebView2 event.
            this.fireDocLoadedWindowsTimer.Start();
        }

        public override Task InitAsync()
        {
            ISharedFolder sharedFolder = this.dataProvider.GetFolder("WebView2");

            var userDataFolder = sharedFolder.FullName;
            // The folder is created if missing, because it is handed to WebView2 as its user data
            // folder.
            if (!sharedFolder.Exists)
            {
                Directory.CreateDirectory(userDataFolder);
            }

            // Creation properties only take effect if they are assigned before
            // EnsureCoreWebView2Async starts the core.
            this.browser.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = userDataFolder
            };
            return this.browser.EnsureCoreWebView2Async();
        }

        /// <summary>
        /// ExecuteScriptAsync returns the script result as JSON, so a title Home arrives as "Home"
        /// with quotes and decodes to Home, and the text null decodes to null; blank input also
        /// yields null.
        /// </summary>
        private static string Decode(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<string>(jsonString);
        }

        public async Task<string> GetApiKeyAsync()
        {
            // Reads the text of the element with id api_key, so the result depends on that element
            // being in the current page.
            string jsonString = await this.browser.ExecuteScriptAsync("document.getElementById('api_key').innerText");
            return Decode(jsonString);
        }

        public async Task<string> GetTitleAsync()
        {
            string jsonString = await this.browser.ExecuteScriptAsync("document.title");
            return Decode(jsonString);
        }

        public async Task<string> GetHtmlBodyAsync()
        {
            string jsonString = await this.browser.ExecuteScriptAsync("document.body.innerHTML");
            return Decode(jsonString);
        }

        public void Navigate(Uri uri)
        {
            // Assigning Source starts navigation, and the BeforeNavigation and delayed
            // document-loaded notifications follow through the handlers above.
            this.browser.Source = uri;
        }

        public void SetHtml(string html)
        {
            this.browser.NavigateToString(html);
        }

        public Uri Uri => this.browser.Source;
    }
}
