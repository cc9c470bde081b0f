using System;
using System.Windows.Forms;
using SelveNor.Wcf;
using SelveNor.WinUI.Skins;

namespace SelveNor
{
	/// <summary>
	/// The agent's start-up: the class factory bootstrapped with the Windows and WinForms UI services and the
	/// skins, the <see cref="UploaderService"/> hosted over WCF for the add-in and for later starts of the
	/// agent, and the message loop of the main window. Dispose closes the service host.
	/// </summary>
	sealed class WindowsAgentStartupHelper : IDisposable
	{
		/// <summary>
		/// The control that the WCF call DisplayUploadProgressDialog shows in a host window.
		/// </summary>
		private const string UploadProgressDialogClass = "SelveNor.UploadProgressDialog";

		private IServiceHost serviceHost;
		private IDisposable tracing;

		private WindowsAgentStartupHelper()
		{
			this.UploaderService = new UploaderService();
			// In-process callers of the uploader service (WcfHelper through the class factory) get this
			// instance, not a new connection.
			ClassFactory.Instance.Register<IUploaderServiceFactory>(f => new SingletonUploaderServiceFactory(this.UploaderService));
		}

		public static WindowsAgentStartupHelper RunBootstrapper()
		{
			ClassFactory.Bootstrap(new WindowsUiBootstrapper());

			WindowsFormsSkinFactory.Register();
			InfragisticsFormSkinFactory.Register();
			ClassFactory.Instance.CreatePolicy<IUIHostFactory>().RegisterControl(UploadProgressDialogClass,
				() => new ViewOperations { HideTopContainer = true });

			return new WindowsAgentStartupHelper();
		}

		public Form MainForm { get; set; }

		public UploaderService UploaderService { get; }

		/// <summary>
		/// Set by /config: the configuration opens once the main window's message loop runs.
		/// </summary>
		public bool RequestedStartupScreen { get; set; }

		/// <summary>
		/// Runs once, when the message loop of the main window first runs (the window itself may stay hidden).
		/// </summary>
		public Action NotifyWhenFirstShown { get; set; }

		public void StartTracing()
		{
			// Lingering agent processes are not looked for by process name: under Mono that name is "mono".
			this.tracing = CoreLogic.Instance.TracingModule.StartTracing(this, false);
		}

		/// <summary>
		/// Runs on a pool thread while Main pumps messages: starts the upload queue and opens the WCF service
		/// on the endpoints of the registered <see cref="IWcfConnectionParameters"/>.
		/// </summary>
		public void InitializeOnBackgroundThread()
		{
			this.UploaderService.Start();

			var host = UploaderServiceFactory.CreateServiceHost<IUploaderService>(this.UploaderService,
				ClassFactory.Instance.CreatePolicy<IWcfConnectionParameters>());
			try
			{
				host.Open();
			}
			catch
			{
				host.Dispose();
				throw;
			}
			this.serviceHost = host;
		}

		/// <summary>
		/// Runs the message loop until Application.Exit (frmViewOperations exits when it really closes). The
		/// window is shown only when asked; else the agent lives in the tray until a call shows it.
		/// </summary>
		public void LaunchMainForm(Form form, bool show)
		{
			this.MainForm = form;
			Application.Idle += this.Application_Idle;
			try
			{
				if (show)
					form.Show();
				Application.Run(new ApplicationContext());
			}
			finally
			{
				Application.Idle -= this.Application_Idle;
			}
		}

		private void Application_Idle(object sender, EventArgs e)
		{
			Application.Idle -= this.Application_Idle;

			Utils.ExecuteAndLogError(() => this.NotifyWhenFirstShown?.Invoke());
			if (this.RequestedStartupScreen)
			{
				FormUtils.ExecuteAndShowError(() =>
					MigrationUtils.Instance.UiHelper.ShowLogin(this.MainForm, MigrationUtils.Instance.SettingsProvider,
						ShowLoginBehavior.Default, DisplayConfigRequest.Async), this.MainForm);
			}
		}

		public void Dispose()
		{
			Utils.SafeDispose(this.serviceHost);
			this.serviceHost = null;
			Utils.SafeDispose(this.UploaderService);
			Utils.SafeDispose(this.tracing);
			this.tracing = null;
		}
	}
}
