/*
 * The dialog builds its controls in code in a two-column table. When it is shown, and each time
 * the address field is validated, the typed server is probed in the background; the result held by
 * the LoginController decides whether the web sign-in link appears and whether a password is
 * taken, and it may start web sign-in at once. OK runs the password sign-in, first looking the
 * server up in DNS when no address is typed. Web sign-in gets an API key from the system browser
 * or the embedded one and stores it; either success closes the dialog with OK. A controller that
 * carries a pending web page turns the dialog into a viewer of that page, which closes once
 * sign-out is detected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.BrowserController;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// The sign-in dialog (UiHelperWinForm.ShowLoginInner): server address, e-mail and password, checked by
    /// the server's /login. The LoginController probes the server when its address is known; where the
    /// server requires a web sign-in (SAML forced), or the user picks it, the server's sign-in page hands
    /// the API key over (system browser or the embedded one, by the login preference). It also shows the
    /// SAML sign-out page that LoginController.DoSamlLogout asks for.
    /// </summary>
    public class frmConfig : Form, IUiInit<LoginController>
    {
        private readonly TextBox txtServer = new TextBox { Dock = DockStyle.Fill, Name = "txtServer" };
        private readonly TextBox txtUser = new TextBox { Dock = DockStyle.Fill, Name = "txtUser" };
        private readonly TextBox txtPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, Name = "txtPassword" };
        private readonly LinkLabel lnkWebSignIn = new LinkLabel { AutoSize = true, Visible = false, Text = "Sign in with the server's web page", Name = "lnkWebSignIn" };
        private readonly Label lblStatus = new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(380, 0), Name = "lblStatus" };
        private readonly Panel panelBrowser = new Panel { Dock = DockStyle.Fill, Visible = false, Name = "panelBrowser" };
        private readonly Button btnOk = new Button { AutoSize = true, Name = "btnOk" };
        private readonly Button btnCancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Name = "btnCancel" };
        /// <summary>
        /// DoWork runs LoginController.RunPollSaml on the worker, and the completion handler passes
        /// its outcome to the controller.
        /// </summary>
        private readonly BackgroundWorker bgProbe = new BackgroundWorker();
        private LoginController login;
        /// <summary>
        /// The address last sent to the probe, so the same text is not probed again. It is cleared
        /// after a failed probe so the address can be retried.
        /// </summary>
        private string probedAddress;
        private IBrowserController browser;
        /// <summary>
        /// What to do when the current page has loaded. Each ShowWebPage replaces it, so only the
        /// latest caller hears about loads.
        /// </summary>
        private Func<Task> pageLoaded;
        /// <summary>
        /// Kept so that the next attempt or closing the form disposes it.
        /// </summary>
        private ISessionApiKeyProvider webKeyProvider;

        public frmConfig()
        {
            Text = Utils.Messages.ApplicationName;
            ClientSize = new Size(420, 230);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            btnOk.Text = ButtonCaptions.ButtonOkCaption;
            btnCancel.Text = ButtonCaptions.ButtonCancelCaption;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(6) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(table, new Label { Text = "Server", AutoSize = true }, txtServer);
            AddRow(table, new Label { Text = "E-mail", AutoSize = true }, txtUser);
            AddRow(table, new Label { Text = ButtonCaptions.PasswordLabel, AutoSize = true }, txtPassword);
            AddRow(table, lnkWebSignIn, null);
            AddRow(table, lblStatus, null);
            AddRow(table, panelBrowser, null);
            // The browser row is the last one added so far. It alone takes the remaining height,
            // while every other row sizes to its content.
            table.RowStyles[table.RowCount - 1].SizeType = SizeType.Percent;
            table.RowStyles[table.RowCount - 1].Height = 100;
            AddRow(table, buttons, null);
            Controls.Add(table);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            btnOk.Click += btnOk_Click;
            lnkWebSignIn.LinkClicked += (s, e) => StartWebSignIn();
            // Validated fires when focus leaves the field, so typing alone starts no probe.
            txtServer.Validated += (s, e) => StartProbe();
            bgProbe.DoWork += (s, e) => e.Result = LoginController.RunPollSaml((Uri)e.Argument);
            bgProbe.RunWorkerCompleted += bgProbe_RunWorkerCompleted;
            FormUtils.FixDpi(this);
        }

        private static void AddRow(TableLayoutPanel table, Control first, Control second)
        {
            // Undocked controls are anchored left so they sit at the left edge of their cell.
            if (first.Dock == DockStyle.None)
                first.Anchor = AnchorStyles.Left;
            // RowCount is the index of the next free row. The first call fills row 0 and leaves
            // RowCount at 1.
            table.Controls.Add(first, 0, table.RowCount);
            if (second == null)
                table.SetColumnSpan(first, 2);
            else
                table.Controls.Add(second, 1, table.RowCount);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowCount++;
        }

        /// <summary>
        /// The controller of this dialog; a copy that shares the page request with the dialog's own.
        /// </summary>
        /// <summary>The dialog's own controller (a struct: by reference, so that what is asked of it stays with the dialog).</summary>
        public ref LoginController Controller => ref login;

        public void Init(LoginController config)
        {
            // The server box shows the controller's address, and the e-mail comes from the saved
            // settings.
            login = config;
            txtServer.Text = config.BaseAddress;
            txtUser.Text = MigrationUtils.Instance.CurrentSettings.UserName;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A pending page is the sign-out request. It skips the probe, and the sign-in fields
            // stay unused.
            if (login.PendingWebPage != null)
            {
                ShowWebPage(login.PendingWebPage, CloseWhenSignedOutAsync);
                return;
            }
            StartProbe();
            // When the e-mail is already known, focus goes straight to the password.
            if (!string.IsNullOrEmpty(txtUser.Text))
                txtPassword.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            webKeyProvider?.Dispose();
            browser?.Dispose();
        }

        /// <summary>
        /// The typed server address as an absolute address (https when no protocol is given); null when
        /// there is none.
        /// </summary>
        private Uri ServerUri()
        {
            var text = txtServer.Text.Trim();
            if (text.Length == 0)
                return null;
            // Text such as "host:8443" can parse as an absolute URI whose scheme is the host name.
            // Only http and https addresses are taken as they are; anything else is rebuilt with
            // https.
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri;
            return Utils.ExecuteAndLogError(() => UrlAndProtocol.Parse(text).WithProtocol("https").ToUri());
        }

        private void StartProbe()
        {
            var uri = ServerUri();
            // There is no probe without an address, while one is still running, or for the address
            // probed last. An address changed during a running probe waits for the next
            // validation.
            if (uri == null || bgProbe.IsBusy || uri.ToString() == probedAddress)
                return;
            probedAddress = uri.ToString();
            ShowStatus(null);
            bgProbe.RunWorkerAsync(uri);
        }

        private void bgProbe_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The dialog may have closed while the probe was running.
            if (IsDisposed)
                return;
            // SetResultFromWorker stores the probe result in the controller and returns the error,
            // if there was one.
            var error = login.SetResultFromWorker(e);
            if (error != null)
            {
                // probed again when the address is confirmed once more
                probedAddress = null;
                ShowStatus(MessageOf(error));
                return;
            }
            lnkWebSignIn.Visible = login.SessionLoginSupported || login.SamlSupported;
            // a server that forces SAML takes no password
            txtPassword.Enabled = !login.PerformSamlAutoLogin;
            if (login.PerformSamlAutoLogin && !login.SuppressAutoLogOn)
                StartWebSignIn();
        }

        /// <summary>The error's own text (the server's message); only a task's wrapper is looked through.</summary>
        private static string MessageOf(Exception ex)
        {
            // A failed task surfaces as an AggregateException around the real error, and
            // GetBaseException returns that inner error.
            return (ex is AggregateException ? ex.GetBaseException() : ex).Message;
        }

        private void ShowStatus(string text)
        {
            lblStatus.Text = text ?? string.Empty;
        }

        private void SetBusy(bool busy)
        {
            UseWaitCursor = busy;
            // The password field and Cancel are left enabled, so the user can still leave while a
            // request runs.
            btnOk.Enabled = !busy;
            txtServer.Enabled = txtUser.Enabled = lnkWebSignIn.Enabled = !busy;
        }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            var user = txtUser.Text.Trim();
            if (!Regex.IsMatch(user, @"^[^@\s]+@[^@\s]+$"))
            {
                ShowStatus(Utils.Format(Utils.Messages.NotValidUsername, user));
                return;
            }
            SetBusy(true);
            try
            {
                // without an address, the server is looked up in DNS (TXT record _selvenor.<domain>)
                if (txtServer.Text.Trim().Length == 0)
                    txtServer.Text = await Task.Run(() => FindServerAddress(user)) ?? string.Empty;
                // An empty address here means the DNS lookup found nothing either.
                if (txtServer.Text.Trim().Length == 0)
                {
                    ShowStatus(Utils.Messages.PleaseLogin);
                    return;
                }
                // Server and e-mail are trimmed, while the password is sent exactly as typed.
                await LoginController.LogOnAsync(MigrationUtils.Instance.SettingsProvider, txtServer.Text.Trim(), user, txtPassword.Text);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
                ShowStatus(MessageOf(ex));
            }
            finally
            {
                // The form may already be closed and disposed by the time the awaited calls
                // return.
                if (!IsDisposed)
                    SetBusy(false);
            }
        }

        /// <summary>
        /// The server address published for the user's e-mail domain, else for a domain of this computer.
        /// </summary>
        private string FindServerAddress(string user)
        {
            // The e-mail's domain is tried first, then the computer's domains. Distinct ignores
            // case, so "corp.example" and "CORP.EXAMPLE" are looked up once, and the first address
            // found wins.
            var domains = new[] { user.Substring(user.IndexOf('@') + 1) }
                .Concat(Utils.ExecuteAndLogError(() => login.GetDomainNames(true).ToArray()) ?? new string[0]);
            foreach (var domain in domains.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var address = Utils.ExecuteAndLogError(() => LoginController.GetServiceAddressFromDns(domain));
                if (!string.IsNullOrEmpty(address))
                    return address;
            }
            return null;
        }

        private async void StartWebSignIn()
        {
            var server = ServerUri();
            // The session flow is used whenever the server supports it, otherwise SAML.
            var flow = login.SessionLoginSupported ? WebLoginFlowVersion.Session : WebLoginFlowVersion.Saml;
            var authUri = server == null ? null : login.ToSamlApi(server, flow, SamlOperation.Login);
            // Nothing happens without a usable server address and a sign-in address for it.
            if (authUri == null)
                return;
            SetBusy(true);
            try
            {
                // The login preference for the chosen flow picks the system browser (External) or
                // the embedded page.
                var apiKey = login.OptionWebLoginPreference(flow) == WebLoginPreference.External
                    ? await GetApiKeyFromDefaultBrowserAsync(authUri)
                    : await GetApiKeyFromPageAsync(authUri);
                // An empty key leaves the dialog open without an error message.
                if (string.IsNullOrEmpty(apiKey))
                    return;
                await LoginController.StoreWebApiKeyAsync(MigrationUtils.Instance.SettingsProvider, server.ToString(), apiKey, flow);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
                if (!IsDisposed)
                    ShowStatus(MessageOf(ex));
            }
            finally
            {
                if (!IsDisposed)
                    SetBusy(false);
            }
        }

        /// <summary>
        /// The system browser shows the sign-in page, which posts the key back to a loopback port.
        /// </summary>
        private async Task<string> GetApiKeyFromDefaultBrowserAsync(Uri authUri)
        {
            // Any provider from an earlier attempt is disposed before a new one is created.
            webKeyProvider?.Dispose();
            webKeyProvider = ClassFactory.Instance.CreatePolicy<ISessionApiKeyProvider>();
            webKeyProvider.SetUri(authUri);
            webKeyProvider.OpenExternalWindow();
            await webKeyProvider.RunAsync();
            return webKeyProvider.ApiKey;
        }

        /// <summary>
        /// The embedded browser shows the sign-in page; the key is read from the page's api_key element.
        /// </summary>
        private Task<string> GetApiKeyFromPageAsync(Uri authUri)
        {
            // The task completes only when a loaded page yields a key. Pages without one, such as
            // steps along the sign-in, leave it pending.
            var apiKey = new TaskCompletionSource<string>();
            ShowWebPage(authUri, async () =>
            {
                var key = await browser.GetApiKeyAsync();
                if (!string.IsNullOrEmpty(key))
                    apiKey.TrySetResult(key);
            });
            return apiKey.Task;
        }

        /// <summary>
        /// The SAML sign-out page is done when it is loaded (and matches the server's pattern, if set).
        /// </summary>
        private async Task CloseWhenSignedOutAsync()
        {
            var pattern = MigrationUtils.Instance.CurrentSettings.SamlLogoutHtmlDetectPattern;
            // Without a pattern, any loaded page counts as signed out.
            if (!string.IsNullOrEmpty(pattern) && !Regex.IsMatch(await browser.GetHtmlBodyAsync() ?? string.Empty, pattern))
                return;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowWebPage(Uri uri, Func<Task> onLoaded)
        {
            // The browser is created once and reused by later calls.
            if (browser == null)
            {
                browser = new BrowserControllerWebBrowser();
                browser.Control.Dock = DockStyle.Fill;
                panelBrowser.Controls.Add(browser.Control);
                // The handler reads pageLoaded at each load, so it always runs the latest action.
                browser.DocumentLoaded += async (s, e) =>
                {
                    if (pageLoaded != null)
                        await pageLoaded();
                };
            }
            pageLoaded = onLoaded;
            panelBrowser.Visible = true;
            // The window grows to at least 800 by 640 for the page and never shrinks.
            ClientSize = new Size(Math.Max(ClientSize.Width, 800), Math.Max(ClientSize.Height, 640));
            browser.Navigate(uri);
        }
    }
}
